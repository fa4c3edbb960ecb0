using Warehouse.Business;
using Warehouse.Business.Entities;

namespace ValtaTro.Kiosk;

/// <summary>
/// The set-up of a terminal that works without a central: its administrator, its company and
/// the customer its sales go to. It leaves the firstrun.done mark, the moment it ran, in ticks.
/// </summary>
public static class FirstRun
{
    /// <summary>True once the terminal was set up without a central.</summary>
    public static bool Done() => KioskMarks.GetLong(KioskMarks.FirstRunDone, 0) > 0;

    /// <summary>
    /// Sets the terminal up: the administrator (the one user at first), the default company and a
    /// walk-in customer beyond the seeds, then the mark. Returns the administrator, who signs in.
    /// </summary>
    public static User Complete(string adminName, string companyName, string address = "", string city = "")
    {
        if (string.IsNullOrWhiteSpace(adminName))
            throw new InvalidOperationException(Translator.GetString("Write the administrator's name."));
        if (string.IsNullOrWhiteSpace(companyName))
            throw new InvalidOperationException(Translator.GetString("Write the name of the business."));

        using var transaction = new Warehouse.Data.DbTransaction(BusinessDomain.DataAccessProvider);
        var admin = User.GetByCode("admin") ?? new User { Code = "admin", UserLevel = UserAccessLevel.Administrator };
        admin.Name = admin.Name2 = adminName.Trim();
        admin.CommitChanges();

        var company = CompanyRecord.GetDefault() ?? new CompanyRecord();
        company.Name = companyName.Trim();
        company.Address = address?.Trim() ?? string.Empty;
        company.City = city?.Trim() ?? string.Empty;
        company.IsDefault = true;
        company.CommitChanges();
        BusinessDomain.CurrentCompany = company;

        var seedPartners = KioskMarks.GetLong(KioskMarks.SeedPartners, 1);
        if (!Partner.GetAll().Any(p => p.Id > seedPartners))
            new Partner { Code = "CLIENTE", Name = Translator.GetString("Walk-in customer") }.CommitChanges();

        KioskMarks.Set(KioskMarks.FirstRunDone, BusinessDomain.Now.Ticks);
        transaction.Complete();
        return admin;
    }
}
