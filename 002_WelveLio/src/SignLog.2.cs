using System.Text;

namespace WelveLio;

/// <summary>
/// Local sign log. Off by default, written only while recording, and trimmed
/// to its most recent part once it grows past twice the cap.
/// </summary>
public static class SignLog
{
    /// <summary>
    /// Serialises the append and the trim, so a trim cannot run halfway through another write.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// The file may grow to twice this size before trimming; then the last 256,000 bytes are kept.
    /// </summary>
    private const int ByteCap = 256_000;

    /// True the moment diagnostics are switched on, so the next sign records too.
    public static bool IsRecording { get; set; }

    /// <summary>
    /// Creates the folder on every access, so Read and Clear never fail on a missing directory.
    /// </summary>
    public static string Path
    {
        get
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveLio");
            Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "welvelio-sign.log");
        }
    }

    public static void Line(string message)
    {
        // Messages sent while not recording are dropped, not buffered.
        if (!IsRecording) return;
        // UTC timestamps in round-trip form (O) sort as text in time order.
        var line = $"{DateTime.UtcNow:O} {message}{Environment.NewLine}";
        lock (Gate)
        {
            // Unlike Read and Clear, I/O errors here are not caught and reach the caller.
            File.AppendAllText(Path, line, Encoding.UTF8);
            TrimIfNeeded();
        }
    }

    public static string Read()
    {
        try { return File.Exists(Path) ? File.ReadAllText(Path, Encoding.UTF8) : ""; }
        catch { return ""; }
    }

    public static void Clear()
    {
        try { File.Delete(Path); } catch { }
    }

    private static void TrimIfNeeded()
    {
        var info = new FileInfo(Path);
        // For example, at 512,001 bytes the file is trimmed down to its last 256,000.
        if (!info.Exists || info.Length <= ByteCap * 2) return;
        var bytes = File.ReadAllBytes(Path);
        // The cut is made on a byte boundary, so the first kept line, or a multi-byte UTF-8
        // character, may be partly cut off.
        File.WriteAllBytes(Path, bytes.AsSpan(Math.Max(0, bytes.Length - ByteCap)).ToArray());
    }
}
