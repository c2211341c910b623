/*
 * Decodes video through the ffmpeg program (Ffmpeg: ffmpeg.exe beside the app, else the first
 * ffmpeg on the PATH). Open reads the first video stream's codec, size, rate and length from what
 * `ffmpeg -i` prints. Next starts a decoder when it is first needed: ffmpeg writes raw BGRA frames
 * to its stdout while its showinfo filter writes a line per frame, with pts_time and size, to
 * stderr; the two are paired in order. Seek ends the decoder, so the next Next starts a new one
 * with -ss and -noaccurate_seek, which begins at the keyframe at or before the time, and -copyts,
 * which keeps the file's own timestamps. A decoder that dies mid-stream throws VideoException.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace LorlaRa.Engine;

/// <summary>Reads the frames of a file's first video stream in order, from its start or a keyframe.</summary>
public sealed class VideoReader : IDisposable
{
    private static readonly Lazy<string?> ffmpeg = new(FindFfmpeg);
    private readonly string path;
    /// <summary>The file's start time; frame times count from it.</summary>
    private readonly double start;
    private double seekTo;
    private Decoder? decoder;

    /// <summary>ffmpeg.exe beside the app, else the first ffmpeg on the PATH, else null. Looked up once.</summary>
    public static string? Ffmpeg => ffmpeg.Value;

    public int Width { get; }
    public int Height { get; }
    public double FrameRate { get; }
    /// <summary>Seconds; 0 when the file doesn't say.</summary>
    public double Duration { get; }
    /// <summary>ffmpeg's name for the video codec, such as "h264", "hevc" or "vp9".</summary>
    public string Codec { get; }

    private VideoReader(string path, string codec, int width, int height, double frameRate, double duration, double start)
    {
        this.path = path;
        Codec = codec;
        Width = width;
        Height = height;
        FrameRate = frameRate;
        Duration = duration;
        this.start = start;
    }

    /// <summary>Reads the stream info; throws VideoException for a missing file or one with no video ffmpeg can read.</summary>
    public static VideoReader Open(string path)
    {
        string name = Path.GetFileName(path);
        if (!File.Exists(path)) throw new VideoException($"{name} can't be found.", null);
        var p = Start(["-hide_banner", "-nostdin", "-i", path], output: false);
        string info = p.StandardError.ReadToEnd();
        p.WaitForExit();
        p.Dispose();
        // For example: "Stream #0:0[0x1](und): Video: h264 (High) (avc1 / 0x31637661),
        // yuv420p(progressive), 160x120 [SAR 1:1 DAR 4:3], 3 kb/s, 10 fps, 10 tbr, 10240 tbn (default)".
        var stream = Regex.Match(info, @"Stream #\d+:\d+.*?: Video: (\w+).*?, (\d+)x(\d+).*");
        if (!stream.Success)
        {
            // A file ffmpeg can't open ends with its reason, such as "PATH: Invalid data found when
            // processing input"; one it opens says "Input #0" and lists its streams.
            if (info.Contains("Input #", StringComparison.Ordinal)) throw new VideoException($"{name} has no video.", null);
            var reason = info.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";
            throw new VideoException($"{name} isn't a video that can be played ({reason.Replace(path + ": ", "")}).", null);
        }
        var rate = Regex.Match(stream.Value, @"([\d.]+)(k?) (fps|tbr)");
        double fps = rate.Success ? Number(rate.Groups[1].Value) * (rate.Groups[2].Value == "k" ? 1000 : 1) : 0;
        var length = Regex.Match(info, @"Duration: (\d+):(\d+):([\d.]+)");
        double duration = length.Success
            ? Number(length.Groups[1].Value) * 3600 + Number(length.Groups[2].Value) * 60 + Number(length.Groups[3].Value)
            : 0;
        var from = Regex.Match(info, @"start: (-?[\d.]+)");
        int width = int.Parse(stream.Groups[2].Value), height = int.Parse(stream.Groups[3].Value);
        // A video stored turned (phones) decodes upright, so a quarter turn swaps its size.
        var turn = Regex.Match(info, @"rotation of (-?[\d.]+) degrees");
        if (turn.Success && Math.Abs(Number(turn.Groups[1].Value)) % 180 == 90) (width, height) = (height, width);
        return new VideoReader(path, stream.Groups[1].Value, width, height, fps, duration, from.Success ? Number(from.Groups[1].Value) : 0);
    }

    /// <summary>The next Next() starts at the keyframe at or before <paramref name="time"/> (seconds).</summary>
    public void Seek(double time)
    {
        Stop();
        seekTo = Math.Max(0, time);
    }

    /// <summary>The next frame, or null at the end of the stream.</summary>
    public VideoFrame? Next()
    {
        var d = decoder ??= new Decoder(this);
        if (!d.Frames.TryTake(out var info, Timeout.Infinite))
        {
            // stderr ended, so the decoder is exiting: at the end of the stream, or dead.
            d.Process.WaitForExit();
            if (d.Process.ExitCode == 0) return null;
            throw new VideoException($"The video stopped decoding: {d.Error}", null);
        }
        var pixels = new byte[info.Width * info.Height * 4];
        try { d.Process.StandardOutput.BaseStream.ReadExactly(pixels); }
        catch (Exception ex) when (ex is EndOfStreamException or IOException)
        {
            throw new VideoException($"The video stopped decoding: {d.Error}", ex);
        }
        return new VideoFrame(info.Time, info.Width, info.Height, pixels);
    }

    public void Dispose() => Stop();

    /// <summary>Ends the decoder, if one runs.</summary>
    private void Stop()
    {
        if (decoder is null) return;
        try { decoder.Process.Kill(); } catch (InvalidOperationException) { }
        decoder.Process.Dispose();
        decoder = null;
    }

    /// <summary>One ffmpeg decoding from the reader's seek time, and the frame lines it has printed.</summary>
    private sealed class Decoder
    {
        public readonly Process Process;
        /// <summary>Each frame's (time, width, height) from showinfo, completed when stderr ends.</summary>
        public readonly BlockingCollection<(double Time, int Width, int Height)> Frames = new();
        /// <summary>The last stderr line that isn't showinfo's, for the error message.</summary>
        public volatile string Error = "";
        private double last;

        public Decoder(VideoReader r)
        {
            List<string> args = ["-hide_banner", "-nostdin", "-nostats"];
            if (r.seekTo > 0) args.AddRange(["-ss", r.seekTo.ToString(CultureInfo.InvariantCulture), "-noaccurate_seek"]);
            args.AddRange(["-copyts", "-i", r.path, "-map", "0:v:0", "-vf", "showinfo", "-fps_mode", "passthrough",
                "-f", "rawvideo", "-pix_fmt", "bgra", "pipe:1"]);
            Process = Start(args, output: true);
            Process.ErrorDataReceived += (_, e) => Line(e.Data, r.start);
            Process.BeginErrorReadLine();
        }

        // For example: "[Parsed_showinfo_0 @ 0x55c8] n:   0 pts:  10240 pts_time:1   pos: 935
        // fmt:yuv420p sar:1/1 s:160x120 i:P iskey:1 type:I ...".
        private static readonly Regex frameLine = new(@"\] n: *\d+ .*pts_time:(\S+) .* s:(\d+)x(\d+) ");

        private void Line(string? line, double start)
        {
            if (line is null) { Frames.CompleteAdding(); return; }
            var m = frameLine.Match(line);
            if (m.Success)
            {
                // A frame without a time (NOPTS) takes the one before it.
                if (double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var t)) last = t - start;
                Frames.Add((last, int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value)));
            }
            else if (!line.Contains("Parsed_showinfo", StringComparison.Ordinal)) Error = line.Trim();
        }
    }

    private static Process Start(IEnumerable<string> args, bool output)
    {
        var psi = new ProcessStartInfo(Ffmpeg ?? throw new VideoException("ffmpeg is missing from the app's folder. Reinstall the app.", null))
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = output,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        try { return Process.Start(psi) ?? throw new VideoException("ffmpeg didn't start.", null); }
        catch (Win32Exception ex) { throw new VideoException("ffmpeg didn't start: " + ex.Message, ex); }
    }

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

    private static double Number(string s) => double.Parse(s, CultureInfo.InvariantCulture);
}

/// <summary>One decoded frame: BGRA pixels, top row first.</summary>
public sealed class VideoFrame(double time, int width, int height, byte[] pixels)
{
    /// <summary>Seconds from the start of the file.</summary>
    public double Time { get; } = time;
    public int Width { get; } = width;
    public int Height { get; } = height;
    public int Stride => Width * 4;
    public byte[] Pixels { get; } = pixels;

    /// <summary>A copy that fits in maxWidth × maxHeight, keeping the aspect; this frame when it fits already.</summary>
    public VideoFrame Scaled(int maxWidth, int maxHeight)
    {
        double f = Math.Min((double)maxWidth / Width, (double)maxHeight / Height);
        if (f >= 1) return this;
        int w = Math.Max(1, (int)Math.Round(Width * f)), h = Math.Max(1, (int)Math.Round(Height * f));
        var pixels = new byte[w * h * 4];
        // Each pixel takes the source pixel under its centre.
        for (int y = 0; y < h; y++)
        {
            int sy = Math.Min(Height - 1, (int)((y + 0.5) * Height / h));
            for (int x = 0; x < w; x++)
            {
                int sx = Math.Min(Width - 1, (int)((x + 0.5) * Width / w));
                Buffer.BlockCopy(Pixels, sy * Stride + sx * 4, pixels, (y * w + x) * 4, 4);
            }
        }
        return new VideoFrame(Time, w, h, pixels);
    }
}

/// <summary>A video that can't be opened or that stopped decoding.</summary>
public sealed class VideoException(string message, Exception? inner) : Exception(message, inner);
