/*
 * Produces the HTML page shown while installation or startup cannot go ahead normally. The startup
 * mode picks a title and message, and any mode without its own arm falls back to a message derived
 * from the failure code. Caching and security headers are written on the context's response right
 * away, and the title and message are HTML-encoded before being embedded. The returned IResult
 * writes the body only when it is executed.
 */
using System.Text.Encodings.Web;
using BriviRa.Installation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BriviRa.Installation;

/// <summary>
/// Renders the installation startup status page.
/// </summary>
public static class InstallationAdministration
{
    public static IResult RenderStartupStatus(
        HttpContext context,
        InstallationStartupStatus status)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(status);

        // For example, RestartRequired yields the restart title and message whatever Failure
        // holds; only the discard arm consults the failure code.
        var (title, message) = status.Mode switch
        {
            InstallationStartupMode.InstallationRequired =>
                ("BriviRa Installation Required", "No HTML report has been accepted for installation."),
            InstallationStartupMode.InstallerActive =>
                ("BriviRa Installation Failed", "The report could not be installed."),
            InstallationStartupMode.RestartRequired =>
                ("BriviRa Restart Required", "The report was installed. Restart the service to activate it."),
            _ => ("BriviRa Startup Failed", GetFailureMessage(status.Failure))
        };

        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers["Cross-Origin-Resource-Policy"] = "same-origin";
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";
        context.Response.Headers["Referrer-Policy"] = "no-referrer";

        // In this double-dollar raw string, single braces in the CSS stay literal and only doubled
        // braces interpolate.
        var html = $$"""
            <!doctype html>
            <html lang="en">
            <head>
              <meta charset="utf-8">
              <title>{{HtmlEncoder.Default.Encode(title)}}</title>
              <meta name="viewport" content="width=device-width, initial-scale=1">
              <meta name="robots" content="noindex">
              <style>body{font-family:system-ui,sans-serif;line-height:1.45;margin:2rem}h1{font-size:1.6rem}strong{color:#8a2323}pre{background:#f6f6f6;border:1px solid #ddd;padding:1rem;white-space:pre-wrap}</style>
            </head>
            <body>
              <h1>{{HtmlEncoder.Default.Encode(title)}}</h1>
              <p>{{HtmlEncoder.Default.Encode(message)}}</p>
            </body>
            </html>
            """;

        // Passing null for the encoding and the status code leaves the defaults in place, which
        // the tests observe as status 200.
        return Results.Content(html, "text/html", null, null);
    }

    /// <summary>
    /// A null or unlisted code, such as HtmlForbidden, falls to the generic sentence, and a timeout
    /// shares the network message.
    /// </summary>
    private static string GetFailureMessage(InstallationFailure? failure)
        => failure switch
        {
            InstallationFailure.HtmlNetworkException or InstallationFailure.HtmlTimeout =>
                "The installation page could not be reached.",
            InstallationFailure.HtmlNotFound or InstallationFailure.HtmlEmpty or InstallationFailure.HtmlInvalid =>
                "The saved HTML is not correctly formatted.",
            InstallationFailure.PortCheckFailed => "The HTTP port check failed.",
            _ => "The saved HTML could not be checked or imported."
        };
}
