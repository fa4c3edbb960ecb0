using System.Globalization;
using System.Text;
using Warehouse.Data;

namespace Warehouse.Business.Devices
{
    /// <summary>Marks the drivers that come as add-ins.</summary>
    public interface IAddinDriver
    {
    }

    public static class DriverHelper
    {
        /// <summary>When set, the bytes that go to and come from the devices are written to the log.</summary>
        public static bool DEBUG_DEVICES;
    }

    /// <summary>
    /// A device driver: what it says of itself (attributes, devices, commands), how it connects, and
    /// the text encoding of its device.
    /// </summary>
    public abstract class DriverBase : IConnectableDevice, IDisposable
    {
        public enum TextAlign
        {
            Left,
            Center,
            Right
        }

        /// <summary>An encoding a driver uses whatever the settings say.</summary>
        protected enum CustomEncoding
        {
            ENC_NONE,
            /// <summary>DOS code page 437, which customer displays of the Latin American market show.</summary>
            ENC_USE_LA_437,
            Windows1252
        }

        protected Encoding defaultEnc;
        protected CustomEncoding customEnc = CustomEncoding.ENC_NONE;
        protected readonly object syncRoot = new object();
        protected readonly ErrorState lastErrorState = new ErrorState();

        static DriverBase() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        protected DriverBase()
        {
            defaultEnc = Encoding.GetEncoding(1252);
        }

        /// <summary>The commands of the device; a new list each time, which subclasses add to.</summary>
        public virtual List<DeviceCommands> SupportedCommands => new List<DeviceCommands>();

        public virtual SerializableDictionary<string, object> GetAttributes() => new SerializableDictionary<string, object>();

        public virtual DeviceInfo[] GetSupportedDevices() => new[] { new DeviceInfo(GetType().Name) };

        /// <summary>Makes the device ready once its line is open.</summary>
        public virtual void Initialize() => lastErrorState.Clear();

        public abstract void Connect(ConnectParametersCollection parameters);

        public abstract void Disconnect();

        public virtual void Dispose()
        {
            try
            {
                Disconnect();
            }
            catch (Exception ex)
            {
                ErrorHandling.LogException(ex, ErrorSeverity.Warning);
            }
        }

        /// <summary>The text cut to the line and aligned in it; "--" is a line of dashes.</summary>
        public static string GetAlignedString(string text, int charsPerLine, TextAlign align)
        {
            text ??= string.Empty;
            if (text == "--")
                return new string('-', Math.Max(charsPerLine, 0));
            switch (align)
            {
                case TextAlign.Center:
                    return Str.AlignCenter(text, charsPerLine);
                case TextAlign.Right:
                    return Str.AlignRight(text, charsPerLine);
                default:
                    return text.Trim(charsPerLine);
            }
        }

        /// <summary>Logs the bytes of a device exchange when <see cref="DriverHelper.DEBUG_DEVICES"/> is set.</summary>
        public static void LogDriverPortMonitorData(byte[] data, bool flag)
        {
            if (DriverHelper.DEBUG_DEVICES && data != null)
                ErrorHandling.LogError((flag ? ">> " : "<< ") + BitConverter.ToString(data), ErrorSeverity.Information);
        }

        protected byte[] GetTextBytes(string text)
        {
            var encoding = customEnc switch
            {
                CustomEncoding.ENC_USE_LA_437 => Encoding.GetEncoding(437),
                CustomEncoding.Windows1252 => Encoding.GetEncoding(1252),
                _ => defaultEnc
            };
            return encoding.GetBytes(text ?? string.Empty);
        }

        /// <summary>Takes the code page of the settings, when they give one.</summary>
        protected void SetEncoding(ConnectParametersCollection parameters)
        {
            var codePage = parameters?[ConnectParameters.Encoding];
            if (codePage != null && Convert.ToInt32(codePage, CultureInfo.InvariantCulture) > 0)
                SetEncoding(Convert.ToInt32(codePage, CultureInfo.InvariantCulture));
        }

        /// <summary>Takes the code page; 866111 (the drivers' name for Russian DOS) is 866.</summary>
        protected void SetEncoding(int codePage) => defaultEnc = Encoding.GetEncoding(codePage == 866111 ? 866 : codePage);
    }

    /// <summary>A driver that talks to its device through a connector of that kind.</summary>
    public abstract class DriverBase<TCon> : DriverBase where TCon : DeviceConnector, new()
    {
        protected TCon Connector { get; } = new TCon();

        /// <summary>Opens the line (the driver has set it up from the parameters) and makes the device ready.</summary>
        public override void Connect(ConnectParametersCollection parameters)
        {
            if (!Connector.IsConnected)
                Connector.Connect();
            Initialize();
        }

        public override void Disconnect()
        {
            if (Connector.IsConnected)
                Connector.Disconnect();
        }

        /// <summary>Fails when the line to the device is not open.</summary>
        public virtual void GetStatus()
        {
            if (Connector.IsConnected)
                return;
            lastErrorState.SetError("BadCommunicationParameters");
            throw new HardwareErrorException(lastErrorState);
        }
    }
}
