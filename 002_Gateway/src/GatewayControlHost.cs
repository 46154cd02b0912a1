/*
 * Builds both ends of a local control channel reached from one file path: a web host builder for
 * the server and an HttpClient for callers. On Windows both sides turn the path into the same pipe
 * name through PipeEndpoint. The server listens on that pipe with an access list that refuses
 * network logons, and the client connects to it. On other systems the server builder comes from
 * LocalAdministrationHost, and the client connects to a Unix domain socket at the path itself.
 */
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using BriviRa.Administration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Transport.NamedPipes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

internal static class GatewayControlHost
{
    public static WebApplicationBuilder CreateBuilder(string endpoint)
    {
        if (!OperatingSystem.IsWindows()) return LocalAdministrationHost.CreateBuilder(endpoint);
        return BuildWindows(endpoint);
    }

    [SupportedOSPlatform("windows")]
    private static WebApplicationBuilder BuildWindows(string endpoint)
    {
        var pipe = PipeEndpoint(endpoint);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            EnvironmentName = Environments.Production
        });
        // Kestrel's own listen settings below are used instead of URLs from hosting configuration.
        builder.WebHost.PreferHostingUrls(false);
        builder.WebHost.UseNamedPipes(options =>
        {
            // The per-user restriction is turned off because the explicit PipeSecurity supplies
            // the access rules.
            options.CurrentUserOnly = false;
            options.PipeSecurity = PipeSecurity();
        });
        builder.WebHost.ConfigureKestrel(options =>
        {
            // An empty configuration with no reload means Kestrel's settings come only from this
            // code.
            options.Configure(new ConfigurationBuilder().Build(), reloadOnChange: false);
            options.AddServerHeader = false;
            options.ListenNamedPipe(pipe, listener => listener.Protocols = HttpProtocols.Http1);
        });
        return builder;
    }

    public static HttpClient CreateHttpClient(string endpoint)
    {
        var usesNamedPipe = OperatingSystem.IsWindows();
        string transportEndpoint = usesNamedPipe ? PipeEndpoint(endpoint) : endpoint;
        // ConnectCallback ignores the endpoint of each request, so every request dials the pipe or
        // socket whatever its URI says.
        var client = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectCallback = (_, cancellation) => OperatingSystem.IsWindows()
                ? ConnectPipeAsync(transportEndpoint, cancellation)
                : ConnectUnixSocketAsync(transportEndpoint, cancellation)
        })
        {
            // "gateway" only fills the request URI and Host header; no name lookup happens because
            // the callback replaces connecting.
            BaseAddress = new Uri("http://gateway"),
            Timeout = TimeSpan.FromSeconds(10)
        };
        return client;
    }

    [SupportedOSPlatform("windows")]
    private static PipeSecurity PipeSecurity()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User ?? throw new InvalidOperationException("Не удалось определить пользователя запуска.");
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var network = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
        var administration = new PipeSecurity();
        // A deny entry outweighs allow entries, so clients logged on over the network are refused
        // even when they are this user or administrators.
        administration.AddAccessRule(new PipeAccessRule(network, PipeAccessRights.FullControl,
            AccessControlType.Deny));
        administration.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl,
            AccessControlType.Allow));
        // Administrators get read and write but not full control, so they cannot change the pipe's
        // access list.
        administration.AddAccessRule(new PipeAccessRule(administrators,
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return administration;
    }

    private static string PipeEndpoint(string path)
    {
        if (!Path.IsPathFullyQualified(path) || Path.EndsInDirectorySeparator(path))
            throw new ArgumentException("Путь ControlEndpoint должен быть полным файловым путём.", nameof(path));
        // Server and client derive the same name from the path. Upper-casing makes paths that
        // differ only in case share a pipe, for example "C:\Gw\ctl" and "c:\gw\CTL". The result is
        // "brivira-" plus 64 hex characters.
        var normalized = Path.GetFullPath(path).ToUpperInvariant();
        var bytes = System.Text.Encoding.UTF8.GetBytes(normalized);
        return "brivira-" + Convert.ToHexString(SHA256.HashData(bytes));
    }

    [SupportedOSPlatform("windows")]
    private static async ValueTask<Stream> ConnectPipeAsync(string pipe, CancellationToken cancellation)
    {
        // Identification level lets the server learn who the client is without acting as the
        // client.
        var client = new NamedPipeClientStream(".", pipe, PipeAccessRights.ReadWrite,
            PipeOptions.Asynchronous, TokenImpersonationLevel.Identification, HandleInheritability.None);
        try
        {
            await client.ConnectAsync(cancellation);
            return client;
        }
        catch
        {
            // The unconnected pipe is disposed before the error propagates, so a failed connection
            // holds no handle.
            await client.DisposeAsync();
            throw;
        }
    }

    internal static async ValueTask<Stream> ConnectUnixSocketAsync(string path, CancellationToken cancellation)
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        try
        {
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(path), cancellation);
            // ownsSocket makes disposing the returned stream also close the socket; on failure the
            // socket is disposed here instead.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
