/*
 * Stores administrator accounts as one encrypted file per login. Each file is named with the
 * uppercase hex SHA-256 of the login and holds an AES-GCM record containing a PBKDF2 salt, a
 * password hash and a security stamp, authenticated against the installation identity and that
 * file name. Create, ResetPassword and Delete open an exclusive lock file in the credential
 * directory before changing records, and new content is written to a flushed temporary file that
 * is then moved into place. Every read goes through TryDecrypt and ReadStrict, which reload the
 * key file on each call and reject bad file types, permissions, lengths, versions, tags or stamps.
 */
using System.Security.Cryptography;
using System.Text;

namespace BriviRa.Administration;

public sealed class AdminCredentialStore
{
    private const byte Version = 1;
    private const int Iterations = 600_000;
    private const int KeySize = 32;
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int StampSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// The plaintext is 16 salt + 32 hash + 16 stamp = 64 bytes.
    /// </summary>
    private const int PlaintextSize = SaltSize + HashSize + StampSize;
    private const int NonceOffset = 1;
    private const int TagOffset = NonceOffset + NonceSize;
    private const int CiphertextOffset = TagOffset + TagSize;
    /// <summary>
    /// The record layout is version byte at 0, nonce at 1..12, tag at 13..28 and ciphertext at
    /// 29..92, giving 93 bytes.
    /// </summary>
    private const int RecordSize = CiphertextOffset + PlaintextSize;
    private const int MaxLoginLength = 256;
    private const int MaxPasswordLength = 1024;
    private const string RecordSuffix = ".bpa";
    private const UnixFileMode OwnerFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    private const UnixFileMode OwnerDirectory = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    /// <summary>
    /// Throws on invalid UTF-16 such as a lone surrogate instead of substituting a replacement
    /// character, which IsValidText relies on.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    private readonly string _directory;
    private readonly string _keyPath;
    /// <summary>
    /// Goes into every record's associated data, so records copied from a store with another
    /// identity fail authentication.
    /// </summary>
    private readonly Guid _installationId;

    public AdminCredentialStore(string directory, string encryptionKeyPath, Guid installationId)
    {
        if (installationId == Guid.Empty)
            throw new ArgumentException("Administration instance identity is required.", nameof(installationId));
        _directory = NormalizeRoot(directory);
        _keyPath = NormalizeRoot(encryptionKeyPath);
        _installationId = installationId;

        // Accepted only when the key lies outside the directory: with directory /srv/creds, key
        // /srv/keys/k gives "../keys/k" and passes, while /srv/creds/k gives "k" and throws. A
        // rooted result means a different volume.
        var relativeKey = Path.GetRelativePath(_directory, _keyPath);
        if (!Path.IsPathRooted(relativeKey) && relativeKey != ".."
            && !relativeKey.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new ArgumentException("Encryption key must be stored outside the credential directory.", nameof(encryptionKeyPath));
        }

        ValidateOwnerRoot(_directory);
        ValidateOwnerRoot(Path.GetDirectoryName(_keyPath)!);
    }

