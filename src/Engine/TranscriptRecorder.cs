/*
 * Collects timestamped text snapshots whenever the captured text changes, then derives timed
 * captions from them. Cues copies the snapshots and splits the latest normalized text into
 * sentence-based chunks with character offsets. It times each chunk by the first snapshot
 * containing its opening words and the first containing all of it. Three passes then space the
 * starts, trim overlaps against the video end and stretch short cues backward so they stay
 * readable. Record and Reset may run on threads other than Cues, so every touch of the list goes
 * through the same gate.
 */
using System.Text;

namespace LorlaRa.Engine;

public sealed class TranscriptRecorder
{
    public readonly record struct Snapshot(double Time, string Text);

    private readonly List<Snapshot> snapshots = [];
    private readonly object gate = new();

    public void Reset()
    {
        lock (gate) snapshots.Clear();
    }

    public void Record(string text, double time)
    {
        lock (gate)
        {
            // The comparison is ordinal on the raw text, so a change in spacing alone still adds a
            // snapshot; Normalize is applied only later, in Cues.
            if (snapshots.Count > 0 && snapshots[^1].Text == text)
            {
                // Keep the first-seen time for text that is still visible.
                return;
            }

            // Always append (if text changed) or first snapshot.
            snapshots.Add(new Snapshot(time, text));
        }
    }

    public string LatestText
    {
        get
        {
            lock (gate) return snapshots.Count > 0 ? snapshots[^1].Text : "";
        }
    }

    // Returns a copy of all snapshots with their times.
    public List<(double Time, string Text)> AllSnapshots
    {
        get
        {
            lock (gate) return snapshots.Select(x => (x.Time, x.Text)).ToList();
        }
    }

    public List<Cue> Cues(
        double lag, int maxChars = 84, double minDuration = 1.2,
        double linger = 3.0, double? videoEnd = null)
    {
        List<Snapshot> snaps;
        // Copy under the lock so the timing passes below never block Record.
        lock (gate) snaps = [.. snapshots];

        // Only the last snapshot's text becomes cues. Earlier snapshots only supply times, so text
        // that disappeared before the last snapshot produces no cue.
        string current = Normalize(snaps.Count > 0 ? snaps[^1].Text : "");
        List<Cue> cues = [];
        if (current.Length == 0) return cues;

        // Snapshots are normalized the same way as the current text, so chunk offsets line up with
        // positions searched in every snapshot.
        List<Snapshot> normalized = snaps.Select(s => new Snapshot(s.Time, Normalize(s.Text))).ToList();
        foreach (Chunk chunk in Chunks(current, maxChars))
        {
            var words = chunk.Text.Split(' ');
            // The probe is the first two words when the chunk has more than three words, otherwise
            // the first word. Its first appearance marks when the chunk began to show, and the
            // full text marks when it was complete.
            string probe = string.Join(" ", words.Take(words.Length > 3 ? 2 : 1));
            double? first = FirstTime(normalized, probe, chunk.Offset);
            double? full = FirstTime(normalized, chunk.Text, chunk.Offset);
            // Example: probe first seen at 10.0, full text at 12.5, lag 0.4 gives start 9.6 and
            // end 12.1, then 15.1 after the default 3.0 linger. A chunk found nowhere starts at 0,
            // and end never precedes start.
            double start = Math.Max(0, (first ?? full ?? 0.0) - lag);
            double end = Math.Max(start, (full ?? first ?? start) - lag);
            cues.Add(new Cue(start, end + linger, chunk.Text));
        }

        // Forward pass: each start is pushed to at least minDuration after the previous start. For
        // example, starts 5.0 and 5.5 with 1.2 become 5.0 and 6.2, and a shift cascades to later
        // cues.
        for (int i = 1; i < cues.Count; i++)
            if (cues[i].Start < cues[i - 1].Start + minDuration)
            {
                var c = cues[i]; c.Start = cues[i - 1].Start + minDuration; c.End = Math.Max(c.End, c.Start + minDuration); cues[i] = c;
            }
        for (int i = 0; i < cues.Count; i++)
        {
            var c = cues[i];
            // Ends are cut at the next start, then raised back to minDuration, so the minimum
            // display time wins over overlap. With videoEnd, the end is capped there but stays at
            // least half a second past start.
            if (i + 1 < cues.Count) c.End = Math.Min(c.End, cues[i + 1].Start);
            c.End = Math.Max(c.End, c.Start + minDuration);
            if (videoEnd is double clamp) c.End = Math.Min(c.End, Math.Max(clamp, c.Start + 0.5));
            cues[i] = c;
        }
        // Readability pass: never leave fast speech as an unreadable
        // split-second flash just before the next chunk takes over. Borrow
        // time from the previous cue, but never earlier than that cue's own
        // minimum display time.
        for (int i = cues.Count - 1; i >= 0; i--)
        {
            // Reading speed is taken as 20 characters per second, e.g. a 60-character cue needs
            // 3.0 s.
            double readable = Math.Max(minDuration, cues[i].Text.Length / 20.0);
            if (cues[i].End - cues[i].Start >= readable) continue;
            // The previous cue keeps at least its own minimum at 30 characters per second; the
            // first cue may reach back to 0.
            double floor = i > 0
                ? cues[i - 1].Start + Math.Max(minDuration, cues[i - 1].Text.Length / 30.0)
                : 0.0;
            var c = cues[i];
            // Example: a 60-character cue at 10.0–11.0 wants to start at 8.0. If the previous cue
            // started at 7.0 with 45 characters, the floor is 8.5, so the start becomes 8.5. A cue
            // already starting before the floor keeps its start.
            c.Start = Math.Max(Math.Min(c.Start, c.End - readable), Math.Min(floor, c.Start));
            cues[i] = c;
            // Walking backward means the previous cue is checked after this trim, so it can borrow
            // from its own predecessor in turn.
            if (i > 0) { var p = cues[i - 1]; p.End = Math.Min(p.End, c.Start); cues[i - 1] = p; }
        }
        return cues;
    }

