/*
 * Checks Captions, a track of timed words grouped into lines, and WordClock, which times words
 * from a growing transcript. Helper C builds tracks from "word@time" specs with an optional
 * offset. Show and Times read back lines in video time and word start times, so each edit can be
 * checked as text. The tests cover segmenting, the editing operations, reordering, importing and
 * transcribing, cue and display building, SRT, ASS and text output, and cloning with JSON
 * round-trips.
 */
using System.Globalization;
using System.Text.Json;
using LorlaRa.Editor;
using Xunit;

namespace LorlaRa.Tests;

public class CaptionsTests
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>A track from "word@time" or "word@time-end" items, one a word.</summary>
    static Captions C(string spec, double offset = 0) => new([.. spec.Split(' ').Select(item =>
    {
        var times = item[(item.LastIndexOf('@') + 1)..].Split('-');
        return new Word(item[..item.LastIndexOf('@')], double.Parse(times[0], Inv))
            { E = times.Length > 1 ? double.Parse(times[1], Inv) : null };
    })], offset);

    /// <summary>The lines as "start-end text" in video time, with clearAfter 2.</summary>
    static string Show(Captions c) =>
        string.Join(" | ", c.Lines(2).Select(l => FormattableString.Invariant($"{l.Start:0.##}-{l.End:0.##} {l.Text}")));

    static string Times(Captions c) => string.Join(" ", c.Words.Select(w => w.T.ToString("0.##", Inv)));

    [Theory]
    [InlineData("a@1 b@2-2.5 c@3", true, "2 1")]
    [InlineData("a@1 b@3", false, "1 1")]
    [InlineData("a@1 b@3", true, "2")]
    [InlineData("a@1 b@2.5", false, "2")]
    [InlineData("Hello@1 there@1 friend.@1 Next@1", false, "3 1")]
    [InlineData("Yes.@1 Next@1", false, "2")]
    [InlineData("W@1 W@1 W@1 W@1 W@1 W@1 W@1 W@1", false, "6 2")]
    public void SegmentsBreakAtEndsPausesSentencesAndTheCharacterLimit(string spec, bool fixedLines, string counts)
    {
        // "W" becomes a ten-letter word, so only the character-limit case depends on word length.
        var c = C(spec.Replace("W", "wwwwwwwwww"));
        c.FixedLines = fixedLines;
        Assert.Equal(counts, string.Join(" ", c.Segments.Select(s => s.Count)));
    }

    [Theory]
    [InlineData("the big cat sat", "10 10.5 11 12 20", "the big cat sat")]
    [InlineData("the dog sat", "10 11 12 20", "the dog sat")]
    [InlineData("the cat\nsat down", "10 11 12 12.3 20", "the cat\nsat down")]
    [InlineData(" ", "10 11 12 20", "the cat sat")]
    public void SetTextKeepsTheTimesOfMatchedWords(string text, string times, string line)
    {
        var c = C("the@10 cat@11 sat@12-13 next@20");
        c.Words[0].A = new() { Color = "FF0000" };
        c.SetText(c.Segments[0], text);
        Assert.Equal(times, Times(c));
        var first = c.Lines(2)[0];
        Assert.Equal((line, 13.0, "FF0000"), (first.Text, first.End, first.Info?.Color));
    }

    [Fact]
    public void AddLineGoesInByTimeAndCutsTheLineBefore()
    {
        var c = C("a@10 b@11 c@30-31");
        // Double spaces shrink to one and the newline is kept. The new line lasts the given 2 s
        // (12-14) and cuts a b, which would run to 13, at 12. A whitespace-only line is not added.
        c.AddLine("new  words\nhere", 12, 2);
        c.AddLine(" ", 40, 2);
        Assert.Equal("10-12 a b | 12-14 new words\nhere | 30-31 c", Show(c));
        // Between two words of a line, the words before the new line end there.
        c.AddLine("mid", 10.5, 2);
        // Adding at 10.5, between a and b, ends a's part there, so b becomes its own line from 11.
        Assert.Equal("10-10.5 a | 10.5-11 mid | 11-12 b | 12-14 new words\nhere | 30-31 c", Show(c));
    }

    [Fact]
    public void DeleteRemovesTheLinesWords()
    {
        var c = C("a@1-2 b@3 c@4-5 d@7-8");
        // Only the second line's words (b and c) go. The lines before and after keep their times.
        c.Delete(c.Segments[1]);
        Assert.Equal("1-2 a | 7-8 d", Show(c));
    }

    [Fact]
    public void SplitDividesTheLinesTimeByWords()
    {
        var c = C("a@10 b@10.5 c@11 d@11.5-14");
        c.Words[0].A = new() { Color = "FF0000" };
        // A split at index 4, past the last word, changes nothing. A split at 1 ends the first
        // part at b's start, 11, and spreads b c d from 11 (11, 11.43, 11.86). Both parts keep the
        // color.
        c.Split(c.Segments[0], 4, 2);
        c.Split(c.Segments[0], 1, 2);
        Assert.Equal("10-11 a | 11-14 b c d", Show(c));
        Assert.Equal("10 11 11.43 11.86", Times(c));
        Assert.All(c.Lines(2), l => Assert.Equal("FF0000", l.Info?.Color));
    }

    [Theory]
    [InlineData(true, 11.2, 2)]
    [InlineData(false, 11.2, 1)]
    [InlineData(true, 13.5, 3)]
    [InlineData(true, 10.05, null)]
    [InlineData(true, 13.95, null)]
    public void SplitWordFollowsWordTimesOrTheShareOfTime(bool wordTimed, double time, int? k)
    {
        var c = C("a@10 b@11 c@12 d@13-14");
        c.WordTimed = wordTimed;
        Assert.Equal(k, c.SplitWord(c.Segments[0], time, 2));
    }

    [Fact]
    public void SplitAtEndsTheFirstPartAtTheMoment()
    {
        var c = C("a@10 b@11 c@12 d@13-14");
        // Both parts are re-spread over their new spans: a b over 10-11.2 gives 10 and 10.6, and c
        // d from 11.2 to 14 give 11.2 and 12.6.
        c.SplitAt(c.Segments[0], 11.2, 2);
        Assert.Equal("10-11.2 a b | 11.2-14 c d", Show(c));
        Assert.Equal("10 10.6 11.2 12.6", Times(c));
    }

    [Fact]
    public void JoinWithNextKeepsThisLinesLook()
    {
        var c = C("a@10 b@11-12 c@12.5-14");
        c.Words[2].A = new() { Color = "00FF00" };
        c.Words[2].N = true;
        // After two joins one line remains. c's N flag and color are dropped because the joined
        // line keeps the first line's look, so UsesColors is false.
        c.JoinWithNext(c.Segments[0]);
        c.JoinWithNext(c.Segments[0]);
        Assert.Equal("10-14 a b c", Show(c));
        Assert.False(c.UsesColors);
    }

    [Theory]
    [InlineData("p@10-12 x@13 y@14-15 n@16-20", "10-10.3 p | 10.3-19.7 x y | 19.7-20 n")]
    [InlineData("p@10-10.2 x@10.2-10.4 n@10.4-10.8", "10-10.2 p | 10.2-10.4 x | 10.4-10.8 n")]
    public void SetBlockLeavesTheNeighboursTheirMinimum(string spec, string lines)
    {
        var c = C(spec);
        c.FixedLines = true;
        // Asking for 9-25 squeezes the neighbours down to 0.3 s each, p to 10-10.3 and n to
        // 19.7-20. In the second case they have no room to give, so nothing moves.
        c.SetBlock(c.Segments[1], 9, 25, 2);
        Assert.Equal(lines, Show(c));
    }

    [Theory]
    [InlineData(true, "12.7-13 a b | 19-21 c")]
    [InlineData(false, "10-10.3 a b | 19-21 c")]
    public void SetStartAndSetEndKeepTheLineAtLeastAThirdOfASecond(bool start, string lines)
    {
        var c = C("a@11 b@12-14 c@20-22", 1);
        // With offset 1, the line shows 10-13. A start of 50 is held 0.3 s before the end (12.7),
        // and an end of 0 is held 0.3 s after the start (10.3).
        if (start) c.SetStart(c.Segments[0], 50, 2);
        else c.SetEnd(c.Segments[0], 0, 2);
        Assert.Equal(lines, Show(c));
    }

    [Theory]
    [InlineData(0, 1, -1, -0.5, 6, 3.5)]
    [InlineData(1, 1, -5, -2.9, 3.1, 3.1)]
    [InlineData(1, 1, 5, 2.9, 8.9, 4)]
    [InlineData(0, null, 3, 3, 9, 7)]
    [InlineData(3, 1, 1, 0, 6, 4)]
    [InlineData(2, 1, 0.0004, 0, 6, 4)]
    public void ShiftStopsAtTheLinesAroundAndAtVideoStart(int first, int? count, double seconds, double moved, double c, double bEnd)
    {
        // Shift returns how far the lines moved. Moving line a b by -1 stops after 0.5 at video
        // start. Moving c by ±5 stops after 2.9 at the lines around it, trimming b's end to 3.1
        // when going back. A null count moves every line from the first one, a first of 3 moves
        // nothing, and 0.0004 s reports 0.
        var t = C("a@2 b@3-4 c@6-7 d@10-11", 1.5);
        Assert.Equal(moved, t.Shift(first, count, seconds, 2), 6);
        Assert.Equal((c, bEnd), (Math.Round(t.Words[2].T, 6), Math.Round(t.Words[1].E!.Value, 6)));
    }

    [Theory]
    [InlineData(1, 12.5, "10 12.5 12.5")]
    [InlineData(1, 5, "9 9 12")]
    [InlineData(0, 20, "12.95 12.95 12.95")]
    [InlineData(3, 11, "10 11 12")]
    public void SetWordTimeMovesTheWordsAroundItAndStaysInTheLine(int k, double time, string times)
    {
        var c = C("p@8-9 a@10 b@11 c@12-13");
        c.SetWordTime(c.Segments[1], k, time, 2);
        Assert.Equal("8 " + times, Times(c));
        Assert.Equal(13, c.Words[3].E);
    }

    [Theory]
    [InlineData(false, true, "10 11 12 13")]
    [InlineData(false, false, "10 10 10 10")]
    [InlineData(true, true, "10 11.33 11.33 12.67")]
    public void SpreadWordsPlacesEachGroup(bool joined, bool evenly, string times)
    {
        var c = C("a@10 b@10 c@10 d@10-14");
        c.Words[2].J = joined ? true : null;
        c.SpreadWords(c.Segments[0], evenly, 2);
        Assert.Equal(times, Times(c));
    }

    [Fact]
    public void JoinSeparateAndNewScreenKeepTheWordRules()
    {
        var c = C("a@10 b@11 c@12 d@13-14");
        // Join gives c b's time 11. Groups lists word ranges as (start, end), and a range that
        // begins inside a group starts its first group there.
        c.Join(1, 3);
        Assert.Equal("10 11 11 13", Times(c));
        Assert.Equal([(0, 1), (1, 3), (3, 4)], c.Groups(0, 4));
        Assert.Equal([(2, 3), (3, 4)], c.Groups(2, 4));

        // Only word 1 keeps the new-screen flag; word 0 begins the track and word 2 is inside b's
        // group.
        foreach (var i in new[] { 0, 1, 2 }) c.SetNewScreen(i, true);
        Assert.Equal([null, true, null], c.Words.Take(3).Select(w => w.B));

        // Separate splits the group again and gives c its own time, 11.4, inside the line.
        c.Separate(1, 3, c.Segments[0], 2);
        Assert.Equal("10 11 11.4 13", Times(c));
        Assert.Equal(4, c.Groups(0, 4).Count);
    }

    [Theory]
    [InlineData("a@10 b@11 c@5", 0, "5-7 c | 10-13 a b")]
    [InlineData("a@10 m@11.5 b@13-14 c@12-15", 0, "10-12 a m b | 12-15 c")]
    [InlineData("a@10-12 x@20-20.01", 1, "10-12 a")]
    public void PutLinesInOrderSortsSqueezesAndDropsEmptyLines(string spec, int removed, string lines)
    {
        // PutLinesInOrder sorts lines by start and returns how many were dropped. A line
        // overlapping the next is squeezed to end where it starts, and the 0.01 s line x is
        // dropped. It leaves FixedLines on.
        var c = C(spec);
        Assert.Equal(removed, c.PutLinesInOrder(2));
        Assert.Equal(lines, Show(c));
        Assert.True(c.FixedLines);
        // Squeezing a m b into 10-12 moves m from 11.5 to 11.47.
        if (spec.Contains('m')) Assert.Equal(11.47, c.Words[2].T, 6);
    }

    [Theory]
    [InlineData(10.0, "6.5-7.5 a | 9.9-10.2 b")]
    [InlineData(null, "6.5-7.5 a | 9.9-13.5 b")]
    public void PrepareForEditingCutsEndsAtTheVideoEnd(double? videoEnd, string lines)
    {
        var c = C("a@8-9 b@11.4-15", 1.5);
        // With offset 1.5, b starts at 9.9 in video time. A video end of 10 would cut it, but it
        // still keeps 0.3 s (to 10.2). With no video end it keeps 13.5.
        c.PrepareForEditing(2, videoEnd);
        Assert.Equal(lines, Show(c));
    }

    [Fact]
    public void ReplaceAllIgnoresCaseAndDeletesEmptiedLines()
    {
        var c = C("The@1 cat@1.5-3 the@4-5 there@6-7");
        // Matching ignores case and counts "The", "the" and the start of "there". An empty search
        // counts and replaces nothing.
        Assert.Equal(3, c.Matches("the"));
        Assert.Equal(0, c.Matches(""));
        Assert.Equal(0, c.ReplaceAll("", "x"));
        // Removing "the" leaves "re", drops the emptied word from "The cat", and deletes the line
        // that held only "the".
        Assert.Equal(3, c.ReplaceAll("the", ""));
        Assert.Equal("1.5-3 cat | 6-7 re", Show(c));
    }

    [Fact]
    public void SetColorDropsALineInfoLeftEmpty()
    {
        var c = C("a@1-2 b@3-4");
        c.Words[1].A = new() { AssStyle = "Big" };
        // Clearing the color drops Info when nothing else is left, but word 1 keeps its Info
        // because AssStyle is still set.
        c.SetColor(c.Segments[0], "FF0000");
        Assert.True(c.UsesColors);
        c.SetColor(c.Segments[0], null);
        c.SetColor(c.Segments[1], "00FF00");
        c.SetColor(c.Segments[1], null);
        Assert.False(c.UsesColors);
        Assert.Null(c.Words[0].A);
        Assert.Equal("Big", c.Words[1].A?.AssStyle);
    }

    [Fact]
    public void ImportedTrimsOverlapsAndCountsThem()
    {
        // The input order is not sorted, and the list holds an overlap, a 0.01 s cue, a blank cue,
        // a cue starting before zero and a cue with an empty Info.
        var first = new Captions.ImportedCue { Start = 1, End = 5, Text = "First", Info = new() { Color = "FF0000" } };
        List<Captions.ImportedCue> cues =
        [
            new() { Start = 3, End = 6, Text = "Second\nline" }, first,
            new() { Start = 1, End = 1.01, Text = "Short" }, new() { Start = 8, End = 9, Text = " " },
            new() { Start = -1, End = 0.5, Text = "Early", Info = new() }, new() { Start = 3, End = 4, Text = "Same" },
        ];
        // The short and blank cues are gone, Early is held at 0, and First ends at 3 where Second
        // starts. The returned count is 2. Imported leaves the input cue's End at 5, and the track
        // is not word-timed.
        var (c, moved) = Captions.Imported(cues);
        Assert.Equal(2, moved);
        Assert.Equal("0-0.5 Early | 1-3 First | 3-3.05 Second\nline | 3.05-4 Same", Show(c));
        Assert.Equal([null, "FF0000", null, null], c.Lines(2).Select(l => l.Info?.Color));
        Assert.Null(c.Words[0].A);
        Assert.Equal(5, first.End);
        Assert.False(c.WordTimed);
    }

    [Fact]
    public void TranscribedTimesEachWordWhenItFirstAppeared()
    {
        // Each word keeps the time of the first partial transcript that held it.
        var c = Captions.Transcribed([(1, "Hello"), (2, "Hello there"), (3, "Hello there friend.")], 1.5);
        Assert.Equal("1 2 3", Times(c));
        Assert.Equal("-0.5-3.5 Hello there friend.", Show(c));
    }

    [Fact]
    public void CuesStartAtZeroLastAThirdOfASecondAndEndAtTheNext()
    {
        // With offset 1, a's cue is held at 0 and lasts the 0.3 s minimum. "b c" ends at d's
        // start, 2.25.
        var c = C("a@0.5-0.6 b@3 c@3.1-3.2 d@3.25-5", 1);
        Assert.Equal([(0, 0.3, "a"), (2, 2.25, "b c"), (2.25, 4, "d")],
            c.Cues(2, false).Select(q => (Math.Round(q.Start, 6), Math.Round(q.End, 6), q.Text)));
        Assert.Equal((0, 0.3), (c.Cues(2, true)[0].Start, Math.Round(c.Cues(2, true)[0].End, 6)));
    }

    [Fact]
    public void OneLineCuesCutALineIntoPiecesByWidth()
    {
        // The 3 s are shared by text length: 18, 20 and 22 characters out of 60 give 0.9, 1.0 and
        // 1.1 s.
        var c = C("one@10 two@10 three@10 four@10 five@10 six@10 seven@10 eight@10 nine@10 ten@10 eleven@10 twelve@10-13");
        Assert.Equal([(10, 10.9, "one two three four"), (10.9, 11.9, "five six seven eight"), (11.9, 13, "nine ten eleven twelve")],
            c.Cues(2, true).Select(q => (Math.Round(q.Start, 6), Math.Round(q.End, 6), q.Text)));
        Assert.Equal("five six seven eight", c.OneLineText(11, 2));
        Assert.Equal("", c.OneLineText(13.5, 2));
    }

    [Theory]
    [InlineData(10.7, "one two")]
    [InlineData(9, "")]
    public void OneLineTextShowsTheStartedWordsOfThePiece(double time, string text) =>
        Assert.Equal(text, C("one@10 two@10.5 three@11 four@11.5 five@12-13").OneLineText(time, 2));

    [Theory]
    [InlineData("a@10 b@11 c@14", 2, 11.5, "a b")]
    [InlineData("a@10 b@11 c@14", 2, 13.5, "")]
    [InlineData("a@10 b@11 c@14", 2, 14.5, "c")]
    [InlineData("a@10 b@11 c@14", 0, 100, "a b c")]
    [InlineData("a@10 b@11-12 c@12.5", 2, 11.9, "a b")]
    [InlineData("a@10 b@11-12 c@12.5", 2, 12.1, "")]
    [InlineData("a@10", 2, 9, "")]
    public void TextAtShowsStartedWordsUntilTheLineClears(string spec, double clearAfter, double time, string text) =>
        Assert.Equal(text, C(spec).TextAt(time, clearAfter));

    [Fact]
    public void DisplayKeepsLineBreaksAndTheLinesColor()
    {
        var c = C("a@10 b@10 c@10-12");
        c.Words[2].N = true;
        c.Words[0].A = new() { Color = "FF0000" };
        // N starts c on a new line. In the one-line rolling display that break becomes a space,
        // and both keep word 0's color.
        Assert.Equal(("a b\nc", "FF0000"), c.Display(10.5, 2, false));
        Assert.Equal(("a b c", "FF0000"), c.Display(10.5, 2, true, roll: true));
    }

    [Theory]
    [InlineData(12.5, false, "c")]
    [InlineData(12.5, true, "a b c")]
    [InlineData(15, true, "a b c d")]
    [InlineData(18, true, "")]
    [InlineData(9, true, "")]
    public void RollingKeepsEarlierLinesAboveForAWhile(double time, bool roll, string text) =>
        Assert.Equal(text, C("a@10 b@11-12 c@12 d@13-14").Display(time, 3, false, roll).text);

    [Theory]
    [InlineData(12.1, 1, 0.1, "a b")]
    [InlineData(13.5, 0, 1, "")]
    [InlineData(20, 0, 1, "")]
    public void RollStateAtTellsPendingWordsAndTheGlide(double time, int pending, double since, string previous)
    {
        // At 12.1, c started 0.1 s earlier under "a b", with one word pending. Later times report
        // no previous text.
        var st = C("a@10 b@11-12 c@12 d@13-14").RollStateAt(time, 3);
        Assert.Equal((pending, since, previous), (st.Pending, Math.Round(st.Since, 6), st.Previous));
    }

    [Fact]
    public void ShownPutsWholeLinesUpAtOnceOnACopy()
    {
        var c = C("a@10 b@11 c@13");
        // For a word-timed track, Shown moves each line's words to the line's start on a copy and
        // leaves the source unchanged. It returns the same instance when not asked or when the
        // track isn't word-timed.
        var shown = c.Shown(2, true);
        Assert.Equal("10 10 13", Times(shown));
        Assert.Equal("10-13 a b | 13-15 c", Show(shown));
        Assert.Equal("10 11 13", Times(c));
        Assert.Same(c, c.Shown(2, false));
        c.WordTimed = false;
        Assert.Same(c, c.Shown(2, true));
    }

    static Captions Saved()
    {
        // The braces in "{two}" check output escaping, because ASS reads braces as an override
        // block.
        var c = C("Hello@10 there.@10.5-12 This@13 line@13 is@13 long@13 enough@13 to@13 wrap@13 in@13 {two}.@13-16");
        c.Words[0].A = new() { Color = "FF0000", AssStyle = "Big", AssTags = "\\b1", AssFields = new() { ["Layer"] = "1", ["Effect"] = "x" } };
        c.Words[1].N = true;
        return c;
    }

    [Fact]
    public void SrtFileWrapsLongWordTimedLines()
    {
        var c = Saved();
        // The N flag breaks "Hello" from "there.", and the long word-timed line wraps near its
        // middle. When not word-timed it stays on one line, and Txt writes one line per caption.
        Assert.Equal("1\n00:00:10,000 --> 00:00:12,000\nHello\nthere.\n\n2\n00:00:13,000 --> 00:00:16,000\n" +
            "This line is long enough\nto wrap in {two}.\n", c.SrtFile(2, false));
        c.WordTimed = false;
        Assert.EndsWith("\nThis line is long enough to wrap in {two}.\n", c.SrtFile(2, false));
        Assert.Equal("Hello there.\nThis line is long enough to wrap in {two}.\n", c.Txt(2));
    }

    [Fact]
    public void AssUsesAKeptHeaderWithTheLinesOwnStyleAndFields()
    {
        // A kept header is used as given. Word 0's Info supplies the style name, the layer and
        // effect from AssFields, the color reversed to &H000000FF&, and its tags.
        var ass = Saved().Ass(2, new CaptionStyle(), 1280, 720, "T", "[Script Info]\n[Events]");
        Assert.Equal("[Script Info]\n[Events]\n" +
            "Dialogue: 1,0:00:10.00,0:00:12.00,Big,,0,0,0,x,{\\c&H000000FF&\\b1}Hello\\Nthere.\n" +
            "Dialogue: 0,0:00:13.00,0:00:16.00,Default,,0,0,0,,This line is long enough to wrap in (two).\n", ass);
    }

    [Fact]
    public void AssBuildsAHeaderFromTheStyle()
    {
        var style = new CaptionStyle();
        var c = Saved();
        // SkipLast(2) drops the second Dialogue line and the empty text after the final newline,
        // so only the header and first line are compared.
        Assert.Equal(Captions.AssHeader(style, c.Spot(style), c.Height, 1280, 720, "T") +
            "Dialogue: 1,0:00:10.00,0:00:12.00,Default,,0,0,0,x,{\\c&H000000FF&\\b1}Hello\\Nthere.\n",
            string.Join("\n", c.Ass(2, style, 1280, 720, "T", null).Split('\n').SkipLast(2)) + "\n");
    }

    [Theory]
    [InlineData(Position.Middle, null, Placement.Bar, Position.Top)]
    [InlineData(Position.Custom, 0.1, Placement.Bar, Position.Top)]
    [InlineData(Position.Custom, 0.9, Placement.Bar, Position.Bottom)]
    [InlineData(Position.Custom, 0.1, Placement.OnVideo, Position.Custom)]
    [InlineData(Position.Custom, null, Placement.Bar, Position.Top)]
    public void SpotMeasuresTheHeightFromTheTop(Position position, double? height, Placement placement, Position spot) =>
        Assert.Equal(spot, new Captions { Position = position, Height = height }.Spot(new CaptionStyle { Placement = placement }));

    [Theory]
    [InlineData("#FF8000", 0, "&H000080FF&")]
    [InlineData("ff8000", 1, "&HFF0080FF&")]
    [InlineData("F", 0.5, "&H800000F0&")]
    public void AssColorReversesTheBytesAndAddsAlpha(string hex, double alpha, string ass) =>
        Assert.Equal(ass, Captions.AssColor(hex, alpha));

    [Theory]
    [InlineData(Placement.Bar, Background.Outline, Position.Bottom, null, "&H00000000,&H00000000,-1,0,0,0,100,100,0,0,3,6,0,2,")]
    [InlineData(Placement.OnVideo, Background.Box, Position.Top, null, "&H40000000,&H40000000,-1,0,0,0,100,100,0,0,3,6,0,8,")]
    [InlineData(Placement.OnVideo, Background.Outline, Position.Middle, null, "&H00000000,&H80000000,-1,0,0,0,100,100,0,0,1,3,0,5,")]
    [InlineData(Placement.OnVideo, Background.Shadow, Position.Custom, 0.5, "&H00000000,&H80000000,-1,0,0,0,100,100,0,0,1,0,2,5,")]
    [InlineData(Placement.OnVideo, Background.Plain, Position.Custom, null, "&H00000000,&H80000000,-1,0,0,0,100,100,0,0,1,0,0,8,")]
    [InlineData(Placement.OnVideo, Background.Plain, Position.Custom, 0.1, "&H00000000,&H80000000,-1,0,0,0,100,100,0,0,1,0,0,8,")]
    [InlineData(Placement.OnVideo, Background.Plain, Position.Custom, 0.9, "&H00000000,&H80000000,-1,0,0,0,100,100,0,0,1,0,0,2,")]
    public void AssHeaderStyleFollowsTheLook(Placement placement, Background background, Position spot, double? height, string tail)
    {
        var style = new CaptionStyle { Placement = placement, Background = background };
        Assert.Contains($"\nStyle: Default,Segoe UI,40,&H00FFFFFF,&H000000FF,{tail}36,36,36,1\n",
            Captions.AssHeader(style, spot, height, 1280, 720, "T"));
    }

    [Theory]
    [InlineData("short enough", "short enough")]
    [InlineData("already\nbroken but long enough to be wrapped here", "already\nbroken but long enough to be wrapped here")]
    [InlineData("aaaaaaaaaaaaaaaaaa bbbb cccccccccccccccc", "aaaaaaaaaaaaaaaaaa\nbbbb cccccccccccccccc")]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
    public void WrappedBreaksLongTextNearTheMiddle(string text, string wrapped) =>
        Assert.Equal(wrapped, Captions.Wrapped(text));

    [Fact]
    public void CloneIsDeepAndSurvivesJson()
    {
        var c = Saved();
        c.Words[3].J = true;
        c.Words[4].B = true;
        c.Position = Position.Custom;
        c.Height = 0.4;
        var copy = c.Clone();
        Assert.True(copy.Same(c));
        copy.Words[0].A!.AssFields!["Layer"] = "2";
        Assert.False(copy.Same(c));
        Assert.Equal("1", c.Words[0].A!.AssFields!["Layer"]);

        var back = JsonSerializer.Deserialize<Captions>(JsonSerializer.Serialize(c))!;
        Assert.True(back.Same(c));
    }

    [Fact]
    public void WordClockKeepsThePrefixAndLendsStaleTimesToNewWords()
    {
        // The common prefix keeps its times. New words x and y take the times of b and c, which
        // they replaced (2 and 3), and d gets 5.
        var clock = new WordClock();
        foreach (var (text, t) in new[] { ("a", 1.0), ("a b", 2), ("a b c", 3), ("a x y c", 4), ("a x y c d", 5) })
            clock.Update(text, t);
        Assert.Equal("a1 x2 y3 c3 d5", string.Concat(clock.Words.Select(w => $"{w.W}{w.T} ")).Trim());
    }

    [Fact]
    public void WordClockArchivesAHeavyRewrite()
    {
        // A rewrite that replaces most of the words keeps the old words in front. The new words
        // are timed from the update that brought them (9, 9, 10).
        var clock = new WordClock();
        clock.Update("w1 w2 w3 w4 w5 w6 w7 w8", 1);
        clock.Update("totally new", 9);
        clock.Update("totally new stuff", 10);
        Assert.Equal("w1 w2 w3 w4 w5 w6 w7 w8 totally new stuff", string.Join(" ", clock.Words.Select(w => w.W)));
        Assert.Equal([1.0, 9, 9, 10], clock.Words.Skip(7).Select(w => w.T));
    }

    [Theory]
    [InlineData("Hello, world", "hello there World!", "0-0 1-2")]
    [InlineData("a b c", "c b a", "2-0")]
    [InlineData("", "a", "")]
    public void WordClockMatchIgnoresCaseAndPunctuation(string a, string b, string pairs) =>
        Assert.Equal(pairs, string.Join(" ", WordClock.Match(Captions.Tokens(a), Captions.Tokens(b)).Select(p => $"{p.A}-{p.B}")));
}
