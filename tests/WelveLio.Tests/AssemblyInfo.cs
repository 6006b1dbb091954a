// The core keeps process-wide state (L10n, SignLog, TrustStore, LastPinAttempt, the user's store),
// so test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WelveLio.Tests
{
    static class NoOutsideHosts
    {
        /// <summary>Signing asks a time-stamp authority unless told not to; no test reaches the public ones.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init() => Environment.SetEnvironmentVariable("WELVELIO_TSA", "http://127.0.0.1:9/");
    }
}
