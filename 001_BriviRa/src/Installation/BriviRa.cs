namespace BriviRa.Installation;
public enum InstallationFailure { InvalidLayout = 0, MissingHostRecord = 1, HostRecordAlreadyExists = 2, InvalidHostRecord = 3, StorageNotEmpty = 4, MissingDataRecord = 5, InvalidDataRecord = 6, StorageMismatch = 7, SetupIncomplete = 8, AlreadyReady = 9, StateValidationFailed = 10, OperationBusy = 11, StorageAccessFailed = 12 }
/// <summary>
/// An unset field defaults to RecoveryRequired, because zero is every enum's default value.
/// </summary>
public enum InstallationStartupMode { RecoveryRequired = 0, SetupRequired = 1, SetupInProgress = 2, Ready = 3 }
