/*
 * The account signed in to the server: signs in, verifies the e-mail's code,
 * accepts the terms, changes the password, refreshes and signs out over HTTP with JSON bodies and
 * the Bearer token. The token and the account as last seen are kept in AppInfo.DataFolder, so a
 * new Account (the next start) is still signed in. Each call that can be refused returns null on
 * success or the message to show: the server's own, or one saying it can't be reached. Changed is
 * raised, from whatever thread the answer came on, whenever the account changes.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorlaRa.Capture;

/// <summary>The signed-in account, from the server.</summary>
internal sealed class Account
{
    public enum Kind { SignedOut, SignedIn, Blocked, NeedsTerms, Unverified, Pending }
    /// <summary>Text is the e-mail, or the reason when Blocked.</summary>
    public readonly record struct State(Kind Kind, string Text);

    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    static string FilePath => Path.Combine(AppInfo.DataFolder, "account.json");

    public State Current { get; private set; } = new(Kind.SignedOut, "");
    /// <summary>Captioning minutes the account may use; null is unlimited.</summary>
    public double? MinutesLimit { get; private set; }
    public double MinutesUsed { get; private set; }
    /// <summary>The server's token for this sign-in; null when signed out.</summary>
    public string? Token { get; private set; }
    public event Action? Changed;

    /// <summary>Picks up the sign-in that an earlier run saved, as that run last saw it.</summary>
    public Account()
    {
        try
        {
            var saved = JsonNode.Parse(File.ReadAllText(FilePath))!;
            Token = (string?)saved["token"];
            if (Token != null) Take(saved["account"]!, save: false);
        }
        catch (Exception) { Token = null; }
    }

    public async Task<string?> SignIn(string email, string password)
    {
        var (body, error) = await Send(HttpMethod.Post, "api/app/sign-in", new
        {
            email = email.Trim(),
            password,
            app = AppInfo.ServerID,
            version = AppInfo.Version,
            computer = AppInfo.ComputerName,
            // Read from the Windows registry, which other systems (the tests' machines) lack.
            windows = OperatingSystem.IsWindows() ? AppInfo.WindowsVersion : "",
            model = OperatingSystem.IsWindows() ? AppInfo.Model : "",
        });
        if (error != null) return error;
        Token = (string?)body!["token"];
        Take(body["account"]!);
        return null;
    }

    public async Task<string?> Verify(string code) => Moved(await Send(HttpMethod.Post, "api/app/verify", new { code = code.Trim() }));

    public async Task<string?> AcceptTerms() => Moved(await Send(HttpMethod.Post, "api/app/terms"));

    public async Task<string?> ChangePassword(string current, string newPassword) =>
        (await Send(HttpMethod.Post, "api/app/password", new { current, @new = newPassword })).Error;

    /// <summary>Asks the server for the account again; a server that can't be reached leaves it as it was.</summary>
    public async Task Refresh()
    {
        if (Token == null) return;
        var (body, error) = await Send(HttpMethod.Get, "api/app/account");
        if (error == null) Take(body!);
    }

    /// <summary>Tells the server (whether or not it hears) and forgets the token.</summary>
    public async Task SignOut()
    {
        if (Token != null) await Send(HttpMethod.Post, "api/app/sign-out");
        Forget();
    }

    /// <summary>Takes the account that a verify or terms call answered with.</summary>
    string? Moved((JsonNode? Body, string? Error) answer)
    {
        if (answer.Error == null) Take(answer.Body!);
        return answer.Error;
    }

    /// <summary>Shows the server's <c>account</c> and saves it with the token.</summary>
    void Take(JsonNode account, bool save = true)
    {
        var kind = Enum.TryParse<Kind>((string?)account["kind"], true, out var k) ? k : Kind.SignedOut;
        Current = new(kind, (string?)account["text"] ?? "");
        MinutesLimit = (double?)account["minutesLimit"];
        MinutesUsed = (double?)account["minutesUsed"] ?? 0;
        if (save)
        {
            try { File.WriteAllText(FilePath, new JsonObject { ["token"] = Token, ["account"] = account.DeepClone() }.ToJsonString()); }
            catch (IOException) { }
        }
        Changed?.Invoke();
    }

    void Forget()
    {
        Token = null;
        Current = new(Kind.SignedOut, "");
        MinutesLimit = null;
        MinutesUsed = 0;
        try { File.Delete(FilePath); } catch (IOException) { }
        Changed?.Invoke();
    }

    /// <summary>One call to the server: the answer's JSON, or the message to show. A token the
    /// server no longer knows (401) signs out.</summary>
    async Task<(JsonNode? Body, string? Error)> Send(HttpMethod method, string path, object? body = null)
    {
        try
        {
            using var request = new HttpRequestMessage(method, new Uri(AppInfo.Server, path));
            if (body != null) request.Content = JsonContent.Create(body);
            if (Token != null) request.Headers.Authorization = new("Bearer", Token);
            using var response = await http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode) return (text.Length > 0 ? JsonNode.Parse(text) : null, null);
            if (response.StatusCode == HttpStatusCode.Unauthorized && Token != null) Forget();
            string? error = null;
            try { error = (string?)JsonNode.Parse(text)?["error"]; } catch (JsonException) { }
            return (null, error ?? $"The server refused ({(int)response.StatusCode} {response.ReasonPhrase}).");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return (null, "Can't reach the server. Check the internet connection and try again.");
        }
        catch (JsonException)
        {
            return (null, "The server's answer could not be read.");
        }
    }
}