    /// <summary>
    /// Writes 32 random bytes with overwrite disabled, so an existing key file makes the move throw
    /// instead of being replaced.
    /// </summary>
    public static void CreateEncryptionKey(string path)
    {
        path = NormalizeRoot(path);
        ValidateOwnerRoot(Path.GetDirectoryName(path)!);
        Span<byte> key = stackalloc byte[KeySize];
        try
        {
            RandomNumberGenerator.Fill(key);
            ReplaceFile(path, key, overwrite: false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public Guid Create(string login, ReadOnlySpan<char> password)
        => Write(login, password, replaceExisting: false);

    public Guid ResetPassword(string login, ReadOnlySpan<char> password)
        => Write(login, password, replaceExisting: true);

    public void Delete(string login)
    {
        var file = FileName(login);
        // Held until the method returns. Write opens the same file with FileShare.None, so
        // mutations made through this class wait on each other.
        using var mutation = new FileStream(Path.Combine(_directory, ".lock"), WriteOptions(FileMode.OpenOrCreate));
        Span<byte> plaintext = stackalloc byte[PlaintextSize];
        try
        {
            // Deletion needs a record that authenticates under the current key and its own name. A
            // tampered record throws from TryDecrypt instead of being removed.
            if (!TryDecrypt(file, plaintext))
                throw new InvalidOperationException("Administration account not found.");
            File.Delete(RecordPath(file));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public bool TryVerify(string login, ReadOnlySpan<char> password, out Guid securityStamp)
    {
        securityStamp = Guid.Empty;
        // Invalid input returns false here, unlike the other public methods, which throw through
        // FileName.
        if (!IsValidLogin(login) || !IsValidPassword(password))
            return false;

        var file = FileName(login);
        Span<byte> plaintext = stackalloc byte[PlaintextSize];
        Span<byte> actualHash = stackalloc byte[HashSize];
        try
        {
            // When the record is missing, the salt stays zeroed, yet the full PBKDF2 run below
            // still happens. An unknown login therefore costs the same derivation work as a wrong
            // password.
            plaintext.Clear();
            bool headerValidated = TryDecrypt(file, plaintext);

            DeriveHash(password, plaintext[..SaltSize], actualHash);
            bool matches = CryptographicOperations.FixedTimeEquals(
                actualHash,
                plaintext.Slice(SaltSize, HashSize));
            // A missing record yields headerValidated false, so the result is false whatever the
            // comparison gave.
            if (!matches || !headerValidated)
                return false;

            securityStamp = new Guid(plaintext.Slice(SaltSize + HashSize, StampSize));
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(actualHash);
        }
    }

    public Guid? GetSecurityStamp(string login)
    {
        Span<byte> plaintext = stackalloc byte[PlaintextSize];
        try
        {
            return TryDecrypt(FileName(login), plaintext)
                ? new Guid(plaintext.Slice(SaltSize + HashSize, StampSize))
                : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public bool HasValidAccounts()
    {
        Span<byte> plaintext = stackalloc byte[PlaintextSize];
        Span<byte> fileHash = stackalloc byte[HashSize];
        bool found = false;
        try
        {
            // Any entry with the record suffix is checked. A malformed one throws rather than
            // being skipped, and the result is true only if at least one record exists and all of
            // them authenticate.
            foreach (var path in Directory.EnumerateFileSystemEntries(_directory, "*" + RecordSuffix))
            {
                var fileName = Path.GetFileNameWithoutExtension(path);
                // Convert.FromHexString also accepts lowercase, so the extra character test keeps
                // only the uppercase form that RecordPath produces. Without it, a name like "ab…"
                // could alias the record "AB…".
                if (fileName.Length != HashSize * 2
                    || Convert.FromHexString(fileName, fileHash, out _, out var written) != System.Buffers.OperationStatus.Done
                    || written != fileHash.Length
                    || !fileName.All(static c => char.IsAsciiHexDigit(c) && !char.IsAsciiLetterLower(c)))
                {
                    throw new InvalidDataException("Administration credential store contains an invalid file name.");
                }

                // The decoded name becomes the associated data, so a record renamed to another
                // login's hash fails the tag check.
                if (!TryDecrypt(fileHash, plaintext))
                    throw new InvalidDataException("Credential record does not match its filename.");

                found = true;
            }

            return found;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private Guid Write(string login, ReadOnlySpan<char> password, bool replaceExisting)
    {
        var file = FileName(login);
        if (!IsValidPassword(password))
            throw new ArgumentException("Administration password does not satisfy policy.", nameof(password));

        var record = new byte[RecordSize];
        var plaintext = new byte[PlaintextSize];
        Span<byte> key = stackalloc byte[KeySize];
        try
        {
            using var mutation = new FileStream(Path.Combine(_directory, ".lock"), WriteOptions(FileMode.OpenOrCreate));
            // For a reset, the old record must decrypt. Its plaintext is then overwritten in full
            // by the new salt, hash and stamp.
            if (replaceExisting && !TryDecrypt(file, plaintext))
                throw new InvalidOperationException("Administration account not found.");
            ReadStrict(_keyPath, key);
            var salt = plaintext.AsSpan(0, SaltSize);
            RandomNumberGenerator.Fill(salt);
            DeriveHash(password, salt, plaintext.AsSpan(SaltSize, HashSize));
            // Every create or reset issues a fresh stamp. Callers can compare a stored stamp with
            // GetSecurityStamp to detect password changes.
            var stamp = Guid.NewGuid();
            stamp.TryWriteBytes(plaintext.AsSpan(SaltSize + HashSize, StampSize));

            record[0] = Version;
            var nonce = record.AsSpan(NonceOffset, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(nonce, plaintext, record.AsSpan(CiphertextOffset), record.AsSpan(TagOffset, TagSize), RecordAad(file));
            // With replaceExisting false, the move does not overwrite, so creating a login that
            // already has a record throws.
            ReplaceFile(RecordPath(file), record, replaceExisting);
            return stamp;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private bool TryDecrypt(ReadOnlySpan<byte> file, Span<byte> plaintextDestination)
    {
        Span<byte> record = stackalloc byte[RecordSize];
        Span<byte> key = stackalloc byte[KeySize];
        try
        {
            try
            {
                // ReadStrict's first access, File.GetAttributes, raises FileNotFoundException for
                // a missing record. That is the only case reported as false; every other problem
                // throws.
                ReadStrict(RecordPath(file), record);
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            if (record[0] != Version)
                throw new InvalidDataException("Unsupported credential record version.");
            ReadStrict(_keyPath, key);
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(record.Slice(NonceOffset, NonceSize),
                record.Slice(CiphertextOffset),
                record.Slice(TagOffset, TagSize),
                plaintextDestination,
                RecordAad(file));
            // Write never produces an empty stamp, so an empty one is treated as corruption.
            if (new Guid(plaintextDestination.Slice(SaltSize + HashSize, StampSize)) == Guid.Empty)
                throw new InvalidDataException("Credential record contains an invalid security stamp.");
            return true;
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new InvalidDataException("Credential record authentication failed.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private byte[] RecordAad(ReadOnlySpan<byte> file)
    {
        // 1 version byte + 16 installation-id bytes + 32 file-hash bytes. The file must be exactly
        // 32 bytes long for CopyTo to fit the remaining space.
        var aad = new byte[1 + 16 + 32];
        aad[0] = Version;
        _installationId.TryWriteBytes(aad.AsSpan(1, 16));
        file.CopyTo(aad.AsSpan(17));
        return aad;
    }

    private string RecordPath(ReadOnlySpan<byte> file) => Path.Combine(_directory, Convert.ToHexString(file) + RecordSuffix);

    private static byte[] FileName(string login)
    {
        if (!IsValidLogin(login))
            throw new ArgumentException("Administration login does not satisfy policy.", nameof(login));
        // Login validation happens here, so every public method taking a login throws
        // ArgumentException for one that fails policy, except TryVerify, which checks first.
        return SHA256.HashData(StrictUtf8.GetBytes(login));
    }

    /// <summary>
    /// Requires 1 to 256 UTF-16 units, not all whitespace, no control characters, and well-formed
    /// surrogate pairs.
    /// </summary>
    private static bool IsValidLogin(string? login)
        => login is { Length: > 0 and <= MaxLoginLength } && !string.IsNullOrWhiteSpace(login)
            && !login.Any(char.IsControl) && IsValidText(login);

    /// <summary>
    /// Whitespace and control characters are allowed in passwords. Only length and UTF-16
    /// well-formedness are enforced.
    /// </summary>
    private static bool IsValidPassword(ReadOnlySpan<char> password)
        => password.Length is > 0 and <= MaxPasswordLength && IsValidText(password);

    private static bool IsValidText(ReadOnlySpan<char> value)
    {
        try
        {
            StrictUtf8.GetByteCount(value);
            return true;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// PBKDF2-HMAC-SHA256 with 600,000 iterations, filling the whole destination (32 bytes here).
    /// </summary>
    private static void DeriveHash(ReadOnlySpan<char> password, ReadOnlySpan<byte> salt, Span<byte> destination)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, destination, Iterations, HashAlgorithmName.SHA256);

    private static string NormalizeRoot(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException("Administration credential store must use an absolute local path.", nameof(path));
        // GetFullPath collapses "." and ".." segments. Trimming the trailing separator makes
        // "/srv/creds/" and "/srv/creds" compare equal in the constructor's relative-path test.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    private static void ValidateOwnerRoot(string path)
    {
        // A symlinked ancestor can redirect a relative protected filename to a
        // different directory without changing that directory itself.
        for (var current = new DirectoryInfo(path); current is not null; current = current.Parent)
        {
            // Checks the path and every ancestor up to the root. Each must be a directory and not
            // a reparse point such as a symlink or junction.
            if ((File.GetAttributes(current.FullName) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
                throw new InvalidOperationException("Credential directory trust chain must contain real directories only.");
        }

        // On Unix, the mode must equal owner read, write and execute exactly. Any group or other
        // bit makes it throw.
        if (!OperatingSystem.IsWindows() && File.GetUnixFileMode(path) != OwnerDirectory)
            throw new InvalidOperationException("Credential directory must be private with execute-only group/other access.");
    }

    private static void ReadStrict(string path, Span<byte> destination)
    {
        var info = new FileInfo(path);
        var attributes = File.GetAttributes(path);
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint | FileAttributes.Device)) != 0)
            throw new InvalidDataException($"File must be a regular non-device file: {Path.GetFileName(path)}.");
#pragma warning disable CA1416 // UnixFileMode is not available on Windows targets.
        // Only 0400 or 0600 pass. The Windows build skips this check.
        if (!OperatingSystem.IsWindows()
            && File.GetUnixFileMode(path) is not (UnixFileMode.UserRead or OwnerFile))
#pragma warning restore CA1416
        {
            throw new InvalidDataException($"File must be owner read-only or read-write: {Path.GetFileName(path)}.");
        }
        if (info.Length != destination.Length)
            throw new InvalidDataException($"File has an invalid exact length: {Path.GetFileName(path)}.");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        // Rechecked on the opened handle, since the file can change between the FileInfo lookup
        // and the open. ReadExactly then throws if fewer bytes arrive.
        if (stream.Length != destination.Length)
            throw new InvalidDataException($"File has an invalid exact length: {Path.GetFileName(path)}.");
        stream.ReadExactly(destination);
    }

    private static FileStreamOptions WriteOptions(FileMode mode)
    {
        var options = new FileStreamOptions
        {
            Mode = mode,
            Access = FileAccess.Write,
            Share = FileShare.None,
        };
        // UnixCreateMode applies only when the call creates the file. An existing lock file keeps
        // its current mode.
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = OwnerFile;
        return options;
    }

    private static void ReplaceFile(string path, ReadOnlySpan<byte> data, bool overwrite)
    {
        // The random suffix plus CreateNew keeps the temporary name from colliding with any
        // existing file. It sits in the same directory as the target.
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N") + ".next";
        bool pending = false;
        try
        {
            using (var stream = new FileStream(temporary, WriteOptions(FileMode.CreateNew)))
            {
                // Set only after CreateNew succeeded, so cleanup never deletes a file this call
                // did not create.
                pending = true;
                stream.Write(data);
                stream.Flush(flushToDisk: true);
            }
            // Runs after the stream is closed and flushed, so the target name only ever receives
            // fully written data.
            File.Move(temporary, path, overwrite);
            pending = false;
        }
        finally
        {
            if (pending)
            {
                // Cleanup errors are swallowed so the exception that interrupted the write is the
                // one that propagates.
                try { File.Delete(temporary); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
