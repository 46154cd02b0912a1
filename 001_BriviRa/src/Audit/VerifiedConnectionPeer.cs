namespace BriviRa.Audit;

/// <summary>
/// Снимок исследованного SPKI в момент закрытия подключения.
/// </summary>
/// <param name="Fingerprint">Fingerprint исследованного SPKI.</param>
/// <param name="Role">Известная роль этого SPKI.</param>
/// <param name="Name">Известное имя узла.</param>
/// <param name="Address">Известный адрес или система автосопоставления.</param>
public sealed record VerifiedConnectionPeer(
	string Fingerprint,
	ConnectionPeerRole? Role = null,
	string? Name = null,
	string? Address = null);
