using ValtaTro.Kiosk;
using ValtaTro.Kiosk.Devices;
using Warehouse.Business.Entities;

namespace ValtaTro.Mobile.ViewModels;

public sealed class MainViewModel : ViewModelBase
{
    private object current;
    private bool withoutCentral;

    public MainViewModel(MobileSettings settings)
    {
        Settings = settings;
        Chooser = new ChooserViewModel(settings, ShowDemo, ShowKiosk);
        current = Chooser;
        BackgroundSync.Instance.CataloguePulled += OnCataloguePulled;
        PromoCheck.Begin();

        // Only the first matching value applies. No value, or an unknown one, leaves the chooser
        // shown.
        if (string.Equals(Environment.GetEnvironmentVariable("VALTATRO_START"), "demo",
                          StringComparison.OrdinalIgnoreCase))
            ShowDemo();
        else if (DevStart("central"))
            ShowCentral(ShowChooser, null);
        else if (DevStart("firstrun"))
            ShowFirstRun();
    }

    public MobileSettings Settings { get; }
    public ChooserViewModel Chooser { get; }

    public object Current
    {
        get => current;
        set
        {
            // Captured before Set overwrites the field. The old screen is disposed only when the
            // value really changes, so assigning the screen already shown never disposes it.
            var previous = current;
            if (!Set(ref current, value)) return;
            (previous as IDisposable)?.Dispose();
        }
    }

    public void ShowChooser() => Current = Chooser;

    private void ShowDemo() => Open(DemoTenant.Card);
    public void ShowKiosk() => Open(null);

    private async void Open(Preset preset)
    {
        Current = new BusyViewModel(Tr.T("Opening the terminal database..."));
        try
        {
            // The database work runs off the UI thread. withoutCentral is written here, before the
            // login screen that reads it is built.
            var ready = await Task.Run(() =>
            {
                KioskDatabase.Open(_ => { });
                KioskDevices.Setup();
                Printing.Refresh();
                KioskDevices.WarmUpPrinter();
                // Un terminal de prueba, nuevo y sin conexión no guarda la
                // clave: sin esta marca, el confirmar del primer arranque
                // entraba a pedir la del tenant y se quedaba sin salida.
                withoutCentral = FirstRun.Done() && !KioskSync.HasCentral();
                return KioskDatabase.IsReady();
            });
            // La última elección manda: así el aviso "hoy ingresó un central"
            // funciona sin tocar el teléfono, y el botón "Volver a kiosco"
            // queda con sentido al entrar desde el menú (el demo no).
            Settings.Mode = "kiosco";
            Settings.Save();
            // A ready database with no preset goes straight to login. The demo, or a database that
            // is not ready, passes through the central screen first. Only the non-demo path can
            // start offline into first run.
            if (ready && preset is null) ShowLogin();
            else ShowCentral(LeaveKiosk, ShowLogin, preset, preset is null ? ShowFirstRun : null);
        }
        catch (Exception ex)
        {
            Current = new BusyViewModel(Tr.T("The terminal database does not open: ") + ex.GetBaseException().Message,
                                        ShowChooser);
        }
    }

    /// <summary>
    /// Both callbacks are wrapped in AfterCentral. The adopt and label printer screens come back to
    /// this same screen with the same arguments.
    /// </summary>
    public void ShowCentral(Action back, Action after, Preset preset = null, Action startOffline = null)
        => Current = new AmbulanteViewModel(
            () => AfterCentral(back),
            after is null ? null : () => AfterCentral(after),
            preset, startOffline,
            () => ShowAdoptCentral(() => ShowCentral(back, after, preset, startOffline)),
            kind => Current = new LabelPrinterViewModel(() => ShowCentral(back, after, preset, startOffline), kind));

    private async void ShowAdoptCentral(Action back)
    {
        try
        {
            // An open session's context is reused. Otherwise one is loaded for the lowest Id user
            // other than 1. The throw when none exists is caught below and shown with the back
            // action.
            var context = this.context ?? await Task.Run(() =>
            {
                var user = User.GetAll()
                               .Where(u => u.Id != 1)
                               .OrderBy(u => u.Id)
                               .FirstOrDefault()
                    ?? throw new InvalidOperationException(
                           Tr.T("This terminal has no users to adopt a central with."));
                return KioskContext.Load(user);
            });
            Current = new AdoptCentralViewModel(context, back, () =>
            {
                // Entrar al central manda sobre la sesión de prueba abierta
                // (el login nuevo refresca el contexto de todos modos).
                this.context = null;
                catalog = null;
                ShowLogin();
            });
        }
        catch (Exception ex)
        {
            Current = new BusyViewModel(Tr.T("The terminal database could not be read: ") + ex.GetBaseException().Message,
                                        back);
        }
    }

