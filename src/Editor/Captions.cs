/*
 * Keeps a caption track as one ordered list of timed words and works out its on-screen lines from
 * that list on every read of Segments, so no line objects are stored. A line closes at a word that
 * has an end time E, at the last word, or, while FixedLines is off, at a long pause, a sentence
 * end or the character limit. Every edit therefore rewrites word times, end marks and the join
 * (J), new-screen (B) and line-break (N) flags, then calls KeepJoins or SortWords to restore the
 * word rules. Word times sit Offset seconds after video time, so methods that take a video moment
 * add Offset, and Lines and Cues subtract it. A Segment is a snapshot whose indexes go stale after
 * any edit, which is why methods read Segments again between steps.
 */
using System.Text;
using System.Text.Json.Serialization;
using LorlaRa.Engine;

namespace LorlaRa.Editor;

public sealed class Captions
{
    /// The lines are as typed and are not rebuilt for the current settings.
    [JsonPropertyName("fixedLines")]
    public bool FixedLines { get; set; }

    /// <summary>
    /// Order is meaningful: a line's first word holds its LineInfo (A) and its last word may hold
    /// the end time (E), so inserting or removing words moves line boundaries.
    /// </summary>
    [JsonPropertyName("words")] public List<Word> Words { get; set; } = [];
    /// <summary>
    /// Word times are stored this many seconds later than video time, so a video moment t is looked
    /// up as t + Offset.
    /// </summary>
    [JsonPropertyName("offset")] public double Offset { get; set; } = CaptionStyle.DefaultOffset;
    /// <summary>
    /// Both defaults are read from Settings.Current when an instance is made, before any JSON value
    /// replaces them.
    /// </summary>
    [JsonPropertyName("position")] public Position Position { get; set; } = Settings.Current.CaptionsPosition;
    /// <summary>
    /// Used only when Position is Custom; Spot gives Top when it is null.
    /// </summary>
    [JsonPropertyName("height")] public double? Height { get; set; } = Settings.Current.CaptionsHeight;
    /// <summary>
    /// False for imported cues; it stops Shown from building the whole-line copy, makes SplitWord
    /// divide by word count, and keeps SRT text unwrapped.
    /// </summary>
    [JsonPropertyName("wordTimed")] public bool WordTimed { get; set; } = true;

    public Captions() { }
    /// <summary>
    /// Keeps the given list itself, so later edits also appear in the caller's list.
    /// </summary>
    public Captions(List<Word> words, double offset) => (Words, Offset) = (words, offset);

    /// <summary>
    /// Words are copied one by one with Word.Clone, so Shown can retime the copy without touching
    /// this track.
    /// </summary>
    public Captions Clone() => new()
    {
        Words = [.. Words.Select(w => w.Clone())],
        Offset = Offset,
        FixedLines = FixedLines,
        Position = Position,
        Height = Height,
        WordTimed = WordTimed,
    };

    /// <summary>
    /// Word lists must match in length and pairwise by Word.Same, so order counts.
    /// </summary>
    public bool Same(Captions o) => Offset == o.Offset && FixedLines == o.FixedLines && Position == o.Position &&
        Height == o.Height && WordTimed == o.WordTimed &&
        Words.Count == o.Words.Count && Words.Zip(o.Words).All(p => p.First.Same(p.Second));

    public Position Spot(CaptionStyle style) => Spot(Position, Height, style);

    /// <summary>
    /// An opaque placement cannot use Middle and moves it to Top. An opaque Custom height, measured
    /// from the top, becomes Top below 0.5 and Bottom from 0.5 (0.3 gives Top), while a non-opaque
    /// one stays Custom. Custom with no height gives Top.
    /// </summary>
    public static Position Spot(Position p, double? height, CaptionStyle style) => p switch
    {
        Position.Middle => style.Placement == Placement.Bar ? Position.Top : Position.Middle,
        Position.Custom when height is double h => style.Placement == Placement.Bar
            ? h < 0.5 ? Position.Top : Position.Bottom : Position.Custom,
        Position.Custom => Position.Top,
        _ => p,
    };

    /// <summary>
    /// A pause longer than this many seconds between two words ends a line unless FixedLines is
    /// set.
    /// </summary>
    public const double SegmentGap = 1.5;
    /// <summary>
    /// The most characters, single spaces included, that an automatically broken line may hold; a
    /// longer single word still gets a line to itself.
    /// </summary>
    public const int SegmentChars = 74;

    /// The text on screen, line by line.
    public List<Segment> Segments
    {
        get
        {
            // Rebuilt from Words on each read, so callers keep the returned list as a snapshot and
            // read it again after any edit.
            List<Segment> segs = [];
            int lo = 0, n = 0;
            for (int i = 0; i < Words.Count; i++)
            {
                // Adds the word plus one joining space, except for a line's first word: "Hi there"
                // gives 2, then 8.
                n += (n > 0 ? 1 : 0) + Words[i].W.Length;
                bool last = i == Words.Count - 1;
                // A word ending in '.', '?' or '!' closes a sentence; an empty word never does.
                bool ends = Words[i].W.Length > 0 && ".?!".Contains(Words[i].W[^1]);
                // The line stays open only if this word is not the last, has no end time, and
                // either FixedLines holds or all three checks pass. The next word must start
                // within SegmentGap, no sentence may end here once the line has 12 characters, and
                // the next word must still fit in SegmentChars. "Yes." at n = 4 stays open; a
                // sentence end at n = 20 closes the line.
                if (!last && Words[i].E == null && (FixedLines || (!(Words[i + 1].T - Words[i].T > SegmentGap) &&
                             !(ends && n >= 12) && n + 1 + Words[i + 1].W.Length <= SegmentChars)))
                    continue;
                // Joins with single spaces, so N breaks are dropped here; TextOf keeps them.
                string text = string.Join(" ", Words.Skip(lo).Take(i - lo + 1).Select(w => w.W));
                // End is the last word's start time, not the moment the line leaves the screen;
                // LineEnd gives that.
                segs.Add(new Segment(lo, Words[lo].T, Words[i].T, text));
                lo = i + 1;
                n = 0;
            }
            return segs;
        }
    }

