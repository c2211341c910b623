/*
 * The transcription link. It runs the sign tracker (AppInfo.TrackerExe) and awaits its ready line,
 * opens the server's web socket (AppInfo.SocketUrl) with the account's token, writes each frame's
 * crop to the tracker and hands each line the tracker answers to the server, and records every
 * text the server sends with TranscriptRecorder at the video time of the newest frame sent.
 * Messages to the server go through one queue and one sender, which reopens a dropped socket
 * while a run plays on; what arrives is read by one receiver per socket. The transcript is read
 * back as sentences, as saved text and as captions for the editor. No WPF here, so tests run it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using LorlaRa.Editor;
using LorlaRa.Engine;

namespace LorlaRa.Capture;

/// <summary>Runs the tracker, talks to the server's web socket and records the transcript.</summary>
internal sealed partial class Transcriber(Account account) : IDisposable
{
    /// <summary>How long Finish waits for the tracker's last lines and then the server's final text.</summary>
    static readonly TimeSpan FinalWait = TimeSpan.FromSeconds(10);

    readonly object gate = new();
    readonly CancellationTokenSource closing = new();
    readonly Channel<(int Run, string Text)> outgoing = Channel.CreateUnbounded<(int, string)>();
    Process? tracker;
    Task? sender;
    ClientWebSocket? socket;
    // The token the socket was opened with: after a sign-out or another sign-in it is not reused.
    string? socketToken;
    // A run is numbered so that what is left of an earlier one is dropped; it plays from Begin
    // until Finish has its final text, and `ended` is set once {"end":true} is queued.
    int run;
    bool running, ended, refused;
    // The tracker's last line said signing: the next one extends the last span.
    bool signingOpen;
    double newest;
    long framesSent, linesRead;
    // Text recorded before the socket dropped, kept in front of what a reopened socket sends
    // unless its first text already starts with it (a server that resumed the run).
    string carried = "";
    bool firstText;
    TaskCompletionSource final = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Raised from any thread when anything below changes.</summary>
    public event Action? Changed;
    public bool Starting { get; private set; }
    /// <summary>The tracker is ready and the socket was opened.</summary>
    public bool Ready { get; private set; }
    /// <summary>The socket dropped while a run plays on and is being reopened.</summary>
    public bool Reconnecting { get; private set; }
    /// <summary>"" when there is none.</summary>
    public string Error { get; private set; } = "";
    /// <summary>The signer's part of the frame, in fractions of its width and height.</summary>
    public (double X, double Y, double Width, double Height) Area { get; set; } = (0, 0, 1, 1);
    public TranscriptRecorder Recorder { get; } = new();
    /// <summary>When the tracker saw signing; replaced, never changed in place.</summary>
    public List<(double Start, double End)> SigningSpans { get; set; } = [];
    /// <summary>The video time of the newest frame sent in this run.</summary>
    public double TranscribedEnd { get; private set; }
    public bool HasTranscript => Recorder.LatestText.Length > 0;

    /// <summary>Starts the tracker and opens the socket; a failure is left in Error.</summary>
    public async Task Connect()
    {
        Starting = true;
        Error = "";
        Changed?.Invoke();
        try
        {
            if (tracker is not { HasExited: false }) await StartTracker();
            await Open(null);
            Ready = true;
        }
        catch (TranscriberException ex)
        {
            Error = ex.Message;
            Ready = false;
        }
        finally
        {
            Starting = false;
            Changed?.Invoke();
        }
    }

    async Task StartTracker()
    {
        tracker?.Dispose();
        tracker = null;
        var exe = AppInfo.TrackerExe ?? throw new TranscriberException(
            "The sign tracker (SignEngine.exe) is missing. Reinstall LorlaRa to put it back.");
        var info = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = Path.GetDirectoryName(exe),
        };
        Process process;
        try { process = Process.Start(info)!; }
        catch (Win32Exception ex) { throw new TranscriberException($"The sign tracker didn't start: {ex.Message}"); }
        string? first;
        try { first = await process.StandardOutput.ReadLineAsync().WaitAsync(FinalWait * 3); }
        catch (TimeoutException) { first = null; }
        if (first == null || !IsReady(first))
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
            throw new TranscriberException("The sign tracker didn't start.");
        }
        tracker = process;
        _ = Task.Run(() => ReadTracker(process));
        sender ??= Task.Run(SendLoop);
    }

    static bool IsReady(string line)
    {
        try
        {
            using var json = JsonDocument.Parse(line);
            return json.RootElement.TryGetProperty("ready", out var r) && r.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return false; }
    }

    /// <summary>A new run: the transcript, the signing spans and how far it got start over.</summary>
    public void Begin()
    {
        lock (gate)
        {
            run++;
            running = true;
            ended = refused = signingOpen = false;
            newest = 0;
            framesSent = linesRead = 0;
            carried = "";
            final = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        Recorder.Reset();
        SigningSpans = [];
        TranscribedEnd = 0;
        Error = "";
        Changed?.Invoke();
    }

    /// <summary>Writes the frame's part inside Area to the tracker (from the player's thread).</summary>
    public void Send(VideoFrame frame)
    {
        var process = tracker;
        lock (gate) if (!running || ended || process == null) return;
        int x = Math.Clamp((int)Math.Round(Area.X * frame.Width), 0, frame.Width - 1);
        int y = Math.Clamp((int)Math.Round(Area.Y * frame.Height), 0, frame.Height - 1);
        int w = Math.Clamp((int)Math.Round(Area.Width * frame.Width), 1, frame.Width - x);
        int h = Math.Clamp((int)Math.Round(Area.Height * frame.Height), 1, frame.Height - y);
        var crop = new byte[w * h * 4];
        for (int row = 0; row < h; row++)
            Buffer.BlockCopy(frame.Pixels, (y + row) * frame.Stride + x * 4, crop, row * w * 4, w * 4);
        // Set first: the server's answer to this frame may come back before the write returns.
        lock (gate)
        {
            newest = frame.Time;
            framesSent++;
        }
        TranscribedEnd = frame.Time;
        try
        {
            var stdin = process.StandardInput.BaseStream;
            stdin.Write(Encoding.ASCII.GetBytes(
                string.Create(TranscriptWriter.Invariant, $"frame {frame.Time:R} {w} {h}\n")));
            stdin.Write(crop);
            stdin.Flush();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            Stopped();
        }
    }

    // Each tracker line: the signing spans, then on to the server while the run lasts.
    async Task ReadTracker(Process process)
    {
        while (true)
        {
            string? line;
            try { line = await process.StandardOutput.ReadLineAsync(); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { line = null; }
            if (line == null) break;
            try
            {
                using var json = JsonDocument.Parse(line);
                double time = json.RootElement.GetProperty("time").GetDouble();
                bool signing = json.RootElement.GetProperty("signing").GetBoolean();
                if (signing) Signing(time);
                else lock (gate) signingOpen = false;
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
            lock (gate)
            {
                linesRead++;
                if (running && !ended) outgoing.Writer.TryWrite((run, line));
            }
        }
        if (tracker == process) Stopped();
    }

    void Signing(double time)
    {
        var spans = SigningSpans;
        bool extend;
        lock (gate) { extend = signingOpen && spans.Count > 0; signingOpen = true; }
        SigningSpans = extend ? [.. spans[..^1], (spans[^1].Start, time)] : [.. spans, (time, time)];
        Changed?.Invoke();
    }

    void Stopped()
    {
        if (closing.IsCancellationRequested) return;
        Ready = false;
        Error = "The sign tracker stopped.";
        tracker = null;
        final.TrySetResult();
        Changed?.Invoke();
    }

    // Sends the queue in order, opening the socket when there is none; a message of a run that
    // is over, or that can't be sent before it ends, is dropped.
    async Task SendLoop()
    {
        try
        {
            await foreach (var (of, text) in outgoing.Reader.ReadAllAsync(closing.Token))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                while (true)
                {
                    var ws = await Open(of);
                    if (ws == null) break;
                    try
                    {
                        await ws.SendAsync(bytes, WebSocketMessageType.Text, true, closing.Token);
                        break;
                    }
                    catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException or InvalidOperationException)
                    {
                        Dropped(ws);
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    // The open socket for run `of`, opened if needed and tried every second while the run plays
    // on; null when the run is over or was refused. Connecting (`of` null) tries once and throws.
    // A socket opened with another token than the account's is closed and a new one opened.
    async Task<ClientWebSocket?> Open(int? of)
    {
        while (true)
        {
            ClientWebSocket? stale = null;
            var token = account.Token;
            lock (gate)
            {
                if (of != null && (of != run || !running || refused) || closing.IsCancellationRequested) return null;
                if (socket is { State: WebSocketState.Open } open && socketToken == token) return open;
                if (socket != null && socketToken != token) (stale, socket) = (socket, null);
            }
            if (stale != null) await Close(stale);
            var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
            ws.Options.CollectHttpResponseDetails = true;
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
                timeout.CancelAfter(FinalWait);
                await ws.ConnectAsync(AppInfo.SocketUrl, timeout.Token);
                lock (gate)
                {
                    (socket, socketToken) = (ws, token);
                    carried = Recorder.LatestText;
                    firstText = true;
                }
                if (Reconnecting) { Reconnecting = false; Changed?.Invoke(); }
                _ = Task.Run(() => Receive(ws));
                return ws;
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or System.Net.Http.HttpRequestException)
            {
                var status = (int)ws.HttpStatusCode;
                ws.Dispose();
                if (of == null)
                    throw new TranscriberException(status == 0
                        ? "Couldn't reach the server. Check the internet connection and try again."
                        : $"The server refused the connection ({status}). Sign in again and try again.");
            }
            if (!Reconnecting) { Reconnecting = true; Changed?.Invoke(); }
            try { await Task.Delay(1000, closing.Token); }
            catch (OperationCanceledException) { return null; }
        }
    }

    // Reads one socket until it closes: texts are recorded, an error refuses the run, and a drop
    // while the run plays on is shown as reconnecting (the sender reopens at its next message).
    async Task Receive(ClientWebSocket ws)
    {
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        try
        {
            while (true)
            {
                var got = await ws.ReceiveAsync(buffer, closing.Token);
                if (got.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, got.Count);
                if (!got.EndOfMessage) continue;
                Heard(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length), ws);
                message.SetLength(0);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException or ObjectDisposedException) { }
        Dropped(ws);
    }

    void Heard(string json, ClientWebSocket ws)
    {
        string? text = null, error = null;
        bool isFinal = false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var e)) error = e.ToString();
            if (root.TryGetProperty("text", out var t)) text = t.GetString();
            isFinal = root.TryGetProperty("final", out var f) && f.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return; }
        double at;
        lock (gate)
        {
            if (socket != ws) return;
            if (error != null) refused = true;
            at = newest;
            if (text != null && firstText && text.StartsWith(carried, StringComparison.Ordinal)) carried = "";
            if (text != null && carried.Length > 0) text = (carried + " " + text).Trim();
            firstText &= text == null;
        }
        if (error != null)
        {
            Error = error;
            final.TrySetResult();
        }
        if (text != null) Recorder.Record(text, at);
        if (isFinal) final.TrySetResult();
        Changed?.Invoke();
    }

    void Dropped(ClientWebSocket ws)
    {
        bool reconnecting;
        lock (gate)
        {
            if (socket != ws) return;
            socket = null;
            reconnecting = running && !ended && !refused && !closing.IsCancellationRequested;
        }
        ws.Dispose();
        if (reconnecting && !Reconnecting) { Reconnecting = true; Changed?.Invoke(); }
    }

    /// <summary>
    /// Ends the run: waits (bounded) for the tracker's answers to the frames sent, sends
    /// {"end":true} and waits (bounded) for the final text, then closes the socket.
    /// </summary>
    public async Task Finish()
    {
        lock (gate) if (!running) return;
        var until = DateTime.UtcNow + FinalWait;
        while (tracker != null && DateTime.UtcNow < until)
        {
            lock (gate) if (linesRead >= framesSent || refused) break;
            await Task.Delay(20);
        }
        TaskCompletionSource done;
        lock (gate)
        {
            ended = true;
            done = final;
            if (!refused) outgoing.Writer.TryWrite((run, "{\"end\":true}"));
        }
        await Task.WhenAny(done.Task, Task.Delay(FinalWait));
        var ws = TakeSocket();
        Reconnecting = false;
        if (ws != null) await Close(ws);
        Changed?.Invoke();
    }

    static async Task Close(ClientWebSocket ws)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException or ObjectDisposedException) { }
        ws.Dispose();
    }

    /// <summary>Finished sentences with the video time each began (the first text reaching it).</summary>
    public List<TranscriptLine> Lines(bool showOffensive)
    {
        var (sentences, times) = Sentences();
        int finished = sentences.Count > 0 && !Ends(sentences[^1]) ? sentences.Count - 1 : sentences.Count;
        return [.. Enumerable.Range(0, finished).Select(i => new TranscriptLine(i, times[i], Mask(sentences[i], showOffensive)))];
    }

    /// <summary>The sentence still growing, "" when none.</summary>
    public string InProgress(bool showOffensive)
    {
        var sentences = TranscriptWriter.Sentences(TranscriptRecorder.Normalize(Recorder.LatestText));
        return sentences.Count > 0 && !Ends(sentences[^1]) ? Mask(sentences[^1], showOffensive) : "";
    }

    static bool Ends(string sentence) => ".?!".Contains(sentence[^1]);

    // The sentences of the latest text, each timed by the first snapshot that reaches past its start.
    (List<string>, List<double>) Sentences()
    {
        var snapshots = Recorder.AllSnapshots;
        string latest = TranscriptRecorder.Normalize(snapshots.Count > 0 ? snapshots[^1].Text : "");
        var sentences = TranscriptWriter.Sentences(latest);
        var times = new List<double>();
        int offset = 0;
        foreach (var s in sentences)
        {
            offset = latest.IndexOf(s, offset, StringComparison.Ordinal);
            times.Add(snapshots.First(x => x.Text.Length > offset).Time);
            offset += s.Length;
        }
        return (sentences, times);
    }

    // Swear words keep their first letter, the rest starred ("f***"), unless shown.
    static string Mask(string text, bool showOffensive) =>
        showOffensive ? text : Swear().Replace(text, m => m.Value[0] + new string('*', m.Length - 1));

    [GeneratedRegex(@"\b((mother)?fuck\w*|shit\w*|cunt\w*|bitch\w*|bastards?|bollocks|wank\w*|twats?|pricks?|dicks?|cocks?|piss\w*|assholes?|arse(holes?)?|ass|damn\w*|crap\w*)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex Swear();

    /// <summary>The transcript as a .txt, .srt or .ass text, from the recorder's cues.</summary>
    public string Saved(CaptionFile.Format format, double lag, VideoItem video)
    {
        var cues = Recorder.Cues(lag, videoEnd: video.Duration);
        return format switch
        {
            CaptionFile.Format.Srt => TranscriptWriter.Srt(cues),
            CaptionFile.Format.Ass => TranscriptWriter.Ass(cues, video.Width, video.Height, Path.GetFileNameWithoutExtension(video.Name)),
            _ => TranscriptWriter.Txt(cues),
        };
    }

    /// <summary>Ends the run and takes the socket from it, for the caller to close.</summary>
    private ClientWebSocket? TakeSocket()
    {
        lock (gate)
        {
            running = false;
            var ws = socket;
            socket = null;
            return ws;
        }
    }

    /// <summary>The transcript as captions for the editor.</summary>
    public Captions EditorCaptions(double lag) =>
        Captions.Transcribed(Recorder.AllSnapshots, lag);

    /// <summary>Ends the socket and the tracker.</summary>
    public void Dispose()
    {
        closing.Cancel();
        var ws = TakeSocket();
        ws?.Abort();
        ws?.Dispose();
        outgoing.Writer.TryComplete();
        if (tracker is { } process)
        {
            tracker = null;
            try
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(1000)) process.Kill();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception) { }
            process.Dispose();
        }
    }
}

/// <summary>A message for Transcriber.Error.</summary>
sealed class TranscriberException(string message) : Exception(message);
