/*
 * Checks the rules that guard each step, each against a valid baseline. Small factories build a
 * profile, target, snapshot, batch or support entry and take an optional callback that changes it,
 * so most refusal cases differ from the baseline in a single field. The cases cover profile and
 * enrollment validation, plate reading, challenge scope, the observer's verdicts, proof
 * completeness, the onboarding signature and body limit, and approval of the support manifest.
 * Refused asserts the exception type and its exact message, so message wording is part of the
 * rules under test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolriRo;
using ZenneLia;
using Xunit;

public class RuleTests {
    /// <summary>
    /// Both are 64-character lower-case hex strings; upper-casing either, as some cases do, is
    /// enough to be refused, so those checks are case-sensitive.
    /// </summary>
    const string Hex = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", Nonce = "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb";
    /// <summary>
    /// Upper-cased machine name; enrollment and support checks compare against it, and a
    /// lower-cased name with a suffix is refused.
    /// </summary>
    static readonly string Host = Environment.MachineName.ToUpperInvariant();

    /// <summary>
    /// A claimed profile that passes Local.Validate; its empty historyStart is accepted, while null
    /// is refused below.
    /// </summary>
    static Profile Branch(Action<Profile> change = null) {
        var p = new Profile { workshop = "north-bay", agentId = "north-bay-sales", book = "AED_NORTHBAY", branchName = "North Bay", historyStart = "", revision = 1, claimed = true };
        if (change != null) change(p);
        return p;
    }

    static void Refused(string message, Action action) { Assert.Equal(message, Assert.Throws<InvalidOperationException>(action).Message); }

    [Fact]
    public void ValidateChecksEachProfileFieldAndTheRetainedHistoryDate() {
        Local.Validate(Branch());
        // Each change alone makes the profile invalid: a one-letter workshop, a two-letter agent
        // id, a lower-case book, a book with nothing after the underscore, revision 0 and sequence
        // -1.
        foreach (var change in new Action<Profile>[] { p => p.workshop = "N", p => p.agentId = "ab", p => p.book = "aed_northbay", p => p.book = "AED_", p => p.revision = 0, p => p.sequence = -1 })
            Refused("Invalid sales profile.", () => Local.Validate(Branch(change)));
        // The history date is read at UTC+8, so today there is the latest accepted value;
        // tomorrow, an unpadded date and null are each refused.
        string todayAtUtc8 = DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd");
        Local.Validate(Branch(p => p.historyStart = todayAtUtc8));
        foreach (var date in new[] { DateTime.UtcNow.AddHours(8).AddDays(1).ToString("yyyy-MM-dd"), "2024-1-1", null })
            Refused("Invalid retained history date.", () => Local.Validate(Branch(p => p.historyStart = date)));
    }

    [Fact]
    public void LoadRefusesAnEnrollmentWithAnyFieldThatDiffers() {
        var stand = new Stand(enroll: false);
        // The same file Local.Load reads, written here through Local.Protect so each case replaces
        // the enrollment in place.
        string path = Path.Combine(stand.Home, "TalraZo", "AutoCountGiftServer", "server.dpapi");
        Func<Enrollment> good = () => new Enrollment { Endpoint = "https://sales-crm.example/mccc-autocount-api.php", AgentId = "elralix-demo", Key = Hex, SourceHost = Host, Instance = "A2006" };
        Local.Protect(path, good()); Assert.Equal("elralix-demo", Local.Load().AgentId);
        // The baseline loads, so each change below is the only difference: another endpoint,
        // another host, another agent id, and the key and instance in another letter case, which
        // shows those two are compared case-sensitively.
        foreach (var change in new Action<Enrollment>[] { e => e.Endpoint = Local.Endpoint, e => e.SourceHost = Host.ToLowerInvariant() + "x", e => e.AgentId = "Elralix", e => e.Key = Hex.ToUpperInvariant(), e => e.Instance = "a2006" }) {
            var enrollment = good(); change(enrollment); Local.Protect(path, enrollment);
            Refused("The protected server enrollment does not match this PC.", () => Local.Load());
        }
    }

    [Fact]
    public void PlatesPreferTheRecordedOneAndReadOnlyPlateLikeDebtorNames() {
        // Resolve trims and upper-cases: a recorded plate wins over the debtor name, a blank one
        // falls back to the name, and a name not shaped like a plate, as the last two cases show,
        // gives an empty string.
        Assert.Equal("WXY 1234", SourcePlate.Resolve(" WXY 1234 ", "ABC 1"));
        Assert.Equal("BKT 77", SourcePlate.Resolve("", " bkt 77 "));
        Assert.Equal("", SourcePlate.Resolve(null, "Ahmad Motors"));
        Assert.Equal("", SourcePlate.Resolve("", "ABCD 1"));
        // NormalizePlate drops spaces and hyphens and upper-cases, so " ab-12 3 " gives AB123.
        Assert.Equal("AB123", InvoiceClearanceObserver.NormalizePlate(" ab-12 3 "));
        // Refused inputs give an empty string: null, a single letter, 21 letters, a plate padded
        // with 40 spaces, and one holding #.
        foreach (var plate in new[] { null, "A", new string('A', 21), "AB 1" + new string(' ', 40), "AB#1" })
            Assert.Equal("", InvoiceClearanceObserver.NormalizePlate(plate));
    }

    /// <summary>
    /// A valid target for the baseline profile: a one-minute window and invoiceCents 21200, which
    /// matches the 212.00 invoice in Paid.
    /// </summary>
    static ClearanceTarget Target(Action<ClearanceTarget> change = null) {
        var t = new ClearanceTarget { sourceId = Hex, sourceKey = "1", invoiceNumber = "IV-1", plateKey = "WXY1234", currency = "MYR", book = "AED_NORTHBAY", workshopId = "north-bay", challengeId = Hex, challengeNonce = Nonce, issuedAt = "2026-01-01T00:00:00Z", expiresAt = "2026-01-01T00:01:00Z", profileHash = Hex, invoiceCents = 21200 };
        if (change != null) change(t);
        return t;
    }

    [Fact]
    public void ValidateTargetRefusesEachOutOfScopeField() {
        ClearanceCycle.ValidateTarget(Target(), Branch());
        // Each change is a separate case: non-hex or upper-case ids, a source key with a leading
        // zero or of 20 digits, another book, workshop or currency, 0 cents or 1,000,000,000,001,
        // a line break in the number, a spaced or empty plate key, a window one second over a
        // minute or of zero length, and an issue time written with a space and no zone.
        foreach (var change in new Action<ClearanceTarget>[] { t => t.sourceId = "x", t => t.challengeNonce = Hex.ToUpperInvariant(), t => t.sourceKey = "01", t => t.sourceKey = "99999999999999999999", t => t.book = "AED_OTHER", t => t.workshopId = "south-gate", t => t.currency = "SGD", t => t.invoiceCents = 0, t => t.invoiceCents = 1000000000001, t => t.invoiceNumber = "IV\n1", t => t.plateKey = "WXY 1234", t => t.plateKey = "", t => t.expiresAt = "2026-01-01T00:01:01Z", t => t.expiresAt = t.issuedAt, t => t.issuedAt = "2026-01-01 00:00:00" })
            Refused("CRM invoice challenge scope or validity differs. No source query was started.", () => ClearanceCycle.ValidateTarget(Target(change), Branch()));
    }

    /// <summary>
    /// Observer profile of the source; only the certified flag varies between cases.
    /// </summary>
    static InvoiceObserverProfile Source(bool certified = true) { return new InvoiceObserverProfile { SourceHost = "SHOP-PC", Instance = "A2006", Book = "AED_NORTHBAY", Workshop = "north-bay", EarningRevisionCertified = certified }; }
    /// <summary>
    /// The invoice a challenge asks about; its key 1, number and plate match the invoice in Paid.
    /// </summary>
    static InvoiceObserverTarget Wanted() { return new InvoiceObserverTarget { BindingId = Hex, Book = "AED_NORTHBAY", Workshop = "north-bay", Plate = "WXY 1234", InvoiceNumber = "IV-1", InvoiceKey = 1 }; }

    // One invoice of 212.00 fully paid by one receipt line: through a reconciled bank account, or in cash.
    static InvoiceObserverSnapshot Paid(bool cash) {
        var s = new InvoiceObserverSnapshot { RowsComplete = true, DatabaseGuid = "3b1f6c2a-8d4e-4f1a-9c7b-2e5d8a6f4c31", FamilyGuid = "7a2e9d4c-1b3f-4e8a-b6c5-9d0e1f2a3b4c", RecoveryForkGuid = "c9d8e7f6-a5b4-4c3d-8e2f-1a0b9c8d7e6f" };
        // Invoice key 1 is linked to its receivable record 101, whose paid amounts equal the 212
        // gross and leave 0 outstanding.
        s.Invoices.Add(new InvoiceObserverInvoice { Key = 1, ArKey = 101, ArSourceKey = 1, ArSourceType = "IV", Revision = 3, Plate = "WXY 1234", Number = "IV-1", NativeGuid = "6f1c2d3e-4a5b-4c6d-8e7f-90a1b2c3d4e5", Currency = "MYR", ArCurrency = "MYR", CurrencyRate = 1, ArCurrencyRate = 1, Gross = 212, ArGross = 212, ArLocalGross = 212, ArPaid = 212, ArLocalPaid = 212, Outstanding = 0, Cancelled = "F", Posted = "T", Status = "A", ArCancelled = "F", ArStatus = "A", ArGlPosted = true });
        s.Lines.Add(new InvoiceObserverLine { InvoiceKey = 1, Key = 11, Item = "SRV-OIL", Quantity = 1, LocalTotal = 212 });
        // The allocation points at receivable 101, not invoice 1, and applies the whole 212 from
        // payment 201.
        s.Allocations.Add(new InvoiceObserverAllocation { Key = 401, PaymentKey = 201, InvoiceKey = 101, Type = "RI", Revalue = "F", Amount = 212 });
        s.Payments.Add(new InvoiceObserverPayment { Key = 201, CashbookKey = 301, Cancelled = "F", Status = "A", Currency = "MYR", ToDebtorRate = 1, ToHomeRate = 1, Amount = 212, LocalAmount = 212, KnockoffAmount = 212, GlPosted = true, CashbookValid = true });
        // Method and account share one account number and one type code, bank or cash, so the
        // detail's classification agrees; changing one side gives the contradiction case below.
        string account = cash ? "320-0000" : "310-1000", kind = cash ? "SCH" : "SBK";
        s.Details.Add(new InvoiceObserverDetail { Key = 501, PaymentKey = 201, Method = cash ? "CASH" : "MAYBANK", MethodBankAccount = account, MethodActive = "T", IsReturned = "F", MethodSpecialAccType = kind, AccountSpecialAccType = kind, GlAccountNo = account, AccountCurrency = "MYR", ChequeNumber = "", FloatDay = 0, Amount = 212, DebtorAmount = 212, LocalAmount = 212, ToBankRate = 1, MethodExists = true, ClassificationCaptured = true, GlAccountExists = true });
        // The bank movement ties payment 201 and detail 501 to the same account; the bank case
        // carries a statement date and reconciliation 701, the cash case neither.
        s.Banks.Add(new InvoiceObserverBank { Key = 601, SourceKey = 201, DetailKey = 501, SourceType = "RP", Account = account, Amount = 212, StatementDate = cash ? (DateTime?)null : new DateTime(2025, 1, 31), ReconciliationKey = cash ? (long?)null : 701 });
        return s;
    }

    [Fact]
    public void EvaluateGivesVerdictsOnlyWhenEveryGuardHolds() {
        var bank = InvoiceClearanceObserver.Evaluate(Source(), Wanted(), Paid(false));
        // With every guard holding, a reconciled bank receipt and a cash receipt each give
        // fully_true, with different reasons.
        Assert.Equal(new[] { "fully_true", "fully_money_paid_all_bank_methods_reconciled" }, new[] { bank.Eligibility, bank.Reason });
        var cash = InvoiceClearanceObserver.Evaluate(Source(), Wanted(), Paid(true));
        Assert.Equal(new[] { "fully_true", "fully_money_paid_all_supported_methods_cleared" }, new[] { cash.Eligibility, cash.Reason });
        // Cases the observer decides as false: money still outstanding, or bank funding with
        // neither a statement date nor a reconciliation yet.
        var falseCases = new Dictionary<string, Action<InvoiceObserverSnapshot>> {
            { "invoice_outstanding", s => { s.Invoices[0].Outstanding = 212; s.Invoices[0].ArPaid = s.Invoices[0].ArLocalPaid = 0; } },
            { "verified_bank_funding_uncleared", s => { s.Banks[0].StatementDate = null; s.Banks[0].ReconciliationKey = null; } } };
        foreach (var c in falseCases) {
            var snapshot = Paid(false); c.Value(snapshot);
            var r = InvoiceClearanceObserver.Evaluate(Source(), Wanted(), snapshot);
            Assert.Equal(new[] { "fully_false", c.Key }, new[] { r.Eligibility, r.Reason });
        }
        // Each case breaks one guard and must give unknown with that reason: a payment of 250
        // applying 212 with 38 unapplied gives whole_receipt_money_graph_invalid, and clearing
        // only the reconciliation key gives unknown, while clearing it together with the statement
        // date gave false above.
        var unknownCases = new Dictionary<string, Action<InvoiceObserverSnapshot>> {
            { "invoice_identity_mismatch", s => s.Invoices[0].Plate = "WXY 1235" },
            { "invoice_state_unknown", s => s.Invoices[0].Cancelled = "X" },
            { "invoice_fx_or_withholding_unsupported", s => s.Invoices[0].HasWithholding = true },
            { "invoice_settlement_ambiguous", s => s.Invoices[0].ArLocalPaid = 200 },
            { "invoice_not_fully_money_funded", s => s.Allocations[0].Revalue = "T" },
            { "whole_receipt_money_graph_invalid", s => { s.Payments[0].Amount = s.Payments[0].LocalAmount = 250; s.Payments[0].Unapplied = 38; } },
            { "native_method_account_classification_contradiction", s => s.Details[0].AccountSpecialAccType = "SCH" },
            { "bank_method_lineage_ambiguous", s => s.Banks[0].Account = "310-2000" },
            { "bank_reconciliation_link_invalid", s => s.Banks[0].ReconciliationKey = null },
            { "extra_bank_funding_movement", s => s.Banks.Add(new InvoiceObserverBank { Key = 602, SourceKey = 201, DetailKey = 999, SourceType = "RP", Account = "310-1000", Amount = 5 }) },
            { "source_database_epoch_unavailable", s => s.FamilyGuid = "" } };
        foreach (var c in unknownCases) {
            var snapshot = Paid(false); c.Value(snapshot);
            var r = InvoiceClearanceObserver.Evaluate(Source(), Wanted(), snapshot);
            Assert.Equal(new[] { "unknown", c.Key }, new[] { r.Eligibility, r.Reason });
        }
        var otherBook = Wanted(); otherBook.Book = "AED_SOUTHGATE";
        Assert.Equal("identity_scope_invalid", InvoiceClearanceObserver.Evaluate(Source(), otherBook, Paid(false)).Reason);
        // An uncertified source gives unknown yet the same financial hash as the certified bank
        // case, so certification changes the verdict without feeding the hash.
        var uncertified = InvoiceClearanceObserver.Evaluate(Source(false), Wanted(), Paid(false));
        Assert.Equal(new[] { "unknown", "earning_revision_not_certified" }, new[] { uncertified.Eligibility, uncertified.Reason });
        Assert.Equal(bank.FinancialHash, uncertified.FinancialHash);
    }

    /// <summary>
    /// A complete snapshot batch whose source snapshot ends one second after it starts, reported as
    /// taking 100 ms.
    /// </summary>
    static InvoiceObserverBatch Batch(long elapsed = 100, string ended = "2026-01-01T00:00:01.0000000+00:00") {
        return new InvoiceObserverBatch { RowsComplete = true, IsolationProfile = "snapshot-primary-v1", ElapsedMilliseconds = elapsed, SourceSnapshotStarted = "2026-01-01T00:00:00.0000000+00:00", SourceSnapshotEnded = ended };
    }

    [Fact]
    public void ProofIsCompleteOnlyWhenEveryEchoAndWindowHolds() {
        var bank = InvoiceClearanceObserver.Evaluate(Source(), Wanted(), Paid(false));
        var proof = ClearanceCycle.Proof(Target(), Batch(), bank, "epoch");
        Assert.True((bool)proof["complete"]); Assert.Equal("fully_true", proof["eligibility"]);
        // The bank proof's first funding detail carries reconciliation id 701 and no cash book
        // key; the cash proof below carries cash book 301 and a null reconciliation id.
        var lineage = (Dictionary<string, object>)((Dictionary<string, object>)((List<Dictionary<string, object>>)((List<Dictionary<string, object>>)proof["payments"])[0]["fundingDetails"])[0])["lineage"];
        Assert.Equal("701", lineage["bankReconId"]); Assert.False(lineage.ContainsKey("cashBookId"));
        var cash = ClearanceCycle.Proof(Target(), Batch(), InvoiceClearanceObserver.Evaluate(Source(), Wanted(), Paid(true)), "epoch");
        var cashLineage = (Dictionary<string, object>)((Dictionary<string, object>)((List<Dictionary<string, object>>)((List<Dictionary<string, object>>)cash["payments"])[0]["fundingDetails"])[0])["lineage"];
        Assert.Null(cashLineage["bankReconId"]); Assert.Equal("301", cashLineage["cashBookId"]);

        // Targets that differ from the snapshot in plate, invoice number, amount by one cent, or
        // source key make the proof incomplete and unknown, with no payments disclosed.
        foreach (var t in new[] { Target(x => x.plateKey = "WXY1235"), Target(x => x.invoiceNumber = "IV-2"), Target(x => x.invoiceCents = 21201), Target(x => x.sourceKey = "2") }) {
            var p = ClearanceCycle.Proof(t, Batch(), bank, "epoch");
            Assert.False((bool)p["complete"]); Assert.Equal("unknown", p["eligibility"]); Assert.Empty((List<Dictionary<string, object>>)p["payments"]);
        }
        // Elapsed is only 100 ms here, yet a snapshot window of 2.5 seconds alone makes the proof
        // incomplete; the next case fails on elapsed 2001 ms instead.
        Assert.False((bool)ClearanceCycle.Proof(Target(), Batch(ended: "2026-01-01T00:00:02.5000000+00:00"), bank, "epoch")["complete"]);
        var slow = ClearanceCycle.Proof(Target(), Batch(elapsed: 2001), bank, "epoch");
        Assert.False((bool)slow["complete"]); Assert.Equal("source_query_exceeds_two_second_window", slow["reason"]);
        // With no batch the reason is source_result_missing; with a failed batch its failure
        // becomes the reason, and the target's 21200 cents is still echoed as outstanding.
        Assert.Equal("source_result_missing", ClearanceCycle.Proof(Target(), null, null, "epoch")["reason"]);
        var failed = Batch(); failed.Failure = "source_read_failed";
        var missing = ClearanceCycle.Proof(Target(), failed, null, "epoch");
        Assert.Equal("source_read_failed", missing["reason"]); Assert.Equal(21200L, ((Dictionary<string, object>)missing["invoice"])["outstandingCents"]);
    }

    [Fact]
    public void OnboardingSignatureIsTheExactHmac() {
        // Pins the exact hex of the signature over token, challenge id, nonce and body, so any
        // change to how those are combined breaks this test.
        Assert.Equal("ba6e40a2fb747ebb6b398d28f1ec6cb00bdebdb811436867a3b01f64de66482f", InvoiceOnboardingCycle.Signature("token-1", Hex, Nonce, "{\"status\":\"ready\"}"));
    }

    /// <summary>
    /// An enrollment that matches this PC's host and the instance A2006 used by the support
    /// entries.
    /// </summary>
    static readonly Enrollment Enrolled = new Enrollment { Endpoint = "https://sales-crm.example/mccc-autocount-api.php", AgentId = "elralix-demo", Key = Hex, SourceHost = Host, Instance = "A2006" };

    static ApprovedSourceSupport Support(Action<Dictionary<string, object>> change = null, Action<ApprovedSourceSupport> entryChange = null) {
        // Host and instance are wildcards and the observer fields echo the build's own values; the
        // entry's hash is Local.Digest of the same serialized JSON, so a manifest change keeps the
        // hash consistent while entryChange can break it.
        var p = new Dictionary<string, object> { { "schema", 1 }, { "id", "sdk-2-1" }, { "revision", 1 }, { "readerVersion", "2026.10.27.2" }, { "executableSha256", Hex }, { "executableBytes", 1 }, { "observerVersion", InvoiceClearanceObserver.Version }, { "observerSha256", SourceRevisionAttestation.ObserverSha256 }, { "nativeSaveRevisionProfile", "iv-lastupdate-v1" }, { "sourceHost", "*" }, { "instance", "*" }, { "installedDirectory", "C:\\AutoCount" },
            { "files", new[] { new { name = "AutoCount.Sales.dll", sha256 = Hex, bytes = 1 }, new { name = "AutoCount.Accounting.dll", sha256 = Hex, bytes = 1 } } } };
        if (change != null) change(p);
        string json = Local.Json.Serialize(p);
        var entry = new ApprovedSourceSupport { supportProfileJson = json, supportProfileHash = Local.Digest(json), sourceHost = Host, instance = "A2006", supportProfileId = "sdk-2-1", revision = 1 };
        if (entryChange != null) entryChange(entry);
        return entry;
    }

    [Fact]
    public void ParseRefusesAnyManifestThatIsNotForThisBuildAndEnrollment() {
        // A hash that no longer matches the JSON gets its own message.
        Refused("Approved source manifest hash differs.", () => SourceRevisionAttestation.Parse(Support(entryChange: e => e.supportProfileHash = Hex), Enrolled));
        // Another reader version, observer hash or host in the manifest, or another instance or
        // revision in the entry, means the support is not for this build and enrollment.
        foreach (var entry in new[] { Support(p => p["readerVersion"] = "2026.10.27.1"), Support(p => p["observerSha256"] = Hex), Support(p => p["sourceHost"] = "OTHER-PC"), Support(entryChange: e => e.instance = "B2006"), Support(entryChange: e => e.revision = 2) })
            Refused("Source support is not approved for this build and enrollment.", () => SourceRevisionAttestation.Parse(entry, Enrolled));
        // File lists refused: the second library missing, a duplicate name differing only in case,
        // and a file of 0 bytes.
        foreach (var entry in new[] { Support(p => p["files"] = new[] { new { name = "AutoCount.Sales.dll", sha256 = Hex, bytes = 1 } }), Support(p => p["files"] = new[] { new { name = "AutoCount.Sales.dll", sha256 = Hex, bytes = 1 }, new { name = "autocount.sales.dll", sha256 = Hex, bytes = 1 } }), Support(p => p["files"] = new[] { new { name = "AutoCount.Sales.dll", sha256 = Hex, bytes = 1 }, new { name = "AutoCount.Accounting.dll", sha256 = Hex, bytes = 0 } }) })
            Refused("Unsupported source SDK file manifest.", () => SourceRevisionAttestation.Parse(entry, Enrolled));
    }

    [Fact]
    public void OnboardingBodyMustFitDeliversBudgetWithItsResultEscaped() {
        var cycle = new InvoiceOnboardingCycle(new Server(Enrolled), new[] { Branch() }, new SourceRevisionAttestation(Enrolled), (c, p) => null, Path.GetTempPath());
        // Wrap is private, so it is reached by reflection, and its exception arrives inside a
        // TargetInvocationException.
        var wrap = typeof(InvoiceOnboardingCycle).GetMethod("Wrap", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        // 100,000 quote characters escape to at least 200,000 characters of JSON, which the test
        // expects to exceed the evidence limit.
        var result = new Dictionary<string, object> { { "status", "ready" }, { "sample", new string('"', 100000) } };
        var error = Assert.Throws<System.Reflection.TargetInvocationException>(() => wrap.Invoke(cycle, new object[] { new OnboardingChallenge { challengeId = Hex, challengeNonce = Nonce, supportProfileHash = Hex }, Branch(), result }));
        Assert.Equal("Onboarding result exceeds evidence limit.", error.InnerException.Message);
    }

    [Fact]
    public void OnboardingValidateRefusesWindowScopeAndUnapprovedSupport() {
        var support = Support();
        var cycle = new InvoiceOnboardingCycle(new Server(Enrolled), new[] { Branch() }, new SourceRevisionAttestation(Enrolled, new[] { support }), (c, p) => null, Path.GetTempPath());
        Func<Action<OnboardingChallenge>, OnboardingChallenge> challenge = change => {
            // A challenge valid for the approved support: issued now with a 50-second window, for
            // this host, the baseline profile and configuration revision 1.
            var c = new OnboardingChallenge { challengeId = Hex, challengeNonce = Nonce, issuedAt = DateTimeOffset.UtcNow.ToString("o"), expiresAt = DateTimeOffset.UtcNow.AddSeconds(50).ToString("o"), profileHash = support.supportProfileHash, supportProfileHash = support.supportProfileHash, supportProfileId = "sdk-2-1", sourceHost = Host, instance = "A2006", workshop = "north-bay", book = "AED_NORTHBAY", agentId = "north-bay-sales", configurationRevision = 1 };
            change(c); return c;
        };
        // Refused on window or scope: a 70-second window, an issue time 10 seconds ahead, an
        // expiry already past, another host, revision 2, or a profile hash that differs from the
        // support hash.
        foreach (var change in new Action<OnboardingChallenge>[] { c => c.expiresAt = DateTimeOffset.UtcNow.AddSeconds(70).ToString("o"), c => c.issuedAt = DateTimeOffset.UtcNow.AddSeconds(10).ToString("o"), c => c.expiresAt = DateTimeOffset.UtcNow.AddSeconds(-1).ToString("o"), c => c.sourceHost = "OTHER-PC", c => c.configurationRevision = 2, c => c.profileHash = Hex })
            Refused("Invoice onboarding challenge scope or validity differs. No native read started.", () => cycle.Validate(challenge(change)));
        // Setting profileHash together with supportProfileHash keeps them equal, so scope holds
        // and only the support check fails; an unknown support id fails the same way.
        foreach (var change in new Action<OnboardingChallenge>[] { c => c.profileHash = c.supportProfileHash = Hex, c => c.supportProfileId = "sdk-2-2" })
            Refused("Invoice onboarding support is not approved.", () => cycle.Validate(challenge(change)));
    }
}
