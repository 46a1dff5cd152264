/*
 * Holds the plate rule and the output shapes of the invoice observer. SourcePlate.Resolve prefers
 * a plate already on record and otherwise accepts a cash-sale debtor name only when the whole name
 * reads as a plate. The remaining classes are plain field bags. A batch holds results; each result
 * holds allocation and payment evidence, and each payment holds funding details. Every list field
 * starts as an empty list, so a newly built object never has a null list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZenneLia {
    public static class SourcePlate {
        /// <summary>
        /// The pattern must cover the whole string because \A and \z anchor both ends. It takes 1–3
        /// letters, 1–4 digits and an optional 1–3 letter suffix, with any run of spaces allowed
        /// between the parts. Input is upper-cased before matching, so the pattern lists only A–Z.
        /// </summary>
        private static readonly Regex PlateOnly = new Regex(
            @"\A[A-Z]{1,3} *[0-9]{1,4}(?: *[A-Z]{1,3})?\z",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// An explicit plate wins after trimming. Otherwise the trimmed, upper-cased debtor name is
        /// returned when it is a plate, and an empty string is returned when it is not. Null inputs
        /// count as empty.
        /// </summary>
        public static string Resolve(string existingPlate, string cashSaleDebtorName) {
            string explicitPlate = (existingPlate ?? string.Empty).Trim();
            if (explicitPlate.Length > 0) return explicitPlate;
            string debtor = (cashSaleDebtorName ?? string.Empty).Trim().ToUpperInvariant();
            // The 40-character cap bounds input that the unbounded space runs would otherwise let
            // through. Example: " ab 12 c " becomes "AB 12 C" and matches, while "AB12CD34" fails
            // because digits follow the suffix.
            if (debtor.Length > 40 || !PlateOnly.IsMatch(debtor)) return string.Empty;
            return debtor;
        }
    }

    public sealed class InvoiceObserverProfile {
        public string SourceHost;
        public string Instance;
        public string Book;
        public string Workshop;
        public bool EarningRevisionCertified;
    }

    public sealed class InvoiceObserverTarget {
        public string BindingId, Book, Workshop, Plate, InvoiceNumber;
        public long InvoiceKey, ArInvoiceKey;
    }

    public sealed class InvoiceObserverResult {
        /// <summary>
        /// Eligibility is "unknown" until something assigns it.
        /// </summary>
        public string BindingId, Reason, Plate, InvoiceNumber, Eligibility = "unknown";
        public string FinancialHash, EarningContentHash, NativeGuid, DatabaseGuid, FamilyGuid, RecoveryForkGuid;
        public long InvoiceKey, ArInvoiceKey, EarningRevision, GrossCents, PaidCents, OutstandingCents;
        public bool RowsComplete, EarningRevisionCertified, InvoicePosted, InvoiceCancelled;
        public List<InvoiceObserverAllocationEvidence> Allocations = new List<InvoiceObserverAllocationEvidence>();
        public List<InvoiceObserverPaymentEvidence> Payments = new List<InvoiceObserverPaymentEvidence>();
    }

    public sealed class InvoiceObserverAllocationEvidence {
        public long KnockoffId, PaymentId, InvoiceId, AmountCents;
    }

    public sealed class InvoiceObserverPaymentEvidence {
        public long PaymentId, PaymentCents, RefundCents;
        public bool Posted, Cancelled, Returned;
        public List<InvoiceObserverFundingEvidence> FundingDetails = new List<InvoiceObserverFundingEvidence>();
    }

    public sealed class InvoiceObserverFundingEvidence {
        public long DetailId, AmountCents, BankAmountCents, BankTransactionId, ReconciliationId, CashBookId,
            CashBookSourceKey, CashBookNetCents, BankChargeCents;
        public string Method, EvidenceType, EvidenceId, EvidenceProfile;
        public int? FloatDay;
        public long? DepositKey;
        public string MethodSpecialAccType, AccountSpecialAccType, MethodBankAccount, GlAccountNo, BankAccount,
            AccountCurrency, ChequeNumber;
        public string CashBookSourceType, CashBookDocType, CashBookCurrency;
        public bool Cleared, Posted, Cancelled, Returned, StatementPresent, MethodActive, GlAccountExists,
            CashBookPosted, CashBookCancelled;
        public decimal ToBankRate, CashBookCurrencyRate;
    }

    public sealed class InvoiceObserverBatch {
        /// <summary>
        /// Every new batch is stamped with the observer's Version value unless that value is
        /// overwritten.
        /// </summary>
        public string ReaderVersion = InvoiceClearanceObserver.Version;
        public string IsolationProfile, Failure, SourceSnapshotStarted, SourceSnapshotEnded;
        public bool RowsComplete;
        public long ElapsedMilliseconds;
        public List<InvoiceObserverResult> Results = new List<InvoiceObserverResult>();
    }
}
