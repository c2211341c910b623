/*
 * Checks that CaptionFile loads SRT and ASS files by extension, and that the SRT and ASS parsers
 * keep or drop cues as intended. It also covers time parsing and formatting, and the extension and
 * title of each export format. The load tests write a temp file, load it and delete it in a
 * finally block. The parser tests read the same two sample constants, so cue counts and skipped
 * blocks come from one source.
 */
using System.IO;
using LorlaRa.Editor;
using Xunit;

namespace LorlaRa.Tests;

public class CaptionFileTests
{
    /// <summary>
    /// Four blocks follow a byte-order mark: a valid one with a font color and italics, one with no
    /// time line, one with an unreadable start, and one whose end comes before its start. Only the
    /// first and last become cues.
    /// </summary>
    const string Srt = "\uFEFF1\r\n00:00:01,500 --> 00:00:03,000 X1:10\r\n<font color=\"#ff8000\">Hello</font> <i>there</i>\r\nfriend\r\n\r\n" +
        "2\r\nno times here\r\n\r\n3\r\n00:00:bad --> 00:00:05,000\r\nSkipped\r\n\r\n4\r\n00:00:06,000 --> 00:00:05,000\r\nBackwards\r\n";

    /// <summary>
    /// Style and Layer come before Text in this Format line, so fields must be read by the Format
    /// line's names. The Comment line and the short "Dialogue: too,few" line give no cue, which
    /// leaves two.
    /// </summary>
    const string Ass = "[Script Info]\nTitle: Test\n\n[V4+ Styles]\nStyle: Big,Arial,40\n\n[Events]\n" +
        "Format: Start, End, Style, Layer, Text\n" +
        "Comment: 0:00:00.00,0:00:01.00,Big,0,hidden\n" +
        "Dialogue: 0:00:01.00,0:00:02.50,Big,1,{\\b1}{\\c&H0000FF&}Hi, you{\\i1}\\Nthere\\hnow\n" +
        "Dialogue: 0:00:03.00,0:00:04.00,Big,0,{\\1c&H00FF8000&}Plain\n" +
        "Dialogue: too,few\n";

