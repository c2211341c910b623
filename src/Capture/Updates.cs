// TODO(#5): placeholder until the update checks land.
namespace LorlaRa.Capture;

internal sealed class Updates
{
    public enum Kind { NotChecked, Checking, UpToDate, Available, Failed, Downloading, Downloaded, DownloadFailed }
    public sealed record Release(string Version, string Notes, List<string> ChangeList, string Url);
    public Kind State { get; private set; }
    public Release? Latest { get; private set; }
    public Release? Notice => null;
    public string? DownloadedFile { get; private set; }
    public DateTime? LastChecked { get; private set; }
    /// <summary>0 to 1 while downloading.</summary>
    public double Progress { get; private set; }
    public string Error { get; private set; } = "";
    public event Action? Changed;
    public Task Check() { Changed?.Invoke(); return Task.CompletedTask; }
    public Task Download() => Task.CompletedTask;
}
