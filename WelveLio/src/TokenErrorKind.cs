namespace WelveLio;

/// <summary>Application-level errors emitted by the token providers.</summary>
public enum TokenErrorKind
{
    /// <summary>No driver / reader / token available.</summary>
    NotFound,

    /// <summary>PIN is required / blank (CKR_USER_NOT_LOGGED_IN and similar).</summary>
    PinRequired,

    /// <summary>Wrong PIN (CKR_PIN_INCORRECT).</summary>
    PinIncorrect,

    /// <summary>The token locks everything further (CKR_PIN_LOCKED).</summary>
    Blocked,

    /// <summary>The operation was cancelled.</summary>
    Cancelled,

    /// <summary>Mechanism / capability not supported on that token.</summary>
    Unsupported,

    /// <summary>Anything else (wrapped into message).</summary>
    SigningFailed,

    /// <summary>One PIN attempt is left; the next wrong one blocks the token.</summary>
    LastTry,

    /// <summary>The reader or card did not answer an exchange.</summary>
    Io,
}
