namespace WelveLio;

using System;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// RetriesLeft is set only for a wrong PIN with a known count; NotFound and Blocked always leave it
/// null.
/// </summary>
public sealed class TokenException : Exception
{
    public TokenErrorKind Kind { get; }
    public int? RetriesLeft { get; }
    public TokenException(TokenErrorKind kind, string message, int? retriesLeft = null) : base(message)
    { Kind = kind; RetriesLeft = retriesLeft; }
    public static TokenException NotFound()
        => new(TokenErrorKind.NotFound, L10n.Get("error_noToken"));
    /// <summary>If <paramref name="left"/> is null — no count available. Otherwise the message
    /// includes the number of remaining attempts.</summary>
    public static TokenException PinWrong(int? left = null)
        => left is { } n
            ? new(TokenErrorKind.PinIncorrect, string.Format(L10n.Get("error_pinWrong_count"), n), n)
            : new(TokenErrorKind.PinIncorrect, L10n.Get("error_pinWrong"));
    /// <summary>
    /// Blocked carries no retry count, so callers can tell it apart from PinWrong by Kind alone.
    /// </summary>
    public static TokenException Blocked()
        => new(TokenErrorKind.Blocked, L10n.Get("error_pinBlocked"));
}
