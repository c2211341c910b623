/*
 * Holds the caption look and renders caption rows to preview bitmaps. CaptionStyle sizes its font
 * in proportion to the frame and carries colours, row count and background effect; a Look copies a
 * preset subset onto a style. CaptionRenderer wraps the text with the style's font metrics and
 * keeps the last Lines rows. It draws lit words in full colour and pending ones dimmed, and uses a
 * RollState to glide rows upward during a roll.
 */
namespace LorlaRa.Editor;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public sealed class CaptionStyle
{
    public const double DefaultOffset = 1.5;

    /// <summary>Character cap for a row when only one line is shown.</summary>
    public const int OneLineChars = 32;

    /// <summary>A preset caption look — see <see cref="Looks"/>.</summary>
    public sealed record Look(
        string Name, Placement Placement, Background Background = Background.Box,
        string TextColor = "FFFFFF", string BoxColor = "000000", double BoxOpacity = 0.75)
    {
        /// <summary>
        /// Writes only the five look fields and forces Bold and Centered on; font, size, rows, Roll
        /// and ClearAfter are left alone.
        /// </summary>
        public void Apply(CaptionStyle s)
        {
            s.Placement = Placement;
            s.Background = Background;
            s.TextColor = TextColor;
            s.BoxColor = BoxColor;
            s.BoxOpacity = BoxOpacity;
            s.Bold = true;
            s.Centered = true;
        }

        /// <summary>Whether applying this look would leave the style unchanged.</summary>
        public bool Matches(CaptionStyle s)
        {
            // Because Apply runs on a copy, this is true exactly when the five look fields already
            // hold this look's values and Bold and Centered are on.
            var applied = s.Clone();
            Apply(applied);
            return applied.Same(s);
        }
    }

    public static readonly Look[] Looks =
    [
        new("Black bar", Placement.Bar, BoxColor: "000000"),
        new("Plain", Placement.OnVideo, Background.Plain),
        new("Outline", Placement.OnVideo, Background.Outline),
        new("Shadow", Placement.OnVideo, Background.Shadow),
        new("Black box", Placement.OnVideo, BoxOpacity: 1),
        new("Soft box", Placement.OnVideo, BoxOpacity: 0.6),
        new("Yellow", Placement.OnVideo, Background.Outline, "FFD60A"),
        new("Purple box", Placement.OnVideo, TextColor: "FFFFFF", BoxColor: "6E56CF", BoxOpacity: 0.95),
    ];

    /// <summary>Text-colour swatches.</summary>
    public static readonly (string Label, string? Hex)[] LineColors =
    [
        ("Look's color", null), // null: the look's own
        ("White", "FFFFFF"), ("Yellow", "FFD60A"), ("Cyan", "64D2FF"),
        ("Green", "30D158"), ("Pink", "FF6FB5"), ("Orange", "FF9F0A"),
    ];

    public static readonly string[] Fonts =
        ["Segoe UI", "Arial", "Verdana", "Tahoma", "Georgia", "Calibri"];

    public Placement Placement { get; set; } = Placement.OnVideo;
    public Background Background { get; set; } = Background.Outline;
    public string Font { get; set; } = "Segoe UI";
    public bool Bold { get; set; } = true;
    /// <summary>Percent of min(width, height).</summary>
    public double Size { get; set; } = 5.5;

    /// <summary>Number of caption rows shown at once.</summary>
    public int Lines { get; set; } = 2;

    /// <summary>
    /// Every property is a value type or a string, so editing the copy leaves this style as it was.
    /// </summary>
    public CaptionStyle Clone() => (CaptionStyle)MemberwiseClone();

    /// <summary>
    /// Same and Key list the same twelve properties; a new property must go into both, or styles
    /// that differ only in it compare equal.
    /// </summary>
    public bool Same(CaptionStyle o) =>
        Placement == o.Placement && Background == o.Background
        && Font == o.Font && Bold == o.Bold && Size == o.Size && Lines == o.Lines
        && Roll == o.Roll && Centered == o.Centered
        && TextColor == o.TextColor && BoxColor == o.BoxColor
        && BoxOpacity == o.BoxOpacity && ClearAfter == o.ClearAfter;