    /// Types into the line, keeping the words that were already timed.
    public void SetText(Segment segment, string text)
    {
        // Tokenises with line breaks kept, so each new word can carry N.
        List<(string word, bool newLine)> words = TokensWithBreaks(text);
        List<string> ws = [.. words.Select(b => b.word)];
        // The old extent comes from the token count of segment.Text, so segment must be current.
        int old = segment.Lo, end = segment.Lo + Tokens(segment.Text).Count;
        // Empty text changes nothing; ReplaceAll deletes a line instead of passing it here.
        if (end > Words.Count || ws.Count == 0) return;
        List<Word> line = Words.GetRange(old, end - old);

        double?[] time = new double?[ws.Count];
        bool?[] join = new bool?[ws.Count];
        bool?[] newScreen = new bool?[ws.Count];
        // Each pair links old word i to a new word j that WordClock.Match treats as the same word;
        // the new word inherits its time, join flag and screen flag.
        foreach (var (i, j) in WordClock.Match([.. line.Select(w => w.W)], ws))
        {
            time[j] = line[i].T;
            join[j] = line[i].J;
            newScreen[j] = line[i].B;
        }
        // With an equal word count, unmatched words take the time of the old word in the same
        // position, so retyping one word keeps every time.
        if (ws.Count == line.Count)
            for (int i = 0; i < time.Length; i++) time[i] ??= line[i].T;

        // Time filled in after the last known word may not run past the next line's first word.
        double cap = end < Words.Count ? Words[end].T : double.PositiveInfinity;
        int k = 0;
        // Each run of words without a time is spread between the known time before it (or the line
        // start) and the known time after it.
        while (k < time.Length)
        {
            if (time[k] != null) { k++; continue; }
            int j = k;
            while (j < time.Length && time[j] == null) j++;
            int count = j - k;
            double a = k > 0 ? time[k - 1]!.Value : segment.Start;
            // With no later anchor, the run ends 0.3 s per word after a, capped by the next line:
            // two trailing words after 10.0 get 10.3 and 10.6.
            double z = j < time.Length ? time[j]!.Value : Math.Min(cap, a + 0.3 * (count + 1));
            for (int i = 0; i < count; i++)
            {
                // A run at the very start begins exactly on the line start, in steps of i/count. A
                // middle run sits strictly between its anchors: one word between 10 and 11 gets
                // 10.5. Math.Max keeps times from going backwards when the later anchor is
                // earlier.
                double step = k == 0 ? (double)i / count : (double)(i + 1) / (count + 1);
                time[k + i] = a + Math.Max(0, z - a) * step;
            }
            k = j;
        }

        var result = new List<Word>();
        // The first new word never joins or opens a screen, and it keeps a copy of the old first
        // word's LineInfo, so the colour and ASS fields stay with the line.
        for (int i = 0; i < ws.Count; i++)
            result.Add(new Word
            {
                W = ws[i],
                T = time[i] ?? segment.Start,
                J = i > 0 ? join[i] : null,
                B = i > 0 ? newScreen[i] : null,
                N = i > 0 && words[i].newLine ? true : null,
                A = i == 0 ? line.FirstOrDefault()?.A?.Clone() : null,
            });
        // Matched times can come out of order when words were reordered, so each word is lifted to
        // at least the previous word's time.
        for (int i = 1; i < result.Count; i++) if (result[i].T < result[i - 1].T) result[i].T = result[i - 1].T;
        // An end time on the old last word moves to the new last word, so the line still ends and
        // breaks there.
        if (line[^1].E is double last) result[^1].E = Math.Max(last, result[^1].T);
        Words.RemoveRange(old, end - old);
        Words.InsertRange(old, result);
        // Retyped times can place this line before an earlier one, so lines are reordered first
        // and the join rules restored after.
        SortWords();
        KeepJoins();
    }

    /// Keeps the words in time order when a line is moved overlapping another.
    void SortWords()
    {
        var segs = Segments;
        if (segs.Count <= 1) return;
        // Orders lines by start time, keeping the current order for equal starts, and returns
        // early when nothing would move.
        var ordered = segs.Select((s, k) => (s, k)).OrderBy(p => p.s.Start).ThenBy(p => p.k).ToList();
        if (ordered.Select(p => p.k).SequenceEqual(Enumerable.Range(0, segs.Count))) return;
        // Words are regrouped line by line, so each line's words, end mark and flags move
        // together.
        Words = [.. ordered.SelectMany(p => Words.GetRange(p.s.Lo, p.s.Count))];
        KeepJoins();
    }

    /// Keeps the lines in time order and clear of each other after dragging, and
    /// returns how many empty lines were removed.
    public int PutLinesInOrder(double clearAfter)
    {
        if (Words.Count <= 1) return 0;
        // A word more than a millisecond earlier than the word before it means a line was dragged
        // over another. Giving the earlier word an end 1 to 3 s after it closes its line there, so
        // the dragged words form their own line.
        for (int i = 1; i < Words.Count; i++)
            if (Words[i].T < Words[i - 1].T - 0.001 && Words[i - 1].E == null)
                Words[i - 1].E = Words[i - 1].T + Math.Min(Math.Max(clearAfter, 1.0), 3.0);
        // Freezing keeps every current line boundary, so the later steps cannot merge or re-break
        // lines.
        FreezeLines(clearAfter);
        int removed = 0;
        // Walks from the last line so removals leave the word indexes of the lines above valid.
        // Lines shorter than 0.02 s go, but Segments.Count is read again each time, so the last
        // remaining line is kept.
        foreach (var seg in Segments.AsEnumerable().Reverse())
            if (Segments.Count > 1 && LineEnd(seg, clearAfter) - seg.Start < 0.02)
            {
                Words.RemoveRange(seg.Lo, seg.Count);
                removed++;
            }
        SortWords();
        foreach (var seg in Segments)
        {
            // Inside each line, times become non-decreasing and the end stays at least 0.3 s after
            // the last word starts.
            for (int k = seg.Lo + 1; k < seg.Hi; k++) if (Words[k].T < Words[k - 1].T) Words[k].T = Words[k - 1].T;
            int last = seg.Hi - 1;
            if (Words[last].E is double e && e < Words[last].T + 0.3) Words[last].E = Words[last].T + 0.3;
        }
        var order = Segments;
        // A line that still ends after the next one starts has its words squeezed toward its first
        // word by (next - begin) / (end - begin), times 0.98 to stay short of next, and its end is
        // set to next. With begin 10, end 14 and next 12, a word at 13 moves to 11.47.
        for (int n = 0; n + 1 < order.Count; n++)
        {
            var seg = order[n];
            int last = seg.Hi - 1;
            double next = order[n + 1].Start;
            if (Words[last].E is double end && end > next)
            {
                double begin = Words[seg.Lo].T;
                for (int k = seg.Lo; k < seg.Hi; k++)
                    if (Words[k].T > begin)
                        Words[k].T = begin + (Words[k].T - begin) / Math.Max(end - begin, 0.001) * Math.Max(0, next - begin) * 0.98;
                Words[last].E = next;
            }
        }
        KeepJoins();
        // Counts only the lines removed for being too short.
        return removed;
    }

    public void Delete(Segment segment)
    {
        int count = Tokens(segment.Text).Count;
        // Removes as many words as segment.Text has tokens, starting at the line's first word and
        // stopping at the end of the list.
        Words.RemoveRange(segment.Lo, Math.Min(Words.Count, segment.Lo + count) - segment.Lo);
    }