    /// <summary>
    /// Un admin de prueba arma el dispositivo: solo él sabe la clave del
    /// tenant. El terminal queda "sin central" y entra directo a vender.
    /// </summary>
    public void ShowFirstRun()
        => Current = new FirstRunViewModel(admin =>
        {
            withoutCentral = true;
            ShowSale(admin);
        }, () => ShowCentral(LeaveKiosk, ShowLogin, null, ShowFirstRun));

    /// <summary>
    /// Un pull trajo un tenant o un archivo de datos distintos: la sesión y
    /// el carrito referencian la base vieja y no deben seguir en memoria.
    /// Vale para el central aplicado desde ajustes (ShowChooser vuelve
    /// entonces como siempre) y para el que la ventana bajó sola al abrir
    /// (entrar con el que está guardado: es lo que vino a pedir el cajero).
    /// </summary>
    private void AfterCentral(Action wanted)
    {
        // Every exit from the central screen goes through here. A replaced central drops the old
        // session and forces a fresh login instead of the wanted screen.
        if (!KioskSync.CentralReplaced) { wanted(); return; }

        // The flag is cleared first, so the next exit follows the wanted action again.
        KioskSync.CentralReplaced = false;
        context = null;
        catalog = null;
        ShowLogin();
    }

    private SaleCart storeCart;
    private ValtaTro.Kiosk.KioskContext context;
    private Catalog catalog;
    private bool hasSalones;
    private bool reloadingCatalog;
    private bool reloadAgain;
    private bool reloadPhotos;
    private PromoLinks promos;

    /// <summary>
    /// El background sync sube y baja el catálogo solo: cuando llega uno nuevo
    /// (otro equipo lo cambió), el listado se rearma sin tocar nada. Un pull
    /// lento puede devolver lo mismo dos veces: de atado, recién al terminar
    /// alguien mira si el catálogo pudo cambiar otra vez. Lo que se acumuló
    /// mientras tanto viene con fotos: al periodo nadie se las baja.
    /// </summary>
    private async void OnCataloguePulled(bool photos)
    {
        // This is merged before the guard below, so a photo request that arrives during a reload
        // is kept for the next round instead of being lost.
        reloadPhotos |= photos;
        // This async void handler can fire again while an earlier reload is still awaiting. The
        // second call only flags another round, and the running loop picks it up once its load
        // finishes.
        if (reloadingCatalog) { reloadAgain = true; return; }
        if (context is null || catalog is null) return;

        reloadingCatalog = true;
        try
        {
            do
            {
                // The flags are reset before loading. A pull that lands during this load sets them
                // again and causes one more pass.
                reloadAgain = false;
                var withPhotos = reloadPhotos;
                reloadPhotos = false;
                var fresh = await Task.Run(() =>
                {
                    var loaded = Catalog.Load();
                    // Las fotos nuevas antes del rearme: pintar la tarjeta y
                    // recién después imprimir el cache la dejaba un frame en
                    // la letra y un frame después en la foto.
                    if (withPhotos) ItemImages.Preload();
                    return loaded;
                });
                if (catalog is null) return; // salió de vender mientras bajaba
                // El periodo no sube las fotos: un pull sin cambios hace el
                // SELECT y nada más (migraciones aparte). Cuando los artículos
                // sí cambiaron, la tarjeta se repinta igual sin esperar las
                // fotos: cayeron en las de abajo, donde se vieron un rato en
                // la letra antes de aparecer.
                if (fresh.SameShapeAs(catalog) && !withPhotos)
                    (Current as SaleViewModel)?.ShowAvailability(
                        catalog.ApplyAvailability(fresh.Availability()));
                else
                {
                    catalog = fresh;
                    (Current as SaleViewModel)?.UseCatalog(fresh);
                }
            } while (reloadAgain && catalog is not null);
        }
        catch
        {
            // archivo de datos momentáneamente no disponible: el próximo pull lo intenta
        }
        finally { reloadingCatalog = false; }
    }

    public void ShowLogin()
    {
        // Sync stops when the session ends. It is started again only in SignInAsync, after the
        // permission and version checks pass.
        BackgroundSync.Instance.Stop();
        KioskPermissions.Clear();
        // The next user starts with an empty store cart.
        storeCart = null;
        Current = new LoginViewModel(ShowSale, () => ShowCentral(ShowLogin, ShowLogin), LeaveKiosk, withoutCentral);
    }

