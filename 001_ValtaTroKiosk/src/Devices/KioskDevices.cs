using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Business.Labels;
using Warehouse.Business.Operations;
using Warehouse.Data.DataBinding;

namespace ValtaTro.Kiosk.Devices;

/// <summary>
/// Drivers de hardware de la caja del restaurante, sobre las clases del nodo:
/// impresora de tickets, impresora de cocina, pantalla de cliente e
/// impresora de etiquetas.
/// </summary>
public static class KioskDevices
{
    /// <summary>
    /// Perfil del terminal que se da a los dispositivos.
    /// </summary>
    public const string TerminalProfile = "kiosco";

    public static List<Type> ExtraDriverTypes { get; } = new();
    /// <summary>
    /// Starts at -1, which no list count can equal.
    /// </summary>
    private static int registered = -1;
    private static bool ready;

    /// <summary>
    /// Da de alta el perfil del terminal y el catálogo de drivers. El catálogo
    /// se vuelve a registrar si cambian los drivers extra.
    /// </summary>
    public static void Setup()
    {
        // A provider that is already set keeps priority over the kiosk profile.
        if (Device.TerminalProfileProvider == null)
            Device.TerminalProfileProvider = () => TerminalProfile;
        var manager = BusinessDomain.DeviceManager;
        // Re-registration depends only on the count of extra drivers. Adding or removing one
        // rebuilds the catalog, and calls with an unchanged count skip it.
        if (!ready || registered != ExtraDriverTypes.Count)
        {
            manager.AllDriverTypes = DriverTypes();
            registered = ExtraDriverTypes.Count;
            ready = true;
        }
        EnsureCompany();
    }

    /// <summary>
    /// Deja una empresa actual: la de por defecto o, si no se puede leer, una vacía.
    /// </summary>
    public static void EnsureCompany()
    {
        // An existing company is kept.
        if (BusinessDomain.CurrentCompany != null) return;
        try
        {
            BusinessDomain.CurrentCompany =
                CompanyRecord.GetDefault() ?? new CompanyRecord();
        }
        catch (Exception)
        {
            // Any read error leaves an empty record, so the current company is never null after
            // this call.
            BusinessDomain.CurrentCompany = new CompanyRecord();
        }
    }

