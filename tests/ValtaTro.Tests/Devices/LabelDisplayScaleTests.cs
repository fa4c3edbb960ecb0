/*
 * Connects label printers, customer displays and scales through BusinessDomain.DeviceManager and
 * checks the bytes they produce. Depending on the route, the bytes come from a recording script on
 * a pseudo-terminal or TCP port, a temporary file standing for the device, a print-queue folder,
 * or the driver's browser output buffer. Tests that need PATH or VALTATRO_QUEUE set them for the
 * call and restore them in finally, so later tests see the original environment.
 */
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Business.Labels;
using Warehouse.Hardware;
using Warehouse.Hardware.Labels.Enums;
using Warehouse.Hardware.Peldevio.Displays;
using Warehouse.Hardware.Peldevio.Printers.Labels;
using Warehouse.Hardware.Peldevio.Scales;

namespace ValtaTro.Tests.Devices;

/// <summary>Label printers, customer displays and scales of 005 against the stand-ins.</summary>
public class LabelDisplayScaleTests
{
    /// <summary>
    /// A 50 × 30 mm label with a text row and an EAN13 row, shared by the TSPL and ESC/POS tests.
    /// </summary>
    static readonly LabelDefinition Label = new()
    {
        Width = 50, Height = 30,
        Elements = { new LabelElement { Type = "text", X = 2, Y = 2, Width = 46, Height = 8, Text = "Manzana roja", FontSize = 8 },
                     new LabelElement { Type = "barcode", X = 2, Y = 12, Width = 40, Height = 8, Text = "8412345678905", Symbology = Symbology.EAN13 } }
    };

    [Theory]
    [InlineData("Net")]
    [InlineData("Serial")]
    [InlineData("Lp")]
    [InlineData("Raw")]
    [InlineData("WebSerial")]
    public void TsplLabelPrinters_PrintALabelThrough004(string route)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        var file = Path.GetTempFileName();
        // Only the Net and Serial routes start a recorder. For the other routes stub is null, and
        // the using declaration then does nothing on dispose.
        using var stub = route is "Net" or "Serial" ? new Stub("recorder.py", (route == "Net" ? "--tcp 0" : "--pty") + " --out {file}") : null;
        Device device = route switch
        {
            "Net" => Stub.Device<GenericTSPL_Net>(d => { d.NetworkAddress = "127.0.0.1"; d.NetworkPort = stub.Port; }),
            "Serial" => Stub.Device<GenericTSPL_Serial>(d => { d.SerialPortName = stub.Address; d.SerialPortBaudRate = 9600; }),
            "Lp" => Stub.Device<GenericTSPL_Lp>(d => d.DevUsbLpName = file),
            "Raw" => Stub.Device<GenericTSPL_Raw>(d => d.PrinterName = "etiquetas"),
            _ => Stub.Device<GenericTSPL_WebSerial>()
        };
        device.DeviceModel = "XP-323B";
        // The stubs folder goes first on PATH, so its programs are found before any system ones.
        // VALTATRO_QUEUE names the folder where queued jobs land.
        Environment.SetEnvironmentVariable("PATH", Stub.Folder + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("VALTATRO_QUEUE", file + ".queue");
        try
        {
            var printer = Stub.Connect<IBarcodePrinterController>(device);
            // PrintLabel returns what it could not draw. TSPL draws both elements, so the result
            // is empty, while the ESC/POS test below expects one entry.
            Assert.Empty(printer.PrintLabel(Label, 2, 1));
            // Only the WebSerial route returns an IBrowserOutputDriver. For the others output
            // stays null and is not read.
            var output = (printer as IBrowserOutputDriver)?.TakeOutput();
            BusinessDomain.DeviceManager.DisconnectDevice(printer);

            var printed = route switch
            {
                "Net" or "Serial" => stub.Until("PRINT 1,1"),
                "Lp" => File.ReadAllText(file),
                "Raw" => File.ReadAllText(Path.Combine(file + ".queue", "etiquetas-1.job")),
                _ => System.Text.Encoding.ASCII.GetString(output)
            };
            Assert.StartsWith("SIZE 50 mm,30 mm\r\nGAP 2 mm,0 mm\r\n", printed);
            // The text's 2 mm position comes out as 15 dots and the barcode's 12 mm as 95. That
            // matches 203/25.4 dots per mm with the fraction dropped: 12 × 7.99 = 95.9, which
            // becomes 95.
            Assert.Contains("TEXT 15,15,\"2\",0,1,1,\"Manzana roja\"", printed);
            Assert.Contains("BARCODE 15,95,\"EAN13\"", printed);
            Assert.EndsWith("PRINT 1,1\r\n", printed);
        }
        finally
        {
            // Restores PATH and clears the queue variable, then removes the temporary file and any
            // queue folder a route made.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("VALTATRO_QUEUE", null);
            File.Delete(file);
            if (Directory.Exists(file + ".queue"))
                Directory.Delete(file + ".queue", true);
        }
    }

