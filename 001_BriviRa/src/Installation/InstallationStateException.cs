/*
 * An invalid-operation exception that carries an installation failure code alongside its message.
 */
namespace BriviRa.Installation;

public sealed class InstallationStateException(InstallationFailure code, string message)
    : InvalidOperationException(message)
{
    public InstallationFailure Code { get; } = code;
};
