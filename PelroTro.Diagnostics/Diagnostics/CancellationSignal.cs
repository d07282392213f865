namespace PelroTro.Diagnostics.Diagnostics;

/// <summary>One possible cancellation source (USER_WINDOW, SESSION_LIFETIME, …) and whether it fired.</summary>
public sealed record CancellationSignal(string Source, CancellationToken Token, bool Triggered = false)
{
    public bool IsTriggered => Triggered || Token.IsCancellationRequested;
}
