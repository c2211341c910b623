/*
 * Keeps one lazily opened video reader and uses it to fetch exact frames, filmstrip thumbnails and
 * keyframe positions. A one-slot semaphore admits a single request at a time, and decoding runs
 * through Task.Run so the caller's thread does not wait on it. Every path that takes the slot
 * releases it through Done. position holds the time of the last decoded frame so Frame can read
 * forward instead of seeking for nearby later targets. Any VideoException closes the reader, and
 * the next request reopens it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LorlaRa.Engine;

// Random-access frame extraction: seek to `time` and return the frame at or just
// before it. Serialized on a background thread.
public sealed class FrameGrabber : IDisposable
{
    public string? Path { get; }
    private readonly SemaphoreSlim busy = new(1, 1);
    private VideoReader? reader;
    /// <summary>
    /// NaN means the reader's position is unknown, which forces a seek.
    /// </summary>
    private double position = double.NaN;
    private volatile bool disposed;

    public FrameGrabber(string path)
    {
        Path = path;
    }

    // The frame at `time`. When seeking, the first earlier frame decoded is
    // offered to `approximate` at once so the caller can show something; the
    // caller upgrades to the returned frame when it arrives.
    public async Task<VideoFrame?> Frame(double time, CancellationToken cancel, Action<VideoFrame>? approximate = null)
    {
        // Returning before the try keeps Done from releasing a slot that was never taken.
        try { await busy.WaitAsync(cancel); } catch (OperationCanceledException) { return null; }
        try {
            return await Task.Run(() =>
            {
                try
                {
                    if (disposed) return null;
                    reader ??= VideoReader.Open(Path!);
                    // Half a frame of tolerance: at 30 fps, a frame up to about 0.0167 s before
                    // the target counts as the target.
                    double margin = 0.5 / reader.FrameRate;
                    // Example: position 10.0 and target 11.2 decodes forward; a target within the
                    // margin after the position, behind it, or 3 s or more ahead seeks, since the
                    // frame at the position is then the one.
                    bool sequential = !double.IsNaN(position) && time - margin > position && time - position < 3;
                    // After a seek the position is unknown until a frame decodes.
                    if (!sequential) { reader.Seek(time); position = double.NaN; }
                    VideoFrame? frame = null;
                    bool first = true;
                    while ((frame = reader.Next()) != null)
                    {
                        position = frame.Time;
                        if (frame.Time >= time - margin) return frame;
                        if (cancel.IsCancellationRequested) return null;
                        if (first && !sequential)
                        approximate?.Invoke(frame);
                        first = false;
                    }
                    // The loop exits only when Next returns null, so the end of stream yields
                    // null.
                    position = double.NaN;
                    return frame;
                }
                catch (VideoException) { Reset(); return null; }
            });
        } finally { Done(); }
    }

    // The first frame decoded after seeking to `time`, scaled down so the
    // caller can build a filmstrip. Null when the container is undecodable
    // or nothing decodes.
    public async Task<VideoFrame?> Near(double time, int maxWidth, int maxHeight, CancellationToken cancel)
    {
        try { await busy.WaitAsync(cancel); } catch (OperationCanceledException) { return null; }
        try
        {
            return await Task.Run(() =>
            {
                try
                {
                    if (disposed) return null;
                    reader ??= VideoReader.Open(Path!);
                    // Always seeks, unlike Frame, because thumbnails jump between distant times.
                    reader.Seek(time);
                    var frame = reader.Next();
                    position = frame?.Time ?? double.NaN;
                    return frame?.Scaled(maxWidth, maxHeight);
                }
                catch (VideoException) { Reset(); return null; }
            });
        }
        finally { Done(); }
    }

    // Where does the keyframe governing `time` start? With packets copied
    // rather than re-encoded, export has to cut each output segment at one.
    public async Task<double?> KeyframeBefore(double time)
    {
        // Takes no token, so this waits for the slot however long earlier requests take.
        await busy.WaitAsync();
        try { return await Task.Run(() =>
        {
            try
            {
                if (disposed) return null;
                reader ??= VideoReader.Open(Path!);
                // The time of the first frame decoded after the seek is reported as the keyframe;
                // negative times clamp to 0.
                reader.Seek(Math.Max(0, time));
                var frame = reader.Next();
                position = frame?.Time ?? double.NaN;
                return frame?.Time;
            }
            catch (VideoException) { Reset(); return null; }
        }); }
        finally { Done(); }
    }

    // The next keyframe after `time`. Seeks land at or before the target, so
    // probe ever further ahead until one lies beyond it.
    public async Task<double?> KeyframeAfter(double time, double duration)
    {
        double? found = null;
        // Expand until a keyframe beyond `time` shows up. A keyframe exactly
        // at `time` does not count, so keep looking past it.
        for (double step = 0.5; time + step < duration + 1; step *= 2)
        {
            double? next = await KeyframeBefore(Math.Min(time + step, duration));
            // 1 ms tolerance keeps a keyframe at `time` itself from counting.
            if (next is { } n && n > time + 0.001) { found = n; break; }
        }
        if (found is not { } best) return null;
        // The first hit can be far beyond the first keyframe (sparse GOPs are
        // common on screen recordings), so close in by bisection: KeyframeBefore
        // of a midpoint answers whether a keyframe exists strictly between.
        double lo = time, hi = best;
        // At most 8 rounds, or until the window is 0.1 s; each round is a seek. A hit past `time`
        // at mid lowers hi; a miss raises lo.
        for (int i = 0; i < 8 && hi - lo > 0.1; i++)
        {
            double mid = (lo + hi) / 2;
            double? candidate = await KeyframeBefore(mid);
            if (candidate is { } c && c > time + 0.001) { best = Math.Min(best, c); hi = mid; }
            else lo = mid;
        }
        return best;
    }

    /// <summary>
    /// Runs only while the slot is held, either inside a grab or from Dispose after taking it.
    /// </summary>
    private void Reset()
    {
        reader?.Dispose();
        reader = null;
        position = double.NaN;
    }

    public void Dispose()
    {
        // Volatile because worker lambdas read it on pool threads.
        disposed = true;
        // A grab in flight finishes on its own; only touch the decoder when
        // nobody holds it.
        if (!busy.Wait(0)) return;
        // Releasing lets later calls still enter; they see the flag and return null.
        try { Reset(); } finally { busy.Release(); }
    }

    // Dispose can flag disposal while a grab still holds the decoder, so that
    // grab, once it lets the slot go, is the one that has to release it.
    private void Done() { busy.Release(); if (disposed) Dispose(); }
}
