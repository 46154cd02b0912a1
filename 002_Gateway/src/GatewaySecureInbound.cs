/*
 * Admits secure tunnel clients, arriving either as ASP.NET WebSocket requests or as already
 * accepted sockets, under a non-blocking cap on concurrent tunnels, and refuses them when the
 * incoming gate yields no token source. AcceptAsync runs the post-quantum channel handshake,
 * fingerprints the peer's public key, checks the blacklist, reads the requested route name and
 * maps the key to a trust entry that must have the gateway role and list that route. Only then
 * does it connect upstream, send the open acknowledgement, journal the connection as allowed and
 * pump data until the identity session ends. Every exit that is not accepted aborts the socket and
 * journals the last stage reached.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using BriviRa;
using BriviRa.Audit;
using BriviRa.Exchange;
using Gateway;
using Microsoft.AspNetCore.Http;

internal sealed class GatewaySecureInbound
{
	/// <summary>
	/// Recorded on allowed entries, and on rejections only once a peer fingerprint is known.
	/// </summary>
	private const string ApplicationProtocol="brivira-pq-tls13-v3";
	private readonly TcpRouteTable routes;
	private readonly TrustRegistry trust;
	private readonly BlacklistStore blacklist;
	private readonly Func<CancellationToken, Task<AuthenticationSession>> openIdentity;
	private readonly string helper;
	private readonly string exchangeSocket;
	private readonly Func<DailyConnectionJournal> openJournal;
	private readonly TimeSpan timeout;
	private readonly Func<CancellationToken, CancellationTokenSource?> enterIncoming;
	private readonly GatewayPrivatePeerState? peerStates;
	private readonly SemaphoreSlim admission;
	public GatewaySecureInbound(
		TcpRouteTable routes,
		TrustRegistry trust,
		BlacklistStore blacklist,
		Func<CancellationToken, Task<AuthenticationSession>> openIdentity,
		string helper,
		string exchangeSocket,
		Func<DailyConnectionJournal> openJournal,
		TimeSpan timeout,
		int maximumConcurrentTunnels,
		Func<CancellationToken, CancellationTokenSource?> enterIncoming,
		GatewayPrivatePeerState? peerStates)
	{
		this.routes=routes;
		this.trust=trust;
		this.blacklist=blacklist;
		this.openIdentity=openIdentity;
		this.helper=helper;
		this.exchangeSocket=exchangeSocket;
		this.openJournal=openJournal;
		this.timeout=timeout;
		this.enterIncoming=enterIncoming;
		this.peerStates=peerStates;
		// Initial and maximum count are both the cap, so each successful Wait(0) takes one slot
		// and the matching finally returns it.
		this.admission=new SemaphoreSlim(maximumConcurrentTunnels,maximumConcurrentTunnels);
	}
	public async Task RunAsync(HttpContext context,CancellationToken stopping)
	{
		if(!context.WebSockets.IsWebSocketRequest)
		{
			context.Response.StatusCode=StatusCodes.Status403Forbidden;
			return;
		}
		// Wait(0) never queues: with a cap of 2 and two tunnels running, a third request gets 503
		// at once.
		if(!admission.Wait(0))
		{
			context.Response.StatusCode=StatusCodes.Status503ServiceUnavailable;
			return;
		}
		try
		{
			// An already aborted request throws here; the finally still returns the slot.
			context.RequestAborted.ThrowIfCancellationRequested();
			// A null source means incoming connections are off, and the request is refused with 403.
			using var incoming=enterIncoming(stopping);
			if(incoming is null)
			{
				context.Response.StatusCode=StatusCodes.Status403Forbidden;
				return;
			}
			using var wire=await context.WebSockets.AcceptWebSocketAsync();
			await AcceptAsync(wire,ConnectionSource.ObserveTrustedUnixProxy(context),incoming.Token);
		}
		finally
		{
			admission.Release();
		}
	}
	public async Task ServeSocketAsync(WebSocket wire,IPAddress? remoteIp,CancellationToken stopping)
	{
		if(!admission.Wait(0))
		{
			wire.Abort();
			return;
		}
		try
		{
			using var incoming=enterIncoming(stopping);
			if(incoming is null)
			{
				wire.Abort();
				return;
			}
			// Only the remote address is known on this path; the second field stays null.
			await AcceptAsync(wire,new ConnectionSource(remoteIp,null),incoming.Token);
		}
		finally
		{
			admission.Release();
		}
	}
	private async Task AcceptAsync(WebSocket wire,ConnectionSource source,CancellationToken stopping)
	{
		// Taken once at entry, so both allowed and rejected entries carry the connection start
		// time.
		var observedAt=DateTimeOffset.UtcNow;
		DailyConnectionJournal? journal=null;
		VerifiedConnectionPeer? peer=null;
		var accepted=false;
		// rejection is advanced before each check that may return or throw, so the finally
		// journals the stage reached: a handshake failure is ProtocolFailure, a blacklisted key
		// Blocklisted, an unknown route Unauthorized.
		var rejection=ConnectionRejectionReason.GatewayFailure;
		try
		{
			try
			{
				journal=openJournal();
				using var identity=await openIdentity(stopping);
				// A null session exits with rejection still GatewayFailure, which the finally
				// journals as Rejected.
				if(identity is null)
					return;
				using var tunnelCancellation=CancellationTokenSource.CreateLinkedTokenSource(identity.Token);
				// One deadline covers handshake, route read, trust lookup, upstream connect and
				// acknowledgement together; the linked source also ends early when the identity
				// session's token is cancelled.
				tunnelCancellation.CancelAfter(timeout);
				rejection=ConnectionRejectionReason.ProtocolFailure;
				await using var channel=await GatewayPqChannel.ConnectAsync(wire,helper,exchangeSocket,identity.Identity,null,true,tunnelCancellation.Token);
				identity.Identity.Dispose();
				var publicKey=SpkiDecoder.DecodeBase64Spki(channel.PeerIdentity);
				// "SHA256:" followed by the uppercase hex of the SHA-256 over the decoded key
				// bytes, so 64 hex characters after the prefix.
				var fingerprint="SHA256:"+Convert.ToHexString(SHA256.HashData(publicKey));
				// Set before the blacklist check so a Blocked entry already carries the
				// fingerprint and protocol.
				peer=new VerifiedConnectionPeer(fingerprint,ConnectionPeerRole.SecureClient,null,null);
				rejection=ConnectionRejectionReason.Blocklisted;
				if(blacklist.Contains(fingerprint))
					return;
				rejection=ConnectionRejectionReason.Unauthorized;
				var routeName=await GatewaySecureTunnel.ReadRouteNameAsync(channel.Stream,tunnelCancellation.Token);
				if(!routes.TryGetRoute(routeName,out var route))
					return;
				var keyId=CompactJose.GetKeyId(publicKey);
				// Without peer state the key id is looked up directly; with it, resolution also
				// takes the route name into account.
				var authenticated=peerStates is null
					? trust.Find(keyId,null)
					: await peerStates.ResolveRotatedKeyAsync(keyId,routeName,trust,tunnelCancellation.Token);
				if(authenticated is null)
				{
					rejection=ConnectionRejectionReason.Unauthorized;
					return;
				}
				peer=new VerifiedConnectionPeer(fingerprint,ConnectionPeerRole.SecureClient,authenticated.Name,null);
				rejection=ConnectionRejectionReason.InsufficientRole;
				// All three must hold: role exactly "gateway" (ordinal), a non-null route list,
				// and routeName in it by ordinal comparison, so route "db" against a list of
				// ["DB"] is refused.
				if(authenticated.Role!="gateway"||authenticated.TcpRoutes is null||!authenticated.TcpRoutes.Contains(routeName,StringComparer.Ordinal))
					return;
				// Failures from here on, such as an unreachable upstream, are journaled as
				// GatewayFailure.
				rejection=ConnectionRejectionReason.GatewayFailure;
				using var upstream=new TcpClient();
				await upstream.ConnectAsync(route.UpstreamHost,route.UpstreamPort,tunnelCancellation.Token);
				// The acknowledgement goes out only after the upstream connection succeeds.
				await GatewaySecureTunnel.WriteOpenAckAsync(channel.Stream,tunnelCancellation.Token);
				identity.NotifyAuthenticated();
				// If Append throws, accepted stays false and the finally journals a rejection
				// instead.
				journal.Append(observedAt,source,ConnectionOutcome.Allowed,null,peer,ApplicationProtocol,null);
				accepted=true;
				// Lifts the setup deadline; the tunnel then runs until the identity token ends,
				// with timeout handed to RunTunnelAsync.
				tunnelCancellation.CancelAfter(Timeout.InfiniteTimeSpan);
				await GatewaySecureTunnel.RunTunnelAsync(
					channel,
					upstream,
					timeout,
					identity.Token
				);
			}
			catch(Exception exception) when(GatewaySecureTunnel.IsRecoverableError(exception))
			{
				// Recoverable errors are swallowed after the abort; any other exception propagates
				// once the finally has journaled it.
				wire.Abort();
			}
		}
		finally
		{
			if(!accepted)
			{
				wire.Abort();
				try
				{
					// journal is null when openJournal itself failed, and then nothing is written;
					// a blacklist hit is logged as Blocked and every other stage as Rejected.
					journal?.Append(observedAt,source,
						rejection==ConnectionRejectionReason.Blocklisted
						?ConnectionOutcome.Blocked
						:ConnectionOutcome.Rejected,
						rejection,peer,peer is not null?ApplicationProtocol:null,null);
				}catch(Exception exception) when(GatewaySecureTunnel.IsRecoverableError(exception)){}
			}
		}
	}
}
