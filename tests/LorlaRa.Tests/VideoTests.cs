/*
 * Covers the video layer that runs on ffmpeg. VideoReader decodes a file into timed BGRA frames,
 * FrameGrabber fetches frames and keyframe times on request, and VideoPlayer pushes a time range
 * to a callback at a chosen rate. AppModel.PrepareVideo decides whether a file plays as it is or
 * is converted into a cache. TestVideos builds the inputs with ffmpeg's lavfi sources and is
 * shared across a test class as a fixture.
 */
using System.Diagnostics;
using System.IO;
using LorlaRa.Engine;
using Xunit;

namespace LorlaRa.Tests;

/// <summary>Test videos, made with ffmpeg's lavfi sources in a temporary folder that goes with it.</summary>
public sealed class TestVideos : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("lorlara-video-").FullName;
    /// <summary>Red, 160×120, 3 s at 10 fps, H.264 in MP4 with a keyframe at 0, 1 and 2 s.</summary>
    public string Red { get; }
    public string NotVideo { get; }

    public TestVideos()
    {
        // -g 10 at 10 fps puts a keyframe every second, which the seek and keyframe tests depend
        // on.
        Red = Make("red.mp4", "-f lavfi -i color=c=red:s=160x120:r=10:d=3 -c:v libx264 -g 10 -pix_fmt yuv420p");
        NotVideo = Path.Combine(Folder, "notes.mp4");
        File.WriteAllText(NotVideo, "not a video");
    }

    /// <summary>ffmpeg ARGS FOLDER/NAME.</summary>
    public string Make(string name, string args)
    {
        string path = Path.Combine(Folder, name);
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        // Arguments are split on single spaces, so none of them may contain a space. The output
        // path is added afterwards as its own argument and may contain spaces. -y overwrites an
        // existing file, and -nostdin stops ffmpeg from waiting on input.
        foreach (var a in $"-hide_banner -nostdin -y {args}".Split(' ')) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add(path);
        using var p = Process.Start(psi)!;
        // Standard error is read to the end before WaitForExit, so a long log can't fill the pipe
        // and stall ffmpeg. On failure the log becomes the assertion message.
        string log = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, log);
        return path;
    }

    /// <summary>
    /// Deletes every video made through Make, since they all live in Folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Folder, true);
}

public class VideoTests(TestVideos v) : IClassFixture<TestVideos>
{
    /// <summary>
    /// Rounds to milliseconds so times computed as i / 10.0 compare equal to decoded ones.
    /// </summary>
    static double[] Times(IEnumerable<double> times) => times.Select(t => Math.Round(t, 3)).ToArray();

    static void AssertRed(VideoFrame f, int x, int y)
    {
        // Each row is Stride bytes of BGRA pixels, so red reads as low blue and green, high red
        // and full alpha.
        int i = y * f.Stride + x * 4;
        Assert.True(f.Pixels[i] < 20 && f.Pixels[i + 1] < 20 && f.Pixels[i + 2] > 230 && f.Pixels[i + 3] == 255,
            $"BGRA {f.Pixels[i]} {f.Pixels[i + 1]} {f.Pixels[i + 2]} {f.Pixels[i + 3]}");
    }

    [Fact]
    public void OpenReadsTheStreamAndNextGivesEveryFrameInOrder()
    {
        using var r = VideoReader.Open(v.Red);
        Assert.Equal((160, 120, "h264"), (r.Width, r.Height, r.Codec));
        Assert.Equal(10, r.FrameRate, 3);
        Assert.Equal(3, r.Duration, 2);

        var frames = new List<VideoFrame>();
        while (r.Next() is { } f) frames.Add(f);
        // 3 s at 10 fps gives 30 frames, timed 0.0 to 2.9.
        Assert.Equal(Times(Enumerable.Range(0, 30).Select(i => i / 10.0)), Times(frames.Select(f => f.Time)));
        var last = frames[^1];
        // Stride is 160 × 4 = 640 bytes with no padding, so the buffer holds 640 × 120 bytes.
        Assert.Equal((160, 120, 640, 640 * 120), (last.Width, last.Height, last.Stride, last.Pixels.Length));
        AssertRed(last, 0, 0);
        AssertRed(last, 159, 119);
    }

    [Fact]
    public void AVideoStoredTurnedReadsUpright()
    {
        // The stream is copied unchanged with a rotate tag of 90. The reader must still report
        // 120×160, both for itself and for its frames.
        using var r = VideoReader.Open(v.Make("turned.mp4", $"-i {v.Red} -c copy -metadata:s:v:0 rotate=90"));
        var f = r.Next()!;
        Assert.Equal((120, 160, 120, 160), (r.Width, r.Height, f.Width, f.Height));
    }

