/*
 * Tests TranscriptRecorder and TranscriptWriter. The recorder keeps timed snapshots of a growing
 * transcript and turns them into timed cues; the writer formats cues as SRT, ASS or plain text.
 * Cues splits the latest text into sentence chunks and times each chunk from the first snapshot
 * that shows it, less the lag. It then enforces a minimum spacing between starts and stops at the
 * video end.
 */
using LorlaRa.Engine;
using Xunit;
using Cue = LorlaRa.Engine.TranscriptRecorder.Cue;
using Snapshot = LorlaRa.Engine.TranscriptRecorder.Snapshot;

namespace LorlaRa.Tests;

public class TranscriptTests
{
    /// <summary>
    /// Record takes the text first and the time second, the reverse of these tuples.
    /// </summary>
    static TranscriptRecorder Recorded(params (double Time, string Text)[] snaps)
    {
        var r = new TranscriptRecorder();
        foreach (var (time, text) in snaps) r.Record(text, time);
        return r;
    }

    [Fact]
    public void RecordKeepsTheFirstTimeOfUnchangedText()
    {
        var r = Recorded((1, "Hello"), (2, "Hello"), (3, "Hello  there"));
        // The repeated "Hello" at 2 adds no snapshot and keeps time 1. The double space in the
        // third text is kept as written.
        Assert.Equal([(1.0, "Hello"), (3.0, "Hello  there")], r.AllSnapshots);
        Assert.Equal("Hello  there", r.LatestText);
        r.Reset();
        Assert.Empty(r.AllSnapshots);
    }

    [Fact]
    public void CuesTimeEachChunkFromTheSnapshotsLessTheLag()
    {
        var r = Recorded((10, "Hello"), (12.5, "Hello there\n friend."));
        // The newline and extra space collapse into single spaces. The chunk first shows at 10, so
        // its start is 10 − 0.4 = 9.6. A recorder with no snapshots gives no cues.
        Assert.Equal([new Cue(9.6, 15.1, "Hello there friend.")], r.Cues(0.4).Select(Rounded));
        Assert.Empty(new TranscriptRecorder().Cues(0.4));
    }

    [Fact]
    public void CuesKeepTheMinimumDurationBetweenStarts()
    {
        var cues = Recorded((5, "One."), (5.5, "One. Two.")).Cues(0);
        // "Two." appears at 5.5 but starts at 6.2, 1.2 s after "One." starts, so the first cue
        // keeps its minimum length.
        Assert.Equal([new Cue(5, 6.2, "One."), new Cue(6.2, 8.5, "Two.")], cues.Select(Rounded));
    }

    [Fact]
    public void CuesStopAtTheVideoEndAndReachBackToStayReadable()
    {
        string first = new string('y', 44) + ".", longer = new string('x', 59) + ".";
        var cues = Recorded((7, first), (10, first + " " + longer)).Cues(0, videoEnd: 11);
        // The second cue ends at videoEnd 11 rather than running past it. The first cue starts at
        // 6.25, 0.75 s before its text appeared, to keep enough reading time.
        Assert.Equal([new Cue(6.25, 8.5, first), new Cue(8.5, 11, longer)], cues.Select(Rounded));
    }

    [Fact]
    public void TextGoneBeforeTheLastSnapshotGivesNoCue()
    {
        var cues = Recorded((1, "Wrong words."), (4, "Right.")).Cues(0);
        // "Wrong words." is gone by the last snapshot, so only text in the latest snapshot becomes
        // cues.
        Assert.Equal(["Right."], cues.Select(c => c.Text));
    }

    static Cue Rounded(Cue c) => new(Math.Round(c.Start, 6), Math.Round(c.End, 6), c.Text);

    [Fact]
    public void ChunksSplitAtSentenceEndsButNotInsideNumbers()
    {
        var chunks = TranscriptRecorder.Chunks("It costs 3.5 dollars. Next one? Yes!", 84);
        // Offsets are character positions in the input: "Next one?" starts at 22, just after "It
        // costs 3.5 dollars. ". The dot in 3.5 ends no sentence because a digit follows it.
        Assert.Equal([new("It costs 3.5 dollars.", 0), new("Next one?", 22), new("Yes!", 32)], chunks);
    }

