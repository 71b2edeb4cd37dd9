/*
 * Edits the page layout of an existing DOCX file in place and reports each outcome as a JSON
 * string with a success flag. Every tool first validates the absolute path and checks that the
 * file exists, then opens the package for writing, changes the main document body and saves. Break
 * insertion numbers only the body's direct paragraphs. Margin and orientation changes act on the
 * body's last section properties, creating that element, and its margin or page-size child, when
 * absent. Exceptions are caught and returned as JSON errors rather than thrown.
 */
using System.ComponentModel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ModelContextProtocol.Server;
using OfficeMcp.Utils;

namespace OfficeMcp.Tools;

[McpServerToolType]
public static class DocxLayoutTools
{
    [McpServerTool]
    [Description("Insert a page break at the specified position")]
    public static string InsertPageBreak(
        [Description("MUST be complete absolute file path to the DOCX file")]
        string filepath,
        [Description("Position to insert at (0-based index of paragraph, -1 for end)")]
        int position = -1)
    {
        try
        {
            // When the path is rejected, ValidateAbsolutePath already supplies the JSON error, so
            // it is returned unchanged.
            var (valid, json) = ToolUtils.ValidateAbsolutePath(filepath, nameof(InsertPageBreak));
            if (!valid)
                return json!;

            if (!File.Exists(filepath))
                return ToolUtils.ToJson(new { success = false, error = $"File not found: {filepath}" });

            // Opened editable; the using disposes the package when the method exits, and the Save
            // below persists the change.
            using var doc = WordprocessingDocument.Open(filepath, true);
            var body = doc.MainDocumentPart!.Document!.Body!;

            // The break sits in a run inside its own new paragraph, so later paragraphs' indices
            // each shift up by one.
            var breakPara = new Paragraph(
                new Run(
                    new Break { Type = BreakValues.Page }
                )
            );

            // Only -1 means end; other negative positions reach the list index and throw, which
            // the catch reports as a failure. The end is before the body's final section
            // properties, which must stay its last child.
            if (position == -1)
            {
                // When the body has no section properties the reference is null, and InsertBefore
                // then appends at the end of the body.
                body.InsertBefore(breakPara, body.GetFirstChild<SectionProperties>());
            }
            else
            {
                // Only direct children of the body are numbered, the same order GetParagraphs
                // reports; paragraphs inside tables get no index. With three paragraphs, position
                // 1 lands before the second.
                var paragraphs = body.Elements<Paragraph>().ToList();
                if (position < paragraphs.Count)
                {
                    body.InsertBefore(breakPara, paragraphs[position]);
                }
                else
                {
                    // A position at or past the count, such as 7 with three paragraphs, falls back
                    // to the end instead of failing.
                    body.InsertBefore(breakPara, body.GetFirstChild<SectionProperties>());
                }
            }

            doc.Save();
            return ToolUtils.ToJson(new { success = true, message = "Page break inserted" });
        }
        catch (Exception ex)
        {
            // Any failure, from an unreadable package to a negative index, is returned as a JSON
            // error.
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }

    [McpServerTool]
    [Description("Set document margins")]
    public static string SetMargins(
        [Description("MUST be complete absolute file path to the DOCX file")]
        string filepath,
        [Description("Top margin in DXA (1/1440 inch). E.g. 1440 = 1 inch")]
        int? top = null,
        [Description("Bottom margin in DXA")]
        int? bottom = null,
        [Description("Left margin in DXA")]
        int? left = null,
        [Description("Right margin in DXA")]
        int? right = null)
    {
        try
        {
            var (valid, json) = ToolUtils.ValidateAbsolutePath(filepath, nameof(SetMargins));
            if (!valid)
                return json!;

            if (!File.Exists(filepath))
                return ToolUtils.ToJson(new { success = false, error = $"File not found: {filepath}" });

            using var doc = WordprocessingDocument.Open(filepath, true);
            var body = doc.MainDocumentPart!.Document!.Body!;

            // The last section properties in the body govern the final section; when there are
            // none, a new element is appended as the body's last child.
            var sectPr = body.Elements<SectionProperties>().LastOrDefault();
            if (sectPr == null)
            {
                sectPr = new SectionProperties();
                body.AppendChild(sectPr);
            }

            // A freshly created margin element has no sides set, so only the sides supplied below
            // receive values.
            var pgMar = sectPr.GetFirstChild<PageMargin>();
            if (pgMar == null)
            {
                pgMar = new PageMargin();
                sectPr.AppendChild(pgMar);
            }

            // A null argument leaves that side as it was; passing only top = 720 changes Top and
            // keeps the other three.
            if (top.HasValue) pgMar.Top = top.Value;
            if (bottom.HasValue) pgMar.Bottom = bottom.Value;
            // Left and right are unsigned values in this element, while top and bottom are signed,
            // hence the casts here only.
            if (left.HasValue) pgMar.Left = (uint)left.Value;
            if (right.HasValue) pgMar.Right = (uint)right.Value;

            doc.Save();
            return ToolUtils.ToJson(new { success = true, message = "Margins updated" });
        }
        catch (Exception ex)
        {
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }

    [McpServerTool]
    [Description("Set page orientation (Portrait or Landscape)")]
    public static string SetOrientation(
        [Description("MUST be complete absolute file path to the DOCX file")]
        string filepath,
        [Description("Orientation: 'Portrait' or 'Landscape'")]
        string orientation)
    {
        try
        {
            var (valid, json) = ToolUtils.ValidateAbsolutePath(filepath, nameof(SetOrientation));
            if (!valid)
                return json!;

            if (!File.Exists(filepath))
                return ToolUtils.ToJson(new { success = false, error = $"File not found: {filepath}" });

            using var doc = WordprocessingDocument.Open(filepath, true);
            var body = doc.MainDocumentPart!.Document!.Body!;

            // Same lookup as in SetMargins, so both tools edit the same section.
            var sectPr = body.Elements<SectionProperties>().LastOrDefault();
            if (sectPr == null)
            {
                sectPr = new SectionProperties();
                body.AppendChild(sectPr);
            }

            // A newly created page size has no width or height, which routes it to the
            // default-size branches below.
            var pgSz = sectPr.GetFirstChild<PageSize>();
            if (pgSz == null)
            {
                pgSz = new PageSize();
                sectPr.AppendChild(pgSz);
            }

            // The match ignores case, and any other text, including a misspelling, takes the
            // portrait branch.
            if (orientation.Equals("Landscape", StringComparison.OrdinalIgnoreCase))
            {
                pgSz.Orient = PageOrientationValues.Landscape;
                // Missing dimensions get defaults in DXA: 15840 / 1440 = 11 inches wide and 12240
                // / 1440 = 8.5 inches tall.
                if (pgSz.Width == null || pgSz.Height == null)
                {
                    pgSz.Width = 15840;
                    pgSz.Height = 12240;
                }
                else
                {
                    var currentWidth = pgSz.Width!.Value;
                    var currentHeight = pgSz.Height!.Value;
                    // Dimensions are swapped only when they contradict the orientation: 12240 ×
                    // 15840 becomes 15840 × 12240, while a page that is already wide, or square,
                    // is kept.
                    if (currentWidth < currentHeight)
                    {
                        pgSz.Width = currentHeight;
                        pgSz.Height = currentWidth;
                    }
                }
            }
            else
            {
                pgSz.Orient = PageOrientationValues.Portrait;
                if (pgSz.Width == null || pgSz.Height == null)
                {
                    pgSz.Width = 12240;
                    pgSz.Height = 15840;
                }
                else
                {
                    var currentWidth = pgSz.Width!.Value;
                    var currentHeight = pgSz.Height!.Value;
                    // Mirror of the landscape case: 15840 × 12240 becomes 12240 × 15840, and a
                    // page that is already tall or square is left alone.
                    if (currentWidth > currentHeight)
                    {
                        pgSz.Width = currentHeight;
                        pgSz.Height = currentWidth;
                    }
                }
            }

            doc.Save();
            // The message echoes the argument as given, so "landscape" is reported in lower case.
            return ToolUtils.ToJson(new { success = true, message = $"Orientation set to {orientation}" });
        }
        catch (Exception ex)
        {
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }
}
