/*
 * Holds an ML-DSA private key as a framed record: the four-byte marker, a two-byte big-endian body
 * length, then a DER body. The span overload of Import builds that record from a raw key, and the
 * array overload validates it and takes ownership of the array, zeroing it if validation fails.
 * WriteToAsync writes the record without its marker. Dispose zeroes the record, after which Record
 * and WriteToAsync throw.
 */
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Security.Cryptography;

namespace BriviRa.Security;

/// <summary>Re-loadable DPKI identity for the host that owns the SQLite vault.</summary>
public sealed class GatewayPqIdentity : IDisposable
{
    public const int MaximumKeySize = 8192;
    public const string AlgorithmOid = "2.16.840.1.101.3.4.3.19";
    internal ReadOnlySpan<byte> Record => _record
        ?? throw new ObjectDisposedException(nameof(GatewayPqIdentity));

    private const int LengthBytes = 2;
    /// <summary>
    /// The marker that opens every vault record; the helper is given the record without it.
    /// </summary>
    private static ReadOnlySpan<byte> RecordMagic => "BPQI"u8;
    private byte[]? _record;

    private GatewayPqIdentity(byte[] record)
    {
        _record = record;
    }

    /// <summary>
    /// A 100-byte key yields a 106-byte record: 4 marker bytes, the length bytes 0x00 0x64, then
    /// the key. The 8192-byte limit keeps the checked ushort cast from overflowing.
    /// </summary>
    internal static GatewayPqIdentity Import(ReadOnlySpan<byte> privateKey)
    {
        if (privateKey.IsEmpty || privateKey.Length > MaximumKeySize)
        {
            throw new InvalidDataException("The ML-DSA private key length is invalid.");
        }
        byte[] record = new byte[RecordMagic.Length + LengthBytes + privateKey.Length];
        RecordMagic.CopyTo(record);
        Span<byte> length = record.AsSpan(RecordMagic.Length);
        BinaryPrimitives.WriteUInt16BigEndian(length, checked((ushort)privateKey.Length));
        privateKey.CopyTo(length[LengthBytes..]);
        return Import(record);
    }

    internal static GatewayPqIdentity Import(byte[] record)
    {
        try
        {
            int prefix = RecordMagic.Length + LengthBytes;
            // The length field must equal the number of bytes after the prefix, and the body must
            // be 1 to 8192 bytes long.
            if (record.Length <= prefix || record.Length > prefix + MaximumKeySize
                || !record.AsSpan().StartsWith(RecordMagic)
                || BinaryPrimitives.ReadUInt16BigEndian(record.AsSpan(RecordMagic.Length))
                    != record.Length - prefix)
            {
                throw new InvalidDataException("The ML-DSA identity record is invalid.");
            }

            // The body must be a DER SEQUENCE of INTEGER 0, a SEQUENCE holding only AlgorithmOid,
            // and a non-empty OCTET STRING seed, with nothing trailing at any level. Only this
            // structure is checked, and no key is derived here.
            AsnReader reader = new(record.AsMemory(prefix), AsnEncodingRules.DER);
            AsnReader identity = reader.ReadSequence();
            if (!identity.TryReadInt32(out int version) || version != 0)
            {
                throw new InvalidDataException("The ML-DSA identity version is unsupported.");
            }
            AsnReader algorithm = identity.ReadSequence();
            if (algorithm.ReadObjectIdentifier() != AlgorithmOid)
            {
                throw new InvalidDataException("The DPKI identity is not ML-DSA-87.");
            }
            algorithm.ThrowIfNotEmpty();
            if (!identity.TryReadPrimitiveOctetString(out ReadOnlyMemory<byte> seed) || seed.IsEmpty)
            {
                throw new InvalidDataException("The ML-DSA identity seed is invalid.");
            }
            identity.ThrowIfNotEmpty();
            reader.ThrowIfNotEmpty();
            return new GatewayPqIdentity(record);
        }
        catch
        {
            // The array is zeroed on any failure, including an array supplied directly by a
            // caller.
            CryptographicOperations.ZeroMemory(record);
            throw;
        }
    }

    public ValueTask WriteToAsync(Stream destination, CancellationToken token)
    {
        byte[] record = _record ?? throw new ObjectDisposedException(nameof(GatewayPqIdentity));
        // Skips the marker, so the destination receives the length prefix followed by the DER
        // body.
        return destination.WriteAsync(record.AsMemory(RecordMagic.Length), token);
    }

    public void Dispose()
    {
        if (_record is { } key)
        {
            _record = null;
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
