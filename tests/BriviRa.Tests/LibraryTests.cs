/*
 * Tests each library area on its own: the blacklist store with its sender gate and admin page,
 * installation setup, the connection journal, the identity vault, administrator accounts, the
 * per-installation stores inside the blacklist database, the Unix-socket administration host, and
 * exchange routing. Stores are opened on fresh files under TestPaths.PrivateDirectory. Journals
 * are the exception, because DailyConnectionJournal refuses directories outside the launch
 * directory. StoreTests reuses BlacklistTests.NewStore and first binds the database to a new
 * installation id, which later opens are checked against.
 */
using System.Formats.Asn1;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using BriviRa.Administration;
using BriviRa.Audit;
using BriviRa.Exchange;
using BriviRa.Installation;
using BriviRa.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BriviRa.Tests;

[TestClass]
public sealed class BlacklistTests
{
    private static readonly string First = "SHA256:" + new string('A', 64);
    private static readonly string Second = "SHA256:" + new string('B', 64);

    /// <summary>
    /// Each call opens a new database file in its own private directory, so tests never see each
    /// other's entries.
    /// </summary>
    internal static BlacklistStore NewStore() =>
        BlacklistStore.OpenExternal(Path.Combine(TestPaths.PrivateDirectory(), "brivira.db"), TestPaths.Sqlite);

    [TestMethod]
    public void AddsNormalizedFingerprintsOnceAndFindsThem()
    {
        var store = NewStore();
        // Add normalizes before it deduplicates, so the lowercase b fingerprint counts as Second
        // and the batch adds 2, not 3. Adding First again returns 0.
        Assert.AreEqual(2, store.Add([First, "sha256:" + new string('b', 64), Second]));
        Assert.AreEqual(0, store.Add([First]));
        CollectionAssert.AreEqual(new[] { First, Second }, store.List(0).Select(entry => entry.Fingerprint).ToArray());
        Assert.IsTrue(store.Contains(Second));
        Assert.IsFalse(store.Contains("SHA256:" + new string('C', 64)));
        // Unlike Add, Contains does not normalize: a lowercase fingerprint throws
        // ArgumentException instead of returning false.
        Assert.ThrowsExactly<ArgumentException>(() => store.Contains("sha256:" + new string('a', 64)));
    }

    [TestMethod]
    public void ListsPagesOfAHundred()
    {
        var store = NewStore();
        // X64 formats each index as 64 uppercase hex digits, giving 101 distinct canonical
        // fingerprints. Page 0 holds 100 of them and page 1 holds the remaining 1.
        store.Add(Enumerable.Range(0, 101).Select(index => "SHA256:" + index.ToString("X64")));
        Assert.AreEqual(100, store.List(0).Length);
        Assert.AreEqual(1, store.List(1).Length);
    }

    [TestMethod]
    public void SenderGateAbortsOnlyABlacklistedSpki()
    {
        var store = NewStore();
        byte[] blocked = [1, 2, 3], allowed = [4, 5, 6];
        store.Add([BlacklistKeys.Canonical(blocked)]);
        var gate = new BlockedSenderGate(store, NullLogger<BlockedSenderGate>.Instance);
        var aborted = false;
        var context = new DefaultHttpContext();
        // The feature's Abort sets the aborted flag, so the test can see whether the gate cut the
        // request off.
        context.Features.Set<Microsoft.AspNetCore.Http.Features.IHttpRequestLifetimeFeature>(new Lifetime(() => aborted = true));
        // The gate compares the canonical fingerprint of the given SPKI bytes with the store. It
        // returns true and aborts only for the blocked bytes 1, 2, 3.
        Assert.IsFalse(gate.AbortIfBlocked(context, allowed));
        Assert.IsFalse(aborted);
        Assert.IsTrue(gate.AbortIfBlocked(context, blocked));
        Assert.IsTrue(aborted);
    }

    [TestMethod]
    public async Task AdminPageListsAddsAndImports()
    {
        var store = NewStore();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddAntiforgery();
        // The policy's assertion always passes, so the page's authorization requirement is met
        // without signing in.
        builder.Services.AddAuthorization(options =>
            options.AddPolicy(BlacklistAdministration.PolicyName, policy => policy.RequireAssertion(_ => true)));
        builder.Services.AddSingleton(store);
        await using var app = builder.Build();
        app.UseAuthorization();
        app.MapBriviRaBlacklist();
        await app.StartAsync();
        using var client = new HttpClient
        {
            BaseAddress = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First())
        };

