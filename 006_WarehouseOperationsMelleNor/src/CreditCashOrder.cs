/*
 * Holds the captions and values printed on a credit cash order and its receipt. Static properties
 * return label text, translated on each read, while instance properties hold text the caller fills
 * in before printing. The FormMemberMapping attribute ties each property to a named member of the
 * CreditCashOrder form. No value is checked or formatted here, so dates and amounts arrive as
 * finished strings.
 */
using Warehouse.Business;
using Warehouse.Business.Documenting;
using Warehouse.Business.Entities;

namespace Warehouse.OperationsMelleNor
{
    public class CreditCashOrder : Document
    {
        /// <summary>
        /// The number sign is fixed text and does not go through the translator.
        /// </summary>
        [FormMemberMapping("numberLabel", FormMemberType.Nonempty)]
        public static string NumberLabel { get { return "№"; } }

        [FormMemberMapping("dateLabel", FormMemberType.Nonempty)]
        public static string DateLabel { get { return Translator.GetString("Date") + ":"; } }

        [FormMemberMapping("companyLabel", FormMemberType.Nonempty)]
        public static string CompanyLabel { get { return Translator.GetString("Company") + ":"; } }

        /// <summary>
        /// Read from the current company each time the form asks for it, so a company switch shows
        /// on the next print.
        /// </summary>
        [FormMemberMapping("company", FormMemberType.Nonempty)]
        public static string Company { get { return BusinessDomain.CurrentCompany.Name; } }

        [FormMemberMapping("putOnLabel", FormMemberType.Nonempty)]
        public static string PutOnLabel { get { return Translator.GetString("Put on") + ":"; } }

        [FormMemberMapping("addressLabel", FormMemberType.Nonempty)]
        public static string AddressLabel { get { return Translator.GetString("Address") + ":"; } }

        [FormMemberMapping("idLabel", FormMemberType.Nonempty)]
        public static string IDLabel { get { return Translator.GetString("ID") + ":"; } }

        [FormMemberMapping("issuedOnLabel", FormMemberType.Nonempty)]
        public static string IssuedOnLabel { get { return Translator.GetString("Issued on") + ":"; } }

        [FormMemberMapping("issuedByLabel", FormMemberType.Nonempty)]
        public static string IssuedByLabel { get { return Translator.GetString("Issued by") + ":"; } }

        [FormMemberMapping("forLabel", FormMemberType.Nonempty)]
        public static string ForLabel { get { return Translator.GetString("For") + ":"; } }

        [FormMemberMapping("amountLabel", FormMemberType.Nonempty)]
        public static string AmountLabel { get { return Translator.GetString("Amount") + ":"; } }

        [FormMemberMapping("receivedByLabel", FormMemberType.Nonempty)]
        public static string ReceivedByLabel { get { return Translator.GetString("Sum received by") + ":"; } }

        [FormMemberMapping("countedByLabel", FormMemberType.Nonempty)]
        public static string CountedByLabel { get { return Translator.GetString("Sum counted by") + ":"; } }

        /// <summary>
        /// Only the word is translated here and the parentheses are added in code, while the seal
        /// caption is translated together with its parentheses; a translation must follow the same
        /// split.
        /// </summary>
        [FormMemberMapping("signatureLabel", FormMemberType.Nonempty)]
        public static string SignatureLabel { get { return "(" + Translator.GetString("signature") + ")"; } }

        [FormMemberMapping("sealLabel", FormMemberType.Nonempty)]
        public static string SealLabel { get { return Translator.GetString("(seal)"); } }

        /// <summary>
        /// Backing fields are protected so a subclass can fill them directly, and each stays null
        /// until it is set.
        /// </summary>
        protected string strDate;
        [FormMemberMapping("date", FormMemberType.Nonempty)]
        public string Date
        {
            get { return strDate; }
            set { strDate = value; }
        }

        protected string strFor;
        [FormMemberMapping("for", FormMemberType.Nonempty)]
        public string For
        {
            get { return strFor; }
            set { strFor = value; }
        }

        /// <summary>
        /// Uses the same translation key as ReceiptSubTitle, so the document name and the receipt
        /// subtitle read alike.
        /// </summary>
        public override string Name
        {
            get { return Translator.GetString("Credit Cash Order"); }
        }

        [FormMemberMapping("titleLabel", FormMemberType.Nonempty)]
        public static string Title
        {
            get { return Translator.GetString("CREDIT CASH ORDER"); }
        }
        /// <summary>
        /// The receipt part of the form has its own title and subtitle, both static, so every
        /// credit cash order prints the same receipt heading.
        /// </summary>
        [FormMemberMapping("receiptTitle", FormMemberType.Nonempty)]
        public static string ReceiptTitle
        {
            get { return Translator.GetString("RECEIPT"); }
        }
        [FormMemberMapping("receiptSubTitle", FormMemberType.Nonempty)]
        public static string ReceiptSubTitle
        {
            get { return Translator.GetString("Credit Cash Order"); }
        }

        /// <summary>
        /// Names the form layout that the mapping attributes refer to.
        /// </summary>
        public override string FormName
        {
            get { return "CreditCashOrder"; }
        }

        /// <summary>
        /// PutOn, IssuedOn, IssuedBy and ID are plain stored strings; any formatting of a date or
        /// identity number happens before they are set.
        /// </summary>
        protected string strPutOn;
        [FormMemberMapping("putOn", FormMemberType.Nonempty)]
        public string PutOn
        {
            get { return strPutOn; }
            set { strPutOn = value; }
        }

        protected string strIssuedOn;
        [FormMemberMapping("issuedOn", FormMemberType.Nonempty)]
        public string IssuedOn
        {
            get { return strIssuedOn; }
            set { strIssuedOn = value; }
        }

        protected string strIssuedBy;
        [FormMemberMapping("issuedBy", FormMemberType.Nonempty)]
        public string IssuedBy
        {
            get { return strIssuedBy; }
            set { strIssuedBy = value; }
        }

        protected string strId;
        [FormMemberMapping("id", FormMemberType.Nonempty)]
        public string ID
        {
            get { return strId; }
            set { strId = value; }
        }
    }
}
