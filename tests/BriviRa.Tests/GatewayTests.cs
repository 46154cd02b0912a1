/*
 * Checks the gateway from two sides. GatewayRuleTests calls the settings loader, trust registry
 * and CONNECT parser directly. GatewayCommandTests runs the gateway's commands for a GatewayNode
 * and checks exit codes, standard output and standard error. Most command tests call InitAsync
 * first, because learning, fingerprints and serve read the installation that init creates;
 * ServeRefusesAnIncompleteInstallation shows what happens when that step is skipped.
 */
using System.Text;
using System.Text.Json;
using BriviRa.Exchange;
using Gateway;

namespace BriviRa.Tests;

/// <summary>The rules the gateway's jobs rest on, through the program's own classes.</summary>
[TestClass]
public sealed class GatewayRuleTests
{
    [TestMethod]
    public void ExchangeSettingsAcceptTheSampleAndRefuseARelativeSocket()
    {
        var node = new GatewayNode(7000);
        var path = Path.Combine(node.State, "exchange.json");
        // The node's state directory already holds an exchange.json with one TCP route named echo.
        // Rewriting its absolute socket path under State/run to the relative run/exchange.sock
        // makes Load throw InvalidDataException, so the socket path must be absolute.
        var settings = global::GatewayExchangeSettings.Load(path);
        Assert.AreEqual("echo", settings.TcpRoutes.Single().Name);
        File.WriteAllText(path, File.ReadAllText(path).Replace(Path.Combine(node.State, "run", "exchange.sock"), "run/exchange.sock"));
        Assert.ThrowsExactly<InvalidDataException>(() => global::GatewayExchangeSettings.Load(path));
    }

    [TestMethod]
    public async Task TrustRegistryFindsAListedGatewayAndRefusesAnUnknownRoute()
    {
        var node = new GatewayNode(7000);
        // Builds a real identity through the helper: GenerateIdentityAsync makes a record, Import
        // wraps it, ReadPublicIdentityAsync returns its base64 SPKI, and DecodeBase64Spki yields
        // the raw key bytes, which are then re-encoded as base64.
        var identity = Convert.ToBase64String(SpkiDecoder.DecodeBase64Spki(
            await GatewayPqChannel.ReadPublicIdentityAsync(TestPaths.Helper,
                BriviRa.Security.GatewayPqIdentity.Import((await GatewayPqChannel.GenerateIdentityAsync(TestPaths.Helper, default)).AsSpan()), default)));
        node.WriteTrust(identity);
        var routes = new TcpRouteTable([new TcpRouteDefinition("echo", "127.0.0.1", 7000)]);
        var path = Path.Combine(node.State, "trust.json");
        var registry = new TrustRegistry(path, new HttpRouteTable([]), routes, null, null, SpkiDecoder.DecodeBase64Spki);
        // Entries are found by the key id of the raw public key bytes. Unlisted bytes such as 1,
        // 2, 3 give null rather than an exception.
        var entry = registry.Find(CompactJose.GetKeyId(Convert.FromBase64String(identity)));
        CollectionAssert.AreEqual(new[] { "echo" }, entry!.TcpRoutes);
        Assert.IsNull(registry.Find(CompactJose.GetKeyId([1, 2, 3])));
        // The entry now grants a route named other, which the TCP table lacks, so the constructor
        // throws: every route an entry grants must be configured.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"echo\"", "\"other\""));
        Assert.ThrowsExactly<InvalidDataException>(() =>
            new TrustRegistry(path, new HttpRouteTable([]), routes, null, null, SpkiDecoder.DecodeBase64Spki));
    }

