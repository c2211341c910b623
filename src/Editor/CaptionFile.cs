/*
 * Reads SubRip and ASS/SSA subtitle files into a list of timed cues, each with plain text and
 * optional styling, and gives file extensions and display names for the caption formats. Load
 * normalizes the text and picks a parser by extension. ParseSrt and ParseAss both rely on
 * ParseTime, and ParseAss also returns the file's non-dialogue lines as a header. TimeText formats
 * a time as hours, minutes, seconds and centiseconds.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace LorlaRa.Editor;

/// <summary>
/// Opening captions someone else made, as .srt or .ass. One cue per caption, each with its start
/// and end, plus the names and titles of the caption formats.
/// </summary>
public static class CaptionFile
{
    public sealed class Loaded
    {
        /// <summary>Kept whole, for ASS, so styles and effects survive a round trip.</summary>
        public string? AssHeader { get; init; }
        /// <summary>The file's own text, as read.</summary>
        public string Text { get; init; } = "";
        public List<Captions.ImportedCue> Cues { get; init; } = new();
    }

    public static string Extension(Format f) => f switch
    {
        Format.Srt => "srt",
        Format.Ass => "ass",
        _ => "txt",
    };

    public static string Title(Format f) => f switch
    {
        Format.Srt => "Captions for most apps (.srt)",
        Format.Ass => "Styled captions with colors (.ass)",
        _ => "Text (.txt)",
    };

    public static Loaded Load(string path)
    {
        string raw;
        try { raw = File.ReadAllText(path, Encoding.UTF8); }
        catch (Exception) { throw new IOException("The file can't be read."); }
        // Line endings become \n and BOM characters are removed, so both parsers can split on \n
        // alone, while Text keeps the file exactly as read.
        var text = raw.Replace("\r\n", "\n").Replace("\uFEFF", "");
        // The parser is chosen by extension only, so an .ssa file goes through the ASS parser and
        // any other extension is refused.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".srt" => new Loaded { Cues = ParseSrt(text), Text = raw },
            ".ass" or ".ssa" => ParseAss(text) switch { var (c, h) => new Loaded { Cues = c, AssHeader = h, Text = raw } },
            _ => throw new IOException("Open an .srt or .ass file."),
        };
    }

    // ---- SRT ----

    public static List<Captions.ImportedCue> ParseSrt(string text)
    {
        var cues = new List<Captions.ImportedCue>();
        // Cues are separated by a blank line. A block with no "-->" line is skipped, and lines
        // before the timing line, such as the cue number, are ignored.
        foreach (var block in text.Split("\n\n"))
        {
            var lines = block.Split('\n');
            var t = Array.FindIndex(lines, r => r.Contains("-->"));
            if (t < 0) continue;
            var times = lines[t].Split("-->");
            if (times.Length != 2) continue;
            // Anything after the end time, past a space, is dropped before parsing: "00:00:01,500
            // --> 00:00:03,000 X1:10" gives 1.5 and 3.0.
            if (ParseTime(times[0]) is not { } start || ParseTime(times[1].Trim().Split(' ')[0]) is not { } end) continue;
            var body = string.Join("\n", lines.Skip(t + 1)).Trim();
            LineInfo? info = null;
            // Only the first font color is kept, as uppercase RRGGBB; every tag is then stripped
            // from the text.
            var font = Regex.Match(body, "<font[^>]*color\\s*=\\s*\"?#?([0-9A-Fa-f]{6})");
            if (font.Success)
                info = new LineInfo { Color = font.Groups[1].Value.ToUpperInvariant() };
            var plain = Regex.Replace(body, "<[^>]+>", "");
            // End is raised to Start when it is earlier, so no cue has a negative length.
            cues.Add(new Captions.ImportedCue { Start = start, End = Math.Max(end, start), Text = plain, Info = info });
        }
        return cues;
    }

    // ---- ASS ----

    public static (List<Captions.ImportedCue>, string) ParseAss(string text)
    {
        var cues = new List<Captions.ImportedCue>();
        var header = new StringBuilder();
        var inEvents = false;
        var format = new List<string> { "Layer", "Start", "End", "Style", "Name", "MarginL", "MarginR", "MarginV", "Effect", "Text" };
        // A line starting with '[' switches sections, so Format, Dialogue and Comment lines count
        // only inside [Events].
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('['))
                inEvents = line.Equals("[events]", StringComparison.OrdinalIgnoreCase);
            if (inEvents && line.StartsWith("format:", StringComparison.OrdinalIgnoreCase))
            {
                // The Format line sets the column order for the Dialogue lines after it; the
                // default list applies until one appears.
                format = line[7..].Split(',').Select(f => f.Trim()).ToList();
                header.Append(raw).Append('\n');
                continue;
            }
            if (inEvents && line.StartsWith("Dialogue:"))
            {
                // Splitting into at most format.Count pieces keeps commas in the last column
                // intact. Lines with too few fields, or with no Start, End or Text column, are
                // skipped.
                var f = line[9..].TrimStart(' ').Split(',', format.Count);
                int Column(string n) => format.IndexOf(n);
                if (f.Length != format.Count || Column("Start") < 0 || Column("End") < 0 || Column("Text") < 0)
                    continue;
                if (ParseTime(f[Column("Start")]) is not { } start || ParseTime(f[Column("End")]) is not { } end)
                    continue;
                var body = f[Column("Text")];
                // leading override blocks: color, then everything else kept verbatim for export
                var head = "";
                // Joins every override block at the start of the text: "{\b1}{\c&H0000FF&}Hi"
                // gives head "\b1\c&H0000FF&" and body "Hi".
                while (body.StartsWith('{') && body.IndexOf('}') is var cl && cl > 0)
                { head += body[1..cl]; body = body[(cl + 1)..]; }
                var info = new LineInfo();
                // The first primary-color tag is turned from BBGGRR into RRGGBB, ignoring any
                // alpha pair, so &H0000FF& becomes FF0000. It is then removed from head, so the
                // color is kept apart from the other tags.
                var pc = Regex.Match(head, "\\\\1?c&H([0-9A-Fa-f]{2})?([0-9A-Fa-f]{6})&?");
                if (pc.Success)
                {
                    var hx = pc.Groups[2].Value; // BBGGRR
                    info.Color = (hx.Substring(4, 2) + hx.Substring(2, 2) + hx.Substring(0, 2)).ToUpperInvariant();
                    head = head.Remove(pc.Index, pc.Length);
                }
                info.AssTags = head.Length == 0 ? null : head;
                var iStyle = Column("Style");
                if (iStyle >= 0) info.AssStyle = f[iStyle].Trim();
                var fields = new Dictionary<string, string>();
                foreach (var n in new[] { "Layer", "Name", "MarginL", "MarginR", "MarginV", "Effect" })
                    if (Column(n) is var i && i >= 0)
                        fields[n] = f[i];
                info.AssFields = fields;
                // Override blocks left anywhere in the text are dropped, and the line-break and
                // hard-space escapes become real newlines and spaces.
                var plain = Regex.Replace(body, "\\{[^}]*\\}", "").Replace("\\N", "\n").Replace("\\n", "\n").Replace("\\h", " ").Trim(' ');
                cues.Add(new Captions.ImportedCue { Start = start, End = Math.Max(end, start), Text = plain, Info = info });
            }
            else if (!(inEvents && line.StartsWith("Comment:")))
            {
                // Everything except Dialogue lines and Comment lines inside [Events] goes into the
                // header, including section titles and styles.
                header.Append(raw).Append('\n');
            }
        }
        var h = header.ToString();
        // Trailing blank lines are cut until the header ends in a single newline.
        while (h.EndsWith("\n\n"))
            h = h[..^1];
        return (cues, h);
    }

    // ---- Times ----

    public static double? ParseTime(string s)
    {
        // Commas become dots, so "00:01:02,500" and "0:01:02.50" parse alike. Each colon-separated
        // part is carried over by 60, so "1:02:03.5" gives 3723.5 seconds. Negative parts,
        // unparsable parts or more than three parts give null.
        var parts = s.Trim().Replace(',', '.').Split(':');
        if (parts.Length is 0 or > 3)
            return null;
        double t = 0;
        foreach (var p in parts)
        {
            if (!double.TryParse(p, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v) || v < 0)
                return null;
            t = t * 60 + v;
        }
        return t;
    }

    public static string TimeText(double t)
    {
        // Negatives are clamped to zero, then the time is rounded to whole centiseconds. 3723.456
        // s gives 372346 and prints as "1:02:03.46"; under an hour the hour part is left out, as
        // "2:03.46".
        var centis = (long)Math.Round(Math.Max(0, t) * 100);
        var h = centis / 360000;
        var m = (centis / 6000) % 60;
        var s = (centis / 100) % 60;
        var cs = centis % 100;
        return h > 0 ? $"{h}:{m:00}:{s:00}.{cs:00}" : $"{m}:{s:00}.{cs:00}";
    }

    public enum Format { Srt, Ass, Txt }
}
