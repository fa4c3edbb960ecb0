using System.Collections.ObjectModel;
using Warehouse.Business;
using Warehouse.Business.Entities;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// Los tres datos de la empresa (nombre, domicilio, ciudad) que salen en los
/// tickets: se leen de la empresa guardada y se guardan en ella.
/// </summary>
public sealed class CompanyViewModel : ViewModelBase
{
    private string name = string.Empty;
    private string address = string.Empty;
    private string city = string.Empty;
    private string note = string.Empty;

    public CompanyViewModel() => _ = LoadAsync();

    public string Name { get => name; set => Set(ref name, value ?? string.Empty); }
    public string Address { get => address; set => Set(ref address, value ?? string.Empty); }
    public string City { get => city; set => Set(ref city, value ?? string.Empty); }
    public string Note { get => note; private set => Set(ref note, value); }

    /// <summary>Los nombres que ya hay en la base: la empresa y los locales.</summary>
    public ObservableCollection<string> Suggestions { get; } = new();

    public bool HasName => !string.IsNullOrWhiteSpace(Name);

    private async Task LoadAsync()
    {
        try
        {
            var (company, names) = await Task.Run(() =>
            {
                TerminalDatabase.EnsureOpen();
                var found = CompanyRecord.GetDefault();
                var all = Location.GetAll(null, false).Select(l => l.Name).Prepend(found?.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n) && n != "Default")
                    .Distinct().ToList();
                return (found, all);
            });
            foreach (var n in names) Suggestions.Add(n);
            if (company is null || company.Name == "Default") return;
            if (Name.Length == 0) Name = company.Name;
            if (Address.Length == 0) Address = company.Address;
            if (City.Length == 0) City = company.City;
        }
        catch (Exception ex)
        {
            Note = Tr.T("The company could not be read: ") + ex.GetBaseException().Message;
        }
    }

    /// <summary>Guarda los tres datos en la empresa de la base; sin nombre no guarda nada.</summary>
    public bool Save()
    {
        if (!HasName)
        {
            Note = Tr.T("Write the name of the business.");
            return false;
        }
        TerminalDatabase.EnsureOpen();
        var company = CompanyRecord.GetDefault() ?? new CompanyRecord();
        company.Name = Name.Trim();
        company.Address = Address.Trim();
        company.City = City.Trim();
        company.IsDefault = true;
        company.CommitChanges();
        BusinessDomain.CurrentCompany = company;
        Note = Tr.T("Saved: {0}", company.Name);
        return true;
    }

    public void Refuse(string reason) => Note = reason;
}
