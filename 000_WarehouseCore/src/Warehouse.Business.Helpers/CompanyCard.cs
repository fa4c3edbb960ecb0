namespace Warehouse.Business.Helpers
{
    /// <summary>The shop's own card: how it is named, from the default company.</summary>
    public class CompanyCard
    {
        public string Name { get; private set; } = string.Empty;

        /// <summary>The card of the company the program works for (<see cref="BusinessDomain.CurrentCompany"/>); an empty name when there is none.</summary>
        public static CompanyCard Load() => new CompanyCard { Name = BusinessDomain.CurrentCompany?.Name?.Trim() ?? string.Empty };
    }
}
