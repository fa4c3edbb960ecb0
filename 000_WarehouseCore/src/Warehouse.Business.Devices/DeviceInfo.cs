namespace Warehouse.Business.Devices
{
    /// <summary>A device model a driver works with: its maker and its model name.</summary>
    public class DeviceInfo
    {
        public DeviceInfo(string make, string model)
        {
            Make = make ?? string.Empty;
            Model = model ?? string.Empty;
        }

        public DeviceInfo(string model) : this(string.Empty, model)
        {
        }

        public string Make { get; }
        public string Model { get; }
    }

    /// <summary>What a driver says of itself: its attributes (USES_*, DEFAULT_*...), its devices and the kind of device it drives.</summary>
    public class DriverInfo
    {
        public DriverInfo(Type driverType)
        {
            DriverType = driverType;
            DriverTypeName = driverType.AssemblyQualifiedName;
            using var driver = (DriverBase)Activator.CreateInstance(driverType, true);
            Attributes = driver.GetAttributes() ?? new Warehouse.Data.SerializableDictionary<string, object>();
            SupportedDevices = driver.GetSupportedDevices() ?? Array.Empty<DeviceInfo>();
            IsCashReceiptPrinterDriver = driver is ICashReceiptPrinterController;
            IsDisplayDriver = driver is IExternalDisplayController;
            IsBarcodePrinterDriver = driver is IBarcodePrinterController;
        }

        public Type DriverType { get; }
        public string DriverTypeName { get; }
        public IDictionary<string, object> Attributes { get; }
        public DeviceInfo[] SupportedDevices { get; }
        public bool IsCashReceiptPrinterDriver { get; }
        public bool IsDisplayDriver { get; }
        public bool IsBarcodePrinterDriver { get; }

        /// <summary>True when the driver sets the attribute to true.</summary>
        public bool Says(string attribute) => Attributes.TryGetValue(attribute, out var value) && value is true;
    }
}
