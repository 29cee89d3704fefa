/*
 * Writes a minimal PDF 1.4 in which each page is one full-page, Flate-compressed RGB image.
 * Objects are numbered in a fixed pattern: 1 is the catalog, 2 is the page tree, then three
 * objects per page. Begin records each object's byte offset in order, so the xref table at the end
 * can list them as objects 1 to n. File.Create replaces any existing file at the path.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace WelsaTor.Views;

/// <summary>Schreibt eine PDF-Datei aus Seitenbildern: je Seite ein RGB-Bild (Flate), auf die
/// Seitengröße in Punkt gestreckt.</summary>
public static class PdfWriter
{
    public sealed record Page(byte[] Rgb, int PixelWidth, int PixelHeight, double WidthPt, double HeightPt);

    public static void Write(string path, IReadOnlyList<Page> pages)
    {
        using var file = File.Create(path);
        var offsets = new List<long>();
        void Raw(string s) { var b = Encoding.ASCII.GetBytes(s); file.Write(b); }
        void Begin(int id) { offsets.Add(file.Position); Raw($"{id} 0 obj\n"); }
        // Numbers use at most three decimals and invariant culture, so a decimal point is written
        // in every locale: 595.2756 becomes "595.276".
        string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        Raw("%PDF-1.4\n");
        // 1: Katalog, 2: Seitenbaum, dann je Seite drei Objekte: Seite, Bild, Inhalt.
        Begin(1); Raw("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        Begin(2);
        Raw("<< /Type /Pages /Count " + pages.Count + " /Kids [" +
            string.Join(" ", pages.Select((_, i) => $"{3 + i * 3} 0 R")) + "] >>\nendobj\n");
        for (int i = 0; i < pages.Count; i++)
        {
            var p = pages[i];
            // Page i uses objects 3 + 3i, 4 + 3i and 5 + 3i, so the second page (i = 1) uses 6, 7
            // and 8, matching the Kids list above.
            int page = 3 + i * 3, image = page + 1, content = page + 2;
            Begin(page);
            Raw($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(p.WidthPt)} {N(p.HeightPt)}] " +
                $"/Resources << /XObject << /Im{i} {image} 0 R >> >> /Contents {content} 0 R >>\nendobj\n");
            using var packed = new MemoryStream();
            // Rgb should hold PixelWidth × PixelHeight × 3 bytes to match the image header.
            // Disposing the ZLibStream before Length is read flushes the compressed data, and
            // leaveOpen keeps packed usable afterwards.
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true)) z.Write(p.Rgb);
            Begin(image);
            Raw($"<< /Type /XObject /Subtype /Image /Width {p.PixelWidth} /Height {p.PixelHeight} /ColorSpace /DeviceRGB " +
                $"/BitsPerComponent 8 /Filter /FlateDecode /Length {packed.Length} >>\nstream\n");
            // GetBuffer can be longer than the data, so only Length bytes are written.
            file.Write(packed.GetBuffer(), 0, (int)packed.Length);
            Raw("\nendstream\nendobj\n");
            // The cm matrix scales the image's unit square to the full page size in points.
            string draw = $"q {N(p.WidthPt)} 0 0 {N(p.HeightPt)} 0 0 cm /Im{i} Do Q\n";
            Begin(content);
            // draw is plain ASCII, so its character count equals its byte length for /Length.
            Raw($"<< /Length {draw.Length} >>\nstream\n{draw}endstream\nendobj\n");
        }
        long xref = file.Position;
        // Entry 0 is the required free entry. Each object offset is then padded to ten digits.
        Raw($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) Raw($"{o:D10} 00000 n \n");
        Raw($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    }
}
