/*
 * Exercises three stores that write under the data folder. WordStore keys word timings by
 * transcript text, SigningStore keys signing spans by video file, and EditorLog appends a text
 * record of each edit to Logs/editor.log. Several tests overwrite the single stored file
 * afterwards to see how Load treats bad contents.
 */
using System.IO;
using LorlaRa.Editor;
using Xunit;

namespace LorlaRa.Tests;

[Collection("Data folder")]
public class StoreTests
{
    [Fact]
    public void WordStoreFindsTimingsByTheirText()
    {
        using var data = new DataFolder();
        // The words carry extra fields (A with a colour, E as an end) and an offset of 1.5, so
        // Same confirms they all survive the save.
        var words = new Captions([new("Hi", 1) { A = new() { Color = "FF0000" } }, new("there", 2) { E = 3 }], 1.5);
        WordStore.Save(words, "Hi there");
        Assert.True(WordStore.Load("Hi there")!.Same(words));
        // Text that differs by a single punctuation mark finds nothing.
        Assert.Null(WordStore.Load("Hi there!"));
    }

    [Fact]
    public void WordStoreGivesNullForAnUnreadableFile()
    {
        using var data = new DataFolder();
        WordStore.Save(new Captions([new("Hi", 1)], 0), "Hi");
        // Single also asserts that the save made exactly one file under Word timing, which is then
        // corrupted.
        File.WriteAllText(Directory.GetFiles(Path.Combine(data.Path, "Word timing")).Single(), "{ broken");
        Assert.Null(WordStore.Load("Hi"));
    }

    [Fact]
    public void SigningStoreKeepsSpansPerVideo()
    {
        using var data = new DataFolder();
        string video = Path.Combine(data.Path, "clip.mp4");
        File.WriteAllText(video, "video");
        SigningStore.Save([(1, 2.5), (4, 6)], video);
        Assert.Equal([(1, 2.5), (4, 6)], SigningStore.Load(video));

        // After the video file's contents change, its saved spans are no longer found, so the key
        // depends on more than the path. A path with no file gives an empty list.
        File.AppendAllText(video, " rewritten");
        Assert.Empty(SigningStore.Load(video));
        Assert.Empty(SigningStore.Load(Path.Combine(data.Path, "missing.mp4")));
    }

    [Theory]
    [InlineData("[[1,2],[3],[5,4],[6,7,8],[9,9]]", "1-2 9-9")]
    [InlineData("not json", "")]
    [InlineData("null", "")]
    public void SigningStoreDropsBadRowsAndUnreadableFiles(string file, string spans)
    {
        using var data = new DataFolder();
        string video = Path.Combine(data.Path, "clip.mp4");
        File.WriteAllText(video, "video");
        SigningStore.Save([(0, 1)], video);
        File.WriteAllText(Directory.GetFiles(Path.Combine(data.Path, "Signing")).Single(), file);
        Assert.Equal(spans, string.Join(" ", SigningStore.Load(video).Select(s => $"{s.Start}-{s.End}")));
    }

    [Fact]
    public void EditorLogReportsMovedAndNewCues()
    {
        using var data = new DataFolder();
        var before = new Captions([new("Yes", 1) { E = 2 }, new("Yes", 3) { E = 4 }, new("No", 5) { E = 6 }], 0);
        var after = before.Clone();
        after.Words[1].T = 3.5;
        after.Words[2].W = "Maybe";
        // Index 1 is the selected cue, logged as #2. Cue 2 moves from 3.00 to 3.50 and cue 3 gets
        // new text, so the entry shows the old cue 2 and both changed cues, each marked with what
        // changed. The unchanged first cue is left out.
        EditorLog.Change("Move", 1, before.Lines(2), after.Lines(2));

        string log = File.ReadAllText(Path.Combine(data.Path, "Logs", "editor.log"));
        Assert.EndsWith(" Move: selected #2, lines 3 -> 3\n    was #2 3.00-4.00 \"Yes\"\n" +
            "    now #2 3.50-4.00 \"Yes\" (was 3.00-4.00)\n    now #3 5.00-6.00 \"Maybe\" (new text)\n", log);
    }

    [Fact]
    public void EditorLogListsTwelveChangesAndCountsTheRest()
    {
        using var data = new DataFolder();
        // Fifteen new cues against an empty before: the log writes twelve "now" lines and folds
        // the remaining 3 into one "... 3 more" line.
        var after = new Captions([.. Enumerable.Range(0, 15).Select(i => new Word($"w{i}", i) { E = i + 0.5 })], 0);
        EditorLog.Change("Paste", null, [], after.Lines(2));

        string log = File.ReadAllText(Path.Combine(data.Path, "Logs", "editor.log"));
        Assert.Contains("Paste: selected none, lines 0 -> 15\n", log);
        Assert.Equal(12, log.Split("    now ").Length - 1);
        Assert.EndsWith("\n    ... 3 more\n", log);
    }
}
