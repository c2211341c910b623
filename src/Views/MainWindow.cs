/*
 * The program's start and its one window. App.Main makes the application with WPF's own dark
 * theme, the two models and the window, and runs it. MainWindow keeps the three screens (the start
 * screen, the transcribe screen and the editor) and shows the one AppModel.Mode names, under a top
 * bar that switches between the two jobs and shows the sign recognition's status dot. It redraws
 * on AppModel.Changed; the editor's screen follows its own model. Files dropped anywhere open in
 * the job they belong to, keys go to the screen shown after the window's own shortcuts, and
 * closing asks before unsaved captions are lost, then ends a run and the tracker.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using LorlaRa.Editor;

namespace LorlaRa.Views;

/// <summary>The window: a top bar over the start screen, the transcribe screen or the editor.</summary>
internal sealed class MainWindow : Window
{
    private readonly AppModel model;
    private readonly EditorModel editor;
    private readonly HomeView home;
    private readonly TranscribeView transcribe;
    private readonly EditorView edit;
    private readonly ContentControl page = new();
    private readonly Button transcribeTab;
    private readonly Button editTab;
    private readonly StackPanel engine;
    private readonly Ellipse engineDot = new() { Width = 10, Height = 10 };
    private readonly TextBlock engineGlyph = UI.Glyph("", 14);
    private readonly TextBlock engineTitle = UI.Text("", 13, FontWeights.SemiBold, wrap: false);
    private readonly TextBlock engineSubtitle = UI.Text("", 12, color: UI.Secondary, wrap: false);
    /// <summary>The status the dot was last drawn for; null until the first Refresh.</summary>
    private EngineDisplay? shownEngine;

    public MainWindow(AppModel model, EditorModel editor)
    {
        this.model = model;
        this.editor = editor;
        Title = AppInfo.Name;
        Icon = UI.AppIcon;
        Width = 1320;
        Height = 860;
        MinWidth = 960;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(0x1C, 0x1C, 0x1E));

        home = new HomeView(model, editor, this);
        transcribe = new TranscribeView(model, editor, this);
        edit = new EditorView(editor, this);

        // The two jobs, as tabs: the one shown is the accent one.
        transcribeTab = UI.Button("Transcribe a video", () => model.SetMode(AppMode.Transcribe), glyph: "\uE8C1");
        editTab = UI.Button("Edit captions", () => model.SetMode(AppMode.Edit), glyph: "\uED1E");
        var name = UI.Plain(AppInfo.Name, () => model.SetMode(AppMode.Home), 15);
        var icon = UI.Icon(22);

        var words = UI.Stack(0, engineTitle, engineSubtitle);
        engine = new StackPanel { Orientation = Orientation.Horizontal };
        engineDot.Margin = new Thickness(0, 0, 8, 0);
        engineDot.VerticalAlignment = VerticalAlignment.Center;
        engineGlyph.Margin = new Thickness(0, 0, 8, 0);
        engine.Children.Add(engineDot);
        engine.Children.Add(engineGlyph);
        engine.Children.Add(words);

        var bar = UI.Row(10, icon, name, transcribeTab, editTab, null, engine);
        bar.Margin = new Thickness(20, 12, 20, 12);
        name.Margin = new Thickness(8, 0, 14, 0);

        var layout = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        page.Margin = new Thickness(20, 4, 20, 20);
        layout.Children.Add(bar);
        layout.Children.Add(page);
        Content = layout;

        // Files dropped anywhere that no card took.
        AllowDrop = true;
        DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } files) return;
            // Captions, or anything dropped on the editor, go to the editor; a video alone is transcribed.
            Dropped(files, model.Mode == AppMode.Edit || files.Any(EditorModel.IsCaptionFile));
        };
        PreviewKeyDown += (_, e) => e.Handled = HandleKey(e);

        model.Changed += Refresh;
        Refresh();
    }

    /// <summary>Shows the screen of the model's mode, the tabs and the status dot, and redraws the transcribe screen.</summary>
    private void Refresh()
    {
        UIElement shown = model.Mode switch { AppMode.Transcribe => transcribe, AppMode.Edit => edit, _ => home };
        if (!ReferenceEquals(page.Content, shown))
        {
            page.Content = shown;
            // The editor takes the keyboard as it is shown, so its shortcuts (Ctrl+S) work at once.
            if (shown == edit) edit.FocusGrid();
        }
        Tab(transcribeTab, model.Mode == AppMode.Transcribe);
        Tab(editTab, model.Mode == AppMode.Edit);

        // The dot belongs to transcribing, so the editor goes without it.
        var d = model.Engine;
        engine.Visibility = model.Mode == AppMode.Edit ? Visibility.Collapsed : Visibility.Visible;
        // Runs refresh with every frame shown, so the dot is drawn again only when it changes.
        if (d != shownEngine)
        {
            shownEngine = d;
            engineDot.Fill = new SolidColorBrush(d.Color());
            engineDot.Effect = d.Glows() ? new DropShadowEffect { Color = d.Color(), BlurRadius = 12, ShadowDepth = 0, Opacity = 0.9 } : null;
            engineGlyph.Text = d.Glyph();
            engineTitle.Text = d.Title();
            engineSubtitle.Text = d.Subtitle();
        }

        if (model.Mode == AppMode.Transcribe) transcribe.Refresh();
    }

    /// <summary>The tab of the job shown takes the accent style, the other the plain one.</summary>
    private static void Tab(Button tab, bool on)
    {
        tab.Style = on ? Application.Current.TryFindResource("AccentButtonStyle") as Style : null;
    }

    /// <summary>Files dropped: to the editor when edit is true, else the first video is transcribed.</summary>
    public void Dropped(string[] files, bool edit)
    {
        if (edit)
        {
            model.SetMode(AppMode.Edit);
            editor.Open(files, this);
            this.edit.FocusGrid();
            return;
        }
        model.SetMode(AppMode.Transcribe);
        if (files.FirstOrDefault(f => !EditorModel.IsCaptionFile(f)) is { } video) model.OpenVideo(video);
    }

    /// <summary>Opens files in the editor; null asks for them.</summary>
    public void EditFiles(string[]? files)
    {
        model.SetMode(AppMode.Edit);
        if (files == null) editor.OpenCaptions(this);
        else editor.Open(files, this);
        edit.FocusGrid();
    }

    /// <summary>The window's shortcuts, then the shown screen's; true when the key was used.</summary>
    private bool HandleKey(KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        if (e.Key == Key.OemComma && mods == ModifierKeys.Control)
        {
            SettingsWindow.Open(model, this);
            return true;
        }
        // Ctrl+S saves the transcript as text and Ctrl+Shift+S as .srt, as the Save menu says.
        if (model.Mode == AppMode.Transcribe && e.Key == Key.S
            && (mods == ModifierKeys.Control || mods == (ModifierKeys.Control | ModifierKeys.Shift)))
        {
            model.Save(mods == ModifierKeys.Control ? CaptionFile.Format.Txt : CaptionFile.Format.Srt, this);
            return true;
        }
        return model.Mode switch
        {
            // Typing an e-mail, a password or a code keeps its Space and Enter.
            AppMode.Transcribe => Keyboard.FocusedElement is not (TextBox or PasswordBox) && transcribe.HandleKey(e),
            AppMode.Edit => edit.HandleKey(e),
            _ => false,
        };
    }

    /// <summary>Asks before unsaved captions are lost, then ends the editor's playback, a run and the tracker.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (editor.Dirty && editor.Lines.Count > 0 && !Dialogs.Ask("Close without saving the captions?",
                "The captions in the editor have changes that aren't saved.", "Close"))
        {
            e.Cancel = true;
            return;
        }
        editor.Stop();
        model.Shutdown();
        base.OnClosing(e);
    }
}

/// <summary>The start: the application in WPF's dark theme, the two models and the window.</summary>
internal static class App
{
    [STAThread]
    public static void Main()
    {
        // The Fluent theme's dark mode, which also gives UI.Button its AccentButtonStyle.
#pragma warning disable WPF0001
        var app = new Application { ThemeMode = ThemeMode.Dark };
#pragma warning restore WPF0001
        var model = new AppModel();
        var editor = new EditorModel();
        app.Run(new MainWindow(model, editor));
    }
}
