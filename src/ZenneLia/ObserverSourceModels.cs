/*
 * Holds row models as read from the source: invoices, invoice lines, allocations, payments,
 * payment details and bank rows. InvoiceObserverSnapshot groups them into one set of lists
 * alongside completeness and database identity fields. Rows carry key fields such as InvoiceKey,
 * PaymentKey and DetailKey that name other rows, but no code here joins them. Amounts are decimals
 * and several status flags are strings, unlike the long cents and bool flags of the result types.
 * A read failure is reported through an exception that carries only a code.
 */
using System;
using System.Collections.Generic;

namespace ZenneLia {
    public sealed class InvoiceObserverInvoice {
        public long Key, ArKey, ArSourceKey, Revision;
        /// <summary>
        /// Cancelled, Posted and the status fields are strings here, so their values are not
        /// limited to true and false.
        /// </summary>
        public string Plate, Number, NativeGuid, Currency, ArCurrency, Cancelled, Posted, Status,
            ArCancelled, ArStatus, ArSourceType;
        public decimal CurrencyRate, ArCurrencyRate, Gross, ArGross, ArLocalGross, ArPaid, ArLocalPaid, Outstanding;
        public bool ArGlPosted, HasWithholding;
    }
    public sealed class InvoiceObserverLine {
        public long InvoiceKey, Key;
        public string Item, Description, Unit;
        public decimal Quantity, LocalTotal;
    }
    public sealed class InvoiceObserverAllocation {
        public long Key, PaymentKey, InvoiceKey;
        public string Type, Revalue;
        public decimal Amount, Discount;
    }
    public sealed class InvoiceObserverPayment {
        public long Key, CashbookKey;
        public string Cancelled, Status, Currency;
        public decimal ToDebtorRate, ToHomeRate, Amount, LocalAmount, KnockoffAmount, Unapplied, Refund;
        public bool GlPosted, HasCreditNote, HasWithholding, CashbookValid;
    }
    public sealed class InvoiceObserverDetail {
        public long Key, PaymentKey;
        public string Method, MethodBankAccount, MethodActive, IsReturned, MethodSpecialAccType, AccountSpecialAccType,
            GlAccountNo, AccountCurrency, ChequeNumber;
        /// <summary>
        /// FloatDay is nullable, so a missing value stays distinct from zero.
        /// </summary>
        public int? FloatDay;
        public decimal Amount, DebtorAmount, LocalAmount, ToBankRate, BankCharge;
        public bool MethodExists, ClassificationCaptured, GlAccountExists, HasDeposit;
    }
    public sealed class InvoiceObserverBank {
        public long Key, SourceKey, DetailKey;
        public string SourceType, Account;
        /// <summary>
        /// Nullable statement date and reconciliation key let a bank row exist without either
        /// value.
        /// </summary>
        public DateTime? StatementDate;
        public long? ReconciliationKey;
        public decimal Amount;
    }
    public sealed class InvoiceObserverSnapshot {
        /// <summary>
        /// This flag is set separately from the lists, so non-empty lists do not imply a complete
        /// read.
        /// </summary>
        public bool RowsComplete;
        public string DatabaseGuid, FamilyGuid, RecoveryForkGuid;
        public List<InvoiceObserverInvoice> Invoices = new List<InvoiceObserverInvoice>();
        public List<InvoiceObserverLine> Lines = new List<InvoiceObserverLine>();
        public List<InvoiceObserverAllocation> Allocations = new List<InvoiceObserverAllocation>();
        public List<InvoiceObserverPayment> Payments = new List<InvoiceObserverPayment>();
        public List<InvoiceObserverDetail> Details = new List<InvoiceObserverDetail>();
        public List<InvoiceObserverBank> Banks = new List<InvoiceObserverBank>();
    }
    /// <summary>
    /// The exception's message and its Code are the same string, so handlers can switch on Code.
    /// Being internal, it can only be thrown and caught inside this assembly.
    /// </summary>
    internal sealed class InvoiceObserverReadException : Exception {
        public readonly string Code;
        public InvoiceObserverReadException(string code) : base(code) { Code = code; }
    }
}
