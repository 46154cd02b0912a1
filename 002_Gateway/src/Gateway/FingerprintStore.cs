/*
 * Pins each peer's signing key on first use and reports the pins as fingerprints. Remember
 * validates the binding and key, returns if a stored pin matches, throws if it differs, and
 * otherwise writes a new pin file atomically. Find reads a pin back through the same checks. Each
 * binding maps to one file, named by a hash of the serialized binding, inside a private state
 * subdirectory. Every read re-checks the permissions, size, version and name of the directory and
 * the file.
 */
using System.Security.Cryptography;
using System.Text;
using App.Strings;
using BriviRa.Exchange;

namespace Gateway;

internal sealed class FingerprintStore(string stateDirectory)
{
	private const int RecordVersion = 3;
	/// <summary>
	/// Pin files above this size are refused on both write and read.
	/// </summary>
	private const int MaxPinBytes = 16_384;
	internal const int MaxReportBytes = 16_777_216;
	private const int MaxPeers = 16_384;
	private const UnixFileMode ReadWrite = UnixFileMode.UserRead | UnixFileMode.UserWrite;
	private const UnixFileMode PrivateDirectory = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
	/// <summary>
	/// Any of these bits on the state directory or a pin file makes it unreadable here on Unix.
	/// </summary>
	private const UnixFileMode NonOwnerAccess = UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;
	private const FileAttributes UnsafeFile = FileAttributes.Device | FileAttributes.Directory | FileAttributes.ReparsePoint;
	private readonly string directory = Path.Combine(Path.GetFullPath(stateDirectory), StringTable.Text77());

	public string? Find(string direction, string endpoint, string route)
	{
		var binding = new PeerBinding(direction, endpoint, route);
		Validate(binding);
		if (!Exists()) return null;
		var record = Open(PinPath(binding));
		if (record is not null && record.Binding != binding) throw new InvalidDataException(StringTable.Text78());
		return record?.SigningSpki;
	}

	public void Remember(string direction, string endpoint, string route, string signingSpki)
	{
		var binding = new PeerBinding(direction, endpoint, route);
		Validate(binding);
		// Called only to validate the key before any file is touched; the fingerprint is
		// discarded.
		Fingerprint(signingSpki);
		// An existing pin is never replaced: a matching key returns, and a different key makes
		// Compare throw.
		var pinned = Find(direction, endpoint, route);
		if (pinned is not null)
		{
			Compare(pinned, signingSpki);
			return;
		}
		if (OperatingSystem.IsWindows()) Directory.CreateDirectory(directory);
		else Directory.CreateDirectory(directory, PrivateDirectory);
		// The result is ignored; the call matters because it throws if the directory is a reparse
		// point or open to group or others.
		Exists();
		var final = PinPath(binding);
		// A fresh GUID keeps concurrent writers apart, and CreateNew fails rather than reusing an
		// existing file.
		var temporary = final + StringTable.Text37() + Guid.NewGuid().ToString(StringTable.Text38()) + StringTable.Text39();
		var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
		if (!OperatingSystem.IsWindows()) options.UnixCreateMode = ReadWrite;
		var payload = CompactJose.Serialize(new PinRecord(RecordVersion, binding, signingSpki));
		if (payload.Length > MaxPinBytes) throw new InvalidDataException(StringTable.Text79());
		// True only while this call owns a temporary file that finally must delete.
		var created = false;
		try
		{
			using (var stream = File.Open(temporary, options)) { created = true; stream.Write(payload); stream.Flush(flushToDisk: true); }
			// Without overwrite, only one racing writer installs a pin; the other re-reads that
			// pin and must match it.
			try { File.Move(temporary, final, overwrite: false); }
			catch (IOException) when (File.Exists(final))
			{
				pinned = Find(direction, endpoint, route) ?? throw new InvalidDataException(StringTable.Text80());
				Compare(pinned, signingSpki);
				return;
			}
			// After the move the temporary name is gone, so finally must not delete it.
			created = false;
		}
		finally { if (created) File.Delete(temporary); }
	}

	public string SerializeReport(string local)
	{
		var result = CompactJose.Serialize(Report(local));
		if (result.Length > MaxReportBytes) throw new InvalidDataException(StringTable.Text81());
		return Encoding.UTF8.GetString(result);
	}