        var page = WebUtility.HtmlDecode(await client.GetStringAsync("/admin/blacklist"));
        StringAssert.Contains(page, "Список пуст.");
        // The first name and value attribute pair on the page is taken as the antiforgery field,
        // and every form below carries it.
        var token = System.Text.RegularExpressions.Regex.Match(page, "name=\"([^\"]+)\" value=\"([^\"]+)\"");

        // Builds one multipart form from the antiforgery field plus the given field. It adds a
        // file name when file is set, so the import can post an upload.
        MultipartFormDataContent Form(HttpContent field, string name, string? file = null)
        {
            var form = new MultipartFormDataContent { { new StringContent(token.Groups[2].Value), token.Groups[1].Value } };
            if (file is null) form.Add(field, name); else form.Add(field, name, file);
            return form;
        }

        var added = await client.PostAsync("/admin/blacklist/add", Form(new StringContent(First), "key"));
        Assert.AreEqual(HttpStatusCode.OK, added.StatusCode);
        StringAssert.Contains(await added.Content.ReadAsStringAsync(), First);

        // An SSH public key blob: a 4-byte big-endian length 11, the algorithm name, then the key
        // bytes 1, 2, 3.
        byte[] blob = [0, 0, 0, 11, .. "ssh-ed25519"u8.ToArray(), 1, 2, 3];
        // The import skips the comment and blank lines, reads the ssh-ed25519 line's blob, accepts
        // CRLF, and drops the trailing comment after the lowercase Second. The blob and Second are
        // new and First was added above, which gives added 2 and already listed 1.
        var keys = $"# blocked keys\n\nssh-ed25519 {Convert.ToBase64String(blob)} lab@host\r\n{First}\n{Second.ToLowerInvariant()} # old\n";
        var imported = await client.PostAsync("/admin/blacklist/import",
            Form(new ByteArrayContent(Encoding.UTF8.GetBytes(keys)), "keys", "keys.txt"));
        StringAssert.Contains(WebUtility.HtmlDecode(await imported.Content.ReadAsStringAsync()), "Добавлено: 2. Уже в списке: 1.");
        Assert.IsTrue(store.Contains(Second));
        Assert.IsTrue(store.Contains(BlacklistKeys.Canonical(blob)));

        // A file that yields no fingerprint is answered with 400 rather than an empty success.
        var empty = await client.PostAsync("/admin/blacklist/import", Form(new ByteArrayContent("# nothing\n"u8.ToArray()), "keys", "keys.txt"));
        Assert.AreEqual(HttpStatusCode.BadRequest, empty.StatusCode);
    }

    /// <summary>
    /// A minimal request lifetime feature whose Abort runs the supplied callback. RequestAborted is
    /// a plain settable property.
    /// </summary>
    private sealed class Lifetime(Action abort) : Microsoft.AspNetCore.Http.Features.IHttpRequestLifetimeFeature
    {
        public CancellationToken RequestAborted { get; set; }
        public void Abort() => abort();
    }
}

