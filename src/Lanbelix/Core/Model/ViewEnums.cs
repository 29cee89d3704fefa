namespace Lanbelix.Core.Model;

// Persistiert über Raw (Enums.cs); die Reihenfolge der Mitglieder ist Teil der Bedeutung.
public enum Appearance { System, Light, Dark }

public enum Accent { System, Lanbelix, Nord }

public enum Density { Komfortabel, Kompakt }

public enum EditorMode { Source, Split, Preview }

public enum SplitCompanion { Preview, Tasks, Planner, Calendar }

/// <summary>Deutsch steht zuerst: Tr.L vergleicht die aufgelöste Sprache mit default.</summary>
public enum AppLanguage { De, En, System }

public enum CaretShape { Line, Block }

public enum CaretColorMode { HighContrast, Accent }

public enum NoteSort { Updated, Title, Size, Manual }

public enum CredentialSort { Title, Updated, Username, Security }

public enum AppViewKind { Notes, Tasks, Planner, Calendar, Browser, Vault, Settings }

/// <summary>Geltungsbereich einer Änderung an einer Serie; Abbrechen ist der Standardwert.</summary>
public enum SeriesScope { Cancel, Single, Series }
