/*
 * Optional connection journal query criteria by address, peer, fingerprint, time window and
 * outcome, each defaulting to null.
 */
using System.Net;

namespace BriviRa.Audit;

public sealed record ConnectionJournalFilter(
	IPAddress? ObservedIp = null,
	string? PeerNameOrAddress = null,
	string? Fingerprint = null,
	DateTimeOffset? FromUtc = null,
	DateTimeOffset? BeforeUtc = null,
	ConnectionOutcome? Outcome = null);