    [JsonIgnore]
    public string Key =>
        $"{Placement}|{Background}|{Font}|{Bold}|{Size}|{Lines}|{Roll}|{Centered}|{TextColor}|{BoxColor}|{BoxOpacity}|{ClearAfter}";

    public bool? Roll { get; set; }

    /// <summary>
    /// A null Roll counts as off, and a single row never rolls.
    /// </summary>
    [JsonIgnore]
    public bool Rolls => (Roll ?? false) && Lines > 1;

    public bool Centered { get; set; } = true;

    /// <summary>Text colour.</summary>
    public string TextColor { get; set; } = "FFFFFF";
    /// <summary>The box and the bar's fill.</summary>
    public string BoxColor { get; set; } = "000000";
    /// <summary>The box's opacity, 0–1.</summary>
    public double BoxOpacity { get; set; } = 0.75;

    public double ClearAfter { get; set; } = 4.0;

    /// <summary>Parses an RGB hex string; an unreadable one is white.</summary>
    public static Color ColorOf(string hex, double alpha = 1)
    {
        // An optional leading # is dropped, and the low 24 bits give red, green and blue: FFD60A
        // yields 255, 214, 10, and alpha 0.75 becomes round(191.25) = 191.
        var rgb = uint.TryParse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0xFFFFFFu;
        return Color.FromArgb((byte)Math.Round(alpha * 255), (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /// <summary>Bold is drawn semi-bold.</summary>
    [JsonIgnore]
    public Typeface Typeface => new(new FontFamily(Font), FontStyles.Normal,
        Bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal);

    /// <summary>Font size for a frame of the given width and height.</summary>
    public double FontSize(double w, double h) => Math.Round(Math.Min(w, h) * Size / 100);

    /// <summary>One text row's advance at <paramref name="pt"/>.</summary>
    public double LineHeight(double pt) =>
        Math.Round(new FontFamily(Font).LineSpacing * pt * 1.05);

    [JsonIgnore]
    public string AssFontName => Font;

    /// <summary>
    /// Zero off the bar. On the bar it is the rows plus 0.9 of the font size, rounded up and then
    /// down to an even number: a 74 px row, two rows and 59 pt give 201.1, then 202, and 203 would
    /// also become 202.
    /// </summary>
    public int BarHeight(double w, double h) =>
        Placement != Placement.Bar ? 0 :
        (int)(Math.Ceiling(LineHeight(FontSize(w, h)) * Lines + FontSize(w, h) * 0.9) / 2.0) * 2;
}

/// <summary>
/// A roll in progress: how many words are still pending, the text shown
/// before, and how far the glide has come.
/// </summary>
public sealed record RollState
{
    public int Pending { get; set; }
    public string Previous { get; set; } = "";
    /// <summary>
    /// The default of 1 lies past Glide, so a fresh state draws no slide.
    /// </summary>
    public double Since { get; set; } = 1;
    /// <summary>Length of the glide, in units of <see cref="Since"/>.</summary>
    public const double Glide = 0.28;

    public string Key => $"{Pending}|{Previous.Length}|{Since:0.000}";
}

/// <summary>Draws captions in a given style to bitmaps for the preview.</summary>
public static class CaptionRenderer
{
    static FormattedText Formatted(string s, CaptionStyle style, double pt, Brush brush) =>
        new(s, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            style.Typeface, pt, brush, 1);

    /// <summary>
    /// Trailing spaces count, which lets the lit part, measured with its space, place the dimmed
    /// part after the gap.
    /// </summary>
    static double Width(string s, CaptionStyle style, double pt) =>
        Formatted(s, style, pt, Brushes.White).WidthIncludingTrailingWhitespace;

    /// <summary>Greedy word wrap of each paragraph to <paramref name="width"/>.</summary>
    public static List<List<string>> Rows(string text, CaptionStyle style, double pt, double width, int max)
    {
        var cap = max == 1 ? CaptionStyle.OneLineChars : int.MaxValue;
        List<List<string>> rows = [];
        foreach (var para in text.Replace("\r\n", "\n").Split('\n'))
        {
            List<string> row = [];
            foreach (var word in Captions.Tokens(para))
            {
                var candidate = string.Join(" ", row.Append(word));
                // The and binds first. A word joins the row when it fits both the width and the
                // 32-character single-row cap, and always when the row is empty, so an over-wide
                // word gets a row of its own.
                if (Width(candidate, style, pt) <= width && candidate.Length <= cap || row.Count == 0)
                {
                    row.Add(word);
                }
                else
                {
                    rows.Add(row);
                    row = [word];
                }
            }
            // A paragraph with no words adds no row.
            if (row.Count > 0)
                rows.Add(row);
        }
        return rows;
    }

    public static BitmapSource? Image(string text, CaptionStyle style, double videoW, double videoH,
        string? color = null, RollState? roll = null)
    {
        if (videoW < 2 || videoH < 2)
            return null;

        var pt = style.FontSize(videoW, videoH);
        var lineH = style.LineHeight(pt);
        var margin = Math.Round(pt * 0.9);
        var bar = style.Placement == Placement.Bar;

        // A single line shrinks (down to 70 %) rather than overflow.
        if (style.Lines == 1)
        {
            // With pt 59, room 1700 and a 2000-wide line, pt becomes floor(59 × 0.85) = 50. lineH,
            // margin and the bitmap height keep the full size.
            var room = videoW - margin * 2 - (bar ? 0 : Math.Round(pt * 0.8));
            var tw = Width(text.Replace("\n", " "), style, pt);
            if (tw > room)
                pt = Math.Floor(pt * Math.Max(0.7, room / tw));
        }

        // Off the bar the height is Lines rows plus 1.6 margins, one of which lies below the last
        // row.
        var height = bar ? style.BarHeight(videoW, videoH) : lineH * style.Lines + margin * 1.6;
        var w = (int)Math.Round(videoW);
        var h = (int)Math.Ceiling(height);
        var padX = Math.Round(pt * 0.4);
        var padY = Math.Round(pt * 0.12);
        var textW = w - margin * 2 - (bar ? 0 : padX * 2);

        var rows = Rows(style.Lines == 1 ? text.Replace("\n", " ") : text, style, pt, textW, style.Lines);
        // Only the last Lines rows are shown, so earlier text scrolls off the top.
        var shown = rows.Skip(Math.Max(0, rows.Count - style.Lines)).ToList();
        if (shown.Count == 0 && !bar)
            return null;

        // While a roll is under way, the rows it pushes out are still drawn,
        // shifted down by the part of the glide that remains.
        var slide = 0.0;
        // The rows the text added over Previous are drawn above the window, and everything is
        // pushed down by slide rows, easing out cubically: at Since 0.14 of 0.28, eased = 1 − 0.5³
        // = 0.875, so one added row leaves slide 0.125.
        if (roll != null && roll.Since < RollState.Glide && rows.Count > style.Lines)
        {
            var before = Rows(roll.Previous, style, pt, textW, style.Lines).Count;
            var added = Math.Min(rows.Count - before, style.Lines);
            if (added > 0)
            {
                var eased = 1 - Math.Pow(1 - roll.Since / RollState.Glide, 3);
                shown = rows.Skip(Math.Max(0, rows.Count - style.Lines - added)).ToList();
                slide = added * (1 - eased);
            }
        }

        // Words before the pending ones are lit; the rest are drawn dimmed.
        var lit = rows.Sum(r => r.Count) - (roll?.Pending ?? 0);
        // seen starts at the words of rows not drawn, so each row lights whatever of lit remains.
        // Rows of 4, 5 and 3 words with Pending 2 give lit 10; with two rows shown, the 5-word row
        // is all lit and the last has one lit word and two dimmed.
        var seen = rows.Take(rows.Count - shown.Count).Sum(r => r.Count);

        // A given color replaces the style's text colour; dimmed words use it at alpha 128.
        var textColor = CaptionStyle.ColorOf(color ?? style.TextColor);
        var litBrush = new SolidColorBrush(textColor);
        var dimBrush = new SolidColorBrush(Color.FromArgb(128, textColor.R, textColor.G, textColor.B));
        var outline = new Pen(Brushes.Black, pt * 0.14) { LineJoin = PenLineJoin.Round };
        var boxBrush = new SolidColorBrush(CaptionStyle.ColorOf(style.BoxColor, style.BoxOpacity));

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The bar fill ignores BoxOpacity, which only reaches the box background.
            if (bar)
                dc.DrawRectangle(new SolidColorBrush(CaptionStyle.ColorOf(style.BoxColor)), null, new Rect(0, 0, w, h));

            // A bar centres its rows vertically; otherwise the last row ends one margin above the
            // bottom.
            var bottom = bar ? h - (h - lineH * style.Lines) / 2 : h - margin;
            // The clip is the Lines-row window with padY on either side, hiding the pushed-out
            // rows above and those slid past the bottom; the Pop after the loop must keep the same
            // condition.
            if (slide > 0)
                dc.PushClip(new RectangleGeometry(
                    new Rect(0, bottom - lineH * style.Lines - padY, w, lineH * style.Lines + padY * 2)));

            for (var i = 0; i < shown.Count; i++)
            {
                var row = shown[i];
                var line = string.Join(" ", row);
                var litCount = Math.Clamp(lit - seen, 0, row.Count);
                seen += row.Count;

                // Rows stack upward from bottom, and slide moves all of them down by whole row
                // heights.
                var y = bottom - lineH * (shown.Count - i) + lineH * slide;
                var lineW = Width(line, style, pt);
                var x = margin + (bar ? 0 : padX);
                if (style.Centered)
                    x = (w - lineW) / 2;

                // Box, Shadow and Outline apply only off the bar; the box is one rounded rectangle
                // per row.
                if (!bar && style.Background == Background.Box)
                    dc.DrawRoundedRectangle(boxBrush, null,
                        new Rect(x - padX, y - padY, lineW + padX * 2, lineH + padY * 2), pt * 0.18, pt * 0.18);

                var litText = string.Join(" ", row.Take(litCount));
                var restText = string.Join(" ", row.Skip(litCount));
                var restX = litCount == 0 ? x : x + Width(litText + " ", style, pt);

                foreach (var (part, px, brush) in new (string, double, Brush)[] { (litText, x, litBrush), (restText, restX, dimBrush) })
                {
                    if (part.Length == 0)
                        continue;

                    var formatted = Formatted(part, style, pt, brush);
                    var geometry = formatted.BuildGeometry(new Point(px, y + (lineH - formatted.Height) / 2));

                    if (!bar && style.Background == Background.Shadow)
                    {
                        // Three copies, 3, 2 and 1 steps of 0.04 pt lower and drawn farthest
                        // first, make a soft shadow; they have fill alpha 70, 85 and 130 and pens
                        // of alpha 20, 30 and 60 that narrow as the step falls.
                        for (var step = 3; step >= 1; step--)
                        {
                            dc.PushTransform(new TranslateTransform(0, pt * 0.04 * step));
                            dc.DrawGeometry(
                                new SolidColorBrush(Color.FromArgb((byte)(90 / step + 40), 0, 0, 0)),
                                new Pen(new SolidColorBrush(Color.FromArgb((byte)(60 / step), 0, 0, 0)), pt * 0.06 * step),
                                geometry);
                            dc.Pop();
                        }
                    }

                    // The outline is stroked before the fill, so the fill covers the stroke's
                    // inner half.
                    if (!bar && style.Background == Background.Outline)
                        dc.DrawGeometry(null, outline, geometry);

                    dc.DrawGeometry(brush, null, geometry);
                }
            }

            if (slide > 0)
                dc.Pop();
        }

        // The bitmap is at least one pixel high, and it is frozen so it is read-only and usable
        // from other threads.
        var bitmap = new RenderTargetBitmap(w, Math.Max(1, h), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
