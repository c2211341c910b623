/*
 * The transcribe screen's video parts. VideoStage shows AppModel.Picture and the signer's area over
 * it; a drag with the mouse draws a new area, turned into fractions of the frame through the
 * rectangle the picture fills. TimelineBar paints the trim range, the part transcribed and the
 * playhead, and a click or drag on it seeks. NextSteps is the side panel before there is a
 * transcript: the next thing to do for the account's state, rebuilt only when that state changes
 * so what is typed stays. None of them keeps state of its own beyond a drag or the state it was
 * built for; each reads the model back when TranscribeView refreshes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LorlaRa.Capture;

namespace LorlaRa.Views;

/// <summary>The picture, with the signer's area drawn over it and dragged out with the mouse.</summary>
internal sealed class VideoStage : Grid
{
    private readonly AppModel model;
    private readonly Image picture = new() { Stretch = Stretch.Uniform };
    private readonly Canvas overlay = new() { IsHitTestVisible = false };
    private readonly Rectangle area = new()
    {
        Stroke = UI.Blue, StrokeThickness = 2, Fill = UI.BlueTint, RadiusX = 4, RadiusY = 4,
    };
    private readonly TextBlock hint = UI.Text("", 13, color: UI.Primary, wrap: false);
    private readonly Border hintBox;
    private readonly TextBlock loadingName = UI.Text("", 16, FontWeights.SemiBold);
    private readonly TextBlock loadingNote = UI.Text("", 13, color: UI.Secondary);
    private readonly StackPanel loading;
    /// <summary>Where a drag began, in this element's pixels; null while not dragging.</summary>
    private Point? dragFrom;
    private Point dragTo;

    public VideoStage(AppModel model)
    {
        this.model = model;
        Background = Brushes.Black;
        ClipToBounds = true;
        Cursor = Cursors.Cross;

        overlay.Children.Add(area);
        hintBox = new Border
        {
            Child = hint, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(12),
            CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
        };
        loading = UI.Stack(6, loadingName, loadingNote);
        loading.HorizontalAlignment = HorizontalAlignment.Center;
        loading.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(picture);
        Children.Add(overlay);
        Children.Add(hintBox);
        Children.Add(loading);

        MouseLeftButtonDown += (_, e) =>
        {
            var fit = Fit();
            if (model.Video == null || fit.IsEmpty) return;
            dragFrom = dragTo = Inside(e.GetPosition(this), fit);
            CaptureMouse();
            PlaceArea();
            e.Handled = true;
        };
        MouseMove += (_, e) =>
        {
            if (dragFrom == null) return;
            dragTo = Inside(e.GetPosition(this), Fit());
            PlaceArea();
        };
        MouseLeftButtonUp += (_, _) =>
        {
            if (dragFrom is not { } from) return;
            dragFrom = null;
            ReleaseMouseCapture();
            var fit = Fit();
            var box = new Rect(from, dragTo);
            // A click, or a box too small to hold a signer, leaves the area as it was.
            if (fit.IsEmpty || box.Width < fit.Width * 0.05 || box.Height < fit.Height * 0.05) { PlaceArea(); return; }
            model.Area = new Rect((box.X - fit.X) / fit.Width, (box.Y - fit.Y) / fit.Height,
                box.Width / fit.Width, box.Height / fit.Height);
        };
        // Losing the mouse mid-drag (another window, Alt+Tab) drops the drag.
        LostMouseCapture += (_, _) => { dragFrom = null; PlaceArea(); };
        SizeChanged += (_, _) => PlaceArea();
    }

    /// <summary>Shows the model's picture, area, hint and loading note.</summary>
    public void Refresh()
    {
        if (!ReferenceEquals(picture.Source, model.Picture)) picture.Source = model.Picture;
        loading.Visibility = model.LoadingVideo != null ? Visibility.Visible : Visibility.Collapsed;
        loadingName.Text = $"Opening {model.LoadingVideo}…";
        // While a video loads, Status says whether it is being converted.
        loadingNote.Text = model.Status;
        bool whole = model.Area == AppModel.WholeFrame;
        hint.Text = whole ? "Drag a box around the signer, so only they are watched"
            : "Only the box is watched. Drag again to change it, or press Esc for the whole frame";
        hintBox.Visibility = model.Video != null && !model.IsPlaying ? Visibility.Visible : Visibility.Collapsed;
        PlaceArea();
    }

    /// <summary>Where the picture is drawn in this element: centred and as large as fits, keeping its shape.</summary>
    private Rect Fit()
    {
        double w = model.Picture?.PixelWidth ?? model.Video?.Width ?? 0;
        double h = model.Picture?.PixelHeight ?? model.Video?.Height ?? 0;
        if (w <= 0 || h <= 0 || ActualWidth <= 0 || ActualHeight <= 0) return Rect.Empty;
        double scale = Math.Min(ActualWidth / w, ActualHeight / h);
        return new Rect((ActualWidth - w * scale) / 2, (ActualHeight - h * scale) / 2, w * scale, h * scale);
    }

    private static Point Inside(Point p, Rect fit) =>
        fit.IsEmpty ? p : new(Math.Clamp(p.X, fit.Left, fit.Right), Math.Clamp(p.Y, fit.Top, fit.Bottom));

    /// <summary>Draws the box being dragged, or else the model's area unless it is the whole frame.</summary>
    private void PlaceArea()
    {
        var fit = Fit();
        var a = model.Area;
        Rect box = dragFrom is { } from ? new Rect(from, dragTo)
            : new Rect(fit.X + a.X * fit.Width, fit.Y + a.Y * fit.Height, a.Width * fit.Width, a.Height * fit.Height);
        bool show = !fit.IsEmpty && model.Picture != null && (dragFrom != null || a != AppModel.WholeFrame);
        area.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        Canvas.SetLeft(area, box.X);
        Canvas.SetTop(area, box.Y);
        area.Width = box.Width;
        area.Height = box.Height;
    }
}

/// <summary>
/// A seek bar: the trim range in blue, the part transcribed in green over it, and the playhead.
/// A click or drag seeks; TranscribeView disables it during a run.
/// </summary>
internal sealed class TimelineBar : Control
{
    private readonly AppModel model;
    private static readonly Brush Track = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
    private static readonly Brush Done = new SolidColorBrush(Color.FromArgb(200, 48, 209, 88));

    public TimelineBar(AppModel model)
    {
        this.model = model;
        Height = 26;
        Cursor = Cursors.Hand;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, mid = ActualHeight / 2;
        // Transparent paint over the whole bar lets a click anywhere on it land.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, ActualHeight));
        dc.DrawRoundedRectangle(Track, null, new Rect(0, mid - 3, w, 6), 3, 3);
        double length = model.Video?.Duration ?? 0;
        if (length <= 0) return;
        double X(double t) => Math.Clamp(t / length, 0, 1) * w;
        double start = X(model.TrimStart), end = X(model.TrimEnd ?? length);
        dc.DrawRoundedRectangle(UI.BlueTint, null, new Rect(start, mid - 3, Math.Max(0, end - start), 6), 3, 3);
        // Runs start at TrimStart; before the first run of this video nothing is transcribed.
        if (model.Run != RunState.Idle || model.HasTranscript)
        {
            double done = X(model.TranscribedEnd);
            if (done > start) dc.DrawRoundedRectangle(Done, null, new Rect(start, mid - 3, done - start, 6), 3, 3);
        }
        if (model.TrimStart > 0 || model.TrimEnd != null)
        {
            dc.DrawRectangle(UI.Blue, null, new Rect(start - 1, mid - 8, 2, 16));
            dc.DrawRectangle(UI.Blue, null, new Rect(end - 1, mid - 8, 2, 16));
        }
        dc.DrawEllipse(UI.Primary, null, new Point(X(model.Playhead), mid), 7, 7);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        CaptureMouse();
        SeekTo(e);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured) SeekTo(e);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) => ReleaseMouseCapture();

    private void SeekTo(MouseEventArgs e)
    {
        double length = model.Video?.Duration ?? 0;
        if (length <= 0 || ActualWidth <= 0) return;
        model.Seek(Math.Clamp(e.GetPosition(this).X / ActualWidth, 0, 1) * length);
    }
}

/// <summary>
/// The side panel before there is a transcript: the next thing to do. Signed out: sign in.
/// Unverified: the code from the e-mail. NeedsTerms: accept the terms. Pending or Blocked: why,
/// and sign out. Signed in: choose the signer's area, then Start.
/// </summary>
internal sealed class NextSteps : Border
{
    private readonly AppModel model;
    /// <summary>
    /// The account state the panel was built for; no kind has -1, so the first Refresh builds it.
    /// </summary>
    private Account.State shown = new((Account.Kind)(-1), "");
    /// <summary>The signed-in panel's first step, ticked once an area is chosen.</summary>
    private TextBlock? areaStep;
    /// <summary>The signed-in panel's line saying why Start waits, empty once it doesn't.</summary>
    private TextBlock? waiting;

    public NextSteps(AppModel model)
    {
        this.model = model;
        Padding = new Thickness(20);
        CornerRadius = new CornerRadius(18);
        Background = UI.PanelBackground;
    }

    public void Refresh()
    {
        if (model.Account.Current != shown)
        {
            shown = model.Account.Current;
            areaStep = waiting = null;
            Child = Build();
        }
        if (areaStep != null)
            areaStep.Text = model.Area != AppModel.WholeFrame ? "✓  1. The signer's area is chosen."
                : "1. Drag a box around the signer in the video, so only they are watched.";
        if (waiting != null)
        {
            var engine = model.Engine;
            waiting.Text = model.ModelReady ? "" : $"{engine.Title()}: {engine.Subtitle()}";
            waiting.Visibility = model.ModelReady ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private UIElement Build()
    {
        // The server's refusal of the last try, under the form.
        var error = UI.Text("", 13, color: UI.Orange);
        switch (shown.Kind)
        {
            case Account.Kind.SignedIn:
                areaStep = UI.Text("", 14);
                waiting = UI.Text("", 13, color: UI.Orange);
                return UI.Stack(14,
                    UI.Title("Next steps", 20),
                    areaStep,
                    UI.Text("2. Press Start. The video plays in real time while the signing becomes text.", 14),
                    waiting,
                    UI.Link("How to get a good transcript", AppInfo.GuideUrl));
            case Account.Kind.Unverified:
            {
                var code = UI.TextBox();
                Button? verify = null;
                verify = Accent("Verify", () => UI.Busy(verify!, async () => error.Text = await model.Verify(code.Text.Trim()) ?? ""));
                return UI.Stack(14,
                    UI.Title("Check your e-mail", 20),
                    UI.Rich($"We sent a code to **{shown.Text}** from {AppInfo.MailFrom}. If it isn't there, look in spam.", 14, UI.Secondary),
                    UI.Field("Code", code),
                    UI.Row(10, verify, SignOut()),
                    error);
            }
            case Account.Kind.NeedsTerms:
            {
                Button? accept = null;
                accept = Accent("Accept", () => UI.Busy(accept!, async () => error.Text = await model.AcceptTerms() ?? ""));
                return UI.Stack(14,
                    UI.Title("Accept the Terms of Use", 20),
                    UI.Text($"Signed in as {shown.Text}. Accept the Terms of Use to start transcribing.", 14, color: UI.Secondary),
                    UI.Link("Read the Terms of Use", AppInfo.TermsUrl, 14),
                    UI.Row(10, accept, SignOut()),
                    error);
            }
            case Account.Kind.Pending:
                return UI.Stack(14,
                    UI.Title("Waiting for approval", 20),
                    UI.Text("Your account is waiting for approval. You'll get an e-mail when it's ready.", 14, color: UI.Secondary),
                    UI.Row(0, SignOut()));
            case Account.Kind.Blocked:
                return UI.Stack(14,
                    UI.Title("Your account can't transcribe", 20),
                    UI.Text(shown.Text, 14, color: UI.Secondary),
                    UI.Row(0, SignOut()));
            default:
            {
                var email = UI.TextBox();
                var password = UI.PasswordBox();
                Button? signIn = null;
                signIn = Accent("Sign in", () => UI.Busy(signIn!, async () =>
                    error.Text = await model.SignIn(email.Text.Trim(), password.Password) ?? ""));
                return UI.Stack(14,
                    UI.Title("Sign in to transcribe", 20),
                    UI.Text("Sign in with your BRIRENIX account.", 14, color: UI.Secondary),
                    UI.Field("E-mail", email),
                    UI.Field("Password", password),
                    UI.Row(0, signIn),
                    error);
            }
        }
    }

    /// <summary>The panel's main button; Enter in its fields presses it.</summary>
    private static Button Accent(string text, Action click)
    {
        var button = UI.Button(text, click, accent: true);
        button.IsDefault = true;
        return button;
    }

    private Button SignOut() => UI.Button("Sign out", model.SignOut);
}
