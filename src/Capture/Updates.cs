/*
 * Update checks: Check asks the server for its latest release of this app and says
 * whether it is newer than this version; Download fetches that release's installer into
 * AppInfo.DataFolder, reporting progress. State names each outcome the Updates tab shows, failures
 * included (with Error), and Changed is raised, from whatever thread, at every change.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace LorlaRa.Capture;

/// <summary>The latest release, whether it is newer, and its download.</summary>
internal sealed class Updates
{
    public enum Kind { NotChecked, Checking, UpToDate, Available, Failed, Downloading, Downloaded, DownloadFailed }
    public sealed record Release(string Version, string Notes, List<string> ChangeList, string Url);
    /// <summary>The server's answer.</summary>
    sealed record Answer(string? Version, string? Notes, List<string>? Changes, string? Url);

    static readonly HttpClient http = new();
    readonly Uri server;

    public Updates() : this(AppInfo.Server) { }

    /// <summary>Asks <paramref name="server"/> rather than AppInfo.Server.</summary>
    internal Updates(Uri server) => this.server = server;

    public Kind State { get; private set; }
    /// <summary>The server's latest release when it is newer than this version, else null; from the last check that worked.</summary>
    public Release? Latest { get; private set; }
    /// <summary>The release to tell of: Latest, which is only ever newer than this version.</summary>
    public Release? Notice => Latest;
    public string? DownloadedFile { get; private set; }
    /// <summary>When a check last worked.</summary>
    public DateTime? LastChecked { get; private set; }
    /// <summary>0 to 1 while downloading.</summary>
    public double Progress { get; private set; }
    /// <summary>Why the last check or download failed.</summary>
    public string Error { get; private set; } = "";
    public event Action? Changed;

    public async Task Check()
    {
        Set(Kind.Checking);
        try
        {
            var url = new Uri(server, $"api/app/updates?app={Uri.EscapeDataString(AppInfo.ServerID)}&version={AppInfo.Version}");
            var a = await http.GetFromJsonAsync<Answer>(url) ?? throw new JsonException();
            var release = new Release(a.Version ?? "", a.Notes ?? "", a.Changes ?? [], a.Url ?? "");
            Latest = Version.TryParse(release.Version, out var v) && v > Version.Parse(AppInfo.Version) ? release : null;
            LastChecked = DateTime.Now;
            Set(Latest != null ? Kind.Available : Kind.UpToDate);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            Set(Kind.Failed, Why(e));
        }
    }

    /// <summary>Fetches Latest's installer; DownloadedFile is where it went.</summary>
    public async Task Download()
    {
        if (Latest is not { } release || State == Kind.Downloading) return;
        Progress = 0;
        Set(Kind.Downloading);
        try
        {
            var url = new Uri(server, release.Url);
            var name = Path.GetFileName(url.LocalPath);
            var file = Path.Combine(AppInfo.DataFolder, name.Length > 0 ? name : $"{AppInfo.Name}-{release.Version}-setup.exe");
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var length = response.Content.Headers.ContentLength ?? 0;
            // Written beside under another name first, so a broken download leaves no installer.
            await using (var from = await response.Content.ReadAsStreamAsync())
            await using (var to = File.Create(file + ".part"))
            {
                var buffer = new byte[81920];
                long done = 0;
                for (int n; (n = await from.ReadAsync(buffer)) > 0;)
                {
                    await to.WriteAsync(buffer.AsMemory(0, n));
                    done += n;
                    // Told at each whole percent, not at each block.
                    if (length > 0 && done * 100 / length > (long)(Progress * 100))
                    {
                        Progress = (double)done / length;
                        Changed?.Invoke();
                    }
                }
            }
            File.Move(file + ".part", file, true);
            DownloadedFile = file;
            Progress = 1;
            Set(Kind.Downloaded);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            Set(Kind.DownloadFailed, Why(e));
        }
    }

    void Set(Kind state, string error = "")
    {
        State = state;
        Error = error;
        Changed?.Invoke();
    }

    static string Why(Exception e) => e switch
    {
        HttpRequestException { StatusCode: { } code } => $"The server answered {(int)code} {code}.",
        HttpRequestException or TaskCanceledException => "Can't reach the server. Check the internet connection.",
        JsonException => "The server's answer could not be read.",
        _ => e.Message,
    };
}
