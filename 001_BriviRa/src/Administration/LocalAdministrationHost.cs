/*
 * Builds a slim production ASP.NET Core host that serves HTTP/1 only on an absolute Unix socket
 * path, after checking that no directory above the socket is a reparse point and that its parent
 * denies all access to other users. RequireLocalBrowser adds middleware that answers 400 unless
 * the Host header is the loopback address with the given browser port.
 */
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace BriviRa.Administration;

public static class LocalAdministrationHost
{
    public static WebApplicationBuilder CreateBuilder(string socketPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(socketPath);
        if (OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Administration requires Unix sockets.");
        if (!Path.IsPathFullyQualified(socketPath)) throw new ArgumentException("Socket path must be an absolute path.", nameof(socketPath));
        socketPath = Path.GetFullPath(socketPath);
        DirectoryInfo trustedDirectory = Directory.GetParent(socketPath) ?? throw new ArgumentException("Socket path must have a parent directory.", nameof(socketPath));
        // Walks from the parent to the root; each level must be a directory and not a reparse
        // point such as a symbolic link.
        for (DirectoryInfo? ancestor = trustedDirectory; ancestor is not null; ancestor = ancestor.Parent)
            if ((ancestor.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
                throw new InvalidOperationException("Socket path must be under a real directory chain.");
        // Only the socket's own parent directory is tested for read, write or execute bits for
        // others.
        if ((File.GetUnixFileMode(trustedDirectory.FullName) & (UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute)) != 0)
            throw new InvalidOperationException("Administration socket directory chain must deny access to other users.");
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            EnvironmentName = Environments.Production
        });
        // With false, the endpoints configured below are used instead of URLs from hosting
        // settings.
        builder.WebHost.PreferHostingUrls(false);
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Binds Kestrel to an empty configuration, so no endpoints come from app settings and
            // only the socket listener remains.
            options.Configure(new ConfigurationBuilder().Build(), false);
            options.AddServerHeader = false;
            options.ListenUnixSocket(socketPath, listener => listener.Protocols = HttpProtocols.Http1);
        });
        return builder;
    }
    /// <summary>Reject requests whose Host header is not the local browser authority.</summary>
    public static void RequireLocalBrowser(WebApplication app, int browserPort)
    {
        ArgumentNullException.ThrowIfNull(app);
        if (browserPort is < 1 or > 65_535) throw new ArgumentOutOfRangeException(nameof(browserPort));
        string authority = "127.0.0.1:" + browserPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Applies only to middleware and endpoints registered after this call.
        app.Use(async (context, next) =>
        {
            string host = context.Request.Host.Value;
            if (!string.Equals(host, authority, StringComparison.Ordinal)
                && !(browserPort == 80 && string.Equals(host, "127.0.0.1", StringComparison.Ordinal)))
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            await next(context);
        });
    }
}
