/*
 * Drives the envelope workflow end to end between users of one Online instance. A sender creates
 * an envelope from a Draft; signers then list, open, sign, decline or take a turn, and the sender
 * reads the outcome, sends reminders or cancels. Each test starts its own Online and makes its
 * users with UserAsync. Whether a signer makes an account key before or after the envelope exists
 * decides how the envelope key reaches them: wrapped for them at once, wrapped later by the
 * sender, or reachable only through the share link.
 */
using WelveLio.Envelope;
using WelveLio.Pdf;

namespace WelveLio.Tests;

public class EnvelopeTests
{
    /// <summary>
    /// Writes a one-page fixture PDF into the instance's folder and builds a draft from it. Each
    /// signer takes its name from the part before '@' and its order from its position, counting
    /// from 1, and lands on page 0. Each stamp box sits 80 pt above the previous one, so the second
    /// signer's box starts at y = 72 + 80 = 152.
    /// </summary>
    internal static EnvelopeStore.Draft Draft(Online online, bool sequential, params string[] emails)
    {
        System.IO.File.WriteAllBytes(online.File("lease.pdf"), Fixtures.Pdf());
        return new(online.File("lease.pdf"), "lease.pdf", "Lease", null,
            emails.Select((e, i) => new EnvelopeStore.DraftSigner(e.Split('@')[0], e, i + 1, 0, new StampRect(72, 72 + 80 * i, 200, 60))).ToList(),
            sequential, 30, true, "en");
    }

    [Fact]
    public async Task A_signer_signs_an_envelope_and_the_sender_sees_it_completed()
    {
        await using var online = await Online.StartAsync();
        using var cert = new Fixtures.InStore(Fixtures.Signer("Bogdan Ionescu"));
        var (backend, identity) = await cert.IdentityAsync();
        var ana = await online.UserAsync("ana@example.com");
        var bogdan = await online.UserAsync("bogdan@example.com");
        // The key is made before the envelope is created, so this signer is not left pending as
        // the signer in the third test is.
        await bogdan.Envelopes.EnsureAccountKeyAsync();

        var (id, _) = await ana.Envelopes.CreateAsync(Draft(online, true, "bogdan@example.com"));
        Assert.Equal(id, Assert.Single((await bogdan.Envelopes.ListsAsync())[EnvelopeBox.Incoming]).Id);
        var opened = await bogdan.Envelopes.OpenAsync(id);
        // With a single signer, this one signature is what the sender later sees as Completed.
        await bogdan.Envelopes.SignAsync(opened, identity, backend, "", StampMeta.Empty, StampTheme.Standard);

        var sent = Assert.Single((await ana.Envelopes.ListsAsync())[EnvelopeBox.Outgoing]);
        Assert.Equal(EnvelopeStatus.Completed, sent.Status);
        var latest = await ana.Envelopes.OpenAsync(id);
        var signature = Assert.Single(latest.Signatures);
        Assert.Equal("Bogdan Ionescu", signature.SignerName);
        // The one signature must be trusted, span the whole file and carry a timestamp.
        Assert.True(signature.IsTrustworthy && signature.CoversWholeDocument && signature.TimestampedAt is not null);
        Assert.Empty(latest.Mismatches);
    }

