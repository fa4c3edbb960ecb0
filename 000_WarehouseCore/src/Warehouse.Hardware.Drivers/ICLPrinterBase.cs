/*
 * Implements a framed fiscal-printer protocol and maps the receipt jobs onto it. Each job goes
 * through SendMessage, which numbers the command and builds its frame with Frame, Field and
 * Checksum. It writes the frame under syncRoot and reads replies with ReadAnswer until Accept
 * matches the sequence and checksum. Accept stores the data in receivedArguments, and ParseStatus
 * turns the status bytes into lastErrorState. Fiscal calls keep a running balance: OpenFiscal and
 * CloseFiscal zero it, AddItem adds to it, and the parameterless Payment pays it in cash.
 */
using System.Globalization;
using System.Text;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Data;

namespace Warehouse.Hardware.Drivers
{
    /// <summary>
    /// A fiscal printer of the Datecs protocol. A command goes out as 01 LEN SEQ CMD DATA 05 BCC 03
    /// and its answer comes back as 01 LEN SEQ CMD DATA 04 STATUS 05 BCC 03: LEN and CMD are one
    /// byte each (<see cref="FieldWidth"/>; 4 digits in later models), LEN counts the bytes after
    /// 01 up to 05 plus 20h, BCC is the sum of those bytes in 4 digits (each 30h + a nibble), and
    /// <see cref="StatusLength"/> status bytes follow 04. The device sends SYN (16h) while it
    /// works and NAK (15h) for a command it could not read, which is sent again.
    /// </summary>
    public abstract class ICLPrinterBase<TCon> : CashReceiptPrinterBase<TCon> where TCon : DeviceConnector, new()
    {
        const byte NAK = 0x15;

        /// <summary>
        /// Each value is sent as the CMD field through Field, so it is one raw byte or four digit
        /// bytes depending on FieldWidth.
        /// </summary>
        protected enum CommandCodes : byte
        {
            OpenNonFiscal = 38,
            CloseNonFiscal = 39,
            OpenFiscal = 48,
            AddItem = 49,
            Payment = 53,
            PrintTextFiscal = 54,
            CloseFiscal = 56,
            DailyReport = 69,
            Status = 74,
            OpenDrawer = 106
        }

        /// <summary>The status bits: byte, bit, name and whether it is an Error, a Warning or Information.</summary>
        static readonly (int Byte, int Bit, string Name, char Kind)[] statusBits =
        {
            (0, 0x01, "SyntaxError", 'E'), (0, 0x02, "InvalidOperationCode", 'E'), (0, 0x04, "ClockNotSet", 'W'),
            (0, 0x10, "PrintHeadFault", 'E'), (0, 0x20, "GeneralError", 'E'), (0, 0x40, "LidOpen", 'E'),
            (1, 0x01, "SumOverflow", 'E'), (1, 0x02, "CmdNotAllowed", 'E'),
            (2, 0x01, "NoPaper", 'E'), (2, 0x02, "LittlePaper", 'W'), (2, 0x04, "EKL_NoPaper", 'E'),
            (2, 0x08, "FiscalCheckOpen", 'I'), (2, 0x10, "EKL_LittlePaper", 'W'), (2, 0x20, "NonFiscalCheckOpen", 'I'),
            (4, 0x01, "FiscalMemWriteError", 'E'), (4, 0x08, "FiscalMemLowSpace", 'I'), (4, 0x10, "FiscalMemFull", 'E'),
            (4, 0x20, "FiscalMemGeneralError", 'E'), (5, 0x01, "FiscalMemIsReadOnly", 'E'), (5, 0x02, "FiscalMemIsFormatted", 'I'),
            (5, 0x08, "FiscalMode", 'I'), (5, 0x10, "TaxValuesAreSet", 'I'), (5, 0x20, "SerialNumbersAreSet", 'I')
        };

        /// <summary>
        /// Running receipt total in currency units, rounded to 2 decimals after each AddItem. It is
        /// reset to 0 only after OpenFiscal or CloseFiscal succeeds.
        /// </summary>
        protected double balance;
        protected string operatorPassword = string.Empty;
        protected int itemNameCharsPerLine = 32;
        protected string priceDecimalSeparator = ".";
        protected string quantityDecimalSeparator = ".";
        /// <summary>
        /// Upper limits that AddItem clamps each price and quantity to before formatting them into
        /// the command text.
        /// </summary>
        protected double maxItemPrice = 9999999.99;
        protected double maxItemQuantity = 99999.999;
        /// <summary>
        /// Data part of the last accepted answer, with framing and status removed. ReadReport
        /// parses it; it is replaced on every accepted answer.
        /// </summary>
        protected byte[] receivedArguments = Array.Empty<byte>();
        /// <summary>
        /// Joins the fields of command text and splits the fields of report answers, so both
        /// directions use the same separator.
        /// </summary>
        protected string MARKER_DATA_SEPARATOR = ",";
        /// <summary>
        /// Frame sequence number. It cycles through 0x21 to 0x7F and back to 0x20, and Accept
        /// rejects any answer that does not echo the current value.
        /// </summary>
        byte sequence = 0x20;