    [Fact]
    public void EscPosLabelPrinter_ASkippedBarcodeStillTakesItsRow()
    {
        var file = Path.GetTempFileName();
        try
        {
            var printer = Stub.Connect<EscPosLabelLp>(Stub.Device<EscPosLabelLp>(d => d.DevUsbLpName = file));
            // The barcode cannot be drawn in ESC/POS here, so it is the single entry returned.
            Assert.Single(printer.PrintLabel(Label, 2, 1));
            BusinessDomain.DeviceManager.DisconnectDevice(printer);

            // the text row's 10 mm, then the 8 mm of the EAN13 row it cannot draw, then on to the next label
            Assert.EndsWith("\u001B3\u0050\u001B!\u0000Manzana roja\n\u001BJ\u0040\u001BJ\u0060", File.ReadAllText(file, System.Text.Encoding.Latin1));
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>The ESC/POS label printer on a /dev/usb/lp file.</summary>
    public class EscPosLabelLp : GenericESCPOSLabel<DevUsbLpConnector>
    {
        /// <summary>
        /// The device file name has to be given to the connector before base.Connect opens it.
        /// </summary>
        public override void Connect(ConnectParametersCollection parameters)
        {
            Connector.SetDevName(parameters);
            base.Connect(parameters);
        }
    }

    [Fact]
    public void SerialDisplays_ShowLinesNumbersDateTimeAndClear()
    {
        using var db = new TestDatabase();
        using var vfd = new Stub("recorder.py", "--pty --out {file}");
        using var led = new Stub("recorder.py", "--pty --out {file}");
        // The display is saved to the database, and the new manager opens it through
        // InitExternalDisplay. The LED pole is instead connected directly through the device
        // manager.
        Stub.Device<VdfSerialPortGeneric>(d => { d.SerialPortName = vfd.Address; d.SerialPortBaudRate = 9600; d.DisplaySaleInfo = true; d.Encoding = 437; }).CommitChanges();
        Device.Flush();
        var manager = new DeviceManagerBase();
        manager.InitExternalDisplay();
        manager.ExternalDisplay.DisplayUpperText("Agua con gas");
        manager.ExternalDisplay.DisplayLowerText("1.50");
        manager.ExternalDisplay.DisplayShowDateTime();
        manager.ExternalDisplay.DisplayClear();
        manager.DisconnectExternalDisplay();
        var pole = Stub.Connect<IExternalDisplayController>(Stub.Device<LEDSyneVikPCPOS>(d => { d.SerialPortName = led.Address; d.SerialPortBaudRate = 2400; }));
        pole.DisplayNumber("1234,56");
        BusinessDomain.DeviceManager.DisconnectDevice(pole);

        var now = BusinessDomain.Now;
        // Upper text, lower text, then ESC T followed by two bytes of any value (the date and
        // time, which vary), and the form feed of DisplayClear at the end.
        Assert.Matches("^\u000C\r\u000BAgua con gas\r\u000B\n1.50\u001BT[\\s\\S]{2}\u000C$", vfd.Until("1.50\u001BT"));
        // The number "1234,56" is sent with a point, as 1234.56, after the pole's setup sequence.
        Assert.Equal("\u001B@\u001BfR\u001BcR\u001B\u000C\u000C\u001BQA1234.56\r", led.Until("56\r"));
    }

    [Fact]
    public void ScreenAds_SendsProductsAndClear()
    {
        using var stub = new Stub("recorder.py", "--tcp 0 --out {file}");
        var display = Stub.Connect<IExternalDisplayController>(Stub.Device<SyneVikScreenAds>(d => { d.NetworkAddress = "127.0.0.1"; d.NetworkPort = stub.Port; }));
        display.DisplayNameQttyPriceText("Agua", 2, 1.5);
        display.DisplayClear();
        BusinessDomain.DeviceManager.DisconnectDevice(display);

        // The price is interpolated with the current culture, so the expected text follows
        // whatever decimal separator the driver uses.
        Assert.Equal($"Agua|2|{1.5}|CREATE_PRODUCT|DELETE_ALL", stub.Until("DELETE_ALL"));
    }

    [Theory]
    [InlineData(typeof(ElicomScale), "elicom")]
    [InlineData(typeof(SyneVikACSScale), "acs")]
    public void Scales_ReadTheWeightTheyAreGiven(Type driver, string model)
    {
        using var stub = new Stub("scale.py", $"--pty --model {model} --weight 1.234");
        // The Device is built directly with only the serial settings, not through Stub.Device. The
        // driver type is given by its assembly-qualified name.
        var scale = Stub.Connect<IElectronicScaleController>(new Device { DriverTypeName = driver.AssemblyQualifiedName, SerialPortName = stub.Address, SerialPortBaudRate = 9600 });
        scale.GetWeight(out var weight);
        BusinessDomain.DeviceManager.DisconnectDevice(scale);
        // The script reports 1.234, and the reading must match it to six decimals.
        Assert.Equal(1.234, weight, 6);
    }

    [Theory]
    [InlineData(typeof(ElicomScale), "elicom", true)]
    [InlineData(typeof(SyneVikACSScale), "acs", true)]
    [InlineData(typeof(ElicomScale), "elicom", false)]
    public void Scales_AnErrorIsAnErrorNotAWeight(Type driver, string model, bool overload)
    {
        // The scale either reports an overload or is replaced by a recorder, which is not the
        // scale script. Either way GetWeight must throw instead of returning a weight.
        using var stub = overload ? new Stub("scale.py", $"--pty --model {model} --weight overload") : new Stub("recorder.py", "--pty --out {file}");
        var scale = Stub.Connect<IElectronicScaleController>(new Device { DriverTypeName = driver.AssemblyQualifiedName, SerialPortName = stub.Address, SerialPortBaudRate = 9600 });
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Assert.Throws<HardwareErrorException>(() => scale.GetWeight(out _));
        // The error must come within 10 seconds, not after a long wait.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        BusinessDomain.DeviceManager.DisconnectDevice(scale);
    }
}
