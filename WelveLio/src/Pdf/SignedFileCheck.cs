/*
 * Decides whether a signed PDF can be accepted by asking SignatureVerifier for its signatures and
 * judging only the last one reported. That signature must have an intact digest, a valid signature
 * and cover the whole document, and any exception counts as failure. Require deletes a file that
 * fails the check and then throws.
 */
namespace WelveLio.Pdf;

using System;
using System.IO;
using System.Linq;

public sealed class SignedFileCheckException : Exception
{
    public SignedFileCheckException() : base(L10n.Get("error_signatureCheckFailed")) {}
}

public static class SignedFileCheck
{
    public static bool NewestIsValid(byte[] data)
    {
        try
        {
            // With no signatures, LastOrDefault yields null, the property pattern below does not
            // match, and the result is false.
            var newest = SignatureVerifier.Verify(data).LastOrDefault();
            return newest is { DigestIntact: true, SignatureValid: true, CoversWholeDocument: true };
        }
        catch { return false; }
    }

    public static bool NewestIsValid(string path)
    {
        try { return NewestIsValid(File.ReadAllBytes(path)); }
        catch { return false; }
    }

    public static void Require(string path)
    {
        if (NewestIsValid(path)) return;
        SignLog.Line("signed file failed its own check, removed");
        // A failed delete is ignored so that the localized exception is still the one thrown.
        try { File.Delete(path); } catch { }
        throw new SignedFileCheckException();
    }
}
