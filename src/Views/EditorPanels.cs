/*
 * The caption editor's panels that are built anew for each showing: the split panel that takes the
 * timeline's place while a caption is split, and the look of the captions, shown in a popup and in
 * the dialog before a video is saved. Each reads the model as it is and changes it only through the
 * model's own calls; EditorView's Refresh then shows the result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LorlaRa.Editor;

namespace LorlaRa.Views;

/// <summary>The split panel and the caption look, for EditorView.</summary>
internal static class EditorPanels
{
    /// <summary>
    /// The words of the caption being split, with a red line before the word the second caption
    /// starts with (EditorModel.SplitAt). Clicking a word moves the line there; that, Split and Cancel
    /// then call done, so the keyboard goes back where the keys work (Enter splits, Escape cancels).
    /// </summary>
    public static UIElement SplitPanel(EditorModel editor, Action done)
    {
        if (editor.Splitting is not { } n || n >= editor.Lines.Count) return new Border();
        var seg = editor.Lines[n].Seg;
        // The segment's own words, so a word's place here is the k that Split takes.
        var words = editor.Captions.Words.Skip(seg.Lo).Take(seg.Count).Select(w => w.W).ToList();
        var row = new WrapPanel();
        for (int k = 0; k < words.Count; k++)
        {
            if (k == editor.SplitAt)
                row.Children.Add(new Border
                {
                    Width = 3, Height = 26, CornerRadius = new CornerRadius(1.5), Background = UI.Red,
                    Margin = new Thickness(0, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center
                });
            // The first word can't start the second caption, which would leave the first empty.
            int word = k;
            var button = UI.Plain(words[k], () => { editor.SplitAt = word; editor.Notify(); done(); }, 16);
            ((TextBlock)button.Content).Foreground = k < editor.SplitAt ? UI.Primary : UI.Blue;
            button.Margin = new Thickness(0, 2, 8, 2);
            button.IsEnabled = k > 0;
            if (k > 0) button.ToolTip = "The second caption starts here";
            row.Children.Add(button);
        }
        var split = UI.Button("Split", () => { editor.Split(n, editor.SplitAt); done(); }, true, "\uE8C6", 0,
            "Two captions, split at the red line (Enter)");
        var cancel = UI.Button("Cancel", () => { editor.Splitting = null; editor.Notify(); done(); }, tip: "Keep the caption whole (Esc)");
        return UI.Panel(UI.Stack(12,
            UI.Row(10, UI.Title($"Split caption {n + 1}", 15),
                UI.Text("Click the word the second caption starts with.", 13, color: UI.Secondary)),
            row,
            UI.Row(8, split, cancel)), 16);
    }

    /// <summary>
    /// The look of the captions: the looks of CaptionStyle.Looks, then the style's font, size, lines,
    /// roll and clear-after. Each change goes into the program's style and through StyleChanged,
    /// which saves it and redraws the captions.
    /// </summary>
    public static UIElement LookPanel(EditorModel editor)
    {
        var style = EditorModel.Style;
        void Change(Action<CaptionStyle> set) { set(style); editor.StyleChanged(); }

        // Radio buttons with one parent form one group, so choosing a look unchecks the others.
        var looks = new WrapPanel();
        foreach (var look in CaptionStyle.Looks)
        {
            var choice = new RadioButton { Content = look.Name, IsChecked = look.Matches(style), Margin = new Thickness(0, 0, 14, 6) };
            choice.Checked += (_, _) => Change(look.Apply);
            looks.Children.Add(choice);
        }

        var font = new ComboBox { Width = 170 };
        foreach (var name in CaptionStyle.Fonts) font.Items.Add(name);
        // A font set elsewhere still shows as chosen.
        if (!font.Items.Contains(style.Font)) font.Items.Add(style.Font);
        font.SelectedItem = style.Font;
        font.SelectionChanged += (_, _) => { if (font.SelectedItem is string f) Change(s => s.Font = f); };

        var sizeText = UI.Text($"{style.Size:0.0} %", 13, color: UI.Secondary, wrap: false);
        var size = new Slider { Minimum = 3, Maximum = 10, TickFrequency = 0.5, IsSnapToTickEnabled = true, Value = style.Size, Width = 170 };
        size.ValueChanged += (_, e) => { sizeText.Text = $"{e.NewValue:0.0} %"; Change(s => s.Size = e.NewValue); };

        // Rolling needs two lines: one line never rolls.
        var roll = new CheckBox { Content = "Roll up as the words come", IsChecked = style.Roll == true, IsEnabled = style.Lines > 1 };
        roll.Click += (_, _) => Change(s => s.Roll = roll.IsChecked == true);
        var lines = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var count in new[] { 1, 2 })
        {
            var choice = new RadioButton { Content = count == 1 ? "One line" : "Two lines", IsChecked = style.Lines == count, Margin = new Thickness(0, 0, 14, 0) };
            choice.Checked += (_, _) => { Change(s => s.Lines = count); roll.IsEnabled = count > 1; };
            lines.Children.Add(choice);
        }

        // Where the captions sit, which also becomes the preferred spot; a dragged height checks none.
        var place = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var spot in new[] { Position.Top, Position.Middle, Position.Bottom })
        {
            var choice = new RadioButton { Content = spot.ToString(), IsChecked = editor.Captions.Position == spot, Margin = new Thickness(0, 0, 14, 0) };
            choice.Checked += (_, _) => editor.SetPosition(spot);
            place.Children.Add(choice);
        }

        var clearText = UI.Text($"{style.ClearAfter:0.0} s", 13, color: UI.Secondary, wrap: false);
        var clear = new Slider { Minimum = 1, Maximum = 10, TickFrequency = 0.5, IsSnapToTickEnabled = true, Value = style.ClearAfter, Width = 170 };
        clear.ValueChanged += (_, e) => { clearText.Text = $"{e.NewValue:0.0} s"; Change(s => s.ClearAfter = e.NewValue); };
        clear.ToolTip = "How long a caption stays after its last word when no other comes sooner";

        UIElement Labeled(string label, params UIElement[] controls)
        {
            var text = UI.Text(label, 13, wrap: false);
            text.Width = 90;
            return UI.Row(8, [text, .. controls]);
        }

        var panel = UI.Stack(12,
            UI.Text("Look", 13, FontWeights.SemiBold, UI.Secondary),
            looks,
            Labeled("Font", font),
            Labeled("Size", size, sizeText),
            Labeled("Place", place),
            Labeled("Lines", lines),
            roll,
            Labeled("Clear after", clear, clearText));
        panel.Width = 400;
        return panel;
    }

    /// <summary>
    /// Before the video is saved: a dialog with the look the captions will be drawn in. True when
    /// the save is confirmed; Cancel, Escape or closing the window give false.
    /// </summary>
    public static bool SaveVideoLook(EditorModel editor, Window owner)
    {
        var dialog = Dialogs.Modal("Save video with captions", 470, owner);

        // Set by the Save button and read once ShowDialog returns.
        bool confirmed = false;
        var save = UI.Button("Choose where to save…", () => { confirmed = true; dialog.Close(); }, true);
        save.IsDefault = true;
        var cancel = UI.Button("Cancel", () => dialog.Close());
        cancel.IsCancel = true;
        dialog.Content = new Border
        {
            Padding = new Thickness(24),
            Child = UI.Stack(14,
                UI.Title("Save the video with its captions", 17),
                UI.Text("The captions are drawn into the picture in this look, as the editor shows them. " +
                        "A long video takes a while; you can go on working meanwhile.", 13, color: UI.Secondary),
                LookPanel(editor),
                UI.Row(10, null, save, cancel)),
        };
        dialog.ShowDialog();
        return confirmed;
    }
}
