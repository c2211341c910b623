/*
 * Round-trips Settings through its file in a new temporary data folder for each test. Saved values
 * come back from a fresh Load, a corrupt file falls back to the defaults, and SetLinesAtOnce both
 * persists its value and raises a static event.
 */
using System.IO;
using LorlaRa.Editor;
using Xunit;

namespace LorlaRa.Tests;

/// <summary>
/// Joins the "Data folder" collection so these tests never run beside others that change the same
/// environment variable.
/// </summary>
[Collection("Data folder")]
public class SettingsTests
{
    [Fact]
    public void ValuesSurviveASaveAndAFreshLoad()
    {
        using var data = new DataFolder();
        var s = Settings.Load();
        s.TextSize = 24;
        s.ShowTimes = false;
        s.CaptionsPosition = Position.Custom;
        s.CaptionsHeight = 0.3;
        s.Style.Lines = 1;
        s.Save();

        var again = Settings.Load();
        Assert.Equal(24, again.TextSize);
        Assert.False(again.ShowTimes);
        Assert.Equal(Position.Custom, again.CaptionsPosition);
        Assert.Equal(0.3, again.CaptionsHeight);
        Assert.Equal(1, again.Style.Lines);
    }

    [Fact]
    public void AnUnreadableFileGivesTheDefaults()
    {
        using var data = new DataFolder();
        // Invalid JSON sits where Load looks for settings.json, so Load must return defaults
        // instead of throwing.
        File.WriteAllText(Path.Combine(data.Path, "settings.json"), "{ not json");
        var s = Settings.Load();
        Assert.Equal(18, s.TextSize);
        Assert.True(s.ShowTimes);
        Assert.Equal(CaptionStyle.DefaultOffset, s.LagSeconds);
        Assert.Equal(Position.Bottom, s.CaptionsPosition);
    }

    [Fact]
    public void SetLinesAtOnceSavesAndTellsListeners()
    {
        using var data = new DataFolder();
        var s = Settings.Load();
        int told = 0;
        Action listener = () => told++;
        Settings.LinesAtOnceChanged += listener;
        // The handler is removed in finally because the event is static and would otherwise keep
        // counting calls made by later tests.
        try { s.SetLinesAtOnce(true); }
        finally { Settings.LinesAtOnceChanged -= listener; }
        Assert.Equal(1, told);
        Assert.True(Settings.Load().LinesAtOnce);
    }
}
