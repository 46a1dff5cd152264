/*
 * Runs the sync and onboarding cycles end to end against a Stand, whose constructor callback edits
 * its starting state and whose Crm and ChangeCrm read and alter that state between calls.
 * Local.Load takes no argument yet sees the enrollment the latest Stand set up, so tests must not
 * overlap, and the assembly attribute runs them one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolriRo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CrmTests {
    /// <summary>
    /// Builds the cycle the way a run does, from the loaded enrollment, its profiles and an
    /// attestation of the server's approved support; wrap defaults to a real native read, and a
    /// test can pass a counting one instead.
    /// </summary>
    static string VerifyQueued(Stand stand, Func<OnboardingChallenge, Profile, Dictionary<string, object>> wrap = null) {
        var server = new Server(Local.Load());
        Profile[] profiles = server.Profiles();
        var attestation = new SourceRevisionAttestation(server.Config, server.ApprovedSourceSupport);
        return new InvoiceOnboardingCycle(server, profiles, attestation, wrap ?? ((check, profile) => InvoiceNativeProbe.Read(server.Config, profile, check, attestation)), stand.Root).Run();
    }

    [Fact]
    public void VerifyQueuedInvoiceBooksWithEmptyQueue() {
        Assert.Equal("Invoice onboarding: no queued source checks.", VerifyQueued(new Stand()));
    }

    [Fact]
    public void QueuedCheckWithUnapprovedSupportIsRefusedBeforeNativeRead() {
        var stand = new Stand(state => {
            Stand.Branch(state, 0)["claimed"] = true;
            // One queued check whose support id is not among the approved ones; the zero read
            // count proves the refusal comes before wrap is called.
            state["onboardingQueue"] = new[] { new Dictionary<string, object> { { "workshop", "north-bay" }, { "supportProfileId", "unlisted-sdk" } } };
        });
        int reads = 0;
        var error = Assert.Throws<InvalidOperationException>(() => VerifyQueued(stand, (check, profile) => { reads++; return null; }));
        Assert.Equal("Invoice onboarding support is not approved.", error.Message);
        Assert.Equal(0, reads);
    }

    [Fact]
    public void InvoiceClearanceDeliversEvidenceForEveryChallenge() {
        var stand = new Stand();
        Assert.Equal("North Bay: invoice clearance evidence acknowledged.", stand.Reader(0).SyncInvoiceClearance());
        // The default Stand yields three observations; all are stored as incomplete, yet the sync
        // still reports acknowledgement.
        var observations = ((ArrayList)stand.Crm()["observations"]).Cast<Dictionary<string, object>>().ToList();
        Assert.Equal(3, observations.Count);
        Assert.All(observations, o => Assert.False((bool)o["complete"]));
    }

    [Fact]
    public void PendingClearanceOutboxIsDeliveredFirstAndA409RetainsIt() {
        var stand = new Stand(state => state["unavailable"] = new[] { "invoice-clearance-observe" });
        var failure = Assert.Throws<SourceApiFailure>(() => stand.Reader(0).SyncInvoiceClearance());
        Assert.Equal(503, failure.HttpStatus);
        stand.ChangeCrm(state => state.Remove("unavailable"));
        // With the observe endpoint back, the unchanged challenge count shows the stored evidence
        // was delivered without any new challenge being issued.
        int issued = ((Dictionary<string, object>)stand.Crm()["clearanceChallenges"]).Count;
        Assert.Equal("North Bay: invoice clearance evidence acknowledged.", stand.Reader(0).SyncInvoiceClearance());
        Assert.Equal(issued, ((Dictionary<string, object>)stand.Crm()["clearanceChallenges"]).Count);

        stand.ChangeCrm(state => state["unavailable"] = new[] { "invoice-clearance-observe" });
        Assert.Throws<SourceApiFailure>(() => stand.Reader(0).SyncInvoiceClearance());
        stand.ChangeCrm(state => {
            state.Remove("unavailable");
            // With every challenge expired, the evidence stored by the failed sync ends up
            // retained: the outbox file is gone and two files sit in the retained folder.
            foreach (Dictionary<string, object> challenge in ((Dictionary<string, object>)state["clearanceChallenges"]).Values) challenge["expiresAt"] = "2026-01-01T00:00:00.000Z";
        });
        Assert.Equal("North Bay: invoice clearance evidence retained for review.", stand.Reader(0).SyncInvoiceClearance());
        string profileFolder = Path.Combine(stand.Root, "profiles", "north-bay-sales");
        Assert.False(File.Exists(Path.Combine(profileFolder, "invoice-clearance-outbox.dpapi")));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(profileFolder, "retained-invoice-clearance")).Length);
    }

    [Fact]
    public void ProfilesRefuseAnotherServerIdentity() {
        // Only the source host in the CRM state differs from this PC.
        new Stand(state => state["sourceHost"] = "ANOTHER-PC");
        var error = Assert.Throws<InvalidOperationException>(() => new Server(Local.Load()).Profiles());
        Assert.Equal("CRM server identity differs from this installation.", error.Message);
    }

    [Fact]
    public void MissingEnrollmentStopsWithItsMessage() {
        new Stand(enroll: false);
        var error = Assert.Throws<InvalidOperationException>(() => Local.Load());
        Assert.Equal("Run on the enrolled AutoCount server under the same Windows user as its branch connector.", error.Message);
    }
}
