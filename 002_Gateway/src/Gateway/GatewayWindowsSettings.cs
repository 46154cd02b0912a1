/*
 * Loads gateway settings from a size-bounded JSON file and accepts them only if the WSS address
 * parses as an endpoint and both certificate and key paths are fully qualified regular files. The
 * optional learning fields are not checked here.
 */
using System.IO;
using App.Strings;

namespace Gateway;

internal sealed record GatewayWindowsSettings(
    string WssAddress,
    string CertificateFile,
    string PrivateKeyFile,
    string LearningAddress = null,
    string LearningCaFile = null
)
{
    public static GatewayWindowsSettings Parse(string jsonFile)
    {
        var settings = LocalRelaySettings.LoadBoundedJson<GatewayWindowsSettings>(jsonFile, StringTable.Text149());

        if (DirectConfig.ParseEndpoint(settings.WssAddress) == null)
        {
            throw new InvalidDataException(StringTable.Text150());
        }

        VerifyCertificateFile(settings.CertificateFile);
        // The private key path must meet the same path rule as the certificate.
        VerifyCertificateFile(settings.PrivateKeyFile);

        return settings;
    }

    private static void VerifyCertificateFile(string value)
    {
        var isFullyQualified = Path.IsPathFullyQualified(value);
        // The && short-circuit means relative paths never reach GetAttributes. A directory, device
        // or reparse point such as a symbolic link counts as not a regular file.
        var isRegularFile = isFullyQualified && (File.GetAttributes(value) & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) == 0;

        if (!isFullyQualified || !isRegularFile)
        {
            throw new InvalidDataException(StringTable.Text151());
        }
    }
}
