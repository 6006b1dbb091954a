namespace WelveLio.Win;

/// <summary>
/// One PDF in a batch run: where it came from, the working copy the pipeline handles, its
/// state, and where the signed copy was written or why it failed.
/// </summary>
public sealed class BatchItem
{
    /// <summary>
    /// Origin and Working are fixed at creation; only State, SignedPath and Error change during a
    /// run.
    /// </summary>
    public required string Origin { get; init; }
    public required string Working { get; init; }
    public BatchState State { get; set; }
    /// <summary>Where the signed copy was written.</summary>
    public string? SignedPath { get; set; }
    public string? Error { get; set; }
}
