/*
 * Gathers the app's fixed settings and lookups in one static class whose properties recompute on
 * every read: service addresses, assembly version, machine details read from the registry, the
 * tracker executable and the local folders. Two records carry a probed video and one transcript
 * cue between other parts of the program. Extension methods map each status value to the
 * indicator's wording, color, icon and glow, with a fallback arm for any value not listed.
 */
using System.IO;

namespace LorlaRa;

/// <summary>Service constants.</summary>
internal static class AppInfo
{
    public const string Name = "LorlaRa";
    public const string ServerID = "video-transcripts";
    public const string MailFrom = "system@captions.example";

    /// <summary>
    /// Read once at type initialization, so changing the environment variable later has no effect;
    /// relative paths such as the socket path resolve against this base, so a base path without a
    /// trailing slash loses its last segment.
    /// </summary>
    public static readonly Uri Server = new(Environment.GetEnvironmentVariable("BRIRENIX_SERVER") ?? "https://captions.example/");
    public static Uri SocketUrl => new UriBuilder(new Uri(Server, "api/app/ws")) { Scheme = Server.Scheme == "http" ? "ws" : "wss", Port = Server.IsDefaultPort ? -1 : Server.Port }.Uri;
    public static readonly Uri TermsUrl = new("https://captions.example/terms");
    public static readonly Uri GuideUrl = new("https://captions.example/get/video-transcripts/guide/windows");

    /// <summary>MAJOR.MINOR.BUILD of this assembly.</summary>
    public static string Version
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is { } ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
        }
    }

    public static string ComputerName => Environment.MachineName;

    /// <summary>"Windows 11 24H2 (22631.4602)" — friendlier than the raw ProductName, which is still
    /// "Windows 10 …" on Windows 11.</summary>
    public static string WindowsVersion
    {
        get
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var name = key?.GetValue("ProductName") as string ?? "Windows";
            var build = key?.GetValue("CurrentBuild") as string ?? "";
            // UBR is stored as a DWORD, so it is matched as int rather than string; a missing key
            // leaves every value at its fallback and the result is "Windows ()".
            var ubr = key?.GetValue("UBR") is int i ? $".{i}" : "";
            var feature = key?.GetValue("DisplayVersion") as string ?? "";
            // Windows 10 vs 11 — build 22000+ is Windows 11.
            if (int.TryParse(build, out var b) && b >= 22000) name = name.Replace("Windows 10", "Windows 11");
            // A missing DisplayVersion leaves two spaces that Replace collapses, e.g. "Windows 10
            // Pro", "", "19045", 3803 gives "Windows 10 Pro (19045.3803)", and with "22H2" it
            // gives "Windows 10 Pro 22H2 (19045.3803)".
            return $"{name} {feature} ({build}{ubr})".Replace("  ", " ");
        }
    }

    /// <summary>Manufacturer + model, e.g. "Dell Inc. OptiPlex 7090".</summary>
    public static string Model
    {
        get
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            string?[] parts = [key?.GetValue("SystemManufacturer") as string, key?.GetValue("SystemProductName") as string];
            // Blank or missing values are skipped and the rest trimmed, so a machine with neither
            // value returns an empty string rather than null.
            return string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));
        }
    }

    /// <summary>Where the SignEngine tracker exe lives — bundled next to this exe, or in the
    /// test install under Program Files.</summary>
    public static string? TrackerExe
    {
        get
        {
            var candidates = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "SignEngine", "SignEngine.exe"),
                @"C:\Program Files\LorlaRa Test\SignEngine\SignEngine.exe"
            };
            // Candidates are checked in order, so a copy bundled beside the app wins over the
            // fixed install path; null means neither file exists.
            return candidates.FirstOrDefault(File.Exists);
        }
    }

    /// <summary>The local data folder under %LocalAppData%. BRIRENIX_DATA_FOLDER overrides it for testing.</summary>
    public static string DataFolder
    {
        get
        {
            var folder = Environment.GetEnvironmentVariable("BRIRENIX_DATA_FOLDER")
                         ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name);
            // Creating the folder on each read lets callers write into it directly;
            // CreateDirectory does nothing when it already exists.
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// Where generated compatible MP4s are saved:
    /// %LocalAppData%\LorlaRa\Compatible.
    /// </summary>
    public static string CacheFolder
    {
        get
        {
            // Unlike DataFolder this path ignores the environment override, so cached copies
            // always land under the user's local application data.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name, "Compatible");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}

/// <summary>A local video file. PlayPath is the MP4 the player and tracker use (may be a cached compatible copy).</summary>
internal sealed record VideoItem(string Path,
                                 string PlayPath,
                                 double Duration,
                                 int Width,
                                 int Height,
                                 double FrameRate)
{
    /// <summary>
    /// Fully qualified because the Path property hides the System.IO.Path class inside this record.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);
}

/// <summary>One transcript cue.</summary>
internal sealed record TranscriptLine(int Id, double Time, string Text);

/// <summary>What the status dot shows: title, subtitle, color, glyph, and whether the dot glows.</summary>
internal static class EngineDisplayInfo
{
    /// <summary>
    /// The discard arm answers for Offline and any value not listed; Color instead sends Off to its
    /// gray fallback.
    /// </summary>
    public static string Title(this EngineDisplay d) => d switch
    {
        EngineDisplay.Off => "Not ready",
        EngineDisplay.Warming => "Getting ready",
        EngineDisplay.Ready => "Ready to transcribe",
        EngineDisplay.Transcribing => "Transcribing",
        EngineDisplay.Paused => "Paused",
        EngineDisplay.Reconnecting => "Reconnecting…",
        _ => "No connection"
    };

    public static string Subtitle(this EngineDisplay d) => d switch
    {
        EngineDisplay.Off => "Sign in to transcribe",
        EngineDisplay.Warming => "A few seconds…",
        EngineDisplay.Ready => "Everything is working",
        EngineDisplay.Transcribing => "Watching the signer",
        EngineDisplay.Paused => "The video is paused",
        EngineDisplay.Reconnecting => "The video keeps playing",
        _ => "Trying again…"
    };

    /// <summary>orange = warming/offline, green = ready/transcribing,
    /// yellow = paused, purple = reconnecting, gray = off.</summary>
    public static System.Windows.Media.Color Color(this EngineDisplay d) => d switch
    {
        EngineDisplay.Warming or EngineDisplay.Offline => System.Windows.Media.Color.FromRgb(255, 159, 10),
        EngineDisplay.Ready or EngineDisplay.Transcribing => System.Windows.Media.Color.FromRgb(48, 209, 88),
        EngineDisplay.Paused => System.Windows.Media.Color.FromRgb(255, 214, 10),
        EngineDisplay.Reconnecting => System.Windows.Media.Color.FromRgb(191, 90, 242),
        _ => System.Windows.Media.Colors.Gray,
    };

    /// <summary>Segoe Fluent Icons codepoints.</summary>
    public static string Glyph(this EngineDisplay d) => d switch
    {
        EngineDisplay.Off => "\uE7E8",
        EngineDisplay.Warming => "\uE916",
        EngineDisplay.Ready => "\uE73E",        // CheckMark
        EngineDisplay.Transcribing => "\uE7B3",
        EngineDisplay.Paused => "\uE769",       // Pause
        EngineDisplay.Reconnecting => "\uE72C", // Refresh
        _ => "\uE7BA",                          // Warning
    };

    /// <summary>
    /// True only for these three states; every other state shows a dot without glow.
    /// </summary>
    public static bool Glows(this EngineDisplay d) => d is EngineDisplay.Warming or EngineDisplay.Ready
                                                        or EngineDisplay.Transcribing;
}
