using System.IO;
using LorlaRa.Capture;
using Xunit;

namespace LorlaRa.Tests;

/// <summary>Account and Updates against the server stand-in.</summary>
[Collection("Data folder")]
public class AccountTests
{
    readonly TestServer server = TestServer.Running;

    /// <summary>
    /// Signs a new Account in with the shared test password and fails the test on any refusal,
    /// since SignIn returns null on success and the server's message otherwise.
    /// </summary>
    static async Task<Account> SignedIn(string email)
    {
        var account = new Account();
        Assert.Null(await account.SignIn(email, TestServer.Password));
        return account;
    }

    [Fact]
    public async Task SignInKeepsTheTokenAndTheAccount()
    {
        using var data = new DataFolder();
        var email = server.NewAccount(minutesLimit: 60, minutesUsed: 12.5);
        var account = new Account();
        int told = 0;
        account.Changed += () => told++;

        Assert.Null(await account.SignIn($" {email.ToUpper()} ", TestServer.Password));

        Assert.Equal(new Account.State(Account.Kind.SignedIn, email), account.Current);
        Assert.NotNull(account.Token);
        Assert.Equal(60, account.MinutesLimit);
        Assert.Equal(12.5, account.MinutesUsed);
        // Changed must fire at least once, but the test does not fix how many times.
        Assert.True(told > 0);
    }

    [Fact]
    public async Task ARefusedSignInShowsTheServersMessage()
    {
        using var data = new DataFolder();
        var account = new Account();
        var error = await account.SignIn(server.NewAccount(), "wrong password");
        Assert.Equal("The e-mail or password is not right.", error);
        Assert.Equal(Account.Kind.SignedOut, account.Current.Kind);
        Assert.Null(account.Token);
    }

    [Theory]
    [InlineData("signedIn")]
    [InlineData("blocked")]
    [InlineData("needsTerms")]
    [InlineData("unverified")]
    [InlineData("pending")]
    public async Task EachKindComesBackAsItsKind(string kind)
    {
        var expected = Enum.Parse<Account.Kind>(kind, true);
        using var data = new DataFolder();
        var email = server.NewAccount(kind, text: "Blocked: the trial has ended.");
        var account = await SignedIn(email);
        Assert.Equal(expected, account.Current.Kind);
        Assert.Equal(expected == Account.Kind.Blocked ? "Blocked: the trial has ended." : email, account.Current.Text);
    }

    [Fact]
    public async Task VerifyingAndAcceptingTheTermsMoveTheAccountOn()
    {
        using var data = new DataFolder();
        var account = await SignedIn(server.NewAccount("unverified"));

        // A wrong code returns the server's message and leaves the account Unverified; the right
        // code, padded with spaces, still passes because the server trims it.
        Assert.Equal("That code is not right. Check the e-mail we sent.", await account.Verify("999999"));
        Assert.Equal(Account.Kind.Unverified, account.Current.Kind);
        Assert.Null(await account.Verify($" {TestServer.Code} "));
        Assert.Equal(Account.Kind.NeedsTerms, account.Current.Kind);
        Assert.Null(await account.AcceptTerms());
        Assert.Equal(Account.Kind.SignedIn, account.Current.Kind);
    }

    [Fact]
    public async Task ChangePasswordTakesTheNewOneOrShowsTheRefusal()
    {
        using var data = new DataFolder();
        var email = server.NewAccount();
        var account = await SignedIn(email);

        Assert.Equal("The current password is not right.", await account.ChangePassword("not it", "a new password"));
        Assert.Null(await account.ChangePassword(TestServer.Password, "a new password"));

        // After signing out, the old password must be refused (a non-null message) and the new one
        // accepted.
        await account.SignOut();
        Assert.NotNull(await account.SignIn(email, TestServer.Password));
        Assert.Null(await account.SignIn(email, "a new password"));
    }

