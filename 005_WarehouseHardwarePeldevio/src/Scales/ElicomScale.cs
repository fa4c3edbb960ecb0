/*
 * Reads the weight from a serial scale. Connect sets port name, baud rate, no parity, one stop bit
 * and text encoding, but only while the connector is closed. GetWeight sends a one-byte request
 * through SendMessage. SendMessage retries the send and, for a non-zero answer length, has
 * ReceiveMessage collect that many reply bytes into receivedMessage. GetWeight parses that reply
 * while still holding syncRoot, so no other caller can replace receivedMessage between send and
 * parse.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Data;
using Warehouse.Hardware.Drivers;

namespace Warehouse.Hardware.Peldevio.Scales
{
    [ValtaTro.Addins.Extension("/Warehouse/Business/Drivers")]
    public class ElicomScale : ElectronicScaleBase<SerialDeviceConnector>
    {
        /// <summary>
        /// Pause in milliseconds between failed send attempts.
        /// </summary>
        protected const int MSG_SEND_RETRY_WAIT = 50;

        /// <summary>
        /// A single receive timeout ends the read, because the counter goes back to 0 after every
        /// byte received.
        /// </summary>
        protected const int MSG_RECEIVE_RETRIES = 1;
        protected const int MSG_RECEIVE_RETRY_WAIT = 50;

        private List<DeviceCommands> deviceCommands;

        /// <summary>
        /// Last reply stored by SendMessage. It is only reliable while the caller still holds
        /// syncRoot.
        /// </summary>
        private byte[] receivedMessage;

        /// <summary>
        /// Defaults of 9600 baud and code page 1251 feed the port settings that Connect applies
        /// through SetBaudRate and SetEncoding.
        /// </summary>
        public override SerializableDictionary<string, object> GetAttributes()
        {
            SerializableDictionary<string, object> values = new SerializableDictionary<string, object>();

            values.Add("USES_SERIAL_PORT", true);
            values.Add("DEFAULT_BAUD_RATE", 9600);
            values.Add("USES_BAUD_RATE", true);
            values.Add("USES_ENCODING", true);
            values.Add("DEFAULT_ENCODING", 1251);


            return values;
        }

        public override DeviceInfo[] GetSupportedDevices()
        {
            return new DeviceInfo[]
            {
                new DeviceInfo
                (
                    "Elicom",
                    "Elicom EVL"
                ),
            };
        }

        /// <summary>
        /// Built once from the base list plus weighing, then the same list is returned on later
        /// reads.
        /// </summary>
        public override List<DeviceCommands> SupportedCommands
        {
            get
            {
                if (deviceCommands != null)
                    return deviceCommands;

                deviceCommands = base.SupportedCommands;
                deviceCommands.Add(DeviceCommands.ItemWeigh);

                return deviceCommands;
            }
        }

        public override void Initialize()
        {
        }

        public override void Connect(ConnectParametersCollection parameters)
        {
            // Settings reach only a closed connector, so new parameters do not change an already
            // open port.
            if (!Connector.IsConnected)
            {
                Connector.SetBaudRate(parameters);
                Connector.SetPortName(parameters);
                Connector.Parity = Parity.None;
                Connector.StopBits = StopBits.One;
                SetEncoding(parameters);
            }

            base.Connect(parameters);
        }

        /// <summary>
        /// An answer length of 0 sends without reading any reply.
        /// </summary>
        protected void SendMessage(params byte[] packedCommand)
        {
            DriverBase.LogDriverPortMonitorData(packedCommand, true);
            SendMessage(0, packedCommand);
        }

        protected void SendMessage(int answerLen, params byte[] packedCommand)
        {
            // The lock is reentrant for the same thread, so GetWeight can already hold it when it
            // calls here.
            lock (syncRoot)
            {
                lastErrorState.Clear();

                // Makes up to MaxSendRetries attempts, reconnecting when needed. A false send
                // result, a short reply reported by ReceiveMessage or a timeout leads to a 50 ms
                // pause and another attempt, while other exceptions leave at once. With
                // MaxSendRetries of 0 the error is raised without sending.
                for (int retry = 0; retry < Connector.MaxSendRetries; retry++)
                {
                    if (!Connector.IsConnected)
                        Connector.Connect();

                    try
                    {
                        DriverBase.LogDriverPortMonitorData(packedCommand, true);

                        if (Connector.SendMessage(packedCommand))
                        {
                            if (answerLen == 0)
                                return;

                            receivedMessage = ReceiveMessage(answerLen);
                            return;
                        }
                    }
                    catch (CommandNotAcknowledgedException)
                    {
                    }
                    catch (TimeoutException)
                    {
                        //do not log error come on retry
                    }

                    System.Threading.Thread.Sleep(MSG_SEND_RETRY_WAIT);
                }
            }

            // Reached only after every attempt has failed.
            lastErrorState.SetError("ElectronicScaleDisconnected");
            throw new HardwareErrorException(lastErrorState);
        }

        /// <summary>
        /// Reads one byte at a time until answerLen bytes have arrived, leaving any extra bytes
        /// unread. A timeout or access error waits 50 ms and ends the read. Too few bytes throws
        /// CommandNotAcknowledgedException, which SendMessage turns into a new send.
        /// </summary>
        private byte[] ReceiveMessage(int answerLen)
        {
            List<byte> tmpAnswer = new List<byte>();
            int retry = 0;

            while (retry < MSG_RECEIVE_RETRIES)
            {
                try
                {
                    byte miscAnswer = Connector.ReceiveByte();

                    retry = 0;
                    tmpAnswer.Add(miscAnswer);
                }
                catch (TimeoutException)
                {
                    System.Threading.Thread.Sleep(MSG_RECEIVE_RETRY_WAIT);
                    retry++;
                }
                catch (UnauthorizedAccessException)
                {
                    System.Threading.Thread.Sleep(MSG_RECEIVE_RETRY_WAIT);
                    retry++;
                }

                if (tmpAnswer.Count >= answerLen)
                    break;
            }

            if (tmpAnswer.Count < answerLen)
                throw new CommandNotAcknowledgedException("Unable to receive acknoledgement from scale");

            return tmpAnswer.ToArray();
        }

        public override void GetWeight(out double weight)

        {
            try
            {
                // The request is the single byte 170, and the reply must be 4 bytes long.
                List<byte> command = new List<byte>
                {
                    170
                };

                lock (syncRoot)
                {
                    SendMessage(4, command.ToArray());

                    // The hex digits of the reply are read as a decimal number. Example: 00 12 34
                    // plus a final byte gives "001234" once the last two characters go, then 1234
                    // / 1000 = 1.234. A byte holding a hex letter makes double.Parse throw.
                    string wieghString = BitConverter.ToString(receivedMessage).Replace("-", "");
                    wieghString = wieghString.Remove(wieghString.Length - 2, 2); // remove check sum

                    weight = double.Parse(wieghString) / 1000;
                }
            }
            catch (Exception ex)
            {
                // Logs every failure, then rethrows a HardwareErrorException unchanged and wraps
                // any other exception in one.
                ErrorHandling.LogException(ex);

                throw ex as HardwareErrorException ?? new HardwareErrorException(ex);
            }
        }
    }
}
