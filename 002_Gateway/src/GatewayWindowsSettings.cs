/*
 * Loads the Windows front-end settings and fails early unless the WSS address parses and the
 * certificate and key are plain files at absolute paths.
 */
using BriviRa;

internal sealed record GatewayWindowsSettings(string WssAddress, string CertificateFile, string PrivateKeyFile,
    string? LearningAddress = null, string? LearningCaFile = null)
{
    public static GatewayWindowsSettings Load(string path)
    {
        GatewayWindowsSettings settings = LocalRelaySettings.LoadConfig<GatewayWindowsSettings>(path, "BRIVIRA_WINDOWS_CONFIG");
        if (GatewayDirectSettings.ParseEndpoint(settings.WssAddress) is null)
            throw new InvalidDataException("Для Windows требуется адрес WSS.");
        RequireRegularFile(settings.CertificateFile);
        RequireRegularFile(settings.PrivateKeyFile);
        return settings;
    }

    private static void RequireRegularFile(string path)
    {
        // The absolute-path test short-circuits, so File.GetAttributes only sees absolute paths,
        // and a missing file throws from it instead of reaching this message.
        if (!Path.IsPathFullyQualified(path) || File.GetAttributes(path) is FileAttributes forbidden
            && (forbidden & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
        {
            throw new InvalidDataException("Сертификат и ключ Windows должны быть обычными файлами по абсолютным путям.");
        }
    }
}
