/*
 * Keeps, for each word of a transcript resent whole as it grows, the time the word first appeared.
 * Update keeps the exactly unchanged leading words, aligns the remaining old words with the new
 * tail through Match, and lets unmatched new words borrow an old word's time. A heavy rewrite
 * archives everything instead.
 */
namespace LorlaRa.Editor;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Reconciles successive snapshots of a transcript and keeps, for each word,
/// the time it first appeared.
///
/// Words common to the old and the new text keep their time; a new word takes
/// the time of the stale word it replaces, or the current time.
/// </summary>
public sealed class WordClock
{
    /// <summary>Words whose timestamp has been decided for good.</summary>
    private readonly List<Word> archive = new();

    /// <summary>
    /// Undecided words, matched against each new text. A text that keeps
    /// little of a long stale tail archives this wholesale and starts again.
    /// </summary>
    private List<Word> current = new();

    /// <summary>
    /// Returns copies, so callers can't change the stored times; archived words come first.
    /// </summary>
    public List<Word> Words =>
        archive.Concat(current).Select(w => w.Clone()).ToList();

    public void Update(string text, double time)
    {
        var tokens = Captions.Tokens(text);
        // The comparison is exact: a word whose punctuation changed ends the prefix, but Match
        // below can still pair it.
        var prefix = 0;
        while (prefix < Math.Min(tokens.Count, current.Count)
               && tokens[prefix] == current[prefix].W)
            prefix++;

        var stale = current.Skip(prefix).ToList();
        var words = tokens.Skip(prefix).ToList();
        var aligned = Match(stale.Select(w => w.W).ToList(), words);

        // A shorter text that keeps less than half of a long stale tail has
        // been rewritten rather than edited: archive the old words and start
        // over with every word stamped now.
        if (stale.Count > 6 && tokens.Count < current.Count && aligned.Count * 2 < Math.Min(stale.Count, words.Count))
        {
            // Archived words are never revisited, and current restarts with the whole new text,
            // its prefix included, at the call's time.
            archive.AddRange(current);
            current = tokens.Select(w => new Word(w, time)).ToList();
            return;
        }

        var result = current.Take(prefix).ToList();
        var k = 0;
        var u = 0;
        // u is the next stale word not yet consumed. With stale b(2) c(3) and tail x y c: x takes
        // b's 2, y borrows c's 3 without consuming it because c is owed to its match, and c keeps
        // 3.
        for (var j = 0; j < words.Count; j++)
        {
            if (k < aligned.Count && aligned[k].B == j)
            {
                // The word didn't change; its clock doesn't either.
                result.Add(new Word(words[j], stale[aligned[k].A].T));
                u = aligned[k].A + 1;
                k++;
            }
            else if (u < stale.Count && (k >= aligned.Count || u < aligned[k].A))
            {
                result.Add(new Word(words[j], stale[u].T));
                u++;
            }
            else
            {
                // Past the last stale word, a new word gets the call's time.
                result.Add(new Word(words[j], u < stale.Count ? stale[u].T : time));
            }
        }

        // Keep appearance times monotone.
        for (var i = 1; i < result.Count; i++)
            if (result[i].T < result[i - 1].T) result[i].T = result[i - 1].T;

        current = result;
    }

    /// <summary>Index pairs into <paramref name="a"/>/<paramref name="b"/> forming a longest common subsequence.</summary>
    public static List<(int A, int B)> Match(List<string> a, List<string> b)
    {
        // Words that differ only in punctuation or case are the same word.
        static string Key(string s) => new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        var pairs = new List<(int, int)>();
        if (a.Count == 0 || b.Count == 0)
            return pairs;
        var x = a.Select(Key).ToList();
        var y = b.Select(Key).ToList();

        // dp[i, j] is the common-subsequence length of x from i and y from j; the extra row and
        // column stay zero as the empty-suffix base.
        var dp = new int[x.Count + 1, y.Count + 1];
        for (var i = x.Count - 1; i >= 0; i--)
        for (var j = y.Count - 1; j >= 0; j--)
            dp[i, j] = x[i] == y[j] ? dp[i + 1, j + 1] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);

        // Walks forward taking equal keys and otherwise stepping toward the larger suffix score,
        // with ties dropping from a, which yields one longest match in increasing index order.
        for (int i = 0, j = 0; i < x.Count && j < y.Count;)
        {
            if (x[i] == y[j])
            {
                pairs.Add((i, j));
                i++;
                j++;
            }
            else if (dp[i + 1, j] >= dp[i, j + 1])
                i++;
            else
                j++;
        }
        return pairs;
    }
}
