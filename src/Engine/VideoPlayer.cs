/*
 * Plays a video by pulling decoded frames from a reader and handing each to a callback when its
 * timestamp falls due on a stopwatch, scaled by a speed factor. Cancel and SetPaused flip flags
 * under a lock, and the loop checks those flags between frames, so they can be called from another
 * thread. Started fires before the first delivered frame. Resumed reports each reopen after a read
 * failure. Play blocks until the range ends, playback is cancelled, or retries give up.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace LorlaRa.Engine;

public sealed class VideoPlayer
{
    private readonly object gate = new();
    private bool cancelled;
    private bool paused;
    private double speed = 1.0;

    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    private static extern uint timeBeginPeriod(uint ms);

    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    private static extern uint timeEndPeriod(uint ms);

    public bool Play(string path, double from, double? to, Action<VideoFrame> onFrame, double rate = 1.0)
    {
        // Requests 1 ms system timer resolution so the sleeps below land near frame times; the
        // finally always pairs it with timeEndPeriod.
        timeBeginPeriod(1);
        // A zero or negative rate falls back to normal speed.
        speed = rate > 0 ? rate : 1;
        try
        {

            return Run(path, Math.Max(0, from), to, onFrame);
        }
        finally
        {
            timeEndPeriod(1);
        }
    }

    // Frames are shown on a wall clock anchored at the first frame. When the
    // reader fails, it is reopened at the last frame shown; three failures in
    // a row without progress, or a failure before any frame, give up.
    private bool Run(string path, double start, double? end, Action<VideoFrame> onFrame)
    {
        var sw = Stopwatch.StartNew();
        double origin = 0.0;
        bool anchored = false, started = false;
        double seekTo = start, lastShown = double.NegativeInfinity;
        int failures = 0;
        while (true)
        {
            bool progressed = false;
            string message;
            try
            {
                using var reader = VideoReader.Open(path);
                if (seekTo > 0) reader.Seek(seekTo);
                while (true)
                {
                    var frame = reader.Next();
                    if (frame == null) break;
                    if (IsCancelled) return false;
                    if (end is { } finish && frame.Time > finish) break;
                    // Never show a frame older than one already delivered.
                    if (frame.Time <= lastShown) continue;
                    // Frames decoded before the seek target are dropped, with 1 ms tolerance.
                    if (frame.Time < seekTo - 0.001) continue;
                    if (!anchored)
                    {
                        // Anchors the clock so a frame at `start` is due at origin. Example: at
                        // speed 2, a first frame 0.2 s past start gives origin = now − 0.1, so it
                        // shows immediately.
                        origin = sw.Elapsed.TotalSeconds - (frame.Time - start) / speed;
                        anchored = true;
                    }
                    if (!started)
                    {
                        started = true;
                        Started?.Invoke();
                    }
                    if (IsPaused)
                    {
                        double pausedAt = sw.Elapsed.TotalSeconds;
                        while (IsPaused)
                        {
                            if (IsCancelled) return false;
                            Thread.Sleep(50);
                        }
                        // Shifting origin by the pause length resumes where playback stopped
                        // instead of racing to catch up.
                        origin += sw.Elapsed.TotalSeconds - pausedAt;
                    }

                    // Example: origin 1.0, a frame 3.0 s past start, speed 1.5 is due at stopwatch
                    // 3.0. Late frames are shown at once rather than dropped.
                    double wait = origin + (frame.Time - start) / speed - sw.Elapsed.TotalSeconds;
                    if (wait > 0.002) Thread.Sleep(TimeSpan.FromSeconds(wait));
                    if (IsCancelled) return false;
                    onFrame(frame);
                    lastShown = frame.Time;
                    progressed = true;
                }
                // True when the stream ended or passed `to`; false if cancelled.
                return !IsCancelled;
            }
            catch (VideoException ex)
            {
                message = ex.Message;
            }
            // Counts consecutive reopen attempts that delivered nothing; any delivered frame
            // resets it.
            failures = progressed ? 0 : failures + 1;
            if (failures >= 3 || double.IsNegativeInfinity(lastShown))
                throw new VideoException(message, null);
            Resumed?.Invoke(lastShown, message);
            // Reopen at the last shown frame and re-anchor there, so the retry pause is not caught
            // up; the lastShown check skips the repeated frame.
            seekTo = lastShown;
            anchored = false;
            start = lastShown;
            Thread.Sleep(500);
        }
    }

    public void Cancel() { lock (gate) cancelled = true; }
    public void SetPaused(bool on) { lock (gate) paused = on; }
    private bool IsCancelled { get { lock (gate) return cancelled; } }
    private bool IsPaused { get { lock (gate) return paused; } }
    public event Action<double, string>? Resumed;
    public event Action? Started;
}
