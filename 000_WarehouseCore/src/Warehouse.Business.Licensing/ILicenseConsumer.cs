namespace Warehouse.Business.Licensing
{
    public enum LicenseConsumerStatus
    {
        Valid,
        Invalid
    }

    /// <summary>A part of the program that needs a licence: it says whether the terminal holds it.</summary>
    public interface ILicenseConsumer
    {
        string Name { get; }
        string Description { get; }
        string LicenseType { get; }
        string ChallengeCode { get; }
        LicenseConsumerStatus Status { get; }

        /// <summary>True when the licence depends on the receipt printer: it is checked again when the printer changes.</summary>
        bool CareAboutCashReceiptPrinter { get; }

        void Reinit();
    }
}
