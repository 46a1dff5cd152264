/*
 * Pulls invoice-clearance challenges from the CRM server, checks each against the local profile,
 * reads invoice and payment state through the injected source reader, turns each result into a
 * proof body, and sends those bodies back one at a time. Run drives this in a fixed order: an
 * outbox file left by an earlier run is validated and delivered first, and no new challenge is
 * requested while that file exists. Otherwise Run checks the retention budget, requests
 * challenges, validates them, reads the source, writes the outbox through Local.Protect and then
 * delivers it. The outbox file and its next index are the state shared between Run, Deliver and
 * Quarantine across runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ZenneLia;

namespace SolriRo
{
    public sealed class ClearanceTarget { public string sourceId, sourceKey, invoiceNumber, plateKey, currency, book, workshopId, challengeId, challengeNonce, issuedAt, expiresAt, profileHash; public long invoiceCents; }
    /// <summary>
    /// next is the index of the first body not yet acknowledged. Deliver raises it and rewrites the
    /// file after each acknowledgment, and ValidateBox accepts only schema 1, the default set here.
    /// </summary>
    public sealed class ClearanceOutbox { public int schema = 1, next; public long revision; public string agentId, sourceHost, book, workshop, instance; public List<string> bodies = new List<string>(); }
    /// <summary>
    /// Deliver catches this type around server.Request. It quarantines only on HTTP 409 with one of
    /// five listed codes, and rethrows every other failure.
    /// </summary>
    public sealed class SourceApiFailure : InvalidOperationException
    {
        public readonly string Code;
        public readonly int HttpStatus;
        public SourceApiFailure(int status, string code) : base("CRM HTTP " + status + ": " + code + ". Protected evidence is retained.") { Code = code; HttpStatus = status; }
    }
    public sealed class ClearanceCycle
    {
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// MaxTargets is the limit sent with the challenge request and also caps accepted targets
        /// and outbox bodies. ValidateBox allows 260*1024 = 266240 bytes per wrapped body, 4096
        /// more than MaxProofBytes, and Run allows an outbox file of 3004096 bytes, 4096 more than
        /// MaxOutboxBytes.
        /// </summary>
        public const int MaxTargets = 10, MaxProofBytes = 262144, MaxOutboxBytes = 3000000, MaxRetainedFiles = 32;
        public const long MaxRetainedBytes = 16000000;
        /// <summary>
        /// read receives one InvoiceObserverTarget per validated challenge and returns a batch
        /// whose Results Run matches back to targets by BindingId.
        /// </summary>
        readonly Server server; readonly Profile profile; readonly string folder, path; readonly Func<IList<InvoiceObserverTarget>, InvoiceObserverBatch> read;
        public ClearanceCycle(Server s, Profile p, string profileFolder, Func<IList<InvoiceObserverTarget>, InvoiceObserverBatch> sourceRead)
        { Local.Validate(p); Local.Require(s != null && s.Config != null && sourceRead != null, "Invoice clearance context is missing."); server = s; profile = p; folder = profileFolder; path = Path.Combine(folder, "invoice-clearance-outbox.dpapi"); read = sourceRead; }
        /// <summary>
        /// Converts JSON values with the invariant culture, so numbers compare as strings the same
        /// way on every machine.
        /// </summary>
        static string S(object x) { return Convert.ToString(x, CI); }
        /// <summary>
        /// Accepts exactly 64 lowercase hex characters. \A and \z also reject a trailing newline,
        /// which $ would let through, and null is treated as empty, so it fails.
        /// </summary>
        static bool Hex(string x) { return Regex.IsMatch(x ?? "", "\\A[a-f0-9]{64}\\z"); }
        /// <summary>
        /// Only a real boolean true passes. A missing key, the string "true" or a number gives
        /// false.
        /// </summary>
        static bool True(Dictionary<string, object> x, string key) { object v; return x.TryGetValue(key, out v) && v is bool && (bool)v; }
        /// <summary>
        /// The regex demands full seconds, an optional 1 to 7 fractional digits and an explicit Z
        /// or ±hh:mm offset before parsing, so date-only or offset-free text fails even where
        /// TryParse alone would accept it.
        /// </summary>
        static bool Date(string x, out DateTimeOffset at)
        {
            at = default(DateTimeOffset);
            return Regex.IsMatch(x ?? "", "\\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\\.[0-9]{1,7})?(?:Z|[+-][0-9]{2}:[0-9]{2})\\z")
                && DateTimeOffset.TryParse(x, CI, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at);
        }
        /// <summary>
        /// Rounds to whole microseconds, down for a lower bound and up for an upper bound, so the
        /// printed interval still contains the raw one. For example, ticks ending in 1234567 become
        /// 1234560 (lower) or 1234570 (upper). checked makes the rounding throw instead of wrapping
        /// near the maximum tick value.
        /// </summary>
        static string QueryTimestamp(string raw, bool upper)
        {
            DateTimeOffset at;
            if (!Date(raw, out at)) return null;
            long ticks = at.UtcDateTime.Ticks;
            ticks = upper ? checked(((ticks + 9) / 10) * 10) : (ticks / 10) * 10;
            return new DateTimeOffset(ticks, TimeSpan.Zero).ToString("yyyy-MM-ddTHH:mm:ss.ffffff'Z'", CI);
        }
        /// <summary>
        /// Every field must pass before any source query is made. sourceKey is 1 to 19 digits with
        /// no leading zero, and TryParse also rejects 19-digit values above long.MaxValue. Book and
        /// workshop must match the profile, currency must be MYR, the amount must be 1 to 10^12
        /// cents, the invoice number must be non-blank, at most 80 characters and free of CR, LF
        /// and NUL, and the plate must already be in normalized form and non-empty.
        /// </summary>
        public static void ValidateTarget(ClearanceTarget t, Profile p)
        {
            long key;
            bool ok = t != null && Hex(t.sourceId) && Hex(t.challengeId) && Hex(t.challengeNonce) && Hex(t.profileHash) && Regex.IsMatch(t.sourceKey ?? "", "\\A[1-9][0-9]{0,18}\\z") && long.TryParse(t.sourceKey, NumberStyles.None, CI, out key) && key > 0 && t.book == p.book && t.workshopId == p.workshop && t.currency == "MYR" && t.invoiceCents > 0 && t.invoiceCents <= 1000000000000L && !string.IsNullOrWhiteSpace(t.invoiceNumber) && t.invoiceNumber.Length <= 80 && t.invoiceNumber.IndexOfAny(new[] { '\r', '\n', '\0' }) < 0 && ZenneLia.InvoiceClearanceObserver.NormalizePlate(t.plateKey) == t.plateKey && t.plateKey != "";
            DateTimeOffset issued, expires;
            // The challenge window must be strictly positive and at most 60 seconds. Expiry
            // exactly 60 s after issue passes, 61 s fails, and equal times fail.
            if (ok && Date(t.issuedAt, out issued) && Date(t.expiresAt, out expires) && (expires - issued).TotalSeconds > 0) ok = (expires - issued).TotalSeconds <= 60;
            else ok = false;
            Local.Require(ok, "CRM invoice challenge scope or validity differs. No source query was started.");
        }
        /// <summary>
        /// These four scope keys wrap both the challenge request and every proof body, and
        /// ValidateBox reads the same keys back before sending.
        /// </summary>
        Dictionary<string, object> Envelope() { return new Dictionary<string, object> { { "workshop", profile.workshop }, { "book", profile.book }, { "sourceHost", server.Config.SourceHost }, { "configurationRevision", profile.revision } }; }
        /// <summary>
        /// The byte budget is measured on the proof alone, not on the envelope around it.
        /// </summary>
        string Wrap(Dictionary<string, object> proof)
        {
            var body = Envelope(); body["proof"] = proof; var wire = Local.Json.Serialize(body);
            Local.Require(Encoding.UTF8.GetByteCount(Local.Json.Serialize(proof)) <= MaxProofBytes, "Invoice evidence exceeds its proof budget.");
            return wire;
        }
        /// <summary>
        /// Takes alternating key/value arguments. An odd count runs past the array end, and a
        /// repeated key throws from Dictionary.Add.
        /// </summary>
        static Dictionary<string, object> D(params object[] pairs)
        {
            var result = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) result.Add((string)pairs[i], pairs[i + 1]);
            return result;
        }
        /// <summary>
        /// Always returns a proof, even when the result is missing or fails a check. In that case
        /// complete is false, eligibility is "unknown", allocations and payments are empty, and the
        /// reason explains the outcome.
        /// </summary>
        public static Dictionary<string, object> Proof(ClearanceTarget t, InvoiceObserverBatch batch, InvoiceObserverResult r, string clockEpoch)
        {
            var allocations = new List<Dictionary<string, object>>(); var payments = new List<Dictionary<string, object>>();
            int detailCount = 0, clearedCount = 0;
            // complete needs the result to echo the target exactly (binding, key, number, plate,
            // gross), the invoice to be posted and not cancelled, valid hashes, a definite
            // eligibility, one of two isolation profiles and a query time of 0 to 2000 ms.
            bool complete = r != null && batch != null && batch.RowsComplete && r.RowsComplete && r.EarningRevisionCertified && r.BindingId == t.sourceId && r.InvoiceKey.ToString(CI) == t.sourceKey && r.InvoiceNumber == t.invoiceNumber && r.Plate == t.plateKey && r.GrossCents == t.invoiceCents && r.InvoicePosted && !r.InvoiceCancelled && r.EarningRevision > 0 && Hex(r.EarningContentHash) && Hex(r.FinancialHash) && (r.Eligibility == "fully_true" || r.Eligibility == "fully_false") && (batch.IsolationProfile == "snapshot-primary-v1" || batch.IsolationProfile == "serializable-indexed-primary-v1") && batch.ElapsedMilliseconds >= 0 && batch.ElapsedMilliseconds <= 2000;
            DateTimeOffset start, end;
            // The source snapshot must end no earlier than it started and span at most 2 seconds.
            complete = complete && Date(batch.SourceSnapshotStarted, out start) && Date(batch.SourceSnapshotEnded, out end) && end >= start && (end - start).TotalSeconds <= 2;
            // Without a result, the batch failure text is used, falling back to
            // source_result_missing. With a result, its own Reason is used. A query over 2000 ms
            // overrides both, and a null reason is later written as source_unknown.
            string reason = r == null ? (batch == null || string.IsNullOrEmpty(batch.Failure) ? "source_result_missing" : batch.Failure) : r.Reason;
            if (batch != null && batch.ElapsedMilliseconds > 2000) reason = "source_query_exceeds_two_second_window";
            if (complete)
            {
                // id and knockoffId carry the same value, so the allocation is keyed by its
                // knockoff.
                foreach (var a in r.Allocations) allocations.Add(D("id", a.KnockoffId.ToString(CI), "knockoffId", a.KnockoffId.ToString(CI), "paymentId", a.PaymentId.ToString(CI), "invoiceSourceId", t.sourceId, "amountCents", a.AmountCents, "sourceKind", "ARPayment", "targetType", "RI"));
                foreach (var p in r.Payments)
                {
                    var funding = new List<Dictionary<string, object>>();
                    foreach (var d in p.FundingDetails)
                    {
                        // Both counts span all payments of the invoice. The cleared count becomes
                        // positiveMethodProofCount in the graph section.
                        detailCount++; if (d.Cleared) clearedCount++;
                        bool cash = d.Method == "cash";
                        // bankReconId is filled only for cleared non-cash details, and
                        // clearanceEvidenceId below only for cleared ones.
                        var lineage = D("bankTransId", d.BankTransactionId.ToString(CI), "bankTransSourceType", "RP", "bankTransSourceKey", p.PaymentId.ToString(CI), "bankTransDetailKey", d.DetailId.ToString(CI), "bankReconId", !cash && d.Cleared ? d.ReconciliationId.ToString(CI) : null, "bankAmountCents", d.BankAmountCents, "statementPresent", d.StatementPresent);
                        // Cash details additionally carry the method, account and cash-book fields
                        // from the reader.
                        if (cash)
                        {
                            lineage["methodSpecialAccType"] = d.MethodSpecialAccType; lineage["accountSpecialAccType"] = d.AccountSpecialAccType; lineage["methodActive"] = d.MethodActive; lineage["glAccountExists"] = d.GlAccountExists; lineage["methodBankAccount"] = d.MethodBankAccount; lineage["glAccountNo"] = d.GlAccountNo; lineage["bankAccount"] = d.BankAccount; lineage["accountCurrency"] = d.AccountCurrency; lineage["chequeNumber"] = d.ChequeNumber; lineage["floatDay"] = d.FloatDay; lineage["depositKey"] = d.DepositKey; lineage["bankChargeCents"] = d.BankChargeCents; lineage["toBankRate"] = d.ToBankRate; lineage["cashBookId"] = d.CashBookId.ToString(CI); lineage["cashBookSourceType"] = d.CashBookSourceType; lineage["cashBookSourceKey"] = d.CashBookSourceKey.ToString(CI); lineage["cashBookDocType"] = d.CashBookDocType; lineage["cashBookPosted"] = d.CashBookPosted; lineage["cashBookCancelled"] = d.CashBookCancelled; lineage["cashBookCurrency"] = d.CashBookCurrency; lineage["cashBookCurrencyRate"] = d.CashBookCurrencyRate; lineage["cashBookNetCents"] = d.CashBookNetCents;
                        }
                        funding.Add(D("id", d.DetailId.ToString(CI), "amountCents", d.AmountCents, "method", d.Method, "posted", d.Posted, "cancelled", d.Cancelled, "returned", d.Returned, "cleared", d.Cleared, "clearanceEvidenceType", d.EvidenceType, "clearanceEvidenceId", d.Cleared ? d.EvidenceId : null, "lineage", lineage));
                    }
                    payments.Add(D("id", p.PaymentId.ToString(CI), "posted", p.Posted, "cancelled", p.Cancelled, "returned", p.Returned, "refundCents", p.RefundCents, "paymentCents", p.PaymentCents, "fundingDetails", funding));
                }
            }
            // When r is null, paidCents is 0, outstandingCents equals the full invoice total, and
            // posted and cancelled are false. The graph flags all mirror complete. The query times
            // are widened to microseconds by QueryTimestamp, with the raw source strings kept
            // beside them.
            return D("version", SourceClearanceConfiguration.Version, "profile", SourceClearanceConfiguration.Profile, "challengeId", t.challengeId, "challengeNonce", t.challengeNonce, "profileHash", t.profileHash, "book", t.book, "workshopId", t.workshopId, "complete", complete, "eligibility", complete ? r.Eligibility : "unknown", "reason", reason ?? "source_unknown",
                "invoice", D("sourceId", t.sourceId, "sourceKey", t.sourceKey, "number", t.invoiceNumber, "kind", "IV", "currency", "MYR", "totalCents", t.invoiceCents, "paidCents", r == null ? 0L : r.PaidCents, "outstandingCents", r == null ? t.invoiceCents : r.OutstandingCents, "posted", r != null && r.InvoicePosted, "cancelled", r != null && r.InvoiceCancelled, "returned", false, "plateKey", t.plateKey, "earningContentHash", r == null ? null : r.EarningContentHash, "earningRevision", r == null ? null : r.EarningRevision.ToString(CI)), "allocations", allocations, "payments", payments,
                "graph", D("complete", complete, "noAmbiguousJoin", complete, "noKnownReversalOrRepost", complete, "allocationCount", allocations.Count, "paymentHeaderCount", payments.Count, "paymentDetailCount", detailCount, "positiveMethodProofCount", clearedCount, "stateHash", r == null ? null : r.FinancialHash),
                "query", D("startedAt", batch == null ? null : QueryTimestamp(batch.SourceSnapshotStarted, false), "endedAt", batch == null ? null : QueryTimestamp(batch.SourceSnapshotEnded, true), "sourceStartedRaw", batch == null ? null : batch.SourceSnapshotStarted, "sourceEndedRaw", batch == null ? null : batch.SourceSnapshotEnded, "clockEpoch", clockEpoch, "isolationProfile", batch == null ? null : batch.IsolationProfile, "freshSnapshotBoundedByQuery", complete, "rowsComplete", complete, "elapsedMilliseconds", batch == null ? 0L : batch.ElapsedMilliseconds));
        }
        /// <summary>
        /// Counts only top-level *.dpapi files. Each quarantine adds two such files (the moved
        /// outbox and its .reason.dpapi), so the strict limit of 32 is reached after 16
        /// quarantines, or earlier if the byte total gets there first.
        /// </summary>
        void RetainedBudget()
        {
            string root = Path.Combine(folder, "retained-invoice-clearance"); if (!Directory.Exists(root)) return;
            var files = new DirectoryInfo(root).GetFiles("*.dpapi");
            Local.Require(files.Length < MaxRetainedFiles && files.Sum(x => x.Length) < MaxRetainedBytes, "Invoice evidence retention needs review. Sales sync remains available; no further invoice source query was started.");
        }
        /// <summary>
        /// Moving the outbox away from path means the next Run no longer finds it and requests
        /// fresh challenges. The timestamp-plus-GUID name keeps retained files from colliding.
        /// </summary>
        void Quarantine(string reason)
        {
            string root = Path.Combine(folder, "retained-invoice-clearance"); Directory.CreateDirectory(root);
            string name = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffff", CI) + "-" + Guid.NewGuid().ToString("N") + ".dpapi";
            File.Move(path, Path.Combine(root, name));
            Local.Protect(Path.Combine(root, name + ".reason.dpapi"), new { reason = reason, retainedAt = DateTime.UtcNow.ToString("o", CI) });
        }
        /// <summary>
        /// The outbox must still belong to the current revision, agent, host, instance, book and
        /// workshop, hold 1 to MaxTargets bodies, and have next between 0 and the body count. Each
        /// body is re-parsed so its envelope and proof binding are checked too.
        /// </summary>
        void ValidateBox(ClearanceOutbox box)
        {
            Local.Require(box != null && box.schema == 1 && box.revision == profile.revision && box.agentId == profile.agentId && box.sourceHost == server.Config.SourceHost && box.instance == server.Config.Instance && box.book == profile.book && box.workshop == profile.workshop && box.bodies != null && box.bodies.Count >= 1 && box.bodies.Count <= MaxTargets && box.next >= 0 && box.next <= box.bodies.Count, "Protected invoice outbox scope changed; evidence must be reviewed before sending.");
            foreach (var b in box.bodies)
            {
                Local.Require(b != null && Encoding.UTF8.GetByteCount(b) <= 260 * 1024, "Protected invoice evidence exceeds its budget.");
                var body = Local.Json.Deserialize<Dictionary<string, object>>(b);
                Local.Require(S(body["book"]) == profile.book && S(body["workshop"]) == profile.workshop && S(body["sourceHost"]) == server.Config.SourceHost && Convert.ToInt64(body["configurationRevision"], CI) == profile.revision, "Protected invoice body scope differs.");
                var proof = (Dictionary<string, object>)body["proof"]; var invoice = (Dictionary<string, object>)proof["invoice"];
                Local.Require(Hex(S(invoice["sourceId"])) && Hex(S(proof["challengeId"])) && Hex(S(proof["challengeNonce"])) && S(proof["book"]) == profile.book && S(proof["workshopId"]) == profile.workshop, "Protected invoice proof binding differs.");
            }
        }
        /// <summary>
        /// Returns true only after every remaining body is acknowledged and the file is deleted,
        /// and false after a quarantine. If next already equals the body count, the file is deleted
        /// at once.
        /// </summary>
        bool Deliver(ClearanceOutbox box)
        {
            ValidateBox(box);
            for (int i = box.next; i < box.bodies.Count; i++)
            {
                var body = box.bodies[i]; var decoded = Local.Json.Deserialize<Dictionary<string, object>>(body);
                var proof = (Dictionary<string, object>)decoded["proof"]; string expected = S(((Dictionary<string, object>)proof["invoice"])["sourceId"]);
                Dictionary<string, object> response;
                try { response = server.Request("invoice-clearance-observe", body); }
                catch (SourceApiFailure e) { if (e.HttpStatus == 409 && (e.Code == "invoice_window_expired_or_clock_invalid" || e.Code == "invoice_window_challenge_mismatch" || e.Code == "invoice_window_nonce_already_used" || e.Code == "invoice_window_profile_changed" || e.Code == "source_configuration_changed")) { Quarantine(e.Code); return false; } throw; }
                // An acknowledgment must report ok, echo the same invoice sourceId, award zero
                // points and give a non-negative sequence.
                Local.Require(True(response, "ok") && S(response["sourceId"]) == expected && Convert.ToInt64(response["pointsAwarded"], CI) == 0 && Convert.ToInt64(response["observedSequence"], CI) >= 0, "CRM invoice observation acknowledgment differs; exact evidence is retained.");
                // Saving after each acknowledgment means a later Run resumes at the first body not
                // yet recorded as acknowledged.
                box.next = i + 1; Local.Protect(path, box);
            }
            File.Delete(path); return true;
        }
        public string Run()
        {
            Directory.CreateDirectory(folder);
            if (File.Exists(path))
            {
                // 3004096 is MaxOutboxBytes plus 4096. The size is checked before Unprotect, so an
                // oversized file is never opened.
                Local.Require(new FileInfo(path).Length <= 3004096, "Protected invoice outbox exceeds its storage budget; retained without opening it.");
                var box = Local.Unprotect<ClearanceOutbox>(path); ValidateBox(box);
                return Deliver(box) ? "invoice clearance evidence acknowledged." : "invoice clearance evidence retained for review.";
            }
            // The retention budget is checked before challenges are requested, so a full retention
            // folder stops new source reads.
            RetainedBudget();
            var req = Envelope(); req["limit"] = MaxTargets;
            var challenges = server.Request("invoice-clearance-challenges", Local.Json.Serialize(req));
            Local.Require(True(challenges, "ok") && S(challenges["version"]) == SourceClearanceConfiguration.Version && S(challenges["profile"]) == SourceClearanceConfiguration.Profile, "CRM invoice challenge contract differs.");
            // The serialize/deserialize round trip turns the untyped targets value into typed
            // ClearanceTarget records.
            var targets = Local.Json.Deserialize<ClearanceTarget[]>(Local.Json.Serialize(challenges["targets"]));
            Local.Require(targets != null && targets.Length <= MaxTargets, "CRM invoice target budget differs.");
            bool ready = True(challenges, "adapterReady");
            // A disabled adapter is accepted only with no targets. Targets from a disabled adapter
            // are rejected.
            Local.Require(ready || targets.Length == 0, "Disabled invoice adapter returned targets.");
            if (!ready) return "invoice clearance adapter is not enabled; no source query.";
            if (targets.Length == 0) return "no pending invoice clearance targets; no source query.";
            var ids = new HashSet<string>(); var keys = new HashSet<string>(); var challengeIds = new HashSet<string>(); var reads = new List<InvoiceObserverTarget>();
            foreach (var t in targets)
            {
                ValidateTarget(t, profile);
                // Any repeated sourceId, sourceKey or challengeId rejects the whole batch before
                // the source is touched.
                Local.Require(ids.Add(t.sourceId) && keys.Add(t.sourceKey) && challengeIds.Add(t.challengeId), "Duplicate CRM invoice target; no source query was started.");
                reads.Add(new InvoiceObserverTarget { BindingId = t.sourceId, Book = t.book, Workshop = t.workshopId, Plate = t.plateKey, InvoiceNumber = t.invoiceNumber, InvoiceKey = long.Parse(t.sourceKey, CI) });
            }
            InvoiceObserverBatch batch;
            // A reader exception or a null batch becomes a failed batch, so every target still
            // gets an incomplete proof with reason source_read_failed instead of the run stopping.
            try { batch = read(reads); } catch (Exception) { batch = new InvoiceObserverBatch { Failure = "source_read_failed", RowsComplete = false }; }
            if (batch == null) batch = new InvoiceObserverBatch { Failure = "source_read_failed", RowsComplete = false };
            // The manifest holds only if there is one non-null result per target, each bound to a
            // known, unrepeated sourceId. Any mismatch drops all results, making every proof
            // incomplete with reason source_result_manifest_mismatch.
            var byBinding = new Dictionary<string, InvoiceObserverResult>(); bool manifest = batch.Results != null && batch.Results.Count == targets.Length;
            if (manifest) foreach (var r in batch.Results) { if (r == null || !ids.Contains(r.BindingId) || byBinding.ContainsKey(r.BindingId)) { manifest = false; break; } byBinding.Add(r.BindingId, r); }
            if (!manifest) { batch.RowsComplete = false; batch.Failure = "source_result_manifest_mismatch"; byBinding.Clear(); }
            var outbox = new ClearanceOutbox { revision = profile.revision, agentId = profile.agentId, sourceHost = server.Config.SourceHost, instance = server.Config.Instance, book = profile.book, workshop = profile.workshop };
            // One epoch string, derived through Local.Digest from host, instance, book and
            // revision, is shared by every proof in this run.
            string epoch = "source-profile-v2:" + Local.Digest(server.Config.SourceHost + "|" + server.Config.Instance + "|" + profile.book + "|" + profile.revision.ToString(CI));
            // Bodies follow target order, so next indexes them in the order the CRM listed the
            // targets.
            foreach (var t in targets) { InvoiceObserverResult r; byBinding.TryGetValue(t.sourceId, out r); outbox.bodies.Add(Wrap(Proof(t, batch, r, epoch))); }
            // The whole outbox is measured before it is written. It is then written before
            // delivery starts, so an interrupted send can resume.
            Local.Require(Encoding.UTF8.GetByteCount(Local.Json.Serialize(outbox)) <= MaxOutboxBytes, "Invoice outbox exceeds its bounded storage budget.");
            Local.Protect(path, outbox);
            return Deliver(outbox) ? "invoice clearance evidence acknowledged." : "invoice clearance evidence retained for review.";
        }
    }
    public sealed class InstalledFileFact { public string Path, Sha256; public long Length, WriteTicks, CreationTicks; public FileAttributes Attributes; }
    public sealed class ApprovedSourceSupport
    {
        public string supportProfileJson, supportProfileHash, sourceHost, instance, supportProfileId; public long revision;
    }
    public sealed class SourceSupportFile { public string name, sha256; public long bytes; }
    public sealed class SourceSupportProfile
    {
        public int schema; public string id, sourceHost, instance, readerVersion, executableSha256, observerVersion, observerSha256, nativeSaveRevisionProfile; public long revision, executableBytes; public string installedDirectory;
        public SourceSupportFile[] files;
    }
}
