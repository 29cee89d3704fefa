/*
 * Holds a folder's name, expanded flag, sort position and ParentId; Copy makes a shallow
 * member-wise clone.
 */
namespace Lanbelix.Core.Model;

public sealed class NotebookFolder
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Expanded { get; set; } = true;
    public int Position { get; set; }
    public string ParentId { get; set; } = "";
    public NotebookFolder Copy() => (NotebookFolder)MemberwiseClone();
}
