/*
 * Adds comments to a DOCX file and lists the comments it already holds, through two tools on the
 * model-context-protocol server. AddComment opens the file for editing and picks a paragraph by
 * its position among the body's direct paragraphs. It creates the comments part if there is none,
 * appends a comment with the next numeric ID, and then places start, end and reference markers in
 * that paragraph. GetComments opens the file read-only and builds an ID lookup from the comments
 * part. It then walks the same paragraph list and reports each comment with the index of the
 * paragraph that marks it. Exceptions are caught and returned as failure results rather than
 * thrown.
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
public static class DocxCommentTools
{
    [McpServerTool]
    [Description("Add a comment to a paragraph or specific text")]
    public static string AddComment(
        [Description("MUST be complete absolute file path to the DOCX file")] string filepath,
        [Description("Text content of the comment")] string commentText,
        [Description("Index of the paragraph to comment on (0-based)")] int index,
        [Description("Specific text to attach comment to (if null, attaches to end of paragraph)")] string? textToComment = null,
        [Description("Author name")] string author = "AI Assistant",
        [Description("Author initials")] string initials = "AI")
    {
        try
        {
            // Validation runs before the existence check, so a relative path is rejected even if a
            // file exists there.
            var (isValid, errorMessage) = ToolUtils.ValidateAbsolutePath(filepath, nameof(AddComment));
            if (!isValid)
                return errorMessage!;

            if (!File.Exists(filepath))
                return ToolUtils.ToJson(new { success = false, error = $"File not found: {filepath}" });

            using var doc = WordprocessingDocument.Open(filepath, true);
            var mainPart = doc.MainDocumentPart!;
            // Only direct children of the body count, so paragraphs inside tables are skipped and
            // index 0 is the first top-level paragraph.
            var paragraphs = mainPart.Document!.Body!.Elements<Paragraph>().ToList();
            
            if (index < 0 || index >= paragraphs.Count)
                return ToolUtils.ToJson(new { success = false, error = $"Paragraph index {index} out of range. Total paragraphs: {paragraphs.Count}" });

            var targetPara = paragraphs[index];

            // Get or create comments part
            WordprocessingCommentsPart commentsPart;
            // A new part also gets an empty Comments root, so the Comments! access below has an
            // element to read.
            if (mainPart.WordprocessingCommentsPart == null)
            {
                commentsPart = mainPart.AddNewPart<WordprocessingCommentsPart>();
                commentsPart.Comments = new Comments();
            }
            else
            {
                commentsPart = mainPart.WordprocessingCommentsPart;
            }

            // Get next comment ID
            var existingComments = commentsPart.Comments!.Elements<Comment>().ToList();
            // The new ID is the largest numeric ID plus one, and non-numeric IDs count as 0. For
            // example, IDs "0", "3" and "x" give max 3 and a new ID of "4". With no comments,
            // DefaultIfEmpty(0) yields 0, so the ID is "1".
            var commentId = (existingComments.Select(c => int.TryParse(c.Id?.Value, out var existingId) ? existingId : 0).DefaultIfEmpty(0).Max() + 1).ToString();

            // Create comment
            var comment = new Comment()
            {
                Id = commentId,
                Author = author,
                Initials = initials,
                Date = DateTime.Now
            };
            // The comment body is a single paragraph holding the text in one run.
            comment.AppendChild(new Paragraph(new Run(new Text(commentText))));
            commentsPart.Comments.AppendChild(comment);
            // The comments part is saved here, and the markers that refer to the comment are added
            // below.
            commentsPart.Comments.Save();

            // Add comment reference to document
            var commentRef = new CommentReference() { Id = commentId };

            if (!string.IsNullOrEmpty(textToComment))
            {
                // Find specific text
                var runs = targetPara.Descendants<Run>().ToList();
                // The text must lie within one run's InnerText. Text split across runs finds
                // nothing and falls back to the end of the paragraph. On a match, the whole run is
                // marked, not just the substring.
                var targetRun = runs.FirstOrDefault(r => r.InnerText.Contains(textToComment));

                if (targetRun != null)
                {
                    // Insert comment range around specific text, beside the run in whatever holds
                    // it, such as a hyperlink.
                    targetRun.InsertBeforeSelf(new CommentRangeStart() { Id = commentId });
                    // The range end goes after the run and the reference run after the range
                    // end, so the final order is start, run, end, reference.
                    var rangeEnd = targetRun.InsertAfterSelf(new CommentRangeEnd() { Id = commentId });
                    // The reference has to sit inside a run to be valid body content.
                    rangeEnd.InsertAfterSelf(new Run(commentRef));
                }
                else
                {
                    // Fallback: attach to end of paragraph
                    targetPara.AppendChild(new CommentRangeStart() { Id = commentId });
                    // Start and end are adjacent, so the range is empty and the comment anchors at
                    // the paragraph's end.
                    targetPara.AppendChild(new CommentRangeEnd() { Id = commentId });
                    targetPara.AppendChild(new Run(commentRef));
                }
            }
            else
            {
                // Attach to end of paragraph
                targetPara.AppendChild(new CommentRangeStart() { Id = commentId });
                targetPara.AppendChild(new CommentRangeEnd() { Id = commentId });
                targetPara.AppendChild(new Run(commentRef));
            }

            // The main document is saved before the using block disposes the package.
            doc.Save();
            // commentId is returned as the string written to both the comment and its markers.
            return ToolUtils.ToJson(new { success = true, message = $"Comment added to paragraph {index}", commentId });
        }
        catch (Exception ex)
        {
            // Failures such as a locked file or an invalid package land here.
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }

    [McpServerTool]
    [Description("Get all comments from a DOCX document")]
    public static string GetComments(
        [Description("MUST be complete absolute file path to the DOCX file")] string filepath)
    {
        try
        {
            var (isValid, errorMessage) = ToolUtils.ValidateAbsolutePath(filepath, nameof(GetComments));
            if (!isValid)
                return errorMessage!;

            if (!File.Exists(filepath))
                return ToolUtils.ToJson(new { success = false, error = "File not found: " + filepath });

            // Read-only access, so listing never changes the file.
            using var doc = WordprocessingDocument.Open(filepath, false);
            var mainPart = doc.MainDocumentPart!;
            var body = mainPart.Document!.Body!;

            // A missing part or root is reported as success with an empty list, not as an error.
            if (mainPart.WordprocessingCommentsPart == null || mainPart.WordprocessingCommentsPart.Comments == null)
            {
                return ToolUtils.ToJson(new { success = true, comments = new object[] { }, count = 0 });
            }

            // Build comment lookup
            var commentsDict = mainPart.WordprocessingCommentsPart.Comments.Elements<Comment>()
                .ToDictionary(
                    c => c.Id?.Value ?? "",
                    c => new
                    {
                        id = c.Id?.Value,
                        author = c.Author?.Value,
                        initials = c.Initials?.Value,
                        date = c.Date?.Value,
                        text = c.InnerText
                    }
                );

            // ToDictionary throws on a repeated ID, including two comments without IDs that both
            // key as "". That failure reaches the catch below.
            var commentsList = new List<object>();
            // This is the same direct-paragraph list that AddComment indexes, so paragraphIndex
            // matches the index that AddComment takes.
            var paragraphs = body.Elements<Paragraph>().ToList();

            for (int i = 0; i < paragraphs.Count; i++)
            {
                var para = paragraphs[i];
                // Descendants also finds markers nested in hyperlinks or other run containers.
                var commentRefs = para.Descendants<CommentReference>();
                var commentRangeStarts = para.Descendants<CommentRangeStart>();

                // The set is reset for each paragraph. A comment whose start and reference sit in
                // different paragraphs is therefore listed once under each.
                var addedIds = new HashSet<string>();

                // References are taken first, and range starts then pick up comments this
                // paragraph marks without a reference.
                foreach (var commentRef in commentRefs)
                {
                    if (commentRef.Id?.Value != null && commentsDict.ContainsKey(commentRef.Id.Value) && !addedIds.Contains(commentRef.Id.Value))
                    {
                        var commentData = commentsDict[commentRef.Id.Value];
                        commentsList.Add(new
                        {
                            id = commentData.id,
                            author = commentData.author,
                            initials = commentData.initials,
                            date = commentData.date,
                            text = commentData.text,
                            paragraphIndex = i
                        });
                        addedIds.Add(commentRef.Id.Value);
                    }
                }

                foreach (var commentRangeStart in commentRangeStarts)
                {
                    if (commentRangeStart.Id?.Value != null && commentsDict.ContainsKey(commentRangeStart.Id.Value) && !addedIds.Contains(commentRangeStart.Id.Value))
                    {
                        var commentData = commentsDict[commentRangeStart.Id.Value];
                        commentsList.Add(new
                        {
                            id = commentData.id,
                            author = commentData.author,
                            initials = commentData.initials,
                            date = commentData.date,
                            text = commentData.text,
                            paragraphIndex = i
                        });
                        addedIds.Add(commentRangeStart.Id.Value);
                    }
                }
            }

            // The list is ordered by paragraph. Comments with no marker in any top-level paragraph
            // are not reported.
            return ToolUtils.ToJson(new { success = true, comments = commentsList, count = commentsList.Count });
        }
        catch (Exception ex)
        {
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }
}
