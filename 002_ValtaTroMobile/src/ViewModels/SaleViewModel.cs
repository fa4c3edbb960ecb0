using ValtaTro.Kiosk;
using Warehouse.Business.Entities;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>The sheets the counter opens over the sale.</summary>
public enum SaleSheet { None, Payment, Delivery, Partner, NewPartner, KitchenNote }

/// <summary>
/// La venta de mostrador, donde entra el cajero al firmar. Este paso trae la
/// puerta: el contexto, el catálogo y el carrito con que se abre, el catálogo
/// y el stock que el sync le vuelve a pasar, sincronizar ahora y las hojas que
/// abren los atajos de arranque; la pantalla entera (catálogo, líneas, cobro,
/// menú «Más») llega con su vista en el paso siguiente.
/// </summary>
public sealed class SaleViewModel : ViewModelBase, IDisposable
{
    private readonly Action<IReadOnlyList<DiningRoom.SplitPart>>? showDelivery;
    private SaleSheet sheet;
    private SplitViewModel? split;
    private bool moreOpen;

    public SaleViewModel(KioskContext context, Catalog catalog, ICart cart,
                         Action back, Action after,
                         Action? showTables,
                         Action<Location, IReadOnlyList<DiningRoom.SplitPart>>? moveTableFrom,
                         Action? showReturns, Action showShift, Action? showOrders,
                         Action<IReadOnlyList<DiningRoom.SplitPart>>? showDelivery,
                         Action? showPurchases, Action? showInventory, Action? showReports, Action? showLicense,
                         string? notice, PromoLinks? promos,
                         bool chargeThroughCentral)
    {
        Context = context;
        Catalog = catalog;
        Cart = cart;
        Notice = notice ?? string.Empty;
        ChargeThroughCentral = chargeThroughCentral;
        this.showDelivery = showDelivery;
        BackCommand = new Command(back);
        CentralCommand = new Command(after);
        MoreCommand = new Command(() => MoreOpen = !MoreOpen);
        CloseSheetCommand = new Command(() => Sheet = SaleSheet.None);
        BackgroundSync.Instance.Changed += OnSyncChanged;
    }

    public KioskContext Context { get; }
    public Catalog Catalog { get; private set; }
    public ICart Cart { get; }
    public string Notice { get; }
    public bool HasNotice => Notice.Length > 0;
    public bool ChargeThroughCentral { get; }
    public string UserName => Context.User.Name;

    /// <summary>The items whose stock the last pull changed.</summary>
    public IReadOnlyCollection<long> Restocked { get; private set; } = Array.Empty<long>();

    public Command BackCommand { get; }
    public Command CentralCommand { get; }
    public Command MoreCommand { get; }
    public Command CloseSheetCommand { get; }

    public bool MoreOpen { get => moreOpen; private set => Set(ref moreOpen, value); }

    public SaleSheet Sheet
    {
        get => sheet;
        private set
        {
            if (!Set(ref sheet, value)) return;
            // Mientras se cobra no se baja nada al cajón.
            BackgroundSync.Instance.ChargeOpen = value is SaleSheet.Payment or SaleSheet.Delivery;
        }
    }

    public SplitViewModel? Split { get => split; private set => Set(ref split, value); }

    public string SyncStatus => BackgroundSync.Instance.Status;

    /// <summary>The pull brought another shape of catalogue: the screen takes it.</summary>
    public void UseCatalog(Catalog fresh)
    {
        Catalog = fresh;
        Raise(nameof(Catalog));
    }

    /// <summary>The pull only moved stock: these items show their new quantity.</summary>
    public void ShowAvailability(IReadOnlyCollection<long> changed)
    {
        Restocked = changed;
        Raise(nameof(Restocked));
    }

    public async Task SyncNowAsync()
    {
        var outcome = await BackgroundSync.Instance.SyncNowAsync();
        if (outcome is { CatalogueLanded: true }) BackgroundSync.Instance.NotifyCataloguePulled(false);
        Raise(nameof(SyncStatus));
    }

    public void DevOpenPayment(bool delivery) => Sheet = delivery ? SaleSheet.Delivery : SaleSheet.Payment;

    public void DevOpenPartner(bool isNew) => Sheet = isNew ? SaleSheet.NewPartner : SaleSheet.Partner;

    /// <summary>Puts the first items of the catalogue in the cart.</summary>
    public void DevFillCart()
    {
        foreach (var item in Catalog.Items.Take(3)) Cart.Add(item);
    }

    /// <summary>The kitchen note of the last line; an empty cart has none.</summary>
    public void DevOpenKitchenNote()
    {
        if (Cart.Lines.Count > 0) Sheet = SaleSheet.KitchenNote;
    }

    /// <summary>Which sent lines go to another table.</summary>
    public void DevOpenSplit()
        => Split = new SplitViewModel(Cart, parts => showDelivery?.Invoke(parts), () => Split = null);

    private void OnSyncChanged() => Raise(nameof(SyncStatus));

    public void Dispose()
    {
        BackgroundSync.Instance.Changed -= OnSyncChanged;
        if (Sheet is SaleSheet.Payment or SaleSheet.Delivery) BackgroundSync.Instance.ChargeOpen = false;
    }
}
