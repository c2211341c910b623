/*
 * The server stand-in (stubs/Server) for the tests: the module initializer picks a free loopback
 * port and points BRIRENIX_SERVER at it before any test touches AppInfo (which reads it once);
 * TestServer.Running starts the stand-in there on first use, once for the whole run, with an
 * accounts file that tests add their own accounts to, a release file and an installer.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace LorlaRa.Tests;

/// <summary>The running server stand-in, shared by all tests.</summary>
public sealed class TestServer
{
    /// <summary>The password of every account <see cref="NewAccount"/> makes.</summary>
    public const string Password = "password1";
    /// <summary>The verification code of every unverified account.</summary>
    public const string Code = "123456";
    /// <summary>The version of the release the stand-in offers (the app is 1.0.0).</summary>
    public const string ReleaseVersion = "1.1.0";

    static readonly Lazy<TestServer> running = new(() => new TestServer());
    /// <summary>The stand-in, started on first use; it is stopped when the test run ends.</summary>
    public static TestServer Running => running.Value;

    /// <summary>The server's address, as AppInfo.Server has it.</summary>
    public Uri Url { get; } = new(Environment.GetEnvironmentVariable("BRIRENIX_SERVER")!);
    public string Folder { get; } = Directory.CreateTempSubdirectory("lorlara-server-").FullName;
    public string AccountsFile => Path.Combine(Folder, "accounts.json");
    public string ReleaseFile => Path.Combine(Folder, "release.json");
    public string InstallerFile => Path.Combine(Folder, $"LorlaRa-{ReleaseVersion}-setup.exe");
    readonly Process process;
    int accounts;

    [ModuleInitializer]
    internal static void PickPort() =>
        Environment.SetEnvironmentVariable("BRIRENIX_SERVER", $"http://127.0.0.1:{FreePort()}/");

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    TestServer()
    {
        File.WriteAllText(AccountsFile, "[]");
        File.WriteAllText(ReleaseFile, JsonSerializer.Serialize(new
        {
            version = ReleaseVersion, notes = "Faster start-up.", changes = new[] { "Starts faster", "Fewer crashes" }
        }));
        File.WriteAllBytes(InstallerFile, Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray());

        // The test project builds the stand-in (a ProjectReference) into stubs/Server/bin/CONFIG.
        var config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/', '\\')));
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "Server"))) root = root.Parent!;
        var dll = Path.Combine(root.FullName, "stubs", "Server", "bin", config!, "net10.0", "Server.dll");

        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { dll, "--urls", Url.GetLeftPart(UriPartial.Authority), "--accounts", AccountsFile,
                             "--release", ReleaseFile, "--installer", InstallerFile },
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        var listening = new TaskCompletionSource();
        process = new Process { StartInfo = start, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Now listening on") == true) listening.TrySetResult(); };
        process.ErrorDataReceived += (_, _) => { };
        process.Exited += (_, _) => listening.TrySetException(new Exception($"the server stand-in exited ({dll})"));
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        };
        if (!listening.Task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("the server stand-in did not start");
    }

    /// <summary>Adds an account with a new e-mail (returned) to the accounts file; the stand-in reads
    /// it at its first sign-in. Kind as the server says it: signedIn, blocked, needsTerms, unverified,
    /// pending; blocked accounts give <paramref name="text"/> as the reason.</summary>
    public string NewAccount(string kind = "signedIn", double? minutesLimit = null, double minutesUsed = 0, string? text = null)
    {
        lock (this)
        {
            var list = JsonSerializer.Deserialize<List<object>>(File.ReadAllText(AccountsFile))!;
            var email = $"user{++accounts}@example.com";
            list.Add(new { email, password = Password, kind, text, code = Code, minutesLimit, minutesUsed });
            File.WriteAllText(AccountsFile, JsonSerializer.Serialize(list));
            return email;
        }
    }
}
