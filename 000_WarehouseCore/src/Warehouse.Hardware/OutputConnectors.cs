using System.Diagnostics;
using System.Globalization;
using Warehouse.Business;
using Warehouse.Business.Devices;

namespace Warehouse.Hardware
{
    /// <summary>A line that only takes bytes: nothing is ever read back from it.</summary>
    public abstract class OutputDeviceConnector : DeviceConnector
    {
        public override byte ReceiveByte() => throw new TimeoutException(Translator.GetString("This device sends nothing back."));
        public override int BytesToRead => 0;
        public override int ReadTimeout { get; set; }
    }

    /// <summary>
    /// A printer of the system's print queue: the bytes of a job are kept and go out as one raw job
    /// (CUPS "lp -o raw") on <see cref="Flush"/> or when the printer is let go.
    /// </summary>
    public class RawPrinterConnector : OutputDeviceConnector
    {
        readonly MemoryStream job = new MemoryStream();
        string printerName = string.Empty;
        bool connected;

        public void setPrinterName(ConnectParametersCollection parameters) => printerName = Convert.ToString(parameters[ConnectParameters.PrinterName], CultureInfo.InvariantCulture);

        public override bool IsConnected => connected;

        public override void Connect()
        {
            if (string.IsNullOrWhiteSpace(printerName))
                throw new ConnectFailedException(Translator.GetString("No printer of the system is chosen."));
            connected = true;
        }

        public override void Disconnect()
        {
            Flush();
            connected = false;
        }

        public override bool SendMessage(params byte[] message)
        {
            if (connected)
                job.Write(message, 0, message.Length);
            return connected;
        }

        /// <summary>Sends what was written since the last job as one raw job.</summary>
        public void Flush()
        {
            if (job.Length == 0)
                return;
            var info = new ProcessStartInfo("lp", new[] { "-d", printerName, "-o", "raw" }) { RedirectStandardInput = true, RedirectStandardError = true };
            try
            {
                using var lp = Process.Start(info);
                job.Position = 0;
                job.CopyTo(lp.StandardInput.BaseStream);
                lp.StandardInput.Close();
                var error = lp.StandardError.ReadToEnd();
                lp.WaitForExit();
                if (lp.ExitCode != 0)
                    throw new IOException(error.Trim());
            }
            catch (Exception ex) when (ex is IOException || ex is System.ComponentModel.Win32Exception)
            {
                throw new HardwareErrorException(new ErrorState("GeneralError", HardwareErrorSeverity.Error),
                    new IOException(string.Format(Translator.GetString("The print queue {0} did not take the job: {1}"), printerName, ex.Message), ex));
            }
            finally
            {
                job.SetLength(0);
            }
        }
    }

    /// <summary>A printer on a Linux /dev/usb/lpN file.</summary>
    public class DevUsbLpConnector : OutputDeviceConnector
    {
        string devName = string.Empty;
        FileStream file;

        public void SetDevName(ConnectParametersCollection parameters) => devName = Convert.ToString(parameters[ConnectParameters.DevName], CultureInfo.InvariantCulture);

        public override bool IsConnected => file != null;

        public override void Connect()
        {
            try
            {
                file = Open(devName);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                throw new ConnectFailedException(string.Format(Translator.GetString("The printer {0} could not be opened."), devName), ex);
            }
        }

        /// <summary>The stream the bytes go to: the device, which must be there.</summary>
        protected virtual FileStream Open(string path) => new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);

        public override void Disconnect()
        {
            file?.Dispose();
            file = null;
        }

        public override bool SendMessage(params byte[] message)
        {
            if (file == null)
                Connect();
            try
            {
                file.Write(message, 0, message.Length);
                file.Flush();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    /// <summary>A device on a serial port the browser opens (Web Serial): the bytes wait here until the browser takes them.</summary>
    public class WebSerialDeviceConnector : OutputDeviceConnector
    {
        readonly MemoryStream output = new MemoryStream();
        bool connected;

        public int BaudRate { get; private set; } = 9600;

        public void SetBaudRate(ConnectParametersCollection parameters)
        {
            var baudRate = parameters[ConnectParameters.BaudRate];
            if (baudRate != null && Convert.ToInt32(baudRate, CultureInfo.InvariantCulture) > 0)
                BaudRate = Convert.ToInt32(baudRate, CultureInfo.InvariantCulture);
        }

        public override bool IsConnected => connected;
        public override void Connect() => connected = true;
        public override void Disconnect() => connected = false;

        public override bool SendMessage(params byte[] message)
        {
            lock (output)
                output.Write(message, 0, message.Length);
            return true;
        }

        /// <summary>The bytes written since the browser last took them.</summary>
        public byte[] TakeBytes()
        {
            lock (output)
            {
                var bytes = output.ToArray();
                output.SetLength(0);
                return bytes;
            }
        }
    }
}
