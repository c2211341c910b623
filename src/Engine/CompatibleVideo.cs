/*
 * Prepares a video for playing (AppModel.PrepareVideo forwards here, so tests reach it without
 * loading WPF). It probes the file with VideoReader: an MP4, MOV or M4V whose video is H.264 plays
 * as it is; any other video is converted once with ffmpeg to an H.264/AAC MP4 in AppInfo.CacheFolder,
 * named from the file's name, size and write time, so a later open of the same file reuses it and a
 * changed file gets a new copy. The caller hears why before a conversion, on its own thread.
 */
using System.IO;

namespace LorlaRa.Engine;

internal static class CompatibleVideo
{
    private static readonly string[] Containers = [".mp4", ".mov", ".m4v"];

    /// <summary>The video to play for <paramref name="path"/>; <paramref name="converting"/> is told why ("from MKV") when a copy is made.</summary>
    public static async Task<VideoItem> Prepare(string path, Action<string> converting)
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
        var ffmpeg = VideoReader.Ffmpeg!;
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
}
