namespace ModbusDatalogger.Client.Services;

/// <summary>
/// Tracks the in-memory client session and reports the server declaring it gone.
///
/// Any authenticated call coming back 401 means the session was lost (server
/// restart, elapsed lifetime, disabled account). The first such report behind a
/// signed-in session raises the one-shot <see cref="Expired"/> event; further
/// reports are ignored until the next sign-in.
/// </summary>
public sealed class SessionMonitor
{
    private int _expiring;

    public bool Authenticated { get; private set; }

    public event Action? Expired;

    public void SignedIn()
    {
        Authenticated = true;
        Interlocked.Exchange(ref _expiring, 0);
    }

    public void SignedOut() => Authenticated = false;

    internal void ReportUnauthorized(string path)
    {
        if (!Authenticated || IsAuthEndpoint(path)) return;
        if (Interlocked.Exchange(ref _expiring, 1) == 1) return; // one-shot per expiry
        Authenticated = false;
        Expired?.Invoke();
    }

    // Excluded because their 401 is a credential answer, never a lost session:
    // login/verify (bad credentials), logout, mfa/* (pending-lockout / failed code),
    // and change-password (the reset page's outcome, handled locally).
    private static bool IsAuthEndpoint(string path) =>
        path.StartsWith("/api/auth/login", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith("/api/auth/logout", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith("/api/auth/change-password", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith("/api/auth/verify", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith("/api/auth/mfa", StringComparison.OrdinalIgnoreCase);
}