[TestClass]
public sealed class InstallationTests
{
    /// <summary>
    /// Creates card and data as owner-only directories under a private root and returns the data
    /// path for tests that need to write into it.
    /// </summary>
    private static InstallationGate NewGate(out string data)
    {
        var root = TestPaths.PrivateDirectory();
        Directory.CreateDirectory(Path.Combine(root, "card"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Directory.CreateDirectory(data = Path.Combine(root, "data"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return new InstallationGate(Path.Combine(root, "card"), data);
    }

    [TestMethod]
    public void NewSetupBecomesReady()
    {
        var gate = NewGate(out _);
        // Setup moves from SetupRequired through PrepareNew and CompleteSetup to Ready.
        // PrepareNew, CompleteSetup and OpenExisting all return the same installation id.
        Assert.AreEqual(InstallationStartupMode.SetupRequired, gate.GetStartupStatus((_, _) => { }).Mode);
        var id = gate.PrepareNew();
        Assert.AreEqual(id, gate.CompleteSetup((_, _) => { }));
        Assert.AreEqual(id, gate.OpenExisting((_, _) => { }));
        Assert.AreEqual(InstallationStartupMode.Ready, gate.GetStartupStatus((_, _) => { }).Mode);
    }

    [TestMethod]
    public void RefusesOrphanData()
    {
        var gate = NewGate(out var data);
        // A leftover file in the data directory makes PrepareNew fail with StorageNotEmpty instead
        // of adopting the data.
        File.WriteAllText(Path.Combine(data, "left-over"), "x");
        var error = Assert.ThrowsExactly<InstallationStateException>(() => gate.PrepareNew());
        Assert.AreEqual(InstallationFailure.StorageNotEmpty, error.Code);
    }
}

[TestClass]
public sealed class JournalTests
{
    private static string NewJournalDirectory()
    {
        // The directory is placed under the current directory because the journal refuses paths
        // outside it.
        var path = Path.Combine(Environment.CurrentDirectory, "journal-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [TestMethod]
    public void AppendsOneLinePerEventToTheDaysFile()
    {
        var directory = NewJournalDirectory();
        var journal = new DailyConnectionJournal(directory, TimeZoneInfo.Utc);
        var peer = new VerifiedConnectionPeer("SHA256:" + new string('A', 64), ConnectionPeerRole.Gateway, "peer");
        // In the UTC zone, an event half an hour before midnight stays in the file named for that
        // same day.
        var at = new DateTimeOffset(2026, 12, 15, 23, 30, 0, TimeSpan.Zero);
        journal.Append(at, new ConnectionSource(IPAddress.Loopback, null), ConnectionOutcome.Allowed, null, peer);
        // A Rejected line carries its reason, and each Append adds exactly one line to the day's
        // file.
        journal.Append(at, new ConnectionSource(IPAddress.Loopback, null), ConnectionOutcome.Rejected, ConnectionRejectionReason.Unauthorized, peer);
        var lines = File.ReadAllLines(Path.Combine(directory, "connections-2026-12-15.jsonl"));
        Assert.HasCount(2, lines);
        StringAssert.Contains(lines[1], "\"rejectionReason\":\"Unauthorized\"");
    }

    [TestMethod]
    public void RefusesAnInconsistentOutcome()
    {
        var journal = new DailyConnectionJournal(NewJournalDirectory(), TimeZoneInfo.Utc);
        // An Allowed outcome with a rejection reason is inconsistent and throws ArgumentException.
        Assert.ThrowsExactly<ArgumentException>(() => journal.Append(DateTimeOffset.UtcNow,
            new ConnectionSource(IPAddress.Loopback, null), ConnectionOutcome.Allowed, ConnectionRejectionReason.Blocklisted));
    }

    [TestMethod]
    public void AcceptsOnlyTheLaunchDirectoryAndItsDescendants()
    {
        // A private directory outside the launch directory is refused, while a subdirectory of it
        // is accepted.
        Assert.ThrowsExactly<ArgumentException>(() => new DailyConnectionJournal(TestPaths.PrivateDirectory(), TimeZoneInfo.Utc));
        _ = new DailyConnectionJournal(NewJournalDirectory(), TimeZoneInfo.Utc);
    }

    [TestMethod]
    public void ResolvesNamedZonesAndWholeHourOffsetsOnly()
    {
        // Named zones follow their rules, so Berlin in January is UTC+1. A bare -5 becomes a fixed
        // offset, and +5:30 is refused because it is not a whole hour.
        Assert.AreEqual(TimeSpan.FromHours(1), JournalTimeZone.Resolve("Europe/Berlin").GetUtcOffset(new DateTime(2026, 1, 15)));
        Assert.AreEqual(TimeSpan.FromHours(-5), JournalTimeZone.Resolve("-5").BaseUtcOffset);
        Assert.ThrowsExactly<InvalidDataException>(() => JournalTimeZone.Resolve("+5:30"));
    }
}

[TestClass]
public sealed class VaultTests
{
    [TestMethod]
    public async Task IdentityStoreWritesReadsBackAndRefusesAnotherScope()
    {
        var folder = TestPaths.PrivateDirectory();
        var key = Path.Combine(folder, "key");
        // The vault key is 32 random bytes, readable and writable by the owner only.
        File.WriteAllBytes(key, RandomNumberGenerator.GetBytes(32));
        File.SetUnixFileMode(key, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        var database = Path.Combine(folder, "identity.sqlite");
        // The record has the shape of a PKCS#8 PrivateKeyInfo: version 0, an algorithm sequence
        // holding GatewayPqIdentity.AlgorithmOid, and 32 random bytes as the key.
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteInteger(0);
            using (writer.PushSequence()) writer.WriteObjectIdentifier(GatewayPqIdentity.AlgorithmOid);
            writer.WriteOctetString(RandomNumberGenerator.GetBytes(32));
        }
        var record = writer.Encode();

        var store = new GatewayPqIdentityStore(database, TestPaths.Sqlite, key, "gateway");
        using var created = await store.CreateOrLoadAsync(_ => Task.FromResult(record.ToArray()), default);
        // The second call must load the stored record, because its generator throws if it runs.
        using var loaded = await store.CreateOrLoadAsync(_ => throw new InvalidOperationException("generated twice"), default);
        CollectionAssert.AreEqual(created.Record.ToArray(), loaded.Record.ToArray());
        // The same key and database opened under the scope other fail authentication, so the scope
        // is part of what authenticates the stored record.
        Assert.ThrowsExactly<AuthenticationTagMismatchException>(() =>
            new GatewayPqIdentityStore(database, TestPaths.Sqlite, key, "other").Load());
    }
}

[TestClass]
public sealed class AdministratorTests
{
    private static (string Directory, string Key) NewFolders()
    {
        var root = TestPaths.PrivateDirectory();
        var directory = Directory.CreateDirectory(Path.Combine(root, "admins"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute).FullName;
        var key = Path.Combine(root, "admin.key");
        AdminCredentialStore.CreateEncryptionKey(key);
        return (directory, key);
    }

    [TestMethod]
    public void CredentialStoreCreatesVerifiesResetsAndDeletes()
    {
        var (directory, key) = NewFolders();
        var store = new AdminCredentialStore(directory, key, Guid.NewGuid());
        store.Create("alice", "first secret");
        // TryVerify returns false for a wrong password, and after ResetPassword only the new
        // password verifies.
        Assert.IsTrue(store.TryVerify("alice", "first secret", out _));
        Assert.IsFalse(store.TryVerify("alice", "wrong", out _));
        store.ResetPassword("alice", "second secret");
        Assert.IsFalse(store.TryVerify("alice", "first secret", out _));
        Assert.IsTrue(store.TryVerify("alice", "second secret", out _));
        store.Delete("alice");
        // With alice deleted, no valid account remains.
        Assert.IsFalse(store.HasValidAccounts());
    }

    [TestMethod]
    public void DirectoryCreatesListsAndDeletesUnderASuperAdministrator()
    {
        var (directory, key) = NewFolders();
        var id = Guid.NewGuid();
        // root is created through the credential store, and AdminDirectory then reports it as
        // super.
        new AdminCredentialStore(directory, key, id).Create("root", "root secret");
        var admins = new AdminDirectory(directory, key, id);
        Assert.IsTrue(admins.IsSuper("root"));
        admins.Create("root", "bob", "bob secret");
        CollectionAssert.AreEquivalent(new[] { "root", "bob" }, admins.List("root").ToArray());
        // List needs a super administrator, and the newly created bob gets
        // UnauthorizedAccessException.
        Assert.ThrowsExactly<UnauthorizedAccessException>(() => admins.List("bob"));
        admins.Delete("root", "bob");
        CollectionAssert.AreEqual(new[] { "root" }, admins.List("root").ToArray());
    }
}

[TestClass]
public sealed class StoreTests
{
    private static (BlacklistStore Store, Guid Id) NewInstallation()
    {
        var store = BlacklistTests.NewStore();
        var id = Guid.NewGuid();
        // initialize set binds the database's replay store to this new id. Later opens without it
        // are checked against that id.
        store.OpenReplayStore(id, initialize: true);
        return (store, id);
    }

    [TestMethod]
    public void ReplayStoreReservesOnce()
    {
        var (store, id) = NewInstallation();
        var replay = store.OpenReplayStore(id);
        var expires = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeMilliseconds();
        Assert.IsTrue(replay.TryReserve("signer", "request", expires));
        // The same signer and request pair reserves once, and a second attempt returns false.
        // Opening with an unknown installation id throws InvalidDataException.
        Assert.IsFalse(replay.TryReserve("signer", "request", expires));
        Assert.ThrowsExactly<InvalidDataException>(() => store.OpenReplayStore(Guid.NewGuid()));
    }

    [TestMethod]
    public void TransferLimitsAreLoadedAsSaved()
    {
        var (store, id) = NewInstallation();
        // Limits load as a pair of nulls before anything is saved. After Save(8, 2), a newly
        // opened store reads back 8 and 2.
        Assert.AreEqual(((int?)null, (int?)null), store.OpenTransferLimitStore(id).Load());
        store.OpenTransferLimitStore(id).Save(8, 2);
        Assert.AreEqual(((int?)8, (int?)2), store.OpenTransferLimitStore(id).Load());
    }

    [TestMethod]
    public void ManualTrustFindsWhatWasAdded()
    {
        var (store, id) = NewInstallation();
        var trust = store.OpenManualTrustStore(id);
        Assert.IsNull(trust.Find("key"));
        // Add normalizes the fingerprint and returns true for a new key. A second Add for the same
        // key returns false and keeps the first document, as Find shows.
        Assert.IsTrue(trust.Add("key", "sha256:" + new string('a', 64), "{\"role\":\"gateway\"}"));
        Assert.IsFalse(trust.Add("key", "SHA256:" + new string('A', 64), "{}"));
        Assert.AreEqual("{\"role\":\"gateway\"}", trust.Find("key"));
    }
}

[TestClass]
public sealed class LocalAdministrationTests
{
    [TestMethod]
    public void RefusesASocketFolderOthersCanRead()
    {
        var folder = TestPaths.PrivateDirectory();
        // The mode is 0755, so group and others can read and enter the folder, and CreateBuilder
        // refuses it.
        File.SetUnixFileMode(folder, (UnixFileMode)0b111_101_101);
        Assert.ThrowsExactly<InvalidOperationException>(() => LocalAdministrationHost.CreateBuilder(Path.Combine(folder, "admin.sock")));
    }

    [TestMethod]
    public async Task AnswersBadRequestToAForeignHost()
    {
        var socket = Path.Combine(TestPaths.PrivateDirectory(), "admin.sock");
        var builder = LocalAdministrationHost.CreateBuilder(socket);
        builder.Logging.ClearProviders();
        await using var app = builder.Build();
        // Requests must name the local browser address on port 8080 in their Host header.
        LocalAdministrationHost.RequireLocalBrowser(app, 8080);
        app.MapGet("/", () => "ok");
        await app.StartAsync();
        using var client = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = async (_, token) =>
            {
                var unix = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                await unix.ConnectAsync(new UnixDomainSocketEndPoint(socket), token);
                return new NetworkStream(unix, true);
            }
        });
        Assert.AreEqual(HttpStatusCode.OK, (await client.GetAsync("http://127.0.0.1:8080/")).StatusCode);
        Assert.AreEqual(HttpStatusCode.BadRequest, (await client.GetAsync("http://foreign.example:8080/")).StatusCode);
    }
}

[TestClass]
public sealed class ExchangeTests
{
    [TestMethod]
    public void RouteTableResolvesOnlyConfiguredOriginsAndOriginFormTargets()
    {
        var table = new HttpRouteTable([new HttpRouteDefinition("http://app.example", "127.0.0.1", 8080)]);
        Assert.IsTrue(table.TryResolve("http://app.example", "/a?b", out var destination));
        Assert.AreEqual("http://127.0.0.1:8080/a?b", destination.UpstreamUri.OriginalString);
        Assert.AreEqual("app.example", destination.HostHeader);
        Assert.IsFalse(table.TryResolve("http://other.example", "/a", out _));
        // An unconfigured origin fails, and so does //other.example/a, which is not an origin-form
        // target.
        Assert.IsFalse(table.TryResolve("http://app.example", "//other.example/a", out _));
    }

    [TestMethod]
    public void ManifestsLastPartHoldsTheRemainder()
    {
        // With 600000 bytes in parts of 262144, two full parts cover 524288 bytes. The last part
        // holds the remaining 75712, which makes 3 parts.
        var manifest = new PullManifest(new string('a', 32), 600_000, new string('0', 64));
        Assert.AreEqual(3, manifest.PartCount);
        Assert.AreEqual(262_144, manifest.GetPartLength(1));
        Assert.AreEqual(75_712, manifest.GetPartLength(2));
    }

    [TestMethod]
    public void ReadsAForwardedAddressOnlyFromATrustedProxy()
    {
        var context = new DefaultHttpContext();
        context.Connection.RemoteIpAddress = IPAddress.Parse("127.0.0.2");
        context.Request.Headers["X-Forwarded-For"] = "127.0.0.9";
        Assert.AreEqual(IPAddress.Parse("127.0.0.9"), ConnectionSource.Observe(context, [IPAddress.Parse("127.0.0.2")]).ForwardedIp);
        Assert.IsNull(ConnectionSource.Observe(context, [IPAddress.Parse("127.0.0.3")]).ForwardedIp);
        Assert.IsNull(ConnectionSource.ObserveTrustedUnixProxy(context).ForwardedIp);
    }
}