    /// <summary>
    /// Order: the file driver, then the extra drivers, then the matching types from the serial
    /// driver's assembly. Distinct drops a type that appears both as an extra and in the scan. Only
    /// types with a public parameterless constructor are kept.
    /// </summary>
    public static Type[] DriverTypes() =>
        new[] {
                typeof(GenericESCPOS_Archivo),
            }
            .Concat(ExtraDriverTypes)
            .Concat(typeof(Warehouse.Hardware.Peldevio.Printers.GenericESCPOS_Serial).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && t.IsClass
                            && (typeof(ICashReceiptPrinterController).IsAssignableFrom(t)
                                || typeof(IBarcodePrinterController).IsAssignableFrom(t)
                                || typeof(Warehouse.Hardware.Peldevio.Displays.SerialPortDisplayEngine)
                                    .IsAssignableFrom(t))
                            && typeof(DriverBase).IsAssignableFrom(t)
                            && !t.Name.Contains("BrowserPrint")
                            && !t.Name.Contains("WebSerial")
                            && !t.Name.Contains("PrintServer")
                            && t.Name != "GenericStandard"
                            && t.GetConstructor(Type.EmptyTypes) != null)
            ).Distinct().ToArray();

    /// <summary>
    /// Drivers de impresora de tickets: los que tienen memoria fiscal solo
    /// se muestran si se piden.
    /// </summary>
    public static IReadOnlyList<PrinterDriver> PrinterDrivers(bool fiscalToo = false)
    {
        Setup();
        return BusinessDomain.DeviceManager.AllDrivers
            .Where(d => d.IsCashReceiptPrinterDriver)
            .Select(d => new PrinterDriver(d))
            .Where(d => fiscalToo || !d.HasFiscalMemory)
            .OrderBy(d => d.Rank).ThenBy(d => d.Name)
            .ToList();
    }

    /// <summary>
    /// La impresora de tickets configurada, o null si la caja no la tiene.
    /// </summary>
    public static Device? Printer()
    {
        Setup();
        return Device.GetDefaultCashReceiptPrinter();
    }

    /// <summary>Una impresora nueva sobre el driver, con sus valores por defecto.</summary>
    public static Device NewPrinter(PrinterDriver driver)
    {
        Setup();
        return new Device {
            Name = driver.Name,
            DriverName = driver.Name,
            DriverTypeName = driver.Info.DriverTypeName,
            DriverInfo = driver.Info,
            Enabled = true,
            PrintCashReceipts = true,
            AlwaysPrintCashReceipts = true,
            SerialPortBaudRate = driver.Default("DEFAULT_BAUD_RATE", 9600),
            NetworkPort = driver.Default("DEFAULT_NETWORK_PORT", 9100),
            CharactersInLine = driver.Default("DEFAULT_CHARS_IN_LINE", 32),
            BlankLinesBeforeCut = driver.Default("DEFAULT_BLANK_LINES_BEFORE_CUT", 4),
            Encoding = driver.Default("DEFAULT_ENCODING", 1252),
            DrawerCommand = driver.DefaultText("DEFAULT_DRAWER_COMMAND", "27,112,0,25,250"),
            NetworkAddress = driver.DefaultText("DEFAULT_NETWORK_ADDRESS", string.Empty),
        };
    }

    /// <summary>
    /// Conecta la impresora ya configurada al arrancar el nodo. Falla en
    /// silencio: la impresora puede no estar enchufada aún y el nodo no debe
    /// negarse a arrancar por eso.
    /// </summary>
    public static void WarmUpPrinter()
    {
        Setup();
        // Without a configured printer there is nothing to connect.
        if (Printer() == null) return;
        try { BusinessDomain.DeviceManager.InitCashReceiptPrinter(true); }
        catch (Exception) { }
    }

    /// <summary>
    /// Sustituye a la impresora de tickets del local: como mucho hay una.
    /// </summary>
    public static void SavePrinter(Device device)
    {
        Setup();
        var manager = BusinessDomain.DeviceManager;
        // The current printer is released before the other receipt devices are deleted. Deleting
        // every other device that prints receipts keeps at most one.
        manager.DeinitCashReceiptPrinter();
        foreach (var other in Device.GetAll().Where(d => d.PrintCashReceipts && d.Id != device.Id))
            Device.Delete(other.Id);
        device.Enabled = true;
        device.PrintCashReceipts = true;
        device.CommitChanges();
        // The change is flushed before the printer is reinitialised. An init failure propagates
        // after the device is already saved.
        Device.Flush();
        manager.InitCashReceiptPrinter(true);
    }

    /// <summary>
    /// La impresora de cocina configurada, o null si el local no tiene ninguna.
    /// </summary>
    public static Device? KitchenPrinter()
    {
        Setup();
        return Device.GetAllKitchenPrinters().FirstOrDefault();
    }

    /// <summary>Una impresora de cocina nueva sobre el driver, sin recibos de caja.</summary>
    public static Device NewKitchenPrinter(PrinterDriver driver)
    {
        var device = NewPrinter(driver);
        // Receipt defaults such as the drawer command and line width are kept from NewPrinter.
        device.PrintCashReceipts = false;
        device.AlwaysPrintCashReceipts = false;
        device.PrintKitchenOrders = true;
        device.AllItemGroups = true;
        return device;
    }

    /// <summary>
    /// Sustituye a la impresora de cocina del local: como mucho hay una.
    /// </summary>
    public static void SaveKitchenPrinter(Device device)
    {
        Setup();
        var manager = BusinessDomain.DeviceManager;
        manager.DisconnectKitchenPrinters();
        foreach (var other in Device.GetAll().Where(d => d.PrintKitchenOrders && d.Id != device.Id))
            Device.Delete(other.Id);
        device.Enabled = true;
        device.PrintKitchenOrders = true;
        // A kitchen printer never prints receipts, so SavePrinter and RemovePrinter never delete
        // it.
        device.PrintCashReceipts = false;
        device.CommitChanges();
        Device.Flush();
        // An init failure does not undo the saved configuration.
        try { manager.InitKitchenPrinters(); }
        catch { /* la config se ha guardado */ }
    }

    public static void RemoveKitchenPrinter()
    {
        Setup();
        BusinessDomain.DeviceManager.DisconnectKitchenPrinters();
        foreach (var d in Device.GetAll().Where(d => d.PrintKitchenOrders))
            Device.Delete(d.Id);
        Device.Flush();
    }

    /// <summary>
    /// Imprime la comanda de una ronda con la impresora de cocina. Devuelve
    /// el error, o vacío si no lo hay.
    /// </summary>
    public static string PrintKitchenRound(RestaurantOrder round, Sale? kitchenSale)
    {
        // A round with no lines for the kitchen prints nothing and does not touch the device.
        if (kitchenSale is null || kitchenSale.Details.Count == 0) return string.Empty;
        try
        {
            Setup();
            EnsureCompany();
            // Having no kitchen printer is not an error for the caller.
            if (KitchenPrinter() is null) return string.Empty;
            var manager = BusinessDomain.DeviceManager;
            manager.InitKitchenPrinters();
            manager.FinalizeOperation(new FinalizeOperationOptions {
                Action = FinalizeAction.KitcheCopies,
                RestaurantOrder = round,
                Sale = kitchenSale,
                KitchenSale = kitchenSale,
                SilentMode = true,
            });
            return string.Empty;
        }
        catch (Exception ex)
        {
            // Errors come back as text rather than an exception, so the caller decides whether the
            // round goes on.
            return Translator.GetString("The order did not come out of the kitchen printer: ") + Describe(ex);
        }
    }

    /// <summary>
    /// Drivers de pantalla de cliente: los LEDSyneVikPCPOS van primero.
    /// </summary>
    public static IReadOnlyList<PrinterDriver> DisplayDrivers()
    {
        Setup();
        return BusinessDomain.DeviceManager.AllDrivers
            .Where(d => d.IsDisplayDriver)
            .Select(d => new PrinterDriver(d))
            .OrderBy(d => !d.Info.DriverTypeName.Contains("LEDSyneVikPCPOS") ? 1 : 0)
            .ThenBy(d => d.Name)
            .ToList();
    }

    /// <summary>La pantalla de cliente configurada, o null si el local no tiene.</summary>
    public static Device? Display()
    {
        Setup();
        return Device.GetDefaultDisplay();
    }

    /// <summary>Una pantalla nueva sobre el driver, con sus valores por defecto.</summary>
    public static Device NewDisplay(PrinterDriver driver)
    {
        Setup();
        return new Device {
            Name = driver.Name,
            DriverName = driver.Name,
            DriverTypeName = driver.Info.DriverTypeName,
            DriverInfo = driver.Info,
            Enabled = true,
            DisplaySaleInfo = true,
            SerialPortBaudRate = driver.Default("DEFAULT_BAUD_RATE", 9600),
            CharactersInLine = driver.Default("DEFAULT_CHARS_IN_LINE", 20),
            Encoding = driver.Default("DEFAULT_ENCODING", 1252),
        };
    }

    /// <summary>
    /// Sustituye a la pantalla de cliente del local por la que llega. Como
    /// mucho hay una en todo el local.
    /// </summary>
    public static void SaveDisplay(Device device)
    {
        Setup();
        var manager = BusinessDomain.DeviceManager;
        manager.DisconnectExternalDisplay();
        foreach (var other in Device.GetAll().Where(d => d.DisplaySaleInfo && d.Id != device.Id))
            Device.Delete(other.Id);
        device.Enabled = true;
        device.DisplaySaleInfo = true;
        device.CommitChanges();
        Device.Flush();
        manager.InitExternalDisplay();
    }

    public static void RemoveDisplay()
    {
        Setup();
        BusinessDomain.DeviceManager.DisconnectExternalDisplay();
        foreach (var d in Device.GetAll().Where(d => d.DisplaySaleInfo))
            Device.Delete(d.Id);
        Device.Flush();
        // Removing the display also turns off the external display setting.
        BusinessDomain.AppConfiguration.ExternalDisplayEnabled = false;
    }

    /// <summary>
    /// Conecta la pantalla de cliente y muestra «1234.56». Al terminar vuelve
    /// a conectar la pantalla configurada, si la hay.
    /// </summary>
    public static void TestDisplay(Device device)
    {
        Setup();
        var manager = BusinessDomain.DeviceManager;
        // The driver type must resolve, otherwise this throws. It is checked before the configured
        // display is disconnected, so a bad driver leaves that display connected.
        var display = Activator.CreateInstance(Type.GetType(device.DriverTypeName, true))
                          as IExternalDisplayController
                      ?? throw new InvalidOperationException(
                          Translator.GetString("That driver is not a customer display."));
        manager.DisconnectExternalDisplay();
        try
        {
            display.Connect(device.GetParameters());
            display.DisplayNumber("1234.56");
        }
        finally
        {
            // A failing Disconnect must not stop Dispose or the reconnection of the configured
            // display.
            try { display.Disconnect(); } catch (Exception) { }
            display.Dispose();
            // Reconnects only if a default display exists. The display under test may differ from
            // it.
            if (Device.GetDefaultDisplay() != null) manager.InitExternalDisplay();
        }
    }

    public static void RemovePrinter()
    {
        Setup();
        BusinessDomain.DeviceManager.DeinitCashReceiptPrinter();
        foreach (var d in Device.GetAll().Where(d => d.PrintCashReceipts))
            Device.Delete(d.Id);
        Device.Flush();
        // Removing the printer also turns off the receipt-printer setting.
        BusinessDomain.AppConfiguration.CashReceiptPrinterEnabled = false;
    }

    /// <summary>
    /// Imprime el ticket de una venta guardada. Si hubo cambio, se suma al
    /// último pago en efectivo para que el ticket lo refleje.
    /// </summary>
    public static void PrintSale(long saleId, double change = 0)
    {
        Setup();
        var sale = Sale.GetById(saleId) ?? throw new InvalidOperationException(
            string.Format(Translator.GetString("Sale {0} does not exist."), saleId));
        var device = Printer() ?? throw new InvalidOperationException(
            Translator.GetString("There is no receipt printer set up (Central > Printer)."));
        var manager = BusinessDomain.DeviceManager;
        // This turns the receipt-printer setting on before printing, and it stays on afterwards.
        BusinessDomain.AppConfiguration.CashReceiptPrinterEnabled = true;
        var options = new FinalizeOperationOptions {
            Sale = sale,
            CashReceiptSale = sale,
            Action = FinalizeAction.Print,
            SilentMode = true,
        };
        // Change below 0.004 counts as none, which absorbs double rounding. With change 4.50 on a
        // sale paid in cash with a stored payment of 15.50, the ticket shows 20.00 paid.
        if (change > 0.004) {
            var finalPayments = new BindList<Payment>();
            // The payments are copied into a new list so the raised cash amount only travels
            // through these options. Only the last payment whose base type is cash takes the
            // change.
            foreach (var old in Payment.GetForOperation(sale, PaymentMode.Credit))
                finalPayments.Add(old);
            var cash = finalPayments.LastOrDefault(
                p => p.Type != null && p.Type.BaseType == Warehouse.Data.BasePaymentType.Cash);
            // With no cash payment the options keep their default payments and the ticket shows no
            // change.
            if (cash != null) {
                cash.Quantity += change;
                options.FinalPayments = finalPayments;
            }
        }
        // Only these three exception types get a single retry after disconnecting. Any other
        // exception propagates unchanged on the first attempt.
        try { manager.PrintSavedSaleReceipt(options); }
        catch (Exception ex) when (ex is HardwareErrorException or ConnectFailedException
                                       or InvalidOperationException)
        {
            // Se desconecta y se reintenta una vez.
            try { manager.DisconnectCashReceiptPrinter(); } catch (Exception) { }
            try { manager.PrintSavedSaleReceipt(options); }
            catch (Exception second) {
                // The printer is left disconnected before the second failure is reported with the
                // driver name.
                try { manager.DisconnectCashReceiptPrinter(); } catch (Exception) { }
                throw new InvalidOperationException(
                    string.Format(Translator.GetString("It could not print through «{0}»: {1}"),
                        device.DriverName, Describe(second)), second);
            }
        }
    }

    /// <summary>
    /// Imprime líneas de texto como un ticket no fiscal, por la impresora de
    /// tickets.
    /// </summary>
    public static void PrintText(IEnumerable<string> lines, string? title = null)
    {
        Setup();
        PrintText(Printer() ?? throw new InvalidOperationException(
            Translator.GetString("There is no receipt printer set up (Central > Printer).")), lines, title);
    }

    /// <summary>
    /// Imprime líneas de texto como un ticket no fiscal por la impresora que
    /// llega, y la desconecta al terminar.
    /// </summary>
    public static void PrintText(Device device, IEnumerable<string> lines, string? title = null)
    {
        Setup();
        var manager = BusinessDomain.DeviceManager;
        IConnectableDevice? connected = null;
        try
        {
            connected = manager.ConnectDevice(device);
            // The device may connect with a driver that does not print receipts. This is still
            // inside the try, so it is disconnected anyway.
            if (connected is not ICashReceiptPrinterController printer)
                throw new InvalidOperationException(Translator.GetString("That driver does not print receipts."));
            printer.OpenNonFiscal(false);
            // A blank or null title is not printed.
            if (!string.IsNullOrWhiteSpace(title)) printer.PrintTitleNonFiscal(title);
            foreach (var line in lines) printer.PrintTextNonFiscal(line);
            printer.CloseNonFiscal();
        }
        catch (HardwareErrorException ex)
        {
            throw new InvalidOperationException(Describe(ex), ex);
        }
        finally
        {
            // connected stays null if ConnectDevice throws, so there is nothing to disconnect.
            if (connected != null)
                try { manager.DisconnectDevice(connected); } catch { }
        }
    }

    /// <summary>Puertos serie disponibles.</summary>
    public static string[] SerialPorts()
    {
        Setup();
        try
        {
            // On macOS the ports are taken from the tty.* and cu.* entries in /dev.
            if (OperatingSystem.IsMacOS())
            {
                return Directory.GetFiles("/dev")
                    .Where(d => d.StartsWith("/dev/tty.") || d.StartsWith("/dev/cu."))
                    .OrderBy(d => d)
                    .ToArray();
            }
            return BusinessDomain.DeviceManager.GetSerialPortNames()
                .OrderBy(p => p).ToArray();
        }
        catch
        {
            // Any failure gives an empty list instead of an error.
            return Array.Empty<string>();
        }
    }

    // Dispositivos /dev/usb/lp* de Linux.
    public static string[] UsbLpDevices()
    {
        Setup();
        // Any failure gives an empty list.
        try { return BusinessDomain.DeviceManager.GetAllLinuxDevUsbLpNames(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// El mensaje útil de un error de hardware: Message suele venir vacío y la
    /// causa va dentro de InnerException.
    /// </summary>
    private static string Describe(Exception ex)
    {
        // For example, Message "Error" with an inner "Port busy" gives "Error (Port busy)". If the
        // message already contains the inner text, the message alone is returned. A blank message
        // is replaced by the fixed text.
        var detail = ex.InnerException?.GetBaseException().Message ?? string.Empty;
        var message = string.IsNullOrWhiteSpace(ex.Message)
            ? "La impresora no responde."
            : ex.Message;
        return detail.Length > 0 && !message.Contains(detail) ? $"{message} ({detail})" : message;
    }

    /// <summary>
    /// La impresora de etiquetas configurada, o null si no hay ninguna.
    /// </summary>
    public static Device? LabelPrinter()
    {
        Setup();
        // Disabled devices are skipped here. SaveLabelPrinter and RemoveLabelPrinter delete
        // barcode devices whether or not they are enabled.
        return Device.GetAll().FirstOrDefault(d => d.Enabled && d.DriverInfo != null
            && d.DriverInfo.IsBarcodePrinterDriver);
    }

    /// <summary>Drivers de impresión de etiquetas.</summary>
    public static IReadOnlyList<PrinterDriver> LabelPrinterDrivers()
    {
        Setup();
        return BusinessDomain.DeviceManager.AllDrivers
            .Where(d => d.IsBarcodePrinterDriver)
            .Select(d => new PrinterDriver(d))
            .OrderBy(d => d.Rank).ThenBy(d => d.Name)
            .ToList();
    }

    public static Device NewLabelPrinter(PrinterDriver driver, string modelName)
    {
        Setup();
        return new Device {
            Name = driver.Name,
            DriverName = driver.Name,
            DriverTypeName = driver.Info.DriverTypeName,
            DriverInfo = driver.Info,
            DeviceModel = modelName,
            Enabled = true,
        };
    }

    /// <summary>
    /// Sustituye a la impresora de etiquetas del local por la que llega: como
    /// mucho hay una, igual que la impresora de cocina.
    /// </summary>
    public static void SaveLabelPrinter(Device device)
    {
        Setup();
        // The device manager is not involved: the label printer is connected and disconnected on
        // each print.
        foreach (var other in Device.GetAll()
                     .Where(d => d.DriverInfo != null && d.DriverInfo.IsBarcodePrinterDriver
                                 && d.Id != device.Id)) {
            Device.Delete(other.Id);
        }
        device.Enabled = true;
        device.CommitChanges();
        Device.Flush();
    }

    public static void RemoveLabelPrinter()
    {
        Setup();
        foreach (var d in Device.GetAll().Where(d => d.DriverInfo != null
            && d.DriverInfo.IsBarcodePrinterDriver)) {
            Device.Delete(d.Id);
        }
        Device.Flush();
    }

    /// <summary>
    /// Imprime una etiqueta con la impresora guardada y devuelve los avisos.
    /// </summary>
    public static IEnumerable<LabelPrintWarning> PrintLabel(LabelDefinition label, int gap, int copies)
    {
        Setup();
        return PrintLabel(LabelPrinter() ?? throw new InvalidOperationException(
            Translator.GetString("There is no label printer set up (Central > Printer).")), label, gap, copies);
    }

    /// <summary>Imprime una etiqueta por la impresora que llega, y la desconecta al terminar.</summary>
    public static IEnumerable<LabelPrintWarning> PrintLabel(
        Device device, LabelDefinition label, int gap, int copies)
    {
        Setup();
        var manager = BusinessDomain.DeviceManager;
        IConnectableDevice? connected = null;
        try
        {
            connected = manager.ConnectDevice(device);
            if (connected is not IBarcodePrinterController printer)
                throw new InvalidOperationException(Translator.GetString("That driver does not print labels."));
            // ToList enumerates the warnings while the printer is still connected, before the
            // finally block disconnects it. Copies below 1 are printed once.
            return printer.PrintLabel(label, gap, Math.Max(copies, 1)).ToList();
        }
        catch (HardwareErrorException ex)
        {
            throw new InvalidOperationException(Describe(ex), ex);
        }
        finally
        {
            if (connected != null) { try { manager.DisconnectDevice(connected); } catch { } }
        }
    }
}
