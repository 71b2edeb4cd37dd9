/*
 * Reports on a DOCX body without changing it, returning JSON strings with a success flag for both
 * results and exceptions. Each tool validates the path and checks existence in the same way as the
 * layout tools, then opens the package read-only. Only the body's direct children are examined.
 * One tool lists top-level paragraphs with index, text and style id; the other counts paragraphs
 * and tables and derives word and character totals from paragraph text.
 */
using System.ComponentModel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ModelContextProtocol.Server;
using OfficeMcp.Utils;

namespace OfficeMcp.Tools;

[McpServerToolType]
public static class DocxReadTools
{
    [McpServerTool]
    [Description("Get all paragraphs from a DOCX document")]
    public static string GetParagraphs(
        [Description("MUST be complete absolute file path to the DOCX file (e.g., /Users/name/Documents/file.docx or C:\\Users\\name\\Documents\\file.docx). Filenames like 'document.docx' are REJECTED - provide the full path starting with / or C:\\")]
        string filepath,
        [Description("Maximum number of paragraphs to return")]
        int maxParagraphs = 100)
    {
        try
        {
            var (valid, json) = ToolUtils.ValidateAbsolutePath(filepath, nameof(GetParagraphs));
            if (!valid)
                return json!;

            // This diagnostic goes to standard error; the existence check is then repeated below.
            Console.Error.WriteLine($"[GetParagraphs] File exists: {File.Exists(filepath)}");

            if (!File.Exists(filepath))
                return ToolUtils.ToJson(new { success = false, error = $"File not found: {filepath}" });

            // False opens the package read-only; the using disposes it when the method exits.
            using var doc = WordprocessingDocument.Open(filepath, false);
            var body = doc.MainDocumentPart!.Document!.Body!;

            // Indices follow body order of the direct paragraphs and match InsertPageBreak's
            // position argument. A maxParagraphs of 0 or less yields an empty list. Paragraphs
            // without a style id are reported as "Normal", whatever the document's default style
            // is.
            var paragraphs = body.Elements<Paragraph>()
                .Take(maxParagraphs)
                .Select((p, i) => new
                {
                    index = i,
                    text = p.InnerText,
                    style = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "Normal"
                })
                .ToList();

            return ToolUtils.ToJson(new { success = true, paragraphs, count = paragraphs.Count });
        }
        catch (Exception ex)
        {
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }

    [McpServerTool]
    [Description("Get document statistics")]
    public static string GetDocumentStats(
        [Description("MUST be complete absolute file path to the DOCX file (e.g., /Users/name/Documents/file.docx or C:\\Users\\name\\Documents\\file.docx). Filenames like 'document.docx' are REJECTED - provide the full path starting with / or C:\\")]
        string filepath)
    {
        try
        {
            var (valid, json) = ToolUtils.ValidateAbsolutePath(filepath, nameof(GetDocumentStats));
            if (!valid)
                return json!;

            if (!File.Exists(filepath))
                return ToolUtils.ToJson(new { success = false, error = $"File not found: {filepath}" });

            using var doc = WordprocessingDocument.Open(filepath, false);
            var body = doc.MainDocumentPart!.Document!.Body!;

            // Only top-level elements are counted, so text in table cells adds to neither words
            // nor characters.
            var paragraphs = body.Elements<Paragraph>().ToList();
            var tables = body.Elements<Table>().ToList();
            // Paragraph texts are joined with single spaces for the word count only; characters
            // are the sum of the paragraph lengths, so two paragraphs "ab" and "c" give 3.
            var allText = string.Join(" ", paragraphs.Select(p => p.InnerText));
            // For example, paragraphs "Hello  world" and "again" join to "Hello  world again"; the
            // empty entry from the double space is dropped, giving 3 words.
            var words = allText.Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries).Length;

            // Size is the file's length in bytes as read at this call.
            return ToolUtils.ToJson(new
            {
                success = true,
                stats = new
                {
                    paragraphs = paragraphs.Count,
                    tables = tables.Count,
                    words,
                    characters = paragraphs.Sum(p => p.InnerText.Length),
                    file = Path.GetFileName(filepath),
                    size = new FileInfo(filepath).Length
                }
            });
        }
        catch (Exception ex)
        {
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }
}
