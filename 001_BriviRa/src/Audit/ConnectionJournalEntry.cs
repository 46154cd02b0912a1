/*
 * A journaled connection: time, addresses, outcome, optional rejection reason, verified peer and
 * protection profile.
 */
namespace BriviRa.Audit;

public sealed record ConnectionJournalEntry(
	Guid Id,
	DateTimeOffset OccurredAtUtc,
	string? DirectIp,
	string? ForwardedIp,
	ConnectionOutcome Outcome,
	ConnectionRejectionReason? RejectionReason,
	VerifiedConnectionPeer? Peer,
	string? ProtectionProfile);
