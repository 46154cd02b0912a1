using BriviRa.Exchange;

namespace Gateway;

/// <summary>
/// The trust roles and the fingerprint prefix that trust entries and WAN settings name.
/// </summary>
internal static class ReticulumPeerIdentity
{
    public const string Role = PeerRoleNames.Gateway;
    public const string TcpRole = PeerRoleNames.Client;
    public const string KeyIdPrefix = "SHA256:";
}
