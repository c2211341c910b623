/*
 * The account's and the updates' small views: the change-password dialog that the Account tab
 * opens, and the change list and progress or status line of the Updates tab. Built in code from
 * the UI helpers, in the look of Dialogs.
 */
using System.Windows;
using System.Windows.Controls;
using LorlaRa.Capture;

namespace LorlaRa.Views;

internal static class AccountViews
{
    /// <summary>A modal dialog asking for the current and the new password; it closes when the
    /// server takes the change and shows the server's refusal otherwise.</summary>
    public static void ChangePassword(AppModel model, Window owner)
    {
        var dialog = Dialogs.Modal("Change password", 420, owner);
        var current = UI.PasswordBox();
        var fresh = UI.PasswordBox();
        var refusal = UI.Text("", 13, color: UI.Red);
        refusal.Visibility = Visibility.Collapsed;

        Button? change = null;
        change = UI.Button("Change password", () => UI.Busy(change!, async () =>
        {
            var error = await model.Account.ChangePassword(current.Password, fresh.Password);
            if (error == null) { dialog.Close(); return; }
            refusal.Text = error;
            refusal.Visibility = Visibility.Visible;
        }), true);
        change.IsDefault = true; // Enter
        var cancel = UI.Button("Cancel", dialog.Close);
        cancel.IsCancel = true;  // Escape

        dialog.Content = new Border
        {
            Padding = new Thickness(24),
            Child = UI.Stack(12,
                UI.Title("Change password", 17),
                UI.Field("Current password", current),
                UI.Field("New password", fresh),
                refusal,
                UI.Row(10, null, change, cancel)),
        };
        dialog.Loaded += (_, _) => current.Focus();
        dialog.ShowDialog();
    }
}

internal static class UpdateView
{
    /// <summary>The release's changes, one bulleted line each.</summary>
    public static UIElement Changelog(List<string> changes) =>
        UI.Stack(4, changes.Select(c => (UIElement)UI.Text($"•  {c}", 14)).ToArray());

    /// <summary>A progress bar while downloading, else one line saying where the updates stand.</summary>
    public static UIElement Progress(Updates updates)
    {
        if (updates.State == Updates.Kind.Downloading)
            return UI.Stack(6,
                new ProgressBar { Minimum = 0, Maximum = 1, Value = updates.Progress, Height = 6 },
                UI.Text($"Downloading… {updates.Progress:P0}", 13, color: UI.Secondary));
        var (text, color) = updates.State switch
        {
            Updates.Kind.Checking => ("Checking for updates…", UI.Secondary),
            Updates.Kind.UpToDate => ("You're up to date.", UI.Green),
            Updates.Kind.Available => ($"Version {updates.Latest?.Version} is available.", UI.Blue),
            Updates.Kind.Failed => ($"Couldn't check for updates. {updates.Error}", UI.Red),
            Updates.Kind.Downloaded => ("Downloaded. Open the installer to update.", UI.Green),
            Updates.Kind.DownloadFailed => ($"The download failed. {updates.Error}", UI.Red),
            _ => ("Not checked yet.", UI.Secondary),
        };
        return UI.Text(text, 13, color: color);
    }
}