    /// <summary>
    /// Mutable so the passes in Cues can edit a copy and store it back, since a struct element
    /// can't be changed in place through the list indexer.
    /// </summary>
    public record struct Cue(double Start, double End, string Text);
    public readonly record struct Chunk(string Text, int Offset);

    /// <summary>
    /// A null separator splits on any whitespace, so "a\n  b " becomes "a b".
    /// </summary>
    public static string Normalize(string s) => string.Join(" ", s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Offsets assume words separated by single spaces, which Cues guarantees by normalizing the
    /// text first.
    /// </summary>
    public static List<Chunk> Chunks(string text, int maxChars)
    {
        // Keep a sentence together unless it is genuinely too long. Splitting
        // after every clause ("Now, here's" / "what...") is technically
        // readable but feels like a caption generator rather than a planner.
        List<Chunk> result = [];
        var sentence = new StringBuilder();
        int sentenceStart = 0;

        void FlushSentence()
        {
            string value = sentence.ToString().Trim(' ');
            sentence.Clear();
            if (value.Length == 0) return;

            // Example: a 200-character sentence with maxChars 84 needs 3 lines, each aimed at
            // about 66.7 characters.
            int minimumLines = (int)Math.Ceiling(value.Length / (double)maxChars);
            string[] words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int offset = sentenceStart;
            if (minimumLines <= 1 || words.Length < 2) { result.Add(new Chunk(value, offset)); return; }

            double wanted = value.Length / (double)minimumLines;
            string line = "";
            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i];
                string candidate = line.Length == 0 ? word : line + " " + word;
                // Keep lines roughly balanced and avoid runts, while always
                // reserving room for the remaining words.
                int remainingLines = minimumLines - result.Count(c => c.Offset >= sentenceStart);
                if (line.Length > 0 && candidate.Length > wanted && remainingLines > 1)
                {
                    result.Add(new Chunk(line, offset));
                    // The offset advances past the line and the single space that follows it.
                    offset += line.Length + 1;
                    line = word;
                    continue;
                }
                line = candidate;
            }
            if (line.Length > 0) result.Add(new Chunk(line, offset));
        }

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (sentence.Length == 0)
            {
                // Leading spaces are skipped without being appended, so sentenceStart always
                // points at the sentence's first visible character.
                sentenceStart = i;
                if (c == ' ') continue;
            }
            sentence.Append(c);
            // A sentence ends at '.', '?' or '!' followed by whitespace or the end of text, so
            // "3.5" does not split.
            if (".?!".Contains(c) && (i + 1 == text.Length || char.IsWhiteSpace(text[i + 1])))
                FlushSentence();
        }
        FlushSentence();
        return result;
    }

    // Find the first snapshot time where `piece` appears at or after `offset`.
    // Used to time each chunk individually so chunks get sequential display windows.
    public static double? FirstTime(List<Snapshot> snaps, string piece, int offset)
    {
        if (piece.Length == 0) return null;
        foreach (Snapshot snap in snaps)
        {
            // Snapshots shorter than the piece can't contain it.
            if (snap.Text.Length < piece.Length) continue;
            // The search starts up to 40 characters before the offset, allowing for text that sat
            // earlier in an older snapshot. Example: offset 100 searches from 60. The earliest
            // snapshot in list order wins.
            int start = Math.Max(0, offset - 40);
            if (start < snap.Text.Length && snap.Text.IndexOf(piece, start, StringComparison.Ordinal) >= 0) return snap.Time;
        }
        return null;
    }
}
