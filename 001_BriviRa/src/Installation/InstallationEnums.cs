/*
 * Declares two enums whose members all carry explicit integer values, so each name keeps its
 * number even if members are reordered.
 */
namespace BriviRa.Installation;
/// <summary>
/// Zero is InvalidLayout, so a default or uninitialized value reads as that failure.
/// </summary>
public enum InstallationFailure { InvalidLayout = 0, MissingHostRecord = 1, HostRecordAlreadyExists = 2, InvalidHostRecord = 3, StorageNotEmpty = 4, MissingDataRecord = 5, InvalidDataRecord = 6, StorageMismatch = 7, SetupIncomplete = 8, AlreadyReady = 9, StateValidationFailed = 10, OperationBusy = 11, StorageAccessFailed = 12, HtmlNetworkException = 13, HtmlTimeout = 14, HtmlNotFound = 15, HtmlEmpty = 16, HtmlInvalid = 17, HtmlForbidden = 18, PortCheckFailed = 19 }
/// <summary>
/// The default value zero is RecoveryRequired, not Ready.
/// </summary>
public enum InstallationStartupMode { RecoveryRequired = 0, SetupRequired = 1, SetupInProgress = 2, Ready = 3, InstallationRequired = 4, InstallerActive = 5, RestartRequired = 6 }
