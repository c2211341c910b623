/*
 * Builds the transcribe screen and keeps it in step with the shared AppModel. The constructor
 * assembles two overlapping layers: a start card for when no video is chosen, and a working layout
 * with the video, timeline, trim controls, run buttons and a side panel. The view has no state of
 * its own beyond a cache key; Refresh reads everything from the model and sets visibility, text
 * and enabled flags. The Start, Pause and Stop buttons are rebuilt only when their inputs change.
 * HandleKey maps keyboard shortcuts onto the same model calls that the buttons use.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorlaRa.Editor;
using LorlaRa.Engine;

namespace LorlaRa.Views;

/// <summary>
/// The transcribe screen: the picture, a seek bar with its clock and Start here / End here / Whole
/// video trim controls under it, then a Start / Pause row with Other video… and Save, which stays
/// hidden until there is a transcript to save. The transcript itself lives in a panel at the right of
/// the video; Save writes a .txt of the words or a .srt or .ass caption file.
/// </summary>
internal sealed class TranscribeView : Grid
{
    private readonly AppModel model;
    private readonly MainWindow window;

    // Before there is a video at all.
    private readonly Border empty;
    private readonly StackPanel emptyStack;
    private readonly TextBlock openError;
    private readonly Button getExtension;

    // The video, its timeline, and what to do with it.
    private readonly Grid working;
    private readonly VideoStage stage;
    private readonly TimelineBar timeline;
    private readonly TextBlock timeText;
    private readonly TextBlock trimText;
    private readonly Button startHere;
    private readonly Button endHere;
    private readonly Button wholeVideo;
    private readonly StackPanel trimButtons;
    private readonly TextBlock status;
    private readonly StackPanel playButtons;
    private readonly Button otherVideo;
    private readonly Button saveButton;
    private readonly Button saveMenuButton;
    private readonly Button settingsButton;
    private readonly Border settingsDot;
    private readonly Grid saveGroup;
    private readonly ContentControl side;
    private readonly NextSteps nextSteps;
    private readonly TranscriptPanel transcript;
    /// <summary>
    /// Cache key for RefreshPlayButtons; it starts empty so the first refresh always builds the
    /// buttons.
    /// </summary>
    private string playKey = "";

    public TranscribeView(AppModel model, EditorModel editor, MainWindow window)
    {
        this.model = model;
        this.window = window;

        // The start card's button and drop target both go through the model or window, so choosing
        // a video here and from Other video… follow one path.
        empty = StartCard.Build(
            "\uE8B2", "Choose a video of someone signing",
            "It plays here in real time while the signing becomes text. MP4 and MOV work best.",
            "Choose video…", "or drop a video anywhere in this window",
            () => model.ChooseVideo(window),
            files => window.Dropped(files, false));
        empty.MaxWidth = 560;

        openError = UI.Text("", 13, color: UI.Orange, wrap: true);
        openError.TextAlignment = TextAlignment.Center;
        openError.MaxWidth = 520;
        openError.HorizontalAlignment = HorizontalAlignment.Center;
        // Shown only when the model names a store product for the open error; it opens that
        // product's page through the shell and does nothing if no product is set.
        getExtension = UI.Button("Get it from Microsoft Store", () =>
        {
            var productId = model.OpenErrorStoreProduct;
            if (productId == null) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"ms-windows-store://pdp/?ProductId={productId}")
                    { UseShellExecute = true });
            }
            catch (Exception) { }
        }, tip: "Opens the extension's page in Microsoft Store. Open the video again after installing it.");
        getExtension.HorizontalAlignment = HorizontalAlignment.Center;
        emptyStack = UI.Stack(12, empty, openError, getExtension);
        emptyStack.HorizontalAlignment = HorizontalAlignment.Center;
        emptyStack.VerticalAlignment = VerticalAlignment.Center;

        stage = new VideoStage(model);
        timeline = new TimelineBar(model);
        timeText = UI.Text("", 13, FontWeights.Medium, UI.Secondary);
        trimText = UI.Text("", 13, color: UI.Secondary);
        startHere = Small("Start here", model.SetStartHere, "Begin transcribing at the playhead");
        endHere = Small("End here", model.SetEndHere, "Stop transcribing at the playhead");
        wholeVideo = Small("Whole video", model.ResetTrim, "Transcribe the whole video");
        trimButtons = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var button in new[] { startHere, endHere, wholeVideo })
        {
            button.Margin = new Thickness(8, 0, 0, 0);
            trimButtons.Children.Add(button);
        }

        var trim = UI.Row(10, timeText, trimText, null, trimButtons);
        trim.Margin = new Thickness(4, 6, 4, 0);
        status = UI.Text("", 14, FontWeights.Medium, UI.Secondary, true);
        status.MaxHeight = 44;
        status.Margin = new Thickness(4, 0, 4, 0);
        playButtons = new StackPanel { Orientation = Orientation.Horizontal };
        otherVideo = UI.Button("Other video…", () => model.ChooseVideo(window), glyph: "\uE8B2");
        saveButton = UI.Button("Save", () => model.Save(CaptionFile.Format.Txt, window), glyph: "\uE74E",
            tip: "Save the transcript as text (Ctrl+S). Open the menu for .srt or .ass caption files.");

        saveMenuButton = new Button { Content = UI.Glyph("\uE70D", 11), Padding = new Thickness(8, 9, 8, 9), ToolTip = "More ways to save" };
        // A new menu is built on every click, so its items always reflect the current model.
        saveMenuButton.Click += (_, _) => SaveMenu().IsOpen = true;
        saveGroup = new Grid();
        saveGroup.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        saveGroup.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        saveButton.Margin = new Thickness(0, 0, 2, 0);
        Grid.SetColumn(saveMenuButton, 1);
        saveGroup.Children.Add(saveButton);
        saveGroup.Children.Add(saveMenuButton);
        settingsButton = UI.Button("Settings", () => SettingsWindow.Open(model, window), glyph: "\uE713");

        // A dot on the gear button when there is an update notice.
        settingsDot = new Border
        {
            Width = 11, Height = 11, CornerRadius = new CornerRadius(5.5),
            Background = UI.Blue,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -3, -3, 0),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        // The dot sits in the same grid cell as the gear button. Its negative margin pushes it
        // past the button's top-right corner, and with hit testing off, clicks land on the button
        // underneath.
        Grid settingsStack = new Grid { Children = { settingsButton, settingsDot } };
        var buttons = UI.Row(12, playButtons, otherVideo, null, settingsStack, saveGroup);

        var column = new Grid();
        // The only star-sized row, so the picture takes whatever height the timeline, status and
        // button rows leave.
        column.RowDefinitions.Add(new RowDefinition());                            // the picture
        column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // the timeline and the buttons under it
        column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // progress
        column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Start pause, other video, save

        var underTheArea = UI.Stack(0, timeline, trim);
        underTheArea.Margin = new Thickness(0, 12, 0, 8);
        buttons.Margin = new Thickness(0, 8, 0, 0);
        Grid.SetRow(underTheArea, 1);
        Grid.SetRow(status, 2);
        Grid.SetRow(buttons, 3);
        column.Children.Add(stage);
        column.Children.Add(underTheArea);
        column.Children.Add(status);
        column.Children.Add(buttons);

        nextSteps = new NextSteps(model);
        // Opening the editor hands it the video, captions, signing spans and how far transcription
        // got, then switches mode. It quietly returns if the video has gone.
        transcript = new TranscriptPanel(model, fixWords: () =>
        {
            var video = model.Video;
            if (video == null) return;
            editor.Load(video, model.EditorCaptions(), model.SigningSpans, model.TranscribedEnd);
            model.SetMode(AppMode.Edit);
        });
        side = new ContentControl { Width = 380, Margin = new Thickness(18, 0, 0, 0) };

        working = new Grid();
        working.ColumnDefinitions.Add(new ColumnDefinition());
        working.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(side, 1);
        working.Children.Add(column);
        working.Children.Add(side);

        // Both layers share one grid cell; Refresh collapses whichever one does not apply.
        Children.Add(emptyStack);
        Children.Add(working);
    }

    private static Button Small(string text, Action click, string tip)
    {
        var button = UI.Button(text, click, tip: tip);
        button.Padding = new Thickness(10, 4, 10, 4);
        button.FontSize = 12;
        return button;
    }

    public void Refresh()
    {
        // A video that is still loading counts as chosen, so the working layout appears straight
        // away while Video is still null.
        bool chosen = model.Video != null || model.LoadingVideo != null;
        emptyStack.Visibility = chosen ? Visibility.Collapsed : Visibility.Visible;
        working.Visibility = chosen ? Visibility.Visible : Visibility.Collapsed;
        if (!chosen)
        {
            openError.Text = model.OpenError;
            openError.Visibility = model.OpenError.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            getExtension.Visibility = model.OpenErrorStoreProduct != null ? Visibility.Visible : Visibility.Collapsed;
            // With no video, none of the working controls are updated, since they are hidden.
            return;
        }

        stage.Refresh();
        timeline.InvalidateVisual();
        // Seeking is blocked while a run plays and while the video is still loading.
        timeline.IsEnabled = !model.IsPlaying && model.Video != null;

        // While loading, the length is 0. With no trim end set, the range runs to the full length:
        // TrimStart 12, TrimEnd null and length 90 show "Transcribes" from Clock(12) to Clock(90).
        double length = model.Video?.Duration ?? 0;
        double end = model.TrimEnd ?? length;
        // Any trim counts as a cut, and only a cut shows Whole video, because resetting an
        // untrimmed range would do nothing.
        bool cut = model.TrimStart > 0 || model.TrimEnd != null;
        timeText.Text = $"{TranscriptWriter.Clock(model.Playhead)} / {TranscriptWriter.Clock(length)}";
        trimText.Text = cut ? $"Transcribes {TranscriptWriter.Clock(model.TrimStart)} to {TranscriptWriter.Clock(end)}" : "";
        trimButtons.Visibility = model.IsPlaying || model.Video == null ? Visibility.Collapsed : Visibility.Visible;

        wholeVideo.Visibility = cut ? Visibility.Visible : Visibility.Collapsed;
        status.Text = model.Status;
        // During loading the status is hidden even when it has text.
        status.Visibility = model.Status.Length > 0 && model.LoadingVideo == null ? Visibility.Visible : Visibility.Collapsed;
        RefreshPlayButtons();

        // Changing video is blocked during a run, during loading and whenever the model reports
        // Busy.
        otherVideo.IsEnabled = !model.IsPlaying && model.LoadingVideo == null && !model.Busy;
        // Save only shows once there is a transcript to save.
        saveGroup.Visibility = model.HasTranscript ? Visibility.Visible : Visibility.Collapsed;
        settingsDot.Visibility = model.Updates.Notice != null ? Visibility.Visible : Visibility.Collapsed;
        settingsButton.ToolTip = model.Updates.Notice != null
            ? $"Version {model.Updates.Notice.Version} is available: see Settings > Updates (Ctrl+,)"
            : "Transcript, account and updates (Ctrl+,)";

        // Next steps until there is a transcript or a run is playing.
        UIElement shown = !model.HasTranscript && !model.IsPlaying ? nextSteps : transcript;
        // Content is swapped only when it changes, so the shown panel is not removed and
        // reattached on every refresh.
        if (!ReferenceEquals(side.Content, shown)) side.Content = shown;
        // Only the visible panel is refreshed.
        if (ReferenceEquals(shown, transcript)) transcript.Refresh(); else nextSteps.Refresh();
    }

    private void RefreshPlayButtons()
    {
        // The buttons depend on exactly these five values; for example
        // "Running|False|True|True|False". When the key matches the last one, the existing buttons
        // are kept rather than rebuilt.
        string key = $"{model.Run}|{model.HasTranscript}|{model.ModelReady}|{model.Video != null}|{model.LoadingVideo != null}";
        if (key == playKey) return;
        playKey = key;
        playButtons.Children.Clear();
        switch (model.Run)
        {
            case RunState.Running:
                AddPlayButton(RunButton("Pause", "\uE769", model.Pause));
                AddPlayButton(UI.Button("Stop", model.Stop, glyph: "\uE71A", tip: "Stop transcribing (Ctrl+.)"));
                break;
            case RunState.Paused:
                AddPlayButton(RunButton("Resume", "\uE768", model.Resume));
                AddPlayButton(UI.Button("Stop", model.Stop, glyph: "\uE71A", tip: "Stop transcribing (Ctrl+.)"));
                break;
            case RunState.Finishing:
                // Finishing shows a disabled placeholder with no action, so nothing can be started
                // or stopped until the model leaves that state.
                var finishing = RunButton("Finishing…", "\uE916", () => { }, false);
                finishing.IsEnabled = false;
                AddPlayButton(finishing);
                break;
            default:
                // A Ready run, or any state with no transcript, gets the accent Start button. The
                // label reads Start again when the run is not Ready, for example after a run that
                // produced nothing.
                if (model.Run == RunState.Idle || !model.HasTranscript)
                {
                    var start = RunButton(model.Run == RunState.Idle ? "Start" : "Start again", "\uE768", model.Start);
                    // Start needs a loaded video and a ready recognition model, and no video may
                    // be loading.
                    start.IsEnabled = model.Video != null && model.ModelReady && model.LoadingVideo == null;
                    start.ToolTip = model.ModelReady ? "Play the video and transcribe the signing (Enter)" : "Sign recognition is getting ready";
                    // Lets the "getting ready" tip appear while the button is disabled.
                    ToolTipService.SetShowOnDisabled(start, true);
                    AddPlayButton(start);
                }
                else
                {
                    // Once a transcript exists, restarting gets a plain, non-accent button; it
                    // checks only ModelReady.
                    var again = UI.Button("Start again", model.Start, glyph: "\uE72C");
                    again.IsEnabled = model.ModelReady;
                    AddPlayButton(again);
                }
                break;
        }
    }

    /// <summary>
    /// Every button after the first gets a 12-pixel left gap, so the row stays evenly spaced
    /// whatever the run state adds.
    /// </summary>
    private void AddPlayButton(Button button)
    {
        if (playButtons.Children.Count > 0) button.Margin = new Thickness(12, 0, 0, 0);
        playButtons.Children.Add(button);
    }

    /// <summary>
    /// The large bold run button style, also reachable from elsewhere in the assembly. It uses the
    /// accent style unless accent is false.
    /// </summary>
    internal static Button RunButton(string text, string glyph, Action action, bool accent = true)
    {
        var button = UI.Button(text, action, accent, glyph);
        button.FontWeight = FontWeights.Bold;
        button.FontSize = 15;
        button.Padding = new Thickness(18, 8, 18, 8);
        return button;
    }

    private ContextMenu SaveMenu()
    {
        // Opens below the small arrow button beside Save.
        var menu = new ContextMenu { PlacementTarget = saveMenuButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var format in new[] { CaptionFile.Format.Txt, CaptionFile.Format.Srt, CaptionFile.Format.Ass })
        {
            var item = new MenuItem
            {
                Header = $"{CaptionFile.Title(format)}…",
                InputGestureText = format == CaptionFile.Format.Txt ? "Ctrl+S" : format == CaptionFile.Format.Srt ? "Ctrl+Shift+S" : ""
            };
            // Each pass of the foreach has its own format variable, so every item saves in its own
            // format.
            item.Click += (_, _) => model.Save(format, window);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var copy = new MenuItem { Header = "Copy transcript" };
        copy.Click += (_, _) => model.CopyTranscript();
        menu.Items.Add(copy);
        return menu;
    }

    /// <summary>Start, pause, resume and stop from the keyboard.</summary>
    public bool HandleKey(KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        if (e.Key == Key.Space && mods == ModifierKeys.None)
        {
            // Space toggles only between Running and Paused; in any other state it returns false
            // and the key goes on to other handlers.
            if (model.Run == RunState.Running) model.Pause();
            else if (model.Run == RunState.Paused) model.Resume();
            else return false;
            return true;
        }
        // Enter starts in the same cases where the accent Start button is shown: nothing playing,
        // a video loaded, and either a Ready run or no transcript yet.
        if (e.Key == Key.Enter && mods == ModifierKeys.None && !model.IsPlaying && model.Video != null
            && (model.Run == RunState.Idle || !model.HasTranscript))
        {
            model.Start();
            return true;
        }
        // Ctrl+. calls Stop in every run state and always reports the key as handled.
        if (e.Key == Key.OemPeriod && mods == ModifierKeys.Control)
        {
            model.Stop();
            return true;
        }
        // Back to the whole frame.
        if (e.Key == Key.Escape && mods == ModifierKeys.None && model.Area != AppModel.WholeFrame)
        {
            model.Area = AppModel.WholeFrame;
            return true;
        }
        return false;
    }
}
