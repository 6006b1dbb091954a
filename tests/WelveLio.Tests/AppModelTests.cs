using WelveLio.Envelope;
using WelveLio.Pdf;
using WelveLio.Win;

namespace WelveLio.Tests;

/// <summary>The app's jobs through its view model (AppModel, linked in from WelveLioWin), driven in the
/// order MainWindow drives it, on a device of its own (Online.Device) with the stand-in API and TSA.</summary>
public class AppModelTests
{
    /// <summary>A model as App makes it, after a scan; a store certificate is chosen as the settings sheet does.</summary>
    static async Task<AppModel> Model(Online online, Fixtures.InStore? cert = null)
    {
        online.Device("app");
        var model = new AppModel();
        await model.Tokens.ScanAsync();
        // The identity id is "cng." followed by the certificate's thumbprint; Single fails the
        // test when the scan found none or more than one.
        if (cert is not null) model.Tokens.Select(model.Tokens.Identities.Single(i => i.Id == "cng." + cert.Certificate.Thumbprint));
        return model;
    }

    /// <summary>The PIN dialog's Sign button (MainWindow.AskPinAsync).</summary>
    static async Task Pin(AppModel model, string pin = "")
    {
        Assert.True(model.ShowPin);
        model.Pin = pin;
        await model.ConfirmPinAsync();
    }

    /// <summary>
    /// Signs the same two-page PDF three times. The first time uses Auto. The next two use Place,
    /// and the output name contract_signed.pdf is already taken, so the collision choice decides
    /// where the result goes.
    /// </summary>
    [Fact]
    public async Task One_pdf_signs_automatically_or_where_placed_and_a_taken_name_is_kept_or_replaced()
    {
        await using var online = await Online.StartAsync();
        using var cert = new Fixtures.InStore(Fixtures.Signer("Ana Popescu"));
        var model = await Model(online, cert);
        var source = online.File("contract.pdf");
        File.WriteAllBytes(source, Fixtures.Pdf(2));

        // With Auto, Open goes straight to the PIN prompt, with no placing step.
        model.Settings.DefaultStyle = SignStyle.Auto;
        model.Open(source);
        await Pin(model);
        // The output sits beside the source, named after it with "_signed" added, and is verified
        // at once.
        Assert.Equal((AppPhase.Signed, online.File("contract_signed.pdf")), (model.Phase, model.SignedPath));
        Assert.True(model.Verified && Assert.Single(model.SignedChecks).IsTrustworthy);
        Assert.Equal(model.SignedPath, model.History.Records[0].Path);

        model.Settings.DefaultStyle = SignStyle.Place;
        foreach (var (keepBoth, name) in new[] { (true, "contract_signed (1).pdf"), (false, "contract_signed.pdf") })
        {
            model.StartOver();
            model.Open(source);
            // With Place, Open stops in Placing with a proposed stamp on PendingPage 1 at (247,
            // 28, 320, 92); ConfirmPlacedSign accepts it unchanged.
            Assert.Equal((AppPhase.Placing, 1, new StampRect(247, 28, 320, 92)), (model.Phase, model.PendingPage, model.PendingStamp));
            model.ConfirmPlacedSign();
            // The first signing left contract_signed.pdf, so the model asks about the clash before
            // the PIN. KeepBoth yields "contract_signed (1).pdf"; ReplaceExisting writes over
            // contract_signed.pdf.
            Assert.Equal("contract_signed.pdf", model.CollisionName);
            if (keepBoth) model.KeepBoth(); else model.ReplaceExisting();
            await Pin(model);
            Assert.Equal((AppPhase.Signed, online.File(name)), (model.Phase, model.SignedPath));
            Assert.True(Assert.Single(model.SignedChecks).IsTrustworthy);
        }
        // Three signings, each recorded, the replacing one included.
        Assert.Equal(3, model.History.Records.Count);
    }

