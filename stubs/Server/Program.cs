/*
 * A stand-in for the sign-in, update and recognition service that LorlaRa talks to, for
 * the tests and for running the program where the real server can't be had. It
 * recognises no real signing: its transcript is made up from the tracker lines it is sent (a word
 * chosen by where the points fall, added every half second while "signing" holds, a full stop after
 * a second's pause). It counts the minutes of video each account sends and refuses a run once the
 * account's limit is reached. Accounts live in memory, read from the accounts file it is started
 * with (an e-mail it doesn't know yet is looked up there again, so tests can add accounts).
 *
 *   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 --accounts accounts.json
 *       --release release.json [--installer LorlaRa-setup.exe]
 *
 * accounts.json: [{"email", "password", "kind": "signedIn|blocked|needsTerms|unverified|pending",
 *   "text" (the reason when blocked), "code" (the verification code), "minutesLimit" (null =
 *   unlimited), "minutesUsed"}]; release.json: {"version", "notes", "changes": [..], "url"}; with
 * --installer the url is this server's download of that file.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
string accountsFile = app.Configuration["accounts"] ?? throw new ArgumentException("--accounts FILE is needed");
string releaseFile = app.Configuration["release"] ?? throw new ArgumentException("--release FILE is needed");
string? installer = app.Configuration["installer"];
var accounts = new List<Acc>();
var tokens = new Dictionary<string, Acc>();

// The account a request's "Authorization: Bearer TOKEN" names, or null.
Acc? Caller(HttpContext c)
{
    var auth = c.Request.Headers.Authorization.ToString();
    lock (accounts) return auth.StartsWith("Bearer ") && tokens.TryGetValue(auth[7..], out var a) ? a : null;
}
IResult Refuse(int status, string error) => Results.Json(new { error }, statusCode: status);
IResult Authed(HttpContext c, Func<Acc, IResult> then)
{
    if (Caller(c) is not { } a) return Refuse(401, "You are signed out. Please sign in again.");
    lock (accounts) return then(a);
}
object View(Acc a) => new { kind = a.Kind, text = a.Kind == "blocked" ? a.Text ?? "" : a.Email, a.MinutesLimit, a.MinutesUsed };
string? Refusal(Acc a)
{
    lock (accounts)
        return a.Kind != "signedIn" ? "This account can't transcribe yet."
            : a.MinutesLimit is { } limit && a.MinutesUsed >= limit ? "Your captioning minutes are used up." : null;
}

app.MapPost("api/app/sign-in", (SignIn b) =>
{
    if (string.IsNullOrEmpty(b.App) || string.IsNullOrEmpty(b.Version)) return Refuse(400, "Which app is signing in?");
    lock (accounts)
    {
        Acc? Find() => accounts.Find(a => a.Email.Equals(b.Email.Trim(), StringComparison.OrdinalIgnoreCase));
        if (Find() == null)
            accounts.AddRange(JsonSerializer.Deserialize<List<Acc>>(File.ReadAllText(accountsFile), web)!
                .Where(n => !accounts.Exists(a => a.Email == n.Email)));
        if (Find() is not { } a || a.Password != b.Password) return Refuse(401, "The e-mail or password is not right.");
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        tokens[token] = a;
        return Results.Json(new { token, account = View(a) });
    }
});
app.MapGet("api/app/account", (HttpContext c) => Authed(c, a => Results.Json(View(a))));
app.MapPost("api/app/verify", (HttpContext c, JsonObject b) => Authed(c, a =>
{
    if (a.Kind != "unverified") return Results.Json(View(a));
    if ((string?)b["code"] is not { } code || code.Trim() != a.Code) return Refuse(400, "That code is not right. Check the e-mail we sent.");
    a.Kind = "needsTerms";
    return Results.Json(View(a));
}));
app.MapPost("api/app/terms", (HttpContext c) => Authed(c, a =>
{
    if (a.Kind == "needsTerms") a.Kind = "signedIn";
    return Results.Json(View(a));
}));
app.MapPost("api/app/password", (HttpContext c, JsonObject b) => Authed(c, a =>
{
    if ((string?)b["current"] != a.Password) return Refuse(400, "The current password is not right.");
    if ((string?)b["new"] is not { Length: >= 8 } password) return Refuse(400, "The new password needs at least 8 characters.");
    a.Password = password;
    return Results.NoContent();
}));
app.MapPost("api/app/sign-out", (HttpContext c) =>
{
    lock (accounts) tokens.Remove(c.Request.Headers.Authorization.ToString().Replace("Bearer ", ""));
    return Results.NoContent();
});
app.MapGet("api/app/updates", (HttpContext c) =>
{
    var release = JsonNode.Parse(File.ReadAllText(releaseFile))!;
    if (installer != null) release["url"] = $"{c.Request.Scheme}://{c.Request.Host}/download/{Path.GetFileName(installer)}";
    return Results.Text(release.ToJsonString(), "application/json");
});
if (installer != null)
    app.MapGet("download/{name}", (string name) => name == Path.GetFileName(installer)
        ? Results.File(Path.GetFullPath(installer), "application/octet-stream", name) : Results.NotFound());

// The recognition socket: tracker lines in, the whole transcript out whenever it changes.
app.Map("api/app/ws", async (HttpContext c) =>
{
    if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
    if (Caller(c) is not { } a) { c.Response.StatusCode = 401; return; }
    using var ws = await c.WebSockets.AcceptWebSocketAsync();
    var run = new Transcript();
    async Task Send(object message) =>
        await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, web), WebSocketMessageType.Text, true, default);
    var refusal = Refusal(a);
    while (refusal == null)
    {
        var message = new MemoryStream();
        var buffer = new byte[8192];
        WebSocketReceiveResult got;
        do
        {
            got = await ws.ReceiveAsync(buffer, default);
            message.Write(buffer, 0, got.Count);
        } while (!got.EndOfMessage);
        if (got.MessageType == WebSocketMessageType.Close)
        {
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
            return;
        }
        var line = JsonNode.Parse(Encoding.UTF8.GetString(message.ToArray()))!;
        if (line["end"] != null)
        {
            run.End();
            await Send(new { text = run.Text, final = true });
            break;
        }
        var before = run.Text;
        var seconds = run.Add(line);
        lock (accounts) a.MinutesUsed += seconds / 60;
        if (run.Text != before) await Send(new { text = run.Text });
        refusal = Refusal(a);
    }
    if (refusal != null) await Send(new { error = refusal });
    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, refusal ?? "finished", default);
});

app.Run();

/// <summary>An account as the accounts file holds it.</summary>
sealed class Acc
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Kind { get; set; } = "signedIn";
    public string? Text { get; set; }
    public string? Code { get; set; }
    public double? MinutesLimit { get; set; }
    public double MinutesUsed { get; set; }
}

record SignIn(string Email, string Password, string? App, string? Version, string? Computer, string? Windows, string? Model);

/// <summary>One run's transcript, made up from the tracker lines (see the top of the file).</summary>
sealed class Transcript
{
    static readonly string[] Words = ["hello", "thank", "you", "good", "morning", "please", "friend", "help", "name"];
    readonly List<string> sentences = [], words = [];
    double? last, lastWord, pauseFrom;

    public string Text => string.Join(" ", sentences.Append(Sentence(false)).Where(s => s.Length > 0));

    /// <summary>Takes one tracker line; returns the seconds of video it adds (at most one).</summary>
    public double Add(JsonNode line)
    {
        var time = line["time"]!.GetValue<double>();
        var seconds = last is { } l ? Math.Clamp(time - l, 0, 1) : 0;
        last = time;
        if (line["signing"]?.GetValue<bool>() == true)
        {
            pauseFrom = null;
            if (lastWord == null || time - lastWord >= 0.5)
            {
                words.Add(WordAt(line["points"] as JsonArray));
                lastWord = time;
            }
        }
        else
        {
            lastWord = null;
            pauseFrom ??= time;
            if (time - pauseFrom >= 1) End();
        }
        return seconds;
    }

    /// <summary>Closes the sentence in progress with a full stop.</summary>
    public void End()
    {
        if (words.Count > 0) sentences.Add(Sentence(true));
        words.Clear();
    }

    string Sentence(bool done) =>
        words.Count == 0 ? "" : char.ToUpper(words[0][0]) + string.Join(" ", words)[1..] + (done ? "." : "");

    /// <summary>The word of the cell, in a 3×3 grid over the frame, where the points' mean falls.</summary>
    static string WordAt(JsonArray? points)
    {
        var p = points?.Select(q => (X: q![0]!.GetValue<double>(), Y: q[1]!.GetValue<double>())).ToList() ?? [];
        if (p.Count == 0) return Words[4];
        int column = Math.Clamp((int)(p.Average(q => q.X) * 3), 0, 2), row = Math.Clamp((int)(p.Average(q => q.Y) * 3), 0, 2);
        return Words[row * 3 + column];
    }
}
