using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Lanbelix.Core;

/// <summary>Ein Stück Fließtext mit seiner Auszeichnung.</summary>
public sealed record MdSpan(string Text, bool Bold = false, bool Italic = false, bool Code = false,
                            bool Strike = false, string? Link = null);

/// <summary>
/// Ein Block der Vorschau. Kind: heading, paragraph, bullet, ordered, task, quote, code, table, rule.
/// Listen werden flach geführt, ein Block je Punkt mit seiner Einrückung.
/// </summary>
public sealed class MdBlock
{
    public string Kind { get; init; } = "";
    /// <summary>Überschriftenstufe; bei Listen die Verschachtelungstiefe ab 0.</summary>
    public int Level { get; init; }
    /// <summary>Der reine Text, für Suche und Code.</summary>
    public string Text { get; init; } = "";
    public List<MdSpan> Spans { get; init; } = [];
    public bool Checked { get; init; }
    /// <summary>Nummer eines geordneten Punkts.</summary>
    public int Number { get; init; }
    public string Language { get; init; } = "";
    /// <summary>Quellzeile (ab 0), an der der Block beginnt.</summary>
    public int Line { get; init; }
    public List<List<MdSpan>> HeaderCells { get; init; } = [];
    public List<List<List<MdSpan>>> RowCells { get; init; } = [];
}

/// <summary>Markdown → Blöcke, auf Markdig.</summary>
public static class Markdown
{
    private static readonly MarkdownPipeline Pipeline =
        new MarkdownPipelineBuilder().UsePipeTables().UseTaskLists().UseEmphasisExtras().Build();

    public static List<MdBlock> Parse(string text)
    {
        var blocks = new List<MdBlock>();
        foreach (var b in Markdig.Markdown.Parse(text, Pipeline))
            Add(blocks, b, 0, false);
        return blocks;
    }

    private static void Add(List<MdBlock> into, Block b, int depth, bool inQuote)
    {
        switch (b)
        {
            case HeadingBlock h:
                into.Add(Inline("heading", h.Inline, h.Line, level: h.Level));
                break;
            case ThematicBreakBlock:
                into.Add(new MdBlock { Kind = "rule", Line = b.Line });
                break;
            case FencedCodeBlock or CodeBlock:
                var code = (LeafBlock)b;
                into.Add(new MdBlock
                {
                    Kind = "code", Line = b.Line, Text = code.Lines.ToString(),
                    Language = (code as FencedCodeBlock)?.Info ?? "",
                });
                break;
            case QuoteBlock q:
                foreach (var inner in q) Add(into, inner, depth, true);
                break;
            case ListBlock list:
                int number = int.TryParse(list.OrderedStart, out int start) ? start : 1;
                foreach (var item in list.OfType<ListItemBlock>())
                {
                    var first = item.FirstOrDefault() as ParagraphBlock;
                    var task = first?.Inline?.FirstChild as TaskList;
                    string kind = task != null ? "task" : list.IsOrdered ? "ordered" : "bullet";
                    into.Add(Inline(kind, first?.Inline, item.Line, level: depth, isChecked: task?.Checked ?? false, number: number++));
                    foreach (var rest in item.Skip(first != null ? 1 : 0)) Add(into, rest, depth + 1, inQuote);
                }
                break;
            case Table table:
                var rows = table.OfType<TableRow>().ToList();
                List<List<MdSpan>> Cells(TableRow r) =>
                    r.OfType<TableCell>().Select(c => c.OfType<ParagraphBlock>().SelectMany(p => Spans(p.Inline)).ToList()).ToList();
                into.Add(new MdBlock
                {
                    Kind = "table", Line = b.Line,
                    HeaderCells = rows.Where(r => r.IsHeader).Select(Cells).FirstOrDefault() ?? [],
                    RowCells = rows.Where(r => !r.IsHeader).Select(Cells).ToList(),
                });
                break;
            case ParagraphBlock p:
                into.Add(Inline(inQuote ? "quote" : "paragraph", p.Inline, p.Line));
                break;
            case ContainerBlock c:
                foreach (var inner in c) Add(into, inner, depth, inQuote);
                break;
            case LeafBlock leaf when leaf.Lines.Count > 0:
                into.Add(new MdBlock { Kind = "paragraph", Line = b.Line, Text = leaf.Lines.ToString(), Spans = [new MdSpan(leaf.Lines.ToString())] });
                break;
        }
    }

    private static MdBlock Inline(string kind, ContainerInline? inline, int line, int level = 0, bool isChecked = false, int number = 0)
    {
        var spans = Spans(inline);
        // Hinter dem Kästchen einer Aufgabe steht ein Leerzeichen, das nicht zum Text gehört.
        if (kind == "task" && spans.Count > 0) spans[0] = spans[0] with { Text = spans[0].Text.TrimStart() };
        return new MdBlock
        {
            Kind = kind, Level = level, Line = line, Spans = spans, Checked = isChecked, Number = number,
            Text = string.Concat(spans.Select(s => s.Text)),
        };
    }

    private static List<MdSpan> Spans(ContainerInline? inline)
    {
        var spans = new List<MdSpan>();
        if (inline != null) Walk(inline, spans, new MdSpan(""));
        return spans;
    }

    // Trägt die Auszeichnung der umschließenden Elemente als Vorlage hinunter.
    private static void Walk(ContainerInline container, List<MdSpan> into, MdSpan style)
    {
        foreach (var node in container)
        {
            switch (node)
            {
                case LiteralInline lit: into.Add(style with { Text = lit.Content.ToString() }); break;
                case CodeInline code: into.Add(style with { Text = code.Content, Code = true }); break;
                case LineBreakInline: into.Add(style with { Text = node is LineBreakInline { IsHard: true } ? "\n" : " " }); break;
                case HtmlEntityInline ent: into.Add(style with { Text = ent.Transcoded.ToString() }); break;
                case AutolinkInline auto: into.Add(style with { Text = auto.Url, Link = auto.Url }); break;
                case EmphasisInline em:
                    var inner = em.DelimiterChar == '~' ? style with { Strike = true }
                        : em.DelimiterCount >= 2 ? style with { Bold = true } : style with { Italic = true };
                    Walk(em, into, inner);
                    break;
                case LinkInline link: Walk(link, into, style with { Link = link.Url ?? "" }); break;
                case TaskList: break;
                case ContainerInline c: Walk(c, into, style); break;
                case HtmlInline html: into.Add(style with { Text = html.Tag }); break;
            }
        }
    }
}