    private void LeaveKiosk()
    {
        BackgroundSync.Instance.Stop();
        // Liberar el teléfono: la próxima vez entra directo al menú de
        // decisiones. El central queda guardado para seguir de donde quedó.
        Settings.Mode = string.Empty;
        Settings.Save();
        ShowChooser();
    }

    private async void ShowSale(User user) => await SignInAsync(user);

    internal async Task SignInAsync(User user)
    {
        Current = new BusyViewModel(Tr.T("Loading the catalogue..."));
        try
        {
            // All loading runs on a worker thread. The fields below are assigned only after the
            // await returns.
            var (context, catalog, hasSalones, license, promos, pick) =
                await Task.Run(() =>
                {
                    var trace = System.Diagnostics.Stopwatch.StartNew();
                    var loaded = KioskContext.Load(user);
                    Traza(trace, "contexto");
                    var cat = Catalog.Load();
                    Traza(trace, $"catálogo ({cat.Items.Count} artículos)");
                    ItemImages.Preload();
                    Traza(trace, "fotos");
                    Shifts.Adopt(loaded.Location.Id);
                    if (DevStart("cobro") || DevStart("reparto"))
                        Shifts.Open(loaded.Location.Id, user.Id, new List<Warehouse.Business.Shifts.CurrencyCount>());
                    Traza(trace, "turno");
                    var salones = DiningRoom.Salones(loaded.Location).Count > 0;
                    Traza(trace, "salones");
                    // The licence is evaluated before Touch records this run, so the result
                    // reflects the previous state.
                    var lic = KioskLicense.Evaluate(DeviceFingerprint, DateTime.Now, KioskSync.HasCentral());
                    KioskLicense.Touch(DateTime.Now);
                    Traza(trace, "licencia");
                    var links = PromoLinksFor(lic);
                    Promotions.Pick ad;
                    // A login ad is picked only when the links cannot hide promotions.
                    if (links.CanHide)
                        ad = null;
                    else
                        ad = Promotions.ForLogin(DeviceFingerprint, DateTime.Now);
                    return (loaded, cat, salones, lic, links, ad);
                });
            this.context = context;
            this.catalog = catalog;
            this.hasSalones = hasSalones;
            this.promos = promos;
            // The notice is kept only for a granted licence with an end date. ShowStore shows it
            // once.
            pendingNotice = license.Kind is KioskLicense.Kind.Granted && license.Until is not null
                ? license.Reason
                : null;
            // Refusal needs both conditions: no sales permission and no label printer. The fields
            // above are already assigned by then.
            if (KioskPermissions.Cannot("mnuOperSales") && !Printing.HasLabelPrinter)
            {
                Current = new BusyViewModel(Tr.T("This user is not allowed to sell from a terminal."), ShowLogin);
                return;
            }
            // Antes de arrancar nada: un servidor más nuevo cierra el paso con
            // un mensaje y un botón de descarga.
            var minimum = MinimumVersionCheck.Evaluate(firstOfSession: true, DateTime.Now);
            if (minimum is MinimumVersionVerdict.Block)
            {
                Current = new BusyViewModel(MinimumVersionCheck.Message(minimum), ShowLogin,
                                            Tr.T("Download it"),
                                            () => UpdateCheck.OpenDownloadAsync());
                return;
            }
            // Sync starts only once sign-in has passed every check that can send the user back to
            // login.
            BackgroundSync.Instance.Start();
            // With a non-empty start value other than "promo", the promo step is skipped.
            if (pick is not null
                && (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VALTATRO_START"))
                    || DevStart("promo")))
            {
                // El recorrido de pantallas no entra por acá (el login siempre
                // se rearma al salir): ahí la ventana terminaba parada.
                var signedIn = license;
                Current = new LoginPromoViewModel(
                    new PromoCardViewModel(pick, promos, _ => EnterAfterSignIn(signedIn)),
                    () => EnterAfterSignIn(signedIn),
                    ShowLogin);
                return;
            }
            EnterAfterSignIn(license);
        }
        catch (Exception ex)
        {
            Current = new BusyViewModel(Tr.T("The sale screen could not be opened: ") + ex.GetBaseException().Message,
                                        ShowLogin);
        }
    }

