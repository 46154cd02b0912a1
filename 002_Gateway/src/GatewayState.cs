/*
 * Lays out a gateway state directory as card, data and journal subdirectories and hands out the
 * objects that work on them. The installation gate is built once, and each OpenJournal call opens
 * a new journal. LockProvisioning creates all three directories before it takes its lock file.
 */
using BriviRa.Audit;
using BriviRa.Installation;
using BriviRa.Security;

internal sealed class GatewayState
{
    private const UnixFileMode PrivateDirectory = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    private readonly string _cardDirectory;
    private readonly string _dataDirectory;
    private readonly string _journalDirectory;
    private readonly GatewayPqIdentityStore _keys;

    public GatewayState(string stateDirectory, GatewayPqIdentityStore keys)
    {
        _cardDirectory = Path.Combine(stateDirectory, "card");
        _dataDirectory = Path.Combine(stateDirectory, "data");
        _journalDirectory = Path.Combine(stateDirectory, "journal");
        _keys = keys;
        Gate = new InstallationGate(_cardDirectory, _dataDirectory);
    }

    public InstallationGate Gate { get; }
    public DailyConnectionJournal OpenJournal() => new(_journalDirectory, TimeZoneInfo.Utc);

    /// <summary>
    /// Returns only if the keys load and the journal opens without throwing. The loaded key object
    /// is disposed straight away.
    /// </summary>
    public void ValidateReadyState(string directory, Guid installationId)
    {
        using (_keys.Load())
        {
            OpenJournal();
        }
    }

    /// <summary>
    /// The lock file is opened with FileShare.None, so no other open of it succeeds while the
    /// caller holds the returned stream.
    /// </summary>
    public FileStream LockProvisioning()
    {
        CreatePrivateDirectory(_cardDirectory);
        CreatePrivateDirectory(_dataDirectory);
        CreatePrivateDirectory(_journalDirectory);
        FileStreamOptions options = new()
        {
            Mode = FileMode.OpenOrCreate,
            Access = FileAccess.Write,
            Share = FileShare.None
        };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        return new FileStream(Path.Combine(_journalDirectory, ".provision.lock"), options);
    }
    private static void CreatePrivateDirectory(string path)
    {
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(path);
        else
            Directory.CreateDirectory(path, PrivateDirectory);
    }
}
