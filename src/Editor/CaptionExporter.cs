/*
 * Renders a captioned copy of a video by decoding its frames, painting each onto a taller canvas
 * with a solid caption bar above or below the picture, blending a rendered caption image on top,
 * and streaming the raw BGRA frames to an ffmpeg process over stdin. ffmpeg reads the audio
 * straight from the source file and encodes the result. Export runs Run on its own thread and
 * hands back a task. Run drives the reader, the caption renderer and ffmpeg one output frame at a
 * time, and Blend does the per-pixel compositing. Cancellation kills ffmpeg, which makes the next
 * pipe write fail.
 */
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Windows.Media.Imaging;
using LorlaRa.Engine;

namespace LorlaRa.Editor;

/// <summary>
/// Exports a video with an open caption bar baked in, for sharing anywhere.
/// Every frame is built right here (the video plus the caption strip), piped to
/// ffmpeg, which muxes the original audio and encodes it to play anywhere.
/// </summary>
static class CaptionExporter
{
    /// <summary>Runs off the UI thread, since encoding can take minutes.</summary>
    public static Task Export(string video, Captions captions, CaptionStyle style, string output,
        Action<double> progress, CancellationToken cancel)
    {
        // The task completes only when Run returns or throws, so a caller awaiting it gets
        // ffmpeg's error text or the cancellation as the task's exception.
        var tcs = new TaskCompletionSource();
        var thread = new Thread(() =>
        {
            try { Run(video, captions, style, output, progress, cancel); tcs.SetResult(); }
            catch (Exception ex) { tcs.SetException(ex); }
        }) { IsBackground = true, Name = "Save video with captions" };
        // STA because the caption images are WPF bitmaps, and WPF objects need a single-threaded
        // apartment. Being a background thread, it won't keep the app alive if the app closes
        // during an export.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    static void Run(string video, Captions captions, CaptionStyle style, string output,
        Action<double> progress, CancellationToken cancel)
    {
        var ffmpeg = AppModel.Ffmpeg ?? throw new IOException("ffmpeg is missing from the app's folder. Reinstall the app.");

        using var reader = VideoReader.Open(video);
        var fw = reader.Width;
        var fh = reader.Height;
        // Rates outside 1 to 120 frames per second are replaced with 30, since the rate sets both
        // the frame count and every frame's time.
        var fps = reader.FrameRate is > 1 and <= 120 ? reader.FrameRate : 30d;
        var duration = reader.Duration;

        // The caption bar is added to the picture's height. Keep the final size even for the H.264 encoder.
        var barH = style.BarHeight(fw, fh);
        // Rounding down to even: a 1281x720 video with a 101-pixel bar gives 1280x820, so the last
        // column, and the last row of picture or bar, can be cut.
        var w = fw / 2 * 2;
        var h = (fh + barH) / 2 * 2;

        // A bar along the top sits above the picture, so the picture starts lower.
        var pos = captions.Spot(style);
        // topPad is how far the picture is pushed down; with a bottom bar it stays zero and the
        // bar starts at row fh instead.
        var topPad = barH > 0 && pos == Position.Top ? barH : 0;

        var psi = new ProcessStartInfo(ffmpeg)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardError = true,
        };
        // Frames come in over stdin and the original audio is read straight off the video, so nothing
        // has to be pre-rendered to disk.
        string[] args =
        [
            "-hide_banner", "-nostats", "-y",
            "-f", "rawvideo", "-pix_fmt", "bgra", "-s", $"{w}x{h}",
            "-r", fps.ToString(CultureInfo.InvariantCulture), "-i", "pipe:0",
            "-i", video,
            // The audio is optional: a video with no sound gets none.
            "-map", "0:v", "-map", "1:a?",

            "-c:v", "h264_mf",
            "-rate_control", "quality", "-quality", "80",
            "-hw_encoding", "0",
            "-pix_fmt", "nv12",

            "-c:a", "aac_mf",
            "-b:a", "192k",

            // Resample the audio to 48 kHz, 16-bit stereo.
            "-af", "aresample=48000,aformat=sample_fmts=s16:channel_layouts=stereo",
            "-shortest",
            "-movflags", "+faststart",
            output,
        ];
        // Only the bundled ffmpeg has those encoders built in; one the user points the app at might
        // not, so it gets the CPU encoders instead, covering every machine.
        if (!string.Equals(Path.GetFullPath(ffmpeg), Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe"), StringComparison.OrdinalIgnoreCase))
        {
            // Swaps the hardware encoder's settings for libx264. The slice keeps everything before
            // "h264_mf", inserts libx264 with its preset and quality, and skips the seven entries
            // from "h264_mf" through "-hw_encoding 0", resuming at "-pix_fmt". Changing the option
            // list above means rechecking that count.
            var vi = Array.IndexOf(args, "h264_mf");
            args = [.. args[..vi], "libx264", "-preset", "veryfast", "-crf", "18", .. args[(vi + 7)..]];
            args[Array.IndexOf(args, "aac_mf")] = "aac";
        }
        foreach (var a in args)
            psi.ArgumentList.Add(a);

        using var p = Process.Start(psi) ?? throw new IOException("ffmpeg didn't start.");
        // A bounded stderr buffer, so a grosser-than-normal video can't grow memory without limit.
        var log = new System.Text.StringBuilder();
        // stderr lines arrive on another thread, so every append and every later read holds the
        // lock. The length check runs before appending, so the log can end a little past 20000
        // characters.
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is { } s)
                lock (log)
                    if (log.Length < 20000) log.AppendLine(s);
        };
        // Reading stderr asynchronously keeps ffmpeg from blocking on a full error pipe while this
        // thread is busy writing frames.
        p.BeginErrorReadLine();
        // Killing ffmpeg on cancel is what frees a write that is stuck waiting on the pipe.
        using var stop = cancel.Register(() =>
        {
            try { p.Kill(); } catch (Exception) { }
        });

