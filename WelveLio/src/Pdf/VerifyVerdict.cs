namespace WelveLio.Pdf;

/// <summary>The overall verdict on a document's signatures; see <see cref="VerifyVerdicts.Of"/>.</summary>
public enum VerifyVerdict
{
    Ok,
    ChangedAfter,
    Untrusted,
    Problem,
}
