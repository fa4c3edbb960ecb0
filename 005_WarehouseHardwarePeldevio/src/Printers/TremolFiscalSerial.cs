using System.Reflection;
using Warehouse.Business;
using Warehouse.Business.Devices;

namespace Warehouse.Hardware.Peldevio.Printers;

/// <summary>
/// A Tremol fiscal printer on a serial port. A command goes out as 02 LEN NBL CMD DATA CS 0A and
/// its answer comes back the same way with six status bytes after the data: LEN is 20h plus the
/// count of the bytes from LEN to DATA, NBL the message number (20h-FFh), CS the XOR of LEN to
/// DATA as two digits (30h + a nibble). The printer answers NAK (15h) to a message it could not
/// read and sends 0Eh while it works. A receipt left open is a warning.
/// </summary>
[Obfuscation(Exclude = false, Feature = "-rename")]
public abstract class TremolFiscalSerial : PeldevioCashReceiptPrinterBase<SerialDeviceConnector>
{
    const byte STX = 0x02, ETX = 0x0A, NAK = 0x15, ReadStatus = 0x20;
    byte number = 0x20;

    public override List<DeviceCommands> SupportedCommands => new()
    {
        DeviceCommands.Status, DeviceCommands.OpenCashReceipt, DeviceCommands.AddItemToReceipt, DeviceCommands.Payment, DeviceCommands.CloseCashReceipt,
        DeviceCommands.OpenNonFiscalReceipt, DeviceCommands.AddNonFiscalTextLine, DeviceCommands.CloseNonFiscal, DeviceCommands.PrintTransferReceipt
    };

    public override void Connect(ConnectParametersCollection parameters)
    {
        if (!Connector.IsConnected)
        {
            Connector.SetPortName(parameters);
            Connector.SetBaudRate(parameters);
            SetPassword(parameters);
            SetEncoding(parameters);
        }
        base.Connect(parameters);
    }

    public override void GetStatus() => SendMessage(ReadStatus);

    protected override void ParseStatus(byte[] statusData)
    {
        base.ParseStatus(statusData);
        foreach (var name in new[] { "FiscalCheckOpen", "NonFiscalCheckOpen" })
        {
            if (!lastErrorState.CheckInformation(name))
                continue;
            lastErrorState.Unset(name);
            lastErrorState.SetWarning(name);
        }
    }

    public override void SendMessage(byte command, params byte[] commandArgs)
    {
        lock (syncRoot)
        {
            number = (byte)(number == 0xFF ? 0x20 : number + 1);
            var body = new List<byte> { (byte)(0x23 + (commandArgs?.Length ?? 0)), number, command };
            body.AddRange(commandArgs ?? Array.Empty<byte>());
            var frame = new[] { STX }.Concat(body).Concat(Checksum(body)).Append(ETX).ToArray();
            Exception failure = null;
            for (var attempt = 0; attempt < Math.Max(1, Connector.MaxSendRetries); attempt++)
            {
                try
                {
                    LogDriverPortMonitorData(frame, true);
                    if (Connector.SendMessage(frame) && ReadAnswer() is { } answer)
                    {
                        receivedArguments = answer[..^6];
                        ParseStatus(answer[^6..]);
                        if (lastErrorState.HasErrors)
                            throw new HardwareErrorException(lastErrorState);
                        return;
                    }
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                {
                    failure = ex;
                }
            }
            lastErrorState.SetError("BadCommunicationParameters");
            throw new HardwareErrorException(lastErrorState, failure ?? new TimeoutException(Translator.GetString("The printer did not take the command.")));
        }
    }

    static byte[] Checksum(IEnumerable<byte> bytes)
    {
        var sum = bytes.Aggregate(0, (x, b) => x ^ b);
        return new[] { (byte)((sum >> 4) + 0x30), (byte)((sum & 0xF) + 0x30) };
    }

    /// <summary>The data and status of the next answer; null when it must be sent again.</summary>
    byte[] ReadAnswer()
    {
        var answer = new List<byte>();
        while (answer.Count < 2 || answer.Count < answer[1] - 0x20 + 4)
        {
            var value = Connector.ReceiveByte();
            if (answer.Count == 0 && value == NAK)
                return null;
            if (answer.Count > 0 || value == STX)
                answer.Add(value);
        }
        var body = answer.GetRange(1, answer.Count - 4);
        if (answer[^1] != ETX || body.Count < 3 + 6 || body[1] != number || !Checksum(body).SequenceEqual(answer.GetRange(answer.Count - 3, 2)))
            return null;
        LogDriverPortMonitorData(answer.ToArray(), false);
        return body.Skip(3).ToArray();
    }
}
