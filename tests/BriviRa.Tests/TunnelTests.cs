/*
 * Starts two gateway processes and checks CONNECT tunnels between them, over each transport and
 * with each kind of refusal. StartPairAsync makes only B trust A and gives only A outbound routes,
 * and it starts B before A so that B's listeners are up first. Each test builds its routes from
 * B's ports and identity, and it checks B's journal and the echo server's connection count to show
 * whether traffic got through.
 */
using System.Text.Json;

namespace BriviRa.Tests;

/// <summary>Tunnels between two running gateways: A's CONNECT proxy to B's direct listeners.</summary>
[TestClass]
public sealed class TunnelTests
{
    private static async Task<(GatewayNode A, GatewayNode B)> StartPairAsync(EchoServer echo, Func<GatewayNode, GatewayNode, (string, string?, string?, string?, string)[]> routes)
    {
        var (a, b) = (new GatewayNode(echo.Port), new GatewayNode(echo.Port));
        await a.InitAsync();
        await b.InitAsync();
        b.ConfigureDirect();
        b.WriteTrust(a.Identity);
        a.ConfigureOutbound(routes(a, b));
        await b.ServeAsync();
        await a.ServeAsync();
        return (a, b);
    }

    /// <summary>
    /// Every journal line is one JSON object; one is written per tunnel attempt that reaches B.
    /// </summary>
    private static JsonElement[] Journal(GatewayNode node) =>
        node.JournalLines().Select(line => JsonDocument.Parse(line).RootElement).ToArray();

    [TestMethod]
    public async Task CarriesBytesOverEachTransportAndJournalsTheClient()
    {
        using var echo = new EchoServer();
        var (a, b) = await StartPairAsync(echo, (_, b) =>
        [
            ("wss.example:443", null, $"wss://127.0.0.1:{b.WssPort}/brivira/v1/tunnel", null, b.Identity),
            ("tls.example:443", null, null, $"tls://127.0.0.1:{b.TlsPort}", b.Identity),
            ("quic.example:443", $"quic://127.0.0.1:{b.QuicPort}", null, null, b.Identity),
            ("fallback.example:443", $"quic://127.0.0.1:{GatewayNode.FreePort()}", null, $"tls://127.0.0.1:{b.TlsPort}", b.Identity),
        ]);
        await using (a)
        await using (b)
        {
            foreach (var authority in new[] { "wss.example:443", "tls.example:443", "quic.example:443", "fallback.example:443" })
                Assert.AreEqual(("HTTP/1.1 200 Connection established", "hello through the tunnel"), await a.ConnectAsync(authority), authority);
            var journal = Journal(b);
            // Four connects give four journal entries, in the order of the loop. The WSS one
            // records a forwardedIp and the TLS one a directIp.
            Assert.HasCount(4, journal);
            Assert.IsTrue(journal.All(entry => entry.GetProperty("outcome").GetString() == "Allowed"));
            Assert.AreEqual("127.0.0.1", journal[0].GetProperty("forwardedIp").GetString());
            Assert.AreEqual("127.0.0.1", journal[1].GetProperty("directIp").GetString());

            // A first transport that never answers gives way to the next once its own time is out.
            using var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            silent.Start();
            // A TCP listener takes the port but never answers QUIC, so the connect must end up on
            // the TLS URI within the 5-second budget; a throw fails the test.
            using var carrier = await GatewayOutboundTransport.ConnectAsync(new Uri($"quic://{silent.LocalEndpoint}"), null,
                new Uri($"tls://127.0.0.1:{b.TlsPort}"), TestPaths.Helper, TimeSpan.FromSeconds(5), default);
        }
    }

