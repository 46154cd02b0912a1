/*
 * Builds a web host that listens only on a local Unix domain socket and removes the socket file
 * when disposed.
 */
using Gateway;
using BriviRa.Administration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

sealed class GatewayLocalHttp : IDisposable
{
   public GatewayLocalHttp(string settingsSocket) => SocketPath = GatewayDirectService.GetSocketPath(settingsSocket);
   public string SocketPath { get; }
   public WebApplicationBuilder CreateBuilder()
   {
      // Off Windows the administration host builds the whole listener setup.
      if (!OperatingSystem.IsWindows()) return LocalAdministrationHost.CreateBuilder(SocketPath);
      var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { EnvironmentName = Environments.Production });
      // The Kestrel listen call below is the only binding, not hosting URLs.
      builder.WebHost.PreferHostingUrls(false);
      builder.WebHost.ConfigureKestrel(options =>
      {
         // An empty configuration keeps endpoints from settings sources from being added.
         options.Configure(new ConfigurationBuilder().Build(), false);
         options.AddServerHeader = false;
         options.ListenUnixSocket(SocketPath, listener => listener.Protocols = HttpProtocols.Http1);
      });
      return builder;
   }
   /// <summary>
   /// Deleting the socket file lets a later start bind the same path.
   /// </summary>
   public void Dispose() => GatewayDirectService.DeleteSocketFile(SocketPath);
}
