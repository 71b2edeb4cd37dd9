/*
 * Keeps numbered snapshots of documents. Each save copies the current file into
 * <basePath>/versions and records a DocumentVersion. Records for all files are held in memory,
 * keyed by bare file name, and mirrored to versions/metadata.json. SaveInitialVersion stores
 * version 0 once per name, and SaveVersion adds the number after the highest existing one.
 * RestoreVersion copies a snapshot back over a target path, and CleanupOldVersions trims the
 * lowest-numbered snapshots. Every change rewrites the whole JSON file unless loading it failed;
 * in that case changes stay in memory only.
 */
using System.Text.Json;
using System.Text.Encodings.Web;

namespace OfficeMcp;

/// <summary>
/// One snapshot record. FilePath points at the copied file, and FileName is the bare name of the
/// document it was copied from.
/// </summary>
public class DocumentVersion
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string FileName { get; set; } = "";
    public int VersionNumber { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string ToolUsed { get; set; } = "";
    /// <summary>
    /// Serialized as given. After a reload from JSON, the values come back as JsonElement rather
    /// than their original types.
    /// </summary>
    public Dictionary<string, object> ToolParameters { get; set; } = new();
    public string Description { get; set; } = "";
    public long FileSize { get; set; }
    public string FilePath { get; set; } = "";
}

public class DocumentVersionManager
{
    private readonly string _versionsPath;
    private readonly string _metadataPath;
    /// <summary>
    /// Keyed by bare file name with case-sensitive matching, so same-named files in different
    /// folders share one history.
    /// </summary>
    private readonly Dictionary<string, List<DocumentVersion>> _versions = new();
    private bool _loadFailed; // metadata.json exists but could not be read, so it is not overwritten
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public DocumentVersionManager(string basePath)
    {
        _versionsPath = Path.Combine(basePath, "versions");
        // Snapshots and their index share one folder.
        _metadataPath = Path.Combine(basePath, "versions", "metadata.json");

        // Ensure version directory exists
        try
        {
            Directory.CreateDirectory(_versionsPath);
        }
        catch (Exception ex)
        {
            // Failure is only logged here; later File.Copy calls into the missing folder will
            // throw.
            Console.WriteLine($"Warning: Could not create versions directory: {ex.Message}");
        }

        LoadMetadata();
    }

