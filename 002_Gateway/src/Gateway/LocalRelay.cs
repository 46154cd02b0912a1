/*
 * Loads relay settings from a size-limited file, checks that the relay socket sits apart from the
 * exchange's directories, and builds a table of named TCP upstream routes. LoadBoundedJson reads
 * up to 32768 bytes from a fully qualified plain file and passes them to the deserializer.
 * ValidateSocketPath uses IsSubtreeOf and IsNestedDirectory to reject a socket directory that
 * contains, or lies inside, the exchange data root or the exchange socket's directory.
 * TcpRouteTable checks every definition in its constructor and throws on the first invalid or
 * duplicate one.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

using App.Strings;

namespace Gateway;

sealed record LocalRelaySettings(
	string SocketPath,
	string[] AllowedSources,
	LocalRelayPeer[] Peers,
	LocalRelayRoute[] Routes,
	bool AllowHttpOnTestStand = false,
	LocalRelaySelfRoute[]? SelfRoutes = default)
{
	private const int SettingsMaxBytes = 32768;

	public static LocalRelaySettings Load(string path) =>
		LoadBoundedJson<LocalRelaySettings>(path, StringTable.Text173());

	internal static T LoadBoundedJson<T>(string path, string rootError)
	{
		if (!Path.IsPathFullyQualified(path))
			throw new ArgumentException(rootError + StringTable.Text174());
		// Directories, devices and reparse points such as symbolic links are refused before the
		// file is opened.
		if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
			throw new InvalidDataException(StringTable.Text175());
		using FileStream stream = File.OpenRead(path);
		// One byte past the limit, so a file over 32768 bytes fills the buffer and shows as length >
		// SettingsMaxBytes rather than being silently cut short.
		var buffer = new byte[SettingsMaxBytes + 1];
		// With throwOnEndOfStream false, a file shorter than the buffer returns its byte count
		// instead of throwing.
		int length = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
		// An empty file is rejected along with an oversized one.
		if (length > SettingsMaxBytes || length == 0)
			throw new InvalidDataException(StringTable.Text176());
		return BriviRa.Exchange.CompactJose.Deserialize<T>(buffer.AsSpan(0, length));
	}

	/// The socket path must be a fully qualified file path whose directory
	/// does not overlap the exchange's own tree.
	public void ValidateSocketPath(string exchangeDataRoot, string? exchangeSocket)
	{
		if (!Path.IsPathFullyQualified(SocketPath) || Path.EndsInDirectorySeparator(SocketPath))
			throw new InvalidDataException(StringTable.Text177());
		// GetFullPath collapses ".." before the parent is taken, so "/run/relay/../gw/r.sock"
		// yields "/run/gw".
		string dir = Path.GetDirectoryName(Path.GetFullPath(SocketPath))!;
		// Both directions are checked: socket directory "/data" with data root "/data/x" fails
		// just as the reverse would.
		if (IsSubtreeOf(dir, exchangeDataRoot) || IsSubtreeOf(exchangeDataRoot, dir)
			|| (exchangeSocket != null && IsNestedDirectory(dir, exchangeSocket)))
			throw new InvalidDataException(
				StringTable.Text178());
	}

	/// True when the socket directory and the other path's directory lie
	/// at or inside one another, in either direction.
	internal static bool IsNestedDirectory(string socketDir, string other)
	{
		string otherDir = Path.GetDirectoryName(Path.GetFullPath(other))!;
		return IsSubtreeOf(socketDir, otherDir) || IsSubtreeOf(otherDir, socketDir);
	}

	private static bool IsSubtreeOf(string path, string root)
	{
		string rel = Path.GetRelativePath(root, path);
		// Worked cases with root "/a": path "/a/b" gives "b" (true), "/c" gives "../c" (false),
		// and "/a" gives "." (true), so equal directories count as nested.
		return !Path.IsPathRooted(rel) && rel != ".."
			&& !rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
	}
}

sealed record LocalRelayPeer(
	string Name,
	string Endpoint,
	string SigningSpki,
	string EncryptionSpki,
	bool AllowHttp = false,
	bool Ipv4Only = false,
	int? GatewayConnectPort = default);

sealed record LocalRelayRoute(string Peer, string Origin);

sealed record LocalRelaySelfRoute(string Endpoint, string Origin);

/// A named upstream host:port.
sealed record TcpRouteDefinition(string Name, string UpstreamHost, int UpstreamPort);

sealed class TcpRouteTable
{
	private readonly Dictionary<string, TcpRouteDefinition> _byName = new(StringComparer.Ordinal);

	public TcpRouteTable(IEnumerable<TcpRouteDefinition> definitions)
	{
		ArgumentNullException.ThrowIfNull(definitions);
		foreach (TcpRouteDefinition definition in definitions)
		{
			// A name is 1 to 64 ASCII letters, digits, '-', '.' or '_'. A host is 1 to 253
			// characters that CheckHostName recognises. A port is 1 to 65535.
			bool invalid = definition is null
				|| definition.Name is not { Length: > 0 and <= 64 } name
				|| name.Any(static c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_')
				|| definition.UpstreamHost is not { Length: > 0 and <= 253 } host
				|| Uri.CheckHostName(definition.UpstreamHost) == UriHostNameType.Unknown
				|| definition.UpstreamPort is < 1 or > 65535;
			// Names are compared ordinally, so "a" and "A" can both be added, but an exact repeat
			// throws the same error as an invalid entry.
			if (invalid || !_byName.TryAdd(definition.Name, definition))
			{
				throw new InvalidDataException(StringTable.Text183());
			}
		}
	}

	public bool TryGetRoute(string name, [NotNullWhen(true)] out TcpRouteDefinition? route) =>
		_byName.TryGetValue(name, out route);
}
