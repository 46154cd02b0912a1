/*
 * Turns a base64 string into key bytes and checks that they hold one marker-prefixed DER
 * SubjectPublicKeyInfo with a fixed-size public key. Any deviation raises a
 * CryptographicException.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using App.Strings;

namespace Gateway;

internal static class SpkiDecoder
{
	private const int PublicKeySize = 2_592;
	internal const int MaxEncodedLength = 2_624;
	// The same marker that GatewayPeerIdentity requires before the DER SubjectPublicKeyInfo.
	private static ReadOnlySpan<byte> Magic => "BPI3"u8;
	internal static byte[] DecodeBase64Spki(string value)
	{
		// 3,500 is the base64 length of the 2,624-byte maximum: 4 × ceil(2624 / 3) = 3,500.
		if (value == null || value.Length <= 0 || value.Length > 3_500) throw new CryptographicException(StringTable.Text71());
		var decoded = Convert.FromBase64String(value);
		// Round-tripping rejects non-canonical base64, such as embedded whitespace.
		if (!string.Equals(value, Convert.ToBase64String(decoded), StringComparison.Ordinal)) throw new CryptographicException(StringTable.Text72());
		ValidateSpki(decoded);
		return decoded;
	}

	internal static void ValidateSpki(ReadOnlyMemory<byte> value)
	{
		// The input must exceed marker plus raw key (4 + 2,592 = 2,596 bytes), leaving at most 28
		// bytes for DER headers and the algorithm identifier.
		if (value.Length <= Magic.Length + PublicKeySize || value.Length > MaxEncodedLength || !value.Span.StartsWith(Magic)) throw new CryptographicException(StringTable.Text73());
		try
		{
			var subject = new AsnReader(value[Magic.Length..], AsnEncodingRules.DER);
			var info = subject.ReadSequence();
			var algorithm = info.ReadSequence();
			// The algorithm sequence may hold only this OID, with no parameters.
			if (algorithm.ReadObjectIdentifier() != StringTable.Text74()) throw new CryptographicException(StringTable.Text71());
			algorithm.ThrowIfNotEmpty();
			if (!info.TryReadPrimitiveBitString(out var unused, out var key) || unused != 0 || key.Length != PublicKeySize) throw new CryptographicException(StringTable.Text75());
			info.ThrowIfNotEmpty();
			subject.ThrowIfNotEmpty();
		}
		catch (AsnContentException exception) { throw new CryptographicException(StringTable.Text76(), exception); }
	}
}
