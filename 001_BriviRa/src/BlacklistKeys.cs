using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace BriviRa;

/// <summary>Общий разбор присылаемых форм и TXT-файлов в SHA256-отпечатки.</summary>
internal static class BlacklistKeys
{
    public const int MaxBytes = 262_144;
    public const int MaxLines = 4_096;

    private const string Prefix = "SHA256:";
    private const string FormatMessage = "Ожидается отпечаток SHA256 из 64 шестнадцатеричных цифр.";

    /// <summary>
    /// Throws on invalid UTF-8 instead of substituting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>Отпечаток SHA256 с префиксом или без него.</summary>
    public static string Normalize(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        source = source.Trim();
        // The prefix match ignores case. Output always has "SHA256:" and uppercase hex, so
        // "sha256:ab…" becomes "SHA256:AB…".
        var value = source.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
            ? source[Prefix.Length..]
            : source;
        if (value is { Length: 64 } && value.All(Uri.IsHexDigit))
        {
            return Prefix + value.ToUpperInvariant();
        }
        throw new FormatException(FormatMessage);
    }

    /// <summary>Канонический отпечаток SHA256 для переданных байтов.</summary>
    internal static string Canonical(ReadOnlySpan<byte> source) =>
        Prefix + Convert.ToHexString(SHA256.HashData(source));

    /// <summary>
    /// Strict UTF-8, at most MaxLines lines; '#' starts a comment and blank lines are skipped. The
    /// first column is an OpenSSH public key (type, base64 blob, optional comment) or a SHA256
    /// fingerprint.
    /// </summary>
    internal static string[] Parse(ReadOnlySpan<byte> source, CancellationToken cancellationToken)
    {
        string text;
        try
        {
            text = Utf8.GetString(source);
        }
        catch (DecoderFallbackException)
        {
            throw new FormatException("Файл не в кодировке UTF-8.");
        }
        var lines = text.Split('\n');
        // A final newline ends the last line rather than starting another.
        if (lines.Length - (text.EndsWith('\n') ? 1 : 0) > MaxLines)
        {
            throw new FormatException("Файл длиннее 4096 строк.");
        }
        var keys = new List<string>();
        foreach (var raw in lines)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var comment = raw.IndexOf('#');
            var columns = (comment < 0 ? raw : raw[..comment]).Split(
                (char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (columns.Length == 0)
            {
                continue;
            }
            keys.Add(columns.Length > 1 && TryDecodeKey(columns[0], columns[1]) is { } blob
                ? Canonical(blob)
                : Normalize(columns[0]));
        }
        return keys.ToArray();
    }

    /// <summary>The blob of an OpenSSH key starts with its own type name, which must match.</summary>
    private static byte[]? TryDecodeKey(string type, string base64)
    {
        var blob = new byte[base64.Length];
        if (!Convert.TryFromBase64String(base64, blob, out var length) || length < 4)
        {
            return null;
        }
        var name = BinaryPrimitives.ReadUInt32BigEndian(blob);
        return name == (uint)type.Length && length >= 4 + type.Length &&
            Encoding.ASCII.GetString(blob, 4, type.Length) == type ? blob[..length] : null;
    }

    /// <summary>Читает файл не больше 256 КиБ и разбирает его в отпечатки.</summary>
    public static async Task<string[]> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        while (true)
        {
            // Asks for at most one byte past MaxBytes, which detects an oversize file without
            // reading the rest. For example, with 262_140 bytes buffered, the limit is 5.
            var limit = MaxBytes - (int)buffer.Length + 1;
            var bytes = await stream.ReadAsync(chunk.AsMemory(0, Math.Min(chunk.Length, limit)), cancellationToken);
            if (bytes is 0)
            {
                break;
            }
            if (buffer.Length + bytes > MaxBytes)
            {
                throw new FormatException("Размер файла превышает 256 КиБ.");
            }
            buffer.Write(chunk, 0, bytes);
        }
        // GetBuffer avoids a copy but may be longer than the data, hence the slice to Length.
        return Parse(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), cancellationToken);
    }
}
