// TODO(#5): placeholder until the account lands.
namespace LorlaRa.Capture;

internal sealed class Account
{
    public enum Kind { SignedOut, SignedIn, Blocked, NeedsTerms, Unverified, Pending }
    public readonly record struct State(Kind Kind, string Text);
    public State Current { get; private set; } = new(Kind.SignedOut, "");
    public double? MinutesLimit { get; private set; }
    public double MinutesUsed { get; private set; }
    public string? Token { get; private set; }
    public event Action? Changed;
    public Task<string?> SignIn(string email, string password) => Task.FromResult<string?>("Not written yet");
    public Task<string?> Verify(string code) => Task.FromResult<string?>("Not written yet");
    public Task<string?> AcceptTerms() => Task.FromResult<string?>("Not written yet");
    public Task<string?> ChangePassword(string current, string newPassword) => Task.FromResult<string?>("Not written yet");
    public Task Refresh() => Task.CompletedTask;
    public Task SignOut() { Changed?.Invoke(); return Task.CompletedTask; }
}
