/*
 * Port 700F driver that inherits all behaviour from PortRU1000_Serial except the advertised device
 * list and status parsing, where a low-paper flag is cleared after the base parse.
 */
namespace Warehouse.Hardware.Peldevio.Printers;

using System.IO.Ports;
using System.Reflection;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Data;
using Warehouse.Hardware;
using Warehouse.Hardware.Drivers;
using ValtaTro.Addins;


/// <summary>
/// Fiscal printer "Port" model 700F, protocol "Datecs Fiscal RU"
/// </summary>
[Obfuscation(Exclude = false, Feature = "-rename")]
[Extension("/Warehouse/Business/Drivers")]
public class PortRU700_Serial : PortRU1000_Serial
{
    public override DeviceInfo[] GetSupportedDevices()
    {
        return
        [
            new("Port", "Port 700F (Russia)"),
        ];
    }

    protected override void ParseStatus(byte[] statusData)
    {
        base.ParseStatus(statusData);

        // Runs after base.ParseStatus so that any LittlePaper flag the base parse set is cleared
        // again.
        lastErrorState.Unset("LittlePaper");
    }
}
