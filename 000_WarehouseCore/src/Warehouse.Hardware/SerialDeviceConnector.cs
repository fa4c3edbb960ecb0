/*
 * Wraps one SerialPort whose name, baud rate, parity and stop bits are set here before Connect
 * opens it. SendMessage opens the port on demand and reports a write timeout or IO error as false.
 * ReceiveByte returns one byte, waiting up to ReadTimeout.
 */
using System.Globalization;
using System.IO.Ports;
using Warehouse.Business;
using Warehouse.Business.Devices;

namespace Warehouse.Hardware
{
    /// <summary>A device on a serial port (a pseudo-terminal does too).</summary>
    public class SerialDeviceConnector : DeviceConnector
    {
        /// <summary>
        /// By default reads wait 1 s and writes wait 3 s. With no handshake, bytes go out whether
        /// or not the device signals it is ready.
        /// </summary>
        readonly SerialPort port = new SerialPort { ReadTimeout = 1000, WriteTimeout = 3000, Handshake = Handshake.None };

        public void SetPortName(ConnectParametersCollection parameters) => port.PortName = Convert.ToString(parameters[ConnectParameters.SerialPortName], CultureInfo.InvariantCulture);

        public void SetBaudRate(ConnectParametersCollection parameters)
        {
            var baudRate = parameters[ConnectParameters.BaudRate];
            // A missing, zero or negative baud rate keeps the port's current rate, which is 9600
            // unless set before.
            if (baudRate != null && Convert.ToInt32(baudRate, CultureInfo.InvariantCulture) > 0)
                port.BaudRate = Convert.ToInt32(baudRate, CultureInfo.InvariantCulture);
        }

        public Parity Parity { get => port.Parity; set => port.Parity = value; }
        public StopBits StopBits { get => port.StopBits; set => port.StopBits = value; }

        public override bool IsConnected => port.IsOpen;

        public override void Connect()
        {
            try
            {
                port.Open();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException)
            {
                // Open failures (no such port, no permission, a bad name, or a port already open)
                // all become a ConnectFailedException naming the port.
                throw new ConnectFailedException(string.Format(Translator.GetString("The serial port {0} could not be opened."), port.PortName), ex);
            }
        }

        public override void Disconnect() => port.Close();

        public override bool SendMessage(params byte[] message)
        {
            // A failure to open here still throws ConnectFailedException rather than returning
            // false.
            if (!port.IsOpen)
                Connect();
            try
            {
                port.Write(message, 0, message.Length);
                return true;
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException)
            {
                // A write that times out or fails gives false, and the port stays open.
                return false;
            }
        }

        public override byte ReceiveByte()
        {
            // SerialPort.ReadByte itself throws TimeoutException when nothing arrives within
            // ReadTimeout. A -1 is also turned into a timeout.
            var value = port.ReadByte();
            return value < 0 ? throw new TimeoutException() : (byte)value;
        }

        /// <summary>
        /// Returns 0 while closed, because asking a closed SerialPort for BytesToRead throws.
        /// </summary>
        public override int BytesToRead => port.IsOpen ? port.BytesToRead : 0;

        public override int ReadTimeout { get => port.ReadTimeout; set => port.ReadTimeout = value; }
    }
}
