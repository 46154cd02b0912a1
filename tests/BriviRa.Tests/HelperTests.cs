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

    /// <summary>Both ends over a WebSocket pair; the client pins the server, or itself when wrongPin.</summary>
    private static async Task<(Task<GatewayPqChannel> Server, Task<GatewayPqChannel> Client, string ClientPublic)> ConnectPairAsync(bool wrongPin)
    {
        var exchange = Path.Combine(TestPaths.PrivateDirectory(), "exchange.sock");
        var (serverIdentity, serverPublic) = await NewIdentityAsync();
        var (clientIdentity, clientPublic) = await NewIdentityAsync();
        var (serverSocket, clientSocket) = await TestPaths.WebSocketPairAsync();
        return (GatewayPqChannel.ConnectAsync(serverSocket, TestPaths.Helper, exchange, serverIdentity, null, true, default),
            GatewayPqChannel.ConnectAsync(clientSocket, TestPaths.Helper, exchange, clientIdentity, wrongPin ? clientPublic : serverPublic, false, default),
            clientPublic);
    }

    [TestMethod]
    public async Task ChannelsAuthenticateEachOtherAndCarryBytes()
    {
        var (serverTask, clientTask, clientPublic) = await ConnectPairAsync(wrongPin: false);
        await using var client = await clientTask;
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
        var (serverTask, clientTask, _) = await ConnectPairAsync(wrongPin: true);
        await Assert.ThrowsExactlyAsync<AuthenticationException>(() => clientTask);
        try { await (await serverTask).DisposeAsync(); } catch (Exception) { }
    }
}
