/*
 * Pairs a startup mode with an optional failure code, which defaults to null.
 */
namespace BriviRa.Installation;

public sealed record InstallationStartupStatus(
    InstallationStartupMode Mode,
    InstallationFailure? Failure = null);