    [TestMethod]
    public async Task ConnectRequestIsNormalizedAndNeedsHost()
    {
        static Task<string> Read(string text) =>
            GatewayConnectRequest.ReadRequestHeadersAsync(new MemoryStream(Encoding.ASCII.GetBytes(text)), default);
        // Example.com:0443 is lowercased and loses the leading zero to become example.com:443, and
        // a Host header without a port still matches it.
        Assert.AreEqual("example.com:443", await Read("CONNECT Example.com:0443 HTTP/1.1\r\nHost: example.com\r\n\r\n"));
        // Refused with InvalidDataException: a missing Host, a Host naming another host, and any
        // body framing header, even a zero Content-Length.
        await Assert.ThrowsExactlyAsync<InvalidDataException>(() => Read("CONNECT example.com:443 HTTP/1.1\r\nAccept: */*\r\n\r\n"));
        await Assert.ThrowsExactlyAsync<InvalidDataException>(() => Read("CONNECT example.com:443 HTTP/1.1\r\nHost: other.example\r\n\r\n"));
        await Assert.ThrowsExactlyAsync<InvalidDataException>(() => Read("CONNECT example.com:443 HTTP/1.1\r\nHost: example.com\r\nTransfer-Encoding: chunked\r\n\r\n"));
        await Assert.ThrowsExactlyAsync<InvalidDataException>(() => Read("CONNECT example.com:443 HTTP/1.1\r\nHost: example.com\r\nContent-Length: 0\r\n\r\n"));
    }
}

/// <summary>Each command as its user runs it, from a fresh state directory.</summary>
[TestClass]
public sealed class GatewayCommandTests
{
    [TestMethod]
    public async Task VersionAndUsage()
    {
        var node = new GatewayNode(7000);
        var version = await node.RunAsync("--version");
        Assert.AreEqual(0, version.Code);
        StringAssert.StartsWith(version.Output, "1.0.0");
        // An unknown subcommand exits 2 with usage on standard error, apart from exit 1, which the
        // other tests show for failures.
        var usage = await node.RunAsync("learning", "everything");
        Assert.AreEqual(2, usage.Code);
        StringAssert.StartsWith(usage.Error, "Usage:");
    }

    [TestMethod]
    public async Task InitCreatesTheInstallationOnceAndNeedsTheVaultKey()
    {
        var node = new GatewayNode(7000);
        var identity = await node.InitAsync();
        foreach (var folder in new[] { "card", "data", "journal" }) Assert.IsTrue(Directory.Exists(Path.Combine(node.State, "db", folder)));
        Assert.IsTrue(File.Exists(Path.Combine(node.State, "db", "card", "installation.json")));
        // A second init returns the same identity instead of creating a new installation.
        Assert.AreEqual(identity, await node.InitAsync());
        Assert.IsFalse(BlacklistStore.OpenExistingExternal(node.Database, TestPaths.Sqlite).Contains("SHA256:" + new string('A', 64)));
        // Without the vault key file, init fails with exit 1 even though the installation exists.
        node.Environment["BRIVIRA_VAULT_KEY_FILE"] = null;
        var failed = await node.RunAsync("init");
        Assert.AreEqual(1, failed.Code);
        StringAssert.StartsWith(failed.Error, "BRIVIRA_GATEWAY_FAILED type=ArgumentException");
    }

    [TestMethod]
    public async Task InitPqKeepsTheInstallationAndNeedsOne()
    {
        var node = new GatewayNode(7000);
        var identity = await node.InitAsync();
        var record = Path.Combine(node.State, "db", "card", "installation.json");
        var before = File.ReadAllText(record);
        // On an installed node, init pq prints the existing identity and leaves installation.json
        // byte for byte unchanged. On a node that was never initialized, it fails with exit 1.
        var migrated = await node.RunAsync("init", "pq");
        Assert.AreEqual(0, migrated.Code, migrated.Error);
        Assert.AreEqual("BRIVIRA_PEER_IDENTITY=" + identity, migrated.Output.Trim());
        Assert.AreEqual(before, File.ReadAllText(record));
        Assert.AreEqual("BRIVIRA_LEARNING_DISABLED", (await node.RunAsync("learning", "status")).Output.Trim());
        var fresh = await new GatewayNode(7000).RunAsync("init", "pq");
        Assert.AreEqual(1, fresh.Code);
        StringAssert.StartsWith(fresh.Error, "BRIVIRA_GATEWAY_FAILED");
    }

