/*
 * Drives the gateway's key-rotation commands end to end through GatewayNode processes and checks
 * the signed key state they print or serve. RotationInitAsync runs "rotation init" and reads the
 * primary and standby identities from its output, and KeyId turns an identity into the key id that
 * "rotation revoke" takes. Decode reads the JSON body of a signed state, and WaitForPhaseAsync
 * polls B's HTTPS key-state endpoint until rotation has moved on. ConfigureRotation has to run
 * before "rotation init", and in the two-gateway test B must be serving before A connects.
 */
using System.Text.Json;
using BriviRa.Exchange;

namespace BriviRa.Tests;

/// <summary>Signed key rotation, run as its user runs it.</summary>
[TestClass]
public sealed class RotationTests
{
    private static async Task<(string Primary, string Standby)> RotationInitAsync(GatewayNode node)
    {
        // The command must exit 0; the assertion shows its stderr on failure.
        var (code, output, error) = await node.RunAsync("rotation", "init");
        Assert.AreEqual(0, code, error);
        // Each output line is split at its first '=' only, so '=' inside a base64 value stays in
        // the value; a line with no '=' makes pair[1] throw, and a repeated key makes ToDictionary
        // throw.
        var lines = output.Trim().Split('\n').Select(line => line.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
        return (lines["BRIVIRA_PRIMARY_IDENTITY"], lines["BRIVIRA_STANDBY_IDENTITY"]);
    }

    /// <summary>
    /// The identity is base64 text, and its decoded bytes are what CompactJose derives the key id
    /// from.
    /// </summary>
    private static string KeyId(string identity) => CompactJose.GetKeyId(Convert.FromBase64String(identity));

    [TestMethod]
    public async Task InitAndStatusAnnounceTheStateAndRefuseATamperedOne()
    {
        var node = new GatewayNode(7000);
        var identity = await node.InitAsync();
        // Rotation has to be configured before "rotation init", which must report the identity
        // that InitAsync already created as the primary.
        node.ConfigureRotation("gateway-b", 2);
        var (primary, _) = await RotationInitAsync(node);
        Assert.AreEqual(identity, primary);
        var status = await node.RunAsync("rotation", "status");
        Assert.AreEqual(0, status.Code, status.Error);
        var state = Decode(status.Output);
        Assert.AreEqual(("primary", primary), (state.GetProperty("phase").GetString(), state.GetProperty("activeIdentity").GetString()));

        // Swaps the second-to-last character of the stored state between 'A' and 'B' and keeps the
        // last one. A one-character change is enough for "status" to exit 1 with
        // BRIVIRA_GATEWAY_FAILED.
        var file = Path.Combine(node.State, "db", "rotation-pq-v3", "key-state");
        var text = File.ReadAllText(file);
        File.WriteAllText(file, text[..^2] + (text[^2] == 'A' ? 'B' : 'A') + text[^1]);
        var tampered = await node.RunAsync("rotation", "status");
        Assert.AreEqual(1, tampered.Code);
        StringAssert.StartsWith(tampered.Error, "BRIVIRA_GATEWAY_FAILED");
    }

    /// <summary>
    /// B rotates; A follows B's signed state. A's tunnels to B pin B's current key, and B's
    /// tunnels to A with a rotated key are accepted on the routes of B's trust entry.
    /// </summary>
    [TestMethod]
    public async Task ARevokedPrimaryIsReplacedAndPartnersFollow()
    {
        using var echo = new EchoServer();
        await using var a = new GatewayNode(echo.Port);
        await using var b = new GatewayNode(echo.Port);
        await a.InitAsync();
        await b.InitAsync();
        a.ConfigureDirect();
        b.ConfigureDirect();
        // Only B rotates; A learns about B's keys from partners.json and pins B's current primary.
        b.ConfigureRotation("gateway-b", 10);
        var (primary, standby) = await RotationInitAsync(b);
        a.WriteTrust(primary);
        b.WriteTrust(a.Identity);
        // Each route tuple reads as authority, quic, wss, tls, pinned identity, so A reaches B
        // over WSS and B reaches A over TLS.
        a.ConfigureOutbound(("b.example:443", null, $"wss://127.0.0.1:{b.WssPort}/brivira/v1/tunnel", null, primary));
        b.ConfigureOutbound(("a.example:443", null, null, $"tls://127.0.0.1:{a.TlsPort}", a.Identity));
        a.Environment["BRIVIRA_OUTBOUND_KEY_STATE_CONFIG"] = a.WriteJson("partners.json", new
        {
            peers = new[] { new { authority = "b.example:443", gatewayId = "gateway-b", statusOrigin = $"https://127.0.0.1:{b.WssPort}/", initialPrimary = primary, standby } },
        });
        await b.ServeAsync();
        await a.ServeAsync();
        var ok = ("HTTP/1.1 200 Connection established", "hello through the tunnel");
        Assert.AreEqual(ok, await a.ConnectAsync("b.example:443"));
        Assert.AreEqual(ok, await b.ConnectAsync("a.example:443"));

        // Revoking the standby is refused with exit 1. Revoking the primary succeeds and pauses
        // rotation.
        Assert.AreEqual(1, (await b.RunAsync("rotation", "revoke", KeyId(standby))).Code);
        var revoked = await b.RunAsync("rotation", "revoke", KeyId(primary));
        Assert.AreEqual(0, revoked.Code, revoked.Error);
        Assert.AreEqual("paused", Decode(revoked.Output).GetProperty("phase").GetString());
        // While rotation is paused, A's tunnel to B fails with 502 and B's tunnel to A fails with
        // 503.
        Assert.AreEqual("HTTP/1.1 502 Bad Gateway", (await a.ConnectAsync("b.example:443")).Status);
        Assert.AreEqual("HTTP/1.1 503 Service Unavailable", (await b.ConnectAsync("a.example:443")).Status);

        // B moves on to "standby" by itself, and A's tunnels work again once it gets there; the
        // test then waits for "primary" at version 3.
        await WaitForPhaseAsync(b, "standby");
        Assert.AreEqual(ok, await a.ConnectAsync("b.example:443"));
        var state = await WaitForPhaseAsync(b, "primary");
        Assert.AreEqual(3, state.GetProperty("version").GetInt64());
        Assert.IsFalse(File.Exists(b.Environment["BRIVIRA_VAULT_DB"] + ".pq-identity"));
        Assert.AreEqual(ok, await a.ConnectAsync("b.example:443"));
        Assert.AreEqual(ok, await b.ConnectAsync("a.example:443"));
    }

    private static JsonElement Decode(string signed)
    {
        // Only the text before the first '.' is decoded, as base64url JSON. The signature part is
        // never checked here.
        var payload = signed.Trim().Split('.')[0];
        return JsonDocument.Parse(System.Buffers.Text.Base64Url.DecodeFromChars(payload)).RootElement;
    }

    /// <summary>Reads GET https://WssAddress/brivira/v1/key-state until the phase is reached.</summary>
    private static async Task<JsonElement> WaitForPhaseAsync(GatewayNode node, string phase)
    {
        using var client = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = static (_, _, _, _) => true },
        });
        // At most 100 polls 200 ms apart, so about 20 seconds before the test fails.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            using var response = await client.GetAsync($"https://127.0.0.1:{node.WssPort}/brivira/v1/key-state");
            // Every key-state response must carry Cache-Control: no-store; a missing header throws
            // on the '!'.
            Assert.IsTrue(response.Headers.CacheControl!.NoStore);
            var state = Decode(await response.Content.ReadAsStringAsync());
            if (state.GetProperty("phase").GetString() == phase) return state;
            await Task.Delay(200);
        }
        Assert.Fail("The key state never reached " + phase);
        // Assert.Fail throws, so this return only satisfies the method's return type.
        return default;
    }
}