    public string TextAt(double time, double clearAfter)
    {
        double t = time + Offset;
        // last is the latest word already started; if there is none, nothing is shown.
        int last = Words.FindLastIndex(w => w.T <= t);
        if (last < 0) return "";
        // The line holding that word is the last line whose first word is not after it.
        var line = Segments.LastOrDefault(s => s.Id <= last, new(-1, 0, 0, ""));
        // A line with an end time shows its words up to the latest started one until that end, and
        // nothing after it.
        if (line.Id >= 0 && Words[line.Hi - 1].E is double end)
            return t < end ? string.Join(" ", Words.Skip(line.Id).Take(last - line.Id + 1).Select(w => w.W)) : "";
        // Without an end time, text clears clearAfter seconds after the last word starts; a value
        // of 0 or less never clears it.
        if (clearAfter > 0 && t - Words[last].T > clearAfter) return "";
        int first = last;
        // Walks back over gaps within clearAfter and stops at a word with an end time, so it can
        // reach across lines broken only by a pause or by length. With clearAfter 2, words at 10,
        // 11 and 14 give only the last word at 14.5.
        while (first > 0 && (clearAfter <= 0 || Words[first].T - Words[first - 1].T <= clearAfter) && Words[first - 1].E is null)
            first--;
        return string.Join(" ", Words.Skip(first).Take(last - first + 1).Select(w => w.W));
    }

    /// The lines cut into short on-screen pieces, each with its own time.
    public List<(double start, double end, int lo, int hi)> Pieces(double clearAfter)
    {
        // Each line is cut into pieces of about 32 characters that replace each other on screen;
        // hi is one past a piece's last word.
        var pieces = new List<(double, double, int, int)>();
        foreach (var seg in Segments)
        {
            double end = LineEnd(seg, clearAfter);
            // Joined groups never split, and a group whose first word has B set opens a new screen
            // unless the current screen is still empty.
            var screens = new List<List<(int, int)>> { new() };
            foreach (var unit in Groups(seg.Lo, seg.Hi))
            {
                if (Words[unit.From].B == true && screens[^1].Count > 0) screens.Add([]);
                screens[^1].Add(unit);
            }
            var cut = new List<(int, int)>();
            foreach (var page in screens)
            {
                if (page.Count == 0) continue;
                // Each screen is cut by character width, with CharWidth measuring a group's words and
                // spaces; Cut returns indexes into the screen, which are mapped back to word
                // indexes.
                foreach (var (i, j) in Cut(0, page.Count, CharWidth(page[0].Item1, page[^1].Item2),
                    m => (int)CharWidth(page[m].Item1, page[m].Item2)))
                    cut.Add((page[i].Item1, page[j - 1].Item2));
            }
            // A piece appears when its first word starts, never before the line or the piece
            // before it; the first piece starts exactly with the line.
            var times = cut.Select(g => Math.Max(seg.Start, Words[g.Item1].T)).ToList();
            times[0] = seg.Start;
            for (int k = 1; k < times.Count; k++) times[k] = Math.Max(times[k], times[k - 1]);
            for (int k = 0; k < cut.Count; k++)
            {
                // Pieces starting within 0.05 s of each other would flash past, so the cluster
                // shares the time up to the next piece or the line end by width. Two pieces at 10
                // with widths 20 and 10, and the next at 13, start at 10 and 12.
                int m = k;
                while (m + 1 < cut.Count && times[m + 1] - times[k] < 0.05) m++;
                if (m > k)
                {
                    double next = m + 1 < cut.Count ? times[m + 1] : end, widths = 0;
                    for (int i = k; i <= m; i++) widths += CharWidth(cut[i].Item1, cut[i].Item2);
                    double v = times[k], w = times[k];
                    for (int i = k; i <= m; i++)
                    {
                        times[i] = v;
                        v += (next - w) * CharWidth(cut[i].Item1, cut[i].Item2) / widths;
                    }
                }
                k = m;
            }
            // Each piece stays until the next one starts, and the last until the line end.
            for (int k = 0; k < cut.Count; k++) pieces.Add((times[k], k + 1 < cut.Count ? times[k + 1] : end, cut[k].Item1, cut[k].Item2));
        }
        return pieces;
    }

    /// <summary>
    /// Splits items lo..hi-1 into consecutive pieces of about unit characters. Each item is placed
    /// in one of parts equal slots by its centre along total, with a space counted after it. It
    /// joins the last piece when that slot number is below the count of pieces so far, and starts a
    /// new piece otherwise.
    /// </summary>
    public static List<(int, int)> Cut(int lo, int hi, double total, Func<int, int> width)
    {
        // Starts with enough slots for 32 characters each: a total of 57 gives 2.
        int unit = CaptionStyle.OneLineChars, parts = Math.Max(1, (int)Math.Ceiling(total / unit));
        while (true)
        {
            var cut = new List<(int, int)>();
            double done = 0;
            for (int i = lo; i < hi; i++)
            {
                double w = width(i), c = done + w / 2;
                if (Math.Min(parts - 1, (int)(c / Math.Max(total, 0.001) * parts)) < cut.Count)
                    cut[^1] = (cut[^1].Item1, i + 1);
                else
                    cut.Add((i, i + 1));
                done += w + 1;
            }
            // Accepts the cut once every piece is a single item or fits in unit with its spaces,
            // or once there are as many slots as items; otherwise it retries with one more slot.
            // Widths 20, 15 and 20 with two slots give pieces of 20 and 36, so a third slot leaves
            // three single items.
            if (cut.All(g => g.Item2 - g.Item1 == 1 || Enumerable.Range(g.Item1, g.Item2 - g.Item1).Sum(width) + (g.Item2 - g.Item1) - 1 <= unit) || parts >= hi - lo) return cut;
            parts++;
        }
    }

    public string OneLineText(double time, double clearAfter)
    {
        double t = time + Offset;
        // Uses the latest piece started; once it has ended the screen is blank, even if no later
        // piece has begun.
        var shown = Pieces(clearAfter).Where(p => p.start <= t).ToList();
        if (shown.Count == 0) return "";
        var piece = shown[^1];
        if (t >= piece.end) return "";
        var words = Words.Skip(piece.lo).Take(piece.hi - piece.lo).Where(w => w.T <= t).ToList();
        // Shows the piece's started words, or its first word when spreading put the piece on
        // screen before any of its words begin.
        return string.Join(" ", (words.Count > 0 ? words : [Words[piece.lo]]).Select(w => w.W));
    }

    public double LineEnd(Segment seg, double clearAfter)
    {
        double result;
        if (Words[seg.Hi - 1].E is double end) return end;
        // Without an explicit end, the line stays clearAfter seconds (3 when that is 0 or less)
        // past its last word, is cut off by the next line's first word, and never ends before its
        // last word: End 10 with clearAfter 2 gives 12, or 11 if the next line starts at 11.
        result = seg.End + (clearAfter > 0 ? clearAfter : 3);
        if (seg.Hi < Words.Count) result = Math.Min(result, Words[seg.Hi].T);
        return Math.Max(result, seg.End);
    }

    public Captions Shown(double clearAfter) => Shown(clearAfter, Settings.Current.LinesAtOnce);

