/*
 * Drives TSPL label printers over four kinds of connection, one concrete subclass per connector
 * type. Connect takes the printer model from the Model parameter, keeps it in a shared field, and
 * opens the connector. PrintLabel asks that model for the encoded commands of a label and sends
 * them one by one. It then calls Finish, which the print-queue subclass uses to flush the whole
 * job at once. The transport subclasses set their connector's port, address or device before
 * handing over to the shared Connect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValtaTro.Addins;
using Warehouse.Data;
using Warehouse.Business.Devices;
using Warehouse.Business.Labels;
using Warehouse.Business;
using Warehouse.Hardware.Labels;
using Warehouse.Hardware.Labels.Enums;
using Warehouse.Hardware.Labels.Interfaces;
using System.Reflection;
using System.Text;

namespace Warehouse.Hardware.Peldevio.Printers.Labels
{

    /// <summary>
    /// Driver for the generic TSPL2 label printers. The commands for a label are built by the
    /// selected printer model and sent through the connector.
    /// </summary>
    public abstract class GenericTSPL<TCon> : DriverBase<TCon>, IBarcodePrinterController where TCon : DeviceConnector, new()
    {
        /// <summary>
        /// Used until a Connect call supplies a Model parameter that yields a model, and kept
        /// across later connects that name none.
        /// </summary>
        private ELabelPrinters printer = ELabelPrinters.XP_323B;

        public ELabelPrinters Printer => printer;

        /// <summary>
        /// A fresh list is built on every read, so callers may change the returned list without
        /// affecting the driver.
        /// </summary>
        public override List<DeviceCommands> SupportedCommands => new() { DeviceCommands.PrintLabel, DeviceCommands.PrintBarcodeLabel };

        /// <summary>
        /// The subclasses build their own dictionaries without calling this one, so they must each
        /// repeat the license flag themselves.
        /// </summary>
        public override SerializableDictionary<string, object> GetAttributes()
        {
            var attributes = new SerializableDictionary<string, object>();
            attributes.Add("REQUIRES_LICENSE", false);
            return attributes;
        }

        /// The TSPL2 models of every known manufacturer.
        public override DeviceInfo[] GetSupportedDevices()
        {
            var devices = new List<DeviceInfo>();
            // A manufacturer whose SupportedModels is null counts as having no models. Only models
            // whose language is TSPL become devices.
            foreach (var manufacturer in ElabelPrinterManufacturers.GetValues())
                foreach (var model in manufacturer.SupportedModels ?? Enumerable.Empty<ELabelPrinters>())
                    if (model.Language == ELanguageTypes.TSPL)
                        devices.Add(new DeviceInfo(manufacturer.ManufacturerName, model.ModelName));
            return devices.ToArray();
        }

        /// Remembers the model named in the parameters, if any, for the labels printed after.
        public override void Connect(Warehouse.Business.Devices.ConnectParametersCollection parameters)
        {
            // The model is resolved before any connector work, so it is updated even when the
            // connector is already open.
            printer = ModelFrom(parameters) ?? printer;
            if (!Connector.IsConnected)
                Connector.Connect();
        }

        public override void Disconnect()
        {
            if (Connector.IsConnected)
                Connector.Disconnect();
        }

        public IEnumerable<LabelPrintWarning> PrintLabel(LabelDefinition label, int gap, int copies)
        {
            IEnumerable<IError> warnings;
            // Copy counts below one are raised to one, for example 0 or -3 become 1. The commands
            // come from the model, so one label can encode differently from model to model. The
            // warnings are filled in by this call.
            foreach (var command in printer.GetLabelCommands(label, gap, Math.Max(copies, 1), out warnings))
                SendMessage(command);
            // This is reached only if every send succeeded. A failed send throws before Finish, so
            // a queued job is not flushed.
            Finish();
            // Null entries are dropped. Each remaining error becomes a warning carrying its type
            // name and description, and the list is built before returning.
            return warnings.Where(error => error != null).Select(error => new LabelPrintWarning(error.Type.ToString(), error.Description)).ToList();
        }

        /// Sends already-encoded commands through the connector.
        protected virtual void SendMessage(params byte[] packedCommand)
        {
            // Null or empty commands are skipped without touching the connector.
            if (packedCommand is null || packedCommand.Length == 0)
                return;
            // A false result from the connector aborts the whole label with a fatal hardware
            // error, and any commands after it are not sent.
            if (!Connector.SendMessage(packedCommand))
                throw new HardwareErrorException(new ErrorState("GeneralError", HardwareErrorSeverity.Fatal), null);
        }

        /// Anything the connector still has to do once the last command is out.
        protected virtual void Finish()
        {
        }

        /// The printer model named by the Model parameter, or null if none is given.
        private static ELabelPrinters? ModelFrom(ConnectParametersCollection? parameters)
        {
            // A missing collection or a missing Model entry yields null, so Connect keeps the
            // current model.
            if (parameters is null || !parameters.TryGetValue(ConnectParameters.Model, out var value))
                return null;
            var name = Convert.ToString(value);
            // A blank or whitespace value counts as absent. Otherwise the trimmed name is parsed,
            // so " XP_323B " is treated like "XP_323B".
            return String.IsNullOrWhiteSpace(name) ? null : ELabelPrinters.TryParse(name.Trim());
        }
    }

    /// <summary>
    /// TSPL2 printer over the system's print queue.
    /// </summary>
    [Obfuscation(Exclude = false, Feature = "-rename")]
    [Extension("/Warehouse/Business/Drivers")]
    public class GenericTSPL_Raw : GenericTSPL<RawPrinterConnector>
    {
        public override SerializableDictionary<string, object> GetAttributes()
        {
            var attributes = new SerializableDictionary<string, object>();
            attributes.Add("DRIVER_LABEL", Translator.GetString("Labels through the system queue (Windows or CUPS)"));
            attributes.Add("USES_DOCUMENT_PRINTER", true);
            attributes.Add("REQUIRES_LICENSE", false);

            return attributes;
        }

        public override void Connect(ConnectParametersCollection parameters)
        {
            // The queue name must be set before the shared Connect opens the connector.
            Connector.setPrinterName(parameters);
            base.Connect(parameters);
        }

        /// The label goes out as one print job, flushed once all its commands are sent.
        protected override void Finish()
        {
            // Commands sent for this label are sent to the queue as one job here.
            Connector.Flush();
        }
    }

    /// <summary>
    /// TSPL2 printer over a serial port.
    /// </summary>
    [Obfuscation(Exclude = false, Feature = "-rename")]
    [Extension("/Warehouse/Business/Drivers")]
    public class GenericTSPL_Serial : GenericTSPL<SerialDeviceConnector>
    {
        public override SerializableDictionary<string, object> GetAttributes()
        {
            var attributes = new SerializableDictionary<string, object>();
            attributes.Add("DRIVER_LABEL", Translator.GetString("Labels by serial port"));
            attributes.Add("USES_SERIAL_PORT", true);
            attributes.Add("USES_BAUD_RATE", true);
            attributes.Add("DEFAULT_BAUD_RATE", 9600);
            attributes.Add("REQUIRES_LICENSE", false);

            return attributes;
        }

        public override void Connect(ConnectParametersCollection parameters)
        {
            // Port settings are applied only while disconnected. If Connect is called again on an
            // open connection, the old port and baud rate stay in place, though the model may
            // still change.
            if (!Connector.IsConnected)
            {
                // The port is set before the baud rate, and both are set before the shared Connect
                // opens the port.
                Connector.SetPortName(parameters);
                Connector.SetBaudRate(parameters);
            }
            base.Connect(parameters);
        }
    }

    /// <summary>
    /// TSPL2 printer over the network (default port 9100).
    /// </summary>
    [Obfuscation(Exclude = false, Feature = "-rename")]
    [Extension("/Warehouse/Business/Drivers")]
    public class GenericTSPL_Net : GenericTSPL<EthernetDeviceConnector>
    {
        public override SerializableDictionary<string, object> GetAttributes()
        {
            var attributes = new SerializableDictionary<string, object>();
            attributes.Add("DRIVER_LABEL", Translator.GetString("Labels over the network (port 9100)"));
            attributes.Add("USES_NETWORK_ADDRESS", true);
            attributes.Add("USES_NETWORK_PORT", true);
            attributes.Add("DEFAULT_NETWORK_PORT", 9100);
            attributes.Add("REQUIRES_LICENSE", false);

            return attributes;
        }

        public override void Connect(ConnectParametersCollection parameters)
        {
            // Like the serial driver, the endpoint can only change while disconnected. The port is
            // set first, then the address.
            if (!Connector.IsConnected)
            {
                Connector.SetNetworkPort(parameters);
                Connector.SetNetworkAddress(parameters);
            }
            base.Connect(parameters);
        }
    }

    /// <summary>
    /// TSPL2 printer through Linux's /dev/usb/lpN device files.
    /// </summary>
    [Obfuscation(Exclude = false, Feature = "-rename")]
    [Extension("/Warehouse/Business/Drivers")]
    public class GenericTSPL_Lp : GenericTSPL<DevUsbLpConnector>
    {
        public override SerializableDictionary<string, object> GetAttributes()
        {
            var attributes = new SerializableDictionary<string, object>();
            attributes.Add("DRIVER_LABEL", Translator.GetString("Labels by /dev/usb/lp (Linux)"));
            attributes.Add("USES_LINUX_DEV_USB_LP", true);
            attributes.Add("REQUIRES_LICENSE", false);

            return attributes;
        }

        /// /dev/usb/lp only exists on Linux.
        public override DeviceInfo[] GetSupportedDevices()
        {
            // Returning an empty array hides every model from device lists on other platforms. On
            // Linux the full TSPL list from the base class is used.
            if (PlatformHelper.Platform != PlatformTypes.Linux)
                return Array.Empty<DeviceInfo>();
            return base.GetSupportedDevices();
        }

        public override void Connect(ConnectParametersCollection parameters)
        {
            // The device file is chosen only when not yet connected, so an open device keeps its
            // file.
            if (!Connector.IsConnected)
                Connector.SetDevName(parameters);
            base.Connect(parameters);
        }
    }
}
