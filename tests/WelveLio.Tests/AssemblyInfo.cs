// The core keeps process-wide state (L10n, SignLog, TrustStore, LastPinAttempt, the user's store),
// so test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