    [Fact]
    public async Task Turns_reminders_decline_and_cancel()
    {
        await using var online = await Online.StartAsync();
        using var cert = new Fixtures.InStore(Fixtures.Signer("Cara Dobre"));
        var (backend, identity) = await cert.IdentityAsync();
        var ana = await online.UserAsync("ana@example.com");
        var bogdan = await online.UserAsync("bogdan@example.com");
        var cara = await online.UserAsync("cara@example.com");
        await bogdan.Envelopes.EnsureAccountKeyAsync();
        await cara.Envelopes.EnsureAccountKeyAsync();

        var (first, _) = await ana.Envelopes.CreateAsync(Draft(online, false, "bogdan@example.com", "cara@example.com"));
        // The envelope is not sequential, so either signer may act; the first claims the turn with
        // his token, and the second signer's signature is then refused with the turn-taken message
        // naming the holder.
        await new EnvelopeApi().TakeTurnAsync(bogdan.Account.Token!, first);
        var caraOpened = await cara.Envelopes.OpenAsync(first);
        var taken = await Assert.ThrowsAsync<EnvelopeStoreException>(() =>
            cara.Envelopes.SignAsync(caraOpened, identity, backend, "", StampMeta.Empty, StampTheme.Standard));
        Assert.Equal(EnvelopeStoreException.TurnTaken("bogdan").Message, taken.Message);
        // Reminding reports 2, one for each signer who has not signed.
        Assert.Equal(2, await ana.Envelopes.RemindAsync(first));
        await bogdan.Envelopes.DeclineAsync(await bogdan.Envelopes.OpenAsync(first), "Wrong rent");
        // Once declined, the envelope can no longer be cancelled, and the attempt fails with a
        // conflict.
        await Assert.ThrowsAsync<EnvelopeConflictException>(() => ana.Envelopes.CancelAsync(first));
        var declined = await ana.Envelopes.OpenAsync(first);
        Assert.Equal(EnvelopeStatus.Declined, declined.Detail.Status);
        // EventDetail gives back the reason stored with the decline event.
        Assert.Equal("Wrong rent", ana.Envelopes.EventDetail(declined.Detail.Events.Single(e => e.Type == "declined"), first));

        var (second, _) = await ana.Envelopes.CreateAsync(Draft(online, true, "bogdan@example.com"));
        await ana.Envelopes.CancelAsync(second);
        // The cancelled state shows in the signer's incoming list, not only on the sender's side.
        Assert.Equal(EnvelopeStatus.Cancelled, (await bogdan.Envelopes.ListsAsync())[EnvelopeBox.Incoming].Single(e => e.Id == second).Status);
    }

    [Fact]
    public async Task A_signer_without_a_key_is_wrapped_once_the_key_exists()
    {
        await using var online = await Online.StartAsync();
        var ana = await online.UserAsync("ana@example.com");
        var dana = await online.UserAsync("dana@example.com");
        var (id, _) = await ana.Envelopes.CreateAsync(Draft(online, true, "dana@example.com"));

        // A signer with no account key yet is listed as KeyPending in her own incoming list.
        Assert.True(Assert.Single((await dana.Envelopes.ListsAsync())[EnvelopeBox.Incoming]).Signers.Single().KeyPending);
        await Assert.ThrowsAsync<EnvelopeStoreException>(() => dana.Envelopes.OpenAsync(id));   // makes her key
        // The sender wraps the envelope key for signers whose key now exists, and only after this
        // does her second open succeed.
        await ana.Envelopes.FulfilPendingWrapsAsync();
        var opened = await dana.Envelopes.OpenAsync(id);
        Assert.Equal("Lease", opened.Metadata.Title);
        // The decrypted document is written to disk and starts with the PDF header.
        Assert.StartsWith("%PDF", System.IO.File.ReadAllText(opened.FilePath));
    }

    [Fact]
    public async Task A_mistyped_share_link_leaves_the_envelope_to_the_right_one()
    {
        await using var online = await Online.StartAsync();
        var ana = await online.UserAsync("ana@example.com");
        var dana = await online.UserAsync("dana@example.com");
        var (id, link) = await ana.Envelopes.CreateAsync(Draft(online, true, "dana@example.com"));
        await dana.Envelopes.EnsureAccountKeyAsync();   // after the envelope, so only the link opens it

        // A key not taken from the link fails to decrypt and raises VaultCryptoException instead
        // of giving a file.
        await Assert.ThrowsAsync<VaultCryptoException>(() => dana.Envelopes.OpenAsync(id, new byte[32]));
        // The part of the link after '#' carries the envelope key that KeyFromFragment turns back
        // into bytes.
        var opened = await dana.Envelopes.OpenAsync(id, EnvelopeCrypto.KeyFromFragment(link.Split('#')[1]));
        Assert.Equal("Lease", opened.Metadata.Title);
    }
}
