using System.Formats.Asn1;
using System.Security.Cryptography;

namespace BriviRa.Gateway;

// A peer identity is the canonical base64 of the magic "BPI3" followed by a
// DER SubjectPublicKeyInfo holding an ML-DSA-87 public key
// (OID 2.16.840.1.101.3.4.3.19, FIPS 204).
internal static class GatewayPeerIdentity
{
    private const string MlDsa87Oid = "2.16.840.1.101.3.4.3.19";
    private const int PublicKeySize = 2592;

    internal static byte[] Parse(string encoded)
    {
        // 3500 characters is the base64 length of MaximumSize bytes, since 2624 bytes make 875
        // groups of 4. Longer input can never pass Validate, so it is refused before decoding.
        if (encoded == null || encoded.Length <= 0 || encoded.Length > 3500)
            throw new CryptographicException("Требуется открытый ключ ML-DSA-87.");
        // Malformed base64 surfaces here as a FormatException, not a CryptographicException.
        var bytes = Convert.FromBase64String(encoded);
        // Reject base64 variants that decode to the same bytes: the configured
        // identity must be the one canonical spelling.
        if (!string.Equals(
                encoded, Convert.ToBase64String(bytes), StringComparison.Ordinal))
            throw new CryptographicException(
                "Открытый ключ должен быть в каноническом Base64.");
        Validate(bytes);
        return bytes;
    }

    private static ReadOnlySpan<byte> Magic => "BPI3"u8;
    internal const int MaximumSize = 2624;

    // Verifies the blob is, exactly, an ML-DSA-87 SubjectPublicKeyInfo: the
    // required magic, a size within the cap, then a structural DER parse that
    // itself verifies the ML-DSA-87 algorithm OID and a 2,592-byte key.
    internal static void Validate(ReadOnlyMemory<byte> identity)
    {
        // The DER headers take bytes beyond the magic and the 2,592-byte key, so a length of 2596
        // or less cannot hold a valid key.
        if (identity.Length <= Magic.Length + PublicKeySize ||
            identity.Length > MaximumSize ||
            !identity.Span.StartsWith(Magic))
            throw new CryptographicException(
                "Недопустимый формат открытого ключа Gateway.");
        try
        {
            var reader = new AsnReader(identity[Magic.Length..], AsnEncodingRules.DER);
            var spki = reader.ReadSequence();
            var algorithm = spki.ReadSequence();
            if (algorithm.ReadObjectIdentifier() != MlDsa87Oid)
                throw new CryptographicException(
                    "Требуется открытый ключ ML-DSA-87.");
            // ML-DSA-87 takes no algorithm parameters, so anything after the OID is rejected.
            algorithm.ThrowIfNotEmpty();
            if (!spki.TryReadPrimitiveBitString(out var unusedBits, out var bits) ||
                unusedBits != 0 || bits.Length != PublicKeySize)
                throw new CryptographicException(
                    "Неверный размер открытого ключа Gateway.");
            spki.ThrowIfNotEmpty();
            // Trailing bytes after the SPKI are rejected, so one key has only one accepted
            // encoding.
            reader.ThrowIfNotEmpty();
        }
        catch (AsnContentException exception)
        {
            // DER errors are rethrown as CryptographicException, so callers catch a single
            // exception type.
            throw new CryptographicException(
                "Открытый ключ Gateway должен быть в формате DER SPKI.", exception);
        }
    }
}
