namespace OfficeMcp;

/// <summary>
/// Each call to GetDocumentStorePath creates the folder if needed and logs the chosen path.
/// </summary>
public static class DocxToolsConfig
{
    public static string GetDocumentStorePath()
    {
        // Check if custom path is set via environment variable
        var customPath = Environment.GetEnvironmentVariable("OFFICE_MCP_STORAGE_PATH");
        if (!string.IsNullOrEmpty(customPath))
        {
            Directory.CreateDirectory(customPath);
            Console.WriteLine($"[DocxToolsConfig] Using custom storage path from env: {customPath}");
            return customPath;
        }
        
        // Default to documents directory in temp folder for file-based approach
        var defaultPath = Path.Combine(Path.GetTempPath(), "office-mcp-server", "documents");
        Directory.CreateDirectory(defaultPath);
        Console.WriteLine($"[DocxToolsConfig] Using temp storage: {defaultPath}");
        return defaultPath;
    }

    public static string ResolveFilePath(string input)
    {
        // If it's an absolute path, use it as-is
        if (Path.IsPathRooted(input))
        {
            Console.WriteLine($"[DocxToolsConfig] Using absolute path: {input}");
            return input;
        }
        
        Console.WriteLine($"[DocxToolsConfig] Received filename: {input}, attempting to resolve...");
        
        // Check SolmeTec storage path first
        var solmetecStoragePath = Environment.GetEnvironmentVariable("SOLMETEC_STORAGE_PATH");
        var solmetecProjectId = Environment.GetEnvironmentVariable("SOLMETEC_PROJECT_ID");
        
        // Search order: the shared project artifacts folder, which needs both variables set, then
        // local storage, then the input unchanged.
        if (!string.IsNullOrEmpty(solmetecStoragePath) && !string.IsNullOrEmpty(solmetecProjectId))
        {
            // Storage S, project P and "a.docx" give S/P/artifacts/a.docx. Subfolders in the input
            // are kept.
            var solmetecPath = Path.Combine(solmetecStoragePath, solmetecProjectId, "artifacts", input);
            if (File.Exists(solmetecPath))
            {
                Console.WriteLine($"[DocxToolsConfig] Found in shared storage: {solmetecPath}");
                return solmetecPath;
            }
            Console.WriteLine($"[DocxToolsConfig] Not found in shared storage: {solmetecPath}");
        }
        
        // Check local storage (temp or custom)
        var storagePath = GetDocumentStorePath();
        var storageFilePath = Path.Combine(storagePath, input);
        
        if (File.Exists(storageFilePath))
        {
            Console.WriteLine($"[DocxToolsConfig] Found in storage: {storageFilePath}");
            return storageFilePath;
        }
        Console.WriteLine($"[DocxToolsConfig] Not found in storage: {storageFilePath}");
        
        // If not found, return the original path to let the tool handle the error
        Console.WriteLine($"[DocxToolsConfig] Could not resolve path, returning original: {input}");
        // The caller gets the unchanged relative name, and its own file access reports the error.
        return input;
    }
}
