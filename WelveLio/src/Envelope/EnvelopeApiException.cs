/*
 * Exceptions for envelope API failures that carry a numeric status, which defaults to 0; the
 * conflict and not-found subclasses fix it at 409 and 404.
 */
namespace WelveLio.Envelope;

public class EnvelopeApiException : Exception
{
    public int Status { get; }
    public EnvelopeApiException(string message, int status = 0) : base(message) { Status = status; }
}

public sealed class EnvelopeConflictException : EnvelopeApiException
{
    public EnvelopeConflictException(string message) : base(message, 409) { }
}

public sealed class EnvelopeNotFoundException : EnvelopeApiException
{
    public EnvelopeNotFoundException() : base(L10n.Get("envelope_error_notFound"), 404) { }
}