        /// <summary>
        /// Drivers for models with 4-digit LEN and CMD fields override FieldWidth. Frame and Accept
        /// compute every offset from it, and Accept likewise uses StatusLength to find the status
        /// bytes.
        /// </summary>
        protected virtual int FieldWidth => 1;
        protected virtual int StatusLength => 6;

        protected virtual void ParseStatus(byte[] statusData)
        {
            // The state is cleared first, so flags from an earlier answer never linger.
            lastErrorState.Clear();
            // A status block of the wrong size gives only a warning, so SendMessage treats that
            // answer as a success.
            if (statusData == null || statusData.Length != StatusLength)
            {
                lastErrorState.SetWarning("BadPrinterStatusReceived");
                return;
            }
            foreach (var (index, bit, name, kind) in statusBits)
            {
                // Every set bit is reported, so one answer can carry several errors, warnings and
                // information flags at once.
                if ((statusData[index] & bit) == 0)
                    continue;
                if (kind == 'E')
                    lastErrorState.SetError(name);
                else if (kind == 'W')
                    lastErrorState.SetWarning(name);
                else
                    lastErrorState.SetInformation(name);
            }
        }

        protected void SendMessage(CommandCodes command, params byte[] args) => SendMessage((byte)command, args);

        /// <summary>
        /// Sends the command and waits for its answer: <see cref="receivedArguments"/> gets its data and
        /// the state is read from its status. A device error, or no answer after the retries, throws.
        /// </summary>
        public virtual void SendMessage(byte command, params byte[] commandArgs)
        {
            lock (syncRoot)
            {
                // The number advances once per command, not once per attempt. A retry sends the
                // same frame with the same number, and a late answer to the same command is still
                // accepted.
                sequence = (byte)(sequence >= 0x7F ? 0x20 : sequence + 1);
                var frame = Frame(command, commandArgs ?? Array.Empty<byte>());
                Exception failure = null;
                // At least one attempt is made even when MaxSendRetries is 0 or negative. An
                // attempt fails over to the next one when the write reports false, the device
                // sends NAK, or Accept rejects the answer.
                for (var attempt = 0; attempt < Math.Max(1, Connector.MaxSendRetries); attempt++)
                {
                    try
                    {
                        LogDriverPortMonitorData(frame, true);
                        if (Connector.SendMessage(frame) && ReadAnswer() is { } answer && Accept(answer))
                        {
                            // This throw is not caught by the filter below, so a device error ends
                            // the call at once, without a retry.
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

        byte[] Frame(byte command, byte[] data)
        {
            var frame = new List<byte> { 0x01 };
            // LEN counts itself, SEQ, CMD, the data and the 05 byte, plus 20h. With FieldWidth 1
            // and 3 data bytes: 0x20 + 1 + 1 + 1 + 3 + 1 = 0x27.
            frame.AddRange(Field(0x20 + FieldWidth + 1 + FieldWidth + data.Length + 1));
            frame.Add(sequence);
            frame.AddRange(Field(command));
            frame.AddRange(data);
            frame.Add(0x05);
            // The sum runs from LEN through the 05 byte just added, skipping the leading 01.
            frame.AddRange(Checksum(frame, 1, frame.Count));
            frame.Add(0x03);
            return frame.ToArray();
        }

        byte[] Field(int value) => FieldWidth == 1 ? new[] { (byte)value } : Digits(value);

        /// <summary>
        /// Writes the value as four bytes, from the high nibble to the low one, each 30h plus the
        /// nibble. For example, 0x1A3 becomes 30h 31h 3Ah 33h. Only the low 16 bits are kept.
        /// </summary>
        static byte[] Digits(int value) => new[] { 12, 8, 4, 0 }.Select(shift => (byte)(((value >> shift) & 0xF) + 0x30)).ToArray();

        static byte[] Checksum(IList<byte> bytes, int from, int to)
        {
            var sum = 0;
            for (var i = from; i < to; i++)
                sum += bytes[i];
            return Digits(sum);
        }

        /// <summary>The next answer frame; null when the device asks for the command again (NAK).</summary>
        List<byte> ReadAnswer()
        {
            var answer = new List<byte>();
            while (true)
            {
                var value = Connector.ReceiveByte();
                // NAK counts only before a frame starts. Any other byte before 01, such as SYN, is
                // skipped, so the loop waits through busy signals.
                if (answer.Count == 0 && value == NAK)
                    return null;
                if (answer.Count == 0 && value != 0x01)
                    continue;
                answer.Add(value);
                if (value == 0x03)
                    return answer;
            }
        }

        bool Accept(List<byte> answer)
        {
            // The answer ends with 05, four BCC bytes and 03, so 05 sits 6 bytes from the end. The
            // status bytes come just before it, with 04 before them. With FieldWidth 1,
            // StatusLength 6 and 2 data bytes, there are 19 bytes in all: end = 13, status = 7,
            // and the data is at indexes 4 and 5.
            var end = answer.Count - 6;
            var status = end - StatusLength;
            var data = 2 + 2 * FieldWidth;
            // A frame too short to hold its header before 04, a misplaced marker, an answer to
            // another sequence number, or a bad checksum is rejected. The rejected answer is not
            // logged, and SendMessage tries again.
            if (status - 1 < data || answer[end] != 0x05 || answer[status - 1] != 0x04 || answer[1 + FieldWidth] != sequence ||
                !Checksum(answer, 1, end + 1).SequenceEqual(answer.GetRange(end + 1, 4)))
                return false;
            receivedArguments = answer.GetRange(data, status - 1 - data).ToArray();
            LogDriverPortMonitorData(answer.ToArray(), false);
            ParseStatus(answer.GetRange(status, StatusLength).ToArray());
            return true;
        }

        /// <summary>
        /// Uses no group separator and the given decimal separator. For example, 1234.5 with "F2"
        /// and "," gives "1234,50".
        /// </summary>
        protected static string Format(double value, string format, string decimalSeparator) =>
            value.ToString(format, new NumberFormatInfo { NumberDecimalSeparator = decimalSeparator, NumberGroupSeparator = string.Empty });

        protected void SetPassword(ConnectParametersCollection parameters) => operatorPassword = Convert.ToString(parameters[ConnectParameters.Password], CultureInfo.InvariantCulture);

        /// <summary>
        /// Adds quantity times price, raised by the extra percent. For example, 2.50 × 3 × 1.10 =
        /// 8.25.
        /// </summary>
        protected void IncrementBalance(double quantity, double price, double extraPercent) =>
            balance = Math.Round(balance + price * quantity * (1 + extraPercent / 100), 2, MidpointRounding.AwayFromZero);

        /// <summary>Pays what the receipt comes to, in cash.</summary>
        protected void Payment() => Payment(balance, BasePaymentType.Cash, string.Empty);

        public override void GetStatus() => SendMessage(CommandCodes.Status);

        public override void OpenNonFiscal(bool isKitchenReceipt) => SendMessage(CommandCodes.OpenNonFiscal);

        public override void CloseNonFiscal() => SendMessage(CommandCodes.CloseNonFiscal);

        public override void OpenFiscal()
        {
            // Sends "1", the operator password and "1", joined by MARKER_DATA_SEPARATOR. The
            // balance is zeroed only if the command succeeds.
            SendMessage(CommandCodes.OpenFiscal, GetTextBytes(string.Join(MARKER_DATA_SEPARATOR, "1", operatorPassword, "1")));
            balance = 0;
        }

        public override void AddItem(string itemCode, string itemName, double quantity, string measUnit, double price, double vatPercent, double extraPercent, FiscalPrinterTaxGroup taxGroup)
        {
            price = Math.Min(Math.Round(price, 2, MidpointRounding.AwayFromZero), maxItemPrice);
            // The quantity is kept between 0 and the maximum. The price is capped only from above,
            // so a negative price passes through.
            quantity = Math.Max(Math.Min(Math.Round(quantity, 3, MidpointRounding.AwayFromZero), maxItemQuantity), 0);
            // The item name has its control characters removed and is cut to itemNameCharsPerLine
            // before the tab and the tax letter, the price, '*' and the quantity. The extra
            // percent is appended only when it is not zero.
            var text = new StringBuilder(Str.Trim(Str.FilterControlCharacters(itemName), itemNameCharsPerLine));
            text.Append('\t').Append(TaxGroupToString(taxGroup)).Append(Format(price, "F2", priceDecimalSeparator));
            text.Append('*').Append(Format(quantity, "F3", quantityDecimalSeparator));
            if (!Number.IsZero(extraPercent))
                text.Append(MARKER_DATA_SEPARATOR).Append(Format(extraPercent, "F2", priceDecimalSeparator));
            // The line is added to the balance before it is sent, so a send that throws still
            // leaves the line counted.
            IncrementBalance(quantity, price, extraPercent);
            SendMessage(CommandCodes.AddItem, GetTextBytes(text.ToString()));
        }

        /// <summary>
        /// The info text is cut to the fiscal line width, followed by a tab, the payment letter and
        /// the amount with 2 decimals.
        /// </summary>
        public override void Payment(double amountPaid, BasePaymentType paymentMethod, string info, string currency = "", double exchangeRate = 0) =>
            SendMessage(CommandCodes.Payment, GetTextBytes(Str.Trim(info, FiscalTextCharsPerLine) + "\t" + PaymentTypeToString(paymentMethod) + Format(amountPaid, "F2", priceDecimalSeparator)));

        public override void CloseFiscal()
        {
            SendMessage(CommandCodes.CloseFiscal);
            balance = 0;
        }

        public override void PrintTextFiscal(string text, TextAlign align) =>
            SendMessage(CommandCodes.PrintTextFiscal, GetTextBytes(GetAlignedString(text, FiscalTextCharsPerLine, align)));

        public override void OpenCashDrawer() => SendMessage(CommandCodes.OpenDrawer);

        /// <summary>The X report; without <paramref name="resetOperations"/> the operators' counters are kept ("N").</summary>
        public override void DailyXReport(bool resetOperations, out string closure, out Dictionary<FiscalPrinterTaxGroup, double> amounts)
        {
            // "N" is added when the counters are to be kept. The answer's closure number is read
            // from its first field.
            SendMessage(CommandCodes.DailyReport, GetTextBytes(resetOperations ? "2" : "2N"));
            ReadReport(0, out closure, out amounts);
        }

        public override void DailyZReport(bool resetOperations, out string closure, out Dictionary<FiscalPrinterTaxGroup, double> amounts)
        {
            SendMessage(CommandCodes.DailyReport, GetTextBytes(resetOperations ? "0" : "0N"));
            ReadReport(0, out closure, out amounts);
        }

        /// <summary>Reads a report answer: the closure number at field <paramref name="first"/>, then the totals of the tax groups.</summary>
        protected void ReadReport(int first, out string closure, out Dictionary<FiscalPrinterTaxGroup, double> amounts)
        {
            var fields = defaultEnc.GetString(receivedArguments).Split(MARKER_DATA_SEPARATOR);
            closure = fields.Length > first ? fields[first] : string.Empty;
            amounts = new Dictionary<FiscalPrinterTaxGroup, double>();
            // The fields after the closure number go, in order, to tax group 0 up to Exempted.
            // Extra fields are ignored, and a field that does not parse leaves its group out. For
            // example, "123,10.00,5.50" gives closure "123", group 0 = 10.00 and group 1 = 5.50.
            for (var i = first + 1; i < fields.Length && i - first - 1 <= (int)FiscalPrinterTaxGroup.Exempted; i++)
                if (double.TryParse(fields[i].Replace(priceDecimalSeparator, "."), NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
                    amounts[(FiscalPrinterTaxGroup)(i - first - 1)] = amount;
        }

        /// <summary>The tax letter of the group: А, Б, В, Г, Д, Е.</summary>
        protected virtual string TaxGroupToString(FiscalPrinterTaxGroup group)
        {
            // Groups from GroupA onward count from GroupA, and lower groups use their own value,
            // so both ranges index the same six letters. An index of 6 or more throws
            // IndexOutOfRangeException.
            var index = group >= FiscalPrinterTaxGroup.GroupA ? group - FiscalPrinterTaxGroup.GroupA : (int)group;
            return "АБВГДЕ"[index].ToString();
        }

        /// <summary>
        /// Each payment type maps to the letter the device expects, and any type not listed falls
        /// back to "I".
        /// </summary>
        protected virtual string PaymentTypeToString(BasePaymentType paymentMethod) => paymentMethod switch
        {
            BasePaymentType.Cash => "P",
            BasePaymentType.OnCredit or BasePaymentType.Transfer => "N",
            BasePaymentType.Check => "C",
            BasePaymentType.Card or BasePaymentType.Terminal or BasePaymentType.CreditCardNR or BasePaymentType.NonCash => "D",
            _ => "I"
        };
    }
}
