/*
 * Builds the exceptions for failed envelope operations: each factory looks up its message through
 * L10n by key, so callers throw an error whose text is already localized.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelveLio.Envelope;

/// <summary>An envelope operation that failed, with its localized message.</summary>
public sealed class EnvelopeStoreException : Exception
{
    public EnvelopeStoreException(string message) : base(message) { }

    /// <summary>
    /// Takes its text from a vault_ key rather than an envelope_ one.
    /// </summary>
    public static EnvelopeStoreException SignedOut() =>
        new(L10n.Get("vault_error_signedOut"));

    public static EnvelopeStoreException VaultLocked() =>
        new(L10n.Get("envelope_error_vaultLocked"));

    public static EnvelopeStoreException NotShared() =>
        new(L10n.Get("envelope_error_badWrap"));

    /// <summary>
    /// L10n.Format places the given name into the turnTaken message.
    /// </summary>
    public static EnvelopeStoreException TurnTaken(string name) =>
        new(L10n.Format("envelope_error_turnTaken", name));

    public static EnvelopeStoreException Tampered() =>
        new(L10n.Get("envelope_error_tampered"));
}