    [TestMethod]
    public async Task LearningStatusAndDisable()
    {
        var node = new GatewayNode(7000);
        await node.InitAsync();
        Assert.AreEqual("BRIVIRA_LEARNING_DISABLED", (await node.RunAsync("learning", "status")).Output.Trim());
        Assert.AreEqual("BRIVIRA_LEARNING_DISABLED", (await node.RunAsync("learning", "disable")).Output.Trim());
        // A window opened by the host program: its learning_state row, not revoked.
        BlacklistStore.OpenExistingExternal(node.Database, TestPaths.Sqlite);
        using (var database = Database.Open(node.Database, false))
            database.Execute("CREATE TABLE learning_state (id INTEGER PRIMARY KEY, enabled_at_utc_ticks INTEGER, expires_at_utc_ticks INTEGER, revoked INTEGER NOT NULL); " +
                $"INSERT INTO learning_state VALUES (1, {DateTimeOffset.UtcNow.UtcTicks}, {DateTimeOffset.UtcNow.AddHours(1).UtcTicks}, 0);");
        // With the row enabled now, expiring in an hour and not revoked, status reports ACTIVE
        // with its expiry until disable ends the window.
        StringAssert.StartsWith((await node.RunAsync("learning", "status")).Output, "BRIVIRA_LEARNING_ACTIVE expires=");
        Assert.AreEqual("BRIVIRA_LEARNING_DISABLED", (await node.RunAsync("learning", "disable")).Output.Trim());
        Assert.AreEqual("BRIVIRA_LEARNING_DISABLED", (await node.RunAsync("learning", "status")).Output.Trim());
    }

    [TestMethod]
    public async Task FingerprintReportsCompareOnlyWithAnotherGateway()
    {
        var (local, other) = (new GatewayNode(7000), new GatewayNode(7000));
        var identity = await local.InitAsync();
        await other.InitAsync();
        var report = (await local.RunAsync("learning", "fingerprints")).Output;
        using (var json = JsonDocument.Parse(report))
        {
            Assert.AreEqual(3, json.RootElement.GetProperty("version").GetInt32());
            Assert.AreEqual(BlacklistKeys.Canonical(Convert.FromBase64String(identity)), json.RootElement.GetProperty("localFingerprint").GetString());
            Assert.AreEqual(0, json.RootElement.GetProperty("peers").GetArrayLength());
        }
        var otherReport = Path.Combine(local.State, "other.json");
        File.WriteAllText(otherReport, (await other.RunAsync("learning", "fingerprints")).Output);
        var compared = await local.RunAsync("learning", "compare", otherReport);
        Assert.AreEqual(0, compared.Code, compared.Error);
        StringAssert.Contains(compared.Output, "\"peerFingerprint\":\"" + BlacklistKeys.Canonical(Convert.FromBase64String(other.Identity)));
        var own = Path.Combine(local.State, "own.json");
        File.WriteAllText(own, report);
        // Comparing with the other gateway's report names its fingerprint as peerFingerprint,
        // while this node's own report is refused with exit 1.
        Assert.AreEqual(1, (await local.RunAsync("learning", "compare", own)).Code);
    }

    [TestMethod]
    public async Task ServeRunsAndDirectionsPersistAcrossARestart()
    {
        await using var node = new GatewayNode(7000);
        await node.InitAsync();
        await node.ServeAsync();
        Assert.AreEqual("{\"incoming\":true,\"outgoing\":true}", (await node.RunAsync("direction", "status")).Output.Trim());
        Assert.AreEqual("{\"incoming\":true,\"outgoing\":false}", (await node.RunAsync("direction", "outgoing", "off")).Output.Trim());
        await node.StopAsync();
        // After a stop and a second serve, outgoing is still off, so the direction setting
        // outlives the process.
        await node.ServeAsync();
        Assert.AreEqual("{\"incoming\":true,\"outgoing\":false}", (await node.RunAsync("direction", "status")).Output.Trim());
    }

    [TestMethod]
    public async Task ServeRefusesAnIncompleteInstallation()
    {
        var node = new GatewayNode(7000);
        var (code, _, error) = await node.RunAsync("serve");
        Assert.AreEqual(1, code);
        // With no installation, serve exits 1 and reports the numeric value of
        // InstallationFailure.MissingHostRecord.
        StringAssert.Contains(error, "installationFailure=" + (int)BriviRa.Installation.InstallationFailure.MissingHostRecord);
    }
}
