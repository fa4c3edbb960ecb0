/*
 * Talks to a device over a single TCP connection. The address and port come from the connect
 * parameters. Connect opens the socket with a bounded wait, and SendMessage and ReceiveByte reuse
 * the stream it opened. With AutoDisconnect, a one-shot timer closes the connection after
 * IdleTimeout, and each successful write or read pushes that timer back. SendMessage reconnects
 * when the link is down. Disconnect clears client, stream and timer together, so a null stream
 * means there is no connection.
 */
using System.Globalization;
using System.Net.Sockets;
using Warehouse.Business;
using Warehouse.Business.Devices;

namespace Warehouse.Hardware
{
    /// <summary>
    /// A device on the network (TCP). With <see cref="AutoDisconnect"/> the connection is closed
    /// after <see cref="IdleTimeout"/> without traffic, and opened again for the next message.
    /// </summary>
    public class EthernetDeviceConnector : DeviceConnector
    {
        TcpClient client;
        NetworkStream stream;
        Timer idleTimer;
        string address = string.Empty;
        int port;
        /// <summary>
        /// Milliseconds a read waits for a byte. It is kept here so that a stream opened later gets
        /// the value set before it.
        /// </summary>
        int readTimeout = 1000;

        public void SetNetworkAddress(ConnectParametersCollection parameters) => address = Convert.ToString(parameters[ConnectParameters.NetworkAddress], CultureInfo.InvariantCulture);

        /// <summary>
        /// A missing port parameter becomes port 0.
        /// </summary>
        public void SetNetworkPort(ConnectParametersCollection parameters) => port = Convert.ToInt32(parameters[ConnectParameters.NetworkPort] ?? 0, CultureInfo.InvariantCulture);

        public bool AutoDisconnect { get; set; } = true;

        public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(30);

        public override bool IsConnected => client?.Connected == true;

        public override void Connect()
        {
            // Drops any earlier socket and timer first, so a reconnect leaves neither behind.
            Disconnect();
            var newClient = new TcpClient { NoDelay = true };
            try
            {
                // The connect wait is the read timeout, but never less than 1000 ms: with
                // readTimeout 200 it still waits 1000 ms. A refused connection throws out of Wait
                // and is wrapped the same way as a timeout.
                if (!newClient.ConnectAsync(address, port).Wait(Math.Max(readTimeout, 1000)))
                    throw new TimeoutException();
            }
            catch (Exception ex)
            {
                // The half-made client is disposed before any field changes, so a failed connect
                // leaves the connector disconnected.
                newClient.Dispose();
                throw new ConnectFailedException(string.Format(Translator.GetString("The device at {0}:{1} does not answer."), address, port), ex);
            }
            client = newClient;
            stream = client.GetStream();
            stream.ReadTimeout = readTimeout;
            // One-shot timer: it fires once after IdleTimeout and is rearmed by each send and each
            // read.
            if (AutoDisconnect)
                idleTimer = new Timer(_ => Disconnect(), null, IdleTimeout, Timeout.InfiniteTimeSpan);
        }

        public override void Disconnect()
        {
            idleTimer?.Dispose();
            idleTimer = null;
            client?.Dispose();
            client = null;
            stream = null;
        }

        public override bool SendMessage(params byte[] message)
        {
            if (!IsConnected)
                Connect();
            try
            {
                stream.Write(message, 0, message.Length);
                // Moves the idle close a full IdleTimeout past this write.
                idleTimer?.Change(IdleTimeout, Timeout.InfiniteTimeSpan);
                return true;
            }
            catch (IOException)
            {
                // A broken write drops the connection so the next send reconnects. The caller gets
                // false rather than an exception.
                Disconnect();
                return false;
            }
        }

        public override byte ReceiveByte()
        {
            int value;
            try
            {
                // With no stream (never connected, or closed by the idle timer), this reports a
                // timeout instead of reconnecting.
                value = (stream ?? throw new TimeoutException()).ReadByte();
            }
            catch (IOException ex) when (ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut })
            {
                // Only a timed-out socket read becomes a TimeoutException. Other IO errors pass on
                // unchanged.
                throw new TimeoutException(Translator.GetString("The device did not answer in time."), ex);
            }
            // ReadByte gives -1 when the peer closed the connection. The connector then drops its
            // side, so the next send opens a fresh connection.
            if (value < 0)
            {
                Disconnect();
                throw new IOException(Translator.GetString("The device closed the connection."));
            }
            idleTimer?.Change(IdleTimeout, Timeout.InfiniteTimeSpan);
            return (byte)value;
        }

        /// <summary>
        /// Bytes already received and waiting; 0 when there is no client.
        /// </summary>
        public override int BytesToRead => client?.Available ?? 0;

        public override int ReadTimeout
        {
            get => readTimeout;
            set
            {
                // Stored even without a stream, so Connect applies it to the next one.
                readTimeout = value;
                if (stream != null)
                    stream.ReadTimeout = value;
            }
        }
    }
}