    [Fact]
    public void SeekStartsAtTheKeyframeAtOrBeforeTheTime()
    {
        using var r = VideoReader.Open(v.Red);
        // A seek lands on the nearest keyframe at or before the time: 1.5 gives 1.0, 2.0 is a
        // keyframe itself, and 0.95 goes back to 0.0.
        r.Seek(1.5);
        Assert.Equal(1.0, r.Next()!.Time, 3);
        Assert.Equal(1.1, r.Next()!.Time, 3);
        r.Seek(2.0);
        Assert.Equal(2.0, r.Next()!.Time, 3);
        r.Seek(0.95);
        Assert.Equal(0.0, r.Next()!.Time, 3);
    }

    [Fact]
    public void ScaledKeepsTheAspectAndNeverGrows()
    {
        using var r = VideoReader.Open(v.Red);
        var f = r.Next()!;
        // Fitting 160×120 into 40×100 keeps 4:3, so width 40 gives height 30 and Stride is 40 × 4
        // = 160. Asking for more than the frame's size returns the same frame object.
        var small = f.Scaled(40, 100);
        Assert.Equal((40, 30, 160, 160 * 30, f.Time), (small.Width, small.Height, small.Stride, small.Pixels.Length, small.Time));
        AssertRed(small, 39, 29);
        Assert.Same(f, f.Scaled(400, 400));
    }

    [Fact]
    public void AMissingFileOrOneThatIsNoVideoThrows()
    {
        // A missing file only has to throw. A non-video's message carries ffmpeg's reason, and an
        // audio-only file gets its own message.
        Assert.Throws<VideoException>(() => VideoReader.Open(Path.Combine(v.Folder, "gone.mp4")));
        var e = Assert.Throws<VideoException>(() => VideoReader.Open(v.NotVideo));
        Assert.Equal("notes.mp4 isn't a video that can be played (Invalid data found when processing input).", e.Message);
        e = Assert.Throws<VideoException>(() => VideoReader.Open(v.Make("sound.m4a", "-f lavfi -i sine=d=1")));
        Assert.Equal("sound.m4a has no video.", e.Message);
    }

    [Fact]
    public void ADecoderThatDiesMidStreamThrows()
    {
        using var r = VideoReader.Open(v.Red);
        Assert.NotNull(r.Next());
        // The decoder is the ffmpeg whose command line names this file and the raw pipe.
        foreach (var dir in Directory.GetDirectories("/proc"))
            if (int.TryParse(Path.GetFileName(dir), out int id)
                && File.Exists(dir + "/cmdline") && File.ReadAllText(dir + "/cmdline") is var cmd
                && cmd.Contains(v.Red) && cmd.Contains("rawvideo"))
                Process.GetProcessById(id).Kill();
        // Once its decoder process is killed, further reading must end in a VideoException.
        Assert.Throws<VideoException>(() => { while (r.Next() != null) { } });
    }

    [Fact]
    public async Task FrameGrabberFindsFramesAndKeyframes()
    {
        using var g = new FrameGrabber(v.Red);
        Assert.Equal(1.2, (await g.Frame(1.2, default))!.Time, 3);
        Assert.Equal(1.5, (await g.Frame(1.5, default))!.Time, 3);
        // Within half a frame after the last one read, that frame is the one, as after a seek.
        Assert.Equal(1.5, (await g.Frame(1.52, default))!.Time, 3);
        // Asking for 0.3 after reading 1.5 needs a step backwards and still gives the exact frame.
        Assert.Equal(0.3, (await g.Frame(0.3, default))!.Time, 3);
        // Near at 2.5 returns the frame at 2.0, the keyframe before it, scaled to fit 80×80 as
        // 80×60.
        var near = (await g.Near(2.5, 80, 80, default))!;
        Assert.Equal((2.0, 80, 60), (near.Time, near.Width, near.Height));
        // The keyframe before 1.7 is 1.0 and the one after 1.2 is 2.0.
        Assert.Equal(1.0, await g.KeyframeBefore(1.7));
        Assert.Equal(2.0, await g.KeyframeAfter(1.2, 3));

        using var bad = new FrameGrabber(v.NotVideo);
        // On a file that isn't a video, the grabber returns null instead of throwing.
        Assert.Null(await bad.Frame(1, default));
        Assert.Null(await bad.KeyframeBefore(1));
    }

