/*
 * Saves and loads a video's signing progress as a list of time spans, in a JSON file under the
 * app's data folder, one file per video. The file is found by a hash of the video's name, size and
 * last-write time. Any failure to name, read or write the file is swallowed, so the progress
 * simply comes back empty.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorlaRa.Editor;

/// <summary>
/// Where someone is signing, by the time, per video, so signing starts where you left off last
/// time instead of over. Spans are kept by time, not by sentence.
/// </summary>
public static class SigningStore
{
    private static string Folder
    {
        get
        {
            var d = Path.Combine(AppInfo.DataFolder, "Signing");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    private static string? FileFor(string video)
    {
        try
        {
            var fi = new FileInfo(video);
            // The path isn't part of the key, so a moved video keeps its spans, while a renamed or
            // rewritten one starts empty. A missing video makes FileInfo.Length throw, which gives
            // null.
            var basis = $"{fi.Name}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
            var id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(basis)))[..24];
            return Path.Combine(Folder, id + ".json");
        }
        catch (Exception) { return null; }
    }

    public static void Save(List<(double Start, double End)> spans, string video)
    {
        if (FileFor(video) is not { } f) return;
        try { File.WriteAllText(f, JsonSerializer.Serialize(spans.Select(s => new[] { s.Start, s.End }))); }
        catch (Exception) { }
    }

    public static List<(double Start, double End)> Load(string video)
    {
        try
        {
            if (FileFor(video) is not { } f || !File.Exists(f))
                return new();
            // Rows that aren't pairs, or that end before they start, are dropped.
            return (JsonSerializer.Deserialize<double[][]>(File.ReadAllText(f)) ?? [])
                .Where(r => r.Length == 2 && r[1] >= r[0])
                .Select(r => (r[0], r[1]))
                .ToList();
        }
        catch (Exception) { return new(); }
    }
}
