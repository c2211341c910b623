/*
 * A WPF Grid that builds the caption editor's screen and mirrors an EditorModel. Every button, key
 * and drag calls into the model, and Refresh then reads the model back into the controls. Refresh
 * remembers what it saw last time: the selection, the new-caption time, and the Lines list
 * compared by reference. From that it decides whether to reload the words box, rebuild the caption
 * list, or only touch what changed. Words typed into the box are a draft tied to a caption index
 * and its segment id, and CommitDraftFor writes it back only while that caption is still the same
 * one. PlaceVideo lays out the video and a rendered caption image on a Canvas and keeps the fit,
 * so a caption drag can turn mouse pixels into a position on the video.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LorlaRa.Editor;
using static LorlaRa.Editor.Captions;

namespace LorlaRa.Views;

/// Where the video and caption editor lives.
sealed class EditorView : Grid
{
  /// <summary>
  /// The model everything on screen is read from; handlers change it, and Refresh shows the result.
  /// </summary>
  readonly EditorModel editor;
  static Settings S => Settings.Current;
  /// <summary>
  /// Read from the settings on every use, so switching modes takes effect at the next Refresh.
  /// </summary>
  bool Advanced => S.EditorAdvanced;
  readonly Window window;

  // Where you drop a video or captions to open them, and what shows while it loads....
  readonly Border emptyCard;
  readonly TextBlock emptyMessage;
  readonly StackPanel loadingPanel;
  readonly TextBlock loadingText;
  readonly Grid doc;
  readonly TextBlock title;
  readonly Border notSaved;
  readonly Button undoButton, redoButton, saveButton, saveMore, lookButton, shiftButton, jumpButton;
  readonly ToggleButton simpleButton, advancedButton;

  // ...and exporting, which takes as long as the video has - so it runs in the background instead...
  readonly DockPanel exportPanel;
  readonly ProgressBar exportBar;
  readonly TextBlock exportText;

  // ...the video and the captions over it....
  readonly Image picture;
  readonly Image captionImage;
  readonly Border captionHit;   // the caption's whole clickable band (dragging, double click, right click)
  readonly Border dragOutline;  // a thin outline there, visible while dragging only
  readonly Canvas videoBox;
  /// <summary>
  /// True only while Refresh itself writes the position slider's maximum and value.
  /// </summary>
  bool settingSlider;

  // ...the playhead...
  readonly Slider position;
  readonly Button playButton, captionPlayButton, replayButton, stopButton, backButton, fwdButton;
  readonly TextBlock timeInfo, offsetInfo;
  string captionKey = "";   // what image of the caption is up - so the frames rolling by don't remake it every time
  /// <summary>
  /// The caption band's centre when a drag began, as a fraction of the fitted image's height (video
  /// plus band). It is null whenever no drag is going on, and PlaceVideo uses that to decide
  /// whether to show the drag outline.
  /// </summary>
  double? dragFrom;
  /// <summary>
  /// The mouse's Y in videoBox pixels when the drag began; moves are measured from it.
  /// </summary>
  double dragFromY;

  // ...and under the video the caption's time and its words, where they can be changed.
  readonly TextBox startBox, endBox, lengthBox;
  readonly TextBlock chars;
  readonly TextBlock newCaptionLabel;
  readonly DockPanel timesRow;
  readonly TextBox textBox;
  readonly TextBlock addingHint;
  readonly TextBlock hint;
  readonly Button typoButton, colorButton;
  readonly Border colorDot;
  int? draftIndex;         // which caption the words were typed for
  int? draftSegId;         // and which part of it - everything is forgotten when the captions change
  /// <summary>
  /// The caption's text as it was loaded, with bare "\n" breaks. Draft is compared with it to tell
  /// whether anything has really been typed.
  /// </summary>
  string draftLoaded = "";
  /// <summary>
  /// True only while LoadDraft replaces the box's text.
  /// </summary>
  bool loadingDraft;

  // Below that the list of captions, with find and replace....
  readonly ListBox list;
  readonly Border findBar;
  readonly TextBox findBox;
  readonly TextBox replaceBox;
  readonly TextBlock findCount;
  readonly DockPanel gridHeader;
  /// <summary>
  /// The Lines list the rows were built from, compared by reference; setting it to null forces the
  /// next RefreshList to rebuild everything.
  /// </summary>
  List<Line>? listed;
  bool listedAdvanced;
  string? listedLook;
  /// <summary>
  /// One entry per caption, in the same order as the Lines list the rows were built from, so a
  /// caption index is also a row index.
  /// </summary>
  readonly List<(Border Row, TextBlock Text)> rows = [];
  int? boldRow, litRow;   // rather than changing every line's weight - which remeasures every line, which is no use over 960 of them
  /// <summary>
  /// True while the code itself changes the list's selection, as opposed to a click.
  /// </summary>
  bool settingSelection;

  // ...the timeline: the signing blocks and the captions...
  readonly EditorTimeline timeline;
  readonly TextBlock spanText;
  readonly Slider viewBar;
  /// <summary>
  /// True only while Refresh writes the view bar's range and value.
  /// </summary>
  bool settingView;

  // ...and the split panel that takes its place while a caption is split.
  readonly Grid timelinePart;
  readonly ContentControl splitPart;

  // ...the actions for the selected caption, and the message line...
  readonly WrapPanel actions;
  /// <summary>
  /// A key of everything the actions panel depends on; the panel is rebuilt only when this changes.
  /// </summary>
  string actionsKey = "";
  readonly DockPanel advancedRow;
  readonly TextBlock message;

  // ...and what the last refresh saw - so it can tell whether the document's replaced.
  int? seenSelection = -1;
  double? seenNewAt = -1;
  List<Line>? seenLines;
  (double Top, double Height, double Screen) videoFit;
  /// <summary>
  /// The shift popup is built anew on every opening, so its scope, amount and direction live here
  /// to be kept between openings.
  /// </summary>
  EditorModel.ShiftScope shiftScope;
  string shiftAmount = "0.1";
  bool shiftLater;

  /// The caption editor's timeline, for tests.
  internal EditorTimeline TestTimeline => timeline;

  /// The caption on the video - for dragging it in tests.
  internal FrameworkElement TestCaptionHit => captionHit;

  /// What's typed into the caption's words, for tests.
  internal void TestType(string text)
  {
    // Focus comes first, so the box counts as keyboard-focused when Refresh and ShowTyping look at
    // it.
    textBox.Focus();
    textBox.Text = text;
    textBox.CaretIndex = text.Length;
  }

  /// <summary>
  /// Builds the three layers that share one cell - the card to open something, the loading panel,
  /// and the document itself - and follows the model from then on: Changed runs Refresh, a new frame
  /// goes straight to the picture, and a finished thumbnail repaints the timeline.
  /// </summary>
  public EditorView(EditorModel editor, Window window)
  {
    this.editor = editor;
    this.window = window;

    // Nothing open yet: the card's button goes through the model's open dialog, and files dropped
    // on it are opened as they are.
    emptyCard = StartCard.Build(
      "\uED1E", "Edit captions",
      "Open a video with its .srt or .ass captions, or a video on its own, and fix the words and timing while it plays.",
      "Open video and captions…", "or drop them here",
      () => editor.OpenCaptions(window), files => editor.Open(files, window));
    emptyCard.MaxWidth = 560;
    emptyMessage = UI.Text("", 13, color: UI.Orange);
    emptyMessage.TextAlignment = TextAlignment.Center;
    emptyMessage.MaxWidth = 520;
    emptyMessage.HorizontalAlignment = HorizontalAlignment.Center;
    // Refresh shows and hides the card through its parent, so the message goes with it.
    var emptyStack = UI.Stack(12, emptyCard, emptyMessage);
    emptyStack.HorizontalAlignment = HorizontalAlignment.Center;
    emptyStack.VerticalAlignment = VerticalAlignment.Center;

    loadingText = UI.Text("", 15, FontWeights.SemiBold, UI.Secondary);
    loadingText.TextAlignment = TextAlignment.Center;
    loadingPanel = UI.Stack(14, loadingText, new ProgressBar { IsIndeterminate = true, Width = 280, Height = 4 });
    loadingPanel.HorizontalAlignment = HorizontalAlignment.Center;
    loadingPanel.VerticalAlignment = VerticalAlignment.Center;

    // The toolbar: the file, whether it's saved, undo and redo, the two modes, the advanced
    // tools, the look and saving.
    title = UI.Title("", 17);
    title.TextWrapping = TextWrapping.NoWrap;
    title.TextTrimming = TextTrimming.CharacterEllipsis;
    title.MaxWidth = 420;
    notSaved = new Border
    {
      Child = UI.Text("Not saved", 11, FontWeights.SemiBold, UI.Orange),
      Padding = new Thickness(7, 2, 7, 2),
      CornerRadius = new CornerRadius(8),
      Background = new SolidColorBrush(Color.FromArgb(40, 255, 159, 10)),
      ToolTip = "There are changes since the last save (Ctrl+S)"
    };
    undoButton = IconButton("\uE7A7", "Undo (Ctrl+Z)", editor.Undo);
    redoButton = IconButton("\uE7A6", "Redo (Ctrl+Y)", editor.Redo);
    // Click rather than Checked, so Refresh setting IsChecked doesn't switch the mode back.
    simpleButton = new ToggleButton { Content = "Simple", Padding = new Thickness(12, 5, 12, 5), ToolTip = "The words and when each caption starts" };
    advancedButton = new ToggleButton { Content = "Advanced", Padding = new Thickness(12, 5, 12, 5), ToolTip = "Exact times, frames, shifting and jumping" };
    simpleButton.Click += (_, _) => SetAdvanced(false);
    advancedButton.Click += (_, _) => SetAdvanced(true);
    shiftButton = SmallButton("Shift", "\uE8AB", "Move captions earlier or later (Ctrl+I)", () => ShiftPopup().IsOpen = true);
    jumpButton = SmallButton("Jump", "\uE8AD", "Go to a time (Ctrl+J)", () => JumpPopup().IsOpen = true);
    lookButton = SmallButton("Look", "\uE790", "How the captions look on the video (Ctrl+L)", OpenLook);
    // Saving puts the words still in the box away first, as the Save menu does.
    saveButton = UI.Button("Save", () => { CommitDraft(); editor.Save(window); }, true, "\uE74E", 0, "Save the captions (Ctrl+S)");
    saveMore = new Button { Content = UI.Glyph("\uE70D", 11), Padding = new Thickness(8, 9, 8, 9), ToolTip = "Save as .srt, .ass or text, or save the video with the captions" };
    saveMore.Click += (_, _) => SaveMenu(saveMore).IsOpen = true;
    var toolbar = UI.Row(8, title, notSaved, undoButton, redoButton, null,
      UI.Row(0, simpleButton, advancedButton), shiftButton, jumpButton, lookButton, UI.Row(2, saveButton, saveMore));

    // Saving the video, while it runs.
    exportText = UI.Text("", 13, FontWeights.SemiBold, UI.Secondary, false);
    exportText.VerticalAlignment = VerticalAlignment.Center;
    exportBar = new ProgressBar { Maximum = 1, Height = 6, Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
    var cancelExport = SmallButton("Cancel", "\uE711", "Stop saving the video", editor.CancelExport);
    exportPanel = new DockPanel { Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
    DockPanel.SetDock(exportText, Dock.Left);
    DockPanel.SetDock(cancelExport, Dock.Right);
    exportPanel.Children.Add(exportText);
    exportPanel.Children.Add(cancelExport);
    exportPanel.Children.Add(exportBar);

    // The video, and the caption over it as the saved video would show it. PlaceVideo sizes and
    // places all four whenever the box or the caption changes.
    picture = new Image { Stretch = Stretch.Fill };
    captionImage = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };
    dragOutline = new Border
    {
      BorderBrush = new SolidColorBrush(Color.FromArgb(160, 255, 255, 255)),
      BorderThickness = new Thickness(1),
      CornerRadius = new CornerRadius(6),
      IsHitTestVisible = false,
      Visibility = Visibility.Collapsed
    };
    // A transparent background, so the whole band takes the mouse even where nothing is drawn.
    captionHit = new Border
    {
      Background = Brushes.Transparent,
      Cursor = Cursors.SizeNS,
      ToolTip = "Drag to move the captions. Double-click to change the words, right-click for the color."
    };
    // A double click goes to the words of the caption on screen; a single press starts a drag.
    captionHit.MouseLeftButtonDown += (sender, e) =>
    {
      if (e.ClickCount < 2) { CaptionDragStart(sender, e); return; }
      if (editor.LineAtPlayhead is { } at && at != editor.Selection) editor.Select(at, seek: false);
      FocusText();
      e.Handled = true;
    };
    captionHit.MouseMove += CaptionDragMove;
    captionHit.MouseLeftButtonUp += CaptionDragEnd;
    captionHit.MouseRightButtonUp += (_, e) =>
    {
      if (editor.LineAtPlayhead is { } at && at != editor.Selection) editor.Select(at, seek: false);
      if (editor.Selected != null) ColorMenu(captionHit).IsOpen = true;
      e.Handled = true;
    };
    videoBox = new Canvas { Background = Brushes.Black, ClipToBounds = true, MinHeight = 180 };
    videoBox.Children.Add(picture);
    videoBox.Children.Add(captionImage);
    videoBox.Children.Add(dragOutline);
    videoBox.Children.Add(captionHit);
    videoBox.SizeChanged += (_, _) => PlaceVideo();

    // The playhead: only a move by the user seeks, not Refresh writing the slider.
    position = new Slider { Minimum = 0, Maximum = 1, IsMoveToPointEnabled = true, Margin = new Thickness(0, 8, 0, 0) };
    position.ValueChanged += (_, e) => { if (!settingSlider) editor.Seek(e.NewValue); };
    playButton = IconButton("\uE768", "Play or pause (Space)", editor.TogglePlay);
    captionPlayButton = IconButton("\uE768", "Play the selected caption (S)", editor.ToggleCaption);
    ((TextBlock)captionPlayButton.Content).Foreground = UI.Blue;
    replayButton = IconButton("\uE72C", "Play the caption again from its start (R)", editor.PlaySelected);
    stopButton = IconButton("\uE71A", "Stop (H)", editor.Stop);
    backButton = IconButton("\uE76B", "One frame back (Left, Alt+Left for ten)", () => editor.StepFrames(-1));
    fwdButton = IconButton("\uE76C", "One frame on (Right, Alt+Right for ten)", () => editor.StepFrames(1));
    timeInfo = Mono("", 13);
    offsetInfo = Mono("", 12, UI.Secondary);
    var playRow = UI.Row(6, playButton, captionPlayButton, replayButton, stopButton, backButton, fwdButton, timeInfo, null, offsetInfo);
    playRow.Margin = new Thickness(0, 4, 0, 0);
    timeInfo.Margin = new Thickness(14, 0, 0, 0);

    // The caption's times: Enter sets each through the model, Escape or leaving puts it back.
    startBox = TimeBox();
    endBox = TimeBox();
    lengthBox = TimeBox();
    Hook(startBox, editor.SetStart);
    Hook(endBox, editor.SetEnd);
    Hook(lengthBox, editor.SetDuration);
    newCaptionLabel = UI.Text("", 13, FontWeights.SemiBold, UI.Blue, false);
    // The label comes first: Refresh shows every child after it in advanced mode only.
    timesRow = UI.Row(14, newCaptionLabel, Labeled("Start", startBox), Labeled("End", endBox), Labeled("Length", lengthBox));
    timesRow.Margin = new Thickness(0, 10, 0, 0);

    // The words. Enter, Shift+Enter, Ctrl+Delete and Escape are seen before the box's own handling
    // (it would take Ctrl+Delete for deleting a word).
    textBox = new TextBox
    {
      FontSize = 16,
      TextWrapping = TextWrapping.Wrap,
      MinHeight = 62,
      MaxHeight = 120,
      Padding = new Thickness(8, 6, 8, 6),
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      // A menu of its own, or the box shows its default one and SpellingMenu never runs.
      ContextMenu = new ContextMenu()
    };
    Spelling.Enable(textBox);
    textBox.PreviewKeyDown += TextKeys;
    textBox.ContextMenuOpening += SpellingMenu;
    // Only typing is shown as typing - not LoadDraft putting a caption's own words in.
    textBox.TextChanged += (_, _) => { if (!loadingDraft) ShowTyping(); };
    addingHint = UI.Text("Type the new caption, then press Enter", 15, color: UI.Tertiary);
    addingHint.IsHitTestVisible = false;
    addingHint.Margin = new Thickness(11, 7, 0, 0);
    addingHint.Visibility = Visibility.Collapsed;
    var words = new Grid { Margin = new Thickness(0, 8, 0, 0) };
    words.Children.Add(textBox);
    words.Children.Add(addingHint);
    chars = UI.Text("", 12, color: UI.Tertiary, wrap: false);
    typoButton = new Button { Padding = new Thickness(10, 5, 10, 5), ToolTip = "Go to the next caption with a misspelled word" };
    typoButton.Click += (_, _) => editor.NextTypo();
    colorDot = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), BorderBrush = UI.Tertiary, BorderThickness = new Thickness(1) };
    colorButton = new Button { Content = UI.Row(6, colorDot, UI.Text("Color", 13)), Padding = new Thickness(10, 5, 10, 5), ToolTip = "The caption's color" };
    colorButton.Click += (_, _) => ColorMenu(colorButton).IsOpen = true;
    var wordsFoot = UI.Row(10, chars, null, typoButton, colorButton);
    wordsFoot.Margin = new Thickness(0, 6, 0, 0);
    hint = UI.Text("Enter: on to the next caption · Shift+Enter: a new line · Esc: put the words back · Ctrl+Delete: delete the caption",
      12, color: UI.Tertiary);
    hint.Margin = new Thickness(0, 4, 0, 0);

    // The list of captions, with find and replace over it.
    findBox = new TextBox { Padding = new Thickness(6, 4, 6, 4), FontSize = 13 };
    replaceBox = new TextBox { Padding = new Thickness(6, 4, 6, 4), FontSize = 13 };
    findCount = UI.Text("", 12, color: UI.Secondary, wrap: false);
    findCount.VerticalAlignment = VerticalAlignment.Center;
    findBox.TextChanged += (_, _) => RefreshFind();
    // A box filling what the buttons at its right leave.
    DockPanel FindRow(UIElement box, params FrameworkElement[] right)
    {
      var row = new DockPanel();
      foreach (var item in right)
      {
        item.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(item, Dock.Right);
        row.Children.Add(item);
      }
      row.Children.Add(box);
      return row;
    }
    findBar = new Border
    {
      Child = UI.Stack(6,
        FindRow(Placeholder(findBox, "Find"), IconButton("\uE711", "Close (Esc)", ToggleFind),
                SmallButton("Find next", "", "Select the next caption with these words (F3)", () => editor.FindNext(findBox.Text))),
        FindRow(Placeholder(replaceBox, "Replace with"), findCount,
                SmallButton("Replace all", "", "Replace them in every caption; Ctrl+Z undoes it", ReplaceAll))),
      Padding = new Thickness(8),
      Margin = new Thickness(0, 8, 0, 0),
      CornerRadius = new CornerRadius(8),
      Background = UI.PanelBackground,
      Visibility = Visibility.Collapsed
    };
    gridHeader = new DockPanel { Margin = new Thickness(10, 8, 8, 4) };
    list = new ListBox
    {
      Background = Brushes.Transparent,
      BorderThickness = new Thickness(0),
      HorizontalContentAlignment = HorizontalAlignment.Stretch
    };
    ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
    // A click puts away what was typed for the caption it was typed for, then selects; the row is
    // read first, since putting the words away rebuilds the list. Refresh's own changes to the
    // selection are left alone.
    list.SelectionChanged += (_, _) =>
    {
      if (settingSelection || list.SelectedIndex < 0) return;
      int picked = list.SelectedIndex;
      CommitDraft();
      editor.Select(picked);
    };
    // In the find bar, Enter finds or replaces, and Escape closes it and goes back to the list.
    findBox.KeyDown += (_, e) =>
    {
      if (e.Key == Key.Enter) { editor.FindNext(findBox.Text); e.Handled = true; }
      else if (e.Key == Key.Escape) { ToggleFind(); list.Focus(); e.Handled = true; }
    };
    replaceBox.KeyDown += (_, e) =>
    {
      if (e.Key == Key.Enter) { ReplaceAll(); e.Handled = true; }
      else if (e.Key == Key.Escape) { ToggleFind(); list.Focus(); e.Handled = true; }
    };
    var listTop = UI.Row(8, UI.Text("Captions", 13, FontWeights.SemiBold, UI.Secondary), null,
      IconButton("\uE721", "Find and replace (Ctrl+F)", ToggleFind));
    var listColumn = Rows((listTop, false), (findBar, false), (gridHeader, false), (list, true));
    var listPanel = UI.Panel(listColumn, 10);
    listPanel.Margin = new Thickness(16, 0, 0, 0);

    // The timeline, and the bar that scrolls it; Refresh's own writes to the bar don't scroll.
    timeline = new EditorTimeline(editor);
    spanText = UI.Text("", 12, color: UI.Secondary, wrap: false);
    spanText.VerticalAlignment = VerticalAlignment.Center;
    spanText.Margin = new Thickness(8, 0, 0, 0);
    viewBar = new Slider { Minimum = 0, Maximum = 1, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    viewBar.ValueChanged += (_, e) =>
    {
      if (settingView) return;
      editor.ViewStart = e.NewValue;
      editor.ScrollTimeline(0);
    };
    var viewRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
    foreach (var item in new FrameworkElement[]
             {
               IconButton("\uE71F", "Show more of the video (Ctrl+wheel)", () => timeline.Zoom(1.25)),
               IconButton("\uE8A3", "Show less of it, wider (Ctrl+wheel)", () => timeline.Zoom(0.8)),
               spanText
             })
    {
      DockPanel.SetDock(item, Dock.Left);
      viewRow.Children.Add(item);
    }
    viewRow.Children.Add(viewBar);
    timelinePart = Rows((timeline, false), (viewRow, false));
    splitPart = new ContentControl { Visibility = Visibility.Collapsed };
    var lower = new Grid { Margin = new Thickness(0, 12, 0, 0) };
    lower.Children.Add(timelinePart);
    lower.Children.Add(splitPart);

    // What can be done with the selected caption, the advanced mode's caption timing, and the
    // message line.
    actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
    advancedRow = UI.Row(6,
      SmallButton("Start here", "", "The caption starts at the playhead (Ctrl+3)", () => { CommitDraft(); editor.StartAtPlayhead(); }),
      SmallButton("End here", "", "The caption ends at the playhead (Ctrl+4)", () => { CommitDraft(); editor.EndAtPlayhead(); }),
      SmallButton("Lead in", "", "Start 0.2 s earlier (C)", () => { CommitDraft(); editor.LeadIn(); }),
      SmallButton("Lead out", "", "End 0.2 s later (V)", () => { CommitDraft(); editor.LeadOut(); }),
      SmallButton("To its start", "", "The playhead to the caption's start (Ctrl+1)", editor.JumpToStart),
      SmallButton("To its end", "", "The playhead to the caption's last frame (Ctrl+2)", editor.JumpToEnd));
    advancedRow.Margin = new Thickness(0, 2, 0, 0);
    message = UI.Text("", 13, color: UI.Secondary);
    message.Margin = new Thickness(0, 6, 0, 0);

    // The video on the left with its playhead, times and words under it; the list on the right.
    var videoColumn = Rows((videoBox, true), (position, false), (playRow, false), (timesRow, false), (words, false), (wordsFoot, false), (hint, false));
    var middle = new Grid { Margin = new Thickness(0, 12, 0, 0) };
    middle.ColumnDefinitions.Add(new ColumnDefinition());
    middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(440) });
    Grid.SetColumn(listPanel, 1);
    middle.Children.Add(videoColumn);
    middle.Children.Add(listPanel);
    doc = Rows((toolbar, false), (exportPanel, false), (middle, true), (lower, false), (actions, false), (advancedRow, false), (message, false));

    // The three layers share one cell; Refresh collapses the two that don't apply.
    Children.Add(emptyStack);
    Children.Add(loadingPanel);
    Children.Add(doc);

    // Ctrl+S saves as the Save menu's Save does - not while the video is saving, when Save is off.
    PreviewKeyDown += (_, e) =>
    {
      if (e.Key != Key.S || Keyboard.Modifiers != ModifierKeys.Control || !editor.HasDocument || editor.ExportProgress.HasValue) return;
      CommitDraft();
      editor.Save(window);
      e.Handled = true;
    };
    editor.Changed += Refresh;
    // A frame can arrive after the Changed of its seek - the exact one after the quick one - and
    // only the picture needs it; drawing into the same bitmap shows by itself.
    editor.FrameChanged += () => { if (!ReferenceEquals(picture.Source, editor.Frame)) picture.Source = editor.Frame; };
    editor.ThumbsChanged += timeline.InvalidateVisual;
    Refresh();
  }

  /// A grid of rows, one per element in order: auto height, or a share of what's left when Fill.
  static Grid Rows(params (UIElement Item, bool Fill)[] items)
  {
    var grid = new Grid();
    foreach (var (item, fill) in items)
    {
      grid.RowDefinitions.Add(new RowDefinition { Height = fill ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
      Grid.SetRow(item, grid.RowDefinitions.Count - 1);
      grid.Children.Add(item);
    }
    return grid;
  }

  static TextBlock Mono(string text, double size, Brush? color = null) => new()
  {
    Text = text,
    FontSize = size,
    FontFamily = new FontFamily("Cascadia Mono, Consolas"),
    Foreground = color ?? UI.Primary,
    VerticalAlignment = VerticalAlignment.Center
  };

  static TextBox TimeBox() => new()
  {
    Width = 92,
    FontFamily = new FontFamily("Cascadia Mono, Consolas"),
    FontSize = 12,
    Padding = new Thickness(6, 3, 6, 3)
  };

  static UIElement Labeled(string label, UIElement field) =>
    UI.Row(6, UI.Text(label, 12, FontWeights.SemiBold, UI.Secondary), field);

  static Button IconButton(string glyph, string tip, Action click)
  {
    var button = new Button { Content = UI.Glyph(glyph, 14), Padding = new Thickness(9, 7, 9, 7), ToolTip = tip };
    button.Click += (_, _) => click();
    return button;
  }

  /// Smaller than the big buttons - the line underneath the clock shouldn't weigh more than it.
  static Button SmallButton(string text, string glyph, string tip, Action click)
  {
    // An empty glyph or tooltip is passed on as null, so none is shown.
    var button = UI.Button(text, click, false, glyph.Length > 0 ? glyph : null, 0, tip.Length > 0 ? tip : null);
    button.Padding = new Thickness(10, 5, 10, 5);
    button.FontSize = 13;
    return button;
  }

  /// A text box that says what belongs in it while it's empty - WPF's are blank by default.
  static Grid Placeholder(TextBox box, string hintText)
  {
    var showing = UI.Text(hintText, 13, color: UI.Tertiary);
    // Clicks pass through the hint to the box underneath.
    showing.IsHitTestVisible = false;
    showing.Margin = new Thickness(9, 0, 0, 0);
    showing.VerticalAlignment = VerticalAlignment.Center;
    box.TextChanged += (_, _) => showing.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    var grid = new Grid();
    grid.Children.Add(box);
    grid.Children.Add(showing);
    return grid;
  }

  /// Enter sets the time, when it reads as one, and goes back to the list; Escape goes back without changing it.
  void Hook(TextBox box, Action<double> set)
  {
    // Enter with text that doesn't parse as a time never calls set; LoadTimes then puts the
    // caption's real time back in the box.
    box.KeyDown += (_, e) =>
    {
      if (e.Key == Key.Enter)
      {
        if (CaptionFile.ParseTime(box.Text) is { } seconds) set(seconds);
        LoadTimes();
        list.Focus();
        e.Handled = true;
      }
      else if (e.Key == Key.Escape)
      {
        LoadTimes();
        list.Focus();
        e.Handled = true;
      }
    };
    // Leaving the box without Enter also puts the real time back, so a half-typed time is dropped.
    box.LostKeyboardFocus += (_, _) => LoadTimes();
  }

  void SetAdvanced(bool on)
  {
    // Saved at once, so the mode survives a restart.
    S.EditorAdvanced = on;
    S.Save();
    listed = null;       // the time columns were built or dropped - build them again the next time they're shown
    Refresh();
  }

  void Refresh()
  {
    bool has = editor.HasDocument;
    // A document that has just arrived (its load ends after Open returns) takes the keyboard too.
    if (has && doc.Visibility != Visibility.Visible) FocusGrid();
    doc.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
    loadingPanel.Visibility = !has && editor.Loading != null ? Visibility.Visible : Visibility.Collapsed;
    loadingText.Text = editor.Loading ?? "";
    ((FrameworkElement)emptyCard.Parent).Visibility = !has && editor.Loading == null ? Visibility.Visible : Visibility.Collapsed;
    emptyMessage.Text = editor.Message;
    emptyMessage.Visibility = editor.Message.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    // Nothing below applies without a document.
    if (!has) return;

    bool advanced = Advanced;

    // A new selection first saves the old draft and then loads the new caption's words. The other
    // order would write the typed words over the newly selected caption.
    if (editor.Selection != seenSelection)
    {
      CommitDraftFor(seenSelection);   // what was being typed goes to the caption it was for - not the one it's now on
      seenSelection = editor.Selection;
      LoadDraft();
    }
    if (editor.NewAt != seenNewAt)
    {
      seenNewAt = editor.NewAt;
      if (editor.NewAt.HasValue) { LoadDraft(); FocusText(); }   // a new caption starts empty, and goes in right away
    }
    // Compared by reference, so only a new Lines list counts as the captions having changed.
    if (!ReferenceEquals(editor.Lines, seenLines))
    {
      seenLines = editor.Lines;
      // New words are loaded when the captions change - but not over what's being typed.
      if (!textBox.IsKeyboardFocused || Draft == draftLoaded) LoadDraft(); else LoadTimes();
    }

    title.Text = editor.Title;
    notSaved.Visibility = editor.Dirty ? Visibility.Visible : Visibility.Collapsed;
    undoButton.IsEnabled = editor.CanUndo;
    redoButton.IsEnabled = editor.CanRedo;
    undoButton.ToolTip = editor.UndoName is { } u ? $"Undo {u.ToLowerInvariant()} (Ctrl+Z)" : "Undo (Ctrl+Z)";
    redoButton.ToolTip = editor.RedoName is { } r ? $"Redo {r.ToLowerInvariant()} (Ctrl+Y)" : "Redo (Ctrl+Y)";

    // The export runs in the background; while it does, saving is switched off and the bar shows
    // its fraction.
    bool busy = editor.ExportProgress.HasValue;
    saveButton.IsEnabled = saveMore.IsEnabled = !busy;
    exportPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    exportBar.Value = editor.ExportProgress ?? 0;
    // A progress of 0.437 reads "Saving video 43%", since the cast drops the fraction.
    exportText.Text = $"Saving video {(int)((editor.ExportProgress ?? 0) * 100)}%";
    shiftButton.Visibility = jumpButton.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
    simpleButton.IsChecked = !advanced;
    advancedButton.IsChecked = advanced;

    // The same frame object isn't assigned again.
    if (!ReferenceEquals(picture.Source, editor.Frame)) picture.Source = editor.Frame;
    settingSlider = true;
    // The maximum never goes below 0.01, so the slider keeps a range even for a zero-length video.
    position.Maximum = Math.Max(0.01, editor.Duration);
    position.Value = editor.Playhead;
    settingSlider = false;
    ((TextBlock)playButton.Content).Text = editor.Playing && !editor.PlayingCaption ? "\uE769" : "\uE768";
    ((TextBlock)captionPlayButton.Content).Text = editor.PlayingCaption ? "\uE769" : "\uE768";
    captionPlayButton.IsEnabled = editor.Selected != null;
    foreach (var b in new[] { replayButton, stopButton, backButton, fwdButton }) b.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
    // In advanced mode the frame number is the playhead times the frame rate, rounded down: 2.5 s
    // at 30 fps is frame 75.
    timeInfo.Text = advanced
      ? $"{CaptionFile.TimeText(editor.Playhead)}  ·  frame {(int)Math.Floor(editor.Playhead * editor.FrameRate)}"
      : $"{Clock10(editor.Playhead)} / {Clock10(editor.Duration)}";
    // The playhead's offset from the selected caption's start and end in signed milliseconds. With
    // the playhead at 12.30, start 12.00 and end 14.00, this reads "+300 ms  -1700 ms", and an
    // exact hit shows "0".
    offsetInfo.Text = editor.Starting ? "Loading…" : advanced && editor.Selected is { } selected
      ? $"{(editor.Playhead - selected.Start) * 1000:+0;-0;0} ms  {(editor.Playhead - selected.End) * 1000:+0;-0;0} ms"
      : "";
    PlaceVideo();

    var line = editor.Selected;
    bool adding = editor.NewAt != null;
    textBox.IsEnabled = line != null || adding;
    timesRow.Visibility = adding || advanced ? Visibility.Visible : Visibility.Collapsed;
    newCaptionLabel.Visibility = adding ? Visibility.Visible : Visibility.Collapsed;
    newCaptionLabel.Text = adding ? $"New caption at {CaptionFile.TimeText(editor.NewAt!.Value)}" : "";
    // Every child of the times row after the first is shown only in advanced mode and only when
    // not adding a new caption.
    foreach (var field in timesRow.Children.OfType<FrameworkElement>().Skip(1))
      field.Visibility = !adding && advanced ? Visibility.Visible : Visibility.Collapsed;
    foreach (var box in new[] { startBox, endBox, lengthBox }) box.IsEnabled = line != null;

    // The time boxes are reloaded while the words box has focus. When it doesn't, they are
    // reloaded only if the draft still belongs to the selected caption.
    if (!textBox.IsKeyboardFocused && editor.Selection == draftIndex) LoadTimes();
    if (textBox.IsKeyboardFocused) LoadTimes();
    chars.Text = line != null ? $"{ReadableCount(line.Text)} chars" : "";
    addingHint.Visibility = adding && textBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    hint.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
    int typos = editor.TypoCount;
    typoButton.Visibility = typos > 0 ? Visibility.Visible : Visibility.Collapsed;
    typoButton.Content = UI.Row(6, UI.Glyph("\uE8E8", 13), UI.Text($"Next typo ({typos})", 13));
    colorButton.IsEnabled = line != null;
    // With no selection, or a caption with no colour of its own, the dot shows the look's text
    // colour.
    colorDot.Background = new SolidColorBrush(CaptionStyle.ColorOf(line?.Info?.Color ?? EditorModel.Style.TextColor));

    RefreshList();
    RefreshFind();
    // While a caption is being split, the split panel takes the timeline's place, and it is built
    // again on every Refresh.
    bool splitting = editor.Splitting is not null;
    timelinePart.Visibility = splitting ? Visibility.Collapsed : Visibility.Visible;
    splitPart.Visibility = splitting ? Visibility.Visible : Visibility.Collapsed;
    if (splitting) splitPart.Content = EditorPanels.SplitPanel(editor, () => list.Focus());
    else splitPart.Content = null;
    // The timeline is asked to follow the playhead before it's redrawn.
    timeline.Follow();
    timeline.InvalidateVisual();
    spanText.Text = $"{EditorTimeline.SpanText(editor.Span)} shown";
    settingView = true;
    viewBar.Minimum = 0;
    // The bar scrolls the view's start from 0 up to Duration minus Span: a 60 s video showing 10 s
    // gives 0 to 50. It's switched off when the whole video fits.
    viewBar.Maximum = Math.Max(0.001, editor.Duration - editor.Span);
    viewBar.Value = editor.ViewStart;
    settingView = false;
    viewBar.IsEnabled = editor.Duration > editor.Span;
    RefreshActions();
    advancedRow.Visibility = advanced && !splitting ? Visibility.Visible : Visibility.Collapsed;
    // An export error takes the message line over from the ordinary message and shows in orange.
    message.Text = editor.ExportError ?? editor.Message;
    message.Foreground = editor.ExportError != null ? UI.Orange : UI.Secondary;
    message.Visibility = message.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
  }

  /// A clock that shows tenths: "0:05.2".
  public static string Clock10(double t)
  {
    // Negative times show as 0:00.0. With 65.23 s, 65 / 60 gives 1 minute and 65.23 % 60 gives
    // 5.23, so it reads "1:05.2"; the invariant culture keeps the decimal point a dot.
    t = Math.Max(0, t);
    return FormattableString.Invariant($"{(int)t / 60}:{t % 60:00.0}");
  }

  /// Where the video is inside the box, so the caption can be dragged where it is.
  void PlaceVideo()
  {
    double boxW = videoBox.ActualWidth, boxH = videoBox.ActualHeight;
    // Nothing is placed until the box has a size and there is a document.
    if (boxW <= 0 || boxH <= 0 || !editor.HasDocument) return;
    var style = EditorModel.Style;
    // At least 1 each way, so the scale below never divides by zero.
    double videoW = Math.Max(1, editor.VideoWidth), videoH = Math.Max(1, editor.VideoHeight);
    double totalH = videoH + style.BarHeight(videoW, videoH);
    // The image, video plus the caption band, is scaled to fit the box and centred. For a
    // 1920x1080 video with a 120 px band in an 800x600 box, the scale is min(0.417, 0.5), giving
    // an 800x500 image at left 0, top 50.
    double scale = Math.Min(boxW / videoW, boxH / totalH);
    double w = videoW * scale, h = totalH * scale;
    double left = (boxW - w) / 2, top = (boxH - h) / 2;
    // Where the video starts inside the image - below the band when the captions are at the top....
    double shift = (editor.Captions.Spot(style) == Position.Top ? totalH - videoH : 0) * scale;
    double videoTop = top + shift;

    picture.Width = w;
    picture.Height = videoH * scale;
    Canvas.SetLeft(picture, left);
    Canvas.SetTop(picture, videoTop);

    // ...and the caption, drawn as the saved video would show it.
    var shown = editor.Captions.Shown(EditorModel.ClearAfter);
    // The arguments say whether one line is shown at a time and whether the captions roll.
    var (text, color) = shown.Display(editor.Playhead, EditorModel.ClearAfter, style.Lines == 1, style.Rolls);
    // What's being typed goes on the caption's own screen rather than the one after it....
    bool typing = false;
    // Typed words are shown only while the playhead is inside the selected caption, with its start
    // included and its end excluded.
    if (editor.TypingText is { } words && editor.Selected is var selected && selected != null && editor.Playhead >= selected.Start && editor.Playhead < selected.End)
    { (text, color) = (words, selected.Info?.Color); typing = true; }
    bool dragging = dragFrom != null;
    // A roll state is taken only when the look rolls and the caption shown isn't typed text.
    var roll = style.Rolls && !typing ? shown.RollStateAt(editor.Playhead, EditorModel.ClearAfter) : null;
    // While dragging, an empty band still shows something to hold on to.
    string shownText = dragging && text.Length == 0 ? "Captions" : text;
    // Everything that changes the rendered image goes into the key, so an unchanged key skips
    // rendering.
    string key = $"{shownText}|{color}|{videoW}x{videoH}|{style.Key}|{roll?.Key}";

    if (key != captionKey)
    {
      captionKey = key;
      captionImage.Source = CaptionRenderer.Image(shownText, style, videoW, videoH, color, roll);
    }
    // The band's height is the rendered bitmap's pixel height at screen scale, or 36 when there is
    // no bitmap.
    double bandH = captionImage.Source is BitmapSource b ? b.PixelHeight * scale : 36;

    // The caption's band sits where the position setting puts it....
    double center = editor.Captions.Spot(style) switch
    {
      Position.Top    => top + bandH / 2,
      Position.Middle => top + h / 2,
      Position.Custom => top + Math.Clamp((editor.Captions.Height ?? 0.5) * videoH * scale, bandH / 2, Math.Max(bandH / 2, h - bandH / 2)),
      _               => top + h - bandH / 2
    };

    captionImage.Width = w;
    captionImage.Height = bandH;
    Canvas.SetLeft(captionImage, left);
    Canvas.SetTop(captionImage, center - bandH / 2);
    // The band can be grabbed even when no caption is showing.
    double hitH = Math.Max(bandH, 36);
    captionHit.Width = w;
    captionHit.Height = hitH;
    Canvas.SetLeft(captionHit, left);
    Canvas.SetTop(captionHit, center - hitH / 2);
    // The outline is 16 px narrower than the band.
    dragOutline.Width = Math.Max(0, w - 16);
    dragOutline.Height = hitH;
    Canvas.SetLeft(dragOutline, left);
    Canvas.SetTop(dragOutline, center - hitH / 2);
    dragOutline.Visibility = dragging ? Visibility.Visible : Visibility.Collapsed;

    // Kept for the drag handlers, which turn pixels into fractions of these heights.
    videoFit = (top, h, videoH * scale);
  }

  // Dragging the caption on the video moves it - up or down only.
  void CaptionDragStart(object sender, MouseButtonEventArgs e)
  {
    // Playback stops, so the frame and caption stay put under the mouse.
    editor.Stop();
    double center = Canvas.GetTop(captionHit) + captionHit.Height / 2;
    // With the band centred at 300, the image top at 50 and its height at 500, the drag starts
    // from 0.5.
    dragFrom = (center - videoFit.Top) / Math.Max(1, videoFit.Height);
    dragFromY = e.GetPosition(videoBox).Y;
    // With the mouse captured, moves and the release still arrive when the pointer leaves the
    // band.
    captionHit.CaptureMouse();
    // Placed again now that dragging is on, so the outline and the placeholder text appear.
    PlaceVideo();
    e.Handled = true;
  }

  void CaptionDragMove(object sender, MouseEventArgs e)
  {
    // Moves only change anything when the captions are placed on the video.
    if (dragFrom is not { } start || EditorModel.Style.Placement != Placement.OnVideo) return;
    double dyPx = e.GetPosition(videoBox).Y - dragFromY;
    // Half the band's height as a fraction of the image, so the band can't be pushed past the top
    // or bottom.
    double margin = captionHit.Height / 2 / Math.Max(1, videoFit.Height);
    // From 0.5, moving up 100 px on a 500 px image gives 0.3.
    double at = Math.Clamp(start + dyPx / Math.Max(1, videoFit.Height), margin, 1 - margin);
    if (Math.Abs(at - 0.5) < 0.015) at = 0.5;             // easy to put it right in the middle
    // The position is given as a fraction of the video's own screen height. With 0.3 of a 500 px
    // image and a 450 px video, that is 0.333.
    editor.DragCaptions(at * videoFit.Height / Math.Max(1, videoFit.Screen));   // in screens
  }

  void CaptionDragEnd(object sender, MouseButtonEventArgs e)
  {
    if (dragFrom is null) return;
    double dyPx = e.GetPosition(videoBox).Y - dragFromY;
    // Cleared before the placement so the outline and placeholder go away.
    dragFrom = null;
    captionHit.ReleaseMouseCapture();
    // On the bar, a long drag finally snaps to the top or bottom; on the video, the model is told
    // the drag has ended.
    if (EditorModel.Style.Placement != Placement.OnVideo)
    {
      // A drag of more than 30 pixels moves the captions to the top or the bottom.
      if (Math.Abs(dyPx) > 30) editor.SetPosition(dyPx < 0 ? Position.Top : Position.Bottom);
    }
    else editor.DragCaptionsEnded();
    // Emptied so the next PlaceVideo renders the caption again, without the "Captions"
    // placeholder.
    captionKey = "";
    PlaceVideo();
  }

  void RefreshActions()
  {
    // What can be done with the selected caption and its words - rebuilt only when that changes.
    bool canTime = editor.CanTimeWords;
    var picked = editor.PickedWords;
    var pickable = canTime ? editor.WordGroups() : [];
    // A group is a start offset and an end offset, with the end excluded. Exactly one picked group
    // spanning more than one word, such as (3,6), gets "Show one by one"; otherwise "Show
    // together" is shown.
    bool canShowApart = picked.Count == 1 && picked.First() < pickable.Count && pickable[picked.First()].Hi - pickable[picked.First()].Lo > 1;
    string tapWords = "";
    // The words of the group being tapped, counted from the caption's first word. For segment id
    // 40 and group (2,4), these are words 42 and 43, joined with spaces.
    if (editor.TapAlong is { } tap && editor.Selected is { } selected && tap.Next < pickable.Count)
      tapWords = string.Join(" ", editor.Captions.Words.Skip(selected.Seg.Id + pickable[tap.Next].Lo).Take(pickable[tap.Next].Hi - pickable[tap.Next].Lo).Select(w => w.W));

    void Note(string text)
    {
      var note = UI.Text(text, 13, color: UI.Secondary);
      note.VerticalAlignment = VerticalAlignment.Center;
      Add(note);
    }

    // Anything that changes which buttons show, their labels or whether they are enabled goes into
    // the key.
    string key = $"{canTime}|{string.Join(",", picked.Order())}|{editor.Selected?.Number}|{editor.Selected?.Seg.Count}|{editor.Lines.Count}|{editor.TapAlong?.Next}|{tapWords}|{editor.WordTimed}|{EditorModel.Style.Lines}|{editor.PickedStartsScreen}|{editor.TapAlong.HasValue}";
    if (key == actionsKey) return;
    actionsKey = key;
    actions.Children.Clear();

    // Timing the words by tapping along: the next word to tap, and a way to stop
    if (editor.TapAlong is { } tapping)
    {
      // Once the tap index reaches the number of groups, every word has been tapped and the button
      // reads "Done".
      var tapButton = UI.Button(tapping.Next < pickable.Count ? $"Tap: {tapWords}" : "Done", editor.TapNext, true, "\uE7C9", 0, "Press Space each time the next word is signed");
      tapButton.MinWidth = 240;
      Add(tapButton);
      Note("Press Space at each word as it's signed");
      Add(SmallButton("Stop", "\uE71A", "", () => editor.FinishTapAlong(false)));
      return;
    }

    if (editor.Selected is null)
    {
      Note("Click a caption to change it");
      LineButtons(Add);
      return;
    }

    if (picked.Count > 0)
    {
      // A multi-word group can be spread apart; otherwise two or more picked words can be shown
      // together.
      if (canShowApart) Add(SmallButton("Show one by one", "\uE8A9", "", editor.ShowPickedApart));
      else
      {
        var together = SmallButton("Show together", "\uE71B", "These words appear at the same moment", editor.ShowPickedTogether);
        together.IsEnabled = picked.Count >= 2;
        Add(together);
      }
      if (EditorModel.Style.Lines == 1)                  // with two lines a new screen changes nothing - it flips between the same pairs
      {
        var screen = SmallButton(editor.PickedStartsScreen ? "Same screen" : "New screen", "\uE8A1",
          "With one line at a time: start a new screen at this word", editor.TogglePickedNewScreen);
        screen.IsEnabled = picked.Count == 1 && picked.First() != 0;  // the very first one is this caption's own start
        Add(screen);
      }
      // Clearing the picks and notifying brings back the usual buttons at the next refresh.
      Add(SmallButton("Cancel", "\uE711", "", () => { editor.PickedWords.Clear(); editor.Notify(); }));
      return;
    }

    if (canTime)
    {
      Add(SmallButton("Time words by signing along", "\uE7C9",
        "The caption plays at half speed. Press Space each time the next word is signed.",
        () =>
        {
          CommitDraft();            // words typed and not put away would go - starting over discards them
          editor.StartTapAlong();
          list.Focus();             // space has to reach the list, not the words box
        }));
      Add(SmallButton("Words one by one", "\uE8FD",
        "The words appear one after another, evenly through the caption", () => editor.SpreadWords(true)));
      Add(SmallButton("All words at once", "\uE8E4", "The whole caption appears at its start", () => editor.SpreadWords(false)));
      LineButtons(Add);
      Add(SmallButton("Zoom in", "\uE8A3", "Show this caption wide enough to time its words (Ctrl+E)", editor.ZoomToSelected));
    }
    else
    {
      LineButtons(Add);
    }
    // The note shows only when the words can't be timed and the captions carry no word times.
    if (!canTime && !editor.WordTimed) Note("Captions opened from a file made elsewhere have no time for each word.");
  }

  /// The buttons for the caption itself: split, join, new, delete.
  void LineButtons(Action<UIElement> add)
  {
    var line = editor.Selected;
    // The split, join and new buttons commit the draft first, so words not yet put away go to the
    // caption they were typed for.
    var split = SmallButton("Split", "\uE8C6", "Split at the red line, or pick the word when the red line is outside the caption (Ctrl+D)",
                            () => { CommitDraft(); editor.OpenSplit(); });
    // A caption of fewer than two words can't be split.
    split.IsEnabled = (line?.Seg.Count ?? 0) >= 2;
    var join = SmallButton("Join", "\uE71B", "Join with the next caption",
                           () => { CommitDraft(); editor.JoinWithNext(); });
    // Join needs a caption after this one.
    join.IsEnabled = line != null && editor.Selection + 1 < editor.Lines.Count;
    var plus = SmallButton("New", "\uE710", "A new caption at the video", () => { CommitDraft(); editor.AddAtPlayhead(); });
    var delete = SmallButton("Delete", "\uE74D", "Delete the caption (Delete)", editor.DeleteSelected);
    delete.IsEnabled = line != null;
    add(split); add(join); add(plus); add(delete);
  }

  /// The list is rebuilt only when the lines, the mode or the look change - otherwise only what changed is touched.
  void RefreshList()
  {
    bool advanced = Advanced;
    string look = EditorModel.Style.TextColor;     // a line's colour dot shows only when it differs from the look
    // The rows are rebuilt only for a new Lines list, a mode switch, or a new look colour, since
    // the colour dots depend on it.
    if (!ReferenceEquals(listed, editor.Lines) || listedAdvanced != advanced || listedLook != look)
    {
      listed = editor.Lines;
      listedAdvanced = advanced;
      listedLook = look;
      gridHeader.Children.Clear();
      // The simple mode shows only the number and start columns; advanced adds end and characters
      // per second.
      foreach (var (name, w, right) in advanced
        ? (IEnumerable<(string, double, bool)>)[("#", 34, true), ("Start", 80, false), ("End", 80, false), ("CPS", 36, true)]
        : [("#", 34, true), ("Start", 80, false)])
      {
        var col = UI.Text(name, 11, FontWeights.SemiBold, UI.Secondary);
        col.Width = w;
        col.TextAlignment = right ? TextAlignment.Right : TextAlignment.Left;
        col.Margin = new Thickness(0, 0, 10, 0);
        if (name == "CPS") col.ToolTip = "Characters per second: orange above 15, red above 30 (too fast to read)";
        DockPanel.SetDock(col, Dock.Left);
        gridHeader.Children.Add(col);
      }
      gridHeader.Children.Add(UI.Text("Text", 11, FontWeights.SemiBold, UI.Secondary));
      // Rebuilding empties the list, and that change mustn't count as the user picking nothing.
      settingSelection = true;
      list.Items.Clear();
      rows.Clear();
      foreach (var line in editor.Lines)
      {
        var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
        TextBlock col(string s, double w, bool right, Brush? color = null)
        {
          var t = Mono(s, 12, color ?? UI.Secondary);
          t.Width = w;
          t.TextAlignment = right ? TextAlignment.Right : TextAlignment.Left;
          t.Margin = new Thickness(0, 0, 10, 0);
          DockPanel.SetDock(t, Dock.Left);
          row.Children.Add(t);
          return t;
        }
        // Numbers show one-based.
        col($"{line.Number + 1}", 34, true, UI.Tertiary);
        col(advanced ? CaptionFile.TimeText(line.Start) : Clock10(line.Start), 80, false);
        if (advanced)
        {
          col(CaptionFile.TimeText(line.End), 80, false);
          // Only letters and digits count, and a tiny length is taken as 0.01 s. 45 of them over 3
          // s is exactly 15, which isn't above 15 and stays grey; 46 gives 15.33, which reads "15"
          // but turns orange.
          double cps = ReadableCount(line.Text) / Math.Max(line.Duration, 0.01);
          col($"{(int)Math.Round(cps)}", 36, true, cps > 30 ? UI.Red : cps > 15 ? UI.Orange : UI.Secondary);
        }
        // The dot is shown only when the caption's colour differs from the look's, ignoring case.
        if (line.Info?.Color is { } lineColor && !lineColor.Equals(look, StringComparison.OrdinalIgnoreCase))
        {
          var dot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(CaptionStyle.ColorOf(lineColor)), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
          DockPanel.SetDock(dot, Dock.Left);
          row.Children.Add(dot);
        }
        if (editor.HasTypo(line.Text))   // a mark at the end of a caption with a misspelled word
        {
          var typo = UI.Glyph("\uE8E8", 11, UI.Red);
          typo.ToolTip = "A misspelled word";
          typo.Margin = new Thickness(6, 0, 0, 0);
          DockPanel.SetDock(typo, Dock.Right);
          row.Children.Add(typo);
        }
        // Line breaks show as an arrow, so each row stays one line.
        var words = UI.Text(editor.ShownText(line).Replace("\n", " ↵ "), 13, color: UI.Primary);
        words.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(words);
        var item = new Border { Child = row, CornerRadius = new CornerRadius(6), Padding = new Thickness(4, 1, 4, 1) };
        rows.Add((item, words));
        list.Items.Add(item);
      }
      // New rows have no bold and no tint, so the remembered rows start over.
      boldRow = litRow = null;
      settingSelection = false;
    }

    // The selected row's text follows what's typed.
    if (editor.Selection is { } sel && sel < rows.Count) rows[sel].Text.Text = editor.ShownText(editor.Lines[sel]).Replace("\n", " ↵ ");
    // The list's selection follows the model. With nothing selected, or an index past the rows,
    // the list's selection is cleared.
    if (editor.Selection is { } s && s < rows.Count)
    {
      if (list.SelectedIndex != s)
      {
        settingSelection = true;           // not back up through CommitDraft - that's what makes a click lose its words
        list.SelectedIndex = s;
        settingSelection = false;
        list.ScrollIntoView(list.Items[s]);
      }
    }
    else if (list.SelectedIndex >= 0) { settingSelection = true; list.SelectedIndex = -1; settingSelection = false; }
    // Only the rows that change get their weight and background changed - changing every row remeasures all of them.
    int? now = NowLine();
    if (now != boldRow)
    {
      if (boldRow is { } oldBold && oldBold < rows.Count) rows[oldBold].Text.FontWeight = FontWeights.Normal;
      if (now is { } newBold && newBold < rows.Count) rows[newBold].Text.FontWeight = FontWeights.Bold;
      boldRow = now;
    }
    // The playing caption gets a tint only when it isn't also the selected one.
    int? lit = now == editor.Selection ? null : now;
    if (lit != litRow)
    {
      if (litRow is { } oldLit && oldLit < rows.Count) rows[oldLit].Row.Background = null;
      if (lit is { } newLit && newLit < rows.Count) rows[newLit].Row.Background = new SolidColorBrush(Color.FromArgb(56, 255, 214, 10));
      // Only followed while playing - not while paused or stepping through the list.
      if (editor.Playing && now is { } nowLit && nowLit < rows.Count) ScrollToCenter(nowLit);
      litRow = lit;
    }
  }

  /// The line the clock's on now - searched for, not remembered, since the clock can be dragged or the slider pushed anywhere.
  int? NowLine()
  {
    double t = editor.Playhead;
    int lo = 0, hi = editor.Lines.Count;
    while (lo < hi)
    {
      int mid = (lo + hi) / 2;
      if (editor.Lines[mid].Start <= t) lo = mid + 1; else hi = mid;
    }
    return lo > 0 && t < editor.Lines[lo - 1].End ? lo - 1 : null;
  }

  /// The caption in the middle of the list - scrolls itself, which ScrollIntoView won't, for a row that's already in view.
  void ScrollToCenter(int i)
  {
    var scroller = FindScroll(list);
    // Without a ScrollViewer found, it falls back to plain ScrollIntoView.
    if (scroller is null) { list.ScrollIntoView(list.Items[i]); return; }
    // The offset is reckoned in rows: with 20 rows in view, row 50 goes to 50 - 10 + 0.5 = 40.5,
    // and it never goes below 0.
    scroller.ScrollToVerticalOffset(Math.Max(0, i - scroller.ViewportHeight / 2 + 0.5));
  }

  static ScrollViewer? FindScroll(DependencyObject d)
  {
    // Depth first, the element itself before its children; the first one found is used.
    if (d is ScrollViewer s) return s;
    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
      if (FindScroll(VisualTreeHelper.GetChild(d, i)) is { } found) return found;
    return null;
  }

  /// Letters and digits - not what's punctuation and spacing around them.
  public static int ReadableCount(string text)
  {
    int n = 0;
    // "Hi, you!" counts 5.
    foreach (char ch in text) if (char.IsLetterOrDigit(ch)) n++;
    return n;
  }

  /// What's been typed, with line breaks as the caption has them - not as the box reports them.
  string Draft => textBox.Text.Replace("\r\n", "\n").Trim();

  /// Loads the caption being changed into the words box - only when it's changed, not for every refresh.
  void LoadDraft()
  {
    // The words box is about to hold the caption's own words, so nothing typed is shown over the
    // video.
    editor.TypingText = null;          // and it's the caption's words now - not even for a moment as the words box changes hands
    editor.ForgetSpelling();
    loadingDraft = true;               // changing the box text like this mustn't look like something being typed
    if (editor.NewAt != null)
    {
      // -1 marks the draft as a new caption, which has no index yet.
      draftIndex = -1;
      textBox.Text = "";
    }
    else
    {
      draftIndex = editor.Selection;
      draftSegId = editor.Selected?.Seg.Id;        // which part - when the caption's split since these words were typed, they're not written back
      // The box gets "\r\n" breaks, while draftLoaded keeps the caption's own "\n".
      textBox.Text = editor.Selected?.Text.Replace("\n", "\r\n") ?? "";
      draftLoaded = editor.Selected?.Text ?? "";
    }
    loadingDraft = false;
    LoadTimes();
  }

  /// The caption's start, end and length - except while one of its boxes is being typed into.
  void LoadTimes()
  {
    var line = editor.Selected;
    if (!startBox.IsKeyboardFocused) startBox.Text = line != null ? CaptionFile.TimeText(line.Start) : "";
    if (!endBox.IsKeyboardFocused) endBox.Text = line != null ? CaptionFile.TimeText(line.End) : "";
    // The length shows two decimals with a dot: 2.5 s reads "2.50".
    if (!lengthBox.IsKeyboardFocused) lengthBox.Text = line != null ? line.Duration.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "";
  }

  /// While someone's typing the caption's words, what they've typed is shown on the caption's own screen - not on no screen at all, nor on the one after it.
  void ShowTyping()
  {
    // Only the selected caption's own draft counts, never a new caption's (-1), and only while the
    // box has the keyboard.
    bool stillTyping = textBox.IsKeyboardFocused && draftIndex is { } index && index != -1 && index == editor.Selection;
    // Null when nothing differs from the loaded words, so the caption shows as saved.
    string? words = stillTyping && Draft != draftLoaded ? Draft : null;
    // When nothing changed, only the adding hint is updated and the model isn't notified.
    if (words == editor.TypingText) { addingHint.Visibility = editor.NewAt != null && textBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; return; }
    editor.TypingText = words;
    editor.Notify();
  }

  /// What's typed into the words box goes in as the caption's own.
  void CommitDraft() => CommitDraftFor(draftIndex);

  /// Only when what's there is still the caption it was for, the part of it, and not already what's been saved - losing
  /// the caption that's current must not write the words over another one.
  void CommitDraftFor(int? id)
  {
    // A new caption's words are added only if a new caption is still being made. draftIndex is
    // cleared first, so a second commit can't add it twice.
    if (draftIndex == -1)
    {
      string body = textBox.Text.Replace("\r\n", "\n");
      draftIndex = null;
      if (editor.NewAt != null) editor.AddNew(body);
      return;
    }
    // The commit is dropped if the caption is gone, was split into another segment, was changed
    // elsewhere since loading, or already holds these words.
    if (draftIndex is not { } index || index >= editor.Lines.Count || editor.Lines[index].Seg.Id != draftSegId
      || editor.Lines[index].Text != draftLoaded || Draft == editor.Lines[index].Text) return;
    // The words go in with their breaks but untrimmed, while draftLoaded takes the trimmed draft,
    // since Draft is what later commits compare with.
    string text = textBox.Text.Replace("\r\n", "\n");
    draftLoaded = Draft;
    editor.TypingText = null;
    editor.SetText(index, text);
  }

  /// <summary>
  /// Queued, so the focus lands after the current event and any refresh it causes.
  /// </summary>
  void FocusText() => Dispatcher.BeginInvoke(() => { textBox.Focus(); textBox.CaretIndex = textBox.Text.Length; });

  /// Gives the keyboard to the list of captions, so the shortcuts reach it.
  public void FocusGrid() => Dispatcher.BeginInvoke(() => { if (editor.HasDocument) list.Focus(); }, System.Windows.Threading.DispatcherPriority.Background);

  /// In the words box: Shift+Enter is a new line, Enter finishes and goes on to the next caption,
  /// Ctrl+Delete drops the caption (or the new one), and Escape gives up what's typed.
  void TextKeys(object? sender, KeyEventArgs e)
  {
    var mods = Keyboard.Modifiers;
    if (e.Key == Key.Enter && mods == ModifierKeys.Shift)          // a new line within a caption
    {
      // The break is inserted by hand, and the caret moves past both characters of "\r\n".
      int at = textBox.CaretIndex;
      textBox.Text = textBox.Text.Insert(at, "\r\n");
      textBox.CaretIndex = at + 2;
      e.Handled = true;
    }
    else if (e.Key == Key.Enter && mods == ModifierKeys.None) { CommitDraft(); editor.NextOrCreate(); FocusText(); e.Handled = true; }
    else if (e.Key == Key.Delete && mods == ModifierKeys.Control)   // drops the caption
    {
      // draftIndex is cleared before the caption goes, so when the selection changes, the draft has
      // nowhere to be written back to.
      if (editor.NewAt != null) { editor.NewAt = null; draftIndex = null; }
      else { draftIndex = null; editor.DeleteSelected(); }
      LoadDraft();
      list.Focus();
      e.Handled = true;
    }
    else if (e.Key == Key.Escape)
    {
      // Escape throws away a new caption's words and reloads the selected caption's own.
      if (editor.NewAt != null) { editor.NewAt = null; draftIndex = null; }
      LoadDraft();
      editor.TypingText = null;
      list.Focus();
      editor.Notify();
      e.Handled = true;
    }
  }

  /// Offers spelling suggestions for the word under the mouse, before Cut, Copy and Paste.
  void SpellingMenu(object sender, ContextMenuEventArgs e)
  {
    var menu = new ContextMenu();
    // The character under the mouse, snapping to the nearest one; when there is none, the caret's
    // position is used.
    int at = textBox.GetCharacterIndexFromPoint(Mouse.GetPosition(textBox), true);
    if (at < 0) at = textBox.CaretIndex;
    if (textBox.GetSpellingError(at) is { } error)
    {
      // At most five suggestions; choosing one corrects the word in place.
      foreach (var guess in error.Suggestions.Take(5))
      {
        var suggestion = new MenuItem { Header = guess, FontWeight = FontWeights.SemiBold };
        suggestion.Click += (_, _) => error.Correct(guess);
        menu.Items.Add(suggestion);
      }
      int wordAt = textBox.GetSpellingErrorStart(at), wordLen = textBox.GetSpellingErrorLength(at);
      string word = wordAt >= 0 && wordLen > 0 ? textBox.Text.Substring(wordAt, wordLen) : "";
      var learn = new MenuItem { Header = "Add to dictionary" };
      // The dictionary changed, so the spelling is checked again and the list is rebuilt for its
      // typo marks.
      learn.Click += (_, _) => { Spelling.Add(word, textBox); editor.ForgetSpelling(); listed = null; Refresh(); };
      menu.Items.Add(learn);
      menu.Items.Add(new Separator());
    }
    foreach (var (name, command) in new (string, RoutedUICommand)[]
             { ("Cut", ApplicationCommands.Cut), ("Copy", ApplicationCommands.Copy), ("Paste", ApplicationCommands.Paste) })
      menu.Items.Add(new MenuItem { Header = name, Command = command, CommandTarget = textBox });
    textBox.ContextMenu = menu;
  }

  /// Save, and the formats the captions can be saved in - one menu.
  ContextMenu SaveMenu(UIElement target)
  {
    // The menu opens below the button that was clicked.
    var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
    var save = new MenuItem { Header = "Save", InputGestureText = "Ctrl+S" };
    // Each save commits the draft first, so words still in the box are saved too.
    save.Click += (_, _) => { CommitDraft(); editor.Save(window); };
    menu.Items.Add(save);
    menu.Items.Add(new Separator());
    foreach (var format in new[] { CaptionFile.Format.Srt, CaptionFile.Format.Ass, CaptionFile.Format.Txt })
    {
      var item = new MenuItem { Header = $"Save as {CaptionFile.Title(format)}…" };
      item.Click += (_, _) => { CommitDraft(); editor.SaveAs(format, window); };
      menu.Items.Add(item);
    }
    menu.Items.Add(new Separator());
    var video = new MenuItem { Header = "Save video with captions…" };
    video.Click += (_, _) => { CommitDraft(); SaveVideo(); };
    menu.Items.Add(video);
    return menu;
  }

  /// Saves the video with the captions, once the look's been confirmed.
  public void SaveVideo()
  {
    // The video is saved only when the look panel is confirmed.
    if (EditorPanels.SaveVideoLook(editor, window)) editor.SaveVideo(window);
  }

  /// The look of the captions on the video.
  public void OpenLook() => MakePopup(lookButton, EditorPanels.LookPanel(editor)).IsOpen = true;

  /// The colour of the caption being changed, with the current one checked.
  ContextMenu ColorMenu(UIElement target)
  {
    var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
    var current = editor.Selected?.Info?.Color;
    string look = EditorModel.Style.TextColor;
    foreach (var (name, hex) in CaptionStyle.LineColors)
    {
      // An entry is checked when its colour matches the caption's, ignoring case. The entry with
      // no colour is checked when the caption's colour is the look's own.
      bool on = string.Equals(hex, current, StringComparison.OrdinalIgnoreCase)
        || hex == null && string.Equals(current, look, StringComparison.OrdinalIgnoreCase);
      var swatch = new Border { Width = 11, Height = 11, CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(CaptionStyle.ColorOf(hex ?? look)), BorderBrush = UI.Tertiary, BorderThickness = new Thickness(1) };
      var item = new MenuItem { Header = name, Icon = swatch, IsChecked = on };
      // Choosing the look's own colour stores none, so the caption follows the look if the look
      // changes later.
      item.Click += (_, _) => editor.SetColor(string.Equals(hex, look, StringComparison.OrdinalIgnoreCase) ? null : hex);
      menu.Items.Add(item);
    }
    return menu;
  }

  /// <summary>
  /// With StaysOpen off, a click outside closes the popup.
  /// </summary>
  static Popup MakePopup(UIElement target, UIElement content) => new()
  {
    PlacementTarget = target,
    Placement = PlacementMode.Bottom,
    StaysOpen = false,
    AllowsTransparency = true,
    VerticalOffset = 6,
    Child = new Border
    {
      Child = content,
      Background = UI.CardBackground,
      CornerRadius = new CornerRadius(14),
      Padding = new Thickness(16),
      BorderBrush = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)),
      BorderThickness = new Thickness(1)
    }
  };

  Popup ShiftPopup()
  {
    var scope = new ComboBox { Width = 240 };
    foreach (var v in Enum.GetValues<EditorModel.ShiftScope>()) scope.Items.Add(EditorModel.ScopeTitle(v));
    // The combo box's index doubles as the scope's value, so the items must keep the enum's order.
    scope.SelectedIndex = (int)shiftScope;
    scope.SelectionChanged += (_, _) => shiftScope = (EditorModel.ShiftScope)scope.SelectedIndex;
    TextBox amount = new() { Text = shiftAmount };
    amount.Width = 70;
    amount.Padding = new Thickness(6, 4, 6, 4);
    amount.TextChanged += (_, _) => shiftAmount = amount.Text;
    RadioButton earlier = new() { Content = "Earlier", IsChecked = !shiftLater, GroupName = "dir" };
    RadioButton later = new() { Content = "Later", IsChecked = shiftLater, GroupName = "dir" };
    later.Checked += (_, _) => shiftLater = true;
    earlier.Checked += (_, _) => shiftLater = false;
    void DoShift()
    {
      // A comma is taken as a decimal point, so "0,25" shifts by 0.25 s; text that isn't a number
      // does nothing.
      if (!double.TryParse(amount.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.InvariantCulture, out double s)) return;
      // Earlier shifts by a negative amount.
      editor.ShiftAll(shiftLater ? s : -s, shiftScope);
    }
    Button shift = UI.Button("Shift", DoShift, true);
    amount.KeyDown += (_, e) =>
    {
      if (e.Key == Key.Enter)
      {
        DoShift();
        e.Handled = true;
      }
    };
    var row = UI.Row(6, UI.Text("Quick:", 13, color: UI.Secondary));
    // The quick buttons shift at once, by their own signed amount, in the chosen scope.
    foreach (double d in new[] { -1.0, -0.1, 0.1, 1.0 })
      row.Children.Add(Pad(SmallButton($"{d:+0.0;-0.0} s", "", "", () => editor.ShiftAll(d, shiftScope))));
    var panel = UI.Stack(12,
      UI.Title("Shift times", 15),
      UI.Row(8, UI.Text("Captions", 13), scope),
      UI.Row(8, amount, UI.Text("seconds", 13), earlier, later, shift),
      row,
      UI.Text("Text comes back a moment after the signing, so moving all captions a little earlier usually lines them up. Undo with Ctrl+Z.", 12, color: UI.Secondary, wrap: true));
    panel.Width = 420;
    // In simple mode the shift button is hidden, so the popup hangs from the title.
    var popup = MakePopup(Advanced ? shiftButton : title, panel);
    popup.Opened += (_, _) => amount.Focus();
    return popup;
  }

  /// Controls in a row get space between them - without it they run together.
  static UIElement Pad(FrameworkElement e)
  {
    e.Margin = new Thickness(6, 0, 0, 0);
    return e;
  }

  Popup JumpPopup()
  {
    var box = new TextBox { Text = CaptionFile.TimeText(editor.Playhead) };
    box.Width = 120;
    box.Padding = new Thickness(6, 4, 6, 4);
    box.FontFamily = new FontFamily("Cascadia Mono, Consolas");
    // Go needs the popup to close it, so the popup is declared before it's made.
    Popup? p = null;
    void Go()
    {
      // A time that doesn't parse leaves the popup open.
      if (CaptionFile.ParseTime(box.Text) is { } t)
      {
        editor.Seek(t);
        if (p != null) p.IsOpen = false;
        list.Focus();
      }
    }
    box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Go(); e.Handled = true; } };
    p = MakePopup(Advanced ? jumpButton : title, UI.Row(8, box, UI.Button("Go", Go, true)));
    p.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
    return p;
  }

  void ToggleFind()
  {
    findBar.Visibility = findBar.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    // Queued so the box can take focus once the bar is visible.
    if (findBar.Visibility == Visibility.Visible)
      Dispatcher.BeginInvoke(() => { findBox.Focus(); findBox.SelectAll(); });
  }

  void RefreshFind() =>
    findCount.Text = findBox.Text.Length == 0 ? "" : $"{editor.Matches(findBox.Text)} found";

  void ReplaceAll()
  {
    // The draft goes in first, so the replacement also covers words still in the box.
    CommitDraft();
    int n = editor.ReplaceAll(findBox.Text, replaceBox.Text);
    // A count of 1 reads "Replaced 1 time."; any other count adds an "s".
    editor.Message = n == 0 ? $"\"{findBox.Text}\" isn't in the captions." : $"Replaced {n} time{(n == 1 ? "" : "s")}. Undo with Ctrl+Z.";
    Refresh();
  }

  /// The editor's keyboard shortcuts; false lets WPF have the key (tab, arrows in the words).
  public bool HandleKey(KeyEventArgs e)
  {
    Key key = e.Key == Key.System ? e.SystemKey : e.Key;    // Alt+key arrives as the system key
    var mods = Keyboard.Modifiers;
    // A focused TextBox of any kind counts as typing.
    bool typing = Keyboard.FocusedElement is TextBox;
    if (!editor.HasDocument) return false;
    bool splitting = editor.Splitting != null || editor.TapAlong != null;    // while splitting or tapping along, most keys are left alone

    // While tapping along, Space taps the next word before any other rule sees it.
    if (editor.TapAlong != null && key == Key.Space && mods == ModifierKeys.None) { editor.TapNext(); return true; }

    if (mods == ModifierKeys.Control)
    {
      switch (key)
      {
        case Key.P: editor.TogglePlay(); return true;
        case Key.D1: editor.JumpToStart(); return true;
        case Key.D2: editor.JumpToEnd(); return true;
        case Key.D3: CommitDraft(); editor.StartAtPlayhead(); return true;
        case Key.D4: CommitDraft(); editor.EndAtPlayhead(); return true;
        case Key.D: CommitDraft(); editor.SplitSelected(); return true;
        case Key.E: editor.ZoomToSelected(); return true;
        case Key.L: OpenLook(); return true;
        case Key.I: { ShiftPopup().IsOpen = true; return true; }
        case Key.J: { JumpPopup().IsOpen = true; return true; }
        // The bar is hidden before the toggle, so Ctrl+F and Ctrl+H always open it.
        case Key.F: case Key.H: findBar.Visibility = Visibility.Collapsed; ToggleFind(); return true;
        // While typing, Ctrl+Z and Ctrl+Y stay with the text box's own undo.
        case Key.Z when !typing: editor.Undo(); return true;
        case Key.Y when !typing: editor.Redo(); return true;
        case Key.Delete when !typing && !splitting: editor.DeleteSelected(); return true;
        case Key.Left when !typing: editor.StepBoundary(-1); return true;
        case Key.Right when !typing: editor.StepBoundary(1); return true;
      }
      // Other Ctrl keys are left to WPF.
      return false;
    }
    // F3 finds the next match even while typing.
    if (key == Key.F3) { editor.FindNext(findBox.Text); return true; }
    if (typing) return false;
    // Escape cancels a split.
    if (key == Key.Escape && editor.Splitting != null) { editor.Splitting = null; editor.Notify(); return true; }

    if (mods == ModifierKeys.Alt)                // ten frames at a time
    {
      if (key == Key.Left) { editor.StepFrames(-10); return true; }
      if (key == Key.Right) { editor.StepFrames(10); return true; }
      return false;
    }
    if (mods == ModifierKeys.Shift)              // keyframe to keyframe
    {
      if (key == Key.Left) { editor.StepKeyframe(-1); return true; }
      if (key == Key.Right) { editor.StepKeyframe(1); return true; }
      if ((key == Key.Back || key == Key.Delete) && !splitting) { editor.DeleteSelected(); return true; }
      return false;
    }
    // Any other mix of modifiers is left to WPF.
    if (mods != ModifierKeys.None) return false;

    if (key == Key.Left) { editor.StepFrames(-1); return true; }
    if (key == Key.Right) { editor.StepFrames(1); return true; }
    // Enter splits at the chosen point.
    if (editor.Splitting is { } a && key == Key.Enter) { editor.Split(a, editor.SplitAt); return true; }
    // While splitting or tapping along, Enter and Space are taken and do nothing further; other
    // keys go to WPF.
    if (splitting)
      return key == Key.Enter || key == Key.Space;

    switch (key)
    {
      case Key.Space: editor.TogglePlay(); return true;
      case Key.S: editor.ToggleCaption(); return true;
      case Key.R: editor.PlaySelected(); return true;
      case Key.Q: editor.PlayBefore(); return true;
      case Key.W: editor.PlayAfter(); return true;
      case Key.E: editor.PlayFirst(); return true;
      case Key.D: editor.PlayLast(); return true;
      case Key.T: editor.PlayToEnd(); return true;
      case Key.B: editor.TogglePlay(); return true;
      case Key.H: editor.Stop(); return true;
      case Key.Up: case Key.Z: editor.SelectNext(-1); return true;
      case Key.Down: case Key.X: editor.SelectNext(1); return true;
      case Key.G: editor.NextOrCreate(); return true;
      // Enter moves the keyboard into the words box.
      case Key.Enter: FocusText(); return true;
      case Key.A: editor.ScrollTimeline(-1); return true;     // pan the timeline along
      case Key.F: editor.ScrollTimeline(1); return true;
      case Key.C: editor.LeadIn(); return true;
      case Key.V: editor.LeadOut(); return true;
      case Key.Delete: editor.DeleteSelected(); return true;
      default: return false;
    }
  }

  /// Each thing in the actions panel gets a space between it and the next one, and its own line when that's not enough.
  void Add(UIElement element)
  {
    // 8 px to the right and 4 below keep the items apart when the panel wraps.
    if (element is FrameworkElement f) f.Margin = new Thickness(0, 0, 8, 4);
    actions.Children.Add(element);
  }
}
