/*
 * Determines a request's client address as a direct IP plus an optional forwarded IP read from
 * X-Forwarded-For. Observe takes the header only when the direct peer equals a configured trusted
 * proxy. ObserveTrustedUnixProxy takes it only when the connection reports no remote IP. Both map
 * IPv4-mapped IPv6 addresses to plain IPv4.
 */
using System.Net;
using System.Net.Sockets;

namespace BriviRa.Audit;

public sealed record ConnectionSource(
	IPAddress DirectIp,
	IPAddress? ForwardedIp)
{
	/// <summary>
	/// Читает одиночный forwarded-IP только от настроенного доверенного
	/// прокси.
	/// </summary>
	public static ConnectionSource Observe(
		HttpContext context,
		IReadOnlyCollection<IPAddress> trustedProxies)
	{
		ArgumentNullException.ThrowIfNull(context);
		ArgumentNullException.ThrowIfNull(trustedProxies);
		IPAddress? directIp = context.Connection.RemoteIpAddress;
		// With no remote IP, DirectIp is null and the header is not read.
		if(directIp is null)
			return new ConnectionSource(null!, null);
		directIp = Normalize(directIp);
		bool trusted = trustedProxies.Any(proxy => directIp
			.Equals(Normalize(proxy)));
		return new ConnectionSource(
			directIp,
			trusted ? ReadForwardedIp(context) : null);
	}

	/// <summary>
	/// Читает X-Forwarded-For как доверенный claim обслуживающего процесса
	/// своего unix-socket reverse proxy.
	/// </summary>
	/// <param name="context">HTTP-контекст.</param>
	/// <returns>Peer процесса или одиночный forwarded-IP, если он корректен.</returns>
	public static ConnectionSource ObserveTrustedUnixProxy(HttpContext context)
	{
		ArgumentNullException.ThrowIfNull(context);
		IPAddress? processPeer = context.Connection.RemoteIpAddress;
		return processPeer is null
			? new ConnectionSource(null!, ReadForwardedIp(context))
			: new ConnectionSource(Normalize(processPeer), null);
	}

	private static IPAddress? ReadForwardedIp(HttpContext context)
	{
		// A header repeated across several values yields null.
		string? value = context.Request.Headers["X-Forwarded-For"] is
			{ Count: 1 } values ? values[0] : null;
		ReadOnlySpan<char> candidate = (value ?? string.Empty).AsSpan().Trim();
		if(candidate.IndexOfAny(",; ".AsSpan()) >= 0 ||
			!IPAddress.TryParse(candidate, out IPAddress? parsed) ||
			(parsed.AddressFamily == AddressFamily.InterNetwork &&
				!candidate.SequenceEqual(parsed.ToString())))
			return null;
		return Normalize(parsed);
	}

	private static IPAddress Normalize(IPAddress address) =>
		address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
}
