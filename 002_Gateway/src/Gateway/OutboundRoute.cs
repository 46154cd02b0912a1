/*
 * Describes one CONNECT route: authority, remote route, optional carrier endpoints, peer identity.
 */
namespace Gateway
{
    internal sealed record OutboundRoute(
        string Authority,
        string Route,
        Uri? Quic,
        Uri? Wss,
        Uri? Tcp,
        string? PeerIdentity);
}
