namespace Warehouse.Business.Devices
{
    /// <summary>The settings a driver connects with (Device.GetParameters gives them).</summary>
    public enum ConnectParameters
    {
        SerialPortName,
        BaudRate,
        NetworkAddress,
        NetworkPort,
        /// <summary>The system print queue of a RAW printer.</summary>
        PrinterName,
        /// <summary>The /dev/usb/lpN file of a Linux USB printer.</summary>
        DevName,
        Encoding,
        CharsInLine,
        BlankLinesBeforeCut,
        DrawerCommand,
        Password,
        AdminPassword,
        OperatorCode,
        LogicalAddress,
        Header,
        Footer,
        /// <summary>The template of an item line of the receipt.</summary>
        FooterHeader,
        Model
    }

    /// <summary>The settings given to a driver; a setting that is not given reads as null.</summary>
    public class ConnectParametersCollection : Dictionary<ConnectParameters, object>
    {
        public new object this[ConnectParameters key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }
}