    /// The version that is drawn, with whole lines shown at once when asked.
    public Captions Shown(double clearAfter, bool atOnce)
    {
        // Returns this same track, not a copy, when the at-once view is off or words carry no
        // times, so editing the result edits this track.
        if (!atOnce || !WordTimed) return this;
        var copy = Clone();
        // Freezing first fixes every line's end, so putting all words at the line start cannot
        // merge lines.
        copy.FreezeLines(clearAfter);
        foreach (var seg in copy.Segments)
            for (int k = seg.Lo; k < seg.Hi; k++) copy.Words[k].T = seg.Start;
        return copy;
    }

    /// Every line gets a set length before other words are placed around it.
    public void FreezeLines(double clearAfter)
    {
        // Ends are worked out from the unfrozen lines, and FixedLines is set only afterwards, so
        // Segments then gives the same lines, now closed by explicit ends.
        foreach (var seg in Segments)
            if (Words[seg.Hi - 1].E == null) Words[seg.Hi - 1].E = LineEnd(seg, clearAfter);
        FixedLines = true;
    }

    /// Sets when the line is on screen, without letting it cover another line.
    public void SetBlock(Segment seg, double start, double end, double clearAfter)
    {
        // Returns without change for empty segments or stale ones whose words run past the list.
        if (seg.Count == 0 || seg.Hi > Words.Count) return;
        var segs = Segments;
        // The line is found again by Id in fresh Segments; if it is missing, it is placed with no
        // neighbours to respect.
        int i = segs.FindIndex(s => s.Id == seg.Id);
        var prev = i <= 0 ? null : segs[i - 1];
        var next = i < 0 || i + 1 >= segs.Count ? null : segs[i + 1];
        // The line may not start within 0.3 s of the previous line's start or end within 0.3 s of
        // the next line's end, so neither neighbour drops below 0.3 s; with less room than that
        // nothing changes. Previous start 10, next end 20, and 9 to 25 asked give 10.3 to 19.7.
        double low = prev is Segment p ? p.Start + 0.3 : 0;
        double high = next is Segment n ? LineEnd(n, clearAfter) - 0.3 : double.PositiveInfinity;
        if (high - low < 0.3) return;
        start = Math.Min(Math.Max(start, low), high - 0.3);
        end = Math.Min(end, high);
        // A span shorter than 0.3 s is widened to 0.3 s inside the limits.
        if (end - start < 0.3) { end = Math.Min(high, start + 0.3); start = Math.Max(low, end - 0.3); }
        // The previous line is cut to end at the new start and the next pushed to start at the new
        // end, keeping its own end, before this line is placed.
        if (prev is Segment pp && LineEnd(pp, clearAfter) > start) Place(pp, pp.Start, start, clearAfter);
        if (next is Segment nn && nn.Start < end) Place(nn, end, LineEnd(nn, clearAfter), clearAfter);
        Place(seg, start, end, clearAfter);
    }

    /// <summary>
    /// Maps word times linearly from the line's old span onto s..e, capping each at 98% so no word
    /// starts at e. It clears the line's end marks and sets e on the last word; word order is
    /// unchanged, so other segments stay valid.
    /// </summary>
    void Place(Segment seg, double s, double e, double clearAfter)
    {
        double s0 = Words[seg.Lo].T, e0 = LineEnd(seg, clearAfter);
        for (int k = seg.Lo; k < seg.Hi; k++)
        {
            double f = e0 > s0 ? (Words[k].T - s0) / (e0 - s0) : 0;
            Words[k].T = s + Math.Clamp(f, 0, 0.98) * (e - s);
            Words[k].E = null;
        }
        Words[seg.Hi - 1].E = e;
        KeepJoins();
    }

    /// Breaks a line in two before word k, dividing its time between the parts.
    public void Split(Segment seg, int k, double clearAfter)
    {
        // k counts words from the line start and must leave at least one word on each side.
        if (k <= 0 || k >= seg.Count) return;
        // mid divides the line's time by word count: start 10, end 16, 6 words and k 2 give 12. at
        // is the old time of the word that opens the second part.
        double s = seg.Start, end = LineEnd(seg, clearAfter), mid = s + (end - s) * k / seg.Count;
        double at = Words[seg.Lo + k].T;
        double Map(double t, double a0, double b0, double f, double g)
        {
            double u = b0 > a0 ? (t - a0) / (b0 - a0) : 0;
            return f + Math.Clamp(u, 0, 0.98) * (g - f);
        }
        for (int i = seg.Lo; i < seg.Hi; i++)
        {
            // Words before the split are scaled from start..at onto start..mid and the rest from
            // at..end onto mid..end, each capped at 98% of its span.
            Words[i].T = i < seg.Lo + k ? Map(Words[i].T, s, at, s, mid) : Map(Words[i].T, at, end, mid, end);
            Words[i].E = null;
        }
        // The end mark on word k-1 is what makes Segments break the line there.
        Words[seg.Lo + k - 1].E = mid;
        Words[seg.Hi - 1].E = end;
        // The new line's first word drops its join and break flags and gets a copy of the line's
        // LineInfo, so both halves keep the same colour.
        Words[seg.Lo + k].J = null;
        Words[seg.Lo + k].N = null;
        Words[seg.Lo + k].A = Words[seg.Lo].A?.Clone();
        KeepJoins();
    }

    /// Sets where one word comes in and the words around it follow or wait.
    public void SetWordTime(Segment seg, int k, double time, double clearAfter)
    {
        if (k < 0 || k >= seg.Count) return;
        double end = LineEnd(seg, clearAfter);
        double lo = seg.Lo > 0 ? Words[seg.Lo - 1].E ?? Words[seg.Lo - 1].T : 0;
        // The word may not start before the previous line's end (or its last word's time) or
        // within 0.05 s of this line's end.
        double t = Math.Min(Math.Max(time, lo), Math.Max(lo, end - 0.05));
        for (int i = 0; i < seg.Count; i++)
        {
            var word = Words[seg.Lo + i];
            // Earlier words move no later than t and later words no earlier, so order holds; the
            // end is pinned so the line keeps its length.
            if (i < k) word.T = Math.Min(word.T, t);
            else if (i > k) word.T = Math.Max(word.T, t);
            else word.T = t;
        }
        Words[seg.Hi - 1].E = end;
        KeepJoins();
    }

    /// Spreads the words over the line by words or all at the start.
    public void SpreadWords(Segment seg, bool evenly, double clearAfter)
    {
        double s = seg.Start, end = LineEnd(seg, clearAfter);
        var units = Groups(seg.Lo, seg.Hi);
        // Evenly, group u of n starts at start + (end - start) * u / n, so 4 groups over 10..14
        // start at 10, 11, 12 and 13; otherwise every word starts with the line.
        for (int u = 0; u < units.Count; u++)
            for (int k = units[u].From; k < units[u].To; k++)
                Words[k].T = evenly ? s + (end - s) * u / units.Count : s;
        Words[seg.Hi - 1].E = end;
    }

