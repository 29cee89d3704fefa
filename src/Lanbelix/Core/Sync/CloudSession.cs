namespace Lanbelix.Core.Sync;

/// <summary>Antwort von register/login.</summary>
public sealed record CloudSession(string Token, int UserId);

/// <summary>Kontostand: Speicher in Bytes, Tarif, Testphase (Ablauf als Unix-Zeit).</summary>
public sealed record CloudAccountInfo(string Email, long Used, long Limit, string Tier, bool? Active, double? Expires, string AccountUuid);

/// <summary>Ergebnis eines Sync-Laufs: neuer Cursor, gezogene Datensätze, Antworten auf die gesendeten.</summary>
public sealed record CloudSyncResult(long Cursor, List<Store.CloudRecord> Records, List<Store.CloudRecord> Results);

/// <summary>Antwort auf den Kontowechsel; Abbrechen ist der Standardwert.</summary>
public enum SwitchChoice { Cancel, Backup, NoBackup }
