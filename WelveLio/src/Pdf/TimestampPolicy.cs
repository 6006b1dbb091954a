namespace WelveLio.Pdf;

/// <summary>
/// Whether the signature gets an RFC 3161 time-stamp. Every member but <see cref="Off"/> asks for
/// one; only <see cref="Required"/> fails the signing when none comes back.
/// </summary>
public enum TimestampPolicy
{
    None,
    Off,
    Required,
    AttemptQualified,
}
