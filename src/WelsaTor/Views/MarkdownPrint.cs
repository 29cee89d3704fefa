/*
 * Turns Markdown, or its raw source text, into page images for a PDF. RenderPages opens an
 * off-screen window as a stage. BuildBlocks lays the content out there to measure each top-level
 * child, then detaches the children. Paginate packs these blocks into groups that fit the usable
 * height. RenderPage slices each group through a clipped viewport, and Rasterise turns each page
 * into RGB pixels. Each step sets the stage's Content, renders or measures, and clears it again.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Color = Avalonia.Media.Color;
using Lanbelix.Core.Store;

namespace WelsaTor.Views;

/// <summary>
/// Paper printout for the Markdown preview: page chunks are taken from the
/// rendered host itself rather than rebuilt by hand.
/// </summary>
public static class MarkdownPrint
{
  /// <summary>
  /// Sizes are in points, so A4 is 595 by 842.
  /// </summary>
  public readonly record struct Paper(
    string Name,
    double WidthPt,
    double HeightPt)
  {
    public static readonly Paper A4 = new("A4", 595, 842);
    public static readonly Paper Letter = new("US Letter", 612, 792);

    /// <summary>
    /// Swaps width and height, so A4 becomes 842 by 595.
    /// </summary>
    public Paper Landscape() => new(Name, HeightPt, WidthPt);
  }

  public sealed class Options
  {
    public Paper Paper { get; set; } = Paper.A4;
    public bool RenderSource { get; set; }
    public bool Landscape { get; set; }
  }

  /// <summary>
  /// On both sides, so an A4 portrait page has 595 - 113.4 = 481.6 points of content width.
  /// </summary>
  private const double MarginPt = 56.7; // 0.78 inches
  private const double Scale = 2.0;

  /// <summary>
  /// Returns how many page images were written.
  /// </summary>
  public static int WritePdf(
    string path,
    string title,
    string markdown,
    Palette palette,
    Options options)
  {
    List<PdfWriter.Page> pages = RenderPages(title, markdown, palette, options);
    PdfWriter.Write(path, pages);
    return pages.Count;
  }

  public static List<PdfWriter.Page> RenderPages(
    string title,
    string markdown,
    Palette palette,
    Options options)
  {
    Paper paper = options.Landscape ? options.Paper.Landscape() : options.Paper;
    double contentWidth = paper.WidthPt - MarginPt * 2;
    const double headerHeight = 26;
    const double footerHeight = 22;
    // For A4 portrait this is 842 - 113.4 - 26 - 22 = 680.6 points for body content per page.
    double usable = paper.HeightPt - MarginPt * 2 - headerHeight - footerHeight;

    // A real (off-screen) window is needed so the bitmap gets fonts and theme.
    Window stage = new() {
      Width = paper.WidthPt,
      Height = paper.HeightPt,
      SystemDecorations = SystemDecorations.None,
      ShowInTaskbar = false,
      Position = new PixelPoint(-9000, -9000),
      Background = Brushes.White
    };
    stage.Show();
    stage.Position = new PixelPoint(-9000, -9000);

    List<(Control Element, double Height)> blocks;
    List<PdfWriter.Page> pages;
    try
    {
      blocks = BuildBlocks(
        stage,
        markdown,
        palette,
        options.RenderSource,
        contentWidth,
        usable);
      pages = Paginate(
        stage,
        blocks,
        title,
        paper,
        contentWidth,
        headerHeight,
        footerHeight,
        usable,
        palette);
    }
    finally
    {
      // Clearing Content before Close detaches whatever tree the stage still hosts.
      stage.Content = null;
      stage.Close();
    }

    return pages;
  }

  private static List<PdfWriter.Page> Paginate(
    Window stage,
    List<(Control Element, double Height)> blocks,
    string title,
    Paper paper,
    double contentWidth,
    double headerHeight,
    double footerHeight,
    double usable,
    Palette palette)
  {
    List<List<Control>> groups = [];
    List<Control> current = [];
    double currentHeight = 0;

    foreach ((Control element, double height) in blocks)
    {
      // A block taller than a page gets its own group, so RenderPage can spread it over as many
      // pages as it needs.
      if (height > usable)
      {
        // An oversized block keeps a page of its own; RenderPage shifts it.
        if (current.Count > 0)
        {
          groups.Add(current);
          current = [];
          currentHeight = 0;
        }

        groups.Add([element]);
        continue;
      }

      // The count check keeps an empty group from being emitted. With usable 680.6, a current
      // height of 600 and a 100-point block, the group closes and the block starts the next one.
      if (currentHeight + height > usable && current.Count > 0)
      {
        groups.Add(current);
        current = [];
        currentHeight = 0;
      }

      current.Add(element);
      currentHeight += height;
    }

    if (current.Count > 0)
      groups.Add(current);

    // Empty state: one page with nothing but the header and footer.
    if (groups.Count == 0)
      groups.Add([]);

    List<PdfWriter.Page> result = [];
    // The number and total passed on count groups, not the page images that RenderPage returns.
    for (int g = 0; g < groups.Count; g++)
    {
      result.AddRange(RenderPage(
        stage,
        groups[g],
        title,
        g + 1,
        groups.Count,
        paper,
        contentWidth,
        headerHeight,
        footerHeight,
        usable,
        palette));
    }

    return result;
  }

  private static List<(Control Element, double Height)> BuildBlocks(
    Window stage,
    string markdown,
    Palette palette,
    bool renderSource,
    double contentWidth,
    double usable)
  {
    StackPanel content = new() { Spacing = 6, Width = contentWidth };
    HashSet<Control> unscrolled = [];

    if (renderSource)
    {
      // CRLF is normalised first so Split leaves no stray carriage returns. Empty lines become a
      // space so they still take up a line's height.
      foreach (string raw in markdown.Replace("\r\n", "\n").Split('\n'))
        content.Children.Add(new TextBlock {
          Text = raw.Length == 0 ? " " : raw,
          FontFamily = palette.Mono,
          FontSize = 10,
          Foreground = Brushes.Black,
          TextWrapping = TextWrapping.Wrap,
          Width = contentWidth
        });
    }
    else
    {
      MarkdownRenderer.Render(content, markdown, palette);
      foreach (Control child in content.Children)
      {
        // Only rendered Markdown is unscrolled. The children that changed are remembered so their
        // natural width can be measured later.
        if (Unscroll(child))
          unscrolled.Add(child);
      }
    }

    // Laid out on the stage so every child gets real bounds.
    stage.Content = new ScrollViewer {
      Content = content,
      HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
      VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden
    };
    // Pending dispatcher jobs run before and after the layout pass so Bounds are final before they
    // are read.
    Dispatcher.UIThread.RunJobs();
    stage.UpdateLayout();
    Dispatcher.UIThread.RunJobs();

    // Offsets come from the stage layout while the children still belong to
    // the source panel; detaching resets every child's Bounds.
    List<(Control Child, double Height)> measured = [];
    foreach (Control child in content.Children)
      measured.Add((child, child.Bounds.Height + content.Spacing));

    List<Control> placed = [.. content.Children];
    // A control can have only one parent, so the children are taken out of the measuring panel
    // before RenderPage stacks them in probe panels.
    foreach (Control child in placed)
      content.Children.Remove(child);
    stage.Content = null;

    // A child wider than the page, scaled down, keeps its share of the
    // measured height.
    List<(Control Element, double Height)> blocks = [];
    for (int i = 0; i < placed.Count; i++)
    {
      Control child = placed[i];
      double height = measured[i].Height;
      double width = contentWidth;
      if (unscrolled.Contains(child))
      {
        // Measuring with infinite space gives the full width of lifted-out content, such as a wide
        // table.
        child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        width = child.DesiredSize.Width;
      }

      if (width > contentWidth + 0.5)
      {
        // 0.985, not a full page: whole-pixel rounding at 2x page scale can
        // still creep a shade past the usable width.
        double factor = contentWidth / width * 0.985;
        blocks.Add((new LayoutTransformControl {
          LayoutTransform = new ScaleTransform(factor, factor),
          Child = child,
          HorizontalAlignment = HorizontalAlignment.Left
        }, height * factor + 6));
      }
      else
      {
        blocks.Add((child, height));
      }
    }

    return blocks;
  }

  /// <summary>
  /// Lifts content out of ScrollViewers wrapped in Borders, so wide content
  /// reports its full width. Returns whether any ScrollViewer was removed.
  /// </summary>
  private static bool Unscroll(Control control)
  {
    switch (control)
    {
      case Border { Child: ScrollViewer scroller } border:
      {
        Control? inner = scroller.Content as Control;
        scroller.Content = null;
        border.Child = inner;
        if (inner != null)
          Unscroll(inner);
        return true;
      }

      case Border { Child: { } wrapper }:
        return Unscroll(wrapper);

      case Panel panel:
      {
        bool found = false;
        // The compound OR, unlike a short-circuit OR, still visits every child after the first
        // match.
        foreach (Control child in panel.Children)
          found |= Unscroll(child);
        return found;
      }

      default:
        return false;
    }
  }

  /// <summary>
  /// Renders one group of blocks, spread over as many pages as its height
  /// needs; each page shows the next slice through a clipped container.
  /// </summary>
  private static List<PdfWriter.Page> RenderPage(
    Window stage,
    List<Control> blocks,
    string title,
    int number,
    int total,
    Paper paper,
    double contentWidth,
    double headerHeight,
    double footerHeight,
    double usable,
    Palette palette)
  {
    // The group is re-stacked with the same spacing and measured unconstrained in height. The
    // height is at least 1, so an empty group still produces one page holding just the header and
    // footer.
    StackPanel probe = new() { Spacing = 6, Width = contentWidth };
    foreach (Control block in blocks)
      probe.Children.Add(block);
    probe.Measure(new Size(contentWidth, double.PositiveInfinity));
    double totalHeight = Math.Max(probe.DesiredSize.Height, 1);
    // For example, 1500 points of content over 680.6 usable gives ceil(2.2) = 3 pages.
    int pages = (int)Math.Ceiling(totalHeight / usable);

    List<PdfWriter.Page> result = [];
    for (int p = 0; p < Math.Max(1, pages); p++)
    {
      Panel page = new() {
        Width = paper.WidthPt,
        Height = paper.HeightPt,
        Background = Brushes.White
      };

      page.Children.Add(new TextBlock {
        Text = title,
        FontFamily = palette.Body,
        FontSize = 9,
        Foreground = Brushes.Gray,
        Margin = new Thickness(MarginPt, MarginPt, MarginPt, 0),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Width = contentWidth
      });
      // A hairline 14 points below the top margin, inside the 26-point header band.
      page.Children.Add(new Border {
        Height = 0.5,
        Background = Brushes.LightGray,
        Margin = new Thickness(MarginPt, MarginPt + 14, MarginPt, 0),
        VerticalAlignment = VerticalAlignment.Top
      });

      // The clip is exactly one usable page tall. The inner panel holds the whole group and is
      // shifted up by p × usable, so page p shows only its own slice. For p = 2 on A4 the top
      // margin is -1361.2.
      Border clip = new() {
        Width = contentWidth,
        Height = usable,
        ClipToBounds = true,
        Margin = new Thickness(
          MarginPt,
          MarginPt + headerHeight,
          MarginPt,
          0),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
        Child = new Panel {
          Width = contentWidth,
          Height = totalHeight,
          Margin = new Thickness(0, -p * usable, 0, 0),
          Children = { probe }
        }
      };
      page.Children.Add(clip);

      // Shows a bare number for a single page, or a form like "2 / 5" when there are more.
      page.Children.Add(new TextBlock {
        Text = number.ToString(CultureInfo.CurrentCulture)
          + (total > 1
            ? " / " + total.ToString(CultureInfo.CurrentCulture)
            : ""),
        FontFamily = palette.Mono,
        FontSize = 8.5,
        Foreground = Brushes.Gray,
        Margin = new Thickness(MarginPt, 0, MarginPt, MarginPt - 6),
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Bottom
      });

      result.Add(Rasterise(stage, page, paper));

      // Detached so the next page can host it.
      ((Panel)clip.Child!).Children.Remove(probe);
    }

    return result;
  }

  private static PdfWriter.Page Rasterise(Window stage, Control page, Paper paper)
  {
    // Two pixels per point, so A4 becomes a 1190 by 1684 bitmap.
    int pixelWidth = (int)Math.Round(paper.WidthPt * 2);
    int pixelHeight = (int)Math.Round(paper.HeightPt * 2);

    stage.Content = page;
    Dispatcher.UIThread.RunJobs();
    stage.UpdateLayout();
    Dispatcher.UIThread.RunJobs();

    using RenderTargetBitmap rendered = new(
      new PixelSize(pixelWidth, pixelHeight),
      new Vector(192, 192)); // two pixels per point
    // Renders the whole stage window, which now hosts only the page panel.
    rendered.Render(stage);
    stage.Content = null;

    // Four bytes per pixel and no row padding, so the buffer holds exactly width × height × 4
    // bytes.
    int stride = pixelWidth * 4;
    byte[] bgra = new byte[stride * pixelHeight];

    // The array is pinned so its address stays fixed while CopyPixels writes into it. The handle
    // is freed in finally even if the copy throws.
    GCHandle handle = GCHandle.Alloc(bgra, GCHandleType.Pinned);
    try
    {
      rendered.CopyPixels(
        new PixelRect(0, 0, pixelWidth, pixelHeight),
        handle.AddrOfPinnedObject(),
        bgra.Length,
        stride);
    }
    finally
    {
      handle.Free();
    }

    byte[] rgb = new byte[pixelWidth * pixelHeight * 3];
    // Takes bytes 2, 1 and 0 of each four-byte pixel as R, G and B, and drops the fourth byte.
    for (int s = 0, d = 0; s < bgra.Length; s += 4, d += 3)
    {
      rgb[d] = bgra[s + 2];
      rgb[d + 1] = bgra[s + 1];
      rgb[d + 2] = bgra[s];
    }

    // Carries both the pixel size and the paper size in points, which gives the image its
    // placement size on the page.
    return new PdfWriter.Page(rgb, pixelWidth, pixelHeight, paper.WidthPt, paper.HeightPt);
  }

  /// <summary>
  /// Paper-friendly palette: dark ink on white, with the fonts taken from the
  /// screen palette.
  /// </summary>
  public static Palette PaperPalette(Palette screen) => new() {
    Text = Brushes.Black,
    TextDim = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
    TextMute = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66)),
    Primary = new SolidColorBrush(Color.FromRgb(0, 0, 0)),
    Border = new SolidColorBrush(Color.FromRgb(0xBB, 0xBB, 0xBB)),
    Surface2 = new SolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF2)),
    CodeBg = new SolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF2)),
    Display = screen.Display,
    Body = screen.Body,
    Mono = screen.Mono
  };
}
