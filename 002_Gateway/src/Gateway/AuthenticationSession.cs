/*
 * Pairs a gateway identity with a cancellable lifetime and owns both, so disposing the session
 * disposes each.
 */
using BriviRa.Security;

namespace Gateway;

internal sealed class AuthenticationSession (
    GatewayPqIdentity identity,
    CancellationTokenSource lifetime,
    Action authenticated) : IDisposable
{
    public GatewayPqIdentity Identity { get; } = identity;

    public CancellationToken Token => lifetime.Token;

    public void NotifyAuthenticated ()
    {
        // Once the lifetime is cancelled, the callback is skipped silently.
        if (!lifetime.IsCancellationRequested) authenticated ();
    }

    public void Dispose ()
    {
        Identity.Dispose ();
        lifetime.Dispose ();
    }
}
