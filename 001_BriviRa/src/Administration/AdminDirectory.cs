/*
 * Stores the administrator list in an AES-GCM encrypted index file that must agree one to one with
 * the *.bpa credential files, named by login digest, handled by AdminCredentialStore. Each public
 * operation runs through Change, which holds an exclusive lock file, then Load decrypts, repairs
 * any half-finished create or delete and checks consistency before the action runs. Mutations
 * write the index with a pending marker before touching credentials and clear it afterwards, so an
 * interrupted run is rolled back or completed on the next load. With no index and exactly one
 * credential file, Load creates the index with that file as the super entry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BriviRa.Administration;

/// <summary>
/// Keeps administrators in an encrypted index whose entries must match the *.bpa credential files
/// one to one. A super entry has no stored login.
/// </summary>
public sealed class AdminDirectory
{
    private const string FileName = "administrators.index";
    private readonly string directory;
    private readonly string keyPath;
    private readonly Guid installationId;
    /// <summary>
    /// Built over the same directory, key file and installation ID as the index, so both stores
    /// share one location and key.
    /// </summary>
    private readonly AdminCredentialStore credentials;
    public AdminDirectory(string directory, string keyPath, Guid installationId)
    {
        this.directory = directory;
        this.keyPath = keyPath;
        this.installationId = installationId;
        credentials = new AdminCredentialStore(this.directory, this.keyPath, this.installationId);
    }
    private string IndexPath => Path.Combine(directory, FileName);
    /// <summary>
    /// Any locked load creates the initial index when it is absent, so an action that returns true
    /// is enough to migrate.
    /// </summary>
    public void EnsureMigrated() => Change(_ => true);
    public bool IsSuper(string login) => Change(index => index.Entries.Any(e => e.Digest == Digest(login) && e.Super));
    public IReadOnlyList<string> List(string actor) => Change(index =>
    { RequireSuper(index, actor); return index.Entries.Select(e => e.Login ?? actor).ToArray(); });
    public void Create(string actor, string login, string password) => Change(index =>
    {
        RequireSuper(index, actor);
        var entry = new Entry(Digest(login), login, false);
        if (index.Entries.Any(e => e.Digest == entry.Digest)) throw new InvalidOperationException("Администратор уже существует.");
        // The entry and a pending "create" marker are saved before the credential file exists. If
        // Create throws or the process stops, the next Load deletes any partial credential file
        // and drops the entry.
        index.Entries.Add(entry); index.PendingOperation = "create"; index.PendingDigest = entry.Digest; Write(index);
        credentials.Create(login, password);
        index.PendingOperation = index.PendingDigest = null; Write(index); return true;
    });
    public void Delete(string actor, string login) => Change(index =>
    {
        RequireSuper(index, actor);
        var entry = index.Entries.SingleOrDefault(e => e.Digest == Digest(login)) ?? throw new InvalidOperationException("Администратор не найден.");
        if (entry.Super) throw new InvalidOperationException("Нельзя удалить суперадминистратора.");
        // The marker is saved first; on the next Load the entry is removed if its file is gone,
        // otherwise it is kept.
        index.PendingOperation = "delete"; index.PendingDigest = entry.Digest; Write(index);
        credentials.Delete(login); index.Entries.Remove(entry); index.PendingOperation = index.PendingDigest = null; Write(index); return true;
    });
    public void ResetPassword(string actor, string login, string password) => Change(index =>
    { RequireSuper(index, actor); if (!index.Entries.Any(e => e.Digest == Digest(login) && !e.Super)) throw new InvalidOperationException("Обычный администратор не найден."); credentials.ResetPassword(login, password); return true; });
    public bool ChangeOwnPassword(string login, string oldPassword, string newPassword) => Change(index =>
    {
        if (!index.Entries.Any(e => e.Digest == Digest(login)) || !credentials.TryVerify(login, oldPassword, out _)) return false;
        credentials.ResetPassword(login, newPassword); return true;
    });
    private T Change<T>(Func<Index, T> action)
    {
        // The handle is held until the action returns, so load, change and write happen under one
        // exclusive lock.
        using var _ = new FileStream(Path.Combine(directory, "administrators.lock"),
            new FileStreamOptions { Mode = FileMode.OpenOrCreate, Access = FileAccess.Write, Share = FileShare.None,
                UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite });
        return action(Load());
    }
    private Index Load()
    {
        if (!credentials.HasValidAccounts())
            throw new InvalidDataException("Credential store is missing or unreadable.");
        // Names of the credential files without extension, compared as digests in the checks
        // below.
        var files = Directory.EnumerateFiles(directory, "*.bpa").Select(Path.GetFileNameWithoutExtension).ToHashSet(StringComparer.Ordinal);
        if (!File.Exists(IndexPath))
        {
            if (files.Count != 1) throw new InvalidDataException("Administrator index is missing.");
            Index initial = new([new Entry(files.Single()!, null, true)]);
            Write(initial);
            return initial;
        }
        var fileInfo = new FileInfo(IndexPath);
        if ((fileInfo.Attributes & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0
            || (!OperatingSystem.IsWindows() && File.GetUnixFileMode(IndexPath)
                is not (UnixFileMode.UserWrite | UnixFileMode.UserRead) and not UnixFileMode.UserRead))
            throw new InvalidDataException("Admin index has unsafe ownership or permissions.");
        // Layout: byte 0 is format version 1, bytes 1-12 the nonce, 13-28 the tag, 29 onward the
        // ciphertext. The 30-byte minimum requires at least one ciphertext byte.
        byte[] data = File.ReadAllBytes(IndexPath); if (data.Length < 30 || data[0] != 1) throw new InvalidDataException("Invalid index format."); var key = File.ReadAllBytes(keyPath);
        byte[] plain = new byte[data.Length - 29];
        try
        {
            using var gcm = new AesGcm(key, 16);
            // The installation ID is the associated data, so an index from another installation
            // fails authentication and throws.
            gcm.Decrypt(data.AsSpan(1, 12), data.AsSpan(29), data.AsSpan(13, 16), plain, installationId.ToByteArray());
            Index result = JsonSerializer.Deserialize<Index>(plain) ?? throw new InvalidDataException("Invalid index format.");
            if (result.PendingOperation is not null || result.PendingDigest is not null)
            {
                Entry? pending = result.Entries.SingleOrDefault(e => e.Digest == result.PendingDigest);
                // A pending entry must be a regular administrator whose stored login hashes to its
                // digest, otherwise recovery cannot name its credential file.
                if (pending is null || pending.Super || pending.Login is null || Digest(pending.Login) != pending.Digest)
                    throw new InvalidDataException("Administrator mutation recovery metadata is invalid.");
                if (result.PendingOperation == "create")
                {
                    if (files.Contains(pending.Digest)) credentials.Delete(pending.Login);
                    files.Remove(pending.Digest); result.Entries.Remove(pending);
                }
                else if (result.PendingOperation == "delete")
                {
                    if (!files.Contains(pending.Digest)) result.Entries.Remove(pending);
                }
                else throw new InvalidDataException("Unknown administrator operation recovery metadata.");
                // The repaired index is saved before the consistency check below.
                result.PendingOperation = result.PendingDigest = null; Write(result);
            }
            // Requires exactly one super entry, as many entries as files, distinct digests that
            // each have a file, logins that hash to their digest, and a login on every regular
            // entry. For example, entries A (super) and B with only A.bpa present give 2 entries
            // against 1 file and throw.
            if (result.Entries.Count(e => e.Super) != 1 || result.Entries.Count != files.Count
                || result.Entries.Any(e => (e.Login is not null && Digest(e.Login) != e.Digest) || (!e.Super && e.Login is null))
                || result.Entries.Any(e => !files.Contains(e.Digest)) || result.Entries.Select(e => e.Digest).Distinct().Count() != files.Count)
                throw new InvalidDataException("Administrator index and credential files disagree.");
            return result;
        }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(plain); }
    }
    private void Write(Index index)
    {
        var key = File.ReadAllBytes(keyPath); var raw = JsonSerializer.SerializeToUtf8Bytes(index);
        var blob = new byte[29 + raw.Length]; string temporary = IndexPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // Each write draws a fresh random nonce, so the same key never reuses one.
            blob[0] = 1; RandomNumberGenerator.Fill(blob.AsSpan(1, 12));
            using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(blob.AsSpan(1, 12), raw, blob.AsSpan(29), blob.AsSpan(13, 16), installationId.ToByteArray());
            // CreateNew on a unique name with owner-only mode, flushed to disk before the move.
            using (var stream = new FileStream(temporary, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None, UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            { stream.Write(blob); stream.Flush(true); }
            // Replacing the index by a move leaves either the old or the new file in place after a
            // crash.
            File.Move(temporary, IndexPath, overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(raw); if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 login, 64 characters, which matches the credential file
    /// names.
    /// </summary>
    private static string Digest(string login) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(login)));
    /// <summary>
    /// Throws unless the actor's digest belongs to the super entry.
    /// </summary>
    private static void RequireSuper(Index index, string actor) { if (!index.Entries.Any(e => e.Super && e.Digest == Digest(actor))) throw new UnauthorizedAccessException(); }
    private sealed record Entry(string Digest, string? Login, bool Super);
    private sealed record Index(List<Entry> Entries)
    {
        public string? PendingOperation { get; set; }
        public string? PendingDigest { get; set; }
    }
}
