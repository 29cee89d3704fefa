namespace Lanbelix.Core.Store;

using Avalonia;
using Avalonia.Media.Imaging;

/// <summary>Avatarbild eines Notizbuchs: als PNG auf höchstens 128 px verkleinert und
/// Base64-kodiert in <see cref="Model.Notebook.Avatar"/> gespeichert.</summary>
public static class NotebookAvatar
{
    public const int MaxSide = 128;

    /// <summary>Die gespeicherte Form eines Bildes, null wenn die Bytes kein Bild sind.</summary>
    public static string? Encode(byte[] bytes)
    {
        Bitmap source;
        try { source = new Bitmap(new MemoryStream(bytes)); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or NotSupportedException or IOException)
        { return null; }
        using (source)
        {
            var size = source.PixelSize;
            double scale = Math.Min(1.0, (double)MaxSide / Math.Max(size.Width, size.Height));
            var target = new PixelSize(Math.Max(1, (int)Math.Round(size.Width * scale)), Math.Max(1, (int)Math.Round(size.Height * scale)));
            using var scaled = source.CreateScaledBitmap(target);
            using var png = new MemoryStream();
            scaled.Save(png);
            return Convert.ToBase64String(png.ToArray());
        }
    }

    /// <summary>Das Bild zur gespeicherten Form, null wenn sie keines hält.</summary>
    public static Bitmap? Decode(string stored)
    {
        if (stored.Length == 0) return null;
        try { return new Bitmap(new MemoryStream(Convert.FromBase64String(stored))); }
        catch (Exception e) when (e is FormatException or ArgumentException or InvalidOperationException or NotSupportedException)
        { return null; }
    }

    /// <summary>Breite durch Höhe.</summary>
    public static double AspectRatio(Bitmap image) =>
        image.PixelSize.Height == 0 ? 1 : (double)image.PixelSize.Width / image.PixelSize.Height;
}
