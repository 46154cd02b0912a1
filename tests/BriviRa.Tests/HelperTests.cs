using System.Security.Authentication;
using BriviRa.Security;
using Gateway;

namespace BriviRa.Tests;

/// <summary>The gateway's own helper callers, driving the helper stand-in.</summary>
[TestClass]
public sealed class HelperTests
{
    private static async Task<(GatewayPqIdentity Identity, string Public)> NewIdentityAsync()
    {
        var identity = GatewayPqIdentity.Import((await GatewayPqChannel.GenerateIdentityAsync(TestPaths.Helper, default)).AsSpan());
        return (identity, await GatewayPqChannel.ReadPublicIdentityAsync(TestPaths.Helper, identity, default));
    }

    [TestMethod]
    public async Task GeneratedIdentityIsAnAcceptedPublicIdentity()
    {
        var (identity, text) = await NewIdentityAsync();
        using (identity)
            Assert.IsTrue(SpkiDecoder.DecodeBase64Spki(text).AsSpan().StartsWith("BPI3"u8));
    }

    [TestMethod]
    public async Task RotationSignatureVerifiesAndAFlippedByteDoesNot()
    {
        var (identity, text) = await NewIdentityAsync();
        using (identity)
        {
            var payload = "state"u8.ToArray();
            var signature = await GatewayPqRotationWire.SignRotationAsync(TestPaths.Helper, identity, payload, default);
            Assert.IsTrue(await GatewayPqRotationWire.VerifyRotationAsync(TestPaths.Helper, text, payload, signature, default));
            signature[100] ^= 1;
            Assert.IsFalse(await GatewayPqRotationWire.VerifyRotationAsync(TestPaths.Helper, text, payload, signature, default));
        }
    }

    [TestMethod]
    public async Task ChannelsAuthenticateEachOtherAndCarryBytes()
    {
        var folder = TestPaths.PrivateDirectory();
        var (serverIdentity, serverPublic) = await NewIdentityAsync();
        var (clientIdentity, clientPublic) = await NewIdentityAsync();
        var (serverSocket, clientSocket) = await TestPaths.WebSocketPairAsync();
        var exchange = Path.Combine(folder, "exchange.sock");
        var serverTask = GatewayPqChannel.ConnectAsync(serverSocket, TestPaths.Helper, exchange, serverIdentity, null, true, default);
        await using var client = await GatewayPqChannel.ConnectAsync(clientSocket, TestPaths.Helper, exchange, clientIdentity, serverPublic, false, default);
        await using var server = await serverTask;
        Assert.AreEqual(clientPublic, server.PeerIdentity);
        await client.Stream.WriteAsync("ping"u8.ToArray());
        var received = new byte[4];
        await server.Stream.ReadExactlyAsync(received);
        CollectionAssert.AreEqual("ping"u8.ToArray(), received);
    }

    [TestMethod]
    public async Task AWrongPinnedIdentityIsRefused()
    {
        var folder = TestPaths.PrivateDirectory();
        var (serverIdentity, _) = await NewIdentityAsync();
        var (clientIdentity, clientPublic) = await NewIdentityAsync();
        var (serverSocket, clientSocket) = await TestPaths.WebSocketPairAsync();
        var exchange = Path.Combine(folder, "exchange.sock");
        var serverTask = GatewayPqChannel.ConnectAsync(serverSocket, TestPaths.Helper, exchange, serverIdentity, null, true, default);
        await Assert.ThrowsExactlyAsync<AuthenticationException>(() =>
            GatewayPqChannel.ConnectAsync(clientSocket, TestPaths.Helper, exchange, clientIdentity, clientPublic, false, default));
        try { await (await serverTask).DisposeAsync(); } catch (Exception) { }
    }
}