        var stdin = p.StandardInput.BaseStream;
        // One canvas, reused for every frame, at 4 bytes per pixel in BGRA order to match the
        // rawvideo size and pixel format given to ffmpeg.
        var frame = new byte[w * h * 4];
        VideoFrame? cur = null;
        var next = reader.Next();
        // These cache the last caption image, so it is only rendered again when the cache key
        // changes.
        string? capKey = null;
        byte[]? capPixels = null;
        int capW = 0, capH = 0;
        // The frame count follows the duration, not the decoded frames: 10.01 s at 30 fps gives
        // 301 frames, and a zero duration still gives one.
        var frames = Math.Max(1L, (long)Math.Ceiling(duration * fps));

        try
        {
            for (long f = 0; f < frames; f++)
            {
                cancel.ThrowIfCancellationRequested();
                var t = f / fps;

                // Keeps the newest source frame at or before the output time plus half a frame. At
                // 30 fps, frame 3 (t = 0.1 s) takes source frames up to about 0.117 s. Faster
                // sources skip frames and slower ones repeat the last.
                while (next != null && next.Time <= t + 0.5 / fps)
                {
                    cur = next;
                    next = reader.Next();
                }

                // Every frame starts opaque black, so margins the picture doesn't cover, and
                // frames before the first decoded one, stay black.
                Array.Clear(frame);
                for (var i = 3; i < frame.Length; i += 4)
                    frame[i] = 255;

                // 1. The caption bar, in its own strip.
                if (barH > 0)
                {
                    // The bar takes the top barH rows when topPad is set, otherwise the rows just
                    // below the picture. The Min guards against the row lost to even rounding.
                    var barTop = topPad == 0 ? fh : 0;
                    var bar = CaptionStyle.ColorOf(style.BoxColor);
                    for (var y = barTop; y < Math.Min(h, barTop + barH); y++)
                        for (var x = 0; x < w; x++)
                        {
                            var i = (y * w + x) * 4;
                            frame[i] = bar.B;
                            frame[i + 1] = bar.G;
                            frame[i + 2] = bar.R;
                        }
                }

                if (cur != null)
                {
                    // Copies row by row using the source stride, clipped to the canvas, so an
                    // odd-sized picture loses its last column or row.
                    var rows = Math.Min(cur.Height, h - topPad);
                    var cols = Math.Min(cur.Width, w);
                    for (var y = 0; y < rows; y++)
                        Buffer.BlockCopy(cur.Pixels, y * cur.Stride, frame, (y + topPad) * w * 4, cols * 4);
                }

                // 2. The captions, blended in at their position.
                var (lines, info) = captions.Display(t, style.ClearAfter, style.Lines == 1, style.Rolls);
                var roll = style.Rolls ? captions.RollStateAt(t, style.ClearAfter) : null;
                // Roll state is part of the key, so a rolling caption is drawn again as it moves
                // even when its text hasn't changed.
                var key = $"{lines}|{info}|{roll?.Key}";
                if (key != capKey)
                {
                    capKey = key;
                    capPixels = null;
                    // When the renderer returns no bitmap, capPixels stays null and the frame gets
                    // no caption.
                    if (CaptionRenderer.Image(lines, style, fw, fh, info, roll) is BitmapSource bmp)
                    {
                        capW = bmp.PixelWidth;
                        capH = bmp.PixelHeight;
                        capPixels = new byte[capW * capH * 4];
                        bmp.CopyPixels(capPixels, capW * 4, 0);
                    }
                }
                if (capPixels != null)
                {
                    // The row of the caption image's top edge. Custom centers it at the fraction
                    // th of the picture height, clamped inside the canvas: th 0.8, fh 720 and capH
                    // 100 give 526. Any other position, or Custom with no height, sits at the
                    // bottom of the canvas.
                    var cy = pos switch
                    {
                        Position.Top => 0,
                        Position.Middle => (h - capH) / 2,
                        Position.Custom when captions.Height is { } th =>
                            // Centered on the same height the on-screen captions use.
                            (int)Math.Clamp(th * fh - capH / 2.0, 0, Math.Max(0, h - capH)),
                        _ => h - capH,
                    };
                    Blend(frame, w, h, capPixels, capW, capH, cy);
                }

                stdin.Write(frame, 0, frame.Length);
                // Progress is reported every 15 frames and held below 1 until ffmpeg has finished
                // and the output exists.
                if (f % 15 == 0)
                    progress(Math.Min(0.99, f / (double)frames));
            }
            // Closing stdin tells ffmpeg the input has ended, so it can finish encoding and exit.
            stdin.Close();
        }
        catch (IOException) when (cancel.IsCancellationRequested)
        {
            // Cancelled: ffmpeg was killed above, so writing to it failed.
        }
        catch (IOException)
        {
            // Writing stopped because ffmpeg quit; its reason is in the log.
            try { p.WaitForExit(5000); } catch (Exception) { }
            lock (log) throw new IOException(LastLine(log.ToString()) ?? "ffmpeg stopped.");
        }
        catch
        {
            // The decoder or the renderer failed: ffmpeg is stopped, or it would wait on its input.
            try { p.Kill(); p.WaitForExit(5000); } catch (Exception) { }
            throw;
        }
        p.WaitForExit();
        // A cancel that came after the last write still ends in an OperationCanceledException,
        // instead of a check of the killed process's exit code.
        cancel.ThrowIfCancellationRequested();

