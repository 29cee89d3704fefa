namespace Lanbelix.Core.Model;

// Ein Notizbuch (Sidebar). NotebookFolder steht in eigener Datei.
public sealed class Notebook
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Default colour as hex without a leading '#'.
    /// </summary>
    public string ColorHex { get; set; } = "ff2d78";
    public string FolderId { get; set; } = "";
    public int Position { get; set; }
    public string Avatar { get; set; } = "";   // Image-Attachment-Id; "" = Standard-Avatar

    // Feste Notizbuch-Ids
    public const string ArchiveId = "nb-archive";
    /// <summary>
    /// Fixed ids, so these notebooks can be recognised without looking up their names.
    /// </summary>
    public const string HelpId = "nb-lanbelix";   // Hilfe-Notizbuch

    public bool IsArchive => Id == ArchiveId;
    /// <summary>
    /// Shallow copy; all fields are strings or ints, so the copy is independent.
    /// </summary>
    public Notebook Copy() => (Notebook)MemberwiseClone();
}
