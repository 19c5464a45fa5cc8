namespace TachoCardBridge;

/// <summary>
/// One copy of Valvidor Card Authenticator per session, enforced by a session-local mutex.
/// </summary>
public static class SingleInstance
{
    private const string MutexName = @"Local\ValvidorCardAuthenticator.SingleInstance";

    private static Mutex? _held;

    /// <summary>
    /// Claims the session. False when another copy already holds it. <paramref name="detail"/>
    /// describes the outcome.
    /// </summary>
    public static bool TryAcquire(out string detail)
    {
        try
        {
            // The Local\ prefix scopes the name to the current session, so other signed-in users
            // each get their own copy.
            _held = new Mutex(initiallyOwned: true, MutexName, out var created);
            if (created)
            {
                detail = "sole instance";
                return true;
            }

            // The handle is dropped straight away so this process keeps no reference to the other
            // copy's mutex.
            _held.Dispose();
            _held = null;
            detail = "another copy of Valvidor Card Authenticator is already running";
            return false;
        }
        catch (Exception x)
        {
            // The mutex could not be created; carry on unprotected rather than lock the app out.
            detail = $"instance check skipped ({x.Message})";
            // A failure here returns true, so a broken check never blocks startup.
            return true;
        }
    }

    /// <summary>
    /// Releases the claim on a clean exit. Windows frees it at process death anyway.
    /// </summary>
    public static void Release()
    {
        try
        {
            // ReleaseMutex throws if called from a thread other than the one that acquired the
            // mutex; the catch keeps exit going in that case.
            _held?.ReleaseMutex();
            _held?.Dispose();
        }
        catch
        {
            // Best effort: exit proceeds either way.
        }
        _held = null;
    }
}
