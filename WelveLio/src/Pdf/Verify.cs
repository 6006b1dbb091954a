/*
 * Holds the result of checking one signature, plus a helper that converts its timestamps to local
 * time for display. IsTrustworthy combines three of the flags; whole-document coverage and chain
 * trust are left to the verdict logic.
 */
namespace WelveLio.Pdf;

public sealed record VerifiedSignature(
  string Id,
  string SignerName,
  string? Issuer,
  DateTime? SignedAt,
  string? Reason,
  string? Location,
  string? SubFilter,
  bool DigestIntact,
  bool SignatureValid,
  bool CoversWholeDocument,
  DateTime? CertificateNotAfter,
  bool CertificateExpired,
  bool IsPades,
  IReadOnlyList<string> Problems,
  TrustVerdict Trust,
  DateTime? TimestampedAt = null,
  string? TimestampAuthority = null,
  bool ValidationDataAddedAfter = false)
{
    /// <summary>
    /// Only digest, signature and certificate expiry count here; coverage and the Trust chain are
    /// not part of this check.
    /// </summary>
    public bool IsTrustworthy => DigestIntact && SignatureValid && !CertificateExpired;

    public DateTime? SignedAtLocal => VerifyTimes.Local(SignedAt);

    public DateTime? TimestampedAtLocal => VerifyTimes.Local(TimestampedAt);
}

public static class VerifyTimes
{
    /// <summary>
    /// A null input gives null. A Local value with no zone is returned unchanged. An Unspecified
    /// value is treated as UTC, so 12:00 converted to a UTC+2 zone gives 14:00.
    /// </summary>
    public static DateTime? Local(DateTime? at, TimeZoneInfo? zone = null)
    {
        if (at is not { } value)
        {
            return null;
        }
        if (value.Kind == DateTimeKind.Local && zone is null)
        {
            return value;
        }
        var utc = value.Kind switch { DateTimeKind.Utc => value, DateTimeKind.Local => value.ToUniversalTime(), _ => DateTime.SpecifyKind(value, DateTimeKind.Utc) };
        return TimeZoneInfo.ConvertTimeFromUtc(utc, zone ?? TimeZoneInfo.Local);
    }
}