    [Fact]
    public async Task A_batch_signs_its_pdfs_fails_a_broken_one_and_verify_reads_both()
    {
        await using var online = await Online.StartAsync();
        using var cert = new Fixtures.InStore(Fixtures.Signer("Ana Popescu"));
        var model = await Model(online, cert);
        string[] files = ["a.pdf", "broken.pdf", "b.pdf", "notes.txt"];
        foreach (var f in files) File.WriteAllBytes(online.File(f), f == "broken.pdf" ? "not a pdf"u8.ToArray() : Fixtures.Pdf());

        // OpenMany leaves out notes.txt, so three items remain, in the order given; broken.pdf is
        // still queued because it is only read when signed.
        model.OpenMany(files.Select(online.File));
        Assert.Equal((AppPhase.Batch, 3), (model.Phase, model.BatchItems.Count));
        model.RequestBatchSign();
        await Pin(model);
        // The broken file fails on its own with the damaged-PDF message; the files around it still
        // sign.
        Assert.Equal([BatchState.Signed, BatchState.Failed, BatchState.Signed], model.BatchItems.Select(i => i.State));
        Assert.True(model.BatchFinished);
        Assert.Equal(L10n.Get("error_human_pdfDamaged"), model.BatchItems[1].Error);
        Assert.Equal(online.File("b_signed.pdf"), model.BatchItems[2].SignedPath);

        model.CheckPdf(model.BatchItems[0].SignedPath!);
        Assert.Equal(("Ana Popescu", null), (Assert.Single(model.VerifyResults).SignerName, model.VerifyError));
        // Checking the unreadable file gives no results and the "verify_none" message, not a
        // damage error.
        model.CheckPdf(online.File("broken.pdf"));
        Assert.Empty(model.VerifyResults);
        Assert.Equal(L10n.Get("verify_none"), model.VerifyError);   // the verifier looks for signature fields, not a parse
    }

    [Fact]
    public async Task Cancelling_the_pin_prompt_closes_it()
    {
        await using var online = await Online.StartAsync();
        using var cert = new Fixtures.InStore(Fixtures.Signer("Ana Popescu"));
        var model = await Model(online, cert);
        foreach (var f in new[] { "a.pdf", "b.pdf" }) File.WriteAllBytes(online.File(f), Fixtures.Pdf());
        model.OpenMany([online.File("a.pdf"), online.File("b.pdf")]);
        model.RequestBatchSign();
        var raised = false;
        // Subscribing after RequestBatchSign means only the event raised by CancelPin is counted.
        model.Changed += () => raised = true;
        model.CancelPin();
        Assert.Equal((false, true), (model.ShowPin, raised));
    }

    [LinuxFact]
    public async Task A_wrong_pin_stops_the_batch_after_one_try_and_a_new_pin_signs_the_rest()
    {
        await using var online = await Online.StartAsync();
        using var cards = new SmartCardTests();
        var model = await Model(online);
        // Selects the IDPrime card identity from the scan instead of a store certificate.
        model.Tokens.Select(model.Tokens.Identities.Single(i => i.Kind == TokenKind.IdPrime));
        string[] files = ["a.pdf", "b.pdf", "c.pdf"];
        foreach (var f in files) File.WriteAllBytes(online.File(f), Fixtures.Pdf());

        model.OpenMany(files.Select(online.File));
        model.RequestBatchSign();
        await Pin(model, "0000");
        // One wrong PIN brings the tries file from 3 to 2. The batch stops after that single
        // attempt instead of trying the same PIN on each file, so every item stays Queued and the
        // PinWrong(2) text is shown.
        Assert.Equal("2", File.ReadAllText(cards._cards.File("idprime.tries.11")));
        Assert.Equal((false, false, HumanError.Text(TokenException.PinWrong(2))), (model.ShowLastTry, model.BatchFinished, model.ErrorMessage));
        Assert.All(model.BatchItems, i => Assert.Equal(BatchState.Queued, i.State));
        model.RequestBatchSign();
        await Pin(model, "1234");
        Assert.All(model.BatchItems, i => Assert.Equal(BatchState.Signed, i.State));
        // The right PIN signs all three and restores the count to 3.
        Assert.Equal("3", File.ReadAllText(cards._cards.File("idprime.tries.11")));
    }

