// TODO(#7): placeholder until the transcribe model lands; the statics until #4.
using System.Windows;
using System.Windows.Media.Imaging;
using LorlaRa.Capture;
using LorlaRa.Editor;

namespace LorlaRa;

internal sealed class AppModel
{
    public static string? Ffmpeg => LorlaRa.Engine.VideoReader.Ffmpeg;
    public static string VideoFilter => "Videos|*.mp4;*.mov;*.m4v;*.mkv;*.webm;*.avi;*.wmv|All files|*.*";
    public static Rect WholeFrame => new(0, 0, 1, 1);
    public static Task<VideoItem> PrepareVideo(string path, Action<string> converting) => LorlaRa.Engine.CompatibleVideo.Prepare(path, converting);

    public event Action? Changed;
    public AppMode Mode { get; private set; }
    public VideoItem? Video { get; private set; }
    public string? LoadingVideo { get; private set; }
    public string OpenError { get; private set; } = "";
    public string? OpenErrorStoreProduct { get; private set; }
    public double Playhead { get; private set; }
    public WriteableBitmap? Picture { get; private set; }
    public Rect Area { get; set; } = WholeFrame;
    public double TrimStart { get; private set; }
    public double? TrimEnd { get; private set; }
    public RunState Run { get; private set; }
    public bool IsPlaying => Run == RunState.Running;
    public bool Busy => Run == RunState.Finishing;
    public string Status { get; private set; } = "";
    public bool HasTranscript => false;
    public List<TranscriptLine> Lines => [];
    public string InProgress => "";
    public List<(double Start, double End)> SigningSpans => [];
    public double TranscribedEnd => 0;
    public bool ModelReady => false;
    public EngineDisplay Engine => EngineDisplay.Off;
    public Account Account { get; } = new();
    public Updates Updates { get; } = new();

    public void NotifyChanged() => Changed?.Invoke();
    public void SetMode(AppMode mode) { Mode = mode; NotifyChanged(); }
    public void ChooseVideo(Window owner) { }
    public void OpenVideo(string path) { }
    public void Seek(double time) { }
    public void SetStartHere() { }
    public void SetEndHere() { }
    public void ResetTrim() { }
    public void Start() { }
    public void Pause() { }
    public void Resume() { }
    public void Stop() { }
    public void SetShowOffensive(bool on) { }
    public void Save(CaptionFile.Format format, Window owner) { }
    public void CopyTranscript() { }
    public Captions EditorCaptions() => new();
    public void SignOut() { }
}
