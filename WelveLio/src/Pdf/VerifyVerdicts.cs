/*
 * Checks how far a signature's ByteRange reaches into the file, and reduces a list of verified
 * signatures to one overall verdict and its headline text key. The ByteRange checks require the
 * signed ranges to start at byte 0 and to leave only one gap, which must hold a hex string.
 */
namespace WelveLio.Pdf;

public static class VerifyVerdicts
{
    public static bool CoversWholeDocument(byte[] data, IReadOnlyList<int> br)
    {
        return CoversUpTo(data, br, data.Length);
    }

    /// <summary>
    /// Passes when the signed ranges end before the end of the file, cover everything up to that
    /// point, and ValidationTail accepts the remaining bytes. The sums are done in long so that c +
    /// d cannot overflow int.
    /// </summary>
    public static bool CoversWithValidationTail(byte[] data, IReadOnlyList<int> br)
    {
        return br.Count is 4 && (long)br[2] + br[3] < data.Length && CoversUpTo(data, br, (long)br[2] + br[3]) && ValidationTail.IsValidationDataOnly(data, (long)br[2] + br[3]);
    }

    /// <summary>
    /// The ByteRange [a b c d] must be [0, b, c, d] with c + d equal to length. For example, [0,
    /// 100, 300, 50] covers a 350-byte prefix, and bytes 100 through 299 must be '&lt;', then hex
    /// digits or whitespace, then '&gt;'.
    /// </summary>
    private static bool CoversUpTo(byte[] data, IReadOnlyList<int> br, long length)
    {
        if (br.Count != 4)
        {
            return false;
        }
        long a = br[0], b = br[1], c = br[2], d = br[3];
        if (a != 0 || b < 0 || c < 0 || d < 0 || b > c || c + d != length || length > data.Length)
        {
            return false;
        }
        int start = (int)b, end = (int)c;
        if (end < start + 2 || data[start] != (byte)'<' || data[end - 1] != (byte)'>')
        {
            return false;
        }
        for (int i = start + 1; i < end - 1; i++)
        {
            char k = (char)data[i];
            if (!Uri.IsHexDigit(k) && !char.IsWhiteSpace(k))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The checks run in order of priority: an empty list or any signature that is not trustworthy
    /// gives Problem, then ChangedAfter, then Untrusted. A single signature covering the whole
    /// document is enough to avoid ChangedAfter.
    /// </summary>
    public static VerifyVerdict Of(IReadOnlyList<VerifiedSignature> results)
    {
        if (results is not { Count: > 0 } || !results.All(s => s.IsTrustworthy))
        {
            return VerifyVerdict.Problem;
        }
        if (!results.Any(s => s.CoversWholeDocument))
        {
            return VerifyVerdict.ChangedAfter;
        }
        if (!results.All(s => s.Trust.ChainValid))
        {
            return VerifyVerdict.Untrusted;
        }
        return VerifyVerdict.Ok;
    }

    /// <summary>
    /// Problem, and any other verdict not listed here, maps to "verify_warn".
    /// </summary>
    public static string HeadlineKey(VerifyVerdict verdict)
    {
        return verdict switch
        {
            VerifyVerdict.Ok => "verify_ok",
            VerifyVerdict.ChangedAfter => "verify_changedAfter",
            VerifyVerdict.Untrusted => "verify_untrusted",
            _ => "verify_warn",
        };
    }
}
