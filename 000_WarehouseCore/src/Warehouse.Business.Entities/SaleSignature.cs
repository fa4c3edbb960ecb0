namespace Warehouse.Business.Entities
{
    /// <summary>The fiscal signature of a sale, as a receipt prints it.</summary>
    public class SaleSignature
    {
        public string FiscalNumber { get; set; } = string.Empty;
        public string FiscalTitle { get; set; } = string.Empty;
    }
}
