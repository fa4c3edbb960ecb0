using System.Globalization;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Data;

namespace Warehouse.Hardware.Drivers
{
    /// <summary>A customer display of two lines. Connecting opens the line and makes the display ready.</summary>
    public abstract class DisplayBase<TCon> : DriverBase<TCon>, IExternalDisplayController where TCon : DeviceConnector, new()
    {
        int charsPerLine = 20;

        public virtual int DisplayCharsPerLine => charsPerLine;

        public override void Connect(ConnectParametersCollection parameters)
        {
            var chars = parameters?[ConnectParameters.CharsInLine];
            if (chars != null && Convert.ToInt32(chars, CultureInfo.InvariantCulture) > 0)
                charsPerLine = Convert.ToInt32(chars, CultureInfo.InvariantCulture);
            base.Connect(parameters);
        }

        public abstract void DisplayClear();
        public abstract void DisplayShowDateTime();
        public abstract void DisplayLowerText(string text);
        public abstract void DisplayUpperText(string text);

        /// <summary>The number on the lower line, to the right.</summary>
        public virtual void DisplayNumber(string number) => DisplayLowerText(Str.AlignRight(number, DisplayCharsPerLine));

        /// <summary>The name on the upper line, quantity and price on the lower one.</summary>
        public virtual void DisplayNameQttyPriceText(string name, double qtty, double price)
        {
            DisplayUpperText(name);
            DisplayLowerText(Str.AlignRight(Quantity.ToString(qtty) + " x " + Currency.ToString(price), DisplayCharsPerLine));
        }
    }

    /// <summary>A scale that tells the weight on the counter. Connecting opens its line.</summary>
    public abstract class ElectronicScaleBase<TCon> : DriverBase<TCon>, IElectronicScaleController where TCon : DeviceConnector, new()
    {
        /// <summary>The weight in kg; a scale that cannot tell it throws.</summary>
        public abstract void GetWeight(out double weight);
    }

    /// <summary>A printer of ESC/POS commands, sent as they are.</summary>
    public abstract class EscPOSPrinter<TCon> : DriverBase<TCon> where TCon : DeviceConnector, new()
    {
        protected void SendMessage(params byte[] data)
        {
            if (!Connector.SendMessage(data))
                throw new HardwareErrorException(new ErrorState("GeneralError", HardwareErrorSeverity.Error));
        }
    }

    /// <summary>The device did not acknowledge a command.</summary>
    public class CommandNotAcknowledgedException : Exception
    {
        public CommandNotAcknowledgedException(string message) : base(message)
        {
        }
    }
}