    /// <summary>
    /// Después de la promo (o derecho si no le toca salir): la pantalla del
    /// login siempre es solo el préstamo de un momento.
    /// </summary>
    private void EnterAfterSignIn(KioskLicense.Status license)
    {
        if (DevStart("mesas") && hasSalones)
        {
            // The salon with the most tables is chosen.
            var salon = DiningRoom.Salones(context.Location).OrderByDescending(s => s.Tables).FirstOrDefault();
            if (salon is not null) DiningRoom.SelectSalon(salon.Group.Id);
            ShowTables();
        }
        else if (DevStart("turno")) ShowShift();
        else if (DevStart("compras")) ShowPurchases();
        else if (DevStart("inventario")) ShowInventory();
        else if (DevStart("informes")) ShowReports();
        else if (DevStart("licencia")) ShowLicense(license);
        else if (DevStart("adoptar")) ShowAdoptCentral(ShowStore);
        else if (DevStart("synevik")) ShowAbout();
        else
        {
            ShowStore();
            // These start paths act only when ShowStore actually put a SaleViewModel on screen.
            if (DevStart("cobro") || DevStart("reparto")) (Current as SaleViewModel)?.OpenPayment(DevStart("reparto"));
            if (DevStart("socio") || DevStart("socio-nuevo")) (Current as SaleViewModel)?.OpenPartner(DevStart("socio-nuevo"));
            if (DevStart("carrito")) (Current as SaleViewModel)?.DevFillCart();
            if (DevStart("mas")) (Current as SaleViewModel)?.MoreCommand.Execute(null);
            if (DevStart("sincronizar")) (Current as SaleViewModel)?.SyncNowAsync();
            if (DevStart("cocina")) (Current as SaleViewModel)?.DevOpenKitchenNote();
            if (DevStart("dividir") && hasSalones)
            {
                // Indexing is valid because hasSalones was true at sign-in, meaning this location
                // had at least one salon then.
                var salon = DiningRoom.Salones(context.Location)[0];
                var mesa = DiningRoom.Tables(salon.Group.Id, context.Location).FirstOrDefault();
                if (mesa is not null)
                {
                    ShowTableSale(mesa);
                    (Current as SaleViewModel)?.OpenSplit();
                }
            }
        }
    }

    /// <summary>
    /// An unset variable never matches any screen name.
    /// </summary>
    private static bool DevStart(string screen)
        => string.Equals(Environment.GetEnvironmentVariable("VALTATRO_START"), screen, StringComparison.OrdinalIgnoreCase);

    private static void Traza(System.Diagnostics.Stopwatch reloj, string paso)
    {
        Console.WriteLine($"[ValtaTro] {paso}: {reloj.ElapsedMilliseconds} ms");
        // Restarting makes each line report only its own step. For example, context 40 ms, then
        // catalogue 120 ms, rather than a running total.
        reloj.Restart();
    }

    /// <summary>
    /// Un aviso por apertura: se muestra una sola vez al abrir la venta.
    /// </summary>
    private string pendingNotice;

    private void ShowStore()
    {
        if (context is null || catalog is null) return;
        // The store cart survives trips to other screens and back. Only ShowLogin drops it.
        storeCart ??= new SaleCart(context);
        // The notice is taken and cleared, so reopening the store does not repeat it.
        var notice = pendingNotice;
        pendingNotice = null;
        // El Back de vender queda por Desarticular (logout) y enganchar.
        var sale = new SaleViewModel(context, catalog, storeCart,
            back: ShowLogin,
            after: () => ShowCentral(ShowStore, ShowStore, null, null),
            showTables: hasSalones ? ShowTables : null,
            moveTableFrom: null,
            showReturns: ShowReturns,
            showShift: ShowShift,
            showOrders: null,
            showDelivery: null,
            showPurchases: ShowPurchases,
            showInventory: ShowInventory,
            showReports: ShowReports,
            showLicense: () => ShowLicense(null),
            notice: notice,
            promos: promos,
            // El Back - Auto de vender: captura el cobro en el central; en un
            // terminal de prueba queda deshabilitado hasta que enganche.
            !withoutCentral);
        if (KioskPermissions.Can(KioskPermissions.EditItems))
            sale.MoreEntries.Insert(sale.MoreEntries.Count - 1, new MoreEntry(Tr.T("Items"), new Command(ShowItems)));
        sale.MoreEntries.Insert(sale.MoreEntries.Count - 1, new MoreEntry(Tr.T("Label printer"), new Command(ShowLabelPrinter)));
        sale.MoreEntries.Insert(sale.MoreEntries.Count - 1, new MoreEntry(Tr.T("Label templates"), new Command(ShowLabelTemplates)));
        Current = sale;
        // The warning is raised after the sale screen is current.
        if (MinimumVersionCheck.Evaluate(firstOfSession: true, DateTime.Now) is MinimumVersionVerdict.Warn)
            BackgroundSync.Instance.ShowVersionNotice(
                MinimumVersionCheck.Message(MinimumVersionVerdict.Warn));
    }

    private void ShowReturns()
    {
        if (context is null) return;
        Current = new ReturnsViewModel(context, ShowStore, ShowLogin);
    }

