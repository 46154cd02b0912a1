/*
 * Keeps one signing key per gateway binding of direction, endpoint and route, each in its own file
 * under a versioned directory inside the state directory. Remember stores the first key seen for a
 * binding and afterwards only checks that later keys match it, while Find returns the stored key.
 * Reads and writes first check that the directory and pin files are regular entries rather than
 * links and, on Unix, closed to group and others. Report lists the fingerprints of all pins with
 * the local key's, and Compare grades each local pin against such a report from another gateway.
 */
using System.Security.Cryptography;
using System.Text;
using BriviRa;
using BriviRa.Exchange;

namespace BriviRa.Gateway;

/// <summary>Хранит долгосрочные подписанные ключи уже изученных шлюзов по привязкам к точкам и маршрутам.</summary>
internal sealed class GatewayPeerStore
{
    /// <summary>
    /// Written into every pin and report and into the directory name, so pins of another version
    /// sit in a different directory and are never read here.
    /// </summary>
    private const int Version = 3;
    private const int MaximumPinBytes = 16 * 1024;
    internal const int MaximumReportBytes = 16 * 1024 * 1024;
    private const int MaximumReportPeers = 16 * 1024;
    private const UnixFileMode PrivateFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    private const UnixFileMode PrivateDirectory = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    /// <summary>
    /// On Unix, any one of these bits on the directory or on a pin file gets it rejected.
    /// </summary>
    private const UnixFileMode NonOwnerAccess = UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;
    /// <summary>
    /// A pin path carrying any of these attributes is refused, so a directory, device or link
    /// cannot pose as a pin.
    /// </summary>
    private const FileAttributes UnsafeFile = FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint;
    private readonly string _directory;
    public GatewayPeerStore(string stateDirectory) =>
        _directory = Path.Combine(Path.GetFullPath(stateDirectory), "gateway-known-peers-v" + Version);
    public string? Find(string direction, string endpoint, string route)
    {
        Binding binding = new(direction, endpoint, route);
        ValidateBinding(binding);
        if (!DirectoryExists()) return null;
        Pin? pin = ReadPin(PinPath(binding));
        // Records compare by value, so all three strings of the stored binding must equal the
        // requested ones.
        if (pin != null && pin.Binding != binding)
            throw new InvalidDataException("Закреплённый ключ относится к другому маршруту.");
        return pin?.SigningSpki;
    }

