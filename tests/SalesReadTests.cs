using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using SolriRo;
using ZenneLia;
using Xunit;

public class SalesReadTests {
    /// <summary>
    /// Walks the CRM state from documents to the workshop's map, keyed by document key such as
    /// "IV:1"; the cast throws if nothing was uploaded for that workshop.
    /// </summary>
    static Dictionary<string, object> Documents(Stand stand, string workshop) { return (Dictionary<string, object>)((Dictionary<string, object>)stand.Crm()["documents"])[workshop]; }
    /// <summary>
    /// Convert.ToInt64 keeps comparisons independent of which numeric type the JSON deserializer
    /// produced for the branch field.
    /// </summary>
    static long Field(Stand stand, int branch, string name) { return Convert.ToInt64(Stand.Branch(stand.Crm(), branch)[name]); }

    [Fact]
    public void SalesReadUploadsEveryDocumentWithTheQualityOfItsBook() {
        var stand = new Stand();
        Assert.Equal("North Bay: sales read delivered; complete.", stand.Reader(0).Sync());
        // The second branch cannot take a snapshot but still delivers, as the South Gate document
        // keys checked below show.
        Assert.Equal("South Gate: sales read delivered; snapshot unavailable.", stand.Reader(1).Sync());
        var north = Documents(stand, "north-bay");
        // Ordinal ordering makes the comparison independent of culture and dictionary order; the
        // seeded north book gives one CN, two CS and four IV documents, seven in all, the received
        // count the next test starts from.
        Assert.Equal(new[] { "CN:1", "CS:1", "CS:2", "IV:1", "IV:2", "IV:3", "IV:4" }, north.Keys.OrderBy(k => k, StringComparer.Ordinal));
        Assert.Equal("BKT 77", ((Dictionary<string, object>)north["CS:2"])["vehicleReference"]);
        Assert.Equal(true, ((Dictionary<string, object>)north["CS:1"])["transferredToInvoice"]);
        Assert.Equal("212.0000", ((Dictionary<string, object>)north["IV:1"])["paidLocal"]);
        Assert.Equal("IV-00003", ((Dictionary<string, object>)north["CN:1"])["originalInvoiceNo"]);
        Assert.Equal(new[] { "CS:1", "IV:1" }, Documents(stand, "south-gate").Keys.OrderBy(k => k, StringComparer.Ordinal));
        var crm = stand.Crm();
        var northBranch = Stand.Branch(crm, 0); var southBranch = Stand.Branch(crm, 1);
        Assert.Equal("complete", northBranch["status"]);
        var complete = (Dictionary<string, object>)northBranch["lastComplete"];
        Assert.Equal("sql_snapshot", complete["consistency"]);
        // Only a complete snapshot read records reporting coverage with its history start; the
        // snapshot-unavailable branch below leaves it null.
        Assert.Equal("2024-01-01", ((Dictionary<string, object>)complete["reportingCoverage"])["historyStart"]);
        Assert.Equal("snapshot_unavailable", southBranch["status"]);
        Assert.Null(((Dictionary<string, object>)southBranch["lastComplete"])["reportingCoverage"]);
    }

    [Fact]
    public void SecondRunSendsOnlyChangedDocuments() {
        var stand = new Stand();
        stand.Reader(0).Sync();
        Assert.Equal(7, Field(stand, 0, "received"));
        string statePath = Path.Combine(stand.Root, "profiles", "north-bay-sales", "state.dpapi");
        // Overwriting one stored hash makes IV:2 look changed since the last run, so the second
        // sync resends only that document and received goes from 7 to 8.
        var state = Local.Unprotect<State>(statePath); state.Hashes["IV:2"] = "changed"; Local.Protect(statePath, state);
        // Reading the sequence just before the second run isolates that run's effect from the
        // first.
        long sequence = Field(stand, 0, "sequence");
        stand.Reader(0).Sync();
        Assert.Equal(8, Field(stand, 0, "received"));
        Assert.Equal(sequence + 2, Field(stand, 0, "sequence"));
    }

