using Newtonsoft.Json;
using Warehouse.Business.Devices;
using Warehouse.Data;

namespace Warehouse.Business.Entities
{
    /// <summary>
    /// A device of the terminal (receipt, kitchen or label printer, customer display): a devices
    /// row of the terminal's profile, whose settings are kept as JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Device
    {
        static List<Device> all;
        DriverInfo driverInfo;

        static Device() => Caches.Register(Flush);

        /// <summary>The profile of the terminal whose devices are read and saved.</summary>
        public static Func<string> TerminalProfileProvider { get; set; }

        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Profile")] public string Profile { get; set; } = string.Empty;
        [DbColumn("Name")] public string Name { get; set; } = string.Empty;

        [DbColumn("Settings")]
        string Settings
        {
            get => JsonConvert.SerializeObject(this);
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                    JsonConvert.PopulateObject(value, this);
            }
        }

        [JsonProperty] public string DriverName { get; set; } = string.Empty;
        /// <summary>The assembly-qualified name of the driver's type.</summary>
        [JsonProperty] public string DriverTypeName { get; set; } = string.Empty;
        [JsonProperty] public bool Enabled { get; set; }
        [JsonProperty] public bool PrintCashReceipts { get; set; }
        [JsonProperty] public bool AlwaysPrintCashReceipts { get; set; }
        [JsonProperty] public bool PrintKitchenOrders { get; set; }
        [JsonProperty] public bool AllItemGroups { get; set; }
        [JsonProperty] public bool DisplaySaleInfo { get; set; }
        [JsonProperty] public string SerialPortName { get; set; } = string.Empty;
        [JsonProperty] public int SerialPortBaudRate { get; set; }
        [JsonProperty] public string NetworkAddress { get; set; } = string.Empty;
        [JsonProperty] public int NetworkPort { get; set; }
        /// <summary>The system print queue of a RAW printer.</summary>
        [JsonProperty] public string PrinterName { get; set; } = string.Empty;
        /// <summary>The /dev/usb/lpN file of a Linux USB printer.</summary>
        [JsonProperty] public string DevUsbLpName { get; set; } = string.Empty;
        [JsonProperty] public int CharactersInLine { get; set; }
        [JsonProperty] public int BlankLinesBeforeCut { get; set; }
        [JsonProperty] public int Encoding { get; set; }
        /// <summary>The bytes that open the cash drawer, as decimal numbers separated by commas.</summary>
        [JsonProperty] public string DrawerCommand { get; set; } = string.Empty;
        [JsonProperty] public string DeviceModel { get; set; } = string.Empty;
        [JsonProperty] public string Password { get; set; } = string.Empty;
        [JsonProperty] public string AdminPassword { get; set; } = string.Empty;
        [JsonProperty] public string OperatorCode { get; set; } = string.Empty;
        [JsonProperty] public string LogicalAddress { get; set; } = string.Empty;
        /// <summary>The receipt templates: header, footer and item line; null when the driver's own are used.</summary>
        [JsonProperty] public string Header { get; set; }
        [JsonProperty] public string Footer { get; set; }
        [JsonProperty] public string ItemsDetails { get; set; }

        /// <summary>The description of the driver, from its type when it was not given.</summary>
        public DriverInfo DriverInfo
        {
            get
            {
                if (driverInfo == null && !string.IsNullOrEmpty(DriverTypeName) && Type.GetType(DriverTypeName, false) is { } type)
                    driverInfo = new DriverInfo(type);
                return driverInfo;
            }
            set => driverInfo = value;
        }

        /// <summary>The settings the driver connects with; passwords, operator and address not set take the driver's defaults.</summary>
        public ConnectParametersCollection GetParameters() => new ConnectParametersCollection
        {
            [ConnectParameters.SerialPortName] = SerialPortName,
            [ConnectParameters.BaudRate] = SerialPortBaudRate,
            [ConnectParameters.NetworkAddress] = NetworkAddress,
            [ConnectParameters.NetworkPort] = NetworkPort,
            [ConnectParameters.PrinterName] = PrinterName,
            [ConnectParameters.DevName] = DevUsbLpName,
            [ConnectParameters.Encoding] = Encoding,
            [ConnectParameters.CharsInLine] = CharactersInLine,
            [ConnectParameters.BlankLinesBeforeCut] = BlankLinesBeforeCut,
            [ConnectParameters.DrawerCommand] = DrawerCommand,
            [ConnectParameters.Password] = OrDefault(Password, "DEFAULT_PASSWORD"),
            [ConnectParameters.AdminPassword] = OrDefault(AdminPassword, "DEFAULT_ADMIN_PASSWORD"),
            [ConnectParameters.OperatorCode] = OrDefault(OperatorCode, "DEFAULT_OPERATOR_CODE"),
            [ConnectParameters.LogicalAddress] = OrDefault(LogicalAddress, "DEFAULT_LOGICAL_ADDRESS"),
            [ConnectParameters.Header] = Header,
            [ConnectParameters.Footer] = Footer,
            [ConnectParameters.FooterHeader] = ItemsDetails,
            [ConnectParameters.Model] = DeviceModel
        };

        string OrDefault(string value, string attribute) =>
            !string.IsNullOrEmpty(value) || DriverInfo?.Attributes.TryGetValue(attribute, out var fallback) != true ? value : Convert.ToString(fallback);

        public void CommitChanges()
        {
            if (string.IsNullOrEmpty(Profile))
                Profile = CurrentProfile;
            BusinessDomain.DataAccessProvider.SaveEntity("devices", this);
        }

        static string CurrentProfile => TerminalProfileProvider?.Invoke() ?? string.Empty;

        /// <summary>The devices of the terminal's profile, read once until <see cref="Flush"/>.</summary>
        public static IEnumerable<Device> GetAll() =>
            all ??= BusinessDomain.DataAccessProvider.ExecuteList<Device>("SELECT * FROM devices WHERE Profile = @profile ORDER BY ID", new DbParam("profile", CurrentProfile));

        public static Device GetDefaultCashReceiptPrinter() => GetAll().FirstOrDefault(d => d.Enabled && d.PrintCashReceipts);

        public static Device GetDefaultDisplay() => GetAll().FirstOrDefault(d => d.Enabled && d.DisplaySaleInfo);

        public static IEnumerable<Device> GetAllKitchenPrinters() => GetAll().Where(d => d.Enabled && d.PrintKitchenOrders).ToList();

        public static void Delete(long id) => BusinessDomain.DataAccessProvider.DeleteById("devices", id);

        /// <summary>Forgets the devices read, so the next read sees what was saved.</summary>
        public static void Flush() => all = null;
    }
}