    [Fact]
    public async Task ASecondAccountFindsTheSavedSignIn()
    {
        using var data = new DataFolder();
        var email = server.NewAccount(minutesLimit: 30);
        var first = await SignedIn(email);

        // A second instance over the same data folder must already hold the first one's token and
        // state before any Refresh; the Refresh then confirms them and fills in the minutes limit.
        var again = new Account();
        Assert.Equal(first.Token, again.Token);
        Assert.Equal(new Account.State(Account.Kind.SignedIn, email), again.Current);
        await again.Refresh();
        Assert.Equal(Account.Kind.SignedIn, again.Current.Kind);
        Assert.Equal(30, again.MinutesLimit);
    }

    [Fact]
    public async Task SignOutForgetsTheToken()
    {
        using var data = new DataFolder();
        var account = await SignedIn(server.NewAccount());
        // Made while still signed in, so it holds the token that the sign-out below will cancel on
        // the server.
        var kept = new Account();

        await account.SignOut();

        Assert.Null(account.Token);
        Assert.Equal(Account.Kind.SignedOut, account.Current.Kind);
        // A fresh instance finds no saved token once the sign-out has happened.
        Assert.Null(new Account().Token);
        // The server forgot it too: an instance still holding it is signed out at its next refresh.
        await kept.Refresh();
        Assert.Equal(Account.Kind.SignedOut, kept.Current.Kind);
        Assert.Null(kept.Token);
    }

    [Fact]
    public async Task ACheckFindsANewerRelease()
    {
        using var data = new DataFolder();
        var updates = new Updates();
        await updates.Check();

        Assert.Equal(Updates.Kind.Available, updates.State);
        Assert.Equal(TestServer.ReleaseVersion, updates.Notice?.Version);
        Assert.Equal(["Starts faster", "Fewer crashes"], updates.Latest!.ChangeList);
        Assert.NotNull(updates.LastChecked);
    }

    [Fact]
    public async Task TheSameVersionIsNoNotice()
    {
        using var data = new DataFolder();
        var release = File.ReadAllText(server.ReleaseFile);
        File.WriteAllText(server.ReleaseFile, release.Replace(TestServer.ReleaseVersion, AppInfo.Version));
        try
        {
            var updates = new Updates();
            await updates.Check();
            Assert.Equal(Updates.Kind.UpToDate, updates.State);
            Assert.Null(updates.Latest);
            Assert.Null(updates.Notice);
        }
        finally { File.WriteAllText(server.ReleaseFile, release); }
    }

    [Fact]
    public async Task ACheckWithTheServerDownFails()
    {
        // A free port has nothing listening on it, so the check cannot reach a server.
        var updates = new Updates(new Uri($"http://127.0.0.1:{TestServer.FreePort()}/"));

        await updates.Check();

        Assert.Equal(Updates.Kind.Failed, updates.State);
        Assert.NotEqual("", updates.Error);
        Assert.Null(updates.Notice);
        Assert.Null(updates.LastChecked);
    }

    [Fact]
    public async Task DownloadWritesTheInstallerIntoTheDataFolder()
    {
        using var data = new DataFolder();
        var updates = new Updates();
        await updates.Check();
        var seen = new List<double>();
        // Records Progress at each Changed event so the test can see at least one value strictly
        // between 0 and 1, not only the final 1.
        updates.Changed += () => seen.Add(updates.Progress);

        await updates.Download();

        Assert.Equal(Updates.Kind.Downloaded, updates.State);
        // The installer keeps the server's file name and lands in this test's data folder, with
        // the same bytes as the served file.
        Assert.Equal(Path.Combine(data.Path, Path.GetFileName(server.InstallerFile)), updates.DownloadedFile);
        Assert.Equal(File.ReadAllBytes(server.InstallerFile), File.ReadAllBytes(updates.DownloadedFile!));
        Assert.Contains(seen, p => p > 0 && p < 1);
        Assert.Equal(1, updates.Progress);
    }
}