    /// The words grouped together and the words placed at their own time.
    public List<(int From, int To)> Groups(int lo, int hi)
    {
        var groups = new List<(int From, int To)>();
        for (int i = lo; i < hi; i++)
        {
            // A word with J set extends the previous range, but the word at lo always opens a
            // range, even when joined.
            if (i > lo && Words[i].J == true && groups.Count > 0) { groups[^1] = (groups[^1].From, i + 1); continue; }
            groups.Add((i, i + 1));
        }
        return groups;
    }

    public void Join(int lo, int hi)
    {
        if (hi - lo <= 1) return;
        // The joined words take the first word's time and lose any new-screen mark.
        for (int i = lo + 1; i < hi; i++)
        {
            Words[i].J = true;
            Words[i].B = null;
            Words[i].T = Words[lo].T;
        }
        KeepJoins();
    }

    public void Separate(int lo, int hi, Segment seg, double clearAfter)
    {
        if (hi - lo <= 1) return;
        double start = Words[lo].T, end = hi < seg.Hi ? Words[hi].T : LineEnd(seg, clearAfter);
        // Separated words are spaced up to 0.4 s apart within the time to the next word or the
        // line end: three words from 10 with the next at 12 get 10, 10.4 and 10.8.
        double room = Math.Max(0, Math.Min(end - start, (hi - lo) * 0.4));
        for (int i = 0; i < hi - lo; i++)
        {
            Words[lo + i].J = null;
            Words[lo + i].T = start + room * i / (hi - lo);
        }
    }

    /// Starts a new screen at this word, or not.
    public void SetNewScreen(int i, bool on)
    {
        if (i >= Words.Count) return;
        // KeepJoins clears the mark again on a line's first word or on a joined word.
        Words[i].B = on ? true : null;
        KeepJoins();
    }

    /// <summary>
    /// A line's first word is never joined and never has B. A joined word takes the previous word's
    /// time and cannot open a screen. Working forward lets a chain of joins share one time.
    /// </summary>
    void KeepJoins()
    {
        var first = Segments.Select(s => s.Id).ToHashSet();
        for (int i = 0; i < Words.Count; i++)
        {
            if (Words[i].J != true) continue;
            if (i == 0 || first.Contains(i)) Words[i].J = null;
            else { Words[i].T = Words[i - 1].T; Words[i].B = null; }
        }
        foreach (var id in first)
            if (id < Words.Count) Words[id].B = null;
    }

    public void AddLine(string text, double time, double clearAfter)
    {
        var list = TokensWithBreaks(text);
        if (list.Count == 0) return;
        // Freezing first keeps the new line from merging with or re-breaking its neighbours.
        FreezeLines(clearAfter);
        double t0 = time + Offset;
        // The new words go before the first word later than the moment, so a word exactly at it
        // stays before them.
        int after = Words.FindIndex(w => w.T > t0);
        if (after < 0) after = Words.Count;
        // A previous line still on screen, or one the moment falls inside, is cut at the new start,
        // but not before its last word starts.
        if (after > 0 && (Words[after - 1].E is not double prev || prev > t0))
            Words[after - 1].E = Math.Max(Words[after - 1].T, t0);
        // The new line lasts 0.45 s per word with a 2 s minimum, stops at the next word, and is
        // never under 0.3 s: three words at 20 with the next word at 30 end at 22.
        double stop = Math.Min(after < Words.Count ? Words[after].T : double.PositiveInfinity,
            t0 + Math.Max(2.0, list.Count * 0.45));
        var ws = list.Select((p, k) => new Word(p.word, t0) { N = k > 0 && p.newLine ? true : null }).ToList();
        ws[^1].E = Math.Max(stop, t0 + 0.3);
        Words.InsertRange(after, ws);
    }

    /// <summary>
    /// Characters of words a..b-1 plus one space between each; an empty range gives -1.
    /// </summary>
    double CharWidth(int a, int b) =>
        Words.Skip(a).Take(b - a).Sum(w => w.W.Length) + (b - a) - 1;

    public static List<string> Tokens(string s) =>
        [.. s.Split([' ', '\n', '\t', '\r'], StringSplitOptions.RemoveEmptyEntries)];

