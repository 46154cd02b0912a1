/*
 * Holds the repository root, the built gateway and its helper binary, the system SQLite library,
 * and a helper that makes private temp folders. The static paths are worked out once, when the
 * class is first used.
 */
namespace BriviRa.Tests;

/// <summary>Paths and small fixtures shared by the tests.</summary>
internal static class TestPaths
{
    public static readonly string Root = FindRoot();
    public static readonly string GatewayDirectory = Path.Combine(Root, "002_Gateway", "bin", "Debug", "net10.0");
    public static readonly string Gateway = Path.Combine(GatewayDirectory, "BriviRa.Gateway.dll");
    /// <summary>
    /// The architecture name is lowercased, so for example X64 becomes "linux-x64".
    /// </summary>
    public static readonly string Helper = Path.Combine(GatewayDirectory, "helper",
        "linux-" + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
        "brivira-gateway-pq");
    /// <summary>The system's libsqlite3, by its real file path.</summary>
    public static readonly string Sqlite = new FileInfo(Directory.GetDirectories("/usr/lib")
        .Select(directory => Path.Combine(directory, "libsqlite3.so.0")).First(File.Exists))
        .ResolveLinkTarget(true)!.FullName;

    /// <summary>
    /// Walks up from the test binaries until a parent holds "002_Gateway". If no parent does,
    /// Parent! eventually becomes null and the loop throws.
    /// </summary>
    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "002_Gateway"))) directory = directory.Parent!;
        return directory.FullName;
    }

    /// <summary>A new owner-only folder under /tmp (short, for Unix socket paths).</summary>
    public static string PrivateDirectory()
    {
        var path = Directory.CreateTempSubdirectory("brt").FullName;
        // Mode 0700, so only the current user can list or enter the folder.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }
}
