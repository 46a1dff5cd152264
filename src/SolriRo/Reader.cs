/*
 * Reads sales documents from a local SQL Server book over shared memory, stages them as protected
 * page files, and uploads only changed documents through a sequenced outbox that can resume after
 * a failure. Sync first finishes or retires any pending outbox. It then reads three document
 * tables in key order under one snapshot, or a repeatable-read transaction per page, and claims a
 * starting sequence from the server. Next it writes batches of changed documents plus a final
 * manifest batch. Deliver sends those batches in order and persists progress after each
 * acknowledgment, then stores the new sequence and per-document digests that decide what the next
 * run resends. SyncInvoiceClearance separately runs a clearance cycle that reads the book only
 * while the source revision is certified.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SolriRo {
    /// <summary>
    /// Each instance is bound to one profile and keeps its state, staged pages and outbox in a
    /// folder named after that profile's agentId under the chosen root.
    /// </summary>
    public sealed class Reader {
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        private readonly Server server;
        private readonly Profile profile;
        private readonly string folder;
        /// <summary>
        /// Holds the last delivered sequence and the per-document digests from that delivery; Sync
        /// compares fresh digests against it, and Deliver replaces it once every page is
        /// acknowledged.
        /// </summary>
        private State state;
        private readonly Action<string> report;
        /// <summary>
        /// When null, SyncInvoiceClearance builds a new attestation from the server configuration
        /// on each cycle.
        /// </summary>
        private readonly SourceRevisionAttestation revisionAttestation;

        public Reader(Server s, Profile p, Action<string> progress, string stateRoot = null,
                      SourceRevisionAttestation attestation = null) {
            Local.Validate(p); server = s; profile = p; report = progress;
            revisionAttestation = attestation;
            folder = Path.Combine(stateRoot ?? Local.Root, "profiles", p.agentId);
            Directory.CreateDirectory(folder);
            // The state file is read once here; later changes reach disk only through Save.
            state = File.Exists(Path.Combine(folder, "state.dpapi"))
                ? Local.Unprotect<State>(Path.Combine(folder, "state.dpapi")) : new State();
        }

        private SqlConnection Open() {
            // The "lpc:" prefix selects the shared-memory protocol to a named instance on this
            // machine, and integrated security signs in as the Windows account running the reader.
            var b = new SqlConnectionStringBuilder {
                DataSource = "lpc:.\\" + server.Config.Instance, InitialCatalog = profile.book,
                IntegratedSecurity = true, ConnectTimeout = 10,
                ApplicationIntent = ApplicationIntent.ReadOnly,
                ApplicationName = "SolriRo Read Only"
            };
            var c = new SqlConnection(b.ConnectionString);
            try {
                c.Open();
                // After opening, this confirms that the session is in the profile's book and
                // really uses shared memory; any other database or transport yields 0 and Require
                // rejects the connection.
                using (var verify = new SqlCommand("SELECT CASE WHEN DB_NAME()=@book AND CONVERT(varchar(40),CONNECTIONPROPERTY('net_transport'))='Shared memory' THEN 1 ELSE 0 END", c)) {
                    verify.Parameters.Add("@book", SqlDbType.NVarChar, 128).Value = profile.book;
                    Local.Require(Convert.ToInt32(verify.ExecuteScalar()) == 1, "Local source identity did not match.");
                }
                // Statements that wait more than 5000 ms for a lock fail instead of blocking; the
                // setting lasts for the whole connection.
                using (var timeout = new SqlCommand("SET LOCK_TIMEOUT 5000", c)) timeout.ExecuteNonQuery();
                return c;
            } catch { c.Dispose(); throw; }
        }

        private string Page(string id, int n) {
            // Ids must be 32 lowercase hex characters, the "N" form of a Guid, so the file name
            // cannot leave the pages folder; n stays within six digits.
            Local.Require(Regex.IsMatch((id ?? ""), "\\A[a-f0-9]{32}\\z") && n >= 0 && n <= 200001,
                "Invalid protected outbox identity.");
            // Page 7 of an outbox becomes "<id>-000007.dpapi", so file names sort in page order.
            return Path.Combine(folder, "pages", id + "-" + n.ToString("D6", CI) + ".dpapi");
        }

        /// <summary>
        /// The whole State is written each time; callers invoke this right after changing Sequence
        /// or Hashes.
        /// </summary>
        private void Save() { Local.Protect(Path.Combine(folder, "state.dpapi"), state); }

        private void Deliver(Outbox box) {
            // Delivery is refused if the profile revision changed since the outbox was built or
            // the counters are out of range; Next equal to Pages is allowed and means every page
            // was already acknowledged.
            Local.Require(box.Revision == profile.revision && box.Pages >= 1 &&
                          box.Next >= 0 && box.Next <= box.Pages,
                          "Sales configuration changed while an outbox was pending.");
            // Starting at Next skips pages the server acknowledged on an earlier run.
            for (int n = box.Next; n < box.Pages; n++) {
                string raw = Local.Unprotect<string>(Page(box.Id, n));
                var d = Local.Json.Deserialize<Dictionary<string, object>>(raw);
                // Each stored page must match the current profile and its expected sequence: page
                // n of an outbox starting at 40 must carry 41 + n.
                Local.Require(Convert.ToString(d["book"]) == profile.book &&
                              Convert.ToString(d["workshop"]) == profile.workshop &&
                              Convert.ToInt64(d["configurationRevision"]) == profile.revision &&
                              Convert.ToInt64(d["sequence"]) == box.StartSequence + n + 1,
                              "Protected batch identity does not match.");
                // The stored text is sent unchanged, so the checked fields are exactly what the
                // server receives.
                var response = server.Request("ingest", raw);
                // A mismatched acknowledgment stops delivery with Next still pointing at this
                // page.
                Local.Require(Convert.ToInt64(response["sequence"]) == box.StartSequence + n + 1,
                              "Unexpected sales acknowledgment.");
                box.Next = n + 1;
                // Progress is saved after every acknowledged page, so an interrupted run resumes
                // at the first unacknowledged page.
                Local.Protect(Path.Combine(folder, "outbox.dpapi"), box);
            }
            // With StartSequence 40 and 3 pages, sequences 41 to 43 were sent and Sequence becomes
            // 43, which the next claim is compared against.
            state.Sequence = box.StartSequence + box.Pages;
            state.Hashes = box.Hashes;
            Save();
            // State is saved before the outbox is deleted; if the process stops in between, the
            // next Sync finds Next equal to Pages, skips sending and repeats this bookkeeping.
            File.Delete(Path.Combine(folder, "outbox.dpapi"));
            for (int n = 0; n < box.Pages; n++) File.Delete(Page(box.Id, n));
            // The outbox's quality label reaches the server only after local files are removed.
            server.Seen(profile, box.Status);
        }

        /// <summary>
        /// Every batch, including the final "complete" one, uses this envelope, whose book,
        /// workshop, revision and sequence Deliver checks before sending.
        /// </summary>
        private Dictionary<string, object> Body(long seq, string op, List<Dictionary<string, object>> docs) {
            return new Dictionary<string, object> {
                {"book",profile.book},{"workshop",profile.workshop},{"sourceHost",server.Config.SourceHost},
                {"configurationRevision",profile.revision},{"sequence",seq},{"operation",op},
                {"documents",docs}
            };
        }

        public string Sync() {
            string outboxFile = Path.Combine(folder, "outbox.dpapi");
            if (File.Exists(outboxFile)) {
                Outbox existing = Local.Unprotect<Outbox>(outboxFile);
                // An outbox built for another revision cannot be delivered, so it is moved aside
                // under its Id and the state is reset, making the read below resend every
                // document.
                if (existing.Revision != profile.revision) {
                    string archive = Path.Combine(folder, "retained-outboxes");
                    Directory.CreateDirectory(archive);
                    File.Move(outboxFile, Path.Combine(archive, existing.Id + ".dpapi"));
                    state.Hashes.Clear(); state.Sequence = 0; Save();
                } else {
                    // A pending outbox for the current revision is finished instead of reading; a
                    // fresh read waits for the next call.
                    Deliver(existing);
                    return profile.branchName + ": protected sales read delivered.";
                }
            }

            // This Id names only the staging pages removed in the finally block; the outbox gets
            // its own Id later.
            string id = Guid.NewGuid().ToString("N");
            var all = new List<string>();
            var hashes = new Dictionary<string, string>();
            var pagePaths = new List<string>();
            bool usedSnapshot = false;
            DateTime sourceConnected = DateTime.UtcNow;
            string sourceConnectedText = sourceConnected.ToString("yyyy-MM-ddTHH:mm:ssZ", CI);
            // Running total of staged page text in UTF-8 bytes, capped at 500,000,000.
            long sourcePageBytes = 0;
            // One read must never stall the shared Windows scheduled task.
            DateTime sourceDeadline = DateTime.UtcNow.AddMinutes(3);
            // Outbox pages written in this call, kept so the finally block can remove them when no
            // outbox file was saved.
            var outboxPaths = new List<string>();
            try {
                using (SqlConnection c = Open()) {
                    using (var option = new SqlCommand(
                        "SELECT snapshot_isolation_state FROM sys.databases WHERE database_id=DB_ID()", c)) {
                        option.CommandTimeout = 20;
                        // A state of 1 means snapshot isolation is on; only then does one
                        // transaction cover all three tables, otherwise ReadPage opens a
                        // repeatable-read transaction per page.
                        usedSnapshot = Convert.ToInt32(option.ExecuteScalar()) == 1;
                    }
                    using (SqlTransaction stable = usedSnapshot
                               ? c.BeginTransaction(IsolationLevel.Snapshot) : null) {
                    // The connection time is retaken once the transaction exists; its text form
                    // keeps whole seconds for the coverage block.
                    sourceConnected = DateTime.UtcNow;
                    sourceConnectedText = sourceConnected.ToString("yyyy-MM-ddTHH:mm:ssZ", CI);
                    // These names are concatenated into SQL, so only these fixed values reach the
                    // query text.
                    string[] tables = { "IV", "CS", "CN" };
                    foreach (string kind in tables) {
                        using (var max = new SqlCommand(
                                   "SELECT ISNULL(MAX(DocKey),0) FROM dbo.[" + kind + "]", c,
                                   stable)) {
                            max.CommandTimeout = 20;
                            // The upper key is fixed before paging, so rows added later with
                            // larger keys wait for the next run; an empty table gives 0 and skips
                            // the loop.
                            long upper = Convert.ToInt64(max.ExecuteScalar(), CI);
                            long after = 0;
                            // Each page returns up to 100 documents with keys above after and at
                            // most upper, and after then moves to the last key returned.
                            while (after < upper) {
                                Local.Require(DateTime.UtcNow < sourceDeadline,
                                    "Source read exceeded three minutes. No new sales snapshot was uploaded.");
                                List<Dictionary<string, object>> page = ReadPage(
                                    c, stable, kind, after, upper);
                                // While after is below upper, some row must lie between them; an
                                // empty page means rows vanished, such as upper 500 with nothing
                                // above 300 left.
                                Local.Require(page.Count > 0, "Source inventory changed during the read.");
                                foreach (var item in page) {
                                    string key = Convert.ToString(item["kind"]) + ":" + item["docKey"];
                                    // A key seen twice within one read stops the run instead of
                                    // letting a later digest overwrite an earlier one.
                                    Local.Require(!hashes.ContainsKey(key), "Duplicate source document.");
                                    all.Add(key);
                                    hashes[key] = Local.Digest(Local.Json.Serialize(item));
                                    // Rows arrive ordered by DocKey, so after ends at the page's
                                    // highest key.
                                    after = Convert.ToInt64(item["docKey"], CI);
                                }
                                // The count spans all three tables, and reaching the limit aborts
                                // the whole read rather than uploading part of it.
                                Local.Require(all.Count <= 200000,
                                    "Source document limit reached. No partial inventory was completed.");
                                string rawPage = Local.Json.Serialize(page);
                                sourcePageBytes += Encoding.UTF8.GetByteCount(rawPage);
                                Local.Require(sourcePageBytes <= 500000000L,
                                    "Source read exceeds the protected staging limit.");
                                // Staging pages are numbered 0, 1, 2 in read order under the
                                // staging Id.
                                string path = Page(id, pagePaths.Count);
                                Local.Protect(path, rawPage);
                                pagePaths.Add(path);
                            }
                        }
                    }
                    // Only the snapshot transaction is committed here; ReadPage ends its own
                    // repeatable-read transactions.
                    if (stable != null) stable.Commit();
                    }
                }

                // Coverage is claimed only when a snapshot was used and the profile names a
                // history start.
                bool reportingHistory = usedSnapshot && profile.historyStart != "";
                // No snapshot gives "snapshot_unavailable" whatever the history; a snapshot with
                // an empty historyStart gives "history_unverified"; both give "complete".
                string quality = !usedSnapshot ? "snapshot_unavailable"
                    : profile.historyStart == "" ? "history_unverified" : "complete";
                // Zero documents are accepted only with coverage, since otherwise an empty result
                // cannot be told from a book without verified history.
                if (all.Count == 0 && !reportingHistory)
                    throw new ReadFailure("empty_unverified",
                        "The empty book has no verified history. Zero sales were not asserted.");

                var claim = server.Request("claim",
                    Local.Json.Serialize(new {
                        workshop = profile.workshop, revision = profile.revision,
                        sourceHost = server.Config.SourceHost
                    }));
                long seq = Convert.ToInt64(claim["sequence"], CI);
                // If the server's sequence differs from the one stored after the last delivery,
                // the stored digests may not describe what the server holds, so they are dropped
                // and every document is sent.
                if (state.Sequence != seq) state.Hashes.Clear();
                // Hashes holds the digests of the full read, not only changed documents, and
                // becomes the new state once delivery finishes.
                Outbox box = new Outbox { Id = Guid.NewGuid().ToString("N"), Revision = profile.revision,
                    StartSequence = seq, Hashes = hashes, Status = quality };
                foreach (string pagePath in pagePaths) {
                    List<Dictionary<string, object>> page = Local.Json.Deserialize<List<Dictionary<string, object>>>(Local.Unprotect<string>(pagePath));
                    var changed = new List<Dictionary<string, object>>();
                    foreach (var item in page) {
                        string key = Convert.ToString(item["kind"]) + ":" + item["docKey"];
                        // A document is resent when it is new or its digest differs from the last
                        // delivered one; unchanged documents appear only in the manifest.
                        string previous; if (!state.Hashes.TryGetValue(key, out previous) || previous != hashes[key]) changed.Add(item);
                    }
                    if (changed.Count > 0) {
                        // With seq 40 and two staged pages that have changes, those get 41 and 42
                        // and the complete batch 43, matching Deliver's StartSequence + n + 1
                        // check.
                        string raw = Local.Json.Serialize(Body(seq + box.Pages + 1, "documents", changed));
                        Local.Require(Encoding.UTF8.GetByteCount(raw) <= 8000000,
                                      "Sales batch exceeds the API limit.");
                        // Pages is read as the index and then incremented, so indexes run from 0
                        // without gaps.
                        string path = Page(box.Id, box.Pages++); outboxPaths.Add(path); Local.Protect(path, raw);
                    }
                }
                // When nothing changed, this batch is page 0 with sequence seq + 1, which still
                // satisfies Deliver's Pages >= 1.
                Dictionary<string, object> completeBody = Body(seq + box.Pages + 1, "complete",
                    new List<Dictionary<string, object>>());
                // The manifest lists every key read, including unchanged ones, so the server
                // receives the whole inventory each run.
                completeBody["manifest"] = all;
                // History can be proved even when a new shop has no checked transaction.
                if (reportingHistory) {
                    // Parsing the stored text back gives the same whole-second UTC instant
                    // reported as connectedAtUtc.
                    DateTime connected = DateTime.ParseExact(sourceConnectedText,
                        "yyyy-MM-ddTHH:mm:ssZ", CI,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                    completeBody["consistency"] = "sql_snapshot";
                    // A connection at 17:30 UTC therefore yields the following calendar day as
                    // reportingStart, while connectedAtUtc keeps the UTC text.
                    completeBody["reportingCoverage"] = new {
                        schema = 1, complete = true, checkedDocuments = all.Count,
                        historyStart = profile.historyStart,
                        // Reporting dates are taken in UTC+8.
                        reportingStart = connected.AddHours(8).ToString("yyyy-MM-dd", CI),
                        connectedAtUtc = sourceConnectedText
                    };
                }
                string complete = Local.Json.Serialize(completeBody);
                // A manifest over 8,000,000 bytes fails before any outbox file exists.
                Local.Require(Encoding.UTF8.GetByteCount(complete) <= 8000000,
                              "Inventory manifest exceeds the API limit.");
                string finalPath = Page(box.Id, box.Pages++); outboxPaths.Add(finalPath); Local.Protect(finalPath, complete);
                // The outbox file is written only after all its pages are on disk, so an outbox
                // found by a later Sync has every page.
                Local.Protect(outboxFile, box);
                report(profile.branchName + ": uploading " + all.Count.ToString("N0", CI) + " checked documents.");
                Deliver(box);
                // The quality label is shown with spaces, such as "history unverified".
                return profile.branchName + ": sales read delivered; " + quality.Replace('_', ' ') + ".";
            } finally {
                // Staging pages go on success and failure, along with any ".new" file beside them.
                foreach (string path in pagePaths) { File.Delete(path); File.Delete(path + ".new"); }
                // Outbox pages stay while an outbox file remains, so a failed delivery can resume
                // on the next Sync.
                if (!File.Exists(outboxFile))
                    foreach (string path in outboxPaths) { File.Delete(path); File.Delete(path + ".new"); }
            }
        }

        private static string Text(DataRow row, string name) {
            // Null columns become "" and other values are trimmed invariant-culture strings.
            return row.IsNull(name) ? "" : Convert.ToString(row[name], CI).Trim();
        }
        internal static string VehicleReference(DataRow row, string kind) {
            // Cash sales resolve the reference from BranchCode and DebtorName through
            // ZenneLia.SourcePlate.Resolve; IV and CN rows use BranchCode as read.
            return kind == "CS"
                ? ZenneLia.SourcePlate.Resolve(Text(row, "BranchCode"), Text(row, "DebtorName"))
                : Text(row, "BranchCode");
        }
        private static string Money(DataRow row, string name) {
            // Null amounts become "0.0000" and others get four decimals, so 12.5 becomes
            // "12.5000".
            return row.IsNull(name) ? "0.0000"
                : Convert.ToDecimal(row[name], CI).ToString("0.0000", CI);
        }
        private static bool Flag(DataRow row, string name) {
            string value = Text(row, name);
            // Only "T", "F" and an empty value, which counts as false, are accepted; anything else
            // stops the whole read.
            if (value == "T") return true;
            if (value == "F" || value == "") return false;
            throw new InvalidOperationException("Unexpected AutoCount boolean value.");
        }
        private static string Date(DataRow row, string name, string format) {
            // A missing required date throws, so no part of the read is uploaded.
            if (row.IsNull(name)) throw new InvalidOperationException("A required source date is missing.");
            return Convert.ToDateTime(row[name], CI).ToString(format, CI);
        }

        private List<Dictionary<string, object>> ReadPage(
                SqlConnection c, SqlTransaction snapshot, string kind, long after, long maximum) {
            // This check also limits the text concatenated into table names.
            if (kind != "IV" && kind != "CS" && kind != "CN") throw new InvalidOperationException("Unsupported source.");
            string header = kind == "CN" ? "ARCN" : "ARInvoice";
            // Columns a kind lacks are filled with constants so all kinds return one column set:
            // CS has no status, only CN carries an original invoice number, and CN paid amounts
            // are 0.
            string status = kind == "CS" ? "''" : "d.DocStatus";
            string refInvoice = kind == "CN" ? "d.OurInvoiceNo" : "''";
            string paidSource = kind == "CN" ? "CAST(0 AS decimal(19,2))" : "a.LocalPaymentAmt";
            // A cash sale counts as transferred only when it points at an IV that is not
            // cancelled, is posted and has DocStatus 'A'.
            string transferProof = kind == "CS"
                ? "CASE WHEN d.ToDocType='IV' AND EXISTS(SELECT 1 FROM dbo.IV t WHERE t.DocKey=d.ToDocKey AND t.Cancelled='F' AND t.PostToGL='T' AND t.DocStatus='A') THEN 1 ELSE 0 END"
                : "0";
            // Up to 100 documents in key order, each left-joined to its posting header through
            // ReferDocKey, so documents without one still appear with null posting columns.
            string q = "SET LOCK_TIMEOUT 5000; " +
                "SELECT TOP (100) d.DocKey,d.DocNo,d.DocDate,d.LastModified,d.Cancelled,d.PostToGL," +
                status + " DocStatus,d.CurrencyCode,d.BranchCode,d.DebtorName,d.DebtorCode," +
                "d.SalesLocation," + refInvoice + " OriginalInvoiceNo,d.NetTotal,d.LocalNetTotal,d.LocalTax,d.RoundAdj,d.FinalTotal," +
                "a.DocKey PostingKey,a.SourceType PostingSourceType,a.SourceKey PostingSourceKey,a.Cancelled PostingCancelled,a.LocalNetTotal PostingLocalNetTotal," +
                paidSource + " PaidLocal," + transferProof + " TransferredToInvoice " +
                "FROM dbo.[" + kind + "] d LEFT JOIN dbo.[" + header + "] a ON a.DocKey=d.ReferDocKey " +
                "WHERE d.DocKey>@after AND d.DocKey<=@maximum ORDER BY d.DocKey;";
            var result = new List<Dictionary<string, object>>();
            // Without a snapshot transaction, headers and lines are read in one
            // repeatable-read transaction.
            SqlTransaction repeatable = snapshot == null
                ? c.BeginTransaction(IsolationLevel.RepeatableRead) : null;
            try {
            SqlTransaction read = snapshot ?? repeatable;
            var headerTable = new DataTable();
            using (var cmd = new SqlCommand(q, c, read)) {
                cmd.CommandTimeout = 20;
                cmd.Parameters.Add("@after", SqlDbType.BigInt).Value = after;
                cmd.Parameters.Add("@maximum", SqlDbType.BigInt).Value = maximum;
                using (var a = new SqlDataAdapter(cmd)) a.Fill(headerTable);
            }
            // An empty header page commits and returns nothing, which Sync treats as rows having
            // vanished.
            if (headerTable.Rows.Count == 0) {
                if (repeatable != null) repeatable.Commit();
                return result;
            }

            var detailTable = new DataTable();
            var placeholders = new List<string>();
            using (var detail = new SqlCommand {
                Connection = c,
                Transaction = read,
                CommandTimeout = 20
            }) {
                // One BigInt parameter per header row, @k0 up to @k99, keeps the IN list
                // parameterized.
                int index = 0;
                foreach (DataRow row in headerTable.Rows) {
                    string key = "@k" + index++;
                    placeholders.Add(key);
                    detail.Parameters.Add(key, SqlDbType.BigInt).Value = row["DocKey"];
                }
                detail.CommandText =
                    "SELECT DocKey,DtlKey,ItemCode,Description,UOM,Qty,LocalSubTotal," +
                    "FromDocType,FromDocNo,FromDocDtlKey FROM dbo.[" + kind +
                    "DTL] WHERE DocKey IN (" + String.Join(",", placeholders) +
                    ") ORDER BY DocKey,DtlKey";
                using (var a = new SqlDataAdapter(detail)) a.Fill(detailTable);
            }
            // The transaction ends once both tables are filled; mapping below needs no database
            // access.
            if (repeatable != null) repeatable.Commit();

            var lines = new Dictionary<string, List<Dictionary<string, object>>>();
            foreach (DataRow d in detailTable.Rows) {
                // Lines are grouped under the DocKey text, the same string later used as docKey.
                string key = Text(d, "DocKey");
                if (!lines.ContainsKey(key)) lines[key] = new List<Dictionary<string, object>>();
                lines[key].Add(new Dictionary<string, object> {
                    {"detailKey",Text(d,"DtlKey")},{"itemCode",Text(d,"ItemCode")},
                    {"description",Text(d,"Description")},{"uom",Text(d,"UOM")},
                    {"quantity",d.IsNull("Qty")?"0.00000000":Convert.ToDecimal(d["Qty"],CI).ToString("0.00000000",CI)},
                    {"localTotal",Money(d,"LocalSubTotal")},{"fromType",Text(d,"FromDocType")},
                    {"fromNumber",Text(d,"FromDocNo")},{"fromDetailKey",Text(d,"FromDocDtlKey")}
                });
            }
            // Header rows keep the query's key order, so Sync can take the last item's docKey as
            // the next lower bound.
            foreach (DataRow r in headerTable.Rows) {
                string rk = Text(r, "DocKey");
                result.Add(new Dictionary<string, object> {
                    {"kind", kind},{"docKey", rk},{"docNo", Text(r,"DocNo")},
                    {"docDate", Date(r,"DocDate","yyyy-MM-dd")},
                    {"lastModified", Date(r,"LastModified","yyyy-MM-dd HH:mm:ss.fff")},
                    {"cancelled", Flag(r,"Cancelled")},{"posted", Flag(r,"PostToGL")},
                    {"status", Text(r,"DocStatus")},{"currency", Text(r,"CurrencyCode")},
                    {"vehicleReference", VehicleReference(r,kind)},
                    {"debtorCode", Text(r,"DebtorCode")},{"location", Text(r,"SalesLocation")},
                    {"originalInvoiceNo", Text(r,"OriginalInvoiceNo")},
                    {"postingKey", Text(r,"PostingKey")},
                    {"postingSourceType", Text(r,"PostingSourceType")},
                    {"postingSourceKey", Text(r,"PostingSourceKey")},
                    {"postingCancelled", Flag(r,"PostingCancelled")},
                    {"transferredToInvoice", Convert.ToInt32(r["TransferredToInvoice"],CI)==1},
                    {"netTotal", Money(r,"NetTotal")},{"localNetTotal", Money(r,"LocalNetTotal")},
                    {"localTax", Money(r,"LocalTax")},{"rounding", Money(r,"RoundAdj")},
                    {"finalTotal", Money(r,"FinalTotal")},
                    {"postingLocalNetTotal", Money(r,"PostingLocalNetTotal")},
                    {"paidLocal", Money(r,"PaidLocal")},
                    {"lines", lines.ContainsKey(rk) ? lines[rk] : new List<Dictionary<string,object>>()}
                });
            }
            } finally { if (repeatable != null) repeatable.Dispose(); }
            return result;
        }

        /// <summary>
        /// Returns the cycle's result text prefixed with the branch name.
        /// </summary>
        public string SyncInvoiceClearance() {
            return profile.branchName + ": " + new ClearanceCycle(server, profile, folder,
                targets => {
                    var attestation = revisionAttestation
                        ?? new SourceRevisionAttestation(server.Config);
                    bool certified = attestation.IsCertified(profile);
                    var source = new ZenneLia.InvoiceObserverProfile {
                        SourceHost = server.Config.SourceHost, Instance = server.Config.Instance,
                        Book = profile.book, Workshop = profile.workshop,
                        EarningRevisionCertified = certified
                    };
                    // Without certification a failed batch is returned and the book is not opened.
                    if (!certified) {
                        return new ZenneLia.InvoiceObserverBatch {
                            Failure = attestation.Reason, RowsComplete = false
                        };
                    }
                    ZenneLia.InvoiceObserverBatch batch;
                    // The connection is closed before the second certification check.
                    using (SqlConnection connection = Open()) {
                        batch = new ZenneLia.InvoiceClearanceObserver()
                            .Read(connection, source, targets);
                    }
                    // Certification is checked again once the book has been read.
                    if (!attestation.IsCertified(profile)) {
                        // If certification lapsed during the read, the rows are marked incomplete
                        // with the attestation's reason.
                        batch.RowsComplete = false;
                        batch.Failure = attestation.Reason;
                    }
                    return batch;
                }).Run();
        }
    }
}
