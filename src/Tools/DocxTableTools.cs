/*
 * Exposes MCP tools that edit tables in a Word document on disk: building a new bordered table
 * from a JSON grid, inserting a row, removing a row, and marking a run of cells in one row as
 * horizontally merged. Each tool checks the path with ToolUtils, confirms the file exists, parses
 * any JSON input, opens the package for editing, finds its target by zero-based index, changes the
 * body's XML, saves, and returns a JSON string. Tables are counted only among direct children of
 * the body, so tables nested inside cells are not reachable by index. Every tool opens and
 * disposes the document itself, so no state is shared between calls.
 */
using System.ComponentModel;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ModelContextProtocol.Server;
using OfficeMcp.Utils;

namespace OfficeMcp.Tools;

/// <summary>
/// The attribute lets the MCP server discover this static class and register its methods marked as
/// tools.
/// </summary>
[McpServerToolType]
public static class DocxTableTools
{
    [McpServerTool, Description("Add a table to a DOCX document")]
    public static string AddTable(
        [Description("MUST be complete absolute file path to the DOCX file")] string filepath,
        [Description("Table data as JSON array of arrays")] string tableDataJson,
        [Description("Position to insert at (-1 for end)")] int position = -1)
    {
        try
        {
            // When the path fails validation, the tool returns the validator's own error message
            // unchanged rather than wrapping it in a new JSON object.
            var validation = ToolUtils.ValidateAbsolutePath(filepath, nameof(AddTable));
            if (!validation.IsValid) return validation.ErrorMessage!;
            
            if (!File.Exists(filepath))
                return ToolUtils.ToJson(new { success = false, error = $"File not found: {filepath}" });

            // The input must be an array of arrays of strings; for example [["A","B"],["1","2"]]
            // gives two rows of two cells. Numbers in the JSON make deserialization throw, and the
            // catch below reports it. Rows may differ in length and are not padded.
            var tableData = JsonSerializer.Deserialize<string[][]>(tableDataJson);
            // Both "[]" and the JSON literal null are rejected here, so the tableData[0] read in
            // the success message always has a row to read.
            if (tableData == null || tableData.Length == 0)
                return ToolUtils.ToJson(new { success = false, error = "Invalid table data" });

            // The document is opened for writing and disposed when the method returns, after Save
            // has run.
            using var doc = WordprocessingDocument.Open(filepath, true);
            var body = doc.MainDocumentPart!.Document!.Body!;
            
            var table = new Table();
            // Table properties are appended before any rows so that they come first in the table.
            // Border size is measured in eighths of a point, so 4 draws half-point single lines on
            // the outer and inner edges.
            var tableProperties = new TableProperties(
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4 },
                    new BottomBorder { Val = BorderValues.Single, Size = 4 },
                    new LeftBorder { Val = BorderValues.Single, Size = 4 },
                    new RightBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 }
                )
            );
            table.AppendChild(tableProperties);

            foreach (var rowData in tableData)
            {
                var tableRow = new TableRow();
                foreach (var cellData in rowData)
                {
                    // Each cell holds one paragraph with one run, and the cell text is written as
                    // a single literal string.
                    var tableCell = new TableCell(
                        new Paragraph(new Run(new Text(cellData)))
                    );
                    tableRow.AppendChild(tableCell);
                }
                table.AppendChild(tableRow);
            }

            // -1 appends before the final section properties, which stay the last body element;
            // any other value counts top-level body elements of every kind (paragraphs, tables and
            // the rest), not tables. Negative values other than -1 throw when indexing and come
            // back as an error result.
            if (position == -1)
            {
                // If the body has no section properties, GetFirstChild returns null and
                // InsertBefore then adds the table at the end of the body.
                body.InsertBefore(table, body.GetFirstChild<SectionProperties>());
            }
            else
            {
                // The snapshot includes the section properties element. With a body of paragraph,
                // table, sectPr, position 1 goes before the existing table, position 2 goes just
                // before sectPr, and position 5 falls back to the end branch.
                var elements = body.ChildElements.ToList();
                if (position < elements.Count)
                    body.InsertBefore(table, elements[position]);
                else
                    body.InsertBefore(table, body.GetFirstChild<SectionProperties>());
            }

            doc.Save();
            // The reported column count comes from the first row only, even when later rows are
            // longer or shorter.
            return ToolUtils.ToJson(new { success = true, message = $"Table added with {tableData.Length} rows and {tableData[0].Length} columns" });
        }
        catch (Exception ex)
        {
            // Any exception, such as malformed JSON or a file that cannot be opened, becomes a
            // JSON result with success false and the exception message.
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }

    [McpServerTool, Description("Add a row to an existing table")]
    public static string AddRow(
        [Description("MUST be complete absolute file path to the DOCX file")] string filepath,
        [Description("Index of the table to modify (0-based)")] int tableIndex,
        [Description("Row data as JSON array of strings")] string rowDataJson,
        [Description("Position to insert at (0-based index, -1 for end)")] int position = -1)
    {
        try
        {
            var validation = ToolUtils.ValidateAbsolutePath(filepath, nameof(AddRow));
            if (!validation.IsValid) return validation.ErrorMessage!;
            
            if (!File.Exists(filepath))
                return ToolUtils.ToJson(new { success = false, error = $"File not found: {filepath}" });

            // An empty array passes this check and produces a row with no cells.
            var rowData = JsonSerializer.Deserialize<string[]>(rowDataJson);
            if (rowData == null)
                return ToolUtils.ToJson(new { success = false, error = "Invalid row data" });

            using var doc = WordprocessingDocument.Open(filepath, true);
            // Only tables that are direct children of the body are counted, which matches how
            // AddTable inserts them.
            var tables = doc.MainDocumentPart!.Document!.Body!.Elements<Table>().ToList();
            
            if (tableIndex < 0 || tableIndex >= tables.Count)
                return ToolUtils.ToJson(new { success = false, error = $"Table index {tableIndex} out of range. Total tables: {tables.Count}" });

            var table = tables[tableIndex];
            // The new row's cell count is not matched to the table's existing column count.
            var newRow = new TableRow();
            
            foreach (var cellData in rowData)
            {
                var tableCell = new TableCell(
                    new Paragraph(new Run(new Text(cellData)))
                );
                newRow.AppendChild(tableCell);
            }

            // Position counts rows only, not the table properties or grid. With three rows,
            // position 0 makes the new row the first one, and 3 or more appends it. Negative
            // values other than -1 throw when indexing and come back through the catch.
            if (position == -1)
            {
                table.AppendChild(newRow);
            }
            else
            {
                var existingRows = table.Elements<TableRow>().ToList();
                if (position < existingRows.Count)
                    table.InsertBefore(newRow, existingRows[position]);
                else
                    table.AppendChild(newRow);
            }

            doc.Save();
            return ToolUtils.ToJson(new { success = true, message = $"Row added to table {tableIndex}" });
        }
        catch (Exception ex)
        {
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }

    [McpServerTool, Description("Delete a row from a table")]
    public static string DeleteRow(
        [Description("MUST be complete absolute file path to the DOCX file")] string filepath,
        [Description("Index of the table to modify (0-based)")] int tableIndex,
        [Description("Index of the row to delete (0-based)")] int rowIndex)
    {
        try
        {
            var validation = ToolUtils.ValidateAbsolutePath(filepath, nameof(DeleteRow));
            if (!validation.IsValid) return validation.ErrorMessage!;
            
            if (!File.Exists(filepath))
                return ToolUtils.ToJson(new { success = false, error = "File not found: " + filepath });

            using var doc = WordprocessingDocument.Open(filepath, true);
            var tables = doc.MainDocumentPart!.Document!.Body!.Elements<Table>().ToList();
            
            if (tableIndex < 0 || tableIndex >= tables.Count)
                return ToolUtils.ToJson(new { success = false, error = $"Table index {tableIndex} out of range. Total tables: {tables.Count}" });

            var table = tables[tableIndex];
            var rows = table.Elements<TableRow>().ToList();
            
            if (rowIndex < 0 || rowIndex >= rows.Count)
                return ToolUtils.ToJson(new { success = false, error = $"Row index {rowIndex} out of range. Total rows: {rows.Count}" });

            // Removing a row shifts the indexes of all later rows down by one for later calls.
            rows[rowIndex].Remove();
            doc.Save();
            
            return ToolUtils.ToJson(new { success = true, message = $"Row {rowIndex} deleted from table {tableIndex}" });
        }
        catch (Exception ex)
        {
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }

    [McpServerTool, Description("Merge cells in a table row")]
    public static string MergeCells(
        [Description("MUST be complete absolute file path to the DOCX file")] string filepath,
        [Description("Index of the table to modify (0-based)")] int tableIndex,
        [Description("Index of the row containing cells to merge (0-based)")] int rowIndex,
        [Description("Index of the first cell to merge (0-based)")] int startCellIndex,
        [Description("Index of the last cell to merge (0-based)")] int endCellIndex)
    {
        try
        {
            var validation = ToolUtils.ValidateAbsolutePath(filepath, nameof(MergeCells));
            if (!validation.IsValid) return validation.ErrorMessage!;
            
            if (!File.Exists(filepath))
                return ToolUtils.ToJson(new { success = false, error = "File not found: " + filepath });

            using var doc = WordprocessingDocument.Open(filepath, true);
            var tables = doc.MainDocumentPart!.Document!.Body!.Elements<Table>().ToList();
            
            if (tableIndex < 0 || tableIndex >= tables.Count)
                return ToolUtils.ToJson(new { success = false, error = $"Table index {tableIndex} out of range" });

            var table = tables[tableIndex];
            var rows = table.Elements<TableRow>().ToList();
            
            if (rowIndex < 0 || rowIndex >= rows.Count)
                return ToolUtils.ToJson(new { success = false, error = $"Row index {rowIndex} out of range" });

            var row = rows[rowIndex];
            // Only direct cell children of the row are counted, so the cell indexes given to this
            // tool follow that same order.
            var cells = row.Elements<TableCell>().ToList();
            
            // The start index may equal the end index, which marks a single cell as a restart.
            // With four cells, start 1 and end 2 pass this check; start 2 and end 1 fail it, as
            // does any end index of 4 or more.
            if (startCellIndex < 0 || endCellIndex >= cells.Count || startCellIndex > endCellIndex)
                return ToolUtils.ToJson(new { success = false, error = "Invalid cell range" });

            // Set horizontal merge
            for (int i = startCellIndex; i <= endCellIndex; i++)
            {
                var cell = cells[i];
                // Properties are created when missing so that the merge setting has an element to
                // live in.
                if (cell.TableCellProperties == null)
                    cell.TableCellProperties = new TableCellProperties();
                
                // With start 1 and end 3, cell 1 gets Restart and cells 2 and 3 get Continue. The
                // cells stay in the row with their text, any earlier merge values on them are
                // overwritten, and cells outside the range are left unchanged.
                if (i == startCellIndex)
                    cell.TableCellProperties.HorizontalMerge = new HorizontalMerge { Val = MergedCellValues.Restart };
                else
                    cell.TableCellProperties.HorizontalMerge = new HorizontalMerge { Val = MergedCellValues.Continue };
            }

            // Nothing is written to the file until this Save; an exception thrown earlier means
            // nothing is saved.
            doc.Save();
            return ToolUtils.ToJson(new { success = true, message = $"Merged cells {startCellIndex} to {endCellIndex} in table {tableIndex}, row {rowIndex}" });
        }
        catch (Exception ex)
        {
            return ToolUtils.ToJson(new { success = false, error = ex.Message });
        }
    }
}
