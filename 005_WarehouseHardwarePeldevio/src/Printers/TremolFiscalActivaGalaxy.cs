/*
 * Defines a serial fiscal printer driver for two M20 USB models. All protocol behaviour comes from
 * TremolFiscalSerial; this class only overrides the connection and layout defaults, the list of
 * supported devices and the set of supported commands. The host reads GetAttributes for setting
 * defaults and SupportedCommands to decide which operations it may invoke on the device.
 */
using System;
using System.Collections.Generic;
using Warehouse.Business.Devices;
using Warehouse.Data;
using Warehouse.Hardware;
using signed = System.Int32;
using unsigned = System.UInt32;
using System.Reflection;

namespace Warehouse.Hardware.Peldevio.Printers
{
    [Obfuscation(Exclude = false, Feature = "-rename")]
    [ValtaTro.Addins.Extension("/Warehouse/Business/Drivers")]
    public class TremolFiscalActivaGalaxy : TremolFiscalSerial
    {
        public override Warehouse.Data.SerializableDictionary<string, object> GetAttributes()
        {
            // A new dictionary is built on every call, so each caller gets its own copy of the
            // defaults.
            Warehouse.Data.SerializableDictionary<string, object> attributes = new Warehouse.Data.SerializableDictionary<string, object>();

            attributes.Add("USES_SERIAL_PORT", true);
            attributes.Add("USES_PASSWORD", true);
            attributes.Add("DEFAULT_PASSWORD", "0");
            attributes.Add("USES_BAUD_RATE", true);
            attributes.Add("DEFAULT_BAUD_RATE", 115200);
            attributes.Add("DEFAULT_CHARS_IN_LINE", 34);
            attributes.Add("DEFAULT_ENCODING", 1251);
            attributes.Add("DEVICE_TEST_ON_CONNECT", true);
            attributes.Add("USES_HEADER_AND_FOOTER", true);
            attributes.Add("USES_ITEMS_DETAILS", true);
            return attributes;
        }

        public override Warehouse.Business.Devices.DeviceInfo[] GetSupportedDevices()
        {
            return new DeviceInfo[] { 
				new DeviceInfo("Activa Galaxy", "Activa Galaxy M20 USB (Romania)"), 
                new DeviceInfo("Tremol", "Tremol M20 USB (Romania)")};
        }

        public override List<DeviceCommands> SupportedCommands
        {
            get
            {
                // Starts from the base class's command list and adds PrintReceipt, so this model
                // supports everything the base offers plus receipt printing.
                List<DeviceCommands> commands = base.SupportedCommands;
                
                commands.Add(DeviceCommands.PrintReceipt);
                return commands;
            }
        }
    }
}
