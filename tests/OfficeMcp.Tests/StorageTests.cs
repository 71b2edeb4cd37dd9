/*
 * Exercises the session, version, metadata and configuration storage classes against real files in
 * a temporary folder. Results are read back from disk or from a freshly built manager to show what
 * persists across instances. Each area also has refusal cases: names that climb out of their
 * folder, unknown names, versions and ids, and stored history files that cannot be parsed.
 */
namespace OfficeMcp.Tests;

/// <summary>
/// Jobs 18 to 21: the public storage classes that a caller uses directly, each in its own temp
/// folder.
/// </summary>
public class StorageTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own fresh temporary
    /// folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("officemcp-storage-").FullName;

    [Fact]
    public async Task Sessions_UploadRegisterFindListAndCleanup()
    {
        var manager = new DocumentSessionManager(_dir);
        var shared = Path.Combine(_dir, "shared.docx");
        File.WriteAllText(shared, "shared");

        // The upload returns the name it stored the file under; the asserts below show the layout
        // base, then session id, then documents, then the name.
        Assert.Equal("a.docx", await manager.UploadDocument("s1", "a.docx", [1, 2]));
        await manager.UploadDocument("s1", "b.docx", [3]);
        // A shared document is registered by path only: GetDocumentPath hands back its original
        // location, and Cleanup later deletes the uploads but leaves this file in place.
        manager.RegisterSharedDocument("s1", "team.docx", shared);

        var uploaded = Path.Combine(_dir, "s1", "documents", "a.docx");
        Assert.Equal(uploaded, manager.GetDocumentPath("s1", "a.docx"));
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(uploaded));
        Assert.Equal(shared, manager.GetDocumentPath("s1", "team.docx"));
        var session = manager.GetOrCreateSession("s1");
        Assert.Equal(["a.docx", "b.docx", "team.docx"], session.GetDocumentNames().Order());

        session.Cleanup();
        Assert.False(File.Exists(uploaded));
        Assert.False(File.Exists(Path.Combine(_dir, "s1", "documents", "b.docx")));
        Assert.True(File.Exists(shared));
    }

    [Fact]
    public async Task Sessions_NamesLeadingOutOfTheirFolder_AreRefused()
    {
        var manager = new DocumentSessionManager(Path.Combine(_dir, "base"));
        var outside = Path.Combine(_dir, "outside.docx");
        File.WriteAllText(outside, "keep");

        // The two ../ steps would climb out of the session folder, so the upload must throw
        // ArgumentException and write nothing into the base folder.
        await Assert.ThrowsAsync<ArgumentException>(() => manager.UploadDocument("s1", "../../escape.docx", [1]));
        Assert.False(File.Exists(Path.Combine(_dir, "base", "escape.docx")));
        Assert.Throws<ArgumentException>(() => manager.GetDocumentPath("s1", outside));
        // A session id containing ../ is refused before any folder is made, so no s2 folder
        // appears beside base.
        Assert.Throws<ArgumentException>(() => manager.GetOrCreateSession("../s2"));
        Assert.False(Directory.Exists(Path.Combine(_dir, "s2")));

        manager.GetOrCreateSession("s1").Cleanup();
        Assert.True(File.Exists(outside));
    }

    [Fact]
    public void Versions_SaveListRestoreReloadAndPrune()
    {
        var document = Path.Combine(_dir, "report.docx");
        File.WriteAllText(document, "original");
        var manager = new DocumentVersionManager(_dir);

        manager.SaveInitialVersion(document);
        File.WriteAllText(document, "edited");
        // The tool name and its parameters become the version description, as the expected strings
        // below show.
        manager.SaveVersion(document, "office_InsertParagraph", new() { ["position"] = 2, ["text"] = "Hi" });
        manager.SaveVersion(document, "office_ReplaceText", new() { ["find"] = "a", ["replace"] = "b", ["replacedCount"] = 3 });

        var versions = manager.GetVersions("report.docx");
        // Versions come back newest first: 2, 1, then the initial version 0.
        Assert.Equal([2, 1, 0], versions.Select(v => v.VersionNumber));
        Assert.Equal(["Replaced 'a' with 'b' (3 occurrences)", "Inserted paragraph at position 2: \"Hi\"", "Original document"],
            versions.Select(v => v.Description));

        // Version 0 was taken before the file was edited, so restoring it brings back the text
        // "original".
        Assert.True(manager.RestoreVersion("report.docx", 0, document));
        Assert.Equal("original", File.ReadAllText(document));

        // A second manager on the same folder must read back the same numbers, descriptions and
        // file paths from the history on disk.
        var reloaded = new DocumentVersionManager(_dir);
        Assert.Equal(versions.Select(v => (v.VersionNumber, v.Description, v.FilePath)),
            reloaded.GetVersions("report.docx").Select(v => (v.VersionNumber, v.Description, v.FilePath)));

        // Keeping 1 version leaves only the newest, number 2, and its copy is the only .docx left
        // in the versions folder.
        reloaded.CleanupOldVersions("report.docx", 1);
        Assert.Equal([2], reloaded.GetVersions("report.docx").Select(v => v.VersionNumber));
        Assert.Equal([versions[0].FilePath], Directory.GetFiles(Path.Combine(_dir, "versions"), "*.docx"));
    }

    [Fact]
    public void Metadata_FindUpdateReloadAndDelete()
    {
        var manager = new DocumentMetadataManager(_dir);
        var created = manager.CreateDocument("/in/Report.docx", "s1");
        manager.SaveMetadata(new DocumentMetadata { DocumentId = "stored-id", FileName = "stored.docx", OriginalFileName = "orig.docx", SessionId = "s1" });

        // Assert.Same shows that lookups return the very object that CreateDocument made.
        Assert.Same(created, manager.GetDocumentById(created.DocumentId));
        // Name lookups ignore case and are limited to the given session, so the same name in s2
        // finds nothing.
        Assert.Same(created, manager.GetDocumentByName("REPORT.DOCX", "s1"));
        Assert.Null(manager.GetDocumentByName("Report.docx", "s2"));
        Assert.Equal(new[] { created.DocumentId, "stored-id" }.Order(), manager.GetDocumentsBySession("s1").Select(d => d.DocumentId).Order());
        Assert.Empty(manager.GetDocumentsBySession("s2"));

        var reloaded = new DocumentMetadataManager(_dir);
        // After reloading, the record is still found by the file-name part of the path given to
        // CreateDocument, in another case.
        Assert.Equal(created.DocumentId, reloaded.GetDocumentByName("report.docx", "s1")?.DocumentId);
        Assert.Equal("stored-id", reloaded.GetDocumentByName("stored.docx", "s1")?.DocumentId);

        Assert.True(reloaded.DeleteDocument(created.DocumentId));
        Assert.Null(reloaded.GetDocumentById(created.DocumentId));
        // A third manager also misses the id, so the deletion reached disk and not only memory.
        Assert.Null(new DocumentMetadataManager(_dir).GetDocumentById(created.DocumentId));

        // Two records share one name in one session; after the older is deleted, the name must
        // still resolve to the newer record.
        var older = reloaded.CreateDocument("same.docx", "s1");
        var newer = reloaded.CreateDocument("same.docx", "s1");
        Assert.True(reloaded.DeleteDocument(older.DocumentId));
        Assert.Same(newer, reloaded.GetDocumentByName("same.docx", "s1"));
    }

    [Fact]
    public void UnreadableHistoryAndRecords_AreNotOverwritten()
    {
        var document = Path.Combine(_dir, "report.docx");
        File.WriteAllText(document, "original");
        var files = new[] { Path.Combine(_dir, "versions", "metadata.json"), Path.Combine(_dir, "metadata", "documents.json") };
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Writes truncated JSON into both history files so that neither can be parsed.
            File.WriteAllText(file, "{\"cut off");
        }

        new DocumentVersionManager(_dir).SaveVersion(document, "office_ReplaceText", new());
        new DocumentMetadataManager(_dir).CreateDocument("a.docx", "s1");

        // Both calls above must run without throwing, and each file must still hold exactly the
        // broken text afterwards.
        Assert.All(files, file => Assert.Equal("{\"cut off", File.ReadAllText(file)));
    }

    [Fact]
    public void Config_StoragePathAndResolveOrder()
    {
        string[] names = ["OFFICE_MCP_STORAGE_PATH", "SOLMETEC_STORAGE_PATH", "SOLMETEC_PROJECT_ID"];
        // Environment variables are process-wide, so the old values are saved here and put back in
        // finally.
        var saved = names.Select(Environment.GetEnvironmentVariable).ToArray();
        try
        {
            var store = Path.Combine(_dir, "store");
            var artifacts = Path.Combine(_dir, "shared", "p1", "artifacts");
            Environment.SetEnvironmentVariable(names[0], store);
            Environment.SetEnvironmentVariable(names[1], Path.Combine(_dir, "shared"));
            Environment.SetEnvironmentVariable(names[2], "p1");

            // The first variable sets the store path directly, and reading it creates the folder.
            Assert.Equal(store, DocxToolsConfig.GetDocumentStorePath());
            Assert.True(Directory.Exists(store));
            Directory.CreateDirectory(artifacts);
            foreach (var file in new[] { Path.Combine(artifacts, "a.docx"), Path.Combine(store, "a.docx"), Path.Combine(store, "b.docx") })
                File.WriteAllText(file, "x");

            Assert.Equal("/abs/a.docx", DocxToolsConfig.ResolveFilePath("/abs/a.docx"));
            // a.docx exists both in the store and under the second variable's path, the third
            // variable's value, then artifacts; the artifacts copy wins, so that folder is
            // searched first.
            Assert.Equal(Path.Combine(artifacts, "a.docx"), DocxToolsConfig.ResolveFilePath("a.docx"));
            Assert.Equal(Path.Combine(store, "b.docx"), DocxToolsConfig.ResolveFilePath("b.docx"));
            // A name found nowhere comes back unchanged instead of raising an error.
            Assert.Equal("c.docx", DocxToolsConfig.ResolveFilePath("c.docx"));
        }
        finally
        {
            for (var i = 0; i < names.Length; i++)
                Environment.SetEnvironmentVariable(names[i], saved[i]);
        }
    }

    [Fact]
    public void UnknownNamesVersionsAndIds_AreRefused()
    {
        var sessions = new DocumentSessionManager(_dir);
        // Unknown names and missing shared files raise FileNotFoundException, while restoring an
        // unknown version and deleting an unknown id return false.
        Assert.Throws<FileNotFoundException>(() => sessions.GetDocumentPath("s1", "none.docx"));
        Assert.Throws<FileNotFoundException>(() => sessions.RegisterSharedDocument("s1", "x.docx", Path.Combine(_dir, "missing.docx")));

        Assert.False(new DocumentVersionManager(_dir).RestoreVersion("report.docx", 7, Path.Combine(_dir, "out.docx")));
        Assert.False(new DocumentMetadataManager(_dir).DeleteDocument("no-such-id"));
    }
}
