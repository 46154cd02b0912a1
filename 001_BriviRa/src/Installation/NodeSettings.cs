/*
 * Persists a node's name, address and journal time zone as a small JSON record in an absolute
 * directory, written once and never changed. Save validates and serializes the record. If a record
 * already loads, Save compares it with the request and either returns or throws. Otherwise it
 * writes a uniquely named temporary file, flushes it to disk and moves it into place without
 * overwriting. A leftover temporary file is deleted. The address check is shared internally, and
 * two helpers verify that the directory chain and the file are plain and owner-only.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriviRa.Installation;

/// <summary>
/// Positional record with value equality, which EnsureUnchanged relies on to compare all three
/// strings ordinally.
/// </summary>
public sealed record NodeSettings(string Name, string Address, string JournalTimeZone);

public sealed partial class NodeSettingsStore
{
    /// <summary>
    /// 8 × 1024 = 8192 bytes. This bounds the serialized record, including the time zone, whose
    /// length is not otherwise limited.
    /// </summary>
    private const int MaxRecordBytes = 8 * 1024;

    /// <summary>
    /// Owner read/write only, mode 0600.
    /// </summary>
    private const UnixFileMode PrivateFile =
        UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>
    /// Owner read/write/execute only, mode 0700.
    /// </summary>
    private const UnixFileMode PrivateDirectory =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowDuplicateProperties = false,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 4,
    };

    private readonly string _directory;
    private readonly string _path;

    public NodeSettingsStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        if (!Path.IsPathFullyQualified(directory))
        {
            throw new ArgumentException(
                "Provide an absolute node-settings directory.",
                nameof(directory));
        }

        // Normalizes the path, so "/srv/a/../b" becomes "/srv/b" before the file name is appended.
        _directory = Path.GetFullPath(directory);
        _path = Path.Combine(_directory, BriviRaRuntimeOptions.NodeSettingsFileName);
    }

    public void Save(NodeSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ValidateSettings(settings);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(settings, Json);
        if (bytes.Length > MaxRecordBytes)
        {
            throw new InvalidDataException("The node settings record is too large.");
        }

        // An identical stored record makes Save a no-op and a different one throws. Only a missing
        // file falls through to creation.
        try
        {
            EnsureUnchanged(Load(), settings);
            return;
        }
        catch (FileNotFoundException)
        {
        }

        // The temporary file sits beside the target, so the move is a rename within one directory.
        // Its GUID in "N" form is 32 hex digits, which keeps concurrent savers apart.
        var temporary = $"{_path}.{Guid.NewGuid():N}.creating";
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
        };
        if (!OperatingSystem.IsWindows())
        {
            // The file is created with mode 0600 from the start instead of being tightened
            // afterwards.
            options.UnixCreateMode = PrivateFile;
        }

        // Set as soon as the temporary file exists and cleared only after a successful move, so
        // the finally block deletes it after a failed write, a failed move or a lost race.
        var pending = false;
        try
        {
            using (var stream = new FileStream(temporary, options))
            {
                pending = true;
                stream.Write(bytes);
                // Forces the bytes to storage before the rename makes the final name visible.
                stream.Flush(flushToDisk: true);
            }

            try
            {
#pragma warning disable CA1416 // Unix's atomic no-clobber link is platform-specific.
                // With overwrite disabled, a record placed by another writer is never replaced;
                // the move fails instead.
                File.Move(temporary, _path, overwrite: false);
#pragma warning restore CA1416
                pending = false;
            }
            catch (IOException) when (Path.Exists(_path))
            {
                // A concurrent first save may have persisted the node already.
                EnsureUnchanged(Load(), settings);
            }
        }
        finally
        {
            if (pending)
            {
                try
                {
                    // Deletion failures are swallowed so that cleanup cannot replace the exception
                    // already in flight.
                    File.Delete(temporary);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    private static void EnsureUnchanged(NodeSettings existing, NodeSettings requested)
    {
        if (requested != existing)
        {
            throw new InvalidOperationException(
                "The listed node identity cannot be changed.");
        }
    }

    private static void ValidateSettings(NodeSettings settings)
    {
        // A name must be non-blank, at most 128 characters and free of control characters.
        if (string.IsNullOrWhiteSpace(settings.Name)
            || settings.Name.Length > 128
            || settings.Name.Any(char.IsControl))
        {
            throw new InvalidDataException(
                "The listed node name is absent or malformed.");
        }

        if (!IsValidSettingsAddress(settings.Address))
        {
            throw new InvalidDataException(
                "The listed node address is absent or malformed.");
        }

        JournalTimeZone.Resolve(settings.JournalTimeZone);
    }

    // One shared admission bound, syntactically checked but never resolved or dialled.
    internal static bool IsValidSettingsAddress(string? address)
    {
        // An address must be 1 to 260 characters with no whitespace, control characters, or any of
        // / ? # \ @ %.
        if (string.IsNullOrEmpty(address) || address.Length > 260
            || address.Any(character =>
                char.IsWhiteSpace(character) || char.IsControl(character)
                || character is '/' or '?' or '#' or '\\' or '@' or '%'))
        {
            return false;
        }

        if (address[0] is not '['
            && IPAddress.TryParse(address, out _))
        {
            return true;
        }

        // Anything else is parsed as the authority of a placeholder scheme, which has no default
        // port, so a port is required. "node.lan:443" and "[::1]:8080" pass, while "node.lan" gets
        // port -1 and fails.
        return !address.EndsWith(':')
            && Uri.TryCreate("admission://" + address, UriKind.Absolute, out var uri)
            && uri.HostNameType is
                UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6
            && uri.Port is > 0 and <= 65535;
    }

    private void EnsurePrivateDirectory()
    {
        // Walks from the directory up to the root. Every ancestor must be a real directory and not
        // a reparse point such as a symbolic link.
        for (DirectoryInfo? directory = new(_directory);
             directory is not null;
             directory = directory.Parent)
        {
            var attributes = File.GetAttributes(directory.FullName);
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint))
                != FileAttributes.Directory)
            {
                throw new InvalidDataException(
                    "The node-settings directory is not a private directory.");
            }
        }

#pragma warning disable CA1416 // The mode check is meaningful only on Unix.
        // The mode must be exactly 0700, so 0750 is rejected.
        if (!OperatingSystem.IsWindows()
            && File.GetUnixFileMode(_directory) != PrivateDirectory)
        {
            throw new InvalidDataException(
                "The node-settings directory is not private.");
        }
#pragma warning restore CA1416
    }

    private void EnsurePrivateFile()
    {
        var attributes = File.GetAttributes(_path);
        // Because && binds tighter than ||, this fails for a directory, device or reparse point,
        // or on non-Windows systems for any mode other than exactly 0600.
        if ((attributes &
             (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint))
            != 0
            || !OperatingSystem.IsWindows()
            && File.GetUnixFileMode(_path) != PrivateFile)
        {
            throw new InvalidDataException(
                "The node-settings prefix is not a private regular file.");
        }
    }
}
