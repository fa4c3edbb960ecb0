/*
 * Holds the captions and values printed on a debit cash order and its receipt. It is laid out like
 * the credit cash order but adds accepted-by, received-by and head accountant values. Static label
 * properties are translated on each read, and instance properties hold text the caller supplies;
 * each is bound to a member of the DebitCashOrder form through FormMemberMapping. Nothing here
 * validates or formats the values.
 */
using Warehouse.Business;
using Warehouse.Business.Documenting;
using Warehouse.Business.Entities;

namespace Warehouse.OperationsMelleNor
{
    public class DebitCashOrder : Document
    {
        [FormMemberMapping("numberLabel", FormMemberType.Nonempty)]
        public static string NumberLabel { get { return "№"; } }

        [FormMemberMapping("dateLabel", FormMemberType.Nonempty)]
        public static string DateLabel { get { return Translator.GetString("Date") + ":"; } }

        [FormMemberMapping("companyLabel", FormMemberType.Nonempty)]
        public static string CompanyLabel { get { return Translator.GetString("Company") + ":"; } }

        [FormMemberMapping("forLabel", FormMemberType.Nonempty)]
        public static string ForLabel { get { return Translator.GetString("For") + ":"; } }

        [FormMemberMapping("label", FormMemberType.Nonempty)]
        public static string AmountLabel { get { return Translator.GetString("Amount") + ":"; } }

        /// <summary>
        /// Taken from the current company on each read.
        /// </summary>
        [FormMemberMapping("company", FormMemberType.Nonempty)]
        public static string Company { get { return BusinessDomain.CurrentCompany.Name; } }

        /// <summary>
        /// The null-coalescing fallback gives the form an empty caption instead of null if the
        /// translator returns null for this key; the other captions have no such fallback.
        /// </summary>
        [FormMemberMapping("headAccountantLabel", FormMemberType.Nonempty)]
        public static string HeadAccountantLabel { get { return Translator.GetString("Head accountant") ?? ""; } }

        [FormMemberMapping("cashierLabel", FormMemberType.Nonempty)]
        public static string CashierLabel { get { return Translator.GetString("Cashier") ?? ""; } }

        [FormMemberMapping("signatureLabel", FormMemberType.Nonempty)]
        public static string SignatureLabel { get { return "(" + Translator.GetString("signature") + ")"; } }

        [FormMemberMapping("sealLabel", FormMemberType.Nonempty)]
        public static string SealLabel { get { return Translator.GetString("(seal)"); } }

        /// <summary>
        /// Each backing field is protected and stays null until a caller or subclass sets it.
        /// </summary>
        protected string strDate;
        [FormMemberMapping("date", FormMemberType.Nonempty)]
        public string Date
        {
            get { return strDate; }
            set { strDate = value; }
        }

        /// <summary>
        /// Stored exactly as given; no trimming or empty check is done here.
        /// </summary>
        protected string strAcceptedBy;
        [FormMemberMapping("acceptedBy", FormMemberType.Nonempty)]
        public string AcceptedBy
        {
            get { return strAcceptedBy; }
            set { strAcceptedBy = value; }
        }

        protected string strFor;
        [FormMemberMapping("for", FormMemberType.Nonempty)]
        public string For
        {
            get { return strFor; }
            set { strFor = value; }
        }

        protected string strReceivedBy;
        [FormMemberMapping("receivedBy", FormMemberType.Nonempty)]
        public string ReceivedBy
        {
            get { return strReceivedBy; }
            set { strReceivedBy = value; }
        }

        protected string strHeadAccountant;
        [FormMemberMapping("headAccountant", FormMemberType.Nonempty)]
        public string HeadAccountant
        {
            get { return strHeadAccountant; }
            set { strHeadAccountant = value; }
        }

        public override string Name
        {
            get { return Translator.GetString("Debit Cash Order"); }
        }

        /// <summary>
        /// Title, ReceiptTitle and ReceiptSubTitle are static, so every debit cash order prints the
        /// same headings.
        /// </summary>
        [FormMemberMapping("titleLabel", FormMemberType.Nonempty)]
        public static string Title
        {
            get { return Translator.GetString("DEBIT CASH ORDER"); }
        }
        [FormMemberMapping("receiptTitle", FormMemberType.Nonempty)]
        public static string ReceiptTitle
        {
            get { return Translator.GetString("RECEIPT"); }
        }
        /// <summary>
        /// The receipt subtitle differs from Name here, unlike the credit cash order, where both
        /// use the same key.
        /// </summary>
        [FormMemberMapping("receiptSubTitle", FormMemberType.Nonempty)]
        public static string ReceiptSubTitle
        {
            get { return Translator.GetString("to debit cash order"); }
        }

        /// <summary>
        /// Names the form layout that the mapping attributes refer to.
        /// </summary>
        public override string FormName
        {
            get { return "DebitCashOrder"; }
        }
    }
}
