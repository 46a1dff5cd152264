/*
 * Reads invoice, receivable, receipt, payment-line and bank rows from a local SQL Server
 * accounting database inside one snapshot or serializable transaction, then decides for each
 * target whether its invoice was fully paid by receipts whose money has cleared as posted cash or
 * reconciled bank lines. Read checks the profile and targets, confirms host, instance, book and
 * transport, sets a session lock timeout, and verifies columns, indexes and foreign keys before
 * opening the transaction. Inside it, ReadEpoch and ReadFacts fill one InvoiceObserverSnapshot,
 * and Evaluate then judges every target against that shared snapshot without touching the
 * database. Results carry a reason code and two SHA-256 fingerprints built from length-prefixed
 * tokens, and a failure during reading replaces every result with one that holds only that code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenneLia
{
    /// <summary>
    /// Stateless apart from constants; all work goes through the public Read and Evaluate methods,
    /// and every helper is static.
    /// </summary>
    public sealed class InvoiceClearanceObserver
    {
        public const string Version = "mccc-invoice-observer-bank-cash-v2-epoch-local-20261027";
        /// <summary>
        /// Row caps for each kind of source row; the SQL queries ask for one row more than the cap
        /// (TOP(33), TOP(1025) and so on) so that Table can tell an overflow from an exact fit.
        /// </summary>
        public const int MaxTargets = 32;
        public const int MaxAllocationRows = 32768;
        public const int MaxPayments = 128;
        public const int MaxLines = 1024;
        public const int MaxDetails = 512;
        public const int MaxBanks = 1024;
        /// <summary>
        /// Upper bound for a single command; Table lowers it further as the snapshot deadline
        /// approaches.
        /// </summary>
        public const int CommandTimeoutSeconds = 5;
        /// <summary>
        /// Applied to the session for the length of Read so a blocked read fails instead of
        /// waiting; the previous value is restored in the finally block.
        /// </summary>
        public const int LockTimeoutMilliseconds = 1500;
        public const int SnapshotDeadlineMilliseconds = 12000;
        /// <summary>
        /// Invariant culture for every number and date conversion, so hash inputs and parsed values
        /// do not depend on the machine's regional settings.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// Table name mapped to a comma-separated list of columns; VerifyColumns requires each one
        /// to appear exactly once in the catalog and to have a type its name allows.
        /// </summary>
        internal static readonly Dictionary<string, string> RequiredColumns = new Dictionary<string, string>
        {
            {"IV","DocKey,DocNo,Guid,ReferDocKey,BranchCode,CurrencyCode,CurrencyRate,FinalTotal,Cancelled,PostToGL,DocStatus,LastUpdate,WithholdingTax,LocalWithholdingTax,WithholdingVAT"},
            {"IVDTL","DocKey,DtlKey,ItemCode,Description,UOM,Qty,LocalSubTotal"},
            {"ARInvoice","DocKey,SourceType,SourceKey,CurrencyCode,CurrencyRate,NetTotal,LocalNetTotal,PaymentAmt,LocalPaymentAmt,Outstanding,Cancelled,DocStatus,GLTrxID,WithholdingTax,LocalWithholdingTax,WithholdingVAT"},
            {"ARPayment","DocKey,CBKey,Cancelled,DocStatus,CurrencyCode,ToDebtorRate,ToHomeRate,PaymentAmt,LocalPaymentAmt,KnockOffAmt,LocalUnappliedAmount,RefundAmt,GLTrxID,ReferCNDocKey,ReferCNDocNo,WithholdingTax,LocalWithholdingTax"},
            {"ARPaymentDTL","DtlKey,DocKey,PaymentMethod,IsRCHQ,DepositDocKey,ChequeNo,FloatDay,PaymentAmt,DebtorPaymentAmt,LocalPaymentAmt,ToBankRate,BankCharge"},
            {"ARPaymentKnockOff","KnockOffKey,DocKey,KnockOffDocType,KnockOffDocKey,Amount,DiscountAmt,Revalue"},
            {"PaymentMethod","PaymentMethod,BankAccount,SpecialAccType,IsActive"},
            {"GLMast","AccNo,SpecialAccType,CurrencyCode"},
            {"CB","DocKey,SourceType,SourceKey,DocType,Cancelled,DocStatus,GLTrxID,CurrencyCode,CurrencyRate,LocalNetTotal"},
            {"BankTrans","BankTransKey,SourceType,SourceKey,DtlKey,AccNo,PaymentAmt,BankStatementDate"},
            {"BankRecon","AutoKey,AccNo,BankStatementDate"}
        };

        /// <summary>
        /// Returns "" for anything unusable, and callers treat "" as invalid; the input is trimmed,
        /// uppercased, and stripped of spaces and hyphens, then must be 2 to 20 ASCII letters or
        /// digits, so " ab-12 c" becomes "AB12C" while "A" or "AB_1" become "".
        /// </summary>
        public static string NormalizePlate(string value)
        {
            if (value == null || value.Length > 40) return "";
            // Only spaces and hyphens are removed here; a tab or other inner character survives
            // and is then rejected by the pattern below.
            var normalized = Regex.Replace(value.Trim().ToUpperInvariant(), "[ -]", "");
            // The \A and \z anchors require the whole string to match, and unlike $, \z does not
            // accept a trailing newline.
            return Regex.IsMatch(normalized, "\\A[A-Z0-9]{2,20}\\z", RegexOptions.CultureInvariant) ? normalized : "";
        }

        /// <summary>
        /// Null fields become "" and fail the minimum length of one; Book must carry the "AED_"
        /// prefix followed by uppercase letters, digits or underscores.
        /// </summary>
        static bool ValidProfile(InvoiceObserverProfile p)
        {
            return p != null
                && Regex.IsMatch(p.SourceHost ?? "", "\\A[A-Za-z0-9-]{1,63}\\z")
                && Regex.IsMatch(p.Instance ?? "", "\\A[A-Za-z0-9_]{1,40}\\z")
                && Regex.IsMatch(p.Book ?? "", "\\AAED_[A-Z0-9_]{1,70}\\z")
                && Regex.IsMatch(p.Workshop ?? "", "\\A[a-z0-9-]{2,80}\\z");
        }

        /// <summary>
        /// A target must belong to the profile's book and workshop and have a usable plate; an
        /// ArInvoiceKey of 0 is allowed because Evaluate compares it only when it is positive.
        /// </summary>
        static bool ValidTarget(InvoiceObserverProfile p, InvoiceObserverTarget t)
        {
            return t != null
                && t.InvoiceKey > 0
                && t.ArInvoiceKey >= 0
                && Regex.IsMatch(t.BindingId ?? "", "\\A[A-Za-z0-9_.:-]{1,120}\\z")
                && t.Book == p.Book
                && t.Workshop == p.Workshop
                && NormalizePlate(t.Plate) != "";
        }

        /// <summary>
        /// Converts a money amount to whole cents and refuses sub-cent precision: 12.30m gives
        /// 1230, while 12.345m throws fractional_currency_unsupported. Decimal equality ignores
        /// trailing zeros, so 12.3000m also passes.
        /// </summary>
        static long Cents(decimal value)
        {
            if (decimal.Round(value, 2) != value) throw new InvoiceObserverReadException("fractional_currency_unsupported");
            // A product beyond the decimal range or a result beyond long range both raise
            // OverflowException and become currency_overflow.
            try { return checked((long)(value * 100m)); }
            catch (OverflowException) { throw new InvoiceObserverReadException("currency_overflow"); }
        }

        /// <summary>
        /// Appends "byteLength:text;" so adjacent fields cannot run together, e.g. "ab" becomes
        /// "2:ab;" and null becomes "6:&lt;null&gt;;". Decimals are written with eight places (1m
        /// becomes "1.00000000"), and other values use invariant conversion, so booleans appear as
        /// "True" or "False".
        /// </summary>
        static void Token(StringBuilder b, object value)
        {
            var text = value == null ? "<null>" : (value is decimal ? ((decimal)value).ToString("0.00000000", CI) : Convert.ToString(value, CI));
            b.Append(Encoding.UTF8.GetByteCount(text).ToString(CI)).Append(':').Append(text).Append(';');
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the whole token string and returns 64 lowercase hexadecimal
        /// characters.
        /// </summary>
        static string Hash(StringBuilder b)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(b.ToString()))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Builds a result that carries only identity fields and the reason, with no hashes,
        /// amounts or eligibility; it tolerates a null target by filling empty values.
        /// </summary>
        static InvoiceObserverResult Unknown(InvoiceObserverTarget t, string reason)
        {
            return new InvoiceObserverResult
            {
                BindingId = t == null ? "" : t.BindingId,
                InvoiceKey = t == null ? 0 : t.InvoiceKey,
                ArInvoiceKey = t == null ? 0 : t.ArInvoiceKey,
                Plate = t == null ? "" : NormalizePlate(t.Plate),
                Reason = reason
            };
        }

        /// <summary>
        /// Only the exact letters "T" and "F" count; blank, lowercase or any other value is treated
        /// as an unknown state by callers.
        /// </summary>
        static bool KnownFlag(string s) { return s == "T" || s == "F"; }

        /// <summary>
        /// Accepts only the hyphenated 36-character "D" form with a non-zero value and returns it
        /// in lowercase "D" form; anything else, including the all-zero GUID, gives "".
        /// </summary>
        static string CanonicalGuid(string value)
        {
            Guid guid;
            return Guid.TryParseExact(value, "D", out guid) && guid != Guid.Empty ? guid.ToString("D") : "";
        }

        /// <summary>
        /// Fingerprints what the invoice earns: a domain tag, book, workshop, the database epoch
        /// GUIDs, the native GUID, keys, number, plate, currency, gross cents, and every line
        /// sorted by key so SQL row order cannot change the hash. Amounts pass through Cents, so a
        /// sub-cent value throws and Evaluate turns it into an Unknown result.
        /// </summary>
        static string EarningHash(InvoiceObserverProfile p, InvoiceObserverInvoice i, IList<InvoiceObserverLine> lines, InvoiceObserverSnapshot snapshot)
        {
            var b = new StringBuilder();
            Token(b, "invoice-earning-input-v2");
            Token(b, p.Book); Token(b, p.Workshop);
            Token(b, "source-database-epoch-v1");
            Token(b, CanonicalGuid(snapshot.DatabaseGuid)); Token(b, CanonicalGuid(snapshot.FamilyGuid)); Token(b, CanonicalGuid(snapshot.RecoveryForkGuid));
            Token(b, CanonicalGuid(i.NativeGuid));
            Token(b, i.Key); Token(b, i.ArKey); Token(b, i.Number); Token(b, NormalizePlate(i.Plate));
            Token(b, i.Currency);
            Token(b, Cents(i.Gross));
            foreach (var line in lines.OrderBy(x => x.Key))
            {
                Token(b, line.Key); Token(b, line.Item); Token(b, line.Description); Token(b, line.Unit);
                // Quantity is formatted to eight decimals before tokenizing, so quantities that
                // differ only beyond the eighth decimal hash the same.
                Token(b, line.Quantity.ToString("0.00000000", CI));
                Token(b, Cents(line.LocalTotal));
            }
            return Hash(b);
        }

        /// <summary>
        /// Fingerprints the financial state: it starts from EarningContentHash, so any earning
        /// change also changes this hash, then adds revision, state flags, receivable amounts, and
        /// all allocation, receipt, detail and bank rows, each sorted by key. Evaluate calls it
        /// before the eligibility gates, so rejected results still carry it.
        /// </summary>
        static string FinancialHash(InvoiceObserverResult result, InvoiceObserverInvoice i, IList<InvoiceObserverAllocation> allocations, IList<InvoiceObserverPayment> payments, IList<InvoiceObserverDetail> details, IList<InvoiceObserverBank> banks)
        {
            var b = new StringBuilder();
            Token(b, "invoice-financial-observation-v2");
            Token(b, result.EarningContentHash); Token(b, i.Revision);
            Token(b, i.Cancelled); Token(b, i.Posted); Token(b, i.Status);
            Token(b, i.ArCancelled); Token(b, i.ArStatus); Token(b, Cents(i.ArGross)); Token(b, Cents(i.ArLocalGross)); Token(b, Cents(i.ArPaid)); Token(b, Cents(i.ArLocalPaid)); Token(b, Cents(i.Outstanding));
            foreach (var row in allocations.OrderBy(x => x.Key))
            {
                Token(b, row.Key); Token(b, row.PaymentKey); Token(b, row.Type); Token(b, row.InvoiceKey);
                Token(b, Cents(row.Amount)); Token(b, Cents(row.Discount)); Token(b, row.Revalue);
            }
            foreach (var p in payments.OrderBy(x => x.Key))
            {
                Token(b, p.Key); Token(b, p.CashbookKey); Token(b, p.Cancelled); Token(b, p.Status); Token(b, p.Currency);
                Token(b, Cents(p.Amount)); Token(b, Cents(p.LocalAmount)); Token(b, Cents(p.KnockoffAmount)); Token(b, Cents(p.Unapplied)); Token(b, Cents(p.Refund));
                Token(b, p.GlPosted); Token(b, p.HasCreditNote); Token(b, p.HasWithholding); Token(b, p.CashbookValid);
            }
            foreach (var d in details.OrderBy(x => x.Key))
            {
                Token(b, d.Key); Token(b, d.PaymentKey); Token(b, d.Method); Token(b, d.MethodBankAccount); Token(b, d.MethodActive);
                Token(b, d.IsReturned); Token(b, Cents(d.Amount)); Token(b, Cents(d.LocalAmount)); Token(b, Cents(d.DebtorAmount));
                Token(b, d.ToBankRate); Token(b, Cents(d.BankCharge)); Token(b, d.HasDeposit); Token(b, d.MethodExists);
                Token(b, d.ClassificationCaptured); Token(b, d.MethodSpecialAccType); Token(b, d.AccountSpecialAccType); Token(b, d.GlAccountExists); Token(b, d.GlAccountNo); Token(b, d.AccountCurrency); Token(b, d.ChequeNumber); Token(b, d.FloatDay);
            }
            foreach (var bank in banks.OrderBy(x => x.Key))
            {
                Token(b, bank.Key); Token(b, bank.SourceType); Token(b, bank.SourceKey); Token(b, bank.DetailKey); Token(b, bank.Account); Token(b, Cents(bank.Amount));
                // Statement dates are written to the millisecond, and a missing date or
                // reconciliation key becomes an empty token.
                Token(b, bank.StatementDate.HasValue ? bank.StatementDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CI) : "");
                Token(b, bank.ReconciliationKey.HasValue ? bank.ReconciliationKey.Value.ToString(CI) : "");
            }
            return Hash(b);
        }

        /// <summary>
        /// Runs a fixed sequence of gates, each returning early with its own reason. Gates before
        /// the result is built return Unknown with no hashes; later gates return the partly filled
        /// result. Eligibility is set to "fully_false" only for definite negatives, while ambiguous
        /// or unsupported cases leave it unset. Read errors raised by Cents or by arithmetic
        /// overflow end as Unknown results.
        /// </summary>
        public static InvoiceObserverResult Evaluate(InvoiceObserverProfile profile, InvoiceObserverTarget target, InvoiceObserverSnapshot snapshot)
        {
            if (!ValidProfile(profile) || !ValidTarget(profile, target))
                return Unknown(target, "identity_scope_invalid");
            // RowsComplete is set by Read only after the transaction commits, so a snapshot from a
            // failed read never reaches the checks below.
            if (snapshot == null || !snapshot.RowsComplete || snapshot.Invoices == null || snapshot.Lines == null || snapshot.Allocations == null || snapshot.Payments == null || snapshot.Details == null || snapshot.Banks == null)
                return Unknown(target, "source_rows_incomplete");
            if (snapshot.Invoices.Any(x => x == null) || snapshot.Lines.Any(x => x == null) || snapshot.Allocations.Any(x => x == null) || snapshot.Payments.Any(x => x == null) || snapshot.Details.Any(x => x == null) || snapshot.Banks.Any(x => x == null))
                return Unknown(target, "source_row_invalid");
            // The epoch GUIDs go into EarningHash, so a snapshot without all three cannot be
            // fingerprinted.
            if (CanonicalGuid(snapshot.DatabaseGuid) == "" || CanonicalGuid(snapshot.FamilyGuid) == "" || CanonicalGuid(snapshot.RecoveryForkGuid) == "")
                return Unknown(target, "source_database_epoch_unavailable");
            // The same caps Read enforces are checked again here, so a snapshot assembled by other
            // code obeys the same limits.
            if (snapshot.Invoices.Count > MaxTargets || snapshot.Lines.Count > MaxLines || snapshot.Allocations.Count > MaxAllocationRows || snapshot.Payments.Count > MaxPayments || snapshot.Details.Count > MaxDetails || snapshot.Banks.Count > MaxBanks)
                return Unknown(target, "source_row_limit");
            try
            {
                // Exactly one invoice row must carry the target key; zero or duplicate rows both
                // count as ambiguous.
                var matching = snapshot.Invoices.Where(x => x.Key == target.InvoiceKey).ToList();
                if (matching.Count != 1) return Unknown(target, "invoice_identity_ambiguous");
                var i = matching[0];
                if (CanonicalGuid(i.NativeGuid) == "")
                    return Unknown(target, "source_native_invoice_guid_unavailable");
                // The receivable row must point back to this invoice (source type "IV", source key
                // equal to the invoice key), match the pinned receivable key when one is given,
                // and agree on plate and invoice number when the target supplies a number.
                if (i.ArKey <= 0 || (target.ArInvoiceKey > 0 && i.ArKey != target.ArInvoiceKey) || i.ArSourceType != "IV" || i.ArSourceKey != i.Key || NormalizePlate(i.Plate) != NormalizePlate(target.Plate) || String.IsNullOrWhiteSpace(i.Number) || (!String.IsNullOrEmpty(target.InvoiceNumber) && i.Number != target.InvoiceNumber))
                    return Unknown(target, "invoice_identity_mismatch");
                if (!KnownFlag(i.Cancelled) || !KnownFlag(i.Posted) || !KnownFlag(i.ArCancelled) || String.IsNullOrEmpty(i.Status) || String.IsNullOrEmpty(i.ArStatus))
                    return Unknown(target, "invoice_state_unknown");
                // Only ringgit at rate 1 without any withholding is supported; every other case
                // stops here.
                if (i.Currency != "MYR" || i.ArCurrency != "MYR" || i.CurrencyRate != 1m || i.ArCurrencyRate != 1m || i.HasWithholding)
                    return Unknown(target, "invoice_fx_or_withholding_unsupported");
                // Gross must be positive and equal on the invoice, the receivable and its local
                // total, and the revision must lie between 1 and int.MaxValue - 1.
                if (i.Gross <= 0m || i.Gross != i.ArGross || i.ArGross != i.ArLocalGross || i.Revision <= 0 || i.Revision >= 2147483647)
                    return Unknown(target, "invoice_amount_or_revision_invalid");
                var lines = snapshot.Lines.Where(x => x.InvoiceKey == i.Key).ToList();
                // Needs at least one line, unique line keys, a positive quantity, a non-negative
                // total and an item code on every line.
                if (lines.Count == 0 || lines.Select(x => x.Key).Distinct().Count() != lines.Count || lines.Any(x => x.Key <= 0 || x.Quantity <= 0m || x.LocalTotal < 0m || String.IsNullOrWhiteSpace(x.Item)))
                    return Unknown(target, "invoice_lines_unsupported");

                // InvoicePosted needs PostToGL "T", both statuses "A" and a GL transaction on the
                // receivable. PaidCents uses the local paid amount.
                var result = new InvoiceObserverResult
                {
                    BindingId = target.BindingId, InvoiceKey = i.Key, ArInvoiceKey = i.ArKey, Plate = NormalizePlate(i.Plate), EarningRevision = i.Revision,
                    GrossCents = Cents(i.Gross), PaidCents = Cents(i.ArLocalPaid), OutstandingCents = Cents(i.Outstanding),
                    RowsComplete = true, InvoiceNumber = i.Number, InvoicePosted = i.Posted == "T" && i.Status == "A" && i.ArStatus == "A" && i.ArGlPosted,
                    InvoiceCancelled = i.Cancelled == "T" || i.ArCancelled == "T", NativeGuid = CanonicalGuid(i.NativeGuid),
                    DatabaseGuid = CanonicalGuid(snapshot.DatabaseGuid), FamilyGuid = CanonicalGuid(snapshot.FamilyGuid), RecoveryForkGuid = CanonicalGuid(snapshot.RecoveryForkGuid),
                    EarningRevisionCertified = profile.EarningRevisionCertified, EarningContentHash = EarningHash(profile, i, lines, snapshot)
                };
                // allocations are the knock-offs against this receivable, and their receipts make
                // up paymentIds. receiptAllocations also holds those receipts' knock-offs against
                // other invoices, so each receipt is checked as a whole.
                var allocations = snapshot.Allocations.Where(x => x.InvoiceKey == i.ArKey).ToList();
                var paymentIds = new HashSet<long>(allocations.Select(x => x.PaymentKey));
                var receiptAllocations = snapshot.Allocations.Where(x => paymentIds.Contains(x.PaymentKey)).ToList();
                var payments = snapshot.Payments.Where(x => paymentIds.Contains(x.Key)).ToList();
                var details = snapshot.Details.Where(x => paymentIds.Contains(x.PaymentKey)).ToList();
                // Bank rows are matched by source key only at this point; the source type is
                // checked per detail and again after the detail loop.
                var banks = snapshot.Banks.Where(x => paymentIds.Contains(x.SourceKey)).ToList();
                result.FinancialHash = FinancialHash(result, i, receiptAllocations, payments, details, banks);

                // Without certification the result keeps its hashes and amounts but gets no
                // eligibility.
                if (!profile.EarningRevisionCertified)
                {
                    result.Reason = "earning_revision_not_certified";
                    return result;
                }
                // Any cancelled, unposted or inactive state is a definite negative.
                if (i.Cancelled == "T" || i.ArCancelled == "T" || i.Posted == "F" || i.Status != "A" || i.ArStatus != "A" || !i.ArGlPosted)
                {
                    result.Eligibility = "fully_false";
                    result.Reason = "invoice_not_posted_active";
                    return result;
                }
                if (i.Outstanding > 0m)
                {
                    result.Eligibility = "fully_false";
                    result.Reason = "invoice_outstanding";
                    return result;
                }
                // Negative outstanding, or paid totals that differ from gross even with nothing
                // outstanding, cannot be read as paid or unpaid, so eligibility stays unset.
                if (i.Outstanding < 0m || i.ArPaid != i.ArGross || i.ArLocalPaid != i.ArLocalGross)
                {
                    result.Reason = "invoice_settlement_ambiguous";
                    return result;
                }
                // Knock-offs against this invoice must all be type "RI", positive, without
                // discount or revaluation, and must sum exactly to gross: for a gross of 100,
                // knock-offs of 60 and 40 pass, while 60 and 30 fail.
                if (allocations.Count == 0 || allocations.Sum(x => x.Amount) != i.ArGross || allocations.Any(x => x.Type != "RI" || x.Amount <= 0m || x.Discount != 0m || x.Revalue != "F"))
                {
                    result.Reason = "invoice_not_fully_money_funded";
                    return result;
                }
                // Every referenced receipt must be present once, and no allocation, detail or bank
                // key may repeat.
                if (paymentIds.Count > MaxPayments || payments.Count != paymentIds.Count || payments.Select(x => x.Key).Distinct().Count() != payments.Count || receiptAllocations.Select(x => x.Key).Distinct().Count() != receiptAllocations.Count || details.Select(x => x.Key).Distinct().Count() != details.Count || banks.Select(x => x.Key).Distinct().Count() != banks.Count)
                {
                    result.Reason = "funding_identity_ambiguous"; return result;
                }
                bool anyUncleared=false, anyCash=false;
                // Receipts are visited in key order, so the first failing receipt, and therefore
                // the reason returned, is the same on every run.
                foreach (var p in payments.OrderBy(x => x.Key))
                {
                    if (!KnownFlag(p.Cancelled) || String.IsNullOrEmpty(p.Status)) { result.Reason = "payment_state_unknown"; return result; }
                    if (p.Cancelled != "F" || p.Status != "A" || !p.GlPosted) { result.Reason = "payment_inactive_or_unposted"; return result; }
                    if (p.Currency != "MYR" || p.ToDebtorRate != 1m || p.ToHomeRate != 1m || p.HasCreditNote || p.HasWithholding || p.Refund != 0m || !p.CashbookValid || p.CashbookKey <= 0)
                    { result.Reason = "payment_adjustment_or_fx_unsupported"; return result; }
                    var rows = receiptAllocations.Where(x => x.PaymentKey == p.Key).ToList();
                    var d = details.Where(x => x.PaymentKey == p.Key).ToList();
                    // Each receipt must balance: with an amount of 500, knock-offs of 300 (this
                    // invoice) and 150 (another) give 450, an unapplied 50 makes 450 + 50 = 500,
                    // and the detail local amounts must also total 500.
                    if (p.Amount <= 0m || p.LocalAmount != p.Amount || p.Unapplied < 0m || rows.Count == 0 || d.Count == 0 || rows.Any(x => x.Type != "RI" || x.Amount <= 0m || x.Discount != 0m || x.Revalue != "F") || rows.Sum(x => x.Amount) != p.KnockoffAmount || p.KnockoffAmount + p.Unapplied != p.Amount || d.Sum(x => x.LocalAmount) != p.LocalAmount)
                    { result.Reason = "whole_receipt_money_graph_invalid"; return result; }

                    // Only active, posted, refund-free receipts reach this point, which is why
                    // these fields are fixed values.
                    var pEvidence = new InvoiceObserverPaymentEvidence
                    {
                        PaymentId = p.Key, PaymentCents = Cents(p.Amount), RefundCents = 0, Posted = true, Cancelled = false
                    };
                    foreach (var detail in d.OrderBy(x => x.Key))
                    {
                        // The payment method must exist, be active and name a bank account, and
                        // the line must have no deposit link, a bank rate of 1, no bank charge,
                        // equal amounts in all three currencies, and a known returned-cheque flag.
                        if (detail.Key <= 0 || !detail.MethodExists || detail.MethodActive != "T" || String.IsNullOrWhiteSpace(detail.Method) || String.IsNullOrWhiteSpace(detail.MethodBankAccount) || detail.HasDeposit || detail.ToBankRate != 1m || detail.BankCharge != 0m || detail.Amount <= 0m || detail.LocalAmount != detail.Amount || detail.DebtorAmount != detail.Amount || !KnownFlag(detail.IsReturned))
                        { result.Reason = "funding_method_unsupported"; return result; }
                        // ReadFacts sets ClassificationCaptured to true on every detail, so for
                        // snapshots filled by Read the account checks below always run.
                        bool captured = detail.ClassificationCaptured || !String.IsNullOrEmpty(detail.MethodSpecialAccType) || !String.IsNullOrEmpty(detail.AccountSpecialAccType);
                        bool cashNativeMethod = false;
                        if (captured)
                        {
                            // The method's account must exist in the GL master, be the same
                            // account number and be held in ringgit.
                            if (!detail.GlAccountExists || detail.GlAccountNo != detail.MethodBankAccount || detail.AccountCurrency != "MYR")
                            { result.Reason = "native_account_lineage_unsupported"; return result; }
                            // Both classifications "SCH" mark the line as cash, and both "SBK"
                            // mark it as bank; any other pairing, such as "SCH" with "SBK", is
                            // rejected.
                            if (detail.MethodSpecialAccType == "SCH" && detail.AccountSpecialAccType == "SCH") cashNativeMethod = true;
                            else if (detail.MethodSpecialAccType != "SBK" || detail.AccountSpecialAccType != "SBK")
                            { result.Reason = "native_method_account_classification_contradiction"; return result; }
                        }
                        // Exactly one "RP" bank movement must exist for this receipt and detail,
                        // on the method's account and for the detail amount.
                        var bankRows = banks.Where(x => x.SourceType == "RP" && x.SourceKey == p.Key && x.DetailKey == detail.Key).ToList();
                        if (bankRows.Count != 1 || bankRows[0].Key <= 0 || bankRows[0].Account != detail.MethodBankAccount || bankRows[0].Amount != detail.Amount)
                        { result.Reason = "bank_method_lineage_ambiguous"; return result; }
                        var bank = bankRows[0];
                        // The reconciliation key comes from a join on account and statement date,
                        // so a statement date without a matching reconciliation row, or the
                        // reverse, is rejected here.
                        if (bank.StatementDate.HasValue != bank.ReconciliationKey.HasValue || (bank.ReconciliationKey.HasValue && bank.ReconciliationKey.Value <= 0))
                        { result.Reason = "bank_reconciliation_link_invalid"; return result; }
                        if (cashNativeMethod)
                        {
                            // A cash line must not sit on a bank statement, carry a cheque number,
                            // have a float day other than 0, or be flagged returned.
                            if (bank.StatementDate.HasValue || bank.ReconciliationKey.HasValue || !String.IsNullOrEmpty(detail.ChequeNumber) || !detail.FloatDay.HasValue || detail.FloatDay.Value != 0 || detail.IsReturned != "F")
                            { result.Reason = "native_cash_flags_contradict_posted_cash"; return result; }
                        }
                        // Cash lines count as cleared as they stand; bank lines need a statement
                        // date, a reconciliation row and no returned flag, so a returned bank line
                        // stays uncleared.
                        bool cleared = cashNativeMethod || (bank.StatementDate.HasValue && bank.ReconciliationKey.HasValue && detail.IsReturned == "F");
                        // anyCash only chooses between the two success reasons. It becomes true
                        // once any cash line is seen and does not mean every line was cleared.
                        if (cashNativeMethod) anyCash = true;
                        // anyUncleared records at least one uncleared line. It turns the final
                        // verdict into fully_false, while the evidence for the other lines is
                        // still collected.
                        if (!cleared) anyUncleared = true;
                        // One returned line marks the whole receipt's evidence as returned.
                        if (detail.IsReturned == "T") pEvidence.Returned = true;
                        // EvidenceId for cash is "CB:" plus the cashbook key and bank key, e.g.
                        // "CB:7:42"; for bank it is the bank key and reconciliation key, e.g.
                        // "42:9".
                        pEvidence.FundingDetails.Add(new InvoiceObserverFundingEvidence
                        {
                            DetailId = detail.Key, AmountCents = Cents(detail.Amount), BankAmountCents = Cents(bank.Amount),
                            Method = cashNativeMethod ? "cash" : "bank_reconciled", Cleared = cleared,
                            BankTransactionId = bank.Key, ReconciliationId = bank.ReconciliationKey == null ? 0L : bank.ReconciliationKey.Value,
                            EvidenceType = cashNativeMethod ? "cash-receipt-posted" : "bank-reconciled",
                            EvidenceProfile = cashNativeMethod ? "native-sch-posted-cash-account-rp-v1" : "bank-reconciliation-account-statement-membership-v1",
                            EvidenceId = cashNativeMethod ? ("CB:" + p.CashbookKey.ToString(CI) + ":" + bank.Key.ToString(CI)) : (bank.Key.ToString(CI) + ":" + (bank.ReconciliationKey == null ? 0L : bank.ReconciliationKey.Value).ToString(CI)),
                            Posted = true, Cancelled = false, Returned = detail.IsReturned == "T", StatementPresent = bank.StatementDate.HasValue,
                            MethodSpecialAccType = detail.MethodSpecialAccType, AccountSpecialAccType = detail.AccountSpecialAccType, MethodActive = detail.MethodActive == "T",
                            GlAccountExists = detail.GlAccountExists, MethodBankAccount = detail.MethodBankAccount, GlAccountNo = detail.GlAccountNo, BankAccount = bank.Account,
                            AccountCurrency = detail.AccountCurrency, ChequeNumber = detail.ChequeNumber ?? "", FloatDay = detail.FloatDay, DepositKey = null, BankChargeCents = Cents(detail.BankCharge),
                            ToBankRate = detail.ToBankRate, CashBookId = p.CashbookKey, CashBookSourceType = "RP", CashBookSourceKey = p.Key,
                            CashBookDocType = "OR", CashBookPosted = true, CashBookCancelled = false, CashBookCurrency = "MYR", CashBookCurrencyRate = 1m,
                            CashBookNetCents = Cents(p.LocalAmount)
                        });
                    }
                    // After the details are checked, any bank row for this receipt that is not
                    // "RP" or does not belong to one of its details rejects the whole result.
                    if (banks.Any(x => x.SourceKey == p.Key && (x.SourceType != "RP" || !d.Any(det => det.Key == x.DetailKey))))
                    { result.Reason = "extra_bank_funding_movement"; return result; }
                    // Evidence is added only after a receipt passes; if a later receipt fails, the
                    // returned result still holds the evidence of receipts already accepted.
                    result.Payments.Add(pEvidence);
                }
                // Allocation evidence lists only the knock-offs against this invoice, not the
                // receipts' other rows.
                foreach (var row in allocations.OrderBy(x => x.Key)) result.Allocations.Add(new InvoiceObserverAllocationEvidence { KnockoffId = row.Key, PaymentId = row.PaymentKey, InvoiceId = row.InvoiceKey, AmountCents = Cents(row.Amount) });
                // One uncleared line anywhere makes the verdict fully_false even though all
                // structural checks passed.
                result.Eligibility = anyUncleared ? "fully_false" : "fully_true";
                result.Reason = anyUncleared ? "verified_bank_funding_uncleared" : (anyCash ? "fully_money_paid_all_supported_methods_cleared" : "fully_money_paid_all_bank_methods_reconciled");
                return result;
            }
            catch (InvoiceObserverReadException ex) { return Unknown(target, ex.Code); }
            catch (OverflowException) { return Unknown(target, "source_arithmetic_overflow"); }
        }

        /// <summary>
        /// Checks that the column exists before reading it; null becomes "" and text is trimmed. L
        /// and M index the column directly, so a missing column there raises the DataTable's own
        /// exception, which Read reports as source_read_failed.
        /// </summary>
        static string S(DataRow r, string n)
        {
            if (!r.Table.Columns.Contains(n)) throw new InvoiceObserverReadException("source_schema_missing");
            return r.IsNull(n) ? "" : Convert.ToString(r[n], CI).Trim();
        }

        /// <summary>
        /// Null is an error rather than zero, so a missing key from a LEFT JOIN fails the whole
        /// read.
        /// </summary>
        static long L(DataRow r, string n)
        {
            if (r.IsNull(n)) throw new InvoiceObserverReadException("source_required_value_missing");
            return Convert.ToInt64(r[n], CI);
        }

        static decimal M(DataRow r, string n)
        {
            if (r.IsNull(n)) throw new InvoiceObserverReadException("source_required_value_missing");
            return Convert.ToDecimal(r[n], CI);
        }

        /// <summary>
        /// Only 1 counts as true; any other number is false, and null throws through L.
        /// </summary>
        static bool B(DataRow r, string n) { return L(r, n) == 1L; }

        /// <summary>
        /// Measured from the Stopwatch started in Read, so the 12-second deadline covers every
        /// query of one batch.
        /// </summary>
        static void TimeBudget(Stopwatch watch)
        {
            if (watch.ElapsedMilliseconds >= InvoiceClearanceObserver.SnapshotDeadlineMilliseconds)
                throw new InvoiceObserverReadException("snapshot_deadline");
        }

        static DataTable Table(SqlConnection c, SqlTransaction tx, string sql, IEnumerable<long> keys, int maxRows, Stopwatch watch)
        {
            TimeBudget(watch);
            using (var cmd = new SqlCommand(sql, c, tx))
            {
                // Remaining budget rounded up to whole seconds, at least 1 and at most 5: at 9500
                // ms elapsed, (12000 - 9500 + 999) / 1000 gives 3, and at 1000 ms elapsed the 11
                // is capped to 5.
                cmd.CommandTimeout = Math.Min(CommandTimeoutSeconds, Math.Max(1, ((SnapshotDeadlineMilliseconds - (int)watch.ElapsedMilliseconds + 999) / 1000)));
                int ix = 0;
                if (keys != null) foreach (var key in keys) cmd.Parameters.Add("@k" + ix++, SqlDbType.BigInt).Value = key;
                var table = new DataTable();
                using (var reader = cmd.ExecuteReader()) table.Load(reader);
                if (table.Rows.Count > maxRows) throw new InvoiceObserverReadException("source_row_limit");
                TimeBudget(watch);
                return table;
            }
        }

        static string KeyNames(int count) { return String.Join(",", Enumerable.Range(0, count).Select(x => "@k" + x).ToArray()); }

        /// <summary>
        /// Succeeds when some enabled, unfiltered index on the table has key columns that begin
        /// with the given columns; with unique set, the index must also be unique and keyed on
        /// exactly those columns. A key ordinal of 0 marks an included column, which is ignored, so
        /// a non-unique (SourceType, SourceKey) request is met by an index on (SourceType,
        /// SourceKey, DtlKey).
        /// </summary>
        static void UniqueIndex(DataTable indexes, string table, bool unique, params string[] columns)
        {
            foreach (var index in indexes.AsEnumerable().Where(x => S(x, "TableName") == table && S(x, "Disabled") == "0" && S(x, "Filtered") == "0" && (!unique || S(x, "UniqueFlag") == "1")).GroupBy(x => S(x, "IndexName")))
            {
                var names = index.Where(x => L(x, "Ordinal") > 0).OrderBy(x => L(x, "Ordinal")).Select(x => S(x, "ColumnName")).ToArray();
                if (names.Length >= columns.Length && (!unique || names.Length == columns.Length) && columns.SequenceEqual(names.Take(columns.Length))) return;
            }
            throw new InvoiceObserverReadException("source_index_guard");
        }

        /// <summary>
        /// Runs before the transaction with no transaction object and throws a guard code on the
        /// first check that fails: column types, required indexes, the composite bank foreign key,
        /// and then the single-column method and account foreign keys.
        /// </summary>
        static void GuardSchema(SqlConnection c, Stopwatch w)
        {
            var tables = "'IV','IVDTL','ARInvoice','ARPayment','ARPaymentDTL','ARPaymentKnockOff','PaymentMethod','GLMast','BankTrans','BankRecon','CB'";
            // Up to 2048 column rows across the listed dbo tables; one more row fails with
            // source_row_limit.
            var columns = Table(c, null, "SELECT TOP(2049) t.name TableName,c.name ColumnName,TYPE_NAME(c.system_type_id) TypeName,c.scale Scale,c.max_length MaxLength FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id JOIN sys.columns c ON c.object_id=t.object_id WHERE s.name='dbo' AND t.name IN(" + tables + ")", null, 2048, w);
            VerifyColumns(columns);
            var indexes = Table(c, null, "SELECT TOP(1025) t.name TableName,i.name IndexName,CONVERT(int,i.is_unique) UniqueFlag,CONVERT(int,i.is_disabled) Disabled,CONVERT(int,i.has_filter) Filtered,ic.key_ordinal Ordinal,c.name ColumnName FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id JOIN sys.indexes i ON i.object_id=t.object_id AND i.type IN(1,2) JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id JOIN sys.columns c ON c.object_id=ic.object_id AND c.column_id=ic.column_id WHERE s.name='dbo' AND t.name IN(" + tables + ")", null, 1024, w);
            foreach (var table in new[] {"IV","ARInvoice","ARPayment","CB"}) UniqueIndex(indexes, table, true, "DocKey");
            UniqueIndex(indexes, "ARPaymentDTL", true, "DtlKey");
            UniqueIndex(indexes, "IVDTL", false, "DocKey"); UniqueIndex(indexes, "ARPaymentDTL", false, "DocKey");
            UniqueIndex(indexes, "ARPaymentKnockOff", true, "KnockOffKey");
            UniqueIndex(indexes, "PaymentMethod", true, "PaymentMethod");
            UniqueIndex(indexes, "BankTrans", false, "SourceType", "SourceKey"); UniqueIndex(indexes, "GLMast", true, "AccNo"); UniqueIndex(indexes, "BankRecon", true, "AccNo", "BankStatementDate");
            // Counts enabled, trusted foreign keys from BankTrans to BankRecon that have exactly
            // two columns, both pairing AccNo with AccNo and BankStatementDate with
            // BankStatementDate; exactly one such key must exist.
            var compositeFk = Table(c, null, "SELECT COUNT(*) ValidFk FROM sys.foreign_keys f WHERE f.parent_object_id=OBJECT_ID('dbo.BankTrans') AND f.referenced_object_id=OBJECT_ID('dbo.BankRecon') AND f.is_disabled=0 AND f.is_not_trusted=0 AND 2=(SELECT COUNT(*) FROM sys.foreign_key_columns k WHERE k.constraint_object_id=f.object_id) AND 2=(SELECT COUNT(*) FROM sys.foreign_key_columns k JOIN sys.columns p ON p.object_id=k.parent_object_id AND p.column_id=k.parent_column_id JOIN sys.columns r ON r.object_id=k.referenced_object_id AND r.column_id=k.referenced_column_id WHERE k.constraint_object_id=f.object_id AND ((p.name='AccNo' AND r.name='AccNo') OR(p.name='BankStatementDate' AND r.name='BankStatementDate')))", null, 1, w);
            if (compositeFk.Rows.Count != 1 || L(compositeFk.Rows[0], "ValidFk") != 1) throw new InvoiceObserverReadException("source_bank_foreign_key_guard");
            // Lists enabled, trusted single-column foreign keys among these tables; the row cap
            // reuses MaxPayments, so more than 128 matching rows fails with source_row_limit.
            var fks = Table(c, null, "SELECT TOP(129) p.name ParentTable,pc.name ParentColumn,r.name ReferencedTable,rc.name ReferencedColumn FROM sys.foreign_keys f JOIN sys.tables p ON p.object_id=f.parent_object_id JOIN sys.schemas ps ON ps.schema_id=p.schema_id JOIN sys.tables r ON r.object_id=f.referenced_object_id JOIN sys.schemas rs ON rs.schema_id=r.schema_id JOIN sys.foreign_key_columns k ON k.constraint_object_id=f.object_id JOIN sys.columns pc ON pc.object_id=k.parent_object_id AND pc.column_id=k.parent_column_id JOIN sys.columns rc ON rc.object_id=k.referenced_object_id AND rc.column_id=k.referenced_column_id WHERE ps.name='dbo' AND rs.name='dbo' AND f.is_disabled=0 AND f.is_not_trusted=0 AND 1=(SELECT COUNT(*) FROM sys.foreign_key_columns x WHERE x.constraint_object_id=f.object_id) AND p.name IN('ARPaymentDTL','PaymentMethod','BankTrans') AND r.name IN('PaymentMethod','GLMast')", null, InvoiceClearanceObserver.MaxPayments, w);
            // Each entry is parent table, parent column, referenced table, referenced column, and
            // all three must be present.
            var requiredFks = new[] { new[] { "ARPaymentDTL", "PaymentMethod", "PaymentMethod", "PaymentMethod" }, new[] { "PaymentMethod", "BankAccount", "GLMast", "AccNo" }, new[] { "BankTrans", "AccNo", "GLMast", "AccNo" } };
            for (int i = 0; i < requiredFks.Length; i++)
            {
                var relation = requiredFks[i];
                if (!fks.AsEnumerable().Any(r => S(r, "ParentTable") == relation[0] && S(r, "ParentColumn") == relation[1] && S(r, "ReferencedTable") == relation[2] && S(r, "ReferencedColumn") == relation[3]))
                    throw new InvoiceObserverReadException("source_native_method_foreign_key_guard");
            }
        }

        /// <summary>
        /// Each required column must appear exactly once. Names ending in "Key", plus AutoKey and
        /// GLTrxID, must be bigint; Guid uniqueidentifier; LastUpdate int; FloatDay smallint;
        /// BankStatementDate datetime; amounts, Qty, names ending in "Rate" and names containing
        /// "Withholding" decimal or numeric; every other column a char or varchar type.
        /// </summary>
        internal static void VerifyColumns(DataTable columns)
        {
            foreach (var table in RequiredColumns)
                foreach (var name in table.Value.Split(','))
                {
                    var rows = columns.AsEnumerable().Where(r => S(r, "TableName") == table.Key && S(r, "ColumnName") == name).ToList();
                    if (rows.Count != 1) throw new InvoiceObserverReadException("source_schema_missing_or_ambiguous");
                    string type = S(rows[0], "TypeName");
                    bool isKey = name.EndsWith("Key", StringComparison.Ordinal) || name == "AutoKey" || name == "GLTrxID";
                    bool isMoney = name == "FinalTotal" || name == "NetTotal" || name == "LocalNetTotal" || name == "Outstanding" || name == "Amount" || name == "DiscountAmt" || name == "PaymentAmt" || name == "LocalPaymentAmt" || name == "DebtorPaymentAmt" || name == "KnockOffAmt" || name == "LocalUnappliedAmount" || name == "RefundAmt" || name == "BankCharge" || name == "LocalSubTotal" || name == "Qty" || name.EndsWith("Rate", StringComparison.Ordinal) || name.Contains("Withholding");
                    if ((isKey && type != "bigint") || (name == "Guid" && type != "uniqueidentifier") || (name == "LastUpdate" && type != "int") || (name == "FloatDay" && type != "smallint") || (isMoney && type != "decimal" && type != "numeric") || (name == "BankStatementDate" && type != "datetime"))
                        throw new InvoiceObserverReadException("source_schema_type_unsupported");
                    if (!isKey && !isMoney && name != "Guid" && name != "LastUpdate" && name != "FloatDay" && name != "BankStatementDate" && name != "GLTrxID" && type != "char" && type != "nchar" && type != "varchar" && type != "nvarchar")
                        throw new InvoiceObserverReadException("source_schema_type_unsupported");
                }
        }


        /// <summary>Reads one deterministic snapshot.</summary>
        public InvoiceObserverBatch Read(System.Data.SqlClient.SqlConnection connection, InvoiceObserverProfile profile, IList<InvoiceObserverTarget> targets)
        {
            // The stopwatch starts before validation so ElapsedMilliseconds covers the whole call,
            // including early failures.
            var batch = new InvoiceObserverBatch();
            var watch = Stopwatch.StartNew();
            // lockChanged becomes true only after SET LOCK_TIMEOUT succeeds, so the finally block
            // restores the saved value only when it actually changed it.
            int lockTimeout = -1;
            bool lockChanged = false;
            // Needs 1 to 32 valid targets with distinct binding ids and distinct invoice keys;
            // otherwise nothing touches the database.
            if (!ValidProfile(profile) || targets == null || targets.Count == 0 || targets.Count > MaxTargets || targets.Any(x => !ValidTarget(profile, x)) || targets.Select(x => x.BindingId).Distinct().Count() != targets.Count || targets.Select(x => x.InvoiceKey).Distinct().Count() != targets.Count)
            {
                batch.Failure = "pending_target_scope_invalid";
                // Take bounds the output even when too many targets were passed, and a null list
                // gives an empty result set.
                if (targets != null) foreach (var t in targets.Take(MaxTargets)) batch.Results.Add(Unknown(t, batch.Failure));
                return batch;
            }
            try
            {
                // The connection must already be open, and the process must run on the profile's
                // source host.
                if (connection == null || connection.State != ConnectionState.Open || !String.Equals(Environment.MachineName, profile.SourceHost, StringComparison.OrdinalIgnoreCase))
                    throw new InvoiceObserverReadException("source_connection_scope_invalid");
                // One row describing the server, the current database, the session transport and
                // the current lock timeout.
                var identity = Table(connection, null, "SELECT CONVERT(nvarchar(128),SERVERPROPERTY('MachineName')) HostName,CONVERT(nvarchar(128),SERVERPROPERTY('InstanceName')) InstanceName,DB_NAME() BookName,CONVERT(nvarchar(40),CONNECTIONPROPERTY('net_transport')) Transport,snapshot_isolation_state SnapshotEnabled,is_read_only ReadOnlyDatabase,state_desc DatabaseState,@@LOCK_TIMEOUT OldLockTimeout FROM sys.databases WHERE name=DB_NAME()", null, 1, watch);
                // "Shared memory" is SQL Server's transport name for a local shared-memory
                // connection; a read-only or non-ONLINE database is also rejected.
                if (identity.Rows.Count != 1 || !String.Equals(S(identity.Rows[0], "HostName"), profile.SourceHost, StringComparison.OrdinalIgnoreCase) || !String.Equals(S(identity.Rows[0], "InstanceName"), profile.Instance, StringComparison.OrdinalIgnoreCase) || S(identity.Rows[0], "BookName") != profile.Book || S(identity.Rows[0], "Transport") != "Shared memory" || B(identity.Rows[0], "ReadOnlyDatabase") || S(identity.Rows[0], "DatabaseState") != "ONLINE")
                    throw new InvoiceObserverReadException("source_identity_mismatch");
                // SQL Server reports -1 for an unlimited wait; this value is written back in the
                // finally block.
                lockTimeout = Convert.ToInt32(identity.Rows[0]["OldLockTimeout"], CI);
                // The lock timeout is set on the session before GuardSchema and the transaction,
                // so catalog queries are bounded too.
                using (var lockCommand = new SqlCommand("SET LOCK_TIMEOUT " + InvoiceClearanceObserver.LockTimeoutMilliseconds.ToString(CI), connection)) { lockCommand.CommandTimeout = 2; lockCommand.ExecuteNonQuery(); lockChanged = true; }
                GuardSchema(connection, watch);
                // snapshot_isolation_state 1 means ON; any other state falls back to serializable.
                bool snapshotEnabled = B(identity.Rows[0], "SnapshotEnabled");
                batch.IsolationProfile = snapshotEnabled ? "snapshot-primary-v1" : "serializable-indexed-primary-v1";
                var facts = new InvoiceObserverSnapshot();
                // Both clock readings, the epoch and every fact row are read in this single
                // transaction so they come from one consistent view.
                using (var tx = connection.BeginTransaction(snapshotEnabled ? IsolationLevel.Snapshot : IsolationLevel.Serializable))
                {
                    try
                    {
                        // Server timestamps taken at the start and end of the transaction, kept
                        // for diagnostics only.
                        batch.SourceSnapshotStarted = Clock(connection, tx, watch);
                        ReadEpoch(connection, tx, facts, watch);
                        ReadFacts(connection, tx, targets, facts, watch);
                        batch.SourceSnapshotEnded = Clock(connection, tx, watch);
                        TimeBudget(watch);
                        // RowsComplete is set only after Commit returns; Evaluate rejects
                        // snapshots without it.
                        tx.Commit(); facts.RowsComplete = true;
                    }
                    catch { try { tx.Rollback(); } catch {} throw; }
                }
                batch.RowsComplete = true;
                // Every target is judged against the same snapshot, so targets sharing a receipt
                // see identical rows.
                foreach (var target in targets) batch.Results.Add(Evaluate(profile, target, facts));
            }
            catch (Exception ex)
            {
                // Any exception, including a failed rollback path, discards partial results and
                // gives every target an Unknown result carrying only the failure code.
                var failure = ex as InvoiceObserverReadException;
                batch.Failure = failure == null ? "source_read_failed" : failure.Code;
                batch.RowsComplete = false;
                batch.Results.Clear();
                foreach (var target in targets) batch.Results.Add(Unknown(target, batch.Failure));
                // Deliberately contains no exception text.
            }
            finally
            {
                // A failed restore overrides whatever succeeded, because the session would
                // otherwise keep the shorter lock timeout.
                if (lockChanged && connection != null && connection.State == ConnectionState.Open)
                {
                    try
                    {
                        using (var restore = new SqlCommand("SET LOCK_TIMEOUT " + lockTimeout.ToString(CI), connection))
                        { restore.CommandTimeout = 2; restore.ExecuteNonQuery(); }
                    }
                    catch { batch.Failure = "source_session_restore_failed"; batch.RowsComplete = false; batch.Results.Clear(); foreach (var t in targets) batch.Results.Add(Unknown(t, batch.Failure)); }
                }
                // Runs on every exit after validation, so elapsed time is reported for failures
                // too.
                watch.Stop(); batch.ElapsedMilliseconds = watch.ElapsedMilliseconds;
            }
            return batch;
        }

        /// <summary>
        /// Returns the server time with its offset in round-trip "o" format.
        /// </summary>
        static string Clock(SqlConnection c, SqlTransaction tx, Stopwatch w)
        {
            var t = Table(c, tx, "SELECT SYSDATETIMEOFFSET() DiagnosticClock", null, 1, w);
            return ((DateTimeOffset)t.Rows[0]["DiagnosticClock"]).ToString("o", CI);
        }

        /// <summary>
        /// The database, family and recovery-fork GUIDs feed EarningHash, so the same invoice read
        /// from another database or recovery fork hashes differently.
        /// </summary>
        static void ReadEpoch(SqlConnection c, SqlTransaction tx, InvoiceObserverSnapshot facts, Stopwatch w)
        {
            var rows = Table(c, tx, "SELECT database_guid DatabaseGuid,family_guid FamilyGuid,recovery_fork_guid RecoveryForkGuid FROM sys.database_recovery_status WHERE database_id=DB_ID()", null, 1, w);
            if (rows.Rows.Count != 1) throw new InvoiceObserverReadException("source_database_epoch_unavailable");
            facts.DatabaseGuid = CanonicalGuid(S(rows.Rows[0], "DatabaseGuid"));
            facts.FamilyGuid = CanonicalGuid(S(rows.Rows[0], "FamilyGuid"));
            facts.RecoveryForkGuid = CanonicalGuid(S(rows.Rows[0], "RecoveryForkGuid"));
            if (facts.DatabaseGuid == "" || facts.FamilyGuid == "" || facts.RecoveryForkGuid == "") throw new InvoiceObserverReadException("source_database_epoch_unavailable");
        }

        /// <summary>
        /// Fills the snapshot in dependency order: invoices joined to receivables, then lines, then
        /// the knock-offs, receipts, details and bank rows of invoices with nothing outstanding.
        /// The early returns leave the later lists empty, which Evaluate then reads as unfunded.
        /// </summary>
        static void ReadFacts(SqlConnection c, SqlTransaction tx, IList<InvoiceObserverTarget> targets, InvoiceObserverSnapshot f, Stopwatch w)
        {
            var invoiceKeys = targets.Select(x => x.InvoiceKey).OrderBy(x => x).ToArray();
            string invoiceIn = KeyNames(invoiceKeys.Length);
            // The LEFT JOIN keeps invoices without a receivable, but their null ArKey makes L
            // throw, which fails the whole batch.
            var inv = Table(c, tx, "SELECT TOP(33) i.DocKey,i.DocNo,i.Guid NativeGuid,i.ReferDocKey,i.BranchCode,i.CurrencyCode,i.CurrencyRate,i.FinalTotal,i.Cancelled,i.PostToGL,i.DocStatus,i.LastUpdate,\na.DocKey ArKey,a.SourceType ArSourceType,a.SourceKey ArSourceKey,a.CurrencyCode ArCurrency,a.CurrencyRate ArRate,a.NetTotal ArGross,a.LocalNetTotal ArLocalGross,a.PaymentAmt ArPaid,a.LocalPaymentAmt ArLocalPaid,a.Outstanding,a.Cancelled ArCancelled,a.DocStatus ArStatus,CASE WHEN a.GLTrxID IS NOT NULL THEN 1 ELSE 0 END ArGlPosted,\nCASE WHEN COALESCE(i.WithholdingTax,0)<>0 OR COALESCE(i.LocalWithholdingTax,0)<>0 OR COALESCE(i.WithholdingVAT,0)<>0 OR COALESCE(a.WithholdingTax,0)<>0 OR COALESCE(a.LocalWithholdingTax,0)<>0 OR COALESCE(a.WithholdingVAT,0)<>0 THEN 1 ELSE 0 END HasWithholding\nFROM dbo.IV i LEFT JOIN dbo.ARInvoice a ON a.DocKey=i.ReferDocKey WHERE i.DocKey IN(" + invoiceIn + ") ORDER BY i.DocKey", invoiceKeys, InvoiceClearanceObserver.MaxTargets, w);
            // BranchCode is read as the plate, and LastUpdate becomes the revision.
            foreach (DataRow r in inv.Rows) f.Invoices.Add(new InvoiceObserverInvoice { Key = L(r, "DocKey"), Number = S(r, "DocNo"), NativeGuid = S(r, "NativeGuid"), ArKey = L(r, "ArKey"), ArSourceKey = L(r, "ArSourceKey"), Revision = L(r, "LastUpdate"), Plate = S(r, "BranchCode"), Currency = S(r, "CurrencyCode"), CurrencyRate = M(r, "CurrencyRate"), Gross = M(r, "FinalTotal"), Cancelled = S(r, "Cancelled"), Posted = S(r, "PostToGL"), Status = S(r, "DocStatus"), ArSourceType = S(r, "ArSourceType"), ArCurrency = S(r, "ArCurrency"), ArCurrencyRate = M(r, "ArRate"), ArGross = M(r, "ArGross"), ArLocalGross = M(r, "ArLocalGross"), ArPaid = M(r, "ArPaid"), ArLocalPaid = M(r, "ArLocalPaid"), Outstanding = M(r, "Outstanding"), ArCancelled = S(r, "ArCancelled"), ArStatus = S(r, "ArStatus"), ArGlPosted = B(r, "ArGlPosted"), HasWithholding = B(r, "HasWithholding") });
            var lines = Table(c, tx, "SELECT TOP(1025) DocKey,DtlKey,ItemCode,Description,UOM,Qty,LocalSubTotal FROM dbo.IVDTL WHERE DocKey IN(" + invoiceIn + ") ORDER BY DocKey,DtlKey", invoiceKeys, InvoiceClearanceObserver.MaxLines, w);
            foreach (DataRow r in lines.Rows) f.Lines.Add(new InvoiceObserverLine { InvoiceKey = L(r, "DocKey"), Key = L(r, "DtlKey"), Item = S(r, "ItemCode"), Description = S(r, "Description"), Unit = S(r, "UOM"), Quantity = M(r, "Qty"), LocalTotal = M(r, "LocalSubTotal") });
            // Only invoices with nothing outstanding need funding rows; invoices that still owe
            // money stop at the outstanding gate in Evaluate.
            var arKeys = new HashSet<long>(f.Invoices.Where(i => i.Outstanding <= 0m && targets.Any(t => t.InvoiceKey == i.Key)).Select(i => i.ArKey));
            if (arKeys.Count == 0) return;
            // Fetch every allocation row of the receipts that knock off one of the chosen AR
            // invoices, so the cap counts only rows these receipts hold.
            var alloc = Table(c, tx, "SELECT TOP(32769) KnockOffKey,DocKey,KnockOffDocType,KnockOffDocKey,Amount,DiscountAmt,Revalue FROM dbo.ARPaymentKnockOff WHERE DocKey IN(SELECT DocKey FROM dbo.ARPaymentKnockOff WHERE KnockOffDocKey IN(" + KeyNames(arKeys.Count) + ")) ORDER BY KnockOffKey OPTION(MAXDOP 1)", arKeys, InvoiceClearanceObserver.MaxAllocationRows, w);
            // Receipts are the documents with at least one knock-off on a chosen receivable,
            // sorted so parameter binding is deterministic; more than 128 fails the read.
            long[] paymentKeys = alloc.AsEnumerable().Where(r => !r.IsNull("KnockOffDocKey") && arKeys.Contains(L(r, "KnockOffDocKey"))).Select(r => L(r, "DocKey")).Distinct().OrderBy(x => x).ToArray();
            if (paymentKeys.Length > InvoiceClearanceObserver.MaxPayments) throw new InvoiceObserverReadException("source_payment_limit");
            if (paymentKeys.Length == 0) return;
            var paySet = new HashSet<long>(paymentKeys);
            // Keeps every knock-off of those receipts, including rows against other invoices, for
            // the whole-receipt balance check.
            foreach (DataRow r in alloc.Rows)
                if (!r.IsNull("DocKey") && paySet.Contains(L(r, "DocKey")))
                    f.Allocations.Add(new InvoiceObserverAllocation { Key = L(r, "KnockOffKey"), PaymentKey = L(r, "DocKey"), InvoiceKey = L(r, "KnockOffDocKey"), Type = S(r, "KnockOffDocType"), Amount = M(r, "Amount"), Discount = r.IsNull("DiscountAmt") ? 0m : M(r, "DiscountAmt"), Revalue = S(r, "Revalue") });
            string payIn = KeyNames(paymentKeys.Length);
            // CashbookValid is worked out in SQL: the cashbook row must point back to this receipt
            // as an active, posted "RP"/"OR" ringgit entry at rate 1 whose local total equals the
            // receipt's local amount.
            var pays = Table(c, tx, "SELECT TOP(129) p.DocKey,p.CBKey,p.Cancelled,p.DocStatus,p.CurrencyCode,p.ToDebtorRate,p.ToHomeRate,p.PaymentAmt,p.LocalPaymentAmt,p.KnockOffAmt,p.LocalUnappliedAmount,p.RefundAmt,\nCASE WHEN p.GLTrxID IS NOT NULL THEN 1 ELSE 0 END GlPosted,\nCASE WHEN p.ReferCNDocKey IS NOT NULL OR NULLIF(LTRIM(RTRIM(p.ReferCNDocNo)),'') IS NOT NULL THEN 1 ELSE 0 END HasCreditNote,\nCASE WHEN COALESCE(p.WithholdingTax,0)<>0 OR COALESCE(p.LocalWithholdingTax,0)<>0 THEN 1 ELSE 0 END HasWithholding,\nCASE WHEN cb.DocKey=p.CBKey AND cb.SourceType='RP' AND cb.SourceKey=p.DocKey AND cb.DocType='OR' AND cb.Cancelled='F' AND cb.DocStatus='A' AND cb.GLTrxID IS NOT NULL AND cb.CurrencyCode='MYR' AND cb.CurrencyRate=1 AND cb.LocalNetTotal=p.LocalPaymentAmt THEN 1 ELSE 0 END CashbookValid\nFROM dbo.ARPayment p LEFT JOIN dbo.CB cb ON cb.DocKey=p.CBKey WHERE p.DocKey IN(" + payIn + ") ORDER BY p.DocKey", paymentKeys, InvoiceClearanceObserver.MaxPayments, w);
            foreach (DataRow r in pays.Rows) f.Payments.Add(new InvoiceObserverPayment { Key = L(r, "DocKey"), CashbookKey = L(r, "CBKey"), Cancelled = S(r, "Cancelled"), Status = S(r, "DocStatus"), Currency = S(r, "CurrencyCode"), ToDebtorRate = M(r, "ToDebtorRate"), ToHomeRate = M(r, "ToHomeRate"), Amount = M(r, "PaymentAmt"), LocalAmount = M(r, "LocalPaymentAmt"), KnockoffAmount = M(r, "KnockOffAmt"), Unapplied = M(r, "LocalUnappliedAmount"), Refund = M(r, "RefundAmt"), GlPosted = B(r, "GlPosted"), HasCreditNote = B(r, "HasCreditNote"), HasWithholding = B(r, "HasWithholding"), CashbookValid = B(r, "CashbookValid") });
            // Both joins are LEFT, so a missing method or GL account yields MethodExists or
            // GlAccountExists 0 and blank fields rather than dropping the line.
            var details = Table(c, tx, "SELECT TOP(513) d.DtlKey,d.DocKey,d.PaymentMethod,d.IsRCHQ,d.DepositDocKey,d.ChequeNo,d.FloatDay,d.PaymentAmt,d.DebtorPaymentAmt,d.LocalPaymentAmt,d.ToBankRate,d.BankCharge,\nCASE WHEN m.PaymentMethod IS NOT NULL THEN 1 ELSE 0 END MethodExists,m.BankAccount,m.IsActive MethodActive,m.SpecialAccType MethodSpecialAccType,\nCASE WHEN g.AccNo IS NOT NULL THEN 1 ELSE 0 END GlAccountExists,g.AccNo GlAccountNo,g.SpecialAccType AccountSpecialAccType,g.CurrencyCode AccountCurrency\nFROM dbo.ARPaymentDTL d LEFT JOIN dbo.PaymentMethod m ON m.PaymentMethod=d.PaymentMethod LEFT JOIN dbo.GLMast g ON g.AccNo=m.BankAccount WHERE d.DocKey IN(" + payIn + ") ORDER BY d.DocKey,d.DtlKey", paymentKeys, InvoiceClearanceObserver.MaxDetails, w);
            // ClassificationCaptured is set for every detail, so Evaluate always applies the
            // account lineage checks to rows read here.
            foreach (DataRow r in details.Rows) f.Details.Add(new InvoiceObserverDetail { Key = L(r, "DtlKey"), PaymentKey = L(r, "DocKey"), Method = S(r, "PaymentMethod"), IsReturned = S(r, "IsRCHQ"), HasDeposit = !r.IsNull("DepositDocKey"), Amount = M(r, "PaymentAmt"), DebtorAmount = M(r, "DebtorPaymentAmt"), LocalAmount = M(r, "LocalPaymentAmt"), ToBankRate = M(r, "ToBankRate"), BankCharge = r.IsNull("BankCharge") ? 0m : M(r, "BankCharge"), MethodExists = B(r, "MethodExists"), MethodBankAccount = S(r, "BankAccount"), MethodActive = S(r, "MethodActive"), ClassificationCaptured = true, MethodSpecialAccType = S(r, "MethodSpecialAccType"), GlAccountExists = B(r, "GlAccountExists"), GlAccountNo = S(r, "GlAccountNo"), AccountSpecialAccType = S(r, "AccountSpecialAccType"), AccountCurrency = S(r, "AccountCurrency"), ChequeNumber = S(r, "ChequeNo"), FloatDay = r.IsNull("FloatDay") ? (int?)null : Convert.ToInt32(r["FloatDay"], CI) });
            // Only "RP" movements are read; the reconciliation key is the BankRecon row with the
            // same account and statement date, or null when none matches.
            var banks = Table(c, tx, "SELECT TOP(1025) b.BankTransKey,b.SourceType,b.SourceKey,b.DtlKey,b.AccNo,b.PaymentAmt,b.BankStatementDate,r.AutoKey ReconKey FROM dbo.BankTrans b LEFT JOIN dbo.BankRecon r ON r.AccNo=b.AccNo AND r.BankStatementDate=b.BankStatementDate WHERE b.SourceType='RP' AND b.SourceKey IN(" + payIn + ") ORDER BY b.SourceKey,b.DtlKey,b.BankTransKey OPTION(MAXDOP 1)", paymentKeys, InvoiceClearanceObserver.MaxBanks, w);
            foreach (DataRow r in banks.Rows) f.Banks.Add(new InvoiceObserverBank { Key = L(r, "BankTransKey"), SourceType = S(r, "SourceType"), SourceKey = L(r, "SourceKey"), DetailKey = L(r, "DtlKey"), Account = S(r, "AccNo"), Amount = M(r, "PaymentAmt"), StatementDate = r.IsNull("BankStatementDate") ? (DateTime?)null : Convert.ToDateTime(r["BankStatementDate"], CI), ReconciliationKey = r.IsNull("ReconKey") ? (long?)null : L(r, "ReconKey") });
        }
    }
}