    public void Remember(string direction, string endpoint, string route, string signingSpki)
    {
        Binding binding = new(direction, endpoint, route);
        ValidateBinding(binding);
        // Runs the key through GatewayPeerIdentity.Parse before anything is written; the
        // fingerprint itself is discarded.
        Fingerprint(signingSpki);
        string? existing = Find(direction, endpoint, route);
        // A stored pin is never replaced: a different key for the same binding throws instead.
        if (existing != null)
        {
            RequireSameKey(existing, signingSpki);
            return;
        }
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(_directory);
        else Directory.CreateDirectory(_directory, PrivateDirectory);
        // Called only for its checks, which throw if the directory is a reparse point or, on Unix,
        // grants access beyond the owner.
        DirectoryExists();
        string file = PinPath(binding);
        // The temporary name is unique per call, so concurrent writers never share a temporary
        // file. pending turns true only once this call has created the file, so the finally block
        // never deletes another writer's file.
        string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // CreateNew fails instead of opening an existing file, and on Unix the file is owner-only
        // from its creation.
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = PrivateFile;
        byte[] bytes = CompactJose.Serialize(new Pin(Version, binding, signingSpki));
        // Checked before writing so no pin is stored that ReadPin would reject for its size.
        if (bytes.Length > MaximumPinBytes)
            throw new InvalidDataException("Запись знакомства превышает допустимый размер.");
        bool pending = false;
        try
        {
            using (FileStream stream = File.Open(temporary, options))
            {
                pending = true;
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            // With overwrite false, a pin placed first by another writer is kept; its key is then
            // compared with ours, and pending stays true so the finally block removes our
            // temporary file.
            try { File.Move(temporary, file, overwrite: false); }
            catch (IOException) when (File.Exists(file))
            {
                existing = Find(direction, endpoint, route) ?? throw new InvalidDataException("Исчез закреплённый ключ.");
                RequireSameKey(existing, signingSpki);
                return;
            }
            // After the move the temporary name no longer exists, so the finally block must not
            // delete it.
            pending = false;
        }
        finally
        {
            if (pending) File.Delete(temporary);
        }
    }

    public string Report(string localSpki)
    {
        byte[] bytes = CompactJose.Serialize(ReadReport(localSpki));
        if (bytes.Length > MaximumReportBytes)
            throw new InvalidDataException("Отчёт об отпечатках превышает допустимый размер.");
        return Encoding.UTF8.GetString(bytes);
    }

    public string Compare(string localSpki, string trustedReportJson)
    {
        ArgumentNullException.ThrowIfNull(trustedReportJson);
        // Each UTF-16 unit needs at least one UTF-8 byte, so an overlong string is rejected before
        // its byte count is computed.
        if (trustedReportJson.Length > MaximumReportBytes ||
            Encoding.UTF8.GetByteCount(trustedReportJson) > MaximumReportBytes)
            throw new InvalidDataException("Отчёт об отпечатках превышает допустимый размер.");
        byte[] bytes = Encoding.UTF8.GetBytes(trustedReportJson);
        FingerprintReport other = CompactJose.Deserialize<FingerprintReport>(bytes);
        if (other.Version != Version || !IsFingerprint(other.LocalFingerprint) || other.Peers.Length > MaximumReportPeers)
            throw new InvalidDataException("Недопустимый формат отчёта об отпечатках.");
        var seen = new HashSet<Binding>();
        foreach (Observation peer in other.Peers)
        {
            if (peer is null || peer.Binding is null || !IsFingerprint(peer.Fingerprint))
                throw new InvalidDataException("Отчёт содержит недопустимый отпечаток.");
            ValidateBinding(peer.Binding);
            // Binding is a record, so duplicates are found by value across all three strings.
            if (!seen.Add(peer.Binding)) throw new InvalidDataException("В отчёте повторяется привязка маршрута.");
        }
        FingerprintReport local = ReadReport(localSpki);
        if (local.LocalFingerprint == other.LocalFingerprint)
            throw new InvalidDataException("Для сверки нужен отчёт другого шлюза.");
        // Collects the bindings under which the other gateway pinned our key, with direction
        // flipped because our outgoing link is its incoming one; for example, its incoming route r
        // with our fingerprint yields (outgoing, r). The endpoint is not compared.
        var reciprocal = other.Peers
            .Where(peer => peer.Fingerprint == local.LocalFingerprint)
            .Select(peer => (Direction: peer.Binding.Direction == "incoming" ? "outgoing" : "incoming", peer.Binding.Route))
            .ToHashSet();
        ComparedPeer[] compared = local.Peers.Select(peer =>
        {
            bool crossChecked = reciprocal.Contains((peer.Binding.Direction, peer.Binding.Route));
            // Matched needs both sides: our pin holds its key and it holds ours on the reverse
            // route. Possible-conflict means it holds our key for that route while our pin there
            // holds another key.
            string status = peer.Fingerprint == other.LocalFingerprint
                ? (crossChecked ? "matched" : "missing-reciprocal-observation")
                : (crossChecked ? "possible-conflict" : "unverified");
            return new ComparedPeer(peer, status);
        }).ToArray();
        return Encoding.UTF8.GetString(CompactJose.Serialize(
            new { Version, local.LocalFingerprint, peerFingerprint = other.LocalFingerprint, peers = compared }));
    }

    private FingerprintReport ReadReport(string localSpki)
    {
        string local = Fingerprint(localSpki);
        var peers = new List<Observation>();
        if (DirectoryExists())
            foreach (string file in Directory.EnumerateFiles(_directory, "*.json"))
            {
                // Checked before each file is read, so at most MaximumReportPeers pins are read
                // and one more file throws.
                if (peers.Count >= MaximumReportPeers)
                    throw new InvalidDataException("В списке слишком много отпечатков.");
                Pin? pin = ReadPin(file);
                // A pin that vanished since enumeration comes back null and is skipped.
                if (pin != null) peers.Add(new Observation(pin.Binding, Fingerprint(pin.SigningSpki)));
            }
        // Ordinal sorting makes the report the same for the same pins, whatever order the files
        // are listed in.
        return new FingerprintReport(Version, local, peers
            .OrderBy(peer => peer.Binding.Direction, StringComparer.Ordinal)
            .ThenBy(peer => peer.Binding.Endpoint, StringComparer.Ordinal)
            .ThenBy(peer => peer.Binding.Route, StringComparer.Ordinal).ToArray());
    }

    private Pin? ReadPin(string file)
    {
        try
        {
            var attributes = File.GetAttributes(file);
            if ((attributes & UnsafeFile) != 0 ||
                (!OperatingSystem.IsWindows() && (File.GetUnixFileMode(file) & NonOwnerAccess) != 0))
                throw new InvalidDataException("Закреплённый ключ должен храниться в закрытом обычном файле.");
        }
        catch (FileNotFoundException) { return null; }
        using FileStream stream = File.OpenRead(file);
        byte[] bytes = new byte[MaximumPinBytes + 1];
        // Asking for one byte more than the limit reveals an oversized file without reading it
        // all.
        int length = stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
        if (length <= 0 || length > MaximumPinBytes)
            throw new InvalidDataException("Недопустимый размер записи знакомства.");
        Pin pin = CompactJose.Deserialize<Pin>(bytes.AsSpan(0, length));
        if (pin.Version != Version || pin.Binding is null)
            throw new InvalidDataException("Недопустимый формат записи знакомства.");
        ValidateBinding(pin.Binding);
        // The stored binding must hash to this file's own name, so a pin copied or renamed onto
        // another binding's path is rejected.
        if (!string.Equals(file, PinPath(pin.Binding), StringComparison.Ordinal))
            throw new InvalidDataException("Имя файла записи не соответствует маршруту.");
        Fingerprint(pin.SigningSpki);
        return pin;
    }

    private bool DirectoryExists()
    {
        try
        {
            // Requires the Directory bit with the ReparsePoint bit clear, so a symbolic link to a
            // directory is refused.
            if ((File.GetAttributes(_directory) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) !=
                    FileAttributes.Directory ||
                (!OperatingSystem.IsWindows() && (File.GetUnixFileMode(_directory) & NonOwnerAccess) != 0))
                throw new InvalidDataException("Каталог закреплённых ключей должен быть закрытым.");
            return true;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return false; }
    }
    private string PinPath(Binding binding) =>
        Path.Combine(_directory, Convert.ToHexString(SHA256.HashData(CompactJose.Serialize(binding))) + ".json");
    private static void ValidateBinding(Binding binding)
    {
        if (binding.Direction is not ("incoming" or "outgoing") ||
            binding.Endpoint is not { Length: > 0 and <= 2048 } ||
            binding.Endpoint.Any(char.IsControl) ||
            binding.Route is not { Length: > 0 and <= 512 })
            throw new InvalidDataException("Недопустимая привязка изученного шлюза.");
        // After the length checks, the route must also pass ValidateRouteName.
        GatewaySecureTunnel.ValidateRouteName(binding.Route);
    }
    private static string Fingerprint(string signingSpki)
    {
        byte[] key = GatewayPeerIdentity.Parse(signingSpki);
        // Produces uppercase hex, the only form IsFingerprint accepts.
        return "SHA256:" + Convert.ToHexString(SHA256.HashData(key));
    }
    private static bool IsFingerprint(string value) =>
        value is { Length: 71 } && value.StartsWith("SHA256:", StringComparison.Ordinal) &&
        value.AsSpan(7).IndexOfAnyExcept("0123456789ABCDEF") < 0;
    private static void RequireSameKey(string known, string presented)
    {
        // Compares the key strings ordinally, so two encodings of the same key count as different.
        if (!string.Equals(known, presented, StringComparison.Ordinal))
            throw new CryptographicException("Шлюз предъявил ключ, отличный от закреплённого.");
    }

    private sealed record Binding(string Direction, string Endpoint, string Route);
    private sealed record Pin(int Version, Binding Binding, string SigningSpki);
    private sealed record Observation(Binding Binding, string Fingerprint);
    private sealed record FingerprintReport(int Version, string LocalFingerprint, Observation[] Peers);
    private sealed record ComparedPeer(Observation Expected, string Status);
}
