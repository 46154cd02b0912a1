/*
 * Builds a web application that listens only on a Unix domain socket, and deletes that socket's
 * file on disposal. The socket path is resolved from a settings value when the object is created.
 * Off Windows the builder comes from the shared local administration host. On Windows a slim
 * production builder is set up here with Kestrel.
 */
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Gateway
{
    internal sealed class SocketWebHost : IDisposable
    {
        public SocketWebHost(string settingsSocket)
        {
            SocketPath = GatewayDirectService.GetSocketPath(settingsSocket);
        }

        public string SocketPath { get; }

        public WebApplicationBuilder CreateWebApplicationBuilder()
        {
            if (!OperatingSystem.IsWindows())
            {
                return BriviRa.Administration.LocalAdministrationHost.CreateBuilder(SocketPath);
            }
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                EnvironmentName = Environments.Production,
            });
            // Ignores hosting URLs so they cannot add endpoints beside the socket.
            builder.WebHost.PreferHostingUrls(false);
            builder.WebHost.ConfigureKestrel(options =>
            {
                // Loads Kestrel settings from an empty configuration, so no endpoints come from
                // app settings.
                options.Configure(new ConfigurationBuilder().Build(), reloadOnChange: false);
                options.AddServerHeader = false;
                options.ListenUnixSocket(SocketPath, listener => listener.Protocols = HttpProtocols.Http1);
            });
            return builder;
        }

        /// <summary>
        /// Only removes the socket file; stopping the host is left to its caller.
        /// </summary>
        public void Dispose() => GatewayDirectService.DeleteSocketFile(SocketPath);
    }
}
