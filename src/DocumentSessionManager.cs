/*
 * Tracks per-session document folders in memory. DocumentSessionManager maps session ids to
 * DocumentSession objects and creates each one on first use under <base>/<sessionId>/documents.
 * DocumentSession maps document names to file paths. Uploads are written into the session folder
 * and registered, while shared documents are registered by their existing path without copying.
 * Each access through GetOrCreateSession refreshes LastAccessed, and CleanupExpiredSessions
 * removes sessions idle for over an hour and deletes their non-shared files.
 */
namespace OfficeMcp;

public class DocumentSessionManager
{
    private readonly string _baseStoragePath;
    /// <summary>
    /// Guarded by locking on the dictionary itself in GetOrCreateSession and
    /// CleanupExpiredSessions. The DocumentSession objects it holds have no lock of their own.
    /// </summary>
    private readonly Dictionary<string, DocumentSession> _sessions;
    /// <summary>
    /// Compared against LastAccessed. Example: a session last touched at 10:00 is removed by a
    /// cleanup run after 11:00.
    /// </summary>
    private readonly TimeSpan _sessionTimeout = TimeSpan.FromHours(1);

    public DocumentSessionManager(string baseStoragePath)
    {
        _baseStoragePath = baseStoragePath;
        _sessions = new Dictionary<string, DocumentSession>();
        
        // Ensure base storage directory exists
        Directory.CreateDirectory(_baseStoragePath);
    }

    public DocumentSession GetOrCreateSession(string sessionId)
    {
        lock (_sessions)
        {
            // Construction creates the session folder, so a sessionId that leads out of the base
            // folder throws ArgumentException here, before anything is stored.
            if (!_sessions.TryGetValue(sessionId, out var session))
            {
                session = new DocumentSession(sessionId, _baseStoragePath);
                _sessions[sessionId] = session;
            }
            
            // Refreshed on every lookup, including for existing sessions; this is what keeps
            // active sessions out of cleanup.
            session.UpdateLastAccessed();
            return session;
        }
    }

    public async Task<string> UploadDocument(string sessionId, string documentName, byte[] content)
    {
        // Called first so that the session folder exists before the file is written into it.
        var session = GetOrCreateSession(sessionId);
        // The file does not exist yet, so its path is laid out as DocumentSession does:
        // <base>/<sessionId>/documents/<name>.
        var documentPath = DocumentSession.PathInside(Path.Combine(_baseStoragePath, sessionId, "documents"), documentName);
        
        // An existing file of the same name is overwritten.
        await File.WriteAllBytesAsync(documentPath, content);
        // Registration happens only after the write completes. If the write throws, the session
        // gets no entry for this name.
        session.RegisterDocument(documentName, documentPath);
        
        // Returns the name, not the path; GetDocumentPath turns it back into a path.
        return documentName;
    }

    public void RegisterSharedDocument(string sessionId, string documentName, string sharedPath)
    {
        var session = GetOrCreateSession(sessionId);
        
        // Verify the file exists
        if (!File.Exists(sharedPath))
        {
            // The session was already created or refreshed above, so it remains even when the file
            // is missing.
            throw new FileNotFoundException($"Shared document not found: {sharedPath}");
        }
        
        // Register it in the session without copying
        session.RegisterDocument(documentName, sharedPath, isShared: true);
    }

    public string GetDocumentPath(string sessionId, string documentName)
    {
        var session = GetOrCreateSession(sessionId);
        // Asking about an unknown session creates an empty one before the lookup throws
        // FileNotFoundException.
        return session.GetDocumentPath(documentName);
    }

    public void CleanupExpiredSessions()
    {
        lock (_sessions)
        {
            // Materialized with ToList before the loop, because removing from a dictionary while
            // enumerating it would throw.
            var expiredSessionIds = _sessions
                .Where(kvp => DateTime.UtcNow - kvp.Value.LastAccessed > _sessionTimeout)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var sessionId in expiredSessionIds)
            {
                if (_sessions.TryGetValue(sessionId, out var session))
                {
                    // Deletes the session's non-shared files before its entry is dropped.
                    session.Cleanup();
                    _sessions.Remove(sessionId);
                }
            }
        }
    }
}