    [Fact]
    public void PlayerDeliversARangeInOrderAtTheRate()
    {
        var player = new VideoPlayer();
        int started = 0;
        player.Started += () => started++;
        var times = new List<double>();
        var clock = new List<double>();
        var watch = Stopwatch.StartNew();
        // The range 1.0 to 2.0 includes both ends, so 11 frames arrive. At rate 2, that second of
        // video takes about half a second of wall-clock time, and Started fires once.
        Assert.True(player.Play(v.Red, 1.0, 2.0, f => { times.Add(f.Time); clock.Add(watch.Elapsed.TotalSeconds); }, rate: 2));
        Assert.Equal(Times(Enumerable.Range(10, 11).Select(i => i / 10.0)), Times(times));
        // One second of video at twice the speed, from the first frame shown to the last.
        Assert.InRange(clock[^1] - clock[0], 0.49, 0.8);
        Assert.Equal(1, started);
    }

    [Fact]
    public void CancelledPlayStopsAndReturnsFalse()
    {
        var player = new VideoPlayer();
        int frames = 0;
        // Cancel called from inside the callback takes effect before the next frame, so exactly 3
        // frames arrive and Play returns false.
        Assert.False(player.Play(v.Red, 0, null, _ => { if (++frames == 3) player.Cancel(); }));
        Assert.Equal(3, frames);
    }
}

/// <summary>AppModel.PrepareVideo: the H.264 MP4 as it is, other videos converted once, a non-video refused.</summary>
[Collection("Data folder")]
public class PrepareVideoTests : IDisposable
{
    /// <summary>
    /// Each test instance makes its own TestVideos instead of sharing a fixture, so the cache
    /// folder under it starts empty every time.
    /// </summary>
    readonly TestVideos v = new();
    readonly string? xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    // AppInfo.CacheFolder is under LocalApplicationData, which is XDG_DATA_HOME on Linux (when it exists).
    public PrepareVideoTests() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(v.Folder, "data")).FullName);

    public void Dispose()
    {
        // Puts back the earlier value, or clears it if there was none.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
        v.Dispose();
    }

    [Fact]
    public async Task AnH264Mp4PlaysAsItIs()
    {
        // The conversion callback fails the test if it is called, and both paths must be the input
        // file itself.
        var item = await AppModel.PrepareVideo(v.Red, why => Assert.Fail("converted " + why));
        Assert.Equal((v.Red, v.Red, 160, 120), (item.Path, item.PlayPath, item.Width, item.Height));
        Assert.Equal(3, item.Duration, 2);
    }

    [Theory]
    [InlineData("clip.mkv", "libx264", "from MKV")]
    [InlineData("clip.mp4", "mpeg4", "from MPEG4")]
    public async Task AnotherContainerOrCodecIsConvertedOnceIntoTheCache(string name, string codec, string why)
    {
        // An MKV with H.264 is converted because of its container, and an MP4 with mpeg4 because
        // of its codec. The reason passed to the callback names which.
        var video = v.Make(name, $"-f lavfi -i testsrc2=s=64x48:r=10:d=1 -c:v {codec} -pix_fmt yuv420p");
        var reasons = new List<string>();
        var item = await AppModel.PrepareVideo(video, reasons.Add);
        Assert.Equal([why], reasons);
        Assert.Equal(video, item.Path);
        // The converted file goes into a Compatible folder under the app's name in the redirected
        // data home.
        Assert.Equal(Path.Combine(v.Folder, "data", AppInfo.Name, "Compatible"), Path.GetDirectoryName(item.PlayPath));
        using (var r = VideoReader.Open(item.PlayPath))
            Assert.Equal(("h264", 64, 48), (r.Codec, r.Width, r.Height));
        Assert.Equal(1, item.Duration, 1);

        // A second prepare reuses the converted file: no new reason is reported and the play path
        // is the same.
        var again = await AppModel.PrepareVideo(video, reasons.Add);
        Assert.Single(reasons);
        Assert.Equal(item.PlayPath, again.PlayPath);
    }

    [Fact]
    public async Task AFileThatIsNoVideoFailsWithAMessage()
    {
        // The failure arrives from the awaited task and names the file in its message.
        var e = await Assert.ThrowsAsync<VideoException>(() => AppModel.PrepareVideo(v.NotVideo, _ => { }));
        Assert.Contains("notes.mp4", e.Message);
    }
}
