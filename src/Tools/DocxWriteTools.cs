/*
 * Provides MCP server tools that edit Word documents through the Open XML SDK: inserting a
 * paragraph or an image, replacing text, creating a document and deleting a paragraph. Each tool
 * takes the same path: it checks that the path is absolute with ToolUtils, checks that the file
 * exists (except when creating), opens the package for writing, changes the body, saves, and
 * returns a JSON string built by ToolUtils.ToJson. Exceptions inside each tool are caught and come
 * back as JSON with success false and the message. The insert and delete tools count positions
 * over the same list of direct body paragraphs, so an index means the same paragraph in each. The
 * tools share no state, and each call opens and disposes its own document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ModelContextProtocol.Server;
using OfficeMcp.Utils;

namespace OfficeMcp.Tools;

/// <summary>
/// McpServerToolType lets the MCP server find the methods marked McpServerTool in this static
/// class.
/// </summary>
[McpServerToolType]
public static class DocxWriteTools
{
    /// <summary>
    /// Builds one paragraph holding a single run of plain text, optionally with a style, and places
    /// it among the body's direct paragraphs. The returned message echoes the requested position,
    /// so an insertion at the end reports -1.
    /// </summary>
    [McpServerTool]
    [Description("Insert a paragraph at the specified position in a DOCX document")]
    public static string InsertParagraph(
        [Description("MUST be complete absolute file path to the DOCX file (e.g., /Users/name/Documents/file.docx or C:\\Users\\name\\Documents\\file.docx). Filenames like 'document.docx' are REJECTED - provide the full path starting with / or C:\\")] string filepath,
        [Description("Text content to insert")] string text,
        [Description("Position to insert at (0-based index, -1 for end)")] int position = -1,
        [Description("Style to apply (e.g., 'Heading1', 'Normal')")] string style = "Normal")
    {
        try
        {
            // When the path is not absolute, the validator's message is returned as it stands,
            // before any file access.
            var (isValid, errorMsg) = ToolUtils.ValidateAbsolutePath(filepath, nameof(InsertParagraph));
            if (!isValid) return errorMsg!;

            if (!File.Exists(filepath))
            {
                return ToolUtils.ToJson(new { success = false, error = $"File not found: {filepath}" });
            }

            // Opening with editing enabled lets the later Save write back to the same file, and
            // the using declaration disposes the package on every return path.
            using var doc = WordprocessingDocument.Open(filepath, true);
            var body = doc.MainDocumentPart!.Document!.Body!;

            var paragraph = new Paragraph(
                new Run(new Text(text))
            );

            // Normal gets no paragraph properties, so the paragraph takes the document's default
            // paragraph style. Any other name is written as a style id as given.
            if (style != "Normal")
            {
                paragraph.ParagraphProperties = new ParagraphProperties(new ParagraphStyleId { Val = style });
            }

            // Positions count only paragraphs that are direct children of the body. Paragraphs
            // inside tables are not counted. Any position at or past the count appends, so 5 on a
            // three-paragraph body adds a fourth paragraph at the end, before the final section
            // properties.
            if (position == -1 || position >= body.Elements<Paragraph>().Count())
            {
                // InsertBefore with a null reference appends at the end, so a body without final
                // section properties, like one made by CreateDocument, still gets the paragraph
                // last.
                body.InsertBefore(paragraph, body.GetFirstChild<SectionProperties>());
            }
            else
            {
                // Here position is below the count, so the lookup finds the paragraph that will
                // follow the new one; position 0 puts the text before the current first paragraph.
                var paragraphs = body.Elements<Paragraph>().ToList();
                if (position < paragraphs.Count)
                {
                    body.InsertBefore(paragraph, paragraphs[position]);
                }
                else
                {
                    body.AppendChild(paragraph);
                }
            }

            doc.Save();
            return ToolUtils.ToJson(new { success = true, message = $"Paragraph inserted at position {position}" });
        }
        catch (Exception ex)
        {
            // Any exception, such as from a file that is not a valid package, becomes a JSON error
            // instead of reaching the server.
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Rewrites the string of each matching Text element in place, so the run's formatting is kept.
    /// A match must lie inside one Text element, so a phrase split across runs is not found.
    /// Headers and footers are in other parts and are not searched.
    /// </summary>
    [McpServerTool]
    [Description("Replace text in a DOCX document")]
    public static string ReplaceText(
        [Description("MUST be complete absolute file path to the DOCX file (e.g., /Users/name/Documents/file.docx or C:\\Users\\name\\Documents\\file.docx). Filenames like 'document.docx' are REJECTED - provide the full path starting with / or C:\\")] string filepath,
        [Description("Text to find")] string findText,
        [Description("Text to replace with")] string replaceText,
        [Description("Replace all occurrences")] bool replaceAll = true)
    {
        try
        {
            var (isValid, errorMsg) = ToolUtils.ValidateAbsolutePath(filepath, nameof(ReplaceText));
            if (!isValid) return errorMsg!;

            if (!File.Exists(filepath))
            {
                return ToolUtils.ToJson(new { success = false, error = $"File not found: {filepath}" });
            }

            using var doc = WordprocessingDocument.Open(filepath, true);
            var body = doc.MainDocumentPart!.Document!.Body;
            // Counts the occurrences replaced. Zero still reports success, and the document is
            // saved either way.
            var replacements = 0;

            // Descendants reaches text nested in tables and other containers, unlike the position
            // logic of the insert tools, which sees only direct body paragraphs.
            foreach (var text in body!.Descendants<Text>())
            {
                if (text.Text.Contains(findText))
                {
                    if (replaceAll)
                    {
                        // Replace changes every occurrence inside this element, and each one
                        // is counted, so two hits in one run count as 2.
                        replacements += text.Text.Split(findText).Length - 1;
                        // Inserted text is not searched again. Replacing "a" with "aa" in "a a"
                        // gives "aa aa" and counts 2.
                        text.Text = text.Text.Replace(findText, replaceText);
                    }
                    else
                    {
                        // Only the first match in document order changes. The text around it is
                        // joined back with Substring, so finding "cat" at index 4 of "the cat sat"
                        // keeps "the " and " sat".
                        var index = text.Text.IndexOf(findText);
                        if (index >= 0)
                        {
                            text.Text = text.Text.Substring(0, index) + replaceText + text.Text.Substring(index + findText.Length);
                            replacements++;
                            // Leaving the loop keeps later elements untouched and the count at 1.
                            break;
                        }
                    }
                }
            }

            doc.Save();
            return ToolUtils.ToJson(new { success = true, replacements, message = $"Replaced {replacements} occurrences" });
        }
        catch (Exception ex)
        {
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Writes a new package with a main part, an optional paragraph styled Title, and one paragraph
    /// for the content. It adds no section properties, which later insertions rely on when
    /// appending.
    /// </summary>
    [McpServerTool]
    [Description("Create a new DOCX document with initial content")]
    public static string CreateDocument(
        [Description("MUST be complete absolute file path for the new DOCX file (e.g., /Users/name/Documents/file.docx or C:\\Users\\name\\Documents\\file.docx). Filenames like 'document.docx' are REJECTED - provide the full path starting with / or C:\\")] string filepath,
        [Description("Initial content for the document")] string content,
        [Description("Title for the document")] string? title = null)
    {
        try
        {
            var (isValid, errorMsg) = ToolUtils.ValidateAbsolutePath(filepath, nameof(CreateDocument));
            if (!isValid) return errorMsg!;

            var directory = Path.GetDirectoryName(filepath);
            // Missing parent folders are created first; when GetDirectoryName gives null or empty,
            // nothing is created.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using var doc = WordprocessingDocument.Create(filepath, WordprocessingDocumentType.Document);
            var mainPart = doc.AddMainDocumentPart();
            mainPart.Document = new Document();
            var body = mainPart.Document.AppendChild(new Body());

            // An empty title is treated like null, so no Title paragraph is added and the content
            // paragraph comes first.
            if (!string.IsNullOrEmpty(title))
            {
                var titleParagraph = new Paragraph(
                    new Run(new Text(title))
                );
                titleParagraph.ParagraphProperties = new ParagraphProperties(new ParagraphStyleId { Val = "Title" });
                body.AppendChild(titleParagraph);
            }

            // The whole content goes into one run in one paragraph; line breaks in it are not
            // split into separate paragraphs.
            var contentParagraph = new Paragraph(
                new Run(new Text(content))
            );
            body.AppendChild(contentParagraph);

            doc.Save();
            return ToolUtils.ToJson(new { success = true, message = $"Document created at {filepath}" });
        }
        catch (Exception ex)
        {
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Copies an image file into a new image part of the main document. It then builds an inline
    /// DrawingML picture that points to that part by relationship id and wraps it in a paragraph of
    /// its own.
    /// </summary>
    [McpServerTool]
    [Description("Insert an image into a DOCX document")]
    public static string InsertImage(
        [Description("MUST be complete absolute file path to the DOCX file")] string filepath,
        [Description("MUST be complete absolute file path to the image file")] string imagePath,
        [Description("Position to insert at (0-based index, -1 for end)")] int position = -1,
        [Description("Width in EMUs (optional, default is auto-sized)")] long? width = null,
        [Description("Height in EMUs (optional, default is auto-sized)")] long? height = null)
    {
        try
        {
            var (isValid, errorMsg) = ToolUtils.ValidateAbsolutePath(filepath, nameof(InsertImage));
            if (!isValid) return errorMsg!;

            if (!File.Exists(filepath))
            {
                return ToolUtils.ToJson(new { success = false, error = $"File not found: {filepath}" });
            }

            // The image path is only checked for existence here; its extension decides the part
            // type below.
            if (!File.Exists(imagePath))
            {
                return ToolUtils.ToJson(new { success = false, error = $"Image file not found: {imagePath}" });
            }

            using var doc = WordprocessingDocument.Open(filepath, true);
            var mainPart = doc.MainDocumentPart!;
            var body = mainPart.Document!.Body!;

            // The part type comes from the extension alone, lowercased so ".PNG" and ".png" both
            // match. The file's bytes are not inspected.
            var imageExtension = Path.GetExtension(imagePath).ToLower();
            ImagePart imagePart;

            if (imageExtension == ".png")
            {
                imagePart = mainPart.AddImagePart(ImagePartType.Png);
            }
            else if (imageExtension == ".jpg" || imageExtension == ".jpeg")
            {
                imagePart = mainPart.AddImagePart(ImagePartType.Jpeg);
            }
            else if (imageExtension == ".gif")
            {
                imagePart = mainPart.AddImagePart(ImagePartType.Gif);
            }
            else if (imageExtension == ".bmp")
            {
                imagePart = mainPart.AddImagePart(ImagePartType.Bmp);
            }
            else
            {
                // Unsupported extensions return before any image part is added.
                return ToolUtils.ToJson(new { success = false, error = "Unsupported image format" });
            }

            // FeedData copies the bytes into the package, and the using block closes the source
            // stream right after.
            using (var stream = new FileStream(imagePath, FileMode.Open))
            {
                imagePart.FeedData(stream);
            }

            // The Blip's Embed attribute uses this id to reach the stored image, so the part has
            // to be added before the id is looked up.
            var relationshipId = mainPart.GetIdOfPart(imagePart);

            // Width and height fall back separately, so giving only one of them can change the
            // picture's proportions. The stretch fill then scales the image to whatever box
            // results.
            var imgWidth = width ?? 990000; // Default width in EMUs
            var imgHeight = height ?? 792000; // Default height in EMUs
            // The same width and height go into the inline Extent, which reserves space in the
            // text, and into the picture's transform Extents, so the two boxes agree.
            var drawing = new DocumentFormat.OpenXml.Wordprocessing.Drawing(
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent { Cx = imgWidth, Cy = imgHeight },
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent
                    {
                        LeftEdge = 0L,
                        TopEdge = 0L,
                        RightEdge = 0L,
                        BottomEdge = 0L
                    },
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties
                    {
                        // Drawing ids must differ across the document, so the new one follows the
                        // largest already there.
                        Id = body.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties>().Select(d => d.Id?.Value ?? 0U).DefaultIfEmpty(0U).Max() + 1U,
                        Name = "Picture 1"
                    },
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(
                        new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks { NoChangeAspect = true }),
                    new DocumentFormat.OpenXml.Drawing.Graphic(
                        new DocumentFormat.OpenXml.Drawing.GraphicData(
                            new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
                                new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
                                    new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties
                                    {
                                        Id = 0U,
                                        Name = "New Bitmap Image.jpg"
                                    },
                                    new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()),
                                new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
                                    new DocumentFormat.OpenXml.Drawing.Blip
                                    {
                                        Embed = relationshipId,
                                        CompressionState = DocumentFormat.OpenXml.Drawing.BlipCompressionValues.Print
                                    },
                                    new DocumentFormat.OpenXml.Drawing.Stretch(
                                        new DocumentFormat.OpenXml.Drawing.FillRectangle())),
                                new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
                                    new DocumentFormat.OpenXml.Drawing.Transform2D(
                                        new DocumentFormat.OpenXml.Drawing.Offset { X = 0L, Y = 0L },
                                        new DocumentFormat.OpenXml.Drawing.Extents { Cx = imgWidth, Cy = imgHeight }),
                                    new DocumentFormat.OpenXml.Drawing.PresetGeometry(
                                        new DocumentFormat.OpenXml.Drawing.AdjustValueList()
                                    )
                                    {
                                        Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle
                                    })))
                    {
                        // The GraphicData URI marks the payload as a DrawingML picture, which
                        // tells readers how to read the nested Picture element.
                        Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture"
                    })
            )
            {
                DistanceFromTop = 0U,
                DistanceFromBottom = 0U,
                DistanceFromLeft = 0U,
                DistanceFromRight = 0U
            });

            // The drawing sits in a run inside a new paragraph, so the image takes its own line
            // and counts as one more body paragraph for later position indexes.
            var paragraph = new Paragraph(new Run(drawing));

            // Only -1 means the end here. Other positions work as in InsertParagraph, counting
            // direct body paragraphs and appending, before the final section properties, when
            // past the count.
            if (position == -1)
            {
                body.InsertBefore(paragraph, body.GetFirstChild<SectionProperties>());
            }
            else
            {
                var paragraphs = body.Elements<Paragraph>().ToList();
                if (position < paragraphs.Count)
                {
                    body.InsertBefore(paragraph, paragraphs[position]);
                }
                else
                {
                    body.InsertBefore(paragraph, body.GetFirstChild<SectionProperties>());
                }
            }

            doc.Save();
            return ToolUtils.ToJson(new { success = true, message = "Image inserted successfully" });
        }
        catch (Exception ex)
        {
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Removes one direct body paragraph by 0-based index, counted the same way as in the insert
    /// tools. Each later paragraph then moves down one index.
    /// </summary>
    [McpServerTool]
    [Description("Delete a paragraph from a DOCX document")]
    public static string DeleteParagraph(
        [Description("MUST be complete absolute file path to the DOCX file")] string filepath,
        [Description("Index of the paragraph to delete (0-based)")] int index)
    {
        try
        {
            var (isValid, errorMsg) = ToolUtils.ValidateAbsolutePath(filepath, nameof(DeleteParagraph));
            if (!isValid) return errorMsg!;

            if (!File.Exists(filepath))
            {
                return ToolUtils.ToJson(new { success = false, error = $"File not found: {filepath}" });
            }

            using var doc = WordprocessingDocument.Open(filepath, true);
            var body = doc.MainDocumentPart!.Document!.Body;
            var paragraphs = body!.Elements<Paragraph>().ToList();

            // Valid indexes run from 0 to the count minus one. On a three-paragraph body, index 3
            // or -1 is rejected, the message reports the total of 3, and nothing is saved.
            if (index < 0 || index >= paragraphs.Count)
            {
                return ToolUtils.ToJson(new { success = false, error = $"Paragraph index {index} out of range. Total paragraphs: {paragraphs.Count}" });
            }

            // Remove detaches the paragraph with everything inside it, including any runs, text or
            // drawings it holds.
            paragraphs[index].Remove();

            doc.Save();
            return ToolUtils.ToJson(new { success = true, message = $"Paragraph {index} deleted" });
        }
        catch (Exception ex)
        {
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }
}
