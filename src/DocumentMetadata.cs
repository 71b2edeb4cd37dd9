namespace OfficeMcp;

/// <summary>
/// One stored document's record. It is written as a value in documents.json, keyed by DocumentId.
/// </summary>
public class DocumentMetadata
{
    public string DocumentId { get; set; } = Guid.NewGuid().ToString();
    public string OriginalFileName { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public string? SessionId { get; set; } // Optional - for session-based storage
    public string? UserId { get; set; } // Optional - for user-based storage
    public DateTime UploadedAt { get; set; } = DateTime.UtcNow;
    public long FileSize { get; set; }
    public string StoragePath { get; set; } = ""; // Relative to storage root
    public bool IsLocalFile { get; set; } // True if this references external file
    public string FileName { get; set; } = ""; // Stored filename (for compatibility)
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
