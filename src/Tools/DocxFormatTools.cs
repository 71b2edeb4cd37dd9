/*
 * Changes the paragraph style and run formatting of one top-level paragraph of a DOCX file and
 * saves it in place. The paragraph index counts only direct body paragraphs, the same way the
 * comment tools count them. The style goes into the paragraph properties. Bold, italic, size and
 * colour are set on the chosen runs, and only for the options supplied, so omitted properties stay
 * as they were. The result is a success or error message, and exceptions are caught and returned.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using ModelContextProtocol.Server;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using OfficeMcp.Utils;

namespace OfficeMcp.Tools;

[McpServerToolType]
public static class DocxFormatTools
{
    [McpServerTool]
    [Description("Apply formatting to a paragraph or specific text within it")]
    public static string ApplyStyle(
        [Description("MUST be complete absolute file path to the DOCX file")] string filepath,
        [Description("Index of the paragraph to modify (0-based)")] int index,
        [Description("Paragraph style name (e.g., 'Heading1', 'Normal') - optional")] string? style = null,
        [Description("Apply bold formatting - optional")] bool? isBold = null,
        [Description("Apply italic formatting - optional")] bool? isItalic = null,
        [Description("Font size in half-points (e.g., 24 = 12pt) - optional")] string? fontSize = null,
        [Description("Font color (hex code without #, e.g., 'FF0000') - optional")] string? color = null,
        [Description("Specific text to format (if null, applies to entire paragraph)")] string? textToFormat = null)
    {
        try
        {
            var (isValid, errorMessage) = ToolUtils.ValidateAbsolutePath(filepath, nameof(ApplyStyle));
            if (!isValid)
                return errorMessage!;

            if (!File.Exists(filepath))
                return ToolUtils.ToJson(new { success = false, error = "File not found: " + filepath });

            using var doc = WordprocessingDocument.Open(filepath, true);
            // Paragraphs inside tables are not direct children and cannot be targeted.
            var paragraphs = doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().ToList();
            
            if (index < 0 || index >= paragraphs.Count)
                return ToolUtils.ToJson(new { success = false, error = $"Paragraph index {index} out of range. Total paragraphs: {paragraphs.Count}" });

            var targetPara = paragraphs[index];

            // Apply paragraph style
            if (!string.IsNullOrEmpty(style))
            {
                if (targetPara.ParagraphProperties == null)
                    targetPara.ParagraphProperties = new ParagraphProperties();
                // The style ID is written as given, replacing any previous one. It is not checked
                // against the document's styles.
                targetPara.ParagraphProperties.ParagraphStyleId = new ParagraphStyleId() { Val = style };
            }

            // Apply run-level formatting
            var shouldFormatRuns = isBold.HasValue || isItalic.HasValue || !string.IsNullOrEmpty(fontSize) || !string.IsNullOrEmpty(color);
            if (shouldFormatRuns)
            {
                var runsToFormat = new List<Run>();

                // Descendants includes runs nested in hyperlinks and similar containers.
                if (string.IsNullOrEmpty(textToFormat))
                {
                    // Format all runs in paragraph
                    runsToFormat.AddRange(targetPara.Descendants<Run>());
                }
                else
                {
                    // Format only runs containing specific text
                    foreach (var run in targetPara.Descendants<Run>())
                    {
                        // A matching run is formatted whole, even if the text is only part of it.
                        // Text spread across runs matches none, and the call still reports
                        // success.
                        if (run.InnerText.Contains(textToFormat))
                        {
                            runsToFormat.Add(run);
                        }
                    }
                }

                foreach (var run in runsToFormat)
                {
                    // Ensure RunProperties exists
                    if (run.RunProperties == null)
                        run.RunProperties = new RunProperties();

                    // false is written as an explicit Val=false, which overrides bold coming from
                    // the paragraph style.
                    if (isBold.HasValue)
                        run.RunProperties.Bold = new Bold() { Val = isBold.Value };

                    if (isItalic.HasValue)
                        run.RunProperties.Italic = new Italic() { Val = isItalic.Value };

                    // The value is passed through unchecked and is in half-points, so "24" gives
                    // 12pt.
                    if (!string.IsNullOrEmpty(fontSize))
                        run.RunProperties.FontSize = new FontSize() { Val = fontSize };

                    // The colour is a hex string without '#', such as "FF0000".
                    if (!string.IsNullOrEmpty(color))
                        run.RunProperties.Color = new Color() { Val = color };
                }
            }

            doc.Save();
            return ToolUtils.ToJson(new { success = true, message = $"Formatting applied to paragraph {index}" });
        }
        catch (Exception ex)
        {
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }
}
