/*
 * Builds a rounded panel with three parts: a header with the word count and a copy button, a
 * scrolling list of transcript lines with an optional time column, and a button that hands the
 * captions off for fixing. The constructor only lays out controls. All content comes from Refresh,
 * which reads the shared AppModel and Settings.Current on every call and reuses row controls
 * instead of rebuilding them. The copy button calls into AppModel, and the fix button runs the
 * action the caller supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LorlaRa.Engine;

namespace LorlaRa.Views;

/// <summary>The transcript of the loaded video, growing live as it transcribes, and fixable afterwards.</summary>
internal sealed class TranscriptPanel : Border
{
    private readonly AppModel model;
    private readonly StackPanel rows = new();
    private readonly ScrollViewer scroll;
    private readonly TextBlock words = UI.Text("", size: 12, color: UI.Secondary, wrap: false);
    private readonly Button copy;
    private readonly StackPanel emptyNote;
    private readonly TextBlock emptyText = UI.Text("", size: 14, weight: FontWeights.Medium, color: UI.Secondary, wrap: true);
    private readonly Button fix;
    /// <summary>
    /// Parallel to rows.Children: entry i holds the two text blocks inside row i, so both lists
    /// must grow and shrink together.
    /// </summary>
    private readonly List<(TextBlock time, TextBlock text)> shown = new();

    public TranscriptPanel(AppModel model, Action fixWords)
    {
        this.model = model;
        Padding = new Thickness(16);
        CornerRadius = new CornerRadius(18);
        Background = UI.PanelBackground;

        copy = new Button
        {
            Content = UI.Glyph("\uE8C8", 14, UI.Secondary),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ToolTip = "Copy the transcript",
            Padding = new Thickness(4),
        };
        copy.Click += (_, _) => model.CopyTranscript();

        // The null splits the row: the title sits left, while copy and the word count are packed
        // right, with the count outermost.
        var header = UI.Row(10, UI.Title("Transcript", 17), null, copy, words);

        scroll = new ScrollViewer
        {
            Content = rows,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 10, 0, 10),
        };

        emptyText.TextAlignment = TextAlignment.Center;
        var glyph = UI.Glyph("\uE8BD", 34, UI.Secondary);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        emptyNote = UI.Stack(10, glyph, emptyText);
        emptyNote.VerticalAlignment = VerticalAlignment.Center;
        emptyNote.Margin = new Thickness(30);

        fix = UI.Button("Fix words and timing", fixWords, accent: true, glyph: "\uED1E",
            tip: "Open these captions in Edit captions, to fix words and timing while watching the video");
        fix.HorizontalAlignment = HorizontalAlignment.Stretch;
        fix.HorizontalContentAlignment = HorizontalAlignment.Center;
        fix.Padding = new Thickness(14, 9, 14, 9);

        var body = new Grid();
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition());
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(scroll, 1);
        // The empty note shares the scroll viewer's cell and is added after it, so it draws on
        // top; Refresh toggles only the note, never the scroll viewer.
        Grid.SetRow(emptyNote, 1);
        Grid.SetRow(fix, 2);
        body.Children.Add(header);
        body.Children.Add(scroll);
        body.Children.Add(emptyNote);
        body.Children.Add(fix);
        Child = body;
    }

    /// <summary>Put the text on screen.</summary>
    public void Refresh()
    {
        double size = Settings.Current.TextSize;
        // Measured before any rows change: true when the view is within 4 pixels of the bottom, so
        // a reader who scrolled up is not pulled down unless the video is playing.
        bool followEnd = scroll.VerticalOffset >= scroll.ScrollableHeight - 4;

        // Finished lines carry their time; the line still being transcribed is appended last with
        // no time and is drawn in the secondary colour further down.
        var lines = model.Lines.Select(l => (time: (double?)l.Time, text: l.Text, finished: true)).ToList();
        if (model.InProgress.Length > 0)
        {
            lines.Add((null, model.InProgress, false));
        }

        // Rows are reused across calls: only the difference in count is created or removed, always
        // at the end, which keeps shown and rows.Children aligned.
        while (shown.Count < lines.Count)
        {
            var time = new TextBlock
            {
                FontSize = 12,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                Foreground = UI.Secondary,
                Width = 52,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 4, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            var text = UI.Text("", size: size, weight: FontWeights.SemiBold);
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(time, Dock.Left);
            row.Children.Add(time);
            row.Children.Add(text);
            rows.Children.Add(row);
            shown.Add((time, text));
        }
        while (shown.Count > lines.Count)
        {
            rows.Children.RemoveAt(rows.Children.Count - 1);
            shown.RemoveAt(shown.Count - 1);
        }
        for (int i = 0; i < lines.Count; i++)
        {
            var (time, text, finished) = lines[i];
            var (timeBox, textBox) = shown[i];
            timeBox.Visibility = Settings.Current.ShowTimes ? Visibility.Visible : Visibility.Collapsed;
            timeBox.Text = time is { } t ? TranscriptWriter.Clock(t) : "";
            // Skips assigning an unchanged string, so rows whose text has not changed are left
            // alone when only the last line grows.
            if (textBox.Text != text) textBox.Text = text;
            textBox.FontSize = size;
            textBox.Foreground = finished ? UI.Primary : UI.Secondary;
        }

        // Counts space-separated pieces across all lines, the in-progress one included; "a  b"
        // gives 2 because empty entries are dropped, while tabs and line breaks do not split
        // words.
        int count = lines.Sum(i => i.text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
        words.Text = model.HasTranscript ? $"{count} words" : "";
        copy.Visibility = model.HasTranscript ? Visibility.Visible : Visibility.Collapsed;
        emptyNote.Visibility = model.HasTranscript ? Visibility.Collapsed : Visibility.Visible;
        emptyText.Text = model.Run is RunState.Running
            ? "Waiting for signing…"
            : "The text appears here while the video plays.";

        // Offered only once a run has finished or been cancelled, and only if there is text and a
        // loaded video to open the captions against.
        fix.Visibility = model.Run is RunState.Finished or RunState.Stopped && model.HasTranscript && model.Video != null
            ? Visibility.Visible : Visibility.Collapsed;

        if (followEnd || model.IsPlaying)
        {
            // Queued at background priority so it runs after layout has measured the new rows;
            // scrolling at once would stop short of them.
            Dispatcher.BeginInvoke(scroll.ScrollToEnd, DispatcherPriority.Background);
        }
    }
}
