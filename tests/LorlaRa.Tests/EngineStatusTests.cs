/*
 * Checks two static helpers on AppModel that need no UI. EngineFor maps the account, link and run
 * state to the status shown, and StoreProductFor picks a Store product id from a decoder error
 * text. Each InlineData row goes straight into the helper, and the result is compared with the
 * expected value.
 */
using Xunit;

namespace LorlaRa.Tests;

/// <summary>The status dot and the open error's Store link, from AppModel's statics (no WPF).</summary>
public class EngineStatusTests
{
    /// <summary>
    /// Columns are signedIn, starting, ready, reconnecting, run and expected. Signed out shows Off
    /// even while running. With the link ready, Running and Finishing both show Transcribing. While
    /// reconnecting, the run decides between Paused, Reconnecting and Offline.
    /// </summary>
    [Theory]
    [InlineData(false, false, true, false, RunState.Running, EngineDisplay.Off)]
    [InlineData(true, true, false, false, RunState.Idle, EngineDisplay.Warming)]
    [InlineData(true, false, true, false, RunState.Finished, EngineDisplay.Ready)]
    [InlineData(true, false, true, false, RunState.Running, EngineDisplay.Transcribing)]
    [InlineData(true, false, true, false, RunState.Finishing, EngineDisplay.Transcribing)]
    [InlineData(true, false, false, true, RunState.Paused, EngineDisplay.Paused)]
    [InlineData(true, false, false, true, RunState.Running, EngineDisplay.Reconnecting)]
    [InlineData(true, false, false, true, RunState.Idle, EngineDisplay.Offline)]
    [InlineData(true, false, false, false, RunState.Stopped, EngineDisplay.Offline)]
    public void TheDotFollowsTheAccountTheLinkAndTheRun(bool signedIn, bool starting, bool ready, bool reconnecting,
        object run, object shown)
    {
        // object, since the enums are internal and a public test method can't take them.
        Assert.Equal((EngineDisplay)shown, AppModel.EngineFor(signedIn, starting, ready, reconnecting, (RunState)run));
    }

    /// <summary>
    /// Errors naming hevc, vp9 or AV1 each map to their own product id. An error that names none of
    /// them gives null.
    /// </summary>
    [Theory]
    [InlineData("Decoder (codec hevc) not found for input stream #0:0", "9NMZLZ57R3T7")]
    [InlineData("Stream #0:0: Video: vp9, none: unsupported", "9N4D0MSMP0PT")]
    [InlineData("No decoder for AV1", "9MVZQVXJBQ9V")]
    [InlineData("The file isn't a video.", null)]
    public void ACodecThatWontDecodeNamesItsStoreExtension(string error, string? product)
    {
        Assert.Equal(product, AppModel.StoreProductFor(error));
    }
}
