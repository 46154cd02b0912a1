/*
 * Enums that classify a connection for auditing: its outcome, the peer's role, and the reason it
 * was turned away.
 */
namespace BriviRa.Audit;
/// <summary>
/// Allowed is zero, so a default-initialized outcome reads as Allowed, not Rejected.
/// </summary>
public enum ConnectionOutcome { Allowed = 0, Rejected = 1, Blocked = 2, UnknownPeer = 3 }
/// <summary>
/// Gateway is zero, so an unset role reads as Gateway.
/// </summary>
public enum ConnectionPeerRole { Gateway = 0, Client = 1, SecureClient = 2 }
/// <summary>
/// InvalidEnvelope is zero, so an unset reason reads as InvalidEnvelope; explicit numbers keep each
/// value fixed regardless of member order.
/// </summary>
public enum ConnectionRejectionReason { InvalidEnvelope = 0, InvalidSignature = 1, Blocklisted = 2, UnknownPeer = 3, AccessDenied = 4, RoleMismatch = 5, UnknownProfile = 6, ProfileDisabled = 7, ProfileNotAllowed = 8, Replay = 9, InvalidRecipient = 10, InvalidRoute = 11, InvalidCiphertext = 12, Unavailable = 13, UnknownCertificate = 14, MissingCertificate = 15, GatewayFailure = 16, ProtocolFailure = 17, Unauthorized = 18, InsufficientRole = 19, InvalidControlMessage = 20 }
