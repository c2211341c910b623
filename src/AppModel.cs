/*
 * The transcribe side's model, as EditorModel is the editor's: the views read its properties, call
 * its methods and redraw on Changed. It is a thin WPF layer (the dispatcher, dialogs, clipboard and
 * the picture's bitmap) over the parts that do the work: PrepareVideo and FrameGrabber open and
 * show the video, VideoPlayer plays a run on a background thread, the Transcriber sends each frame
 * to the tracker and the server and keeps the transcript, and Account and Updates talk to the
 * server. Their events come from any thread and are posted to the dispatcher captured at
 * construction, so Changed is always raised on the UI thread. No field holds a WPF value type:
 * the signer's area lives in the Transcriber, so tests can call the statics without WPF.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using LorlaRa.Engine;
using System.Windows;
using System.Windows.Media.Imaging;
using LorlaRa.Capture;
using LorlaRa.Editor;

namespace LorlaRa;

internal sealed class AppModel
{
    private static readonly string[] Containers = [".mp4", ".mov", ".m4v"];
    private static readonly Lazy<string?> ffmpeg = new(FindFfmpeg);

    /// <summary>ffmpeg.exe beside the app, else the first ffmpeg on the PATH, else null. Looked up once.</summary>
    public static string? Ffmpeg => ffmpeg.Value;
    public static string VideoFilter => "Videos|*.mp4;*.mov;*.m4v;*.mkv;*.webm;*.avi;*.wmv|All files|*.*";
    public static Rect WholeFrame => new(0, 0, 1, 1);

    private static string? FindFfmpeg()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        if (File.Exists(beside)) return beside;
        var name = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir.Trim('"'), name))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// The video to play for <paramref name="path"/>: an MP4, MOV or M4V whose video is H.264 plays
    /// as it is; any other video is converted once with ffmpeg to an H.264/AAC MP4 in
    /// AppInfo.CacheFolder, named from the file's name, size and write time, so a later open of the
    /// same file reuses it and a changed file gets a new copy. <paramref name="converting"/> is told
    /// why ("from MKV") before a conversion, on the caller's thread.
    /// </summary>
    public static async Task<VideoItem> PrepareVideo(string path, Action<string> converting)
    {
        var (codec, item) = await Task.Run(() => Probe(path, path));
        string ext = Path.GetExtension(path).ToLowerInvariant();
        bool container = Containers.Contains(ext);
        if (container && codec == "h264") return item;

        var file = new FileInfo(path);
        string copy = Path.Combine(AppInfo.CacheFolder,
            $"{Path.GetFileNameWithoutExtension(path)} {file.Length} {file.LastWriteTimeUtc.Ticks}.mp4");
        if (!File.Exists(copy))
        {
            // Named by what the player can't take: the container first, else the codec.
            converting("from " + (container || ext.Length < 2 ? codec : ext[1..]).ToUpperInvariant());
            await Task.Run(() => Convert(path, copy));
        }
        return (await Task.Run(() => Probe(path, copy))).Item;
    }

    private static (string Codec, VideoItem Item) Probe(string path, string play)
    {
        using var r = VideoReader.Open(play);
        return (r.Codec, new VideoItem(path, play, r.Duration, r.Width, r.Height, r.FrameRate));
    }

    /// <summary>Writes the copy beside its final name first, so a conversion cut short is never reused.</summary>
    private static void Convert(string path, string copy)
    {
        var ffmpeg = Ffmpeg!;
        // As in CaptionExporter, only the bundled ffmpeg has the Media Foundation encoders; any other
        // gets the CPU ones.
        bool bundled = string.Equals(Path.GetFullPath(ffmpeg), Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe"), StringComparison.OrdinalIgnoreCase);
        string part = copy + ".part";
        var psi = new System.Diagnostics.ProcessStartInfo(ffmpeg) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardError = true };
        string[] args =
        [
            "-hide_banner", "-nostdin", "-nostats", "-y", "-i", path,
            "-map", "0:v:0", "-map", "0:a:0?",
            // H.264 in 4:2:0 needs an even width and height.
            "-vf", "scale=trunc(iw/2)*2:trunc(ih/2)*2", "-pix_fmt", "nv12",
            .. bundled ? ["-c:v", "h264_mf", "-c:a", "aac_mf"] : new[] { "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-c:a", "aac" },
            "-movflags", "+faststart", "-f", "mp4", part,
        ];
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi) ?? throw new VideoException("ffmpeg didn't start.", null);
        var log = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
        {
            File.Delete(part);
            var reason = log.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
            throw new VideoException($"{Path.GetFileName(path)} couldn't be converted for playing: {reason}", null);
        }
        File.Move(part, copy, true);
    }

    public event Action? Changed;
    /// <summary>Which screen the window shows.</summary>
    public AppMode Mode { get; private set; }
    /// <summary>The prepared video being transcribed; null while none is open or one is loading.</summary>
    public VideoItem? Video { get; private set; }
    /// <summary>The name of the video being prepared, null when none is.</summary>
    public string? LoadingVideo { get; private set; }
    /// <summary>Why the last open failed, "" when it didn't.</summary>
    public string OpenError { get; private set; } = "";
    /// <summary>The Microsoft Store id of Windows' extension for the codec the open failed to decode.</summary>
    public string? OpenErrorStoreProduct { get; private set; }
    /// <summary>Seconds into the video of the picture shown.</summary>
    public double Playhead { get; private set; }
    /// <summary>The picture at the playhead, drawn into in place while its size stays the same.</summary>
    public WriteableBitmap? Picture { get; private set; }
    /// <summary>The signer's part of the frame in fractions of its width and height; only that part goes to the tracker.</summary>
    public Rect Area
    {
        get { var (x, y, width, height) = transcriber.Area; return new(x, y, width, height); }
        set { transcriber.Area = (value.X, value.Y, value.Width, value.Height); NotifyChanged(); }
    }
    /// <summary>Where a run starts, in seconds.</summary>
    public double TrimStart { get; private set; }
    /// <summary>Where a run ends, null for the end of the video.</summary>
    public double? TrimEnd { get; private set; }
    public RunState Run { get; private set; }
    public bool IsPlaying => Run is RunState.Running or RunState.Paused;
    /// <summary>True while a run waits for the server's last text.</summary>
    public bool Busy => Run == RunState.Finishing;
    /// <summary>One line under the video: the link's error when it has one, else the last thing that happened.</summary>
    public string Status => transcriber.Error.Length > 0 ? transcriber.Error : note;
    public bool HasTranscript => transcriber.HasTranscript;
    /// <summary>Finished sentences with the video time they began, masked unless the setting shows swear words.</summary>
    public List<TranscriptLine> Lines => transcriber.Lines(Settings.Current.ShowOffensive);
    /// <summary>The sentence still growing, "" when none.</summary>
    public string InProgress => transcriber.InProgress(Settings.Current.ShowOffensive);
    /// <summary>When the tracker saw signing, kept per video with SigningStore.</summary>
    public List<(double Start, double End)> SigningSpans => transcriber.SigningSpans;
    /// <summary>How far into the video the last run got.</summary>
    public double TranscribedEnd => transcriber.TranscribedEnd;
    /// <summary>Signed in, with the tracker ready and the socket open: a run can start.</summary>
    public bool ModelReady => Account.Current.Kind == Account.Kind.SignedIn && transcriber.Ready;
    /// <summary>What the status dot at the top of the window shows.</summary>
    public EngineDisplay Engine => EngineFor(Account.Current.Kind == Account.Kind.SignedIn, transcriber.Starting,
        transcriber.Ready, transcriber.Reconnecting, Run);
    public Account Account { get; } = new();
    public Updates Updates { get; } = new();

    /// <summary>
    /// Captured on the thread that builds the model; the player's thread and the events of the
    /// link, the account and the updates all post back through it.
    /// </summary>
    private readonly Dispatcher ui = Dispatcher.CurrentDispatcher;
    private readonly Transcriber transcriber;
    /// <summary>Decodes the picture at the playhead between runs; rebuilt for each video.</summary>
    private FrameGrabber? grabber;
    /// <summary>Cancels the decode of the previous seek when a newer seek, open or run starts.</summary>
    private CancellationTokenSource? frameCancel;
    /// <summary>The run's player from Start until the run has finished; null between runs.</summary>
    private VideoPlayer? player;
    /// <summary>Set by Stop, so the run ends as Stopped rather than Finished.</summary>
    private bool stopped;
    /// <summary>The link's error as the run began: only a new one ends the run.</summary>
    private string errorAtStart = "";
    /// <summary>What Status says while the link reports no error.</summary>
    private string note = "";
    /// <summary>Counts opens, so a slow open that a newer one overtook changes nothing when it ends.</summary>
    private int opens;
    /// <summary>1 while a change from another thread waits in the dispatcher, so a burst posts once.</summary>
    private int posted;
    /// <summary>The account kind last acted on: becoming signed in starts the tracker and the socket.</summary>
    private Account.Kind shownKind = Account.Kind.SignedOut;
    /// <summary>Connects again while signed in with the tracker or socket down, as "Trying again…" says.</summary>
    private readonly DispatcherTimer retry = new() { Interval = TimeSpan.FromSeconds(15) };

    /// <summary>Follows the link, the account and the updates, and checks both once at start-up.</summary>
    public AppModel()
    {
        transcriber = new Transcriber(Account);
        transcriber.Changed += Post;
        Account.Changed += Post;
        Updates.Changed += Post;
        retry.Tick += (_, _) => Connect();
        retry.Start();
        // Posted, so its awaits come back to this thread once the window's dispatcher runs.
        ui.BeginInvoke(StartUp);
    }

    /// <summary>The saved sign-in is checked with the server, then the tracker and the socket start.</summary>
    private async void StartUp()
    {
        _ = Updates.Check();
        await Account.Refresh();
        Follow();
    }

    /// <summary>From any thread: Follow on the UI thread, once for however many changes came meanwhile.</summary>
    private void Post()
    {
        if (Interlocked.Exchange(ref posted, 1) == 0)
            ui.BeginInvoke(() => { Volatile.Write(ref posted, 0); Follow(); });
    }

    /// <summary>Acts on what the account and the link say now, then redraws.</summary>
    private void Follow()
    {
        var kind = Account.Current.Kind;
        // Signing out, or a new error from the link (a refused run, a tracker gone), ends a run.
        if (Run is RunState.Running or RunState.Paused
            && (kind != Account.Kind.SignedIn || transcriber.Error.Length > 0 && transcriber.Error != errorAtStart))
            Stop();
        if (kind != shownKind)
        {
            shownKind = kind;
            Connect();
        }
        NotifyChanged();
    }

    /// <summary>Starts the tracker and opens the socket when signed in without them, unless a run is on.</summary>
    private void Connect()
    {
        if (Account.Current.Kind == Account.Kind.SignedIn && !transcriber.Ready && !transcriber.Starting
            && Run is not (RunState.Running or RunState.Paused or RunState.Finishing))
            _ = transcriber.Connect();
    }

    /// <summary>
    /// The status dot: Off when signed out, Paused with a paused run, Reconnecting while a run plays
    /// on with the socket down, Warming while the link starts, Offline when it is down, then
    /// Transcribing during a run and Ready between runs.
    /// </summary>
    internal static EngineDisplay EngineFor(bool signedIn, bool starting, bool ready, bool reconnecting, RunState run)
    {
        bool running = run is RunState.Running or RunState.Finishing;
        return !signedIn ? EngineDisplay.Off
            : run == RunState.Paused ? EngineDisplay.Paused
            : running && reconnecting ? EngineDisplay.Reconnecting
            : starting ? EngineDisplay.Warming
            : !ready ? EngineDisplay.Offline
            : running ? EngineDisplay.Transcribing
            : EngineDisplay.Ready;
    }

    /// <summary>
    /// The Store id of Windows' extension for a codec that an open's error names: HEVC, VP9 or AV1;
    /// null for any other error.
    /// </summary>
    internal static string? StoreProductFor(string error)
    {
        var e = error.ToLowerInvariant();
        return e.Contains("hevc") || e.Contains("h265") || e.Contains("h.265") ? "9NMZLZ57R3T7"
            : e.Contains("vp9") ? "9N4D0MSMP0PT"
            : e.Contains("av1") ? "9MVZQVXJBQ9V"
            : null;
    }

    public void NotifyChanged() => Changed?.Invoke();
    public void SetMode(AppMode mode) { Mode = mode; NotifyChanged(); }

    // ---- Opening ------------------------------------------------------------------------------

    public void ChooseVideo(Window owner)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose a video of someone signing", Filter = VideoFilter };
        if (dialog.ShowDialog(owner) == true) OpenVideo(dialog.FileName);
    }

    /// <summary>
    /// Prepares the video in the background (converted once when it has to be), then shows its
    /// first frame with the whole video and the whole frame chosen, and its saved signing spans.
    /// The transcript of the last video is dropped. Nothing happens while a run is on.
    /// </summary>
    public async void OpenVideo(string path)
    {
        if (Run is RunState.Running or RunState.Paused or RunState.Finishing) return;
        int open = ++opens;
        string name = Path.GetFileName(path);
        frameCancel?.Cancel();
        grabber?.Dispose();
        grabber = null;
        Video = null; Picture = null;
        LoadingVideo = name; OpenError = ""; OpenErrorStoreProduct = null; note = "";
        NotifyChanged();
        try
        {
            var video = await PrepareVideo(path, why => ui.BeginInvoke(() =>
            {
                if (open == opens) { note = $"Converting it {why}… (only the first time)"; NotifyChanged(); }
            }));
            if (open != opens) return;
            Video = video;
            grabber = new FrameGrabber(video.PlayPath);
            transcriber.Recorder.Reset();
            transcriber.SigningSpans = SigningStore.Load(video.Path);
            transcriber.Area = (0, 0, 1, 1);
            TrimStart = 0; TrimEnd = null;
            Run = RunState.Idle;
            LoadingVideo = null; note = "";
            // Seek sends Changed, so the screen picks up everything set above.
            Seek(0);
        }
        catch (Exception ex)
        {
            if (open != opens) return;
            LoadingVideo = null; note = "";
            OpenError = $"{name} can't be opened: {ex.Message}";
            OpenErrorStoreProduct = StoreProductFor(ex.Message);
            NotifyChanged();
        }
    }

    // ---- The picture and the time ---------------------------------------------------------------

    /// <summary>Moves the playhead between runs and shows the frame there, a quick near one first.</summary>
    public async void Seek(double time)
    {
        if (Run is RunState.Running or RunState.Paused or RunState.Finishing) return;
        Playhead = Math.Clamp(time, 0, Math.Max(Video?.Duration ?? 0, 0));
        NotifyChanged();
        var g = grabber;
        if (g is null) return;
        frameCancel?.Cancel();
        var cancel = frameCancel = new CancellationTokenSource();
        var f = await g.Frame(Playhead, cancel.Token, approx => ui.BeginInvoke(() =>
        {
            if (!cancel.IsCancellationRequested) ShowPicture(approx);
        }));
        // Only the newest seek's frame of the video still open is shown.
        if (f is not null && !cancel.IsCancellationRequested && grabber == g) ShowPicture(f);
    }

    /// <summary>Draws a frame into the picture; a new size makes a new bitmap, which the stage is told of.</summary>
    private void ShowPicture(VideoFrame f)
    {
        var shown = Picture;
        Picture = EditorModel.DrawFrame(Picture, f);
        if (Picture != shown) NotifyChanged();
    }

    /// <summary>Runs start at the playhead from now on; an end before it is dropped.</summary>
    public void SetStartHere()
    {
        TrimStart = Playhead;
        if (TrimEnd <= TrimStart) TrimEnd = null;
        NotifyChanged();
    }

    /// <summary>Runs end at the playhead from now on; a start after it goes back to the beginning.</summary>
    public void SetEndHere()
    {
        TrimEnd = Playhead;
        if (TrimStart >= Playhead) TrimStart = 0;
        NotifyChanged();
    }

    public void ResetTrim() { TrimStart = 0; TrimEnd = null; NotifyChanged(); }

    // ---- The run --------------------------------------------------------------------------------

    /// <summary>
    /// Plays TrimStart to TrimEnd in real time on a background thread, sending every frame to the
    /// link and showing about 30 a second. Starting again after a run starts the transcript over.
    /// </summary>
    public void Start()
    {
        if (Video is not { } video || !ModelReady || LoadingVideo != null
            || Run is RunState.Running or RunState.Paused or RunState.Finishing) return;
        frameCancel?.Cancel();
        var p = player = new VideoPlayer();
        stopped = false;
        transcriber.Begin();
        errorAtStart = transcriber.Error;
        note = "";
        Run = RunState.Running;
        NotifyChanged();
        p.Resumed += (at, why) => ui.BeginInvoke(() =>
        {
            if (player == p) { note = $"The video stopped reading at {TranscriptWriter.Clock(at)} ({why}); carrying on."; NotifyChanged(); }
        });
        double from = TrimStart;
        double? to = TrimEnd;
        // Only the playing thread and the posted lambda touch these, so at most one frame waits
        // in the dispatcher, as in EditorModel.Play.
        long last = 0;
        int pending = 0;
        new Thread(() =>
        {
            string? failed = null;
            try
            {
                p.Play(video.PlayPath, from, to, frame =>
                {
                    transcriber.Send(frame);
                    long now = Stopwatch.GetTimestamp();
                    if (Stopwatch.GetElapsedTime(last, now).TotalSeconds < 0.03 ||
                        Interlocked.Exchange(ref pending, 1) == 1) return;
                    last = now;
                    ui.BeginInvoke(() =>
                    {
                        Volatile.Write(ref pending, 0);
                        if (player != p) return;
                        ShowPicture(frame); Playhead = frame.Time; NotifyChanged();
                    });
                });
            }
            catch (Exception ex) { failed = ex.Message; }
            ui.BeginInvoke(() => Finish(p, video, failed));
        }) { IsBackground = true, Name = "Transcribe run" }.Start();
    }

    /// <summary>
    /// Once the player has ended: Finishing until the server's last text, then Finished, or
    /// Stopped when stopped or the video failed. The signing spans are saved for the video.
    /// </summary>
    private async void Finish(VideoPlayer p, VideoItem video, string? failed)
    {
        if (player != p) return;
        Run = RunState.Finishing;
        NotifyChanged();
        await transcriber.Finish();
        if (player != p) return;
        player = null;
        SigningStore.Save(transcriber.SigningSpans, video.Path);
        Run = stopped || failed != null ? RunState.Stopped : RunState.Finished;
        note = failed ?? (stopped ? $"Stopped at {TranscriptWriter.Clock(TranscribedEnd)}."
            : "Done. Save the transcript, or fix its words and timing.");
        // The minutes used have changed.
        _ = Account.Refresh();
        NotifyChanged();
    }

    public void Pause()
    {
        if (Run != RunState.Running) return;
        player?.SetPaused(true);
        Run = RunState.Paused;
        NotifyChanged();
    }

    public void Resume()
    {
        if (Run != RunState.Paused) return;
        player?.SetPaused(false);
        Run = RunState.Running;
        NotifyChanged();
    }

    /// <summary>Ends a playing or paused run; it goes on to Finishing when the player has stopped.</summary>
    public void Stop()
    {
        if (Run is not (RunState.Running or RunState.Paused)) return;
        stopped = true;
        player?.Cancel();
    }

    /// <summary>Ends a run, the tracker and the socket, as the window closes.</summary>
    public void Shutdown()
    {
        retry.Stop();
        player?.Cancel();
        player = null;
        frameCancel?.Cancel();
        grabber?.Dispose();
        transcriber.Dispose();
    }

    // ---- The transcript -------------------------------------------------------------------------

    public void SetShowOffensive(bool on)
    {
        Settings.Current.ShowOffensive = on;
        Settings.Current.Save();
        NotifyChanged();
    }

    /// <summary>Saves the transcript as .txt, .srt or .ass where the user says, beside the video by default.</summary>
    public void Save(CaptionFile.Format format, Window owner)
    {
        if (Video is not { } video || !HasTranscript) return;
        string ext = CaptionFile.Extension(format);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save the transcript",
            FileName = Path.GetFileNameWithoutExtension(video.Path) + "." + ext,
            InitialDirectory = Path.GetDirectoryName(video.Path),
            Filter = $"{CaptionFile.Title(format)}|*.{ext}",
            DefaultExt = ext,
        };
        if (dialog.ShowDialog(owner) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, transcriber.Saved(format, Settings.Current.LagSeconds, video));
            note = $"Saved {Path.GetFileName(dialog.FileName)}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { note = $"Couldn't save: {ex.Message}"; }
        NotifyChanged();
    }

    /// <summary>Puts the transcript's .txt text on the clipboard.</summary>
    public void CopyTranscript()
    {
        if (Video is not { } video || !HasTranscript) return;
        Clipboard.SetText(transcriber.Saved(CaptionFile.Format.Txt, Settings.Current.LagSeconds, video));
        note = "Copied the transcript.";
        NotifyChanged();
    }

    /// <summary>The transcript as captions for "Fix words and timing".</summary>
    public Captions EditorCaptions() => transcriber.EditorCaptions(Settings.Current.LagSeconds);

    // ---- The account ----------------------------------------------------------------------------
    // Each returns the server's refusal to show, or null, and then acts on the account as it is
    // now: signed in starts the tracker and the socket, signed out ends a run.

    public async Task<string?> SignIn(string email, string password)
    {
        var error = await Account.SignIn(email, password);
        Follow();
        return error;
    }

    public async Task<string?> Verify(string code)
    {
        var error = await Account.Verify(code);
        Follow();
        return error;
    }

    public async Task<string?> AcceptTerms()
    {
        var error = await Account.AcceptTerms();
        Follow();
        return error;
    }

    public Task<string?> ChangePassword(string current, string newPassword) => Account.ChangePassword(current, newPassword);

    public async void SignOut()
    {
        await Account.SignOut();
        Follow();
    }
}
