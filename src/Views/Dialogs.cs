/*
 * Builds a themed modal window with a title, message and button row, blocks until it closes, then
 * returns the picked button's index or -1. Ask reduces this to yes/no. A local result, captured by
 * the button closures, is the only state passed back to the caller.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorlaRa.Views;

// Small, themed modal dialogs — replaces the stock system message boxes so every
// prompt in the app matches the app's dark shell.
// Ask covers the simple confirm/cancel case; Choose handles custom buttons and
// returns the index of the one picked.
internal static class Dialogs
{
    /// <summary>
    /// True only when the confirm button at index 0 was clicked; Cancel, Escape or closing the
    /// window give false.
    /// </summary>
    public static bool Ask(string title, string detail, string confirm)
        => Choose(title, detail, confirm) == 0;

    // Renders a simple themed prompt: a title, a body message, and a row of buttons.
    // Returns the index of the button the user picked (the first button is the default,
    // bound to Enter; a Cancel button wired to Escape is always appended), or -1
    // if they cancelled or closed the window without choosing one. Owned by the main
    // window when it's visible so it dims alongside it; otherwise shown on its own.
    public static int Choose(string title, string detail, params string[] buttons)
    {
        var owner = Application.Current?.MainWindow;
        var dialog = new Window
        {
            Title = AppInfo.Name,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner is not null
                ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Background = UI.CardBackground,
            ShowInTaskbar = false,
            Icon = UI.AppIcon,
        };
        // CenterOwner is picked whenever a main window exists, but Owner is set only when that
        // window is visible.
        if (owner is not null && owner.IsVisible) dialog.Owner = owner;

        // Set by the button closures and read only after ShowDialog returns.
        var result = -1;
        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        for (var i = 0; i < buttons.Length; i++)
        {
            // Copies the loop variable so each closure keeps its own index: with buttons "Save"
            // and "Discard", clicking Discard stores 1.
            var index = i;
            var b = UI.Button(buttons[i], () => { result = index; dialog.Close(); }, index == 0);
            b.Margin = new Thickness(0, 0, 10, 0);
            if (i == 0) b.IsDefault = true; // Enter
            buttonRow.Children.Add(b);
        }
        // Cancel (or Escape/X) is always available.
        var cancel = UI.Button("Cancel", () => dialog.Close(), false);
        cancel.IsCancel = true; // Escape
        buttonRow.Children.Add(cancel);

        dialog.Content = new Border
        {
            Padding = new Thickness(24),
            Child = UI.Stack(10,
                UI.Title(title, 17),
                UI.Text(detail, 14, color: UI.Secondary),
                new Border { Height = 8 },
                buttonRow),
        };

        // Blocks until a handler or the window's close button calls Close.
        dialog.ShowDialog();
        return result;
    }

    /// <summary>
    /// A themed modal window, sized to its content, for a dialog that builds its own content;
    /// owned by and centred on owner while owner is visible, else centred on the screen.
    /// </summary>
    public static Window Modal(string title, double width, Window owner)
    {
        var dialog = new Window
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner.IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Background = UI.CardBackground,
            ShowInTaskbar = false,
            Icon = UI.AppIcon,
        };
        if (owner.IsVisible) dialog.Owner = owner;
        return dialog;
    }
}
