/*
 * Keeps an in-memory catalog of stored documents keyed by document id, mirrored to
 * metadata/documents.json under the base path, plus a second index from session-scoped, lowercased
 * file names to ids. The constructor loads the JSON file once. CreateDocument, DeleteDocument and
 * the public SaveMetadata each update both dictionaries and then rewrite the whole file. Name
 * lookups go through GetMappingKey, so a name is found only when both the session and the bare
 * file name match, with case ignored.
 */
using System.Text.Json;
using System.Text.Encodings.Web;

namespace OfficeMcp;

public class DocumentMetadataManager
{
    private readonly string _metadataPath;
    /// <summary>
    /// Primary store mapping document id to metadata; this whole dictionary is what gets serialized
    /// to documents.json.
    /// </summary>
    private readonly Dictionary<string, DocumentMetadata> _documents = new();
    /// <summary>
    /// Entries are built by GetMappingKey. A later document with the same key overwrites the
    /// earlier entry, so a name leads to the most recently indexed id.
    /// </summary>
    private readonly Dictionary<string, string> _nameToIdMapping = new(); // fileName+sessionId -> documentId
    private bool _loadFailed; // documents.json exists but could not be read, so it is not overwritten
    /// <summary>
    /// Relaxed escaping writes non-ASCII characters unescaped, output is indented, and null
    /// properties such as an unset SessionId or UserId are left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public DocumentMetadataManager(string basePath)
    {
        // The file lives at <basePath>/metadata/documents.json. Its folder is created up front so
        // SaveMetadata can write without checking.
        _metadataPath = Path.Combine(basePath, "metadata", "documents.json");
        var directory = Path.GetDirectoryName(_metadataPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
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
                // The file holds the id-keyed dictionary as SaveMetadata writes it. A JSON literal
                // null deserializes to null, which leaves the manager empty without setting
                // _loadFailed.
                var loaded = JsonSerializer.Deserialize<Dictionary<string, DocumentMetadata>>(json);
                if (loaded != null)
                {
                    _documents.Clear();
                    _nameToIdMapping.Clear();

                    foreach (var kvp in loaded)
                    {
                        _documents[kvp.Key] = kvp.Value;
                        // Rebuild name mapping with SaveMetadata's rule: FileName when set, else
                        // OriginalFileName.
                        var mappingName = string.IsNullOrEmpty(kvp.Value.FileName) ? kvp.Value.OriginalFileName : kvp.Value.FileName;
                        var mappingKey = GetMappingKey(kvp.Value.SessionId, mappingName);
                        // When two stored entries share a session and a lowercased name, the one
                        // enumerated last keeps the key.
                        _nameToIdMapping[mappingKey] = kvp.Key;
                    }
                }
            }
            catch (Exception ex)
            {
                // An unreadable or invalid file leaves the manager empty and is kept as it is: later
                // changes stay in memory only.
                Console.WriteLine($"Error loading document metadata: {ex.Message}");
                _loadFailed = true;
            }
        }
    }

    private void SaveMetadata()
    {
        // After a failed load, memory holds only changes made since startup, so writing it would
        // replace the unreadable file's contents.
        if (_loadFailed) return;
        try
        {
            var json = JsonSerializer.Serialize(_documents, _jsonOptions);
            File.WriteAllText(_metadataPath, json);
        }
        catch (Exception ex)
        {
            // Write errors are only logged. The in-memory change stands, so memory and disk can
            // differ until the next successful save.
            Console.WriteLine($"Error saving document metadata: {ex.Message}");
        }
    }

    /// <summary>
    /// Example: sessionId "s1" and "C:/in/Report.DOCX" give "s1:report.docx", and a null or empty
    /// sessionId gives "global:report.docx". Directory parts are dropped, so same-named files in
    /// different folders share a key.
    /// </summary>
    private string GetMappingKey(string? sessionId, string fileName)
    {
        var normalizedFileName = Path.GetFileName(fileName).ToLowerInvariant();
        return string.IsNullOrEmpty(sessionId)
            ? $"global:{normalizedFileName}"
            : $"{sessionId}:{normalizedFileName}";
    }

    public DocumentMetadata CreateDocument(string originalFileName, string? sessionId = null, string? userId = null)
    {
        // The id also forms the stored file name, so StoragePath is unique per document.
        var documentId = Guid.NewGuid().ToString();
        var storageFileName = $"{documentId}.docx"; // Always store as .docx

        // FileName and FileSize keep their defaults here, so the name index uses originalFileName
        // until the public SaveMetadata overload is called with FileName set.
        var metadata = new DocumentMetadata
        {
            DocumentId = documentId,
            OriginalFileName = Path.GetFileName(originalFileName),
            OriginalPath = originalFileName,
            SessionId = sessionId,
            UserId = userId,
            StoragePath = storageFileName,
            UploadedAt = DateTime.UtcNow
        };

        _documents[documentId] = metadata;

        // Map both the original name and any variations
        var mappingKey = GetMappingKey(sessionId, originalFileName);
        // A second document with the same name in the same session takes over this mapping, though
        // both stay in _documents.
        _nameToIdMapping[mappingKey] = documentId;

        SaveMetadata();
        return metadata;
    }

    public DocumentMetadata? GetDocumentById(string documentId)
    {
        return _documents.TryGetValue(documentId, out var metadata) ? metadata : null;
    }

    public DocumentMetadata? GetDocumentByName(string fileName, string? sessionId = null)
    {
        // With no sessionId, only documents created without a session are found.
        var mappingKey = GetMappingKey(sessionId, fileName);

        if (_nameToIdMapping.TryGetValue(mappingKey, out var documentId))
        {
            return GetDocumentById(documentId);
        }

        return null;
    }

    /// <summary>
    /// Compares session ids exactly and case-sensitively, and returns the newest upload first.
    /// </summary>
    public List<DocumentMetadata> GetDocumentsBySession(string sessionId)
    {
        return _documents.Values
            .Where(d => d.SessionId == sessionId)
            .OrderByDescending(d => d.UploadedAt)
            .ToList();
    }

    public bool DeleteDocument(string documentId)
    {
        if (_documents.TryGetValue(documentId, out var metadata))
        {
            _documents.Remove(documentId);

            // Remove name mapping, unless the name now leads to a newer document
            var mappingKey = GetMappingKey(metadata.SessionId, metadata.OriginalFileName);
            if (_nameToIdMapping.GetValueOrDefault(mappingKey) == documentId)
                _nameToIdMapping.Remove(mappingKey);

            SaveMetadata();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Inserts or replaces by DocumentId, then indexes by FileName when it is set, else by
    /// OriginalFileName, the same rule LoadMetadata uses. A key for an earlier name of the same
    /// document stays in the index.
    /// </summary>
    public void SaveMetadata(DocumentMetadata metadata)
    {
        _documents[metadata.DocumentId] = metadata;

        // Update name mapping
        if (!string.IsNullOrEmpty(metadata.FileName))
        {
            var mappingKey = GetMappingKey(metadata.SessionId, metadata.FileName);
            _nameToIdMapping[mappingKey] = metadata.DocumentId;
        }
        else if (!string.IsNullOrEmpty(metadata.OriginalFileName))
        {
            var mappingKey = GetMappingKey(metadata.SessionId, metadata.OriginalFileName);
            _nameToIdMapping[mappingKey] = metadata.DocumentId;
        }

        // Calls the private parameterless overload, which persists the full dictionary.
        SaveMetadata();
    }
}