    [Theory]
    [InlineData(".srt")]
    [InlineData(".ass")]
    [InlineData(".SSA")]
    public void LoadReadsACaptionFileByItsExtension(string ext)
    {
        // A GUID in the name keeps the parallel theory cases from writing to the same file.
        string path = Path.Combine(Path.GetTempPath(), $"lorlara-{Guid.NewGuid()}{ext}");
        File.WriteAllText(path, ext == ".srt" ? Srt : Ass);
        try
        {
            var loaded = CaptionFile.Load(path);
            // For SRT, Text is the file without its byte-order mark. The ASS sample has none, so
            // it must come back unchanged.
            Assert.Equal(ext == ".srt" ? Srt.TrimStart('\uFEFF') : Ass, loaded.Text);
            Assert.Equal(2, loaded.Cues.Count);
            // Only ASS loads keep a header. The ".SSA" case shows that the extension check ignores
            // case.
            Assert.Equal(ext != ".srt", loaded.AssHeader != null);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void LoadRefusesOtherExtensionsAndUnreadableFiles()
    {
        string path = Path.Combine(Path.GetTempPath(), $"lorlara-{Guid.NewGuid()}.txt");
        File.WriteAllText(path, Srt);
        try { Assert.Equal("Open an .srt or .ass file.", Assert.Throws<IOException>(() => CaptionFile.Load(path)).Message); }
        finally { File.Delete(path); }
        // This path ends in ".srt" and so passes the extension check, but no file was written
        // there, so the read fails with its own message.
        Assert.Equal("The file can't be read.", Assert.Throws<IOException>(() => CaptionFile.Load(path + ".srt")).Message);
    }

    [Fact]
    public void ParseSrtKeepsTheFontColorAndSkipsBadBlocks()
    {
        // ParseSrt is given "\n" line ends and no byte-order mark, so the sample is normalized
        // first.
        var cues = CaptionFile.ParseSrt(Srt.Replace("\r\n", "\n").Replace("\uFEFF", ""));
        Assert.Equal(2, cues.Count);
        // Font and italic tags leave the text. The font color is kept in Info.Color as upper-case
        // hex without '#'.
        Assert.Equal((1.5, 3.0, "Hello there\nfriend", "FF8000"), (cues[0].Start, cues[0].End, cues[0].Text, cues[0].Info?.Color));
        // The backwards block gets its end raised to its start (6.0, 6.0). Having no tags, it gets
        // no Info.
        Assert.Equal((6.0, 6.0, "Backwards", null), (cues[1].Start, cues[1].End, cues[1].Text, cues[1].Info));
    }

    [Fact]
    public void ParseAssFollowsTheFormatLineAndKeepsTheTags()
    {
        var (cues, header) = CaptionFile.ParseAss(Ass);
        Assert.Equal(2, cues.Count);
        var hi = cues[0];
        Assert.Equal((1.0, 2.5, "Hi, you\nthere now"), (hi.Start, hi.End, hi.Text));
        // The ASS color is stored as BGR, so &H0000FF& reads as FF0000. \b1 is kept as AssTags, \N
        // becomes a newline and \h a space.
        Assert.Equal(("FF0000", "\\b1", "Big"), (hi.Info!.Color, hi.Info.AssTags, hi.Info.AssStyle));
        // Only the field with no cue property of its own, Layer, lands in AssFields.
        Assert.Equal(new Dictionary<string, string> { ["Layer"] = "1" }, hi.Info.AssFields);
        // &H00FF8000& is alpha 00 then BGR FF8000, which gives RGB 0080FF. A block holding only a
        // color tag leaves AssTags null.
        Assert.Equal(("0080FF", null), (cues[1].Info!.Color, cues[1].Info!.AssTags));
        Assert.Equal("[Script Info]\nTitle: Test\n\n[V4+ Styles]\nStyle: Big,Arial,40\n\n[Events]\n" +
            "Format: Start, End, Style, Layer, Text\n", header);
    }

    [Fact]
    public void DialogueOutsideEventsStaysInTheHeader()
    {
        // The Dialogue line sits under [Script Info], not [Events], so it stays in the header, and
        // the trailing blank lines shrink to one newline.
        var (cues, header) = CaptionFile.ParseAss("[Script Info]\nDialogue: 0,0:00:01.00,0:00:02.00,Default,,0,0,0,,x\n\n\n");
        Assert.Empty(cues);
        Assert.Equal("[Script Info]\nDialogue: 0,0:00:01.00,0:00:02.00,Default,,0,0,0,,x\n", header);
    }

    [Theory]
    [InlineData("00:01:02,500", 62.5)]
    [InlineData(" 0:01:02.50 ", 62.5)]
    [InlineData("1:02:03.5", 3723.5)]
    [InlineData("7", 7.0)]
    [InlineData("-1", null)]
    [InlineData("0:-1:00", null)]
    [InlineData("a:b", null)]
    [InlineData("1:2:3:4", null)]
    [InlineData("", null)]
    public void ParseTimeReadsSrtAndAssTimes(string text, double? seconds) =>
        Assert.Equal(seconds, CaptionFile.ParseTime(text));

    [Theory]
    [InlineData(3723.456, "1:02:03.46")]
    [InlineData(123.456, "2:03.46")]
    [InlineData(-1, "0:00.00")]
    public void TimeTextShowsHoursOnlyWhenThere(double t, string text) =>
        Assert.Equal(text, CaptionFile.TimeText(t));

    [Theory]
    [InlineData(CaptionFile.Format.Srt, "srt", "Captions for most apps (.srt)")]
    [InlineData(CaptionFile.Format.Ass, "ass", "Styled captions with colors (.ass)")]
    [InlineData(CaptionFile.Format.Txt, "txt", "Text (.txt)")]
    public void EachFormatHasItsExtensionAndTitle(CaptionFile.Format f, string ext, string title) =>
        Assert.Equal((ext, title), (CaptionFile.Extension(f), CaptionFile.Title(f)));
}
