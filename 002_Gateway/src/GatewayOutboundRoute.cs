/// <summary>
/// Route to a peer authority over optional QUIC, WebSocket or TCP.
/// </summary>
internal sealed record GatewayOutboundRoute(
   string Authority,
   string Route,
   Uri? Quic,
   Uri? Wss,
   Uri? Tcp,
   string PeerIdentity
);
