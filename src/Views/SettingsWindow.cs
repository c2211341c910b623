/*
 * Builds a single settings window with three tabs and keeps it for reuse. The Transcript tab is
 * built once from Settings.Current. Each of its controls writes its change back and saves straight
 * away, and some also call model.NotifyChanged so the rest of the app redraws. The Account and
 * Updates tabs are rebuilt by Refresh, which runs at construction and on every model.Changed, but
 * only when the account or update state differs from the one last shown. Callers go through Open,
 * which reuses the live window, selects the requested tab and brings the window to the front.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LorlaRa.Capture;

namespace LorlaRa.Views;

/// <summary>
/// Settings in three tabs: transcript, account and updates. One window, reused when asked
/// again.
/// </summary>
sealed class SettingsWindow : Window
{
    /// <summary>
    /// Holds the one open window; the Closed handler clears it, so the next Open builds a fresh
    /// window.
    /// </summary>
    static SettingsWindow? current;

    readonly AppModel model;
    readonly TabControl tabs = new() { Margin = new Thickness(16) };

    /// <summary>
    /// Owner is set only when the window is created, so later calls with a different owner keep the
    /// first one. The tab index is applied on every call, so an already open window switches to the
    /// requested tab.
    /// </summary>
    public static void Open(AppModel model, Window owner, int tab = 0)
    {
        if (current == null)
        {
            current = new SettingsWindow(model) { Owner = owner };
            current.Closed += (_, _) => current = null;
        }
        current.tabs.SelectedIndex = tab;
        current.Show();
        current.Activate();
    }

    /// <summary>
    /// The account state the Account tab was last built from; Refresh rebuilds that tab only when
    /// the current state differs from it.
    /// </summary>
    Account.State shownAccount;
    /// <summary>
    /// Starts at -1 so the first Refresh sees a difference and builds the Updates tab, provided no
    /// Kind has that value.
    /// </summary>
    Updates.Kind shownUpdate = (Updates.Kind)(-1);
    readonly TabItem accountTab;
    readonly TabItem updatesTab;

    private SettingsWindow(AppModel model)
    {
        this.model = model;
        Title = "Settings";
        Icon = UI.AppIcon;
        Width = 620;
        Height = Math.Min(600, SystemParameters.WorkArea.Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0x1C, 0x1C, 0x1E));

        var s = Settings.Current;

        var sizeLabel = UI.Text($"{s.TextSize:0} pt", 14, null, null, false);
        sizeLabel.Width = 50;
        // Snapping with a tick of 1 keeps the size a whole number from 13 to 30, which matches the
        // label's 0 format.
        var size = new Slider
        {
            Minimum = 13, Maximum = 30, Value = s.TextSize,
            IsSnapToTickEnabled = true, TickFrequency = 1, Width = 220
        };
        // This runs on every step of a drag, saving and notifying each time.
        size.ValueChanged += (_, e) =>
        {
            s.TextSize = e.NewValue;
            s.Save();
            sizeLabel.Text = $"{e.NewValue:0} pt";
            model.NotifyChanged();
        };

        var times = Toggle("Show times beside the sentences", null, s.ShowTimes,
            on => { s.ShowTimes = on; s.Save(); model.NotifyChanged(); });
        var offensive = Toggle("Show swear words in full", "Off: they're masked, like f***.",
            s.ShowOffensive, on => model.SetShowOffensive(on));

        // Steps of a quarter of a second, kept between 0 and 4 seconds.
        var lagLabel = UI.Text($"{s.LagSeconds:0.00} s", 14, null, null, false);
        lagLabel.Width = 64;
        lagLabel.TextAlignment = TextAlignment.Center;
        Button Step(double d)
        {
            return UI.Button(d < 0 ? "−" : "+", () =>
            {
                // Rounds to the nearest quarter before clamping. From 1.5, + gives 1.75. An
                // off-grid 1.3 with + gives 1.55 × 4 = 6.2, rounded to 6, so 1.5. At 4, + gives
                // 4.25, which is clamped back to 4.
                s.LagSeconds = Math.Clamp(Math.Round((s.LagSeconds + d) * 4) / 4, 0, 4);
                s.Save();
                lagLabel.Text = $"{s.LagSeconds:0.00} s";
            });
        }

        var linesAtOnce = Toggle("Show each line all at once",
            "The whole line appears at once, instead of word by word as it's signed. This applies to the editor, " +
            "saved videos and caption files. Turn it off to get the word timing back.",
            s.LinesAtOnce, s.SetLinesAtOnce);

        var page = UI.Stack(20,
            Section("Transcript",
                Labeled("Text size", UI.Row(10, size, sizeLabel)),
                times, offensive),
            Section("Caption editor", linesAtOnce),
            Section("Timing in saved captions",
                Labeled("Move captions earlier by", UI.Row(8, Step(-0.25), lagLabel, Step(0.25))),
                UI.Text("Text comes back a moment after the signing. This moves each caption's time back so it " +
                        "lines up with the signing. 1.5 seconds suits most videos.",
                    12, color: UI.Secondary)));

        // Transcript is the first tab.
        tabs.Items.Add(new TabItem { Header = "Transcript", Content = Scroll(page) });
        accountTab = new TabItem { Header = "Account" };
        updatesTab = new TabItem { Header = "Updates" };
        tabs.Items.Add(accountTab);
        tabs.Items.Add(updatesTab);
        Content = tabs;

        // The Account and Updates tabs change as the app learns things in the background
        // (signed in, a new version found), so they follow the same shared observer the rest
        // of the window uses rather than being snapshotted when the window opened.
        model.Changed += Refresh;
        // Unsubscribing on close stops the model's event from holding on to, and rebuilding, a
        // window that is gone.
        Closed += (_, _) => model.Changed -= Refresh;
        Refresh();
    }

    static ScrollViewer Scroll(UIElement content) =>
        new()
        {
            Content = new Border { Child = content, Padding = new Thickness(8, 16, 8, 16) },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

    /// <summary>
    /// A rebuild replaces the tab content with a new ScrollViewer, so the tab's scroll position
    /// resets. Comparing with the last shown state stops that from happening on unrelated model
    /// changes.
    /// </summary>
    void Refresh()
    {
        if (model.Account.Current != shownAccount)
        {
            shownAccount = model.Account.Current;
            accountTab.Content = Scroll(AccountSettings());
        }
        // The progress bar moves while downloading, so that state rebuilds too, not just on change.
        if (model.Updates.State != shownUpdate || model.Updates.State == Updates.Kind.Downloading)
        {
            shownUpdate = model.Updates.State;
            updatesTab.Content = Scroll(UpdateSettings());
        }
        // The header dot follows Notice on every call, whether or not the tab content was rebuilt.
        updatesTab.Header = model.Updates.Notice != null ? "Updates ●" : "Updates";
    }

    /// <summary>A titled group whose rows are the labelled controls of that set of settings.</summary>
    static UIElement Section(string title, params UIElement[] items)
    {
        var rows = UI.Stack(12, items);
        return UI.Stack(10,
            UI.Text(title, 13, FontWeights.SemiBold, UI.Secondary, true),
            UI.Panel(rows, 16));
    }

    /// <summary>A label and its control, lined up with the rows around it.</summary>
    static UIElement Labeled(string label, UIElement control)
    {
        // The fixed 160-unit first column lines labels up across rows, and the control takes the
        // star column.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        var text = UI.Text(label, 14);
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(text);
        row.Children.Add(control);
        Grid.SetColumn(control, 1);
        return row;
    }

    static CheckBox Toggle(string title, string? detail, bool value, Action<bool> set)
    {
        var box = new CheckBox
        {
            IsChecked = value,
            Content = detail == null
                ? UI.Text(title, 14)
                : UI.Stack(2, UI.Text(title, 14), UI.Text(detail, 12, color: UI.Secondary))
        };
        // Click fires when the user toggles the box, not when IsChecked is set in code. IsChecked
        // == true turns the null third state into false.
        box.Click += (_, _) => set(box.IsChecked == true);
        return box;
    }

    UIElement AccountSettings()
    {
        var acc = model.Account;
        // Each account kind gets its own panel, and every arm but the last carries a Sign out
        // button. When signed in, an empty Text shows as "your account". Any unlisted kind,
        // including signed out, falls to the last arm.
        UIElement inner = acc.Current.Kind switch
        {
            Account.Kind.SignedIn => UI.Stack(12,
                Labeled("Signed in as", UI.Text(acc.Current.Text.Length > 0 ? acc.Current.Text : "your account", 14)),
                Labeled("This PC", UI.Text(AppInfo.ComputerName, 14)),
                Labeled("Windows", UI.Text(AppInfo.WindowsVersion, 14)),
                Labeled("Captioning time", UI.Text(UI.TimeLeft(acc.MinutesLimit, acc.MinutesUsed), 14)),
                UI.Text("Shared with your other BRIRENIX apps.", 12, color: UI.Secondary),
                UI.Row(10,
                    UI.Button("Change password…", () => AccountViews.ChangePassword(model, this)),
                    UI.Button("Sign out", model.SignOut))),
            Account.Kind.Blocked => UI.Stack(12,
                UI.Text(acc.Current.Text, 14),
                UI.Row(0, UI.Button("Sign out", model.SignOut))),
            Account.Kind.NeedsTerms => UI.Stack(12,
                Labeled("Signed in as", UI.Text(acc.Current.Text, 14)),
                UI.Text("Accept the Terms of Use in the main window.", 14),
                UI.Row(0, UI.Button("Sign out", model.SignOut))),
            Account.Kind.Unverified => UI.Stack(12,
                UI.Text($"Enter the code sent to {acc.Current.Text} in the main window.", 14),
                UI.Row(0, UI.Button("Sign out", model.SignOut))),
            Account.Kind.Pending => UI.Stack(12,
                UI.Text("Your account is waiting for approval. You'll get an email when it's ready.", 14),
                UI.Row(0, UI.Button("Sign out", model.SignOut))),
            _ => UI.Text("Not signed in. Sign in from the main window.", 14)
        };

        // Where to ask about the account; the mail link opens through UI.Open.
        var help = UI.Text("", 13, color: UI.Secondary);
        help.Inlines.Add("Questions about your account: ");
        var link = new Hyperlink(new Run("support@videotranscripts.example"))
        {
            NavigateUri = new Uri("mailto:support@videotranscripts.example")
        };
        // In a plain Window a Hyperlink does not navigate by itself, so this handler passes its
        // URI on.
        link.RequestNavigate += (_, e) => UI.Open(e.Uri.ToString());
        help.Inlines.Add(link);

        return UI.Stack(16, UI.Panel(inner, 16), help);
    }

    UIElement UpdateSettings()
    {
        var u = model.Updates;
        var rows = new List<UIElement> { Labeled("This version", UI.Text(AppInfo.Version, 14)) };
        // With no known latest release, only the check result shows: up to date once a check has
        // run, otherwise not checked yet.
        if (u.Latest is { } r)
        {
            rows.Add(Labeled("Latest", UI.Text(r.Version, 14)));
            // A change list is preferred, and the plain notes show only when there is no list.
            if (r.ChangeList.Count > 0) rows.Add(UpdateView.Changelog(r.ChangeList));
            else if (r.Notes.Length > 0) rows.Add(UI.Text(r.Notes, 14));
            rows.Add(UpdateView.Progress(u));

            // Downloaded with a file offers the installer, and Downloading shows no button. Every
            // other state, including Downloaded with no file, offers the download again.
            if (u.State == Updates.Kind.Downloaded && u.DownloadedFile is { } file)
                rows.Add(UI.Row(0, UI.Button("Open installer", () => UI.Open(file))));
            else if (u.State != Updates.Kind.Downloading)
                rows.Add(UI.Row(0, UI.Button($"Download version {r.Version}", () => u.Download())));
        }
        else rows.Add(Labeled("Latest", UI.Text(u.LastChecked != null ? "You're up to date" : "Not checked yet", 14)));

        // Declared before it is assigned so the click lambda can pass its own button to UI.Busy.
        Button? check = null;
        check = UI.Button("Check now", () => UI.Busy(check!, u.Check));
        // The last check time uses the culture's short time pattern, t.
        rows.Add(UI.Row(10,
            u.LastChecked is { } t ? UI.Text($"Checked {t:t}", 13, null, UI.Secondary, false) : null,
            null,
            check));
        var section = UI.Panel(UI.Stack(14, rows.ToArray()), 16);
        section.VerticalAlignment = VerticalAlignment.Top;
        return section;
    }
}
