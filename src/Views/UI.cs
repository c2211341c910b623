/*
 * Holds the shared palette and fonts, plus small factory methods that every screen uses to build
 * its controls in code with one look. Each factory returns a new, unparented element that is
 * already styled, so callers can place and adjust it freely. Stack, Row and Field combine these
 * elements and set the spacing by rewriting item margins. The remaining helpers open links,
 * disable a button while an async task runs, and format minute counts for display.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorlaRa.Views;

internal static class UI
{
    public static readonly Brush Primary = Brushes.White;
    public static readonly Brush Secondary = new SolidColorBrush(Color.FromRgb(168, 168, 176));
    public static readonly Brush Orange = new SolidColorBrush(Color.FromRgb(255, 159, 10));
    public static readonly Brush Red = new SolidColorBrush(Color.FromRgb(255, 107, 107));
    public static readonly Brush Green = new SolidColorBrush(Color.FromRgb(48, 209, 88));
    public static readonly Brush Blue = new SolidColorBrush(Color.FromRgb(47, 127, 240));
    public static readonly Brush BlueTint = new SolidColorBrush(Color.FromArgb(64, 47, 127, 240));
    public static readonly Brush Tertiary = new SolidColorBrush(Color.FromRgb(120, 120, 128));
    public static readonly Brush Yellow = new SolidColorBrush(Color.FromRgb(255, 214, 10));
    public static readonly Brush CardBackground = new SolidColorBrush(Color.FromRgb(36, 36, 40));
    /// <summary>
    /// Mostly transparent white, so panels lighten whatever background lies beneath them.
    /// </summary>
    public static readonly Brush PanelBackground = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
    /// <summary>
    /// A comma-separated fallback list: WPF uses the first family that is installed.
    /// </summary>
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    public static System.Windows.Media.Imaging.BitmapImage AppIcon { get; } =
        new(new Uri("pack://application:,,,/Assets/AppIcon.png"));

    /// <summary>Plain text.</summary>
    public static TextBlock Text(string text, double size = 14, FontWeight? weight = null, Brush? color = null,
                                 bool wrap = true, double bottom = 0)
    {
        // With wrapping off, overflowing text is cut with an ellipsis instead of running past its
        // box; bottom becomes the only margin.
        return new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            Foreground = color ?? Primary,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Margin = new Thickness(0, 0, 0, bottom),
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
    }

    public static TextBlock Title(string text, double size = 22) =>
        Text(text, size, FontWeights.Bold);

    /// <summary>Text that marks **fragments** in emphasis.</summary>
    public static TextBlock Rich(string text, double size = 14, Brush? color = null)
    {
        var block = Text("", size, color: color);
        // Text between pairs of markers lands at odd indices and is drawn semibold: "a **b** c"
        // splits into "a ", "b" and " c", so only b is bold. A lone marker makes everything after
        // it semibold.
        var parts = text.Split("**");
        for (int i = 0; i < parts.Length; i++)
        {
            block.Inlines.Add(new System.Windows.Documents.Run(parts[i])
            {
                FontWeight = i % 2 == 1 ? FontWeights.SemiBold : FontWeights.Normal,
            });
        }
        return block;
    }

    /// <summary>Text with a hyperlink in it, clicked by opening a browser.</summary>
    public static TextBlock Link(string text, Uri url, double size = 13)
    {
        var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(text)) { NavigateUri = url };
        // Navigation is handed to Open, so the link goes to the system's default handler and any
        // launch failure is swallowed there.
        link.RequestNavigate += (_, e) => Open(e.Uri.ToString());
        var block = Text("", size);
        block.Inlines.Add(link);
        return block;
    }

    /// <summary>A glyph from the Windows icon font, for pictograms.</summary>
    public static TextBlock Glyph(string glyph, double size = 16, Brush? color = null)
    {
        return new TextBlock
        {
            Text = glyph,
            FontFamily = IconFont,
            FontSize = size,
            Foreground = color ?? Primary,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    public static Button Button(string text, Action click, bool accent = false, string? glyph = null,
                                double minWidth = 0, string? tip = null)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        // When a glyph is given, it goes before the label with 8 pixels between them.
        if (glyph != null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = glyph,
                FontFamily = IconFont,
                FontSize = 14,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        stack.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        var button = new Button
        {
            Content = stack,
            Padding = new Thickness(14, 7, 14, 7),
            MinWidth = minWidth,
            ToolTip = tip,
        };
        // The accent style is applied only when the application resources define one; otherwise
        // the button keeps the default look.
        if (accent && Application.Current.TryFindResource("AccentButtonStyle") is Style style)
        {
            button.Style = style;
        }
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// The template is only a ContentPresenter, so hover and press visuals go away along with the
    /// border; only the hand cursor shows that it can be clicked.
    /// </summary>
    public static Button Plain(string text, Action click, double size = 13)
    {
        // A button with no chrome.
        var button = new Button
        {
            Content = new TextBlock { Text = text, Foreground = Secondary, FontSize = size },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) },
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A vertical stack with uniform spacing between its items.</summary>
    public static StackPanel Stack(double spacing, params UIElement?[] items)
    {
        var stack = new StackPanel();
        // Null items are skipped, so callers can pass optional parts inline.
        foreach (var item in items.Where(i => i != null))
        {
            Add(stack, item!, spacing);
        }
        return stack;
    }

    public static void Add(StackPanel s, UIElement item, double spacing)
    {
        // Spacing is added to the item's existing top margin, and only for items after the first;
        // adding the same element a second time would add the spacing again.
        if (s.Children.Count > 0 && item is FrameworkElement element)
        {
            element.Margin = new Thickness(element.Margin.Left, element.Margin.Top + spacing, element.Margin.Right, element.Margin.Bottom);
        }
        s.Children.Add(item);
    }

    /// <summary>A row with items packed to the left, then items packed to the right.</summary>
    public static DockPanel Row(double spacing, params UIElement?[] items)
    {
        // LastChildFill is off so the last right-docked item keeps its own width instead of
        // stretching across the gap.
        var row = new DockPanel { LastChildFill = false };
        var right = new List<UIElement>();
        bool rightSide = false;
        foreach (var item in items)
        {
            if (item == null)
            {
                // The first null moves every later item into the right group; any further nulls
                // change nothing.
                rightSide = true;
                continue;
            }
            if (rightSide)
            {
                right.Add(item);
                continue;
            }
            if (row.Children.Count > 0 && item is FrameworkElement element)
            {
                // Replaces the whole margin and discards any the caller set; the first left item
                // keeps its own.
                element.Margin = new Thickness(spacing, 0, 0, 0);
            }
            if (item is FrameworkElement aligned)
            {
                aligned.VerticalAlignment = VerticalAlignment.Center;
            }
            DockPanel.SetDock(item, Dock.Left);
            row.Children.Add(item);
        }
        // Right-docked children stack inward from the right edge in the order they are added, so
        // adding the group back to front keeps the argument order on screen. For example, copy
        // then words puts words at the edge and copy to its left, and only words, at i = 1, gets
        // the left spacing between them.
        for (int i = right.Count - 1; i >= 0; i--)
        {
            if (right[i] is FrameworkElement element)
            {
                element.Margin = new Thickness(i > 0 ? spacing : 0, 0, 0, 0);
                element.VerticalAlignment = VerticalAlignment.Center;
            }
            DockPanel.SetDock(right[i], Dock.Right);
            row.Children.Add(right[i]);
        }
        return row;
    }

    /// <summary>
    /// Uses the same translucent background as the transcript panel unless another brush is given.
    /// </summary>
    public static Border Panel(UIElement content, double padding = 18, Brush? background = null)
    {
        return new Border
        {
            Child = content,
            Padding = new Thickness(padding),
            CornerRadius = new CornerRadius(12),
            Background = background ?? PanelBackground,
        };
    }

    /// <summary>
    /// Fixed width and centred both ways in its parent, with a faint border and a soft drop shadow
    /// that lift it above the window.
    /// </summary>
    public static Border Card(UIElement content, double width, double padding = 30)
    {
        return new Border
        {
            Child = content,
            Width = width,
            Padding = new Thickness(padding),
            CornerRadius = new CornerRadius(20),
            Background = CardBackground,
            BorderBrush = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 40,
                Opacity = 0.5,
                ShadowDepth = 8,
            },
        };
    }

    /// <summary>
    /// Every image shares the one static AppIcon bitmap.
    /// </summary>
    public static Image Icon(double size) => new() { Source = AppIcon, Width = size, Height = size };

    public static TextBox TextBox(string text = "")
    {
        return new TextBox { Text = text, Padding = new Thickness(8, 6, 8, 6), FontSize = 15 };
    }

    public static PasswordBox PasswordBox()
    {
        return new PasswordBox { Padding = new Thickness(8, 6, 8, 6), FontSize = 15 };
    }

    /// <summary>A labelled input.</summary>
    public static StackPanel Field(string label, UIElement field)
    {
        // The label sits 4 pixels above the input, in small semibold text.
        return Stack(4, Text(label, 12, FontWeights.SemiBold), field);
    }

    public static void Open(string url)
    {
        // Shell execution lets the operating system choose the handler for the URL; any failure to
        // start is swallowed, so callers never see an error.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>Run a task with its button disabled until it ends, whatever happens.</summary>
    public static async void Busy(Button button, Func<Task> work)
    {
        // The button is disabled before the task starts, so a second click cannot start the work
        // again; the finally block re-enables it even if the work throws.
        button.IsEnabled = false;
        try { await work(); }
        finally { button.IsEnabled = true; }
    }

    public static string Duration(double minutes)
    {
        // Rounded down to whole minutes: 59.9 gives "59 min", 120 gives "2 h" and 125 gives "2 h 5
        // min".
        int m = (int)Math.Floor(minutes);
        if (m < 60)
        {
            return $"{m} min";
        }
        return m % 60 == 0 ? $"{m / 60} h" : $"{m / 60} h {m % 60} min";
    }

    public static string TimeLeft(double? limit, double used)
    {
        // Null means there is no cap. The remainder is clamped at zero, so a limit of 90 with 100
        // used reads "0 min left of 1 h 30 min".
        return limit == null ? "Unlimited" : $"{Duration(Math.Max(0, (double)limit - used))} left of {Duration((double)limit)}";
    }
}
