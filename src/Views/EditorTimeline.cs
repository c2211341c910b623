/*
 * Draws the editor's timeline lane and handles its input: a time ruler, a strip of video
 * thumbnails, a band of signing runs and a row of caption blocks. Every row is placed through one
 * time-to-pixel mapping built from the model's view start and span. Painting and hit-testing share
 * BlockRect and WordCells, so the pointer hits what is drawn, including a block's in-progress drag
 * position. A press picks a drag kind, moves change only local drag state and preview the video
 * through Scrub, and release commits one change through MoveBlock or SetWordTime. Wheel and Zoom
 * move the view window, and Follow, called repeatedly, scrolls it so the playhead and a newly
 * selected block stay visible.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using LorlaRa.Editor;
using LorlaRa.Engine;
using Line = LorlaRa.Editor.Captions.Line;
namespace LorlaRa.Views;

/// <summary>
/// The editor's ruler, filmstrip and caption blocks. Hit-testing and painting sit
/// side by side so they can never drift apart; the model owns every number and this paints
/// what it decides.
///
/// Rows (top to bottom): time ruler · filmstrip · signing band · caption row.
/// </summary>
internal sealed class EditorTimeline : FrameworkElement
{
    /// <summary>
    /// Row heights and gaps in pixels; Grip is the width of the hit zone around a selected block's
    /// edges, so half of it (9 px) counts on each side of an edge.
    /// </summary>
    const double RulerH = 20, StripH = 46, SignH = 16, CapH = 74, Gap = 4, Grip = 18;
    /// <summary>
    /// 20+4+46+4+16+4+74 gives a lane 168 px tall, with the strip at y 24, the signing band at y 74
    /// and the caption row at y 94.
    /// </summary>
    static double TotalH => RulerH + Gap + StripH + Gap + SignH + Gap + CapH;
    static double StripY => RulerH + Gap;
    static double SignY => StripY + StripH + Gap;
    static double CapY => SignY + SignH + Gap;

    static readonly Brush Faint = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255));
    static readonly Brush StripBack = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0));
    static readonly Brush SignFill = new SolidColorBrush(Color.FromArgb(191, 48, 209, 88));
    static readonly Brush BlockFill = new SolidColorBrush(Color.FromArgb(41, 255, 255, 255));
    static readonly Brush BlockSelected = new SolidColorBrush(Color.FromArgb(217, 47, 127, 240));
    static readonly Pen BlockPen = new(new SolidColorBrush(Color.FromArgb(77, 255, 255, 255)), 1);
    static readonly Pen SelectedPen = new(Brushes.White, 2);
    static readonly Pen TickPen = new(new SolidColorBrush(Color.FromArgb(89, 255, 255, 255)), 1);
    static readonly Pen GroupPen = new(new SolidColorBrush(Color.FromArgb(179, 255, 255, 255)), 1);
    static readonly Brush GripFill = new SolidColorBrush(Color.FromRgb(255, 214, 10));
    static readonly Typeface Mono = new(new FontFamily("Cascadia Mono, Consolas"), FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);
    static readonly Typeface Sans = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    readonly EditorModel editor;
    /// <summary>
    /// NaN never equals a playhead value, so the first Follow call always counts as a playhead
    /// change.
    /// </summary>
    double followed = double.NaN;   // the playhead position we last followed
    /// <summary>
    /// The gesture in progress; everything below it holds state for that gesture and is read only
    /// while drag matches.
    /// </summary>
    Part drag = Part.None;
    int dragN;
    double dragStart, dragEnd, dragFromX;
    (double S, double E) dragNow;
    bool dragMoved;
    int wordK;                       // which word boundary is held
    /// <summary>
    /// Held boundary's current time, its time at press, and the lower and upper limits it is
    /// clamped to.
    /// </summary>
    double wordT, wordFrom, wordLo, wordHi;
    /// <summary>
    /// Compared with the model's selection so a block is revealed once per change, not on every
    /// tick.
    /// </summary>
    int? revealed;                   // the selection we last revealed

    public EditorTimeline(EditorModel editor)
    {
        this.editor = editor;
        Height = TotalH;
        ClipToBounds = true;
        Focusable = false;
    }

    /// <summary>
    /// Pixels per second; e.g. an 800 px lane showing a 40 s span gives 20 px/s. Both max calls
    /// stop division by zero before layout or on an empty span.
    /// </summary>
    double Pps => Math.Max(ActualWidth, 1) / Math.Max(editor.Span, .001);
    /// <summary>
    /// X and T are inverses: with ViewStart 30 and 20 px/s, t 35 maps to x 100 and x 100 maps back
    /// to 35.
    /// </summary>
    double X(double t) => (t - editor.ViewStart) * Pps;
    double T(double x) => editor.ViewStart + x / Pps;

    FormattedText Label(string s, double size, Typeface face, Brush brush) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face,
            size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    // What a dragged block shows while it's held.
    (double S, double E) Shown(Line c) => drag is Part.Start or Part.End or Part.Body && dragN == c.Number && dragMoved
        ? dragNow : (c.Start, c.End);

    /// <summary>
    /// Block rectangle inset 2 px top and bottom, and never narrower than 4 px, so very short
    /// captions stay visible and clickable.
    /// </summary>
    Rect BlockRect(Line c)
    {
        var (s, e) = Shown(c);
        return new(X(s), CapY + 2, Math.Max(4, X(e) - X(s)), CapH - 4);
    }

    // Words appear once the selection sits on this line — one cell per stretch.
    bool ShowsWords(Line c) => c.Number == editor.Selection && editor.CanTimeWords;

    /// <summary>
    /// Rows are painted top to bottom, with the caption blocks and the playhead last so they sit
    /// over the rows beneath.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        // A transparent fill makes WPF hit-test the empty parts of the lane as well; without it
        // clicks on blank areas would not arrive.
        dc.DrawRectangle(Brushes.Transparent, null, new(RenderSize));   // whole lane takes input
        if (!editor.HasDocument || w <= 0) return;
        var end = editor.ViewStart + editor.Span;

        // Ruler — ticks at a readable interval chosen from the zoom (half·one·two·five·ten…).
        dc.DrawRectangle(Faint, null, new(0, 0, w, RulerH));
        // About eight ticks across the view: a 40 s span gives 40/8 = 5, so a tick every 5 s.
        // Flooring the start puts the first tick at or before the left edge.
        var step = NiceStep(editor.Span / 8);
        for (var t = Math.Floor(editor.ViewStart / step) * step; t <= end; t += step)
        {
            var x = X(t);
            dc.DrawLine(TickPen, new(x + .5, 0), new(x + .5, 6));
            // Below one-second steps a tenths digit is appended, e.g. t 12.3 rounds to 123, and
            // 123 mod 10 gives ".3".
            var label = TranscriptWriter.Clock(t) + (step < 1 ? $".{(int)Math.Round(t * 10) % 10}" : null);
            dc.DrawText(Label(label, 10, Mono, UI.Secondary), new(x + 2, 6));
        }

        // Filmstrip — one frame per cell of `res` seconds, each cell about a 16:9 tile wide.
        dc.PushClip(new RectangleGeometry(new(0, StripY, w, StripH), 4, 4));
        dc.DrawRectangle(StripBack, null, new(0, StripY, w, StripH));
        // A cell is roughly one 16:9 tile of the strip's height (about 82 px) wide in seconds,
        // rounded up to a nice step; at 20 px/s that is 4.09 s, so 5 s cells 100 px wide.
        var res = NiceStep(StripH * 16 / 9 / Pps);
        for (var t = Math.Max(0, (long)Math.Floor(editor.ViewStart / res));
             t <= (long)Math.Ceiling(end / res); t++)
        {
            var s = t * res;
            if (s > editor.Duration) break;
            // The key pairs cell size with cell index, so the same index at another zoom asks for
            // a different frame; a null thumbnail leaves that cell empty.
            if (editor.Thumb($"{res}:{t}", s) is not { } thumb) continue;
            // A frame that fits the cell's width and one that fits the strip's height
            // can't both be had, so scale to cover the cell and crop the overspill.
            var scale = Math.Max(res * Pps / thumb.PixelWidth, StripH / thumb.PixelHeight);
            // E.g. a 160×90 frame in a 100×46 cell scales by max(0.625, 0.511) = 0.625 to
            // 100×56.25 and is centred, cropping about 5 px top and bottom.
            var dw = thumb.PixelWidth * scale;
            var dh = thumb.PixelHeight * scale;
            dc.PushClip(new RectangleGeometry(new(X(s), StripY, res * Pps, StripH)));
            dc.DrawImage(thumb, new(X(s) + (res * Pps - dw) / 2, StripY + (StripH - dh) / 2, dw, dh));
            dc.Pop();
        }
        dc.Pop();

        // Signing band — unknown runs are not gaps to be filled in; they stay absent.
        dc.DrawRectangle(Faint, null, new(0, SignY, w, SignH));
        foreach (var (a, z) in editor.Signing)
        {
            // Runs wholly outside the view are skipped; the ones drawn are at least 2 px wide.
            if (z < editor.ViewStart || a > end) continue;
            dc.DrawRoundedRectangle(SignFill, null, new(X(a), SignY + 3, Math.Max(2, X(z) - X(a)), SignH - 6), 5, 5);
        }
        if (editor.Signing.Count == 0)
            dc.DrawText(Label("Signing activity isn't known for this video", 10, Sans, UI.Tertiary),
                new(6, SignY + 1));

        // Caption row — every block, the selected one drawn last so it sits on top.
        dc.DrawRectangle(Faint, null, new(0, CapY, w, CapH));
        // Blocks are filtered by their shown position, so a block dragged into view is drawn even
        // if its stored times lie outside it.
        Line? sel = null;
        foreach (var c in editor.Lines)
        {
            var (a, z) = Shown(c);
            if (z < editor.ViewStart || a > end) continue;
            if (c.Number == editor.Selection) sel = c;
            else DrawBlock(dc, c, false);
        }
        if (sel is not null) DrawBlock(dc, sel, true);

        // Playhead.
        var px = X(editor.Playhead);
        // The playhead is a 2 px line centred on its time and crossing every row.
        dc.DrawRectangle(Brushes.Red, null, new(px - 1, 0, 2, TotalH));
    }

    /// <summary>
    /// Paints one block with its text, adds the words row when the selected line can be word-timed,
    /// and adds the two edge grips on the selected block only.
    /// </summary>
    void DrawBlock(DrawingContext dc, Line c, bool selected)
    {
        var r = BlockRect(c);
        var words = selected && editor.CanTimeWords;
        dc.DrawRoundedRectangle(selected ? BlockSelected : BlockFill, selected ? SelectedPen : BlockPen, r, 7, 7);
        var color = c.Info?.Color is { } hex
            ? new SolidColorBrush(CaptionStyle.ColorOf(hex, 1)) : Brushes.White;
        // Text is clipped 6 px in from each side of the block; line breaks become spaces so the
        // text can be laid out by width alone.
        dc.PushClip(new RectangleGeometry(new(r.X + 6, r.Y, Math.Max(0, r.Width - 12), r.Height)));
        var text = Label(editor.ShownText(c).Replace("\n", " "), 12, Sans, color);
        text.MaxTextWidth = Math.Max(1, r.Width - 16);
        // With the words row showing from y+30 only one text line fits; otherwise up to three.
        text.MaxLineCount = words ? 1 : 3;
        text.Trimming = TextTrimming.CharacterEllipsis;
        dc.DrawText(text, new(r.X + 8, r.Y + (words ? 5 : 6)));
        dc.Pop();
        if (words) DrawWords(dc, c, r);

        if (!selected) return;
        // The grips are 7×30 px and centred on each edge, so they overhang the block and fall
        // inside BlockAt's widened hit zone.
        foreach (var grip in new[] { r.X, r.Right })
        {
            dc.DrawRoundedRectangle(GripFill, new(new SolidColorBrush(Color.FromArgb(128, 0, 0, 0)), 1),
                new(grip - 3.5, r.Y + (r.Height - 30) / 2, 7, 30), 3, 3);
        }
    }

    // Each displayed cell carries its word time.
    List<(int I, double X, double E, string Text, int N, bool Tied, double T)> WordCells(Line c, Rect r)
    {
        // Builds one cell per word group of a line, holding its group index, start and end x,
        // joined text, word count, whether its time is tied and its effective time.
        List<(int, double, double, string, int, bool, double)> cells = [];
        // Grouped marks are edited against the spoken source; everything else works on the
        // displayed transcript.
        var source = editor.TapAlong?.Work ?? editor.Captions;
        // Falls back to the line's own segment when the source has no segment with that Id.
        var seg = source.Segments.FirstOrDefault(s => s.Id == c.Seg.Id) ?? c.Seg;
        var groups = editor.WordGroups(source);
        if (groups.Count == 0) return cells;
        var off = source.Offset;
        // Source times are shifted by its Offset onto the timeline's clock; the cells are spread
        // across the block by the line's span from segment start to line end.
        var lineStart = seg.Start - off;
        var lineEnd = source.LineEnd(seg, EditorModel.ClearAfter) - off;
        // Each group's boundary time is the time of its first word, indexed from the segment's Id.
        var times = groups.Select(g => source.Words[seg.Id + g.Lo].T - off).ToList();
        // While a boundary is held, earlier boundaries are capped at the held time and later ones
        // raised to it, so the row stays in order as it is dragged past neighbours.
        if (drag == Part.Word && dragN == c.Number && wordK < times.Count)
            for (var k = 0; k < times.Count; k++)
                times[k] = k < wordK ? Math.Min(times[k], wordT)
                         : k > wordK ? Math.Max(times[k], wordT) : wordT;
        var eff = times.ToList();
        var tied = new bool[times.Count];
        // Boundaries within 0.01 s of each other are spread evenly up to the next distinct time
        // (or the line end): e.g. times 2.0, 2.0, 2.0, 3.5 become 2.0, 2.5, 3.0, 3.5, with the
        // first three marked tied.
        for (var i = 0; i < times.Count; i++)
        {
            var j = i; while (j + 1 < times.Count && Math.Abs(times[j + 1] - times[i]) < .01) j++;
            if (j <= i) continue;
            var next = j + 1 < times.Count ? times[j + 1] : lineEnd;
            for (var k = i; k <= j; k++) { eff[k] = times[i] + (next - times[i]) * (k - i) / (j - i + 1); tied[k] = true; }
            i = j;
        }
        // The held boundary is pinned to the dragged time even when it falls inside a tied run.
        if (drag == Part.Word && dragN == c.Number && wordK < eff.Count) eff[wordK] = wordT;
        var span = Math.Max(lineEnd - lineStart, .01);
        double X(double v) => r.X + (v - lineStart) / span * r.Width;
        for (var k = 0; k < groups.Count; k++)
        {
            var (first, last) = groups[k];
            var joined = string.Join(" ", source.Words.Skip(seg.Id + first).Take(last - first).Select(x => x.W));
            // Each cell ends where the next begins and the last runs to the block's right edge;
            // Last is exclusive, so last - first is the group's word count.
            cells.Add((k, X(eff[k]), k + 1 < eff.Count ? X(eff[k + 1]) : r.Right, joined, last - first, tied[k], eff[k]));
        }
        return cells;
    }

    // One cell per word spanning its stretch, so each reads "this sign *is* this time".
    void DrawWords(DrawingContext dc, Line c, Rect r)
    {
        // The words row is 30 px tall, starting 30 px below the block's top, below the single text
        // line.
        var y = r.Y + 30;
        var tapNext = editor.TapAlong?.Next;
        dc.PushClip(new RectangleGeometry(r, 7, 7));
        foreach (var (k, x, xe, text, n, tied, _) in WordCells(c, r))
        {
            // A cell is lit when it is in the picked set or is the tap-along's current word.
            var lit = editor.PickedWords.Contains(k) || k == tapNext;
            var cell = new Rect(x + 1, y, Math.Max(2, xe - x - 2), 30);
            // Unlit fill opacity is 15% for tied cells, 45% for multi-word groups and 30%
            // otherwise; multi-word groups also get an outline.
            dc.DrawRoundedRectangle(lit ? UI.Yellow : new SolidColorBrush(Color.FromArgb((byte)((tied ? .15 : n > 1 ? .45 : .3) * 255), 0, 0, 0)),
                n > 1 ? GroupPen : null, cell, 5, 5);
            var word = Label(text, 12, Sans, lit ? Brushes.Black : Brushes.White);
            word.MaxTextWidth = Math.Max(1, cell.Width - 6);
            word.MaxLineCount = 1;
            word.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(word, new(cell.X + Math.Max(3, (cell.Width - word.Width) / 2), y + (30 - word.Height) / 2));
            // A boundary mark sits at the start of every cell but the first, and is drawn yellow
            // while it is the one being dragged.
            if (k > 0) dc.DrawRoundedRectangle(drag == Part.Word && wordK == k ? UI.Yellow : Brushes.White,
                null, new(x - 1.5, y, 3, 30), 1.5, 1.5);
        }
        dc.Pop();
    }

    /// <summary>
    /// Finds the block under a point in the caption row, testing only the horizontal extent.
    /// </summary>
    Line? BlockAt(Point p)
    {
        if (p.Y < CapY || p.Y > CapY + CapH) return null;
        // Sorting on the bool puts the selected line first, so its widened edges win over
        // neighbouring blocks that overlap them.
        foreach (var c in editor.Lines.OrderByDescending(c => c.Number == editor.Selection))
        {
            var r = BlockRect(c);
            // Only the selected block grows by 9 px on each side, matching the grips drawn over
            // its edges.
            var grow = c.Number == editor.Selection ? Grip / 2 : 0;
            if (p.X >= r.X - grow && p.X <= r.Right + grow) return c;
        }
        return null;
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        // Reset on every press so a previous drag's movement can't carry into this one.
        dragMoved = false;
        dragFromX = p.X;
        if (BlockAt(p) is { } c)
        {
            // While tap-along is active blocks can't be edited, and a press on one falls through
            // to scrubbing below.
            if (editor.TapAlong is null)
            {
                var r = BlockRect(c);
                dragN = c.Number; dragStart = c.Start; dragEnd = c.End; dragNow = (c.Start, c.End);
                // The first press on an unselected block only selects it; Part.Select makes the
                // rest of that gesture do nothing.
                if (c.Number != editor.Selection) { editor.Select(c.Number, false); drag = Part.Select; }
                else if (Math.Abs(p.X - r.X) <= Grip / 2) drag = Part.Start;
                else if (Math.Abs(p.X - r.Right) <= Grip / 2) drag = Part.End;
                // Words row (when shown): a boundary drags, a word itself toggles its pick.
                else if (ShowsWords(c) && p.Y >= r.Y + 30 && p.Y <= r.Y + 60
                         && WordHit(c, r, p) is (int gi, bool split, double at))
                {
                    // A boundary press starts a word drag limited to the line's span, ending 0.05
                    // s before the line end, in the captions' own time base.
                    if (split) { drag = Part.Word; wordK = gi; wordT = wordFrom = at;
                                var o = editor.Captions.Offset;
                                wordLo = c.Seg.Start - o;
                                wordHi = editor.Captions.LineEnd(c.Seg, EditorModel.ClearAfter) - o - .05; }
                    else { editor.TogglePick(gi); drag = Part.None; return; }
                }
                else drag = Part.Body;
                // Capturing the mouse keeps move and release events coming when the pointer leaves
                // the lane mid-drag.
                CaptureMouse(); InvalidateVisual(); return;
            }
        }
        // A press outside any block, or any press during tap-along, scrubs the video from here.
        drag = Part.Scrub;
        CaptureMouse();
        editor.Seek(T(p.X));
    }

    // Which boundary or word sits under the pointer — a boundary within a few px of its mark.
    (int I, bool Split, double T)? WordHit(Line c, Rect r, Point p)
    {
        // Boundaries are tested before word bodies, so within 6 px of a mark the boundary wins
        // over the cell it starts; the first cell has no boundary.
        var cells = WordCells(c, r);
        foreach (var k in cells) if (k.I > 0 && Math.Abs(p.X - k.X) <= 6)
            return (k.I, Split: true, k.T);
        foreach (var k in cells) if (p.X >= k.X && p.X < k.E)
            return (k.I, Split: false, k.T);
        return null;
    }

    /// <summary>
    /// Right-click only moves the playhead, and marking the event handled stops it going further.
    /// </summary>
    protected override void OnMouseRightButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        editor.Seek(T(e.GetPosition(this).X));
        e.Handled = true;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        // With no drag under way, only the cursor changes: resize arrows over a grip or a word
        // boundary of the selected block, a hand over empty lane.
        if (drag == Part.None)
        {
            Cursor = System.Windows.Input.Cursors.Arrow;
            if (BlockAt(p) is { } c && c.Number == editor.Selection)
            {
                var r = BlockRect(c);
                if (Math.Abs(p.X - r.X) <= Grip / 2 || Math.Abs(p.X - r.Right) <= Grip / 2)
                    Cursor = System.Windows.Input.Cursors.SizeWE;
                else if (ShowsWords(c) && p.Y >= r.Y + 30 && WordHit(c, r, p) is (_, true, _))
                    Cursor = System.Windows.Input.Cursors.SizeWE;
            }
            else if (BlockAt(p) is null) Cursor = System.Windows.Input.Cursors.Hand;
            return;
        }
        if (drag == Part.Scrub) { editor.Seek(T(p.X)); return; }
        if (drag == Part.Select) return;
        // The first move must pass 1 px from the press before the gesture counts as a drag; after
        // that every move counts.
        if (!dragMoved && Math.Abs(p.X - dragFromX) <= 1) return;   // click jitter isn't a move
        dragMoved = true;
        // Pointer travel in seconds from the press, so each move recomputes from the original
        // times rather than adding steps.
        var dt = (p.X - dragFromX) / Pps;
        switch (drag)
        {
            case Part.Word:
                // Math.Max keeps the range valid when the line is shorter than the 0.05 s end
                // margin, which would put wordHi below wordLo.
                wordT = Math.Clamp(wordFrom + dt, wordLo, Math.Max(wordLo, wordHi));
                editor.Scrub(wordT); break;           // scrub is the preview
            case Part.Start:
                // The start stays at or after 0 and at least 0.3 s before the end; e.g. start 10,
                // end 12, dt -12 gives max(0, min(-2, 11.7)) = 0.
                dragNow = (Math.Max(0, Math.Min(dragStart + dt, dragEnd - EditorModel.MinLength)), dragEnd);
                editor.Scrub(dragNow.S); break;
            case Part.End:
                dragNow = (dragStart, Math.Min(editor.Duration, Math.Max(dragEnd + dt, dragStart + EditorModel.MinLength)));
                // The preview frame is 0.04 s before the new end, but never before the start.
                editor.Scrub(Math.Max(dragNow.S, dragNow.E - .04)); break;
            case Part.Body:
                // The shift is clamped so the whole block stays within 0 to Duration; e.g. start
                // 3, end 5 and dt -5 clamp to -3, giving (0, 2).
                var shift = Math.Clamp(dt, -dragStart, Math.Max(0, editor.Duration - dragEnd));
                dragNow = (dragStart + shift, dragEnd + shift);
                editor.Scrub(dragNow.S); break;
        }
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        // The gesture is read before drag is reset, so the code below acts on what was being
        // dragged.
        var d = drag; drag = Part.None; ReleaseMouseCapture();
        if (d == Part.Word)
        {
            // Let go where you set it; nothing is nudged here.
            var groups = editor.WordGroups();
            // A boundary press without movement commits nothing; the group's first word index is
            // what gets its time.
            if (dragMoved && wordK < groups.Count)
                editor.SetWordTime(dragN, groups[wordK].Lo, wordT);
            InvalidateVisual(); return;
        }
        // Select and Scrub gestures, and presses that never passed the jitter threshold, only
        // repaint.
        if (d is not (Part.Start or Part.End or Part.Body) || !dragMoved) { InvalidateVisual(); return; }
        if (dragNow == (dragStart, dragEnd)) return;      // a click isn't a change
        editor.MoveBlock(dragN, dragNow.S, dragNow.E,
            d == Part.Body ? "Move Caption" : d == Part.Start ? "Change Start" : "Change End");
        // After committing, the video seeks to the new start, or to 0.04 s before the new end, so
        // the frame at that edge is left on screen.
        if (d == Part.Start && editor.Selected is { } l) editor.Seek(l.Start);
        if (d == Part.End && editor.Selected is { } r) editor.Seek(Math.Max(r.Start, r.End - 0.04));
    }

    protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
    {
        // Ctrl+wheel zooms in by 0.8 or out by 1.25. A plain wheel scrolls an eighth of the span
        // per 120-unit notch, so wheel-up moves earlier; a 40 s span moves 5 s per notch.
        if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
            Zoom(e.Delta > 0 ? .8 : 1.25);
        else editor.ViewStart = ClampStart(editor.ViewStart - e.Delta / 120.0 * editor.Span / 8);
        e.Handled = true;
        RaiseViewChanged();
    }

    /// <summary>Zoom about the playhead if it's on screen, else about the middle.</summary>
    public void Zoom(double factor)
    {
        // The anchor keeps its fraction across the view: span 40 from 0 with the playhead at 10
        // gives 0.25; zooming by 0.8 makes span 32 and start 10 - 8 = 2.
        var anchor = editor.Playhead >= editor.ViewStart && editor.Playhead <= editor.ViewStart + editor.Span
            ? editor.Playhead : editor.ViewStart + editor.Span / 2;
        var frac = (anchor - editor.ViewStart) / editor.Span;
        // Span stays between 2 s and the longer of 10 s or the duration.
        editor.Span = Math.Clamp(editor.Span * factor, 2, Math.Max(10, editor.Duration));
        editor.ViewStart = ClampStart(anchor - frac * editor.Span);
        RaiseViewChanged();
    }

    void RaiseViewChanged() => editor.ScrollTimeline(0);

    /// <summary>
    /// Keeps the window inside 0 to Duration - Span; when the span exceeds the duration the start
    /// is pinned at 0.
    /// </summary>
    double ClampStart(double t) => Math.Clamp(t, 0, Math.Max(0, editor.Duration - editor.Span));

    /// <summary>
    /// Called each tick: keep the playhead in view during playback, and when the selection
    /// changes bring its block on-screen.
    /// </summary>
    public void Follow()
    {
        var ph = editor.Playhead;
        // The view scrolls only when the playhead has moved since the last call, and never during
        // a drag, so scrolling by hand while paused is not undone.
        if (ph != followed)
        {
            followed = ph;
            if (drag == Part.None)
            {
                // Only give ground: a person scrolling away keeps sight of the head until
                // play walks into territory they left.
                if (ph < editor.ViewStart || ph > editor.ViewStart + editor.Span * .92)
                    editor.ViewStart = ClampStart(ph - editor.Span * .1);
            }
        }
        if (editor.Selection != revealed)
        {
            revealed = editor.Selection;
            // A newly selected block already fully in view causes no scroll; otherwise its start
            // is placed 20% in from the left.
            if (editor.Selected is { } s && (s.Start < editor.ViewStart || s.End > editor.ViewStart + editor.Span))
                editor.ViewStart = ClampStart(s.Start - editor.Span * .2);
        }
    }

    // Test seams: what the timeline would draw, without a window to draw into.
    internal System.Windows.Rect? TestBlock(int n) => n < editor.Lines.Count ? BlockRect(editor.Lines[n]) : null;
    /// <summary>
    /// Here n is a position in the Lines list, not a caption Number, and k indexes the word cells.
    /// </summary>
    internal double? TestWordLine(int n, int k)        // screen x of this phrase's nth boundary
    {
        if (n >= editor.Lines.Count) return null;
        var l = editor.Lines[n];
        var cells = WordCells(l, BlockRect(l));
        return k < cells.Count ? cells[k].X : null;
    }

    /// <summary>
    /// Under a minute shows whole seconds; e.g. 90 gives "1.5 min".
    /// </summary>
    public static string SpanText(double s) => s < 60 ? $"{s:0} s" : $"{s / 60:0.0} min";

    /// <summary>The smallest "nice" interval at least as large as <paramref name="raw"/>.</summary>
    public static double NiceStep(double raw)
    {
        // E.g. 0.15 gives 0.2 and 7 gives 10; anything above 1200 still gets 1200.
        foreach (var c in new[] { .1, .2, .5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 1200 })
            if (c >= raw) return c;
        return 1200;
    }

    /// <summary>
    /// Select is a press that only selected a block; Scrub is a press on empty lane or during
    /// tap-along.
    /// </summary>
    enum Part { None, Scrub, Start, End, Body, Select, Word }
}