    [Fact]
    public void ALongSentenceIsBalancedOverTheFewestChunks()
    {
        string text = "Short. " + string.Join(" ", Enumerable.Range(0, 40).Select(i => $"word{i}")) + ".";
        var chunks = TranscriptRecorder.Chunks(text, 84);
        // The 270-character sentence after "Short." needs four chunks of at most 84 characters,
        // and balancing keeps each at 50 or more. Every chunk's text is a verbatim slice of the
        // input at its offset.
        Assert.Equal(5, chunks.Count);
        Assert.All(chunks, c => Assert.Equal(c.Text, text.Substring(c.Offset, c.Text.Length)));
        Assert.All(chunks.Skip(1), c => Assert.InRange(c.Text.Length, 50, 84));
    }

    [Theory]
    [InlineData("cat", 0, 1.0)]
    [InlineData("cat", 61, 2.0)]
    [InlineData("cat", 200, null)]
    [InlineData("", 0, null)]
    public void FirstTimeSearchesFromFortyCharactersBeforeTheOffset(string piece, int offset, double? expected)
    {
        string xs = new('x', 60);
        List<Snapshot> snaps = [new(0, "ca"), new(1, "cat " + xs), new(2, xs + " cat")];
        // "ca" alone doesn't count, so "cat" at offset 0 is first found at time 1. For offset 61
        // the search starts at 21, past the "cat" at the start of the time-1 snapshot, so it finds
        // time 2. Offset 200 finds nothing, and an empty piece gives null.
        Assert.Equal(expected, TranscriptRecorder.FirstTime(snaps, piece, offset));
    }

    [Fact]
    public void SrtNumbersTheBlocks()
    {
        var srt = TranscriptWriter.Srt([new(1, 2.5, "One."), new(3, 4, "Two")]);
        Assert.Equal("1\n00:00:01,000 --> 00:00:02,500\nOne.\n\n2\n00:00:03,000 --> 00:00:04,000\nTwo\n\n", srt);
    }

    [Theory]
    [InlineData(1080, "Style: Default,Arial,59,", ",40,40,54,1\n")]
    [InlineData(200, "Style: Default,Arial,24,", ",40,40,20,1\n")]
    public void AssSizesTheStyleByTheFrameHeight(int height, string font, string margins)
    {
        // Font size and vertical margin scale with the frame height: 59 and 54 at 1080, 24 and 20
        // at 200. Braces in the text become parentheses and the newline becomes \N.
        var ass = TranscriptWriter.Ass([new(1, 2, "a{b}\nc")], 1920, height, "Clip");
        Assert.Contains("Title: Clip\n", ass);
        Assert.Contains($"PlayResY: {height}\n", ass);
        Assert.Contains(font, ass);
        Assert.Contains(margins, ass);
        Assert.EndsWith("\nDialogue: 0,0:00:01.00,0:00:02.00,Default,,0,0,0,,a(b)\\Nc\n", ass);
    }

    [Fact]
    public void TxtMakesAParagraphOfEachSentenceRun()
    {
        Cue[] cues = [new(0, 1, "Hello there."), new(1, 2, "How"), new(2, 3, "are you?"), new(3, 4, "Bye")];
        // A cue without sentence-ending punctuation joins the next one in the same paragraph. No
        // cues give a lone newline.
        Assert.Equal("Hello there.\nHow are you?\nBye\n", TranscriptWriter.Txt(cues));
        Assert.Equal("\n", TranscriptWriter.Txt([]));
    }

    /// <summary>
    /// Negative times clamp to zero, and 100 hours stays 100 rather than wrapping. SRT rounds to
    /// milliseconds and ASS to hundredths, while Clock drops a zero hour.
    /// </summary>
    [Theory]
    [InlineData(3725.4567, "01:02:05,457", "1:02:05.46", "1:02:05")]
    [InlineData(59.9, "00:00:59,900", "0:00:59.90", "0:59")]
    [InlineData(-3, "00:00:00,000", "0:00:00.00", "0:00")]
    [InlineData(360000, "100:00:00,000", "100:00:00.00", "100:00:00")]
    public void TimesFormatForEachUse(double t, string srt, string ass, string clock)
    {
        Assert.Equal(srt, TranscriptWriter.SrtStamp(t));
        Assert.Equal(ass, TranscriptWriter.AssStamp(t));
        Assert.Equal(clock, TranscriptWriter.Clock(t));
    }

    [Fact]
    public void SentencesEndLikeChunks()
    {
        // The input is trimmed and split the way Chunks splits, so 3.5 stays whole and the
        // unfinished "And so" is kept.
        Assert.Equal(["It is 3.5 m.", "Yes!", "And so"], TranscriptWriter.Sentences(" It is 3.5 m. Yes! And so "));
    }
}