    private void LoadMetadata()
    {
        if (File.Exists(_metadataPath))
        {
            try
            {
                var json = File.ReadAllText(_metadataPath);
                // Read with default options. These match what SaveMetadata writes, because no
                // naming policy is set on either side.
                var loaded = JsonSerializer.Deserialize<Dictionary<string, List<DocumentVersion>>>(json);
                if (loaded != null)
                {
                    _versions.Clear();
                    foreach (var kvp in loaded)
                    {
                        _versions[kvp.Key] = kvp.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                // The unreadable file is kept as it is: later changes stay in memory only.
                Console.WriteLine($"Error loading version metadata: {ex.Message}");
                _loadFailed = true;
            }
        }
    }

    private void SaveMetadata()
    {
        // Skipping the write keeps the unreadable file intact rather than overwriting it with a
        // partial history.
        if (_loadFailed) return;
        try
        {
            var json = JsonSerializer.Serialize(_versions, _jsonOptions);
            File.WriteAllText(_metadataPath, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error saving version metadata: {ex.Message}");
        }
    }

    public DocumentVersion SaveInitialVersion(string documentPath)
    {
        var fileName = Path.GetFileName(documentPath);
        var fileInfo = new FileInfo(documentPath);

        if (!_versions.ContainsKey(fileName))
        {
            _versions[fileName] = new List<DocumentVersion>();
        }

        // Check if version 0 already exists
        if (_versions[fileName].Any(v => v.VersionNumber == 0))
        {
            // A second call returns the stored record and does not copy again, even if the file
            // has changed since.
            return _versions[fileName].First(v => v.VersionNumber == 0);
        }

        // Create version ID with 0 version number
        var versionId = $"{Path.GetFileNameWithoutExtension(fileName)}_v0_{DateTime.UtcNow:yyyyMMddHHmmss}";
        // Snapshots always get a .docx extension, whatever the source's extension. Example:
        // "Report.docx" yields an id of the form Report_v0_yyyyMMddHHmmss in UTC.
        var versionFileName = versionId + ".docx";
        var versionFilePath = Path.Combine(_versionsPath, versionFileName);

        // Copy the original file as version 0
        File.Copy(documentPath, versionFilePath, true);

        var version = new DocumentVersion
        {
            Id = versionId,
            VersionNumber = 0, // Always 0 for initial version
            FileName = fileName,
            ToolUsed = "Initial",
            ToolParameters = new Dictionary<string, object>(),
            Description = "Original document",
            FileSize = fileInfo.Length,
            FilePath = versionFilePath
        };

        // Placed first in the list, though GetVersions sorts by number anyway.
        _versions[fileName].Insert(0, version); // Insert at beginning
        SaveMetadata();
        return version;
    }

    public DocumentVersion SaveVersion(string documentPath, string toolUsed, Dictionary<string, object> toolParameters)
    {
        var fileName = Path.GetFileName(documentPath);
        var fileInfo = new FileInfo(documentPath);
        
        if (!_versions.ContainsKey(fileName))
        {
            _versions[fileName] = new List<DocumentVersion>();
        }

        // Example: stored numbers 0, 1 and 2 give 3. An empty list gives 1, so a file never passed
        // to SaveInitialVersion starts at 1 and has no version 0.
        var versionNumber = _versions[fileName].Count == 0 ? 1 : _versions[fileName].Max(v => v.VersionNumber) + 1;
        // The timestamp is in UTC and precise only to the second.
        var versionId = $"{Path.GetFileNameWithoutExtension(fileName)}_v{versionNumber}_{DateTime.UtcNow:yyyyMMddHHmmss}";
        var versionFileName = versionId + ".docx";
        var versionFilePath = Path.Combine(_versionsPath, versionFileName);

        // Copy file to version storage
        File.Copy(documentPath, versionFilePath, true);

        var version = new DocumentVersion
        {
            Id = versionId,
            VersionNumber = versionNumber,
            FileName = fileName,
            ToolUsed = toolUsed,
            ToolParameters = toolParameters,
            Description = GenerateDescription(toolUsed, toolParameters),
            FileSize = fileInfo.Length,
            FilePath = versionFilePath
        };

        _versions[fileName].Add(version);
        SaveMetadata();
        return version;
    }

    public List<DocumentVersion> GetVersions(string fileName)
    {
        // Returns a new list with the highest number first; an unknown name gives an empty list.
        return _versions.ContainsKey(fileName) ? _versions[fileName].OrderByDescending(v => v.VersionNumber).ToList() : new List<DocumentVersion>();
    }

    public DocumentVersion? GetVersion(string fileName, int versionNumber)
    {
        if (_versions.ContainsKey(fileName))
        {
            return _versions[fileName].FirstOrDefault(v => v.VersionNumber == versionNumber);
        }
        return null;
    }

    public bool RestoreVersion(string fileName, int versionNumber, string targetPath)
    {
        var version = GetVersion(fileName, versionNumber);
        // Returns false both when no record exists and when the record's snapshot file is gone
        // from disk.
        if (version != null && File.Exists(version.FilePath))
        {
            // Overwrites targetPath. The restore itself is not recorded as a new version.
            File.Copy(version.FilePath, targetPath, true);
            return true;
        }
        return false;
    }

    private string GenerateDescription(string toolUsed, Dictionary<string, object> parameters)
    {
        // Stripping "office_" lets "office_AddTable" and "AddTable" reach the same case. Matching
        // is case-sensitive, and unknown tools fall to the default.
        var simplifiedTool = toolUsed.Replace("office_", "");
        
        switch (simplifiedTool)
        {
            case "InsertParagraph":
                // The -1 default is boxed as object, so position is compared by its text. A
                // missing key and an explicit -1 both read as "end".
                var position = parameters.GetValueOrDefault("position", -1);
                var positionText = position.ToString() == "-1" ? "end" : $"position {position}";
                var text = parameters.GetValueOrDefault("text", "").ToString();
                // Example: a 60-character text becomes its first 50 characters followed by "...".
                var textPreview = text?.Length > 50 ? text.Substring(0, 50) + "..." : text;
                return $"Inserted paragraph at {positionText}: \"{textPreview}\"";
                
            case "Initial":
                return "Original document";
                
            case "CreateDocument":
                return $"Created document with title and {parameters.GetValueOrDefault("contentParagraphs", 0)} paragraphs";
                
            case "ReplaceText":
                return $"Replaced '{parameters.GetValueOrDefault("find", "")}' with '{parameters.GetValueOrDefault("replace", "")}' ({parameters.GetValueOrDefault("replacedCount", 0)} occurrences)";
                
            case "AddTable":
                return $"Added {parameters.GetValueOrDefault("rows", "?")}x{parameters.GetValueOrDefault("columns", "?")} table";
                
            case "TrackChanges":
                // bool.ToString() gives "True", so only a value whose text is exactly that counts
                // as enabled; the string "true" reads as Disabled.
                var enabled = parameters.GetValueOrDefault("enabled", false).ToString() == "True" ? "Enabled" : "Disabled";
                return $"{enabled} track changes";
                
            case "AddComment":
                return $"Added comment by {parameters.GetValueOrDefault("author", "Unknown")} to paragraph {parameters.GetValueOrDefault("paragraphIndex", "?")}";
                
            case "DeleteComment":
                return $"Deleted comment {parameters.GetValueOrDefault("commentId", "?")}";
                
            case "AcceptRevision":
                return $"Accepted {parameters.GetValueOrDefault("revisionType", "unknown")} revision {parameters.GetValueOrDefault("revisionId", "?")}";
                
            case "RejectRevision":
                return $"Rejected {parameters.GetValueOrDefault("revisionType", "unknown")} revision {parameters.GetValueOrDefault("revisionId", "?")}";
                
            default:
                return $"Performed {simplifiedTool} operation";
        }
    }

    public void CleanupOldVersions(string fileName, int keepCount = 50)
    {
        if (_versions.ContainsKey(fileName))
        {
            // Sorting ascending on a copy means the lowest numbers, including version 0, go first.
            // Example: 55 versions numbered 0 to 54 with keepCount 50 delete numbers 0 to 4.
            var versions = _versions[fileName].OrderBy(v => v.VersionNumber).ToList();
            if (versions.Count > keepCount)
            {
                var toDelete = versions.Take(versions.Count - keepCount).ToList();
                foreach (var version in toDelete)
                {
                    try
                    {
                        if (File.Exists(version.FilePath))
                        {
                            File.Delete(version.FilePath);
                        }
                        // The record is dropped only after its file is gone or was already absent.
                        // A failed delete keeps the record, so that snapshot stays reachable.
                        _versions[fileName].Remove(version);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error deleting version {version.Id}: {ex.Message}");
                    }
                }
                // Saved once after the loop, even when some deletions failed.
                SaveMetadata();
            }
        }
    }
}