public class DocumentSession
{
    public string SessionId { get; }
    public DateTime LastAccessed { get; private set; }
    
    private readonly string _sessionPath;
    private readonly Dictionary<string, DocumentInfo> _documents = new();
    
    public DocumentSession(string sessionId, string baseStoragePath)
    {
        SessionId = sessionId;
        // Layout is <base>/<sessionId>/documents, with sessionId used as a path segment as given;
        // one that leads out of the base folder is refused.
        _sessionPath = PathInside(baseStoragePath, Path.Combine(sessionId, "documents"));
        
        // Ensure session directory exists
        Directory.CreateDirectory(_sessionPath);
        
        UpdateLastAccessed();
    }

    public void UpdateLastAccessed()
    {
        LastAccessed = DateTime.UtcNow;
    }

    public void RegisterDocument(string documentName, string path, bool isShared = false)
    {
        // A repeated name replaces the earlier entry, and the older file is not deleted.
        _documents[documentName] = new DocumentInfo
        {
            Name = documentName,
            Path = path,
            IsShared = isShared,
            UploadedAt = DateTime.UtcNow
        };
    }

    public string GetDocumentPath(string documentName)
    {
        // Registered names are returned without checking that the file still exists.
        if (_documents.TryGetValue(documentName, out var docInfo))
        {
            return docInfo.Path;
        }
        
        // Check if document exists in session directory
        var potentialPath = PathInside(_sessionPath, documentName);
        // Files that reached the folder some other way are picked up on demand and registered as
        // non-shared, so Cleanup will delete them.
        if (File.Exists(potentialPath))
        {
            RegisterDocument(documentName, potentialPath);
            return potentialPath;
        }
        
        throw new FileNotFoundException($"Document not found in session: {documentName}");
    }

    /// <summary>
    /// Combines folder and name, refusing a name such as "../x.docx" or an absolute path whose
    /// result is not below the folder.
    /// </summary>
    internal static string PathInside(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        // The trailing separator stops a sibling such as base/s1x from matching base/s1. Example:
        // folder "/data" and name "../x.docx" resolve to "/x.docx", which does not start with
        // "/data/", so ArgumentException is thrown. The comparison is case-sensitive.
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal))
            throw new ArgumentException($"Path leaves its folder: {name}", nameof(name));
        // Returns the combined path, not the full one, so a relative folder yields a relative
        // path.
        return path;
    }

    public IEnumerable<string> GetDocumentNames()
    {
        // First return registered documents
        var registeredDocs = _documents.Keys;
        
        // Then check the session directory for any other documents
        var docsInDirectory = Directory.Exists(_sessionPath) 
            ? Directory.GetFiles(_sessionPath)
                .Select(Path.GetFileName)
                .Where(name => name?.EndsWith(".docx") == true || name?.EndsWith(".xlsx") == true || name?.EndsWith(".pptx") == true)
                .Cast<string>()
            : Enumerable.Empty<string>();
        
        // Extensions in the folder are matched case-sensitively, so a file named "A.DOCX" appears
        // only if it is registered.
        return registeredDocs.Union(docsInDirectory).Distinct();
    }

    public void Cleanup()
    {
        // Clean up any temporary or non-shared files
        foreach (var doc in _documents.Values.Where(d => !d.IsShared))
        {
            try
            {
                if (File.Exists(doc.Path))
                {
                    File.Delete(doc.Path);
                }
            }
            catch
            {
                // Ignore cleanup errors
            }
        }
        
        // Clean up session directory if empty
        try
        {
            // The folder is removed only when nothing is left in it, so any files not deleted
            // above keep it in place.
            if (Directory.Exists(_sessionPath) && !Directory.EnumerateFileSystemEntries(_sessionPath).Any())
            {
                Directory.Delete(_sessionPath);
            }
        }
        catch
        {
            // Ignore cleanup errors
        }
    }

    /// <summary>
    /// Per-name record. IsShared marks files the session does not own, which Cleanup must not
    /// delete.
    /// </summary>
    private class DocumentInfo
    {
        public required string Name { get; set; }
        public required string Path { get; set; }
        public bool IsShared { get; set; }
        public DateTime UploadedAt { get; set; }
    }
}