    [TestMethod]
    public async Task ServeFailsWhenAListenerCannotBind()
    {
        var node = new GatewayNode(7000);
        await node.InitAsync();
        node.ConfigureDirect();
        // Holding B's WSS port makes "serve" exit 1 with an IOException before it ever prints
        // READY.
        using var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, node.WssPort);
        taken.Start();
        var (code, output, error) = await node.RunAsync("serve");
        Assert.AreEqual(1, code);
        Assert.DoesNotContain("BRIVIRA_GATEWAY_READY", output);
        StringAssert.StartsWith(error, "BRIVIRA_GATEWAY_FAILED type=IOException");
        taken.Stop();
        // With the port free again, a missing cert.pem still has to stop "serve" before READY.
        File.Delete(Path.Combine(node.State, "cert.pem"));
        (code, output, error) = await node.RunAsync("serve");
        Assert.AreEqual(1, code);
        Assert.DoesNotContain("BRIVIRA_GATEWAY_READY", output);
        StringAssert.StartsWith(error, "BRIVIRA_GATEWAY_FAILED type=");
    }

    [TestMethod]
    public async Task OutboundRefusesUnknownAuthoritiesAClosedDirectionAndAnotherIdentity()
    {
        using var echo = new EchoServer();
        var stranger = await new GatewayNode(echo.Port).InitAsync();
        var (a, b) = await StartPairAsync(echo, (_, b) =>
        [
            ("b.example:443", null, null, $"tls://127.0.0.1:{b.TlsPort}", b.Identity),
            ("pinned.example:443", null, null, $"tls://127.0.0.1:{b.TlsPort}", stranger),
        ]);
        await using (a)
        await using (b)
        {
            // No route gives 404, and a route pinned to another gateway's identity gives 502.
            Assert.AreEqual("HTTP/1.1 404 Not Found", (await a.ConnectAsync("unknown.example:443")).Status);
            Assert.AreEqual("HTTP/1.1 502 Bad Gateway", (await a.ConnectAsync("pinned.example:443")).Status);
            await a.RunAsync("direction", "outgoing", "off");
            // Turning off outgoing gives 403, and echo.Connections stays 0 because no refused
            // request ever reaches the target.
            Assert.AreEqual("HTTP/1.1 403 Forbidden", (await a.ConnectAsync("b.example:443")).Status);
            Assert.AreEqual(0, echo.Connections);
        }
    }

    [TestMethod]
    public async Task InboundRefusesUntrustedBlacklistedAndClosedDirectionPeers()
    {
        using var echo = new EchoServer();
        var (a, b) = await StartPairAsync(echo, (_, b) => [("b.example:443", null, $"wss://127.0.0.1:{b.WssPort}/brivira/v1/tunnel", null, b.Identity)]);
        await using (a)
        await using (b)
        {
            // An empty trust list makes B refuse A, which shows up as "Unauthorized" in the first
            // journal entry.
            b.WriteTrust();
            Assert.AreEqual("HTTP/1.1 502 Bad Gateway", (await a.ConnectAsync("b.example:443")).Status);
            b.WriteTrust(a.Identity);
            // A is trusted again but its canonical key is blocklisted in B's database, so the
            // second entry is Blocked with reason "Blocklisted".
            BlacklistStore.OpenExistingExternal(b.Database, TestPaths.Sqlite).Add([BlacklistKeys.Canonical(Convert.FromBase64String(a.Identity))]);
            Assert.AreEqual("HTTP/1.1 502 Bad Gateway", (await a.ConnectAsync("b.example:443")).Status);
            var journal = Journal(b);
            Assert.AreEqual("Unauthorized", journal[0].GetProperty("rejectionReason").GetString());
            Assert.AreEqual("Blocked", journal[1].GetProperty("outcome").GetString());
            Assert.AreEqual("Blocklisted", journal[1].GetProperty("rejectionReason").GetString());
            Assert.AreEqual(0, echo.Connections);

            // A second pair shares the echo server, so the count of 0 covers both pairs.
            var fresh = await StartPairAsync(echo, (_, b) => [("b.example:443", null, null, $"tls://127.0.0.1:{b.TlsPort}", b.Identity)]);
            await using (fresh.A)
            await using (fresh.B)
            {
                // Turning off incoming leaves outgoing on, and "direction status" reports the same
                // JSON afterwards.
                Assert.AreEqual("{\"incoming\":false,\"outgoing\":true}", (await fresh.B.RunAsync("direction", "incoming", "off")).Output.Trim());
                Assert.AreEqual("HTTP/1.1 502 Bad Gateway", (await fresh.A.ConnectAsync("b.example:443")).Status);
                Assert.AreEqual("{\"incoming\":false,\"outgoing\":true}", (await fresh.B.RunAsync("direction", "status")).Output.Trim());
                Assert.AreEqual(0, echo.Connections);
            }
        }
    }
}
