/*
 * Decides whether a path may be served. Paths outside AdministrationRoot always pass. A non-super
 * caller may use anything under it except the Peers and Audit subtrees. A super caller gets only
 * the listed exact paths.
 */
namespace BriviRa.Administration;

public static partial class AdminAccess
{
    public static bool IsAllowed(string path, bool super)
    {
        if (!IsPrefix(path, AdministrationRoot))
            return true;
        if (!super)
            return !IsPrefix(path, Peers) && !IsPrefix(path, Audit);
        return Is(path, AdministrationRoot) || Is(path, Pairing) || Is(path, NamespaceSettings)
            || Is(path, Audit) || Is(path, Peers) || Is(path, ReviewSettings)
            || Is(path, TrustedCertificates) || Is(path, BlacklistSettings);
    }

    private static bool Is(string path, string administrationPath)
        => path.Equals(administrationPath, StringComparison.OrdinalIgnoreCase) ||
           path.Equals(administrationPath + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches on a segment boundary, ignoring case: for a base A, A/x matches but Ax does not.
    /// </summary>
    private static bool IsPrefix(string path, string administrationPath)
        => path.Equals(administrationPath, StringComparison.OrdinalIgnoreCase) ||
           path.StartsWith(administrationPath + "/", StringComparison.OrdinalIgnoreCase);
}
