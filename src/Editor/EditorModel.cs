/*
 * Holds the caption editor's working state and does whatever the view asks of it. Opening goes
 * through Open or one of the two Load overloads, which prepare the video and build a Captions
 * model, then reset the selection, the undo history and the timeline. Every edit runs through
 * Change, which applies it to a clone, pushes the old model onto the undo stack and rebuilds
 * Lines. Playback decodes on a background thread and sends frames back through the dispatcher
 * captured at construction. Saving, video export and timeline thumbnails each carry their own
 * cancellation or generation checks, and the view listens to the events and reads the properties
 * back.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LorlaRa.Engine;

namespace LorlaRa.Editor;

/// <summary>
/// What the editor holds: the video, its captions as the <see cref="Captions"/> model, and where the
/// playhead is. The view binds to this and asks it to do things; it doesn't know anything about files
/// while it's open. Works the way a document editor does: changes wait until you save.
/// </summary>
internal sealed class EditorModel
{
    // ---- The video and its time ---------------------------------------------------------------

    /// <summary>The video being captioned, converted to one the player can always show.</summary>
    public string? VideoPath { get; private set; }
    /// <summary>The file the user chose, kept for the title and the save dialogs.</summary>
    public string? SourcePath { get; private set; }
    /// <summary>
    /// Length of the prepared video in seconds; playhead, caption ends and timeline scrolling are
    /// all clamped against it.
    /// </summary>
    public double Duration { get; private set; }
    /// <summary>
    /// True once SetVideo has run, whether or not there are any captions.
    /// </summary>
    public bool HasDocument => VideoPath is not null;
    /// <summary>The caption file's name, or the video's while there is none.</summary>
    public string Title => FilePath is not null ? Path.GetFileName(FilePath)
        : SourcePath is not null ? Path.GetFileNameWithoutExtension(SourcePath) : "Captions";

    // ---- The captions -------------------------------------------------------------------------

    private Captions captions = new();
    /// <summary>
    /// Null while the captions have no file of their own, which sends Save to the Save As dialog;
    /// .srt maps to Srt and any other caption extension to Ass.
    /// </summary>
    private CaptionFile.Format? fileFormat;
    /// <summary>
    /// Header text kept from a loaded .ass/.ssa file and passed back when writing Ass; cleared once
    /// the captions are saved in another caption format.
    /// </summary>
    private string? assHeader;
    /// <summary>The working copy, in display order. The editor changes <see cref="Captions"/>, never this list.</summary>
    public List<Captions.Line> Lines { get; private set; } = [];
    /// <summary>
    /// Backing field, written directly after an edit when the index only needs clamping, so the
    /// picked words survive.
    /// </summary>
    private int? selection;
    /// <summary>
    /// Choosing a different line clears the picked word groups, because their numbers only mean
    /// something within one caption.
    /// </summary>
    public int? Selection { get => selection; set { if (selection != value) PickedWords.Clear(); selection = value; } }
    /// <summary>Words picked for <see cref="ShowPickedTogether"/>, by group number.</summary>
    public HashSet<int> PickedWords { get; } = [];
    /// <summary>Times of the video speech starts, kept from transcribing.</summary>
    public List<(double Start, double End)> Signing { get; private set; } = [];
    /// <summary>Where a new caption typed from the playhead would start, or null while one line is selected.</summary>
    public double? NewAt { get; set; }
    /// <summary>The words of the line being typed, so every count the screen shows is up to date before Save.</summary>
    public string? TypingText { get; set; }

    /// <summary>What to show for a caption: the unsaved wording if it's the one being typed.</summary>
    public string ShownText(Captions.Line c) => c.Number == Selection ? TypingText ?? c.Text : c.Text;
    /// <summary>The selected caption, if the selection points at a line.</summary>
    public Captions.Line? Selected => Selection is { } i && i >= 0 && i < Lines.Count ? Lines[i] : null;
    /// <summary>The last caption the playhead is inside, if any.</summary>
    public int? LineAtPlayhead
    {
        get
        {
            // The 0.0001 s slack counts a line as under the playhead when float rounding puts its
            // start a hair past it; for example, a start of 2.00005 still matches a playhead of
            // 2.0. The end is exclusive, so a line ending at 5.0 is not found at 5.0.
            int i = Lines.FindLastIndex(l => l.Start <= Playhead + 0.0001 && Playhead < l.End);
            return i >= 0 ? i : null;
        }
    }

    /// <summary>
    /// Reads the field, so it always reflects the current model, including during a caption drag
    /// that changes it in place.
    /// </summary>
    public bool WordTimed => captions.WordTimed;
    /// <summary>
    /// Set by every edit, undo, redo and finished drag, and cleared only when Write saves a caption
    /// format.
    /// </summary>
    public bool Dirty { get; private set; }
    /// <summary>
    /// Non-null while a video is being prepared; it holds the text shown in place of the editor.
    /// </summary>
    public string? Loading { get; private set; }
    public string Message { get; set; } = "";
    /// <summary>
    /// Index of the line whose split panel is open, or null while the panel is closed.
    /// </summary>
    public int? Splitting { get; set; }
    /// <summary>The word the split panel starts at.</summary>
    public int SplitAt { get; set; } = 1;
    /// <summary>
    /// The top of each stack names the action for the Undo and Redo menu items.
    /// </summary>
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;
    public string? UndoName => undo.Count > 0 ? undo.Peek().Name : null;
    public string? RedoName => redo.Count > 0 ? redo.Peek().Name : null;
    /// <summary>
    /// Captured on the thread that builds the model; the playback thread, the frame grabber and the
    /// export progress all post back through it.
    /// </summary>
    private readonly Dispatcher ui = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Each entry is the whole Captions model as it was before the named change, so undoing swaps
    /// models rather than reversing steps.
    /// </summary>
    private readonly Stack<(Captions Before, string Name)> undo = new();
    private readonly Stack<(Captions Before, string Name)> redo = new();
    /// <summary>The playhead time a split was opened at, when a word there was found to split at.</summary>
    public double? SplitTime { get; private set; }
    /// <summary>
    /// Keyed by a line's full text, so an edited line is checked again while an unchanged one costs
    /// a lookup.
    /// </summary>
    private readonly Dictionary<string, bool> typoCache = [];
    /// <summary>
    /// Finished thumbnails by the caller's key, frozen so the render thread can use them.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> thumbs = [];
    /// <summary>
    /// Keys already queued or built, so each thumbnail is asked for once per video, even if its
    /// decode produced nothing.
    /// </summary>
    private readonly HashSet<string> thumbAsked = [];
    /// <summary>Thumbnails wanted but not built yet, newest first.</summary>
    private readonly List<(string Key, double Time)> thumbQueue = [];
    /// <summary>
    /// True while a ThumbWorker loop is running, so Thumb doesn't start a second one.
    /// </summary>
    private bool thumbWorking;
    /// <summary>
    /// Bumped by ResetThumbs; a worker compares it after every await and stops if it changed.
    /// </summary>
    private int thumbGeneration;

    /// <summary>
    /// Subscribes to the global lines-at-once setting for the model's whole lifetime.
    /// </summary>
    public EditorModel()
    {
        // The program settings say how many caption lines are on screen at once. Changing that
        // isn't an edit, so it doesn't go on the undo list; picked words are dropped, tapping
        // along stops without keeping anything, and the screen is redrawn.
        Settings.LinesAtOnceChanged += () =>
        {
            // The numbers of picked groups depend on how the words are laid out, so they are
            // dropped once the layout changes.
            PickedWords.Clear();
            // The tap-along copy was made under the old layout, so it is discarded rather than
            // kept.
            if (TapAlong is not null) FinishTapAlong(keep: false);
            Notify();
        };
    }

    public Captions Captions
    {
        get => captions;
        // Every replacement of the model rebuilds the display list with the current clear-after
        // time, so Lines never lags behind captions.
        private set { captions = value; Lines = value.Lines(ClearAfter); }
    }
    /// <summary>Scroll the timeline a third of its width: back for a negative direction, on for a positive one.</summary>
    public void ScrollTimeline(int direction)
    {
        // Moves by a third of the visible span, clamped so the window neither starts before 0 nor
        // runs past the end. With a 30 s span and a 100 s video, direction 1 moves ViewStart from
        // 0 to 10; if the video were only 25 s long, the upper bound becomes 0 and nothing moves.
        ViewStart = Math.Clamp(ViewStart + direction * Span / 3, 0, Math.Max(0, Duration - Span));
        Notify();
    }

    // ---- Opening ------------------------------------------------------------------------------

    /// <param name="signing">Speech-start markers the caller found; empty to look for a saved file.</param>
    public void Load(VideoItem video, Captions fresh, List<(double Start, double End)> signing,
        double videoEnd)
    {
        // Asks first when there are unsaved edits; declining leaves the open video and captions
        // untouched.
        if (!ConfirmDiscard()) return;
        Stop();
        ClosePanels();
        SetVideo(video);
        // Copy it, so going back to the start page and opening what was just worked on doesn't
        // pick up the changes that were thrown away.
        var copy = fresh.Clone();
        // The count returned is the number of captions dropped for having no time on screen,
        // within the shorter of the transcribed end and the video's length.
        int hidden = copy.PrepareForEditing(ClearAfter, Math.Min(videoEnd, video.Duration));
        Captions = copy;
        // Markers passed in are copied; with none passed, any saved for this video are loaded
        // instead.
        Signing = signing.Count > 0 ? [.. signing] : SigningStore.Load(video.Path);
        FilePath = null;
        fileFormat = null;
        assHeader = null;
        // The first line is selected if there is one, which also clears the picked words.
        Selection = Lines.Count > 0 ? 0 : null;
        NewAt = null;
        // Captions found that never showed are taken out of this working copy (see above), which
        // is a change the file doesn't have yet, so save asks for it to be written.
        Dirty = Lines.Count > 0;
        // The history of the previous document can't apply to this model, so both stacks are
        // emptied.
        undo.Clear();
        redo.Clear();
        // Say what happened, and show the picture at the first caption.
        Message = RemovedNote(hidden);
        ResetTimeline();
        EditorLog.Write($"Opened a transcription of {Path.GetFileName(video.Path)}: {Lines.Count} lines");
        // Seek also stops playback and shows the frame at the first caption, or at 0 with no
        // captions.
        Seek(Lines.FirstOrDefault()?.Start ?? 0);
    }

    /// <summary>
    /// Empty for zero; for one it reads "Removed 1 caption ... without it.", and for more it uses
    /// the plural forms.
    /// </summary>
    public static string RemovedNote(int n) => n == 0 ? "" :
        $"Removed {n} caption{(n == 1 ? "" : "s")} that never showed (no time on screen). Save to keep the file without {(n == 1 ? "it" : "them")}.";

    /// <summary>Show a video in the editor, on the format everything works with.</summary>
    private void SetVideo(VideoItem video)
    {
        // PlayPath is the converted file that is played and grabbed from; Path is the user's file,
        // used for names and folders.
        VideoPath = video.PlayPath; SourcePath = video.Path; Duration = video.Duration;
        VideoWidth = video.Width; VideoHeight = video.Height; FrameRate = video.FrameRate;
        // The previous video's decoders are released before new ones are opened on the new file.
        grabber?.Dispose(); thumbGrabber?.Dispose();
        grabber = new(video.PlayPath);
        // A second decoder just for the thumbnails along the timeline, so they fill in without
        // waiting behind the frames shown at the playhead.
        thumbGrabber = new(video.PlayPath);
        // Thumbnails and any worker still running belong to the previous video, so they are
        // dropped.
        ResetThumbs();
    }

    private void ResetTimeline()
    {
        // A new document starts the timeline at 0, showing up to 30 s.
        ViewStart = 0;
        // A 12 s video shows all 12 s, a 3 s one still gets a 5 s window, and a 100 s one shows 30
        // s.
        Span = Math.Min(30, Math.Max(5, Duration));
    }

    public static readonly string[] CaptionTypes = [".srt", ".ass", ".ssa"];
    /// <summary>
    /// Matched on the lower-cased extension, so ".SRT" counts too.
    /// </summary>
    public static bool IsCaptionFile(string path) => CaptionTypes.Contains(Path.GetExtension(path).ToLowerInvariant());

    public void OpenCaptions(System.Windows.Window owner)
    {
        // Confirmation comes before the dialog, so Open is told the user already agreed.
        if (!ConfirmDiscard()) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a video, its captions (.srt or .ass), or both",
            Filter = "Videos and captions|*.mp4;*.mov;*.m4v;*.mkv;*.webm;*.avi;*.wmv;*.mpg;*.mpeg;*.3gp;*.mts;*.m2ts;*.srt;*.ass;*.ssa|All files|*.*",
            Multiselect = true,
        };
        if (dialog.ShowDialog(owner) != true) return;
        // asked: true stops Open from asking to discard a second time.
        Open(dialog.FileNames, owner, asked: true);
    }

    /// <summary>Open a video, or captions and the video beside them, or both; whatever else is there is ignored.</summary>
    public void Open(IEnumerable<string> paths, System.Windows.Window owner, bool asked = false)
    {
        // Drag-and-drop callers come here without the earlier confirmation, so they are asked
        // here.
        if (!asked && !ConfirmDiscard()) return;
        var files = paths.ToList();
        // Only the first caption file and the first other file are used; the rest of the selection
        // is ignored.
        string? captions = files.FirstOrDefault(IsCaptionFile);
        string? video = files.FirstOrDefault(p => !IsCaptionFile(p));
        // Captions on their own need a video: one with the same name in the same folder, or else
        // one the user picks. Cancelling either returns without a change.
        if (video is null && captions is not null) video = VideoBeside(captions) ?? ChooseVideo(captions, owner);
        if (video is null) return;
        // A video with no captions chosen and none beside it asks for them, or starts with none.
        string? chosenCaptions = captions ?? CaptionsBeside(video);
        if (chosenCaptions is null)
        {
            // Choose returns the index of the button pressed: 0 to choose captions, 1 to start
            // without. Any other value cancels the open.
            int choice = Views.Dialogs.Choose(
                "No captions found for " + Path.GetFileName(video),
                "Choose its .srt or .ass file, or start with no captions and add them while watching.",
                "Choose captions…", "Start with no captions");
            if (choice == 0)
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Captions|*.srt;*.ass;*.ssa",
                    InitialDirectory = Path.GetDirectoryName(video) };
                if (dialog.ShowDialog(owner) != true) return;
                chosenCaptions = dialog.FileName;
            }
            else if (choice != 1) return;
        }
        // Not awaited: the load carries on in the background and reports through Loading, Message
        // and Changed.
        Load(video, chosenCaptions);
    }

    /// <summary>Load the video and its captions in the background, then build the timeline.</summary>
    public async Task Load(string video, string? captionFile)
    {
        // An empty Loaded stands for no caption file, giving an empty cue list below.
        CaptionFile.Loaded source = new();
        if (captionFile is not null)
        {
            // The caption file is read before anything is stopped or replaced, so a file that
            // fails to load leaves the current document as it was and only shows the error.
            try { source = CaptionFile.Load(captionFile); }
            catch (Exception ex) { Message = ex.Message; Notify(); return; }
        }
        Stop();
        Loading = "Opening " + Path.GetFileName(video) + "…"; Notify();
        try
        {
            // The callback updates the loading text when the video has to be converted first.
            var item = await AppModel.PrepareVideo(video, why =>
            {
                Loading = $"Converting {Path.GetFileName(video)} {why}… (only the first time)"; Notify();
            });
            // Panels are closed only after preparation succeeds; a failure leaves the old document
            // in place.
            ClosePanels();
            SetVideo(item);

            var notes = new List<string>();
            int hiddenLines = 0;
            // A file the editor wrote keeps its own word store; any other caption file is
            // imported from its cues.
            if (captionFile is not null && WordStore.Load(source.Text) is { } ours)
            {
                // The returned count is the number of lines with no time on screen that were
                // dropped while reordering.
                hiddenLines = ours.PutLinesInOrder(ClearAfter);
                if (hiddenLines > 0) notes.Add(RemovedNote(hiddenLines));
                Captions = ours;
            }
            else
            {
                // Imported cues that overlap are trimmed to end where the next starts; overlapped
                // counts how many.
                var (timed, overlapped) = Captions.Imported(source.Cues);
                // With no caption file at all, the captions added from here on are timed by word.
                if (captionFile is null) timed.WordTimed = true;
                Captions = timed;
                if (overlapped > 0) notes.Add($"{overlapped} caption{(overlapped == 1 ? "" : "s")} overlapped the next one and now end{(overlapped == 1 ? "s" : "")} where it starts.");
            }
            Signing = SigningStore.Load(video);

            FilePath = captionFile;
            // .ssa falls into the Ass branch along with .ass.
            fileFormat = captionFile is not null
                ? Path.GetExtension(captionFile).Equals(".srt", StringComparison.OrdinalIgnoreCase) ? CaptionFile.Format.Srt : CaptionFile.Format.Ass
                : null;
            assHeader = source.AssHeader;
            Selection = Lines.Count > 0 ? 0 : null;
            NewAt = null;
            // A file loaded unchanged is clean; it becomes dirty only when reordering dropped
            // lines that the file still holds.
            Dirty = hiddenLines > 0;   // Save to write the copy without what never appeared
            undo.Clear();
            redo.Clear();
            Loading = null;
            EditorLog.Write($"Opened {(captionFile is null ? "no caption file" : Path.GetFileName(captionFile))} with {Path.GetFileName(video)}: {Lines.Count} lines, word timing {(WordTimed ? "yes" : "no")}");
            if (captionFile is null) notes.Add("No captions yet: click New (or press G) to add one at the video, then type it.");
            Message = string.Join(" ", notes);
            ResetTimeline();
            // Seek also sends Changed, so the screen picks up everything set above.
            Seek(Lines.FirstOrDefault()?.Start ?? 0);
        }
        catch (Exception ex)
        {
            // Loading is cleared so the view leaves the loading state and shows the message.
            Loading = null; Message = ex.Message; Notify();
        }
    }

    /// <summary>A caption file with the same name beside the video, if there is one.</summary>
    private static string? CaptionsBeside(string video)
    {
        // For a video named clip.mp4, this looks for clip.srt, then clip.ass, then clip.ssa in the
        // same folder.
        string stem = Path.Combine(Path.GetDirectoryName(video) ?? "", Path.GetFileNameWithoutExtension(video));
        // Returns the first that exists, or null when none do.
        return CaptionTypes.Select(e => stem + e).FirstOrDefault(File.Exists);
    }

    /// <summary>A video with the same name beside the captions, if there is one.</summary>
    private static string? VideoBeside(string captions)
    {
        // The same name test in reverse, over the video extensions in this order; the first match
        // wins.
        string stem = Path.Combine(Path.GetDirectoryName(captions) ?? "", Path.GetFileNameWithoutExtension(captions));
        return new[] { ".mp4", ".mov", ".m4v", ".mkv", ".webm", ".avi", ".wmv" }
            .Select(e => stem + e).FirstOrDefault(File.Exists);
    }

    /// <summary>Ask for the video once captions were dropped with none beside them.</summary>
    private static string? ChooseVideo(string captions, System.Windows.Window? owner)
    {
        // Opens in the captions' folder, where the matching video most likely is.
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose the video for " + Path.GetFileName(captions),
            Filter = AppModel.VideoFilter, InitialDirectory = Path.GetDirectoryName(captions) };
        // Null when the dialog is cancelled, which makes Open return without a change.
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Confirm before replacing captions that have unsaved changes. There's no undo of a whole
    /// file, only of edits made since, so this is the one chance to say no.
    /// </summary>
    public bool ConfirmDiscard() =>
        !Dirty || Lines.Count == 0 ||
        Views.Dialogs.Ask("Replace the captions in the editor?",
            "The captions there now have changes that aren't saved.", "Replace");

    // Playback lives in the app model, but the editor needs to know its state, especially whether
    // it has actually started: anything driving the timeline should ignore clock time until then.
    private VideoPlayer? player;
    /// <summary>
    /// Decoder for the frame at the playhead, rebuilt for each video.
    /// </summary>
    private FrameGrabber? grabber;
    private FrameGrabber? thumbGrabber;
    /// <summary>
    /// Cancels the frame decode of the previous seek when a newer seek or playback starts.
    /// </summary>
    private CancellationTokenSource? frameCancel;
    public bool Playing { get; private set; }
    public bool PlayingCaption { get; private set; }
    /// <summary>
    /// True from Play until the player's Started callback; the view is told to ignore the reported
    /// position during this time.
    /// </summary>
    public bool Starting { get; private set; }
    public double Playhead { get; private set; }
    /// <summary>
    /// The 1920x1080 and 30 fps defaults hold only until the first video is set; exports and Ass
    /// headers use these values.
    /// </summary>
    public int VideoWidth { get; private set; } = 1920;
    public int VideoHeight { get; private set; } = 1080;
    public double FrameRate { get; private set; } = 30;
    /// <summary>How many seconds the timeline shows.</summary>
    public double Span { get; set; } = 30;
    /// <summary>
    /// When tapping along to the words as the video plays: the line being worked on, the word it's
    /// waiting on next, and the copy of the words being timed, which only replaces the captions
    /// if it's kept. Null while not tapping.
    /// </summary>
    public (int Line, int Next, Captions Work)? TapAlong { get; private set; }

    public void TogglePlay()
    {
        // Playing from null starts at the playhead, or at 0 when the playhead is at the end.
        if (Playing) Stop();
        else Play(null, null);
    }

    public void Play(double? start, double? end, double rate = 1, Action? onEnd = null)
    {
        // Read once, so the playback thread keeps the path it started with even if another video
        // is loaded.
        string? path = VideoPath;
        if (path is null) return;
        // Stopping first ends any earlier player; with tap-along running it ends tapping instead.
        Stop();
        frameCancel?.Cancel();      // don't leave a sharper frame racing the box we're showing now
        // A playhead within 0.05 s of the end restarts from 0. In a 60 s video, a playhead at
        // 59.97 plays from 0, while one at 59.9 plays on from there.
        double from = start ?? (Playhead >= Duration - 0.05 ? 0 : Playhead);
        var p = new VideoPlayer();
        // Until the clock has actually moved, the position doesn't reflect the start point
        // (it briefly reports near the end of the previous file), so ignore it then.
        p.Started += () => ui.BeginInvoke(() => { if (player == p) { Starting = false; Notify(); } });
        player = p;
        Playing = true; Starting = true; Notify();
        // These two are touched only by the decoding thread and by the posted lambda through
        // Volatile and Interlocked, so there is at most one frame waiting in the dispatcher queue.
        long last = 0;
        int pending = 0;
        var thread = new Thread(() =>
        {
            try
            {
                // Blocks this background thread until the range ends or the player is cancelled.
                p.Play(path, from, end, frame =>
                {
                    long now = Stopwatch.GetTimestamp();
                    // the playhead only needs ~30 updates a second, so drop the frames the screen
                    // can't show anyway instead of queueing a GPU upload for each of them. Only one
                    // new frame is queued at a time: the decoder can outrun the screen for several
                    // seconds, and every queued frame is a render thread upload.
                    if (Stopwatch.GetElapsedTime(last, now).TotalSeconds < 0.03 ||
                        Interlocked.Exchange(ref pending, 1) == 1) return;
                    last = now;
                    // pending is cleared before the staleness check, so frames keep flowing even
                    // when this one is dropped.
                    ui.BeginInvoke(() => { Volatile.Write(ref pending, 0); if (player != p) return; ShowPicture(frame); Playhead = frame.Time; Notify(); });
                }, rate);
            }
            catch (Exception) { /* a bad video file just stops early */ }
            // Runs once playback ends for any reason; a player already replaced leaves the state
            // alone.
            ui.BeginInvoke(() =>
            {
                if (player != p) return;
                player = null; Playing = false; PlayingCaption = false; Starting = false;
                // A ranged play leaves the playhead exactly at its end rather than at the last
                // frame shown.
                if (end is { } e) Playhead = e;
                // Called before Changed, so tap-along can finish while the state is still
                // consistent.
                onEnd?.Invoke();
                Notify();
            });
        }) { IsBackground = true, Name = "Editor playback" };
        thread.Start();
    }

    public void PlaySelected()
    {
        var l = Selected; if (l is null) return;
        // The caption's times are clamped into the video, so a caption starting below 0 or ending
        // past the end still plays.
        Play(Math.Max(0, l.Start), Math.Min(Duration, l.End));
        // Play starts by calling Stop, which clears PlayingCaption, so the flag has to be set
        // after it.
        PlayingCaption = true; Notify();    // set after Play, which clears all the playback flags
    }

    /// <summary>Play or stop the selected line, from the playhead if it's inside it, else from its start.</summary>
    public void ToggleCaption()
    {
        if (Playing) { Stop(); return; }
        var line = Selected;
        if (line is null) { TogglePlay(); return; }
        // The 0.05 s margins treat a playhead sitting on either edge as outside, which replays the
        // line from its start.
        if (Playhead > line.Start + 0.05 && Playhead < line.End - 0.05)
        {
            Play(Playhead, Math.Min(Duration, line.End));
            PlayingCaption = true; Notify();
        }
        else PlaySelected();
    }

    public void Stop()
    {
        // While tapping along, stopping keeps the times tapped so far; FinishTapAlong clears
        // TapAlong before calling Stop again, so the second call goes on to cancel the player.
        if (TapAlong is not null) { FinishTapAlong(keep: true); return; }
        player?.Cancel();
        player = null;
        // Changed is raised only when a flag actually changes, so repeated stops stay quiet.
        if (Playing || Starting || PlayingCaption)
        {
            Playing = false; Starting = false; PlayingCaption = false;
            Notify();
        }
    }

    /// <summary>
    /// async void: callers don't wait for the picture, only for the playhead, which is set before
    /// the first await.
    /// </summary>
    public async void Seek(double time)
    {
        Stop();
        // Math.Max keeps the upper bound non-negative while Duration is still unknown.
        Playhead = Math.Clamp(time, 0, Math.Max(Duration, 0));
        Notify();
        // Kept in a local so a video switched mid-decode can be recognised when the frame comes
        // back.
        var g = grabber;
        if (g is null) return;
        frameCancel?.Cancel();
        // A quick approximate frame is shown while the exact one is decoded; a newer seek
        // cancels both, so only the latest position ends up on screen.
        var cancel = frameCancel = new CancellationTokenSource();
        var f = await g.Frame(Playhead, cancel.Token, approx => ui.BeginInvoke(() =>
        {
            if (!cancel.IsCancellationRequested) ShowPicture(approx);
        }));
        // The exact frame is shown only if no newer seek has started and the video hasn't changed.
        if (f is not null && !cancel.IsCancellationRequested && grabber == g) ShowPicture(f);
    }

    /// <summary>The frame being shown at the playhead, as far as there is one yet.</summary>
    public WriteableBitmap? Frame { get; private set; }

    /// <summary>Move the playhead while dragging the timeline. Uses the cached frame while it's loading.</summary>
    public void Scrub(double time) => Seek(time);

    /// <summary>Show a picture from the decoder, drawing into the same bitmap while the size stays the same.</summary>
    private void ShowPicture(VideoFrame f)
    {
        Frame = DrawFrame(Frame, f);
        // Raised for both a new bitmap and a redraw into the old one, so the view repaints.
        FrameChanged?.Invoke();
    }

    /// <summary>Draws a frame into the bitmap, or into a new one when there is none of its size.</summary>
    internal static WriteableBitmap DrawFrame(WriteableBitmap? bitmap, VideoFrame f)
    {
        // Frames wider than 1280 pixels are brought down; smaller ones are drawn as they came.
        if (f.Width > 1280) f = f.Scaled(1280, int.MaxValue);
        // New picture, new pixel size: replace it. Same size: draw the new frame into the
        // existing bitmap, keeping it rather than dropping it as regenerated.
        if (bitmap is null || bitmap.PixelWidth != f.Width || bitmap.PixelHeight != f.Height)
            bitmap = new WriteableBitmap(f.Width, f.Height, 96, 96, PixelFormats.Bgra32, null);
        // Written with the frame's own stride, so row padding in the decoder's buffer is skipped.
        bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, f.Width, f.Height), f.Pixels, f.Stride, 0);
        return bitmap;
    }

    /// <summary>
    /// Every state change ends up here; the view reads everything back on this event.
    /// </summary>
    public void Notify() => Changed?.Invoke();

    // Stepping a single frame. Needs a video loaded and the player paused (it already is while editing).
    public void StepFrames(int frames) => Seek(Playhead + frames / FrameRate);

    /// <summary>Play the half second before the selected caption.</summary>
    public void PlayBefore() { if (Selected is { } c) Play(Math.Max(0, c.Start - 0.5), c.Start); }
    /// <summary>Play the half second after the selected caption.</summary>
    public void PlayAfter() { if (Selected is { } c) Play(c.End, Math.Min(Duration, c.End + 0.5)); }
    /// <summary>Play the first half second of the selected caption.</summary>
    public void PlayFirst() { if (Selected is { } c) Play(c.Start, Math.Min(c.End, c.Start + 0.5)); }
    /// <summary>Play the last half second of the selected caption.</summary>
    public void PlayLast() { if (Selected is { } c) Play(Math.Max(c.Start, c.End - 0.5), c.End); }
    /// <summary>Play from the selected caption to the end of the video.</summary>
    public void PlayToEnd() { if (Selected is { } c) Play(c.Start, null); }

    // And by keyframes (the moments the video itself can jump to), snapping to the next one the
    // video's own time says is there rather than guessing where it is.
    public async void StepKeyframe(int direction)
    {
        var g = grabber; if (g is null) return;
        double now = Playhead;
        double? keyframe = direction < 0
            ? await g.KeyframeBefore(Math.Max(0, now - 0.5 / FrameRate))
            : await g.KeyframeAfter(now + 0.5 / FrameRate, Duration);
        // Nothing happens when the grabber finds no keyframe in that direction.
        if (keyframe is { } at) Seek(at);
    }

    /// <summary>Move the playhead to the nearest caption start or end before (-1) or after (+1) it.</summary>
    public void StepBoundary(int direction)
    {
        // Every start and end, sorted; duplicates from touching captions do no harm.
        var edges = Lines.SelectMany(c => new[] { c.Start, c.End }).Order().ToList();
        // Half a frame of slack, so an edge the playhead is already on is passed over.
        double eps = 0.5 / FrameRate;
        if (direction < 0)
        {
            // -1 stands for no edge found, since real edges are never negative. With edges 1, 2, 4
            // and the playhead at 2.0, back goes to 1 and forward to 4.
            double t = edges.LastOrDefault(t => t < Playhead - eps, -1);
            if (t >= 0) Seek(t);
        }
        if (direction > 0)
        {
            double t = edges.FirstOrDefault(t => t > Playhead + eps, -1);
            if (t >= 0) Seek(t);
        }
    }

    /// <summary>The caption style changed: keep it in the settings and rebuild the lines shown.</summary>
    public void StyleChanged() { Settings.Current.Save(); Lines = Captions.Lines(ClearAfter); Notify(); }

    // ---- Selection ----------------------------------------------------------------------------

    /// <summary>Jump the playhead to the start (or just before the end) of the selected caption.</summary>
    public void JumpToStart() { if (Selected is { } c) Seek(c.Start); }
    /// <summary>
    /// One frame before the end, never before the start: with a 4.0 s end at 25 fps it lands on
    /// 3.96, inside the caption.
    /// </summary>
    public void JumpToEnd() { if (Selected is { } c) Seek(Math.Max(c.Start, c.End - 1.0 / FrameRate)); }

    /// <summary>Choose a caption. With <paramref name="seek"/> the playhead moves to its start.</summary>
    public void Select(int? n, bool seek = true)
    {
        // Choosing a line ends any new caption being typed at the playhead.
        NewAt = null;
        // An index outside the list clears the selection instead of keeping a stale one.
        Selection = n is { } i && i >= 0 && i < Lines.Count ? i : null;
        Notify();
        // The seek happens after Changed, so the view shows the new selection before the frame
        // arrives.
        if (seek && Selected is { } line) Seek(line.Start);
    }

    public void SelectNext(int delta)
    {
        if (Lines.Count == 0) return;
        // With a selection, the next line is clamped into the list. Without one, forward picks the
        // first line starting at or after the playhead (or the last line), and backward picks the
        // first line.
        int i = Selection is { } cur ? Math.Clamp(cur + delta, 0, Lines.Count - 1)
            : delta > 0 ? Lines.FindIndex(l => l.Start >= Playhead) is var x && x >= 0 ? x : Lines.Count - 1 : 0;
        Select(i, seek: true);
    }

    /// <summary>Point the selection at the caption that starts at this time (a line can move while it's edited).</summary>
    private void SelectLine(double start)
    {
        // The 2 ms tolerance finds a line again after its start has passed through rounding in the
        // model.
        int i = Lines.FindIndex(l => Math.Abs(l.Start - start) < 0.002);
        // Otherwise the last line starting before that time is used, and with none, the first line
        // if any.
        if (i < 0) i = Lines.FindLastIndex(l => l.Start <= start);
        Selection = i < 0 ? (Lines.Count > 0 ? 0 : null) : i;
    }

    // ---- Spelling checks ------------------------------------------------------------------------

    public bool HasTypo(string text)
    {
        // Repeat questions for the same text are answered from the cache and never reach Spelling
        // again.
        if (typoCache.TryGetValue(text, out bool cached)) return cached;
        bool typo = Spelling.HasTypo(text);
        typoCache[text] = typo;
        return typo;
    }

    /// <summary>
    /// Checks every line on each read, which the cache keeps cheap.
    /// </summary>
    public int TypoCount => Lines.Count(l => HasTypo(l.Text));

    public void ForgetSpelling() => typoCache.Clear();

    public void NextTypo()
    {
        // Clearing first means words accepted or edited since the last search are judged again.
        typoCache.Clear();          // pick up edits made since the last look
        if (Lines.Count == 0) return;
        int start = Selection ?? -1;
        for (int step = 1; step <= Lines.Count; step++)
        {
            int i = (start + step) % Lines.Count;
            if (HasTypo(Lines[i].Text)) { Select(i, seek: true); return; }
        }
    }

    // ---- Changing ----------------------------------------------------------------------------

    private void Change(string name, Action<Captions> body)
    {
        // The model held before the edit goes onto the undo stack as it is; the edit itself only
        // touches the clone.
        var before = Captions;
        var after = this.Captions.Clone();
        body(after);
        // An edit that changes nothing leaves no undo step and doesn't mark the captions dirty.
        if (after.Same(before)) return;
        // The old list and selection are kept only for the log entry below.
        var shown = Lines; int? at = Selection;
        Captions = after; Dirty = true;
        // Any new edit makes the redo history meaningless, so it is dropped.
        undo.Push((before, name)); redo.Clear();
        EditorLog.Change(name, at, shown, Lines);
        // A change can leave the selection past the end (the last line split or deleted)
        if (Selection >= Lines.Count) selection = Lines.Count > 0 ? Lines.Count - 1 : null;
        Notify();
    }

    public void Undo()
    {
        if (undo.Count == 0) return;
        var (before, name) = undo.Pop();
        // The current model goes on the other stack under the same name, so Redo can put it back.
        redo.Push((Captions, name));
        Restore(before, "Undo " + name);
    }

    public void Redo()
    {
        if (redo.Count == 0) return;
        var (after, name) = redo.Pop();
        undo.Push((Captions, name));
        Restore(after, "Redo " + name);
    }

    private void Restore(Captions c, string what)
    {
        var shown = Lines; int? at = Selection;
        // Undo and redo always mark the captions dirty, even when they land back on what was
        // saved.
        Captions = c; Dirty = true;
        EditorLog.Change(what, at, shown, Lines);
        // Clamped through the field, as in Change, so the picked words are kept.
        if (Selection >= Lines.Count) selection = Lines.Count > 0 ? Lines.Count - 1 : null;
        Notify();
    }

    /// <summary>Change the selected line, as an edit made to a copy of the captions.</summary>
    private void ChangeSelected(string name, Action<Captions, Segment> body)
    {
        if (Selected is not { } line) return;
        // The segment is taken from the displayed line and handed to the edit on the copy, where
        // it picks out the same caption.
        Change(name, c => body(c, line.Seg));
    }

    /// <summary>An empty wording removes the caption (through undo, like any other cut).</summary>
    public void SetText(int n, string text)
    {
        if (n < 0 || n >= Lines.Count) return;
        var seg = Lines[n].Seg;
        // Text with no tokens, whitespace only for example, deletes the line instead of saving an
        // empty caption.
        if (Captions.Tokens(text).Count == 0)
        {
            Change("Delete Caption", c => c.Delete(seg));
            return;
        }
        // Stored trimmed, so leading and trailing spaces never reach the file.
        Change("Edit Text", c => c.SetText(seg, text.Trim()));
    }

    /// <summary>Add the caption being typed at the playhead, then select it.</summary>
    public void AddNew(string text)
    {
        if (NewAt is not { } at) return;
        // Cleared first, so whatever happens below, the editor isn't left typing a new caption.
        NewAt = null;
        if (Captions.Tokens(text).Count == 0) { Notify(); return; }
        // The new caption starts at the remembered time, not at wherever the playhead has moved
        // since.
        Change("Add Caption", c => c.AddLine(text.Trim(), at, ClearAfter));
        // Selects the caption just added by finding it again from its start.
        SelectLine(at);
        Notify();
    }

    // Timing, in seconds, of the selected caption.
    public void SetDuration(double d) { if (Selected is { } c) SetEnd(c.Start + Math.Max(MinLength, d)); }
    public const double MinLength = 0.3;

    /// <summary>
    /// Starts below 0 are raised to 0; the model settles how the change touches neighbouring lines.
    /// </summary>
    public void SetStart(double t) => ChangeSelected("Change Start", (c, s) => c.SetStart(s, Math.Max(0, t), ClearAfter));
    /// <summary>
    /// Ends are capped at the video's length, but never below MinLength, so a short or not yet
    /// known duration still lets a 0.3 s caption stand.
    /// </summary>
    public void SetEnd(double t) => ChangeSelected("Change End", (c, s) => c.SetEnd(s, Math.Min(t, Math.Max(Duration, MinLength)), ClearAfter));
    /// <summary>
    /// Lead-in and lead-out each move the edge 0.2 s outward, going through the same clamps.
    /// </summary>
    public void LeadIn() { if (Selected is { } c) SetStart(c.Start - 0.2); }
    public void LeadOut() { if (Selected is { } c) SetEnd(c.End + 0.2); }
    public void StartAtPlayhead() => SetStart(Playhead);
    public void EndAtPlayhead() => SetEnd(Playhead);

    /// <summary>Select next caption, or if there is none, start a new one at the end of this one.</summary>
    public void NextOrCreate()
    {
        // Moves to the next line when there is one.
        if (Selection is { } i && i + 1 < Lines.Count) { Select(i + 1, seek: true); return; }
        Captions.Line? last = Selected ?? Lines.LastOrDefault();
        // Otherwise the new caption starts where the current (or last) caption ends, or at the
        // playhead when there are no captions at all.
        double at = last?.End ?? Playhead;
        // Nothing is started within MinLength of the end: in a 60 s video, a last caption ending
        // at 59.8 leaves no room, since 59.8 ≥ 59.7.
        if (at >= Duration - MinLength) return;
        Selection = null;
        NewAt = at;
        Seek(at);   // moving off the line being edited saves it; the caption is added after the change
    }

    /// <summary>Add a new caption at the playhead, without touching the selected one.</summary>
    public void AddAtPlayhead()
    {
        // Setting Selection clears the picked words as well.
        Selection = null;               // the next key press types the new caption, not into the current line
        NewAt = Playhead;
        Notify();
    }

    /// <summary>
    /// What a shift applies to (the menu lists the three in this order). <see cref="SelectedOnward"/>
    /// moves the selected caption and every caption after it.
    /// </summary>
    public enum ShiftScope { All, SelectedOnward, Selected }

    /// <summary>What the shift menu calls each scope.</summary>
    public static string ScopeTitle(ShiftScope s) => s switch
    {
        ShiftScope.All => "All captions",
        ShiftScope.SelectedOnward => "Selected caption and after",
        _ => "Selected caption only",
    };

    public void ShiftAll(double d, ShiftScope scope = ShiftScope.All)
    {
        // With nothing selected, the non-All scopes shift from the first caption.
        int from = scope == ShiftScope.All ? 0 : Selection ?? 0;
        if (scope == ShiftScope.Selected && Selected is { } line)
        {
            // One line moved as a block, keeping its length.
            Change("Shift Times", c => c.SetBlock(line.Seg, line.Seg.Start + d, line.End + c.Offset + d, ClearAfter));
            return;
        }
        // A null end index hands the upper bound to Shift itself.
        Change("Shift Times", c => c.Shift(from, null, d, ClearAfter));
    }

    /// <summary>Separate the selected caption's words into two captions at the playhead.</summary>
    public void SplitSelected()
    {
        // A single-word caption can't be split.
        if (Selected is not { } c || c.Seg.Count <= 1) return;
        // The playhead is used only when it is more than 0.15 s inside the caption; otherwise the
        // midpoint is. For a caption from 10 to 12 s, a playhead at 10.1 splits at 11.
        double at = c.Start + 0.15 < Playhead && Playhead < c.End - 0.15 ? Playhead : (c.Start + c.End) / 2;
        // Segment and time are captured before the change and applied to the copy.
        Change("Split Caption", x => x.SplitAt(c.Seg, at, ClearAfter));
    }

    // ---- Splitting ------------------------------------------------------------------------------

    /// <summary>Separate this caption's words at the word chosen in the split panel.</summary>
    public void Split(int n, int k)
    {
        if (n < 0 || n >= Lines.Count) return;
        var seg = Lines[n].Seg;
        // When OpenSplit found a word at the playhead, the split also uses that time; otherwise
        // the model chooses the time itself.
        if (SplitTime is { } t) Change("Split Caption", c => c.Split(seg, k, t, ClearAfter));
        else Change("Split Caption", c => c.Split(seg, k, ClearAfter));
        Splitting = null;
        // The first half keeps index n and stays selected after the split.
        Selection = n;
        Notify();
    }

    /// <summary>Put the selected caption back together with the one after it.</summary>
    public void JoinWithNext()
    {
        // The last line has nothing after it to join with.
        if (Selection is not { } i || i + 1 >= Lines.Count) return;
        var seg = Lines[i].Seg;
        Change("Join Captions", c => c.JoinWithNext(seg));
    }

    public void DeleteSelected()
    {
        if (Selection is not { } i || i >= Lines.Count) return;
        var seg = Lines[i].Seg;
        Change("Delete Caption", c => c.Delete(seg));
        // The index is kept, so the next line moves into the selection; after deleting the last
        // line it falls back one place, and with nothing left it is cleared.
        Selection = Lines.Count > 0 ? Math.Min(i, Lines.Count - 1) : null;
        Notify();
    }

    public void SetColor(string? hex) => ChangeSelected("Change Color", (c, s) => c.SetColor(s, hex));

    /// <summary>
    /// Move a caption to where it is shown on screen. The times given are on-screen times, so
    /// the captions' offset is added to them before they're stored.
    /// </summary>
    public void MoveBlock(int n, double start, double end, string name)
    {
        if (n < 0 || n >= Lines.Count) return;
        var seg = Lines[n].Seg;
        // The start is kept in [0, Duration - MinLength], and the end is at least MinLength after
        // it but no later than the video's end.
        double s = Math.Clamp(start, 0, Math.Max(0, Duration - MinLength));
        // With a 60 s video, start 59.9 and end 61, s becomes 59.7 and e 60.
        double e = Math.Min(Math.Max(end, s + MinLength), Math.Max(Duration, s + MinLength));
        Change(name, c => c.SetBlock(seg, s + c.Offset, e + c.Offset, ClearAfter));
        // The selection follows the moved line using the on-screen start, which is how Lines shows
        // it.
        SelectLine(s);
        Notify();
    }

    /// <summary>Select the next caption that holds a word or phrase.</summary>
    public void FindNext(string find)
    {
        if (find.Length == 0 || Lines.Count == 0) return;
        // Searching starts after the selection and wraps once, the same way NextTypo does;
        // matching ignores case.
        int start = Selection ?? -1;
        for (int step = 1; step <= Lines.Count; step++)
        {
            int i = (start + step) % Lines.Count;
            if (Lines[i].Text.Contains(find, StringComparison.OrdinalIgnoreCase))
            { Select(i, seek: true); return; }
        }
        // The message appears only after every line has been checked.
        Message = "\"" + find + "\" isn't in the captions."; Notify();
    }

    /// <summary>How often a word or phrase occurs in the captions.</summary>
    public int Matches(string find) => captions.Matches(find);

    public int ReplaceAll(string find, string replacement)
    {
        int count = 0;
        // The count is set inside the change; when no match is found, Change records nothing and 0
        // is returned.
        Change("Replace All", c => count = c.ReplaceAll(find, replacement));
        return count;
    }

    /// <summary>The selected caption's word groups, as word positions within the caption.</summary>
    public List<(int Lo, int Hi)> WordGroups(Captions? c = null)
    {
        // An empty list means there is no selected line, or the line isn't found in the model
        // being asked about.
        if (Selected is not { } line) return [];
        var captions = c ?? this.Captions;
        // The segment is looked up by Id in the given model, which can be the tap-along copy,
        // since positions may differ there.
        var seg = captions.Segments.FirstOrDefault(s => s.Id == line.Seg.Id, new Segment(-1, 0, 0, ""));
        if (seg.Id < 0) return [];
        // Subtracting the segment's Id makes the positions relative to the caption; the pick
        // methods add it back to index Captions.Words.
        return captions.Groups(seg.Lo, seg.Hi).Select(g => (g.From - seg.Id, g.To - seg.Id)).ToList();
    }

    /// <summary>
    /// Word timing needs a word-timed model, a style that isn't lines-at-once, and a selected
    /// caption with at least two words.
    /// </summary>
    public bool CanTimeWords => WordTimed && !Settings.Current.LinesAtOnce && Selected?.Seg.Count > 1;

    /// <summary>Zoom the timeline onto the selected caption.</summary>
    public void ZoomToSelected()
    {
        if (Selected is not { } c) return;
        // A little context either side, but not enough to lose the rest of the timeline
        Span = Math.Min(Math.Max(3, c.Duration * 1.6 + 1), Math.Max(3, Duration));
        // Centres the caption in the window, clamped to the video: a 2 s caption at 10 s in a 4.2
        // s span starts the view at 8.9.
        ViewStart = Math.Clamp(c.Start - (Span - c.Duration) / 2, 0, Math.Max(0, Duration - Span));
        Notify();
    }

    public void SetWordTime(int n, int k, double t)
    {
        if (n < 0 || n >= Lines.Count) return;
        var seg = Lines[n].Seg;
        // The time given is on screen; adding the offset turns it into the model's stored time.
        Change("Move Word", c => c.SetWordTime(seg, k, t + c.Offset, ClearAfter));
    }

    /// <summary>Pick a word group (click again to de-select).</summary>
    public void TogglePick(int group)
    {
        // Remove fails when the group wasn't picked, and then it is added.
        if (!PickedWords.Remove(group)) PickedWords.Add(group);
        Notify();
    }

    /// <summary>Merge the first ... last picked groups into one block, same timing.</summary>
    public void ShowPickedTogether()
    {
        if (Selected is not { } line || PickedWords.Count < 2) return;
        var groups = WordGroups();
        // The range check covers a pick left over from before the groups changed.
        if (PickedWords.Max() >= groups.Count) return;
        // Every group between the first and last picked ones is included, picked or not.
        int lo = groups[PickedWords.Min()].Lo + line.Seg.Id, hi = groups[PickedWords.Max()].Hi + line.Seg.Id;
        PickedWords.Clear();
        Change("Show Together", c => c.Join(lo, hi));
    }

    public void ShowPickedApart()
    {
        if (Selected is not { } line || PickedWords.Count != 1) return;
        // Group positions are relative to the caption, so the segment's Id is added to get word
        // indexes. The range check covers a pick left over from before the groups changed.
        var groups = WordGroups();
        if (PickedWords.First() >= groups.Count) return;
        var g = groups[PickedWords.First()];
        int offset = line.Seg.Id;
        PickedWords.Clear();
        Change("Show One by One", c => c.Separate(g.Lo + offset, g.Hi + offset, line.Seg, ClearAfter));
    }

    public void TogglePickedNewScreen()
    {
        if (Selected is not { } line || PickedWords.Count != 1) return;
        int p = PickedWords.First();
        // Group 0 starts the caption's first screen anyway, so there's nothing to toggle; the range
        // check covers a pick left over from before the groups changed.
        var groups = WordGroups();
        if (p <= 0 || p >= groups.Count) return;                 // the first group already starts a screen
        int i = groups[p].Lo + line.Seg.Id;
        // Turns the mark on unless it's already on; an unset mark counts as off.
        bool on = Captions.Words[i].B != true;
        PickedWords.Clear();
        Change(on ? "New Screen" : "Same Screen", c => c.SetNewScreen(i, on));
    }

    /// <summary>Whether the picked group is marked to start its own screen.</summary>
    public bool PickedStartsScreen
    {
        get
        {
            if (Selected is not { } line || PickedWords.Count != 1) return false;
            int p = PickedWords.First();
            if (p <= 0) return false;
            var groups = WordGroups();
            // The range check covers a pick left over from before the groups changed.
            return p < groups.Count && Captions.Words[groups[p].Lo + line.Seg.Id].B == true;
        }
    }

    /// <summary>All this caption's words show from the start, or each when it's time to say that one.</summary>
    public void SpreadWords(bool evenly)
    {
        if (Selected is not { } line) return;
        // true spreads the words out one by one; false shows all the words at once.
        Change(evenly ? "Words One by One" : "All Words at Once", c => c.SpreadWords(line.Seg, evenly, ClearAfter));
    }

    // --- Tapping along while the video plays ------------------------------------------------

    public void StartTapAlong()
    {
        // Needs a selected line that can be word-timed.
        if (!CanTimeWords || Selection is not { } n || Selected is not { } line) return;
        PickedWords.Clear();
        // Zooms onto the caption so the taps can be seen landing.
        ZoomToSelected();
        // Start a little before the caption, at half speed, so times can be caught up with;
        // stopping after the caption ends (wherever that falls at the rate it's heard).
        Play(Math.Max(0, line.Start - 0.6), Math.Min(Duration, line.End + MinLength), rate: 0.5,
             onEnd: () => { if (TapAlong is not null) FinishTapAlong(keep: true); });   // heard all the way through
        // Set only after Play, because Play calls Stop, which would finish a TapAlong that was
        // already set.
        TapAlong = (n, 0, this.Captions.Clone()); Notify();
    }

    /// <summary>Time the next word group of the line being tapped at the playhead.</summary>
    public void TapNext()
    {
        // A line index that no longer exists ends the tap silently.
        if (TapAlong is not (var line, var i, var work) || line >= Lines.Count) return;
        int id = Lines[line].Seg.Id;
        // Working on a copy, like everything else worth undoing: the caption being timed doesn't
        // change until it's kept.
        var seg = work.Segments.FirstOrDefault(s => s.Id == id, new Segment(-1, 0, 0, ""));
        // The caption is gone from the copy, so tapping is abandoned with nothing kept.
        if (seg.Id < 0) { FinishTapAlong(keep: false); return; }
        var groups = work.Groups(seg.Lo, seg.Hi);
        // Each tap sets the first word of the next group to the playhead, converted to stored time
        // by adding the copy's offset.
        if (i < groups.Count) { work.SetWordTime(seg, groups[i].From - seg.Id, Playhead + work.Offset, ClearAfter); i++; }
        TapAlong = (line, i, work);
        // After the last group is timed, the result is kept at once, without waiting for playback
        // to end.
        if (i >= groups.Count) FinishTapAlong(keep: true);   // all timed: keep and stop
        else Notify();
    }

    /// <summary>Keep the words being timed, or put them back, and stop.</summary>
    public void FinishTapAlong(bool keep)
    {
        // Cleared before Stop, which would otherwise call back here to finish the tap again.
        var t = TapAlong; TapAlong = null;
        Stop();
        // Cancel costs nothing, so it's back to where tapping started. Kept, it's one undoable
        // change, and only if any word was timed.
        if (keep && t is (_, var i, var work) && i > 0)
        {
            // The tapped words are cloned into the change, so the undo snapshot doesn't share word
            // objects with the working copy.
            Change("Time Words", c => { c.Words = work.Words.Select(w => w.Clone()).ToList(); c.FixedLines = work.FixedLines; });
        }
        Notify();
    }

    // ---- Finding the breaks ---------------------------------------------------------------------

    public void OpenSplit()
    {
        // The panel opens only for a selected caption with at least two words.
        if (Selection is not int i || i >= Lines.Count || Lines[i].Seg.Count <= 1) return;
        Stop();
        var seg = Lines[i].Seg;
        // Finds the word under the playhead, if the playhead is inside one.
        int? k = this.Captions.SplitWord(seg, Playhead, ClearAfter);
        SplitTime = k is not null ? Playhead : null;
        // With no word found, the panel starts at half the word count, and at least 1: five words
        // start it at 2.
        SplitAt = k ?? Math.Max(1, seg.Count / 2);
        Splitting = i;
        Notify();
    }

    public void ClosePanels()
    {
        // Tapping closed by a panel change throws away what was tapped.
        if (TapAlong is not null) FinishTapAlong(keep: false);
        if (Splitting is not null) Splitting = null;
    }

    // ---- Where the captions are on screen ---------------------------------------------------------

    /// <summary>
    /// Move the captions somewhere: to one of the spots Captions uses for videos, or where
    /// they're dragged to (<see cref="Position.Custom"/>, with the height of their middle).
    /// Like any change, it can be undone; choosing a spot also becomes the program's preferred
    /// spot, where the next video's captions start.
    /// </summary>
    public void SetPosition(Position p, double? height = null)
    {
        // The position is an undoable change; the height is changed only when one is given.
        Change("Move Captions", c => { c.Position = p; if (height is { } h) c.Height = h; });
        // The height of the middle belongs to Custom; the chosen spot on its own is a preference.
        Settings.Current.CaptionsPosition = p;
        if (height is { } heightOf) Settings.Current.CaptionsHeight = heightOf;
        Settings.Current.Save();
    }

    // Dragging the captions in the player: one undo when the drag is let go, not one per pixel.
    private Captions? dragBefore;

    public void DragCaptions(double height)
    {
        // The snapshot is taken once, on the first move of a drag.
        dragBefore ??= Captions.Clone();
        // Edits the live model in place without going through Change, so dragging doesn't fill the
        // undo stack or rebuild Lines on every move.
        captions.Position = Position.Custom;
        captions.Height = height;
        Notify();
    }

    public void DragCaptionsEnded()
    {
        var before = dragBefore;
        // A release with no drag before it does nothing.
        if (before is null) return;
        dragBefore = null;
        // A drag that ends where it began leaves no undo step.
        if (Captions.Same(before)) return;
        Dirty = true;
        // The whole drag becomes one undo step with its before snapshot; redo is cleared as after
        // any other edit.
        undo.Push((before, "Move Captions"));
        redo.Clear();
        Settings.Current.CaptionsPosition = Captions.Position;
        Settings.Current.CaptionsHeight = Captions.Height;
        Settings.Current.Save();
        Notify();
    }


    /// <summary>
    /// Save to the file they came from, in its own format; new captions ask where, as .ass if
    /// they use colors and .srt otherwise.
    /// </summary>
    public void Save(System.Windows.Window owner)
    {
        // A text file is never written over as the captions' home; saving then goes to Save As
        // instead, in Ass when any line has its own color and Srt otherwise.
        if (FilePath is { } path && fileFormat is { } format && format != CaptionFile.Format.Txt) Write(format, path);
        else SaveAs(captions.UsesColors ? CaptionFile.Format.Ass : CaptionFile.Format.Srt, owner);
    }

    public void SaveAs(CaptionFile.Format format, System.Windows.Window owner)
    {
        if (format == CaptionFile.Format.Srt && captions.UsesColors)
        {
            // The first choice saves as .ass, the second as .srt; anything else cancels
            int r = Views.Dialogs.Choose("Colors aren't kept in .srt files",
                "Some lines have their own color. Save as .ass to keep the colors.", "Save as .ass…", "Save as .srt…");
            // Ass keeps the colors: this call asks for its own file name and returns.
            if (r == 0) { SaveAs(CaptionFile.Format.Ass, owner); return; }
            if (r != 1) return;
        }
        string ext = CaptionFile.Extension(format);
        // The suggested name comes from the caption file, then the video, then "Captions".
        string nameFrom = FilePath ?? SourcePath ?? "Captions";
        var dialog = new Microsoft.Win32.SaveFileDialog {
            FileName = Path.GetFileNameWithoutExtension(nameFrom) + "." + ext,
            Filter = CaptionFile.Title(format) + "|*." + ext, DefaultExt = ext,
            InitialDirectory = FilePath is not null ? Path.GetDirectoryName(FilePath) : SourcePath is not null ? Path.GetDirectoryName(SourcePath) : null };
        if (dialog.ShowDialog(owner) != true) return;
        string path = dialog.FileName;
        Write(format, path);
        // Text is an export, not where the captions live: it doesn't take over the file the
        // way saving in a caption format does.
        if (format != CaptionFile.Format.Txt && (fileFormat is null || path != FilePath))
        {
            FilePath = path;
            if (format != CaptionFile.Format.Ass) assHeader = null;      // gone if saved as .srt
            fileFormat = format;
            Notify();
        }
    }

    public string FileText(CaptionFile.Format format)
    {
        var style = Style;      // one read for this save, so nothing changes partway through
        // Files are written from the lines as shown on screen, under the current clear-after time.
        Captions captions = this.Captions.Shown(ClearAfter);
        return format switch
        {
            CaptionFile.Format.Srt => captions.SrtFile(ClearAfter, oneLine: style.Lines == 1),
            CaptionFile.Format.Ass => captions.Ass(ClearAfter, style, VideoWidth, VideoHeight,
                SourcePath is not null ? Path.GetFileName(SourcePath) : "Captions", assHeader),
            _ => captions.Txt(ClearAfter),
        };
    }

    /// <summary>Write any of the three formats to a file chosen by the caller.</summary>
    public void Write(CaptionFile.Format format, string path)
    {
        // The text is built before the write, so an error while writing leaves the model
        // untouched.
        string text = FileText(format);
        try
        {
            // UTF-8 written without a byte-order mark.
            File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
            // Text is an export only: the wording still goes where it was, so its changes still
            // have to be waiting for the next real save.
            if (format != CaptionFile.Format.Txt) { Dirty = false; WordStore.Save(captions, text); }
            Message = "Saved " + Path.GetFileName(path) + ".";
            EditorLog.Write($"Saved {path} ({Lines.Count} lines)");
            // Saved is raised only after a write that worked.
            Saved?.Invoke();
        }
        catch (Exception ex) { Message = "Couldn't save: " + ex.Message; }
        Notify();
    }

    /// <summary>Save the loaded video with its captions burnt in, in the style they're shown with now.</summary>
    public void SaveVideo(System.Windows.Window owner)
    {
        // One video export at a time: a second request while one runs is ignored, as it is with no
        // video open.
        if (SourcePath is not { } source || VideoPath is not { } play || ExportProgress is not null) return;
        Stop();
        var choose = new Microsoft.Win32.SaveFileDialog
        {
            FileName = Path.GetFileNameWithoutExtension(source) + " captioned.mp4",
            Filter = "MP4 video|*.mp4",
            DefaultExt = "mp4",
            InitialDirectory = Path.GetDirectoryName(source),
        };
        if (choose.ShowDialog(owner) != true) return;
        // The export runs on its own; its progress and errors are reported through ExportProgress
        // and ExportError.
        _ = ExportTo(play, choose.FileName);
    }

    /// <summary>Seconds without progress after which a video save is given up.</summary>
    public const double ExportStall = 120;
    private CancellationTokenSource? exportCancel;

    public async Task ExportTo(string play, string output)
    {
        // Progress starts at 0, which also blocks a second export from starting.
        ExportProgress = 0; ExportError = null; Notify();
        // A frozen copy, so changing captions or style while a long video saves can't make the
        // picture disagree with the timing.
        Captions shown = this.Captions.Shown(ClearAfter).Clone(); CaptionStyle style = Style.Clone();
        EditorLog.Write($"Save video started: {Path.GetFileName(output)}, {style.Lines} lines, roll {style.Rolls}, {style.Placement}");
        // Kept in a field so CancelExport can reach this export.
        var cancel = exportCancel = new CancellationTokenSource();
        // A save that reports no progress for ExportStall seconds is cancelled.
        var lastMove = DateTime.Now;
        // -1 means no percentage has arrived yet, so the first report, 0%, counts as progress.
        int lastLogged = -1;
        // Checks every 10 s, so a stall is caught within ten seconds after ExportStall.
        var watch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        watch.Tick += (_, _) =>
        {
            if ((DateTime.Now - lastMove).TotalSeconds >= ExportStall) cancel.Cancel();
        };
        watch.Start();
        // Windows turns the screen off a few minutes into sitting still, and not moving the
        // mouse doesn't count as activity: for a half-hour save that means a dim, then a blank,
        // screen with nothing wrong (the work is in the process, not on screen).
        Native.KeepAwake(true);
        try
        {
            await CaptionExporter.Export(play, shown, style, output, p =>
            {
                ui.BeginInvoke(() =>
                {
                    // Reports within the same whole percent are dropped: 0.4567 and 0.459 both
                    // give 45, and only the first updates the screen.
                    int percent = (int)(p * 100);
                    if (percent == lastLogged) return;
                    lastLogged = percent; lastMove = DateTime.Now;   // an update is still proof of life
                    ExportProgress = p;
                    // The log gets one line per ten percent.
                    if (percent % 10 == 0) EditorLog.Write($"Save video: {percent}%");
                    Notify();       // a (possibly much) long operation: show it advancing
                });
            }, cancel.Token);
            Message = "Saved " + Path.GetFileName(output) + ".";
            EditorLog.Write("Save video done: " + Path.GetFileName(output));
            // Shows the finished file in Explorer, except under tests; a failure to start Explorer
            // is ignored.
            if (!Testing) try { Process.Start("explorer.exe", "/select,\"" + output + "\""); } catch (Exception) { }
        }
        catch (Exception ex)
        {
            // A stall is reported as such, not as an export error: what happened was nothing.
            bool stalled = (DateTime.Now - lastMove).TotalSeconds >= ExportStall;
            ExportError = stalled
                ? $"The video stopped saving at {Math.Max(0, lastLogged)}%. Try again; keep the app open while it saves."
                : "The video couldn't be saved: " + ex.Message;
            EditorLog.Write($"Save video failed at {lastLogged}%: {(stalled ? "no progress for 2 minutes" : ex.Message)}");
            // A half-written file is easy to mistake for one that worked
            try { File.Delete(output); } catch (Exception) { }
        }
        // Runs after both success and failure, so the timer and the keep-awake request are always
        // released.
        watch.Stop(); Native.KeepAwake(false);
        // Clearing the progress allows the next export and hides the progress bar.
        ExportProgress = null; Notify();
    }

    /// <summary>
    /// Cancel the save. The half-written file is removed when the save gives up, so a cancelled
    /// save can't be mistaken for a finished one.
    /// </summary>
    public void CancelExport()
    {
        // A cancelled export ends in the catch block of ExportTo, which deletes the partly written
        // file.
        exportCancel?.Cancel();
    }

    // ---- Still frames, for the timeline's backdrop -----------------------------------------------

    /// <summary>
    /// Forget the thumbnails of the last video. They're built one at a time from a decoder of
    /// their own (so a thumbnail still loading never holds the player's frame up), and kept once
    /// drawn rather than built again each pass of the timeline.
    /// </summary>
    private void ResetThumbs()
    {
        thumbs.Clear(); thumbAsked.Clear(); thumbQueue.Clear();
        thumbGeneration++;                  // a decode already in flight must not fill the new video in
        // Set to false so the next Thumb call starts a worker for the new video, while the old
        // worker exits on its generation check.
        thumbWorking = false;
    }

    /// <summary>The cached frame for this time, asking for it (once) if there isn't one.</summary>
    public BitmapSource? Thumb(string key, double time)
    {
        // A key already built returns at once; everything else returns null until ThumbsChanged is
        // raised.
        if (thumbs.TryGetValue(key, out var t)) return t;
        if (thumbAsked.Add(key))
        {
            // Appended at the end; the worker takes from the end, so the most recent request is
            // served first.
            thumbQueue.Add((key, time));            // worked newest first
            // Not awaited; the worker runs on the UI thread between awaits and drains the queue.
            if (!thumbWorking) ThumbWorker();
        }
        return null;
    }

    private async Task ThumbWorker()
    {
        // Each video has its own grabber and generation; a worker left over from another video
        // stops instead of filling in frames under the wrong video.
        thumbWorking = true;
        // Generation and grabber are read once, so the worker stays tied to the video it started
        // for.
        int gen = thumbGeneration;
        var g = thumbGrabber;
        // Newest first: the ones asked for last are the ones on screen now.
        while (thumbQueue.Count > 0 && g is not null && gen == thumbGeneration)
        {
            // Takes the most recently requested time.
            var job = thumbQueue[^1]; thumbQueue.RemoveAt(thumbQueue.Count - 1);
            // Small frames are all the timeline needs.
            var f = await g.Near(job.Time, 192, 108, CancellationToken.None);
            // A video switched during the decode ends this worker without touching the new video's
            // state.
            if (gen != thumbGeneration) return;
            if (f is not null)
            {
                var b = BitmapSource.Create(f.Width, f.Height, 96, 96, PixelFormats.Bgra32, null, f.Pixels, f.Stride);
                // Frozen so it can be shared with the render thread and reused without copying.
                b.Freeze(); thumbs[job.Key] = b;
                ThumbsChanged?.Invoke();
            }
        }
        // Only the worker of the current generation clears the flag; a replaced one leaves it to
        // the newer worker.
        if (gen == thumbGeneration) thumbWorking = false;
    }

    // ---- From the transcription dialog ---------------------------------------------------------

    /// <summary>Load a transcription that's already been made, the way the start page's Edit does.</summary>
    internal async Task StageTranscribed(string video, Captions fresh)
    {
        // The progress callback is ignored here; preparation reuses the conversion step of a
        // normal open.
        var item = await AppModel.PrepareVideo(video, _ => { });
        // Passing no speech markers makes Load read any saved ones for the video.
        Load(item, fresh, [], item.Duration);
    }

    public event Action? Changed;
    /// <summary>The picture was replaced with one of the same size (filled in at last, say, or a finer frame).</summary>
    public event Action? FrameChanged;
    /// <summary>A timeline thumbnail was filled in, and the row should paint it.</summary>
    public event Action? ThumbsChanged;
    /// <summary>The captions were written to a file.</summary>
    public event Action? Saved;
    /// <summary>What the editor draws with: the caption style in the program's settings.</summary>
    public static CaptionStyle Style => Settings.Current.Style;

    /// <summary>True under the test runner, so a finished video save doesn't open Explorer.</summary>
    public static bool Testing { get; set; }
    /// <summary>
    /// Start of the visible timeline in seconds; ScrollTimeline, ZoomToSelected and ResetTimeline
    /// keep it within the video.
    /// </summary>
    public double ViewStart { get; set; }
    /// <summary>The caption style's clear-after time, from the program's settings.</summary>
    public static double ClearAfter => Settings.Current.Style.ClearAfter;

    /// <summary>
    /// Between 0 and 1 while a video export runs, and null otherwise.
    /// </summary>
    public double? ExportProgress { get; private set; }
    public string? ExportError { get; set; }
    /// <summary>The caption file being worked on, once one is open or has been saved.</summary>
    public string? FilePath { get; private set; }
}
