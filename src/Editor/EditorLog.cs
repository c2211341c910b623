/*
 * Appends timestamped edit records to a log file, comparing the cue lists from before and after
 * each change to report retimed or new cues. Change builds the message and passes it to Write,
 * which drops any file error so logging can't interrupt editing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LorlaRa.Editor;

/// <summary>Dev diagnostics written to Logs\editor.log in the app's data folder.
/// Every edit is recorded with the selection, the line counts and the cues whose
/// timing it changed.
/// </summary>
internal static class EditorLog
{
    /// <summary>
    /// Creates the Logs folder on every read, so callers can append without checking that it
    /// exists.
    /// </summary>
    public static string FilePath
    {
        get
        {
            string dir = Path.Combine(AppInfo.DataFolder, "Logs");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "editor.log");
        }
    }

    public static void Write(string s)
    {
        try { File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-ddTHH:mm:sszzz} {s}\n"); }
        catch (Exception) { }
    }

    /// <summary>
    /// Shows the cue number one-based, its times to two decimals in invariant culture, and at most
    /// 40 characters of text with newlines flattened to spaces.
    /// </summary>
    static string Describe(Captions.Line l) =>
        FormattableString.Invariant($"#{l.Number + 1} {l.Start:0.00}-{l.End:0.00} \"{new string(l.Text.Replace("\n", " ").Take(40).ToArray())}\"");

    public static void Change(string name, int? selected, List<Captions.Line> before, List<Captions.Line> after)
    {
        string s = $"{name}: selected {(selected is { } i ? $"#{i + 1}" : "none")}, lines {before.Count} -> {after.Count}";
        if (selected is { } sel && sel >= 0 && sel < before.Count)
            s += "\n    was " + Describe(before[sel]);

        // Cues whose timing differs afterwards, matched by text and occurrence.
        Dictionary<string, Captions.Line> Keyed(List<Captions.Line> ls)
        {
            // Keys each cue by its occurrence index and its text, so a second identical "Yes"
            // becomes "1|Yes" and doesn't overwrite the first "0|Yes".
            var seen = new Dictionary<string, int>();
            var d = new Dictionary<string, Captions.Line>();
            foreach (var l in ls)
            {
                int n = seen.GetValueOrDefault(l.Text); seen[l.Text] = n + 1;
                d[$"{n}|{l.Text}"] = l;
            }
            return d;
        }

        var prev = Keyed(before);
        var moved = new List<string>();
        foreach (var (key, l) in Keyed(after).OrderBy(p => p.Value.Number))
        {
            prev.TryGetValue(key, out var old);
            // A cue is reported when its key has no match before the edit, or when either time
            // shifted by half a hundredth of a second or more.
            if (old == null || Math.Abs(old.Start - l.Start) >= 0.005 || Math.Abs(old.End - l.End) >= 0.005)
                moved.Add(Describe(l) + (old != null ? FormattableString.Invariant($" (was {old.Start:0.00}-{old.End:0.00})") : " (new text)"));
        }
        // Only the first 12 changes are listed, followed by a count of the rest.
        foreach (var m in moved.Take(12)) s += "\n    now " + m;
        if (moved.Count > 12) s += $"\n    ... {moved.Count - 12} more";
        Write(s);
    }
}
