// TODO(#6): placeholder until the link to the tracker and the server lands.
using LorlaRa.Editor;
using LorlaRa.Engine;

namespace LorlaRa.Capture;

/// <summary>Runs the tracker, talks to the server's web socket and records the transcript.</summary>
internal sealed class Transcriber(Account account) : IDisposable
{
    /// <summary>Raised from any thread when anything below changes.</summary>
    public event Action? Changed;
    public bool Starting { get; private set; }
    public bool Ready { get; private set; }
    public bool Reconnecting { get; private set; }
    /// <summary>"" when there is none.</summary>
    public string Error { get; private set; } = "";
    /// <summary>The signer's part of the frame, in fractions of its width and height.</summary>
    public (double X, double Y, double Width, double Height) Area { get; set; } = (0, 0, 1, 1);
    public TranscriptRecorder Recorder { get; } = new();
    public List<(double Start, double End)> SigningSpans { get; set; } = [];
    public double TranscribedEnd { get; private set; }
    public bool HasTranscript => Recorder.LatestText.Length > 0;
    public Task Connect() { Changed?.Invoke(); return Task.FromResult(account); }
    public void Begin() { }
    public void Send(VideoFrame frame) { }
    public Task Finish() => Task.CompletedTask;
    public List<TranscriptLine> Lines(bool showOffensive) => [];
    public string InProgress(bool showOffensive) => "";
    public string Saved(CaptionFile.Format format, double lag, VideoItem video) => "";
    public Captions EditorCaptions(double lag) => new();
    public void Dispose() { }
}
