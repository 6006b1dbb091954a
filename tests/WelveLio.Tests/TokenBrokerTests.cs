/*
 * Checks that TokenBroker merges identities from a PKCS#11 token and the certificate store, keeps
 * the user's choice across rescans and maps each identity back to the backend that made it.
 * Identity ids are the backend id, a dot and the certificate thumbprint, and a store copy of a
 * token certificate appears only once, under the token.
 */
using WelveLio.Tokens;

namespace WelveLio.Tests;

public class TokenBrokerTests
{
    [Fact]
    public async Task Broker_lists_token_and_store_identities_keeps_the_choice_and_finds_the_backend()
    {
        using var hsm = new SoftHsm("Ion Popa");
        using var store = new Fixtures.InStore(Fixtures.Signer("Ana Popescu"));
        var broker = new TokenBroker();

        await broker.ScanAsync();
        var token = Assert.Single(broker.Identities, i => i.BackendId == "pkcs11.safenet");
        var cng = Assert.Single(broker.Identities, i => i.Id == "cng." + store.Certificate.Thumbprint);
        // With nothing chosen before, the first scan selects the token identity.
        Assert.Equal(token, broker.Selected);
        broker.Select(cng);
        // A rescan must keep the chosen store identity instead of falling back to the token.
        await broker.ScanAsync();

        Assert.Equal(cng, broker.Selected);
        Assert.IsType<Pkcs11Backend>(broker.BackendFor(token));
        Assert.IsType<WindowsCngBackend>(broker.BackendFor(cng));
    }

    [Fact]
    public async Task A_store_copy_of_a_token_certificate_is_one_identity()
    {
        using var hsm = new SoftHsm("Ion Popa");
        using var copy = new Fixtures.InStore(hsm.Certificate);
        var broker = new TokenBroker();

        await broker.ScanAsync();

        // The same thumbprint in the store does not add a second identity; only the token entry
        // stays.
        Assert.DoesNotContain(broker.Identities, i => i.Id == "cng." + hsm.Certificate.Thumbprint);
        Assert.Single(broker.Identities, i => i.Id == "pkcs11.safenet." + hsm.Certificate.Thumbprint);
    }
}
