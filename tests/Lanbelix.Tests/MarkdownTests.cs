/*
 * Checks that Markdown.Parse splits text into typed blocks with a kind, level, number, line and
 * inline spans.
 */
using Lanbelix.Core;
using Lanbelix.Core.Store;
using Xunit;

namespace Lanbelix.Tests;

public class MarkdownTests
{
    [Fact]
    public void ParseGivesBlocksWithTheirMarkup()
    {
        // The first seed note supplies a heading, emphasis, tasks, a quote, code, a link and a
        // rule; a two-column table is appended so that it becomes the last block.
        var blocks = Markdown.Parse(SeedData.Notes()[0].Body + "\n\n| A | B |\n| --- | --- |\n| **x** | y |\n");
        Assert.Equal(("heading", 1, "Wochennotiz – KW 28"), (blocks[0].Kind, blocks[0].Level, blocks[0].Text));
        var intro = blocks[1];
        Assert.Contains(intro.Spans, s => s.Bold && s.Text == "Editor-Prototyp");
        Assert.Contains(intro.Spans, s => s.Italic && s.Text == "Sync-Logik");
        var tasks = blocks.Where(b => b.Kind == "task").ToList();
        // Task blocks carry Checked in document order.
        Assert.Equal(new[] { true, true, false, false }, tasks.Select(t => t.Checked));
        Assert.Equal("Markdown-Parser evaluieren", tasks[0].Text);
        Assert.Contains(blocks, b => b.Kind == "quote" && b.Text.StartsWith("Kein Lock-in."));
        var code = blocks.Single(b => b.Kind == "code");
        Assert.Equal("js", code.Language);
        Assert.StartsWith("const note", code.Text);
        Assert.Contains(blocks, b => b.Spans.Any(s => s.Link == "#" && s.Text == "Konzeptpapier"));
        Assert.Contains(blocks, b => b.Kind == "rule");
        var table = blocks.Last();
        Assert.Equal("table", table.Kind);
        // Header cells are span lists; their joined, trimmed text gives the column names.
        Assert.Equal(new[] { "A", "B" }, table.HeaderCells.Select(c => string.Concat(c.Select(s => s.Text)).Trim()));
        Assert.Contains(table.RowCells.Single()[0], s => s.Bold && s.Text == "x");
    }

    [Fact]
    public void NestedListsCarryTheirDepth()
    {
        // Three spaces of indent put the bullet one level below the ordered items. Line is
        // zero-based, so the third input line reads 2.
        var blocks = Markdown.Parse("1. eins\n2. zwei\n   - innen `code`\n");
        Assert.Equal(new[] { ("ordered", 0, 1), ("ordered", 0, 2), ("bullet", 1, 1) }, blocks.Select(b => (b.Kind, b.Level, b.Number)));
        Assert.True(blocks[2].Spans.Last().Code);
        Assert.Equal(2, blocks[2].Line);
        // SafeName replaces the slash and the question mark with hyphens and keeps the space.
        Assert.Equal("Bericht- Q3-", DataExport.SafeName("Bericht/ Q3?"));
    }
}
