using System.Text.Json;

namespace WelveLio;

/// <summary>
/// Path is the full location on disk and FileName is its last segment. Both change together on
/// rename.
/// </summary>
public sealed record SignedRecord(Guid Id, string FileName, string Signer, DateTime SignedAt,
                                  int SignatureCount, bool Verified, string Path);

/// <summary>The documents you signed on this computer.</summary>
public sealed class DocumentHistory
{
    private readonly string _file;
    public event Action? Changed;
    public List<SignedRecord> Records { get; private set; } = new();
    /// <summary>
    /// Records are newest first, and at most this many are kept.
    /// </summary>
    private const int Limit = 40;

    public DocumentHistory()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveLio");
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, "history.json");
        Load();
    }

    public DocumentHistory(string file) { _file = file; Load(); }

    public void Add(string path, string signer, int signatureCount, bool verified)
    {
        Records.Insert(0, new SignedRecord(Guid.NewGuid(), Path.GetFileName(path), signer, DateTime.Now, signatureCount, verified, path));
        // Records beyond the limit are dropped from the end, which holds the oldest.
        if (Records.Count > Limit) Records.RemoveRange(Limit, Records.Count - Limit);
        Save();
        Changed?.Invoke();
    }

    public void Remove(SignedRecord record)
    {
        // Records are matched by Id, because a rename replaces the instance with a copy.
        Records.RemoveAll(r => r.Id == record.Id);
        Save();
        Changed?.Invoke();
    }

    /// <summary>Deletes the signed file itself.</summary>
    /// Returns false if the file could not be deleted so the caller can show an error.
    /// The record is only removed from history after a successful delete.
    public bool DeleteFile(SignedRecord record)
    {
        try
        {
            // An empty path or an already missing file counts as deleted, so the record is still
            // removed.
            if (record.Path is { Length: > 0 } p && File.Exists(p)) File.Delete(p);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        Remove(record);
        return true;
    }

    /// <summary>Renaming only ever changes the file's own name, never its place on disk.</summary>
    /// An empty name leaves everything untouched and returns Empty.
    public enum RenameResult { Renamed, Empty, Exists, Failed }

    /// <summary>Returns the file name with the user's ".pdf" suffix removed — the inverse side of
    /// <see cref="RenamedFileName"/>, for filling an editor.</summary>
    public static string EditableName(string fileName)
        => fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? fileName[..^4] : fileName;

    public RenameResult Rename(SignedRecord record, string typed)
    {
        // An unusable name returns before the disk is touched.
        if (RenamedFileName(typed) is not { } name) return RenameResult.Empty;
        if (record.Path is not { Length: > 0 } p || !File.Exists(p)) return RenameResult.Failed;
        if (Path.GetDirectoryName(p) is not { Length: > 0 } directory) return RenameResult.Failed;
        // Seeing the name you already have is not a collision, even with different letter case.
        if (name == Path.GetFileName(p)) return RenameResult.Renamed;
        var destination = Path.Combine(directory, name);
        // On a case-insensitive file system a case-only change such as "report.pdf" to
        // "Report.pdf" names the same file. That must not count as Exists.
        var sameFile = string.Equals(destination, p, StringComparison.OrdinalIgnoreCase);
        if ((File.Exists(destination) || Directory.Exists(destination)) && !sameFile)
            return RenameResult.Exists;
        // On any failure the record is left as it was.
        try { File.Move(p, destination); }
        catch { return RenameResult.Failed; }

        // If the record left the list meanwhile, the file is still renamed and Renamed is
        // returned.
        var index = Records.FindIndex(r => r.Id == record.Id);
        if (index >= 0)
        {
            Records[index] = record with { FileName = name, Path = destination };
            Save();
            Changed?.Invoke();
        }
        return RenameResult.Renamed;
    }

    /// <summary>What the user's one-line name becomes on disk: whitespace trimmed, a pasted
    /// ".pdf" taken off before it can be added on the end, and the path separators that would
    /// otherwise smuggle the file out of its folder turned into hyphens. <c>null</c> when nothing
    /// usable is left — renaming to nothing is not renaming.</summary>
    public static string? RenamedFileName(string typed)
    {
        // Example: " a/b:c.PDF " becomes "a-b-c", then "a-b-c.pdf".
        var trimmed = typed.Trim().Replace('/', '-').Replace('\\', '-').Replace(':', '-');
        if (trimmed.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed[..^4].Trim();
        // A leading dot would leave a hidden file or a bare ".pdf".
        if (trimmed.Length == 0 || trimmed.StartsWith('.')) return null;
        // The stem is capped at 180 characters, so the result is at most 184.
        if (trimmed.Length > 180) trimmed = trimmed[..180];
        return trimmed + ".pdf";
    }

    public void Clear()
    {
        Records = new List<SignedRecord>();
        Save();
        Changed?.Invoke();
    }

    /// <summary>
    /// A missing or corrupt file starts an empty history, which the next Save writes over.
    /// </summary>
    private void Load()
    {
        try
        {
            if (File.Exists(_file))
                Records = JsonSerializer.Deserialize<List<SignedRecord>>(File.ReadAllText(_file)) ?? new();
        }
        catch { Records = new(); }
    }

    private void Save()
    {
        // Write failures are dropped, and the in-memory list stays current for the session.
        try { File.WriteAllText(_file, JsonSerializer.Serialize(Records)); } catch { /* harmless */ }
    }
}
