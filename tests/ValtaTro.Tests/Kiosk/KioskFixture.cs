/*
 * Gives each test a kiosk terminal opened in its own temporary data folder, with no central
 * configured. The constructor points the data-folder environment variable at that folder before
 * KioskDatabase.Open, then completes the first run and loads the admin's sign-in context. NewItem
 * and OpenShift are shortcuts for the tests. Dispose closes the database, clears the cached
 * permissions and deletes the folder.
 */
using ValtaTro.Kiosk;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Shifts;

namespace ValtaTro.Tests.Kiosk;

/// <summary>A terminal opened as the app opens it (KioskDatabase.Open) in its own data folder, set up without a central.</summary>
public class KioskFixture : IDisposable
{
    /// <summary>
    /// A GUID in "N" form gives every fixture instance its own folder, so tests never share a
    /// database file.
    /// </summary>
    protected readonly string folder = Path.Combine(Path.GetTempPath(), "valtatro-kiosk", Guid.NewGuid().ToString("N"));
    protected readonly List<string> log = new();
    protected readonly User admin;
    protected KioskContext context;

    public KioskFixture()
    {
        Environment.SetEnvironmentVariable(StoragePaths.DataFolderVariable, folder);
        KioskDatabase.Open(log.Add);
        admin = FirstRun.Complete("Ana", "Bar Pepe");
        BusinessDomain.LoggedUser = admin;
        context = KioskContext.Load(admin);
    }

    protected static Item NewItem(string code, double price, double cost = 1) =>
        KioskItems.Create(new KioskItems.Fields("Item " + code, code, "", "u", price, cost, VATGroup.DefaultVATGroupId), KioskItems.EnsureGroup("General").Id, "T");

    protected Shift OpenShift(double cash = 50) =>
        Shifts.Open(context.Location.Id, admin.Id, new List<CurrencyCount> { new() { CurrencyId = 1, Name = "EUR", Rate = 1, Amount = cash } });

    public virtual void Dispose()
    {
        KioskDatabase.Close();
        KioskPermissions.Clear();
        // An IOException while deleting is ignored, so files left open in the folder do not fail
        // the test.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }
}