        // A zero exit code with no output file still counts as failure, and ffmpeg's last
        // non-empty stderr line becomes the message.
        if (p.ExitCode != 0 || !File.Exists(output))
            lock (log) throw new IOException(LastLine(log.ToString()) ?? $"ffmpeg stopped ({p.ExitCode}).");
        progress(1);
    }

    /// <summary>ffmpeg's last non-empty line of output.</summary>
    static string? LastLine(string s) =>
        s.Split('\n', StringSplitOptions.RemoveEmptyEntries)
         .Select(l => l.Trim())
         .LastOrDefault(l => l.Length > 0);

    /// <summary>
    /// Composites the caption image onto the canvas at row y0, skipping rows outside the canvas and
    /// columns past its width. The formula takes color values already multiplied by alpha: at a =
    /// 128, a source blue of 64 over 200 gives 64 + 200 * 127 / 255 = 163. The canvas's alpha byte
    /// is left at 255.
    /// </summary>
    static void Blend(byte[] dst, int dw, int dh, byte[] src, int sw, int sh, int y0)
    {
        var cw = Math.Min(sw, dw);
        for (var y = 0; y < sh; y++)
        {
            var dy = y0 + y;
            if (dy < 0 || dy >= dh)
                continue;
            var s = y * sw * 4;
            var d = dy * dw * 4;
            for (var x = 0; x < cw; x++)
            {
                var a = src[s + 3];
                // Fully transparent pixels are skipped and fully opaque ones copied, so only
                // partly transparent pixels do the arithmetic.
                if (a != 0)
                {
                    if (a == 255)
                    {
                        (dst[d], dst[d + 1], dst[d + 2]) = (src[s], src[s + 1], src[s + 2]);
                    }
                    else
                    {
                        var ia = 255 - a;
                        dst[d] = (byte)(src[s] + dst[d] * ia / 255);
                        dst[d + 1] = (byte)(src[s + 1] + dst[d + 1] * ia / 255);
                        dst[d + 2] = (byte)(src[s + 2] + dst[d + 2] * ia / 255);
                    }
                }
                s += 4;
                d += 4;
            }
        }
    }
}
