namespace Warehouse.Business.Devices
{
    /// <summary>The line to a device (serial port, network, print queue...): sends bytes and reads the answer.</summary>
    public abstract class DeviceConnector
    {
        /// <summary>How many times a driver sends a message the device did not take or answer.</summary>
        public int MaxSendRetries { get; set; } = 3;

        public abstract bool IsConnected { get; }
        public abstract void Connect();
        public abstract void Disconnect();

        /// <summary>Sends the bytes; false when the device did not take them.</summary>
        public abstract bool SendMessage(params byte[] message);

        /// <summary>The next byte from the device; TimeoutException when none comes within <see cref="ReadTimeout"/>.</summary>
        public abstract byte ReceiveByte();

        public abstract int BytesToRead { get; }

        /// <summary>Milliseconds to wait for a byte.</summary>
        public abstract int ReadTimeout { get; set; }
    }

    /// <summary>A line to no device, for drivers whose output goes elsewhere (the print server writes to the internal log).</summary>
    public class EmptyDeviceConnector : DeviceConnector
    {
        bool connected = true;

        public override bool IsConnected => connected;
        public override void Connect() => connected = true;
        public override void Disconnect() => connected = false;
        public override bool SendMessage(params byte[] message) => connected;
        public override byte ReceiveByte() => throw new TimeoutException(Translator.GetString("Nothing answers on an empty connection."));
        public override int BytesToRead => 0;
        public override int ReadTimeout { get; set; }
    }
}
