/*
 * Builds the start screen: a centred heading over two side-by-side cards. One card picks or takes
 * a video to transcribe, and the other opens a video with its captions for editing. HomeView lays
 * out the screen, TwoColumnGrid splits the row into two equal columns with a fixed gap, and
 * StartCard builds each card with its button and drop target. Neither card does the work itself. A
 * click runs the action the card was given, and a drop passes the file paths to window.Dropped
 * with a flag that tells the two cards apart.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorlaRa.Editor;

namespace LorlaRa.Views;

/// <summary>
/// Shown at start-up: two big cards, one for each of the two separate jobs.
/// Dropping a file on a card goes straight to that card's job.
/// The cards sit in a plain Grid of two star columns rather than a UniformGrid.
/// </summary>
sealed class HomeView : Grid
{
    public HomeView(AppModel model, EditorModel editor, MainWindow window)
    {
        var heading = UI.Title("What would you like to do?", 26);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        var note = UI.Text("You can switch at any time at the top of the window.", 14, color: UI.Secondary);
        note.HorizontalAlignment = HorizontalAlignment.Center;

        // The transcribe card switches the model's mode before asking for a video, and its drops
        // go to Dropped with false.
        var transcribe = StartCard.Build(
            "\uE8C1",
            "Transcribe a video",
            "Play a video of someone signing and get a written transcript, with times, as it plays.",
            "Choose video…",
            "or drop a video here",
            () => { model.SetMode(AppMode.Transcribe); model.ChooseVideo(window); },
            files => window.Dropped(files, false));

        // The click opens the editor through EditFiles with null, and drops go to Dropped with
        // true, the opposite flag to the transcribe card.
        var edit = StartCard.Build(
            "\uED1E",
            "Edit captions",
            "Fix the words and timing of .srt or .ass captions while watching the video, like in Aegisub.",
            "Open video and captions…",
            "or drop them here",
            () => window.EditFiles(null), files => window.Dropped(files, true));

        // With the 22-unit gap and MaxWidth 900, each card is at most (900 − 22) / 2 = 439 units
        // wide.
        var row = new TwoColumnGrid(22, transcribe, edit) { MaxWidth = 900 };

        var stack = UI.Stack(26, new UIElement[] { UI.Stack(6, heading, note), row });
        stack.VerticalAlignment = VerticalAlignment.Center;
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        Children.Add(stack);
    }
}

/// <summary>
/// Two equal columns with a gap between them: the star columns share out whatever width
/// they are given.
/// </summary>
sealed class TwoColumnGrid : Grid
{
    /// <summary>
    /// Column 1 is the fixed gap. The elements a and b go in columns 0 and 2, whose default star
    /// widths split the remaining width evenly.
    /// </summary>
    public TwoColumnGrid(double gap, UIElement a, UIElement b)
    {
        ColumnDefinitions.Add(new ColumnDefinition());                      // star: shares what is left
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });
        ColumnDefinitions.Add(new ColumnDefinition());
        SetColumn(a, 0);
        SetColumn(b, 2);
        Children.Add(a);
        Children.Add(b);
    }
}

/// <summary>One of the two start actions: an icon, a title, a usable button and a drop zone.</summary>
static class StartCard
{
    public static Border Build(string glyph, string title, string detail, string buttonText,
        string hint, Action action, Action<string[]> onDrop)
    {
        var icon = UI.Glyph(glyph, 46, UI.Blue);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var name = UI.Title(title, 22);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        var about = UI.Text(detail, 14, color: UI.Secondary);
        about.TextAlignment = TextAlignment.Center;
        about.MaxWidth = 330;
        about.HorizontalAlignment = HorizontalAlignment.Center;

        var choose = UI.Button(buttonText, action, true);
        choose.FontSize = 15;
        choose.Padding = new Thickness(20, 9, 20, 9);
        choose.HorizontalAlignment = HorizontalAlignment.Center;

        var hintLine = UI.Text(hint, 12, color: UI.Tertiary);
        hintLine.HorizontalAlignment = HorizontalAlignment.Center;

        var body = UI.Stack(16, icon, name, about, choose, hintLine);
        body.VerticalAlignment = VerticalAlignment.Center;

        // The 3-unit border is always present, only transparent, so turning it blue during a drag
        // changes the colour without shifting the card's content.
        var card = new Border
        {
            Child = body,
            Padding = new Thickness(30),
            MinHeight = 330,
            CornerRadius = new CornerRadius(24),
            Background = UI.PanelBackground,
            BorderThickness = new Thickness(3),
            BorderBrush = Brushes.Transparent,
            AllowDrop = true
        };
        // The whole card is the drop target (not just the text inside it), and it lights up as one.
        card.DragEnter += (_, e) => { card.BorderBrush = UI.Blue; card.Background = UI.BlueTint; e.Handled = true; };
        // Setting Copy on every DragOver shows the copy cursor rather than the no-drop one.
        card.DragOver += (_, e) => { e.Effects = DragDropEffects.Copy; e.Handled = true; };
        card.DragLeave += (_, _) => { card.BorderBrush = Brushes.Transparent; card.Background = UI.PanelBackground; };
        card.Drop += (_, e) =>
        {
            // WPF raises no DragLeave after a drop, so the highlight is cleared here as well.
            card.BorderBrush = Brushes.Transparent; card.Background = UI.PanelBackground;
            e.Handled = true;
            // Only a file drop with at least one path reaches onDrop; any other data is marked
            // handled and ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0) onDrop(files);
        };
        return card;
    }
}