    [LinuxFact]
    public async Task At_one_try_left_the_pin_waits_for_the_last_try_prompt_then_signs()
    {
        await using var online = await Online.StartAsync();
        using var cards = new SmartCardTests();   // the IDPrime card (PIN 1234) and a CEI in the winscard stand-in
        // With only one try left, the model holds the PIN back. After Pin the phase is Home,
        // ShowLastTry is set and the count is still 1.
        File.WriteAllText(cards._cards.File("idprime.tries.11"), "1");
        var model = await Model(online);
        model.Tokens.Select(model.Tokens.Identities.Single(i => i.Kind == TokenKind.IdPrime));
        File.WriteAllBytes(online.File("contract.pdf"), Fixtures.Pdf());

        model.Settings.DefaultStyle = SignStyle.Auto;
        model.Open(online.File("contract.pdf"));
        await Pin(model, "1234");
        Assert.Equal((true, AppPhase.Home), (model.ShowLastTry, model.Phase));
        Assert.Equal("1", File.ReadAllText(cards._cards.File("idprime.tries.11")));
        // Only ConfirmLastTryAsync spends the last try. Success restores 3, and the signer is the
        // card holder.
        await model.ConfirmLastTryAsync();
        Assert.Equal(AppPhase.Signed, model.Phase);
        Assert.Equal("Ion Ionescu", Assert.Single(model.SignedChecks).SignerName);
        Assert.Equal("3", File.ReadAllText(cards._cards.File("idprime.tries.11")));
    }

    [Fact]
    public async Task Signed_in_settings_reach_the_cloud_an_envelope_is_signed_the_vault_reopens_after_a_restart_and_deleting_the_account_clears_the_device()
    {
        await using var online = await Online.StartAsync();
        using var cert = new Fixtures.InStore(Fixtures.Signer("Bogdan Ionescu"));
        var ana = await online.UserAsync("ana@example.com");
        var model = await Model(online, cert);
        model.Settings.Reason = "I approve this document";   // signed out: stays here until the sign-in seeds the empty cloud
        online.Stub.State.GrantEnvelopes("bogdan@example.com");
        await model.Account.RequestCodeAsync("bogdan@example.com");
        await model.Account.VerifyCodeAsync(online.Stub.LastCode("bogdan@example.com")!);
        Assert.True(model.ContractsAvailable);
        async Task<string?> CloudAfter(string? old)
        {
            string? Cloud() => online.Stub.Settings("bogdan@example.com")?.GetValueOrDefault("sign.reason");
            for (var i = 0; i < 100 && Cloud() == old; i++) await Task.Delay(50);
            return Cloud();
        }
        Assert.Equal("I approve this document", await CloudAfter(null));
        model.Settings.Reason = "I agree to the terms";
        var pause = System.Diagnostics.Stopwatch.StartNew();
        Assert.Equal("I agree to the terms", await CloudAfter("I approve this document"));
        Assert.InRange(pause.ElapsedMilliseconds, 1100, 5000);   // pushed after the debounce

        model.Settings.VaultVisible = true;   // the account page's storage switch
        Assert.NotNull(await model.Vault.EnableIfNeededAsync());

        await model.Envelopes.EnsureAccountKeyAsync();
        var (id, _) = await ana.Envelopes.CreateAsync(EnvelopeTests.Draft(online, true, "bogdan@example.com"));
        await model.RefreshContractsAsync();
        Assert.Equal(id, Assert.Single(model.ContractLists[EnvelopeBox.Incoming]).Id);
        (EnvelopeDetail Detail, string Error)? outcome = null;
        // EnvelopeSigned carries the outcome; a null error and Completed status mean this
        // signature finished the envelope.
        model.EnvelopeSigned += (detail, error) => outcome = (detail, error);
        model.RequestEnvelopeSign(await model.Envelopes.OpenAsync(id));
        await Pin(model);
        Assert.Null(outcome?.Error);
        Assert.Equal(EnvelopeStatus.Completed, outcome?.Detail.Status);

        var restarted = new AppModel();   // a restart on this device, the storage switch left on
        // The new model gets no code or PIN: the loop only waits, up to about 5 s, for it to be
        // unlocked and signed in from the device's saved state.
        for (var i = 0; i < 100 && !(restarted.Vault.IsUnlocked && restarted.ContractsAvailable); i++) await Task.Delay(50);
        await restarted.RefreshContractsAsync();
        Assert.Equal(id, Assert.Single(restarted.ContractLists[EnvelopeBox.Incoming]).Id);

        Assert.True(await model.DeleteAccountAsync());
        // Deleting signs out, removes the local vault key, turns the storage switch off and
        // removes the user on the server.
        Assert.False(model.Account.IsSignedIn || model.Vault.IsUnlocked || model.Vault.HasLocalKey || model.Settings.VaultVisible);
        Assert.Null(online.Stub.State.FindUser("bogdan@example.com"));
    }
}