    /// The text broken into lines, remembering which words come after a line break.
    public static List<(string word, bool newLine)> TokensWithBreaks(string s)
    {
        var words = new List<(string, bool)>();
        // CRLF is folded first, so every break is a single '\n'.
        var lines = s.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var items = Tokens(lines[i]);
            // Only the first word of a later text line is flagged, and only when words came
            // before; blank lines add nothing, so "a\n\nb" flags b.
            for (int k = 0; k < items.Count; k++)
                words.Add((items[k], i > 0 && k == 0 && words.Count > 0));
        }
        return words;
    }

    /// <summary>
    /// Start and End are in video time, word time less Offset, with End taken from LineEnd; Info is
    /// the first word's LineInfo.
    /// </summary>
    public sealed record Line(int Number, Segment Seg, double Start, double End, string Text, LineInfo? Info)
    {
        public int Id => Seg.Id;
        public double Duration => End - Start;
    }

    /// <summary>
    /// Number is the line's position in Segments.
    /// </summary>
    public List<Line> Lines(double clearAfter) =>
        Segments.Select((seg, i) => new Line(i, seg, seg.Start - Offset, LineEnd(seg, clearAfter) - Offset, TextOf(seg), Words[seg.Id].A)).ToList();

    /// One line of text in the order the words are one after another.
    public string TextOf(Segment seg)
    {
        var s = new StringBuilder();
        for (int i = seg.Lo; i < seg.Hi && i < Words.Count; i++)
        {
            // A word with N set starts a new text line; the first word gets no separator.
            if (i > seg.Lo) s.Append(Words[i].N == true ? "\n" : " ");
            s.Append(Words[i].W);
        }
        return s.ToString();
    }

    /// Which text is on screen, and the colour it is shown in.
    public (string text, string? color) Display(double time, double clearAfter, bool oneLine, bool roll = false)
    {
        // Rolling applies only to multi-line display; one-line mode shows the current piece in the
        // colour of the line that started last.
        if (roll && !oneLine) return Rolling(time, clearAfter);
        var line = LineAt(time);
        if (oneLine) return (OneLineText(time, clearAfter), line is { } ln ? Words[ln.Id].A?.Color : null);
        string text = TextAt(time, clearAfter);
        if (text.Length == 0 || line is not { } timed) return (text, null);
        string? color = Words[timed.Id].A?.Color;
        double t = time + Offset;
        // The line's started words, with N breaks, replace TextAt's flat text only when both have
        // the same word count; otherwise TextAt's text stands.
        var seen = Enumerable.Range(timed.Lo, timed.Count).Where(i => i < Words.Count && Words[i].T <= t).ToList();
        if (seen.Count != Tokens(text).Count) return (text, color);
        var s = new StringBuilder();
        for (int k = 0; k < seen.Count; k++)
        {
            if (k > 0) s.Append(Words[seen[k]].N == true ? "\n" : " ");
            s.Append(Words[seen[k]].W);
        }
        return (s.ToString(), color);
    }

    (string text, string? color) Rolling(double time, double clearAfter)
    {
        // span is how long a finished line lingers: clearAfter, or 3 s when that is 0 or less.
        double t = time + Offset, span = clearAfter > 0 ? clearAfter : 3;
        var segs = Segments;
        int now = segs.FindLastIndex(s => s.Start <= t + 0.0001);
        if (now < 0) return ("", null);
        double end = LineEnd(segs[now], clearAfter);
        if (t >= end + span) return ("", null);
        string? color = Words[segs[now].Id].A?.Color;
        // A line still showing gives only its started words through Display; a line that has ended
        // gives its full text.
        string current = t < end ? Display(time, clearAfter, false, false).text : TextOf(segs[now]);
        var lines = new List<string>();
        if (current.Length > 0) lines.Add(current);
        double top = segs[now].Start;
        // Earlier lines are added above while each ended less than span before the start of the
        // line after it, up to 12 lines, joined with spaces. A line ending at 8 is dropped when
        // span is 3 and the next line starts at 12.
        for (; now > 0 && lines.Count < 12; now--)
        {
            var prev = segs[now - 1];
            if (LineEnd(prev, clearAfter) + span <= top) break;
            lines.Insert(0, TextOf(prev));
            top = prev.Start;
        }
        return (string.Join(" ", lines), color);
    }

    public RollState RollStateAt(double time, double clearAfter)
    {
        // Stays empty outside any line's time.
        var st = new RollState();
        double t = time + Offset;
        var segs = Segments;
        int now = segs.FindLastIndex(s => s.Start <= t + 0.0001);
        if (now < 0) return st;
        var line = segs[now];
        if (t >= LineEnd(line, clearAfter)) return st;
        var seen = Enumerable.Range(line.Lo, line.Count).Where(i => i < Words.Count && Words[i].T <= t).ToList();
        // While words are still to come, Pending holds how many words are on screen now.
        if (seen.Count < line.Count)
            st.Pending = Tokens(Display(time, clearAfter, false, false).text).Count;
        // For 0.28 s after a word starts, Since is the time since then and Previous is the rolling
        // text just before it; removing Offset and 0.001 s turns that word's time into a video
        // moment just earlier.
        if (seen.Count > 0 && t - Words[seen[^1]].T < RollState.Glide)
        {
            st.Since = t - Words[seen[^1]].T;
            st.Previous = Rolling(Words[seen[^1]].T - Offset - 0.001, clearAfter).text;
        }
        return st;
    }

    /// <summary>
    /// The line started last, with 0.1 ms of slack, or null before the first line; it may already
    /// have ended.
    /// </summary>
    Segment? LineAt(double time)
    {
        double t = time + Offset;
        var segs = Segments;
        int i = segs.FindLastIndex(s => s.Start <= t + 0.0001);
        return i >= 0 ? segs[i] : null;
    }

    /// Puts the lines in order and trims ends that pass the video.
    public int PrepareForEditing(double clearAfter, double? videoEnd)
    {
        // Reordering also freezes every line, so every line has an end to check.
        int removed = PutLinesInOrder(clearAfter);
        if (videoEnd is double v)
        {
            // The video end becomes word time: 60 s with Offset 1.5 gives 61.5. Ends past it are
            // cut there, but kept 0.3 s after their last word.
            double stop = v + Offset;
            foreach (var seg in Segments)
            {
                int last = seg.Hi - 1;
                if (Words[last].E is double end && end > stop)
                    Words[last].E = Math.Max(stop, Words[last].T + 0.3);
            }
        }
        return removed;
    }

    /// Shows the line from this moment to the line end.
    public void SetStart(Segment seg, double time, double clearAfter)
    {
        double end = LineEnd(seg, clearAfter);
        // The start is kept 0.3 s before the end, and SetBlock applies the neighbour limits.
        SetBlock(seg, Math.Min(time + Offset, end - 0.3), end, clearAfter);
    }

    /// Hides the line at this moment.
    public void SetEnd(Segment seg, double time, double clearAfter)
    {
        // The end is kept at least 0.3 s after the line start.
        SetBlock(seg, seg.Start, Math.Max(time + Offset, seg.Start + 0.3), clearAfter);
    }

    /// Moves lines later (positive) or earlier (negative), never before the last
    /// word of the line above or into the line below.
    public double Shift(int first, int? count, double seconds, double clearAfter)
    {
        var segs = Segments;
        if (first < 0 || first >= segs.Count) return 0;
        // Moves lines first..first+count-1; a null count means every line to the end.
        int after = Math.Min(segs.Count, first + (count ?? segs.Count));
        int lo = segs[first].Id, hi = segs[after - 1].Hi;
        double d = seconds;
        // The first line may not go before the previous line's last word plus 0.1 s. For the very
        // first line the floor is Offset, video time 0, or its own time if it is already earlier.
        // Offset 1.5, a first word at 2.0 and -1 s asked give -0.5.
        double floor = first <= 0 ? Math.Min(Offset, Words[lo].T) : Words[segs[first].Id - 1].T + 0.1;
        d = Math.Max(d, floor - Words[lo].T);
        // The last moved line's end may not come within 0.1 s of the next line's start.
        if (after < segs.Count) d = Math.Min(d, Words[segs[after].Id].T - 0.1 - LineEnd(segs[after - 1], clearAfter));
        // A tiny result is dropped and 0 returned, so callers can tell nothing moved.
        if (Math.Abs(d) <= 0.0005) return 0;
        for (int i = lo; i < hi; i++)
        {
            Words[i].T += d;
            if (Words[i].E is double e) Words[i].E = e + d;
        }
        // After a move earlier, a previous line ending past the new start is cut there, keeping
        // 0.05 s after its last word.
        if (first > 0 && Words[segs[first].Id - 1].E is double before && before > Words[lo].T)
            Words[segs[first].Id - 1].E = Math.Max(Words[segs[first].Id - 1].T + 0.05, Words[lo].T);
        return d;
    }

    /// Joins the line below onto this one.
    public void JoinWithNext(Segment seg)
    {
        // Clearing the end mark lets the lines run together, but with FixedLines off a pause or
        // the length limit can still break them. The next first word loses its LineInfo and flags,
        // so the joined line keeps this line's colour.
        int last = seg.Hi - 1;
        if (last + 1 >= Words.Count) return;
        Words[last].E = null;
        Words[last + 1].A = null;
        Words[last + 1].N = null;
        Words[last + 1].J = null;
    }

    /// Breaks this line after the word at or just before this moment.
    public void SplitAt(Segment seg, double time, double clearAfter)
    {
        var k = SplitWord(seg, time, clearAfter);
        // Does nothing on a one-word line or near either end, where SplitWord gives null.
        if (k is not int i) return;
        Split(seg, i, time, clearAfter);
    }

    /// The word a line break at this moment falls after, or null at a line end.
    public int? SplitWord(Segment seg, double time, double clearAfter)
    {
        // A one-word line cannot split, and a moment within 0.1 s of either end returns null.
        if (seg.Count <= 1) return null;
        double s = seg.Start - Offset, end = LineEnd(seg, clearAfter) - Offset;
        if (time <= s + 0.1 || time >= end - 0.1) return null;
        int k;
        int i = -1;
        // With word times, the second part starts at the first word starting at or after the
        // moment. If that is the first word or no such word exists, the cut follows the share of
        // time passed: 4 words over 10..18 at 14 give k 2.
        if (WordTimed)
            for (int n = seg.Lo; n < seg.Hi; n++) if (Words[n].T - Offset >= time) { i = n; break; }
        if (WordTimed && i > seg.Lo) k = i - seg.Lo;
        else k = (int)Math.Round(seg.Count * (time - s) / Math.Max(end - s, 0.01));
        // Clamped so both parts keep at least one word.
        return Math.Clamp(k, 1, seg.Count - 1);
    }

    public void Split(Segment seg, int k, double time, double clearAfter)
    {
        // Splits by word, then ends the first part at the moment and starts the second there,
        // keeping the end the second had before.
        Split(seg, k, clearAfter);
        var pair = Segments.Where(s => s.Id >= seg.Id).Take(2).ToList();
        if (pair.Count != 2) return;
        var first = pair[0];
        var second = pair[1];
        double end = LineEnd(second, clearAfter);
        SetBlock(first, first.Start, time + Offset, clearAfter);
        // The second line is looked up again, since placing the first can move it.
        var next = Segments.FirstOrDefault(s => s.Id == second.Id, new Segment(-1, 0, 0, ""));
        if (next.Id >= 0) SetBlock(next, time + Offset, end, clearAfter);
    }

    /// Sets or clears the colour of the line.
    public void SetColor(Segment seg, string? hex)
    {
        if (seg.Id >= Words.Count) return;
        // Edits a copy of the LineInfo and stores it back, dropping it once nothing is left in it.
        var info = Words[seg.Id].A?.Clone() ?? new LineInfo();
        info.Color = hex;
        Words[seg.Id].A = info.IsEmpty ? null : info;
    }

    [JsonIgnore]
    public bool UsesColors => Words.Any(w => w.A?.Color != null);

    /// Replaces every match in the lines' text, ignoring letter case, working
    /// from the bottom line up. A replacement that empties a line removes it.
    public int ReplaceAll(string find, string replacement)
    {
        // An empty search term matches nothing.
        if (find.Length == 0) return 0;
        int count = 0;
        // Works from the last line up, so changing one line's word count leaves the word indexes
        // of the lines above valid.
        foreach (var seg in Segments.AsEnumerable().Reverse())
        {
            string text = TextOf(seg);
            // Counting and replacing both use the same case-insensitive ordinal comparison.
            int n = Occurrences(text, find);
            if (n == 0) continue;
            string next = text.Replace(find, replacement, StringComparison.OrdinalIgnoreCase);
            count += n;
            // A line left with no words is deleted, since SetText ignores empty text.
            if (Tokens(next).Count == 0) Delete(seg);
            else SetText(seg, next);
        }
        return count;
    }

    public int Matches(string find) =>
        find.Length == 0 ? 0 : Segments.Sum(s => Occurrences(TextOf(s), find));

    static int Occurrences(string text, string find)
    {
        int count = 0;
        // Counts non-overlapping matches, resuming after each one.
        for (int i = text.IndexOf(find, StringComparison.OrdinalIgnoreCase); i >= 0;
             i = text.IndexOf(find, i + find.Length, StringComparison.OrdinalIgnoreCase)) count++;
        return count;
    }

    /// A caption editor built from the words heard so far.
    public static Captions Transcribed(IEnumerable<(double time, string text)> snapshots, double offset)
    {
        var clock = new WordClock();
        // Snapshots are fed to WordClock in the given order, and its words become the track.
        foreach (var (when, text) in snapshots) clock.Update(text, when);
        return new Captions(clock.Words, offset);
    }

    public sealed class ImportedCue
    {
        public double Start { get; set; }
        public double End { get; set; }
        public string Text { get; set; } = "";
        public LineInfo? Info { get; set; }
    }

    /// Builds an editor from lines that already have their own times.
    public static (Captions captions, int shifted) Imported(List<ImportedCue> cues)
    {
        // Keeps cues with at least one word and at least 0.02 s, sorted by start and copied so the
        // caller's cues are not changed.
        var lines = cues.Where(c => Tokens(c.Text).Count > 0 && c.End - c.Start >= 0.02)
            .OrderBy(c => c.Start).Select(c => new ImportedCue
                { Start = c.Start, End = c.End, Text = c.Text, Info = c.Info }).ToList();
        int moved = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            // Starts are kept at 0 or later and 0.05 s after the previous start, and every cue
            // lasts at least 0.1 s. An overlapping previous cue is cut to the new start and
            // counted, so 1–5 followed by 3–6 becomes 1–3 and 3–6 with one counted.
            lines[i].Start = Math.Max(0, lines[i].Start);
            if (i > 0 && lines[i].Start < lines[i - 1].Start + 0.05) lines[i].Start = lines[i - 1].Start + 0.05;
            lines[i].End = Math.Max(lines[i].End, lines[i].Start + 0.1);
            if (i > 0 && lines[i - 1].End > lines[i].Start) { lines[i - 1].End = lines[i].Start; moved++; }
        }
        // Imported lines have no word times and keep exactly the cue breaks.
        var captions = new Captions([], 0) { WordTimed = false, FixedLines = true };
        foreach (var cue in lines)
        {
            // Every word of a cue starts at the cue start; its LineInfo goes on the first word
            // unless it is empty, and the last word carries the cue end, which closes the line.
            var words = TokensWithBreaks(cue.Text)
                .Select((p, k) => new Word(p.word, cue.Start)
                {
                    N = k > 0 && p.newLine ? true : null,
                    A = k == 0 && cue.Info?.IsEmpty != true ? cue.Info : null,
                }).ToList();
            words[^1].E = cue.End;
            captions.Words.AddRange(words);
        }
        return (captions, moved);
    }

    public readonly record struct Cue(double Start, double End, string Text, LineInfo? Info);

    public List<Cue> Cues(double clearAfter, bool oneLine)
    {
        // Cues are in video time, start at 0 or later and last at least 0.3 s; each is then cut to
        // end where the next starts, which can bring it under 0.3 s.
        var cues = oneLine ? OneLineCues(clearAfter) : Lines(clearAfter).Select(l =>
            new Cue(Math.Max(0, l.Start), Math.Max(l.End, Math.Max(0, l.Start) + 0.3), l.Text, l.Info)).ToList();
        for (int i = 0; i + 1 < cues.Count; i++)
            if (cues[i].End > cues[i + 1].Start)
                cues[i] = cues[i] with { End = cues[i + 1].Start };
        return cues;
    }

    List<Cue> OneLineCues(double clearAfter)
    {
        var segs = Segments;
        return [.. Pieces(clearAfter).Select(p =>
        {
            // Each piece takes the LineInfo of the line holding its first word.
            var seg = segs.LastOrDefault(s => s.Id <= p.lo, new(-1, 0, 0, ""));
            return new Cue(Math.Max(0, p.start - Offset), Math.Max(p.end - Offset, Math.Max(0, p.start - Offset) + 0.3),
                string.Join(" ", Words.Skip(p.lo).Take(p.hi - p.lo).Select(w => w.W)),
                seg.Id >= 0 ? Words[seg.Id].A : null);
        })];
    }

    public static string Wrapped(string text)
    {
        // Text already broken, or 37 characters or fewer, is kept. Otherwise the space nearest the
        // middle, the earlier one on a tie, becomes a break: in 40 characters with spaces at 18
        // and 23, the break goes at 18.
        if (text.Contains('\n') || text.Length <= 37) return text;
        int mid = text.Length / 2, at = -1;
        for (int i = 0; i < text.Length; i++)
            if (text[i] == ' ' && (at < 0 || Math.Abs(i - mid) < Math.Abs(at - mid))) at = i;
        return at < 0 ? text : text[..at] + "\n" + text[(at + 1)..];
    }

    public string SrtFile(double clearAfter, bool oneLine)
    {
        var cues = Cues(clearAfter, oneLine);
        // Cues are numbered from 1, and each block ends in a newline before the joining one,
        // leaving SRT's blank line between cues; only multi-line word-timed output is wrapped.
        return string.Join("\n", cues.Select((c, i) =>
            $"{i + 1}\n{TranscriptWriter.SrtStamp(c.Start)} --> {TranscriptWriter.SrtStamp(c.End)}\n" +
            (oneLine || !WordTimed ? c.Text : Wrapped(c.Text)) + "\n"));
    }

    /// <summary>
    /// Uses whole lines, with their breaks turned into spaces.
    /// </summary>
    public string Txt(double clearAfter) =>
        TranscriptWriter.Txt(Cues(clearAfter, false).Select(c =>
            new TranscriptRecorder.Cue(c.Start, c.End, c.Text.Replace("\n", " "))));

    public string Ass(double clearAfter, CaptionStyle style, int width, int height, string title, string? header)
    {
        // A supplied header is used as is, with a trailing newline added if it lacks one;
        // otherwise one is built from the style.
        var s = new StringBuilder(header != null
            ? (header.EndsWith('\n') ? header : header + "\n")
            : AssHeader(style, Spot(style), Height, width, height, title));
        // One-line pieces are used only for a one-line style with the built header.
        foreach (var c in Cues(clearAfter, style.Lines == 1 && header == null))
        {
            // Per-line ASS fields come from the line's LineInfo with defaults, and its style name
            // is used only with a supplied header, because the built header defines only Default.
            var f = c.Info?.AssFields ?? new Dictionary<string, string>();
            string F(string k, string d) => f.TryGetValue(k, out var v) ? v : d;
            string styleName = header != null ? c.Info?.AssStyle ?? "Default" : "Default";
            string tags = c.Info?.AssTags ?? "";
            // The line colour goes before the line's own override tags.
            if (c.Info?.Color is { } col) tags = "\\c" + AssColor(col) + tags;
            // Braces open ASS override blocks, so they become parentheses, and line breaks become
            // the ASS \N break.
            string text = c.Text.Replace("{", "(").Replace("}", ")").Replace("\n", "\\N");
            // Text is the last field, so commas in it do not split fields.
            var fields = new[] { F("Layer", "0"), TranscriptWriter.AssStamp(c.Start), TranscriptWriter.AssStamp(c.End),
                styleName, F("Name", ""), F("MarginL", "0"), F("MarginR", "0"), F("MarginV", "0"), F("Effect", ""),
                (tags.Length == 0 ? "" : "{" + tags + "}") + text };
            s.Append("Dialogue: ").Append(string.Join(",", fields)).Append('\n');
        }
        return s.ToString();
    }

    public static string AssColor(string hex, double alpha = 0)
    {
        // Makes an ASS colour &HAABBGGRR&: non-hex characters are dropped, the rest padded with 0
        // to six digits, and the RGB bytes reversed; alpha 0 is opaque and 1 clear. "#FF8000"
        // gives &H000080FF&.
        string d = new string(hex.ToUpperInvariant().Where(Uri.IsHexDigit).ToArray()).PadRight(6, '0')[..6];
        string a = ((int)Math.Round(alpha * 255)).ToString("X2");
        return $"&H{a}{d[4..6]}{d[2..4]}{d[0..2]}&";
    }

    public static string AssHeader(CaptionStyle s, Position spot, double? height, int w, int h, string title)
    {
        int size = (int)s.FontSize(w, h);
        // Style lines take the colour without its closing &.
        string textColor = AssColor(s.TextColor).TrimEnd('&');
        // Boxed output uses BorderStyle 3, an opaque box; otherwise it uses 1, an outline with a
        // shadow.
        bool boxed = s.Placement == Placement.Bar || s.Background == Background.Box;
        // The box is fully opaque for the opaque placement, follows BoxOpacity for a box
        // background, and is half clear otherwise.
        string box = AssColor(s.BoxColor, boxed ? 1 - (s.Placement == Placement.Bar ? 1 : s.BoxOpacity) : 0.5).TrimEnd('&');
        string border = boxed ? box : "&H00000000";
        int borderStyle = boxed ? 3 : 1;
        // Sizes scale with the font: at size 40 a box pads 6, an outline is 3, a shadow is 2 and
        // the margins are 36.
        int outline = boxed ? Math.Max(2, size / 6) : s.Background == Background.Outline ? Math.Max(2, size / 12) : 0;
        int shadow = s.Background == Background.Shadow ? Math.Max(1, size / 18) : 0;
        // A Custom spot picks a third of the screen by height from the top: from 0.67 gives bottom,
        // from 0.33 middle, and anything else top, including a null height.
        var gravity = spot == Position.Custom
            ? height >= 0.67 ? Position.Bottom : height >= 0.33 ? Position.Middle : Position.Top
            : spot;
        // ASS numpad alignment: 8 is top centre, 5 middle centre and 2 bottom centre.
        int align = gravity == Position.Top ? 8 : gravity == Position.Middle ? 5 : 2;
        int margin = Math.Max(16, (int)(size * 0.9));
        return $"""
            [Script Info]
            ; Made by LorlaRa
            Title: {title}
            ScriptType: v4.00+
            PlayResX: {w}
            PlayResY: {h}
            WrapStyle: 0
            ScaledBorderAndShadow: yes

            [V4+ Styles]
            Format: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding
            Style: Default,{s.AssFontName},{size},{textColor},&H000000FF,{border},{box},{(s.Bold ? -1 : 0)},0,0,0,100,100,0,0,{borderStyle},{outline},{shadow},{align},{margin},{margin},{margin},1

            [Events]
            Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text

            """;
    }
}
