/*
 * Unit tests for the shared JSON serializer presets and for the installation startup page. The
 * serialization tests serialize a small private record with each preset and search the raw JSON
 * text. The rendering tests build a status whose failure code picks the message. They run the
 * returned result against a DefaultHttpContext whose response body is a MemoryStream, then rewind
 * that stream and look for the expected sentence in the HTML.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using BriviRa.Installation;

namespace BriviRa.Core.Tests;

[TestClass]
public sealed class SerializationDefaultsTests
{
    [TestMethod]
    public void CamelCaseOptionsUseCamelCaseJsonNames()
    {
        var sample = new SerializationSample("value", "private");

        var json = JsonSerializer.Serialize(sample, SerializationDefaults.CamelCase);

        // Both record properties must come out in camel case, and the ordinal check below rules
        // out the PascalCase name also being written.
        StringAssert.Contains(json, "\"sampleValue\"");
        StringAssert.Contains(json, "\"visibility\"");
        Assert.IsFalse(json.Contains("\"SampleValue\"", StringComparison.Ordinal));
    }

    [TestMethod]
    public void CamelCaseIndentedOptionsUsePrettyPrinting()
    {
        var json = JsonSerializer.Serialize(
            new SerializationSample("value", "private"),
            SerializationDefaults.CamelCaseIndented);

        // A line break plus a run of two spaces is taken as the sign of indented output, since
        // compact output holds neither.
        Assert.Contains("\n", json, StringComparison.Ordinal);
        StringAssert.Contains(json, "  ");
    }

    private sealed record SerializationSample(string SampleValue, string Visibility);
}

[TestClass]
public sealed class InstallationStartupRenderingTests
{
    [TestMethod]
    public async Task RendersHtmlNetworkExceptionWithEncodedFailureMode()
    {
        await using var output = new MemoryStream();
        var context = CreateHttpContext(output);
        // The mode is left at its enum default, and these tests expect the page to take the
        // failure-message branch for it.
        var status = CreateStatus(
            default(InstallationStartupMode),
            InstallationFailure.HtmlNetworkException);

        await InstallationAdministration.RenderStartupStatus(context, status).ExecuteAsync(context);

        var html = GetResponseText(output);
        Assert.AreEqual(StatusCodes.Status200OK, context.Response.StatusCode);
        // Only the prefix is checked, so a charset parameter appended to the media type does not
        // fail the test.
        StringAssert.StartsWith(context.Response.ContentType, "text/html");
        StringAssert.Contains(html, "The installation page could not be reached.");
    }

    [TestMethod]
    public async Task RendersHtmlNotFoundWithFormattingGuidance()
    {
        await using var output = new MemoryStream();
        var context = CreateHttpContext(output);
        var status = CreateStatus(
            default(InstallationStartupMode),
            InstallationFailure.HtmlNotFound);

        await InstallationAdministration.RenderStartupStatus(context, status).ExecuteAsync(context);

        StringAssert.Contains(
            GetResponseText(output),
            "The saved HTML is not correctly formatted.");
    }

    [TestMethod]
    public async Task RendersGeneralHtmlFailureWithGenericGuidance()
    {
        await using var output = new MemoryStream();
        var context = CreateHttpContext(output);
        // HtmlForbidden matches no named arm of the failure mapping, so it lands on the generic
        // fallback sentence.
        var status = CreateStatus(
            default(InstallationStartupMode),
            InstallationFailure.HtmlForbidden);

        await InstallationAdministration.RenderStartupStatus(context, status).ExecuteAsync(context);

        StringAssert.Contains(
            GetResponseText(output),
            "The saved HTML could not be checked or imported.");
    }

    private static DefaultHttpContext CreateHttpContext(MemoryStream output)
    {
        // Request services must be set because executing the result looks up a logger factory
        // there.
        var context = new DefaultHttpContext { RequestServices = new LoggingServiceProvider() };
        context.Response.Body = output;
        return context;
    }

    private static string GetResponseText(MemoryStream output)
    {
        // Writing leaves the position at the end of the stream, so without rewinding ReadToEnd
        // would return an empty string.
        output.Position = 0;
        using var reader = new StreamReader(output);
        return reader.ReadToEnd();
    }

    private static InstallationStartupStatus CreateStatus(
        InstallationStartupMode mode,
        InstallationFailure failure)
        => new(mode, failure);

    /// <summary>
    /// ILoggerFactory resolves to the no-op NullLoggerFactory, and every other service type
    /// resolves to null.
    /// </summary>
    private sealed class LoggingServiceProvider : IServiceProvider
    {
        public object? GetService(Type serviceType)
            => serviceType == typeof(ILoggerFactory) ? NullLoggerFactory.Instance : null;
    }
}
