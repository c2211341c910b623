/*
 * Formats cues as SRT, as an ASS script or as plain paragraphs, and supplies the timestamp and
 * clock formats they use. It also provides a sentence splitter that ends sentences by the same
 * rule as TranscriptRecorder.Chunks. All output uses "\n" line endings.
 */
using System.Text;

namespace LorlaRa.Engine;

public static class TranscriptWriter
{
    public static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

    public static string Srt(IEnumerable<TranscriptRecorder.Cue> cues)
    {
        var sb = new StringBuilder();
        int index = 0;
        // Blocks are numbered from 1, and each ends with a blank line.
        foreach (var cue in cues) sb.Append($"{++index}\n{SrtStamp(cue.Start)} --> {SrtStamp(cue.End)}\n{cue.Text}\n\n");
        return sb.ToString();
    }

    public static string SrtStamp(double t)
    {
        // Negative times clamp to zero. Example: 3725.4567 s rounds to 3725457 ms, giving
        // "01:02:05,457"; hours past 99 simply print more digits.
        long ms = (long)Math.Round(Math.Max(0, t) * 1000);
        return $"{ms / 3600000:00}:{ms / 60000 % 60:00}:{ms / 1000 % 60:00},{ms % 1000:000}";
    }

    public static string Ass(IEnumerable<TranscriptRecorder.Cue> cues, int width, int height, string title)
    {
        // Example: height 1080 gives font size 59 and vertical margin 54; small frames keep the
        // floors 24 and 20.
        int fontSize = Math.Max(24, (int)(height * 0.055));
        int marginV = Math.Max(20, (int)(height * 0.05));
        var sb = new StringBuilder();
        sb.Append("[Script Info]\n; Made by LorlaRa\n");
        sb.Append($"Title: {title}\nScriptType: v4.00+\nPlayResX: {width}\nPlayResY: {height}\nWrapStyle: 0\nScaledBorderAndShadow: yes\n\n");
        sb.Append("[V4+ Styles]\n");
        sb.Append("Format: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n");
        sb.Append($"Style: Default,Arial,{fontSize},&H00FFFFFF,&H000000FF,&H00000000,&H80000000,-1,0,0,0,100,100,0,0,1,3,1,2,40,40,{marginV},1\n\n");
        sb.Append("[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n");
        foreach (var cue in cues)
            sb.Append($"Dialogue: 0,{AssStamp(cue.Start)},{AssStamp(cue.End)},Default,,0,0,0,,{AssText(cue.Text)}\n");
        return sb.ToString();
    }

    public static string AssText(string text)
    {
        // Braces open override tags in ASS, so they become parentheses; a newline becomes the \N
        // hard break.
        return text.Replace("\n", "\\N").Replace("{", "(").Replace("}", ")");
    }

    public static string Txt(IEnumerable<TranscriptRecorder.Cue> cues)
    {
        // One line per run of cues that ends a sentence.
        var paragraphs = new List<string>();
        var current = "";
        foreach (var cue in cues)
        {
            current += (current.Length == 0 ? "" : " ") + cue.Text;
            // A cue ending in '.', '?' or '!' closes the paragraph; an empty cue adds a space and
            // continues it.
            if (cue.Text.Length == 0 || !".?!".Contains(cue.Text[^1])) continue;
            paragraphs.Add(current);
            current = "";
        }
        if (current.Length > 0) paragraphs.Add(current);
        // Always ends with a newline, so no cues yields just "\n".
        return string.Join("\n", paragraphs) + "\n";
    }

    public static string AssStamp(double t)
    {
        // ASS uses centiseconds and an unpadded hour: 3725.4567 s becomes 372546 cs, giving
        // "1:02:05.46".
        long cs = (long)Math.Round(Math.Max(0, t) * 100);
        return $"{cs / 360000}:{cs / 6000 % 60:00}:{cs / 100 % 60:00}.{cs % 100:00}";
    }

    // Hours appear only once the video reaches them; "m:ss" or "h:mm:ss".
    public static string Clock(double seconds)
    {
        // Floors, so 59.9 s shows "0:59"; 3725 s shows "1:02:05".
        long s = (long)Math.Floor(Math.Max(0, seconds));
        return s < 3600 ? $"{s / 60}:{s % 60:00}" : $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
    }

    public static List<string> Sentences(string text)
    {
        var sentences = new List<string>();
        var cur = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            cur.Append(text[i]);
            // Same end-of-sentence rule as Chunks; the remainder after the last terminator becomes
            // its own sentence.
            if (".?!".Contains(text[i]) && (i + 1 == text.Length || char.IsWhiteSpace(text[i + 1])))
            {
                string s = cur.ToString().Trim();
                if (s.Length > 0) sentences.Add(s);
                cur.Clear();
            }
        }
        {
            string r = cur.ToString().Trim();
            if (r.Length > 0) sentences.Add(r);
        }
        return sentences;
    }
}
