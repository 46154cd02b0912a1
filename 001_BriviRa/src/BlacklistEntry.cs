namespace BriviRa;

/// <summary>Запись действующего запрета в чёрном списке.</summary>
public sealed record BlacklistEntry(string Fingerprint, DateTimeOffset AddedAt);