	private FingerprintReport Report(string local)
	{
		var fingerprint = Fingerprint(local);
		var peers = new List<PeerObservation>();
		// A missing directory yields no peers.
		if (Exists()) foreach (var file in Directory.EnumerateFiles(directory, StringTable.Text87()))
		{
			// Checked before opening, so the 16,385th file throws rather than being silently
			// dropped.
			if (peers.Count >= MaxPeers) throw new InvalidDataException(StringTable.Text88());
			var record = Open(file);
			if (record is not null) peers.Add(new(record.Binding, Fingerprint(record.SigningSpki)));
		}
		// Ordinal sorting makes the report independent of the order in which files are enumerated.
		return new(RecordVersion, fingerprint, [.. peers.OrderBy(static peer => peer.Binding.Direction, StringComparer.Ordinal).ThenBy(static peer => peer.Binding.Endpoint, StringComparer.Ordinal).ThenBy(static peer => peer.Binding.Route, StringComparer.Ordinal)]);
	}

	private PinRecord? Open(string path)
	{
		try
		{
			var kind = File.GetAttributes(path);
			// Refuses devices, directories, reparse points and Unix files with group or other
			// bits; a file missing here means no pin.
			if ((kind & UnsafeFile) != 0 || !OperatingSystem.IsWindows() && (File.GetUnixFileMode(path) & NonOwnerAccess) != 0) throw new InvalidDataException(StringTable.Text89());
		}
		catch (FileNotFoundException) { return null; }
		using var file = File.OpenRead(path);
		var buffer = new byte[MaxPinBytes + 1];
		// Reading one byte past the limit exposes oversized files: 16,385 bytes read fails, as
		// does zero.
		var read = file.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
		if (read is > MaxPinBytes or 0) throw new InvalidDataException(StringTable.Text90());
		var record = CompactJose.Deserialize<PinRecord>(buffer.AsSpan(0, read));
		if (record.Version != RecordVersion || record.Binding is null) throw new InvalidDataException(StringTable.Text91());
		Validate(record.Binding);
		// The file must sit at the name its own binding hashes to, so a pin copied onto another
		// binding's path is rejected.
		if (!string.Equals(path, PinPath(record.Binding), StringComparison.Ordinal)) throw new InvalidDataException(StringTable.Text92());
		Fingerprint(record.SigningSpki);
		return record;
	}

	private bool Exists()
	{
		try
		{
			var kind = File.GetAttributes(directory);
			if ((kind & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory || !OperatingSystem.IsWindows() && (File.GetUnixFileMode(directory) & NonOwnerAccess) != 0) throw new InvalidDataException(StringTable.Text93());
				return true;
		}
		catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return false; }
	}

	/// <summary>
	/// Gives a fixed 64-hex-digit name even for 2,048-character endpoints, and keeps endpoint and
	/// route text out of the path.
	/// </summary>
	private string PinPath(PeerBinding binding) => Path.Combine(directory, Convert.ToHexString(SHA256.HashData(CompactJose.Serialize(binding))) + StringTable.Text94());

	private sealed record PeerBinding(string Direction, string Endpoint, string Route);

	private sealed record PinRecord(int Version, PeerBinding Binding, string SigningSpki);

	private sealed record PeerObservation(PeerBinding Binding, string Fingerprint);

	private sealed record FingerprintReport(int Version, string LocalFingerprint, PeerObservation[] Peers);

	private sealed record ComparedPeer(PeerObservation Expected, string Status);

	private static void Validate(PeerBinding binding)
	{
		var direction = binding.Direction;
		// Endpoint is 1 to 2,048 characters with no control characters; route is 1 to 512 and then
		// checked by ValidateRouteName.
		if ((direction != StringTable.Text95() && direction != StringTable.Text96()) || binding.Endpoint is not { Length: > 0 and <= 2_048 } || binding.Endpoint.Any(char.IsControl) || binding.Route is not { Length: > 0 and <= 512 }) throw new InvalidDataException(StringTable.Text97());
		GatewaySecureTunnel.ValidateRouteName(binding.Route);
	}

	private static string Fingerprint(string value)
	{
		var decoded = SpkiDecoder.DecodeBase64Spki(value);
		return StringTable.Text52() + Convert.ToHexString(SHA256.HashData(decoded));
	}

	private static bool IsFingerprint(string fingerprint) => fingerprint is { Length: 71 } && fingerprint.StartsWith(StringTable.Text52(), StringComparison.Ordinal) && fingerprint.AsSpan(7).IndexOfAnyExcept(StringTable.Text98().AsSpan()) < 0;

	private static void Compare(string remembered, string signingSpki)
	{
		// Ordinal comparison is sound because only canonical base64 is accepted, so one key has
		// one string form.
		if (!string.Equals(remembered, signingSpki, StringComparison.Ordinal)) throw new CryptographicException(StringTable.Text99());
	}
}
