/*
 * Shared helpers for tools: compact JSON serialization with relaxed escaping, and a
 * fully-qualified path check that returns a ready-made JSON error when the check fails.
 */
using System.Text.Json;
using System.Text.Encodings.Web;

namespace OfficeMcp.Utils;

public static class ToolUtils
{
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false
    };

    public static string ToJson(object obj)
    {
        return JsonSerializer.Serialize(obj, _jsonOptions);
    }

    public static (bool IsValid, string? ErrorMessage) ValidateAbsolutePath(string filepath, string toolName)
    {
        // Log the path for debugging
        Console.Error.WriteLine($"[{toolName}] Received filepath: {filepath}");
        // Diagnostics go to stderr so they stay apart from anything written to stdout.
        Console.Error.WriteLine($"[{toolName}] Current directory: {Directory.GetCurrentDirectory()}");
        Console.Error.WriteLine($"[{toolName}] Is fully qualified: {Path.IsPathFullyQualified(filepath)}");
        
        // Unlike IsPathRooted, this rejects forms such as "C:file.docx" and "\file.docx" on
        // Windows.
        if (!Path.IsPathFullyQualified(filepath))
        {
            // The error is returned as serialized JSON rather than thrown, so it can be passed
            // back as-is.
            return (false, ToJson(new { success = false, error = $"ABSOLUTE PATH REQUIRED: '{filepath}' is not a complete absolute path. Please provide the full path like '/Users/name/Documents/file.docx' or 'C:\\Users\\name\\Documents\\file.docx', not just a filename." }));
        }
        return (true, null);
    }
}