    [Fact]
    public void PendingOutboxIsDeliveredFirstAndAnOlderRevisionIsRetained() {
        var stand = new Stand(state => state["unavailable"] = new[] { "ingest" });
        // With ingest unavailable the sync fails with HTTP 503, leaving its prepared upload
        // pending on disk.
        Assert.Equal(503, Assert.Throws<SourceApiFailure>(() => stand.Reader(0).Sync()).HttpStatus);
        stand.ChangeCrm(state => state.Remove("unavailable"));
        // This message differs from the normal complete one, showing the pending outbox was
        // delivered first; it held all seven north documents.
        Assert.Equal("North Bay: protected sales read delivered.", stand.Reader(0).Sync());
        Assert.Equal(7, Documents(stand, "north-bay").Count);

        stand.ChangeCrm(state => state["unavailable"] = new[] { "ingest" });
        Assert.Throws<SourceApiFailure>(() => stand.Reader(0).Sync());
        // Raising the branch revision to 2 while an outbox from the failed run is pending makes
        // that outbox belong to an older revision; it ends up as the single file under
        // retained-outboxes, and the fresh read adds seven receipts, 7 + 7 = 14.
        stand.ChangeCrm(state => { state.Remove("unavailable"); Stand.Branch(state, 0)["revision"] = 2; });
        Assert.Equal("North Bay: sales read delivered; complete.", stand.Reader(0).Sync());
        Assert.Single(Directory.GetFiles(Path.Combine(stand.Root, "profiles", "north-bay-sales", "retained-outboxes")));
        Assert.Equal(14, Field(stand, 0, "received"));
    }

    [Fact]
    public void EmptyBookWithoutHistoryStartIsNotAssertedAsZeroSales() {
        // An empty book with a blank history start cannot prove that no sales exist, so Sync
        // throws ReadFailure with status empty_unverified instead of reporting zero.
        var stand = new Stand(state => { Stand.Branch(state, 0)["book"] = "AED_EMPTY"; Stand.Branch(state, 0)["historyStart"] = ""; });
        Assert.Equal("empty_unverified", Assert.Throws<ReadFailure>(() => stand.Reader(0).Sync()).Status);
    }

    [Fact]
    public void ObserverFindsPaidInvoicesFullyTrueAndTheOutstandingOneFullyFalse() {
        // Constructed only for its side effects: it points the data directory at a fresh home and
        // writes the enrollment that Local.Load reads next.
        new Stand();
        var enrollment = Local.Load();
        var source = new InvoiceObserverProfile { SourceHost = enrollment.SourceHost, Instance = enrollment.Instance, Book = "AED_NORTHBAY", Workshop = "north-bay", EarningRevisionCertified = true };
        // Pairs each plate with its position: index 2 gives binding iv-3, plate JKL 5, invoice
        // IV-00003 and key 3.
        var targets = new[] { "WXY 1234", "VBA 88", "JKL 5" }.Select((plate, i) => new InvoiceObserverTarget { BindingId = "iv-" + (i + 1), Book = source.Book, Workshop = source.Workshop, Plate = plate, InvoiceNumber = "IV-0000" + (i + 1), InvoiceKey = i + 1 }).ToList();
        // The lpc: prefix uses the shared-memory protocol to the enrolled local instance, opening
        // the book as the catalog with Windows authentication and read-only intent.
        var b = new SqlConnectionStringBuilder { DataSource = "lpc:.\\" + enrollment.Instance, InitialCatalog = source.Book, IntegratedSecurity = true, ConnectTimeout = 10, ApplicationIntent = ApplicationIntent.ReadOnly, ApplicationName = "SolriRo Read Only" };
        InvoiceObserverBatch batch;
        using (var connection = new SqlConnection(b.ConnectionString)) { connection.Open(); batch = new InvoiceClearanceObserver().Read(connection, source, targets); }
        // Passing Failure as the message shows why the read stopped if rows were incomplete.
        Assert.True(batch.RowsComplete, batch.Failure);
        Assert.Equal("snapshot-primary-v1", batch.IsolationProfile);
        // Results come back in target order: the first two invoices are paid, the third is still
        // outstanding.
        Assert.Equal(new[] { "fully_true", "fully_true", "fully_false" }, batch.Results.Select(r => r.Eligibility));
        Assert.Equal(new[] { "fully_money_paid_all_bank_methods_reconciled", "fully_money_paid_all_supported_methods_cleared", "invoice_outstanding" }, batch.Results.Select(r => r.Reason));
        Assert.All(batch.Results, r => Assert.Equal("3b1f6c2a-8d4e-4f1a-9c7b-2e5d8a6f4c31", r.DatabaseGuid));
    }
}
