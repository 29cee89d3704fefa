/*
 * Holds metadata for one file attached to a note; IsImage only checks that the MIME type starts
 * with "image/", case-sensitively.
 */
namespace Lanbelix.Core.Model;

public sealed class Attachment
{
    public string Id { get; set; } = "";
    public string NoteId { get; set; } = "";
    public string Filename { get; set; } = "";
    public string Mime { get; set; } = "";
    public int Size { get; set; }
    public double Created { get; set; }
    public bool IsImage => Mime.StartsWith("image/");
}
