/*
 * Produces and checks a gateway's signed key state. SignStateAsync serializes the state, has the
 * helper sign those bytes with the standby key, and joins the base64url forms of the payload and
 * the signature with a dot. VerifyAnnouncementAsync reverses this: it verifies the signature
 * through the helper before parsing, then checks the gateway id, the version floor, the phase, the
 * revoked key id and the active identity. ApplyRotationAsync adds a rule for version 0 against the
 * partner's configured key. Every helper call runs under RunWithDeadlineAsync, so a stalled helper
 * gives up after 30 seconds even if the caller never cancels.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using BriviRa.Exchange;
using BriviRa.Security;
using Gateway;

/// <summary>
/// A gateway's signed key state. Phases: "primary", "paused" (a revoked primary, until
/// ResumeAtUnixSeconds) and "standby".
/// </summary>
internal sealed record GatewayPqRotationState(
    string GatewayId,
    long Version,
    string Phase,
    string ActiveIdentity,
    string? RevokedSigningKeyId,
    long? ResumeAtUnixSeconds);

/// <summary>
/// The signed state travels as base64url(state JSON) "." base64url(standby signature): printable
/// ASCII with no spaces, as the key-state endpoint and its readers require.
/// </summary>
internal static class GatewayPqRotationProtocol
{
    private static readonly TimeSpan HelperDeadline = TimeSpan.FromSeconds(30);

    public static string ComputeKeyId(string identity) =>
        CompactJose.GetKeyId(SpkiDecoder.DecodeBase64Spki(identity));

    /// <summary>
    /// 32 bytes encode to 43 unpadded base64url characters, which carry 258 bits, so 2 bits are
    /// spare. Re-encoding and comparing rejects the strings whose last character sets those spare
    /// bits, and keeps only the canonical form.
    /// </summary>
    public static bool IsValidKeyId(string keyId)
    {
        var hash = new byte[32];
        return keyId is { Length: 43 } &&
            Base64Url.TryDecodeFromChars(keyId, hash, out var written) && written == 32 &&
            CompactJose.EncodeBase64Url(hash) == keyId;
    }

    public static async Task<string> SignStateAsync(
        string helper,
        GatewayPqRotationState state,
        GatewayPqIdentity standby,
        string standbyIdentity,
        CancellationToken token)
    {
        var payload = CompactJose.Serialize(state);
        var signature = await RunWithDeadlineAsync(
            deadline => GatewayPqRotationWire.SignRotationAsync(helper, standby, payload, deadline), token);
        // The signature covers the exact serialized bytes that are encoded here, so a verifier
        // checks them without serializing again.
        return CompactJose.EncodeBase64Url(payload) + "." + CompactJose.EncodeBase64Url(signature);
    }

    public static async Task<GatewayPqRotationState> VerifyAnnouncementAsync(
        string helper,
        string text,
        string gatewayId,
        string standbyIdentity,
        long minimumVersion,
        CancellationToken token)
    {
        // Trim tolerates a trailing newline from an HTTP body. There must be exactly one dot, and
        // invalid base64url in either part throws while decoding.
        var parts = text.Trim().Split('.');
        if (parts.Length != 2)
            throw new InvalidDataException("Подписанное состояние ротации имеет неверный формат.");
        var payload = Base64Url.DecodeFromChars(parts[0]);
        var signature = Base64Url.DecodeFromChars(parts[1]);
        // The signature is checked before the payload is deserialized, so unsigned JSON is never
        // parsed.
        if (!await RunWithDeadlineAsync(
                deadline => GatewayPqRotationWire.VerifyRotationAsync(helper, standbyIdentity, payload, signature, deadline), token))
            throw new CryptographicException("Подпись состояния ротации не прошла проверку.");
        var state = CompactJose.Deserialize<GatewayPqRotationState>(payload);
        // A version equal to the floor is accepted, so the same announcement read again still
        // passes. With a floor of 5, versions 5 and 6 pass and 4 fails. A revoked key id, when
        // present, must be canonical.
        if (state.GatewayId != gatewayId || state.Version < minimumVersion || state.Version < 0 ||
            state.Phase is not ("primary" or "paused" or "standby") ||
            state.RevokedSigningKeyId is { } revoked && !IsValidKeyId(revoked))
            throw new InvalidDataException("Состояние ротации не относится к этому шлюзу или устарело.");
        // Throws for an identity that is not an ML-DSA-87 public identity.
        SpkiDecoder.DecodeBase64Spki(state.ActiveIdentity);
        return state;
    }

    public static async Task<GatewayPqRotationState> ApplyRotationAsync(
        string helper,
        string status,
        string gatewayId,
        string initial,
        string standby,
        GatewayPqRotationState? previous,
        CancellationToken token)
    {
        // With no previous state the floor is 0, which accepts any version.
        var state = await VerifyAnnouncementAsync(
            helper, status, gatewayId, standby, previous?.Version ?? 0, token);
        // At version 0 the state must be primary and name the configured initial key. A version 0
        // that is "paused", or one with another identity, is rejected.
        if (state.Version == 0 && (state.Phase != "primary" || state.ActiveIdentity != initial))
            throw new InvalidDataException("Начальное состояние партнёра не совпадает с его настроенным ключом.");
        return state;
    }

    public static async Task<T> RunWithDeadlineAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken token)
    {
        // Either the caller's token or the 30-second deadline cancels the token that the action
        // receives.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(HelperDeadline);
        return await action(deadline.Token);
    }
}
