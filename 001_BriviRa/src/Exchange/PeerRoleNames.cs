/*
 * Defines the two lowercase role strings as constants, inlined into callers at compile time.
 */
namespace BriviRa.Exchange;
public static class PeerRoleNames { public const string Gateway = "gateway"; public const string Client = "client"; }
