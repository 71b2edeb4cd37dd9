/*
 * Calls the tool classes' static methods directly on documents made by CreateDocument, then opens
 * the files with the OpenXml SDK to check body structure, styles, runs, comments, tables and
 * section settings. Each tool returns a JSON string, which Ok and Error parse before asserting the
 * success flag. Most tests start from a title paragraph "T" and a content paragraph "Hello", so
 * paragraph 0 is the title and paragraph 1 the content. The last tests require bad paths, indexes
 * and inputs to come back as error messages that leave the file bytes unchanged.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using OfficeMcp.Tools;

namespace OfficeMcp.Tests;

/// <summary>
/// Jobs 1 to 17: the tool methods called directly on documents that CreateDocument makes, read back
/// with OpenXml.
/// </summary>
public class ToolTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory("officemcp-tools-").FullName;

    /// <summary>
    /// Each call writes a new GUID-named file in the test folder, so documents never collide; a
    /// null title leaves only the content paragraph.
    /// </summary>
    private string NewDocument(string content = "Hello", string? title = "T")
    {
        var path = Path.Combine(_dir, Guid.NewGuid() + ".docx");
        Ok(DocxWriteTools.CreateDocument(path, content, title));
        return path;
    }

    /// <summary>
    /// The raw JSON is passed as the assert message, so a failing tool's whole output shows in the
    /// test report.
    /// </summary>
    private static JsonElement Ok(string json)
    {
        var result = JsonDocument.Parse(json).RootElement;
        Assert.True(result.GetProperty("success").GetBoolean(), json);
        return result;
    }

    /// <summary>
    /// Returns the error text so tests can match its wording exactly or by prefix.
    /// </summary>
    private static string Error(string json)
    {
        var result = JsonDocument.Parse(json).RootElement;
        Assert.False(result.GetProperty("success").GetBoolean(), json);
        return result.GetProperty("error").GetString()!;
    }

    /// <summary>
    /// Opens the file read-only and closes it when Read returns, so the read function must copy out
    /// anything it needs.
    /// </summary>
    private static T Read<T>(string path, Func<Body, T> read)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        return read(doc.MainDocumentPart!.Document!.Body!);
    }

    /// <summary>
    /// Only direct children of the body count, so paragraphs inside table cells are left out.
    /// </summary>
    private static string[] Texts(string path) =>
        Read(path, b => b.Elements<Paragraph>().Select(p => p.InnerText).ToArray());

    /// <summary>
    /// Adds table 0 with two rows of three cells, which the row, merge and error tests build on.
    /// </summary>
    private string NewTableDocument()
    {
        var path = NewDocument();
        Ok(DocxTableTools.AddTable(path, "[[\"a\",\"b\",\"c\"],[\"d\",\"e\",\"f\"]]"));
        return path;
    }

    /// <summary>
    /// Single fails the test unless the body holds exactly one table.
    /// </summary>
    private static string[][] Rows(string path) =>
        Read(path, b => b.Elements<Table>().Single().Elements<TableRow>()
            .Select(r => r.Elements<TableCell>().Select(c => c.InnerText).ToArray()).ToArray());

    [Fact]
    public void CreateDocument_WritesTitleParagraphThenContent()
    {
        var path = NewDocument("Hello", "My title");

        // The title paragraph carries the style Title, while the content paragraph has no style id
        // at all.
        var styles = Read(path, b => b.Elements<Paragraph>().Select(p => p.ParagraphProperties?.ParagraphStyleId?.Val?.Value).ToArray());
        Assert.Equal(["My title", "Hello"], Texts(path));
        Assert.Equal(new[] { "Title", null }, styles);
    }

    [Fact]
    public void GetParagraphs_ReturnsIndexTextAndStyleUpToMax()
    {
        var path = NewDocument();

        // maxParagraphs 1 cuts the output to the title paragraph, and count reports the one
        // returned item, not the two in the document.
        var result = Ok(DocxReadTools.GetParagraphs(path, maxParagraphs: 1));

        Assert.Equal(1, result.GetProperty("count").GetInt32());
        var first = result.GetProperty("paragraphs")[0];
        Assert.Equal(0, first.GetProperty("index").GetInt32());
        Assert.Equal("T", first.GetProperty("text").GetString());
        Assert.Equal("Title", first.GetProperty("style").GetString());
    }

    [Fact]
    public void GetDocumentStats_CountsCharactersWithoutSeparators()
    {
        var path = NewDocument("c", "ab");
        Ok(DocxTableTools.AddTable(path, "[[\"x\"]]"));

        var stats = Ok(DocxReadTools.GetDocumentStats(path)).GetProperty("stats");

        // Traced: the paragraphs "ab" and "c" give 2 paragraphs and 2 words, and 3 characters is 2
        // + 1, so no separator between paragraphs is counted and the table's x is in neither
        // count.
        Assert.Equal(2, stats.GetProperty("paragraphs").GetInt32());
        Assert.Equal(1, stats.GetProperty("tables").GetInt32());
        Assert.Equal(2, stats.GetProperty("words").GetInt32());
        Assert.Equal(3, stats.GetProperty("characters").GetInt32());
        Assert.Equal(Path.GetFileName(path), stats.GetProperty("file").GetString());
        // Size must equal the file's length on disk after the table was added.
        Assert.Equal(new FileInfo(path).Length, stats.GetProperty("size").GetInt64());
    }

    [Fact]
    public void InsertParagraph_AtStartAndAtEndWithStyle()
    {
        var path = NewDocument();

        Ok(DocxWriteTools.InsertParagraph(path, "first", 0));
        // Position -1 appends after the last paragraph, and the new paragraph takes the given
        // style id.
        Ok(DocxWriteTools.InsertParagraph(path, "last", -1, "Heading1"));

        Assert.Equal(["first", "T", "Hello", "last"], Texts(path));
        Assert.Equal("Heading1", Read(path, b => b.Elements<Paragraph>().Last().ParagraphProperties!.ParagraphStyleId!.Val!.Value));
    }

    [Fact]
    public void DeleteParagraph_RemovesTheParagraphAtIndex()
    {
        var path = NewDocument();

        // Index 0 is the title, so only "Hello" remains.
        Ok(DocxWriteTools.DeleteParagraph(path, 0));

        Assert.Equal(["Hello"], Texts(path));
    }

    [Fact]
    public void ReplaceText_All_CountsEveryOccurrence()
    {
        var path = NewDocument("a cat and a dog", "a");

        var result = Ok(DocxWriteTools.ReplaceText(path, "a", "A"));

        // Five matches trace as 1 in the title "a" plus 4 in "a cat and a dog": a, cAt, And and
        // the second a.
        Assert.Equal(5, result.GetProperty("replacements").GetInt32());
        Assert.Equal("Replaced 5 occurrences", result.GetProperty("message").GetString());
        Assert.Equal(["A", "A cAt And A dog"], Texts(path));
    }

    [Fact]
    public void ReplaceText_FirstOnly_ReplacesOneOccurrence()
    {
        var path = NewDocument("a cat and a dog", null);

        // With replaceAll false, only the first match changes.
        var result = Ok(DocxWriteTools.ReplaceText(path, "a", "A", replaceAll: false));

        Assert.Equal(1, result.GetProperty("replacements").GetInt32());
        Assert.Equal(["A cat and a dog"], Texts(path));
    }

    [Fact]
    public void ApplyStyle_WithText_FormatsOnlyTheRunsHoldingIt()
    {
        var path = NewDocument("Hello ", null);
        using (var doc = WordprocessingDocument.Open(path, true))
        {
            // Adds a second run, so "Hello " and "World" sit in separate runs of the first
            // paragraph.
            doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().First().AppendChild(new Run(new Text("World")));
        }

        // In the Word XML format a font size of "28" counts half-points, which is 14 points.
        Ok(DocxFormatTools.ApplyStyle(path, 0, "Heading2", isBold: true, fontSize: "28", color: "FF0000", textToFormat: "World"));

        // Clones the paragraph so the assertions work on a detached copy after Read has closed the
        // document.
        var paragraph = Read(path, b => (Paragraph)b.Elements<Paragraph>().First().CloneNode(true));
        Assert.Equal("Heading2", paragraph.ParagraphProperties!.ParagraphStyleId!.Val!.Value);
        var runs = paragraph.Elements<Run>().ToList();
        // The run without the target text gets no run properties, while the run holding "World"
        // becomes bold, size 28 and colour FF0000.
        Assert.Null(runs[0].RunProperties);
        Assert.True(runs[1].RunProperties!.Bold!.Val!.Value);
        Assert.Equal("28", runs[1].RunProperties!.FontSize!.Val!.Value);
        Assert.Equal("FF0000", runs[1].RunProperties!.Color!.Val!.Value);
    }

    private string NewImage()
    {
        var image = Path.Combine(_dir, "pixel.png");
        // Writes image bytes from a base64 literal to pixel.png; the image tests reuse this file.
        File.WriteAllBytes(image, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
        return image;
    }

    [Fact]
    public void InsertImage_AddsImagePartAndInlineDrawing()
    {
        var path = NewDocument();
        var image = NewImage();

        Ok(DocxWriteTools.InsertImage(path, image, position: 0));

        using var doc = WordprocessingDocument.Open(path, false);
        // There is exactly one image part, and the blip in the first paragraph embeds it through
        // that part's relationship id.
        var part = Assert.Single(doc.MainDocumentPart!.ImageParts);
        Assert.Equal("image/png", part.ContentType);
        var first = doc.MainDocumentPart.Document!.Body!.Elements<Paragraph>().First();
        var blip = first.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Single();
        Assert.Equal(doc.MainDocumentPart.GetIdOfPart(part), blip.Embed!.Value);
        Assert.Single(first.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline>());
    }

    [Fact]
    public void InsertImage_Twice_GivesEachDrawingItsOwnId()
    {
        var path = NewDocument();
        var image = NewImage();

        Ok(DocxWriteTools.InsertImage(path, image));
        Ok(DocxWriteTools.InsertImage(path, image));

        var ids = Read(path, b => b.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties>().Select(d => d.Id!.Value).ToArray());
        // Each drawing needs its own properties id, so two inserts must give 1 and then 2.
        Assert.Equal([1u, 2u], ids);
    }

    [Fact]
    public void AddComment_OnText_RangeHoldsTheRunAndReferenceFollowsIt()
    {
        var path = NewDocument();

        // "Hell" lies inside the single run of "Hello", so the whole run is wrapped and not split.
        var commentId = Ok(DocxCommentTools.AddComment(path, "Check this", 1, textToComment: "Hell")).GetProperty("commentId").GetString();

        var order = Read(path, b => b.Elements<Paragraph>().ElementAt(1).ChildElements
            .Where(e => e is not ParagraphProperties)
            .Select(e => e is Run r && r.GetFirstChild<CommentReference>() != null ? "reference" : e.GetType().Name).ToArray());
        // The range start and end surround the run, and the run holding the reference comes right
        // after the end; the first comment gets id "1".
        Assert.Equal(["CommentRangeStart", "Run", "CommentRangeEnd", "reference"], order);
        Assert.Equal("1", commentId);
    }

    [Fact]
    public void AddComment_OnTextInHyperlink_MarksTheRunWhereItStands()
    {
        var path = NewDocument();
        using (var doc = WordprocessingDocument.Open(path, true))
        {
            // Appends a hyperlink with its own run to "Hello", so the comment target sits one
            // level below the paragraph.
            doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().ElementAt(1).AppendChild(new Hyperlink(new Run(new Text("link"))) { Anchor = "a" });
        }

        Ok(DocxCommentTools.AddComment(path, "Check this", 1, textToComment: "link"));

        var order = Read(path, b => b.Descendants<Hyperlink>().Single().ChildElements
            .Select(e => e is Run r && r.GetFirstChild<CommentReference>() != null ? "reference" : e.GetType().Name).ToArray());
        // All four markers must be children of the hyperlink, beside the run they mark, and not of
        // the paragraph.
        Assert.Equal(["CommentRangeStart", "Run", "CommentRangeEnd", "reference"], order);
    }

    [Fact]
    public void GetComments_ReportsEachCommentWithItsParagraph()
    {
        var path = NewDocument();
        Ok(DocxCommentTools.AddComment(path, "Looks good", 1, author: "Ann", initials: "AN"));

        var result = Ok(DocxCommentTools.GetComments(path));

        var comment = Assert.Single(result.GetProperty("comments").EnumerateArray());
        Assert.Equal("Ann", comment.GetProperty("author").GetString());
        Assert.Equal("AN", comment.GetProperty("initials").GetString());
        Assert.Equal("Looks good", comment.GetProperty("text").GetString());
        // paragraphIndex matches the index passed to AddComment; the date is only checked to be a
        // JSON string.
        Assert.Equal(1, comment.GetProperty("paragraphIndex").GetInt32());
        Assert.Equal(JsonValueKind.String, comment.GetProperty("date").ValueKind);
    }

    [Fact]
    public void AddTable_AddsBorderedTableFromJson()
    {
        var path = NewTableDocument();

        Assert.Equal([["a", "b", "c"], ["d", "e", "f"]], Rows(path));
        var borders = Read(path, b => b.Elements<Table>().Single().GetFirstChild<TableProperties>()!.TableBorders!.ChildElements.Count);
        // The table properties must hold six border child elements.
        Assert.Equal(6, borders);
    }

    [Fact]
    public void AddRow_InsertsAtPosition()
    {
        var path = NewTableDocument();

        // Position 1 puts the new row between the two existing ones.
        Ok(DocxTableTools.AddRow(path, 0, "[\"x\",\"y\",\"z\"]", position: 1));

        Assert.Equal([["a", "b", "c"], ["x", "y", "z"], ["d", "e", "f"]], Rows(path));
    }

    [Fact]
    public void DeleteRow_RemovesTheRow()
    {
        var path = NewTableDocument();

        Ok(DocxTableTools.DeleteRow(path, 0, 0));

        Assert.Equal([["d", "e", "f"]], Rows(path));
    }

    [Fact]
    public void MergeCells_MarksRestartThenContinue()
    {
        var path = NewTableDocument();

        Ok(DocxTableTools.MergeCells(path, 0, 1, 0, 1));

        var merges = Read(path, b => b.Elements<Table>().Single().Elements<TableRow>().ElementAt(1).Elements<TableCell>()
            .Select(c => c.TableCellProperties?.HorizontalMerge?.Val?.Value).ToArray());
        // Merging columns 0 to 1 of row 1 gives Restart on the first cell and Continue on the
        // second, and leaves the third cell with no merge value.
        Assert.Equal([MergedCellValues.Restart, MergedCellValues.Continue, null], merges);
    }

    [Fact]
    public void InsertPageBreak_AddsBreakParagraphAtPosition()
    {
        var path = NewDocument();

        Ok(DocxLayoutTools.InsertPageBreak(path, 1));

        var breakType = Read(path, b => b.Elements<Paragraph>().ElementAt(1).Descendants<Break>().Single().Type!.Value);
        Assert.Equal(BreakValues.Page, breakType);
        // The break gets its own new paragraph with empty text, pushing "Hello" to index 2.
        Assert.Equal(["T", "", "Hello"], Texts(path));
    }

    [Fact]
    public void EndPositions_StayBeforeTheFinalSectionProperties()
    {
        var path = NewDocument();
        // Setting margins first makes the body end with section properties, which the later
        // inserts must not pass.
        Ok(DocxLayoutTools.SetMargins(path, top: 1440));

        // These inserts use default positions and indexes 9 and 99, which lie past the end; each
        // must still land before the final sectPr, in call order.
        Ok(DocxLayoutTools.InsertPageBreak(path));
        Ok(DocxLayoutTools.InsertPageBreak(path, 9));
        Ok(DocxTableTools.AddTable(path, "[[\"x\"]]"));
        Ok(DocxTableTools.AddTable(path, "[[\"y\"]]", 99));
        Ok(DocxWriteTools.InsertParagraph(path, "end"));
        Ok(DocxWriteTools.InsertImage(path, NewImage()));

        var kinds = Read(path, b => b.ChildElements.Select(e => e.LocalName).ToArray());
        // Traced: title, Hello, two break paragraphs, two tables, "end", the image paragraph, then
        // sectPr.
        Assert.Equal(["p", "p", "p", "p", "tbl", "tbl", "p", "p", "sectPr"], kinds);
    }

    [Fact]
    public void SetMargins_WritesTheLastSection()
    {
        var path = NewDocument();

        // Margins are in twentieths of a point, so 1440 is one inch; Left and Right are unsigned
        // in the SDK, hence the casts below.
        Ok(DocxLayoutTools.SetMargins(path, top: 1440, bottom: 720, left: 1000, right: 1100));

        var margin = Read(path, b => b.Elements<SectionProperties>().Last().GetFirstChild<PageMargin>()!);
        Assert.Equal([1440, 720, 1000, 1100], new[] { margin.Top!.Value, margin.Bottom!.Value, (int)margin.Left!.Value, (int)margin.Right!.Value });
    }

    [Fact]
    public void SetOrientation_SwapsPageSizeBothWays()
    {
        var path = NewDocument();
        (uint, uint, PageOrientationValues) Size() => Read(path, b =>
        {
            var size = b.Elements<SectionProperties>().Last().GetFirstChild<PageSize>()!;
            return (size.Width!.Value, size.Height!.Value, size.Orient!.Value);
        });

        Ok(DocxLayoutTools.SetOrientation(path, "Portrait"));
        // 12240 by 15840 twentieths of a point is an 8.5 by 11 inch portrait page.
        Assert.Equal((12240u, 15840u, PageOrientationValues.Portrait), Size());

        // The lower-case "landscape" is accepted, and width and height swap; the last call swaps
        // them back.
        Ok(DocxLayoutTools.SetOrientation(path, "landscape"));
        Assert.Equal((15840u, 12240u, PageOrientationValues.Landscape), Size());

        Ok(DocxLayoutTools.SetOrientation(path, "Portrait"));
        Assert.Equal((12240u, 15840u, PageOrientationValues.Portrait), Size());
    }

    [Fact]
    public void RelativeOrMissingPaths_AreRefused()
    {
        // A relative path is refused before anything is written, so no a.docx appears in the
        // working folder.
        Assert.StartsWith("ABSOLUTE PATH REQUIRED", Error(DocxWriteTools.CreateDocument("a.docx", "x")));
        Assert.False(File.Exists("a.docx"));
        Assert.StartsWith("ABSOLUTE PATH REQUIRED", Error(DocxTableTools.AddTable("a.docx", "[[\"x\"]]")));

        var missing = Path.Combine(_dir, "missing.docx");
        // A missing absolute path gives this exact message with the path filled in, for read tools
        // and table tools alike.
        Assert.Equal($"File not found: {missing}", Error(DocxReadTools.GetParagraphs(missing)));
        Assert.Equal($"File not found: {missing}", Error(DocxTableTools.MergeCells(missing, 0, 0, 0, 1)));
    }

    [Fact]
    public void IndexesOutOfRange_LeaveTheFileUnchanged()
    {
        var path = NewTableDocument();
        // The whole file is captured so the final check proves that none of the refused calls
        // saved anything.
        var before = File.ReadAllBytes(path);

        // The document has two body paragraphs, one table and two rows, so 5, -1, table 1 and row
        // 2 all fall out of range.
        Assert.StartsWith("Paragraph index 5 out of range", Error(DocxWriteTools.DeleteParagraph(path, 5)));
        Assert.StartsWith("Paragraph index -1 out of range", Error(DocxCommentTools.AddComment(path, "c", -1)));
        Assert.StartsWith("Table index 1 out of range", Error(DocxTableTools.AddRow(path, 1, "[\"x\"]")));
        Assert.StartsWith("Row index 2 out of range", Error(DocxTableTools.DeleteRow(path, 0, 2)));

        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public void InvalidInputs_AreReportedAsErrors()
    {
        var path = NewTableDocument();
        var before = File.ReadAllBytes(path);

        Assert.Equal("Invalid table data", Error(DocxTableTools.AddTable(path, "[]")));
        // Unparsable JSON must fail as well, but its message is not checked.
        Error(DocxTableTools.AddTable(path, "not json"));
        // A start column of 2 after an end column of 1, and an end column of 3 past the three
        // columns, are both invalid ranges.
        Assert.Equal("Invalid cell range", Error(DocxTableTools.MergeCells(path, 0, 0, 2, 1)));
        Assert.Equal("Invalid cell range", Error(DocxTableTools.MergeCells(path, 0, 0, 0, 3)));

        var text = Path.Combine(_dir, "notes.txt");
        File.WriteAllText(text, "x");
        // A text file passed as the image is refused with this message.
        Assert.Equal("Unsupported image format", Error(DocxWriteTools.InsertImage(path, text)));

        Assert.Equal(before, File.ReadAllBytes(path));
    }
}