    private void ShowPurchases()
    {
        if (context is null) return;
        Current = new PurchaseViewModel(context, ShowStore, ShowLogin, promoAction: null, promos: promos);
    }

    private void ShowInventory()
    {
        if (context is null) return;
        Current = new InventoryViewModel(context, ShowStore, ShowLogin, promoAction: null);
    }

    private void ShowReports()
    {
        if (context is null) return;
        Current = new ReportsViewModel(context, ShowStore, ShowLogin, promos);
    }

    private PromoLinks PromoLinksFor(KioskLicense.Status license)
    {
        var central = KioskSync.HasCentral();
        return new PromoLinks(
            Promotions.AudienceFor(license.Kind, central, Promotions.Enabled),
            // Sin central, este vínculo abre la adopción de uno.
            central ? null : () => ShowAdoptCentral(ShowStore),
            ShowAbout,
            () => ShowLicense(null));
    }

    /// <summary>
    /// Al volver de la licencia su estado pudo cambiar y con él la
    /// audiencia: se releen los vínculos sin rearmar ninguna ventana.
    /// </summary>
    private async Task RefreshPromosAsync()
    {
        try
        {
            // Only screens built after this see the new links. On failure the previous links stay.
            promos = await Task.Run(() => PromoLinksFor(KioskLicense.Evaluate(
                DeviceFingerprint, DateTime.Now, KioskSync.HasCentral())));
        }
        catch (Exception)
        {
        }
    }

    private void ShowAbout()
    {
        if (context is null) return;
        Current = new AboutSyneVikViewModel(ShowStore, ShowLogin, promos);
    }

    private static string DeviceFingerprint
        => PlatformHost.Current?.DeviceFingerprint ?? string.Empty;

    private async void ShowLicense(KioskLicense.Status known)
    {
        try
        {
            var (status, withCentral) = await Task.Run(() =>
            {
                var central = KioskSync.HasCentral();
                // A status already known from sign-in is reused. Otherwise it is evaluated now.
                return (known
                        ?? KioskLicense.Evaluate(DeviceFingerprint, DateTime.Now, central),
                    central);
            });
            Current = new LicenseViewModel(DeviceFingerprint, withCentral, status,
                                           ShowStore, ShowLogin, () => RefreshPromosAsync());
        }
        catch (Exception ex)
        {
            Current = new BusyViewModel(Tr.T("The licence could not be read: ") + ex.GetBaseException().Message,
                                        ShowLogin);
        }
    }

    private void ShowShift()
    {
        if (context is null) return;
        Current = new ShiftViewModel(context, ShowStore, ShowLogin, promos);
    }

    /// <summary>Los artículos del catálogo (desde el menú «Más»): lo guardado se vende enseguida.</summary>
    public void ShowItems()
    {
        if (context is null) return;
        // After a save, the reload goes through the same guarded path as a background pull,
        // without photos.
        Current = new ItemsViewModel(context, ShowStore, () => OnCataloguePulled(false));
    }

    /// <summary>La impresora de etiquetas de este equipo (desde el menú «Más»).</summary>
    public void ShowLabelPrinter()
    {
        if (context is null) return;
        Current = new LabelPrinterViewModel(ShowStore);
    }

    /// <summary>Las plantillas de etiquetas de este equipo (desde el menú «Más»).</summary>
    public void ShowLabelTemplates()
    {
        if (context is null) return;
        Current = new LabelTemplateViewModel(ShowStore);
    }

    private void ShowTables() => ShowTables(null, null);

    private void ShowTables(Location moveFrom, IReadOnlyList<DiningRoom.SplitPart> parts = null)
    {
        if (context is null) return;
        Current = new TablesViewModel(context, ShowTableSale,
            openStore: ShowStore,
            logout: ShowLogin,
            openCentral: () => ShowCentral(ShowTables, ShowTables),
            moveFrom: moveFrom,
            parts: parts);
    }

    private void ShowTableSale(Location table)
    {
        if (context is null || catalog is null) return;
        // A table gets a new ticket on every entry, unlike the store cart, which is kept.
        Current = new SaleViewModel(context, catalog, new TableTicket(context, table),
            back: ShowLogin,
            after: () => ShowCentral(() => ShowTableSale(table), () => ShowTableSale(table)),
            showTables: ShowTables,
            moveTableFrom: ShowTables,
            showReturns: null,
            showShift: ShowShift,
            showOrders: () => ShowTables(table),
            showDelivery: parts => ShowTables(table, parts),
            showPurchases: null,
            showInventory: null,
            showReports: null,
            showLicense: null,
            notice: null,
            promos: null,
            !withoutCentral);
    }
}
