/*
 * Collects a receipt in memory and turns it into separator-delimited text commands, each prefixed
 * with the logical address, and passes every finished command to InternalLogEntry.AddNew. The
 * setters, GetPaymentName, Payment and the item methods fill the shared ReceiptContent and the
 * running Balance as a sale proceeds. CloseNonFiscal or CloseFiscal then builds one command from
 * that state and resets part of it. A non-fiscal receipt uses one of two layouts: a key-value list
 * when PrintKeyValueNonFiscal was called since the last close, otherwise partner, operator,
 * location, kitchen flag, item lines and total. Connect must run first, because the address it
 * parses is used by both close methods.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Data;
using Warehouse.Hardware.Drivers;
using Warehouse.Hardware.Peldevio.Printers;

namespace Warehouse.Hardware.Peldevio
{
    [System.Reflection.Obfuscation(Exclude=false, Feature = "-rename")]
    [ValtaTro.Addins.Extension("/Warehouse/Business/Drivers")]
    public class PrintServerPrinterDriver : CashReceiptPrinterBase<EmptyDeviceConnector>, IAddinDriver
    {
        /// <summary>
        /// Byte 0x01 goes before every field. The item and non-fiscal records also put it right
        /// before the closing CRLF, so a record ends with the separator and then the line break.
        /// </summary>
        private readonly string printSeparator = "\x0001";
        /// <summary>
        /// Ends each record of a non-fiscal command. The FR command built by CloseFiscal has no
        /// line break and ends with a separator instead.
        /// </summary>
        private readonly string printNewLine = "\r\n";

        /// <summary>
        /// Receipt under construction, filled by the setters and item methods and read by both
        /// close methods. CloseNonFiscal clears only its item lines and key-value pairs.
        /// </summary>
        private readonly ReceiptContent receipt = new ReceiptContent(false);

        /// <summary>
        /// Built once on first read from the base list plus this driver's commands. Later reads
        /// return the same list object, so the additions are not repeated.
        /// </summary>
        public override List<DeviceCommands> SupportedCommands
        {
            get
            {
                if (deviceCommands != null)
                    return deviceCommands;

                deviceCommands = base.SupportedCommands;
                deviceCommands.Add(DeviceCommands.ItemsGroupSelfItemNotFoundSale);
                deviceCommands.Add(DeviceCommands.ItemsGroupSelfItemSale);
                deviceCommands.Add(DeviceCommands.ItemSelfCancelationMode);
                deviceCommands.Add(DeviceCommands.ItemsGroupSelfCancelationMode);
                deviceCommands.Add(DeviceCommands.ItemsPack);
                deviceCommands.Add(DeviceCommands.ItemsSelfPack);
                deviceCommands.Add(DeviceCommands.ItemGroupsSelfPack);
                deviceCommands.Add(DeviceCommands.ItemInfoSelf);
                deviceCommands.Add(DeviceCommands.ItemInfoSelfPack);
                deviceCommands.Add(DeviceCommands.ItemInfoWithQuantity);
                deviceCommands.Add(DeviceCommands.ItemGroupSelfItemSaleDecimalQuantity);
                deviceCommands.Add(DeviceCommands.ItemsCancel);
                deviceCommands.Add(DeviceCommands.CloseFiscal);
                deviceCommands.Add(DeviceCommands.CloseNonFiscal);
                deviceCommands.Add(DeviceCommands.RepeatDocument);

                return deviceCommands;
            }
        }

        private List<DeviceCommands> deviceCommands;

        /// <summary>
        /// Set by OpenNonFiscal and read by CloseNonFiscal for the CN field. No close method resets
        /// it.
        /// </summary>
        protected bool KitchenReceipt = false;

        /// <summary>
        /// Running total for the current receipt, rounded after each addition. It is printed as the
        /// TN total of a non-fiscal receipt and zeroed by both close methods.
        /// </summary>
        protected double Balance;

        /// <summary>
        /// While true, CloseNonFiscal writes the KV layout instead of the item receipt.
        /// CloseNonFiscal clears it.
        /// </summary>
        private bool hasKeyValues;

        /// <summary>
        /// The logical address declared here, with default "1", is the value Connect later parses.
        /// </summary>
        public override SerializableDictionary<string, object> GetAttributes()
        {
            SerializableDictionary<string, object> values = new SerializableDictionary<string, object>();
            values.Add("USES_LOGICAL_ADDRESS", true);
            values.Add("DEFAULT_LOGICAL_ADDRESS", "1");
            values.Add("HAS_FISCAL_MEMORY", false);

            return values;
        }

        public override DeviceInfo[] GetSupportedDevices()
        {
            return new DeviceInfo[]
                                   {
                                       new DeviceInfo("SyneVik", "Print Server"),
                                   };
        }

        public override void Connect(ConnectParametersCollection parameters)
        {
            // The address must parse as an integer. For example, "1" gives the prefix
            // PrintServer-Server01 and 12 gives PrintServer-Server012, while text such as "A"
            // throws HardwareErrorException before anything is initialized.
            if (!int.TryParse((string)parameters[ConnectParameters.LogicalAddress], out int logicalAddress))
                throw new HardwareErrorException(new Exception());

            LogicalAddress = logicalAddress;

            // Initialize runs with the address already stored, and before base.Connect.
            Initialize();

            base.Connect(parameters);
        }

        public override void GetStatus()
        {
        }

        private int LogicalAddress { get; set; }

        public override void PrintTitleNonFiscal(string text)
        {
        }

        public override void PrintTextFiscal(string text)
        {
        }

        /// <summary>
        /// Only queues the pair, and the separator argument is not used. Queuing any pair switches
        /// this receipt to the KV layout, where each pair becomes a KVP record.
        /// </summary>
        public override void PrintKeyValueNonFiscal(string key, string value, string separator)
        {
            receipt.keyValues.Add(new KeyValuePair<string, string>(key, value));
            hasKeyValues = true;
        }

        /// <summary>
        /// Besides returning the enum name, stores the method's numeric value on the receipt, which
        /// CloseFiscal prints.
        /// </summary>
        public override void GetPaymentName(BasePaymentType method, out string value)
        {
            receipt.PaymentMethod = (int)method;

            value = method.ToString();
        }

        public override void SetReceiptCode(string code)
        {
            receipt.ReceiptCode = code;
        }

        public override void SetOperator(string @operator)
        {
            receipt.Operator = @operator;
        }

        public override void SetPartner(Partner partner)
        {
            receipt.Partner = partner;
        }

        public override void SetLocation(string location)
        {
            receipt.Location = location;
        }

        /// <summary>
        /// Only records the kitchen flag, which selects the CN value at close.
        /// </summary>
        public override void OpenNonFiscal(bool isKitchenReceipt)
        {
            KitchenReceipt = isKitchenReceipt;
        }

        public override void AddItemNonFiscal(string itemCode, string itemName, double quantity, string measUnit, double price, double vatPercent, double extraPercent, long itemGroupId, FiscalPrinterTaxGroup taxGroup, string[] modifiers)
        {
            // Passes an old quantity of 0; AddModifiedItemNonFiscal reads neither the old quantity
            // nor the old modifiers.
            AddModifiedItemNonFiscal(itemCode, itemName, 0, quantity, measUnit, price, vatPercent, extraPercent, taxGroup, modifiers, modifiers);
        }

        public override void AddModifiedItemNonFiscal(string itemCode, string itemName, double oldQuantity, double quantity, string measUnit, double price, double vatPercent, double extraPercent, FiscalPrinterTaxGroup taxGroup, string[] oldModifiers, string[] modifiers)
        {
            // The printed name and group code come from the cached item found by itemCode, not
            // from the itemName argument. VAT, extra percent, unit and tax group are not printed.
            Item item = Item.Cache.GetByCode(itemCode);
            string ingredients = "";
            int count = 0;

            // The first modifier loses every "> " and each later one has every ">" turned into a
            // comma, all appended in order. For ["> Cheese", "> Ham"] the result is "Cheese" and
            // then "Cheese, Ham".
            foreach (string str in modifiers)
            {
                if (count == 0)
                {
                    ingredients += str.Replace("> ", "");
                    count = 1;
                }
                else
                {
                    ingredients += str.Replace(">", ",");
                }
            }

            StringBuilder receiptLine = new StringBuilder();

            // Item record holds IN, name, ingredients, quantity, price and group code. A single
            // space stands in for empty ingredients so that field is never blank. Numbers use the
            // current culture's default formatting.
            receiptLine.AppendFormat("IN{0}{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}",
                printSeparator,
                item.Name2,
                string.IsNullOrEmpty(ingredients) ? " " : ingredients,
                quantity,
                price,
                ItemsGroup.Cache.GetById(Item.Cache.GetByCode(itemCode).GroupId).Code,
                printNewLine
                );

            receipt.ItemList.Add(receiptLine.ToString());

            // Example: price 2.5 and quantity 3 add 7.5 to Balance through Currency.Round.
            Balance = Currency.Round(Balance + (price * quantity));
        }

        public override void CloseNonFiscal()
        {
            StringBuilder receiptCommand = new StringBuilder();

            // KV layout: a header with the name of the partner whose id is 1, then one KVP record
            // per queued pair in the order added. Operator, location, items and total are left
            // out.
            if (hasKeyValues)
            {
                receiptCommand.AppendFormat("PrintServer-Server0{0}:KV{1}{2}{1}{3}",
                    LogicalAddress,
                    printSeparator,
                    Partner.Cache.GetById(1).Name,
                    printNewLine);

                foreach (var keyValuePair in receipt.keyValues)
                {
                    receiptCommand.AppendFormat("KVP{0}{1}{0}{2}{0}{3}",
                        printSeparator,
                        keyValuePair.Key,
                        keyValuePair.Value,
                        printNewLine);
                }
            }
            else
            {
                // This header reads the partner stored by SetPartner, so that must have been
                // called before closing.
                receiptCommand.AppendFormat("PrintServer-Server0{0}:PN{1}{2}{1}{3}",
                    LogicalAddress,
                    printSeparator,
                    receipt.Partner.Name2,
                    printNewLine);
                receiptCommand.AppendFormat("UN{0}{1}{0}{2}",
                    printSeparator,
                    receipt.Operator,
                    printNewLine);
                receiptCommand.AppendFormat("ON{0}{1}{0}{2}",
                    printSeparator,
                    receipt.Location,
                    printNewLine);
                // CN is "False" for a kitchen receipt and "True" otherwise.
                receiptCommand.AppendFormat("CN{0}{1}{0}{2}",
                    printSeparator,
                    KitchenReceipt ? "False" : "True",
                    printNewLine);

                // With PrintTotalOnly the item lines are dropped, but TN still shows the full
                // Balance summed as the items were added.
                if (!PrintTotalOnly)
                {
                    foreach (string receiptLine in receipt.ItemList)
                    {
                        receiptCommand.Append(receiptLine);
                    }
                }

                receiptCommand.AppendFormat("TN{0}{1}{0}{2}",
                    printSeparator,
                    Balance,
                    printNewLine);
            }

            InternalLogEntry.AddNew(receiptCommand.ToString());

            // Only the per-receipt total, items and pairs are reset. Receipt code, operator,
            // partner, location, payment and kitchen flag stay until they are set again.
            Balance = 0;
            receipt.ItemList.Clear();  
            receipt.keyValues.Clear();
            hasKeyValues = false;
        }

        public override void OpenFiscal()
        {
            receipt.IsFiscal = true;
        }

        public override void AddItem(string itemCode, string itemName, double quantity, string measUnit, double price, double vatPercent, double extraPercent, FiscalPrinterTaxGroup taxGroup)
        {
            // Fiscal items only add to Balance; no item line is stored.
            Balance = Currency.Round(Balance + (price * quantity));
        }

        /// <summary>
        /// Adds a line total plus a percentage surcharge, rounded to 2 places with halves away from
        /// zero. Example: quantity 2, price 10 and extra 5 give 20 + 1, so Balance rises by 21.
        /// </summary>
        protected void IncrementBalance(double quantity, double price, double extraPercent)
        {
            double itemTotal = price * quantity;
            Balance = Math.Round(Balance + itemTotal + (itemTotal * (extraPercent / 100)), 2, MidpointRounding.AwayFromZero);
        }

        protected void Payment()
        {
            // Pays the whole current Balance in cash, with no info or currency.
            Payment(Balance, BasePaymentType.Cash, string.Empty, "", 0);
        }

        public override void Payment(double amountPaid, BasePaymentType paymentMethod, string info, string currency = "", double exchangeRate = 0)
        {
            // Only records method and amount on the receipt. Info, currency and exchange rate are
            // not used.
            receipt.PaymentMethod = (int)paymentMethod;
            receipt.AmountPaid = amountPaid;
        }

        /// <summary>
        /// On credit maps to N, check to D and voucher to C. Every other type, including unlisted
        /// values, maps to P.
        /// </summary>
        protected virtual string PaymentTypeToString(BasePaymentType paymentMethod)
        {
            switch (paymentMethod)
            {
                case BasePaymentType.Cash:
                    return "P";
                case BasePaymentType.Terminal:
                    return "P";
                case BasePaymentType.Card:
                    return "P";
                case BasePaymentType.OnCredit:
                    return "N";
                case BasePaymentType.Check:
                    return "D";
                case BasePaymentType.Voucher:
                    return "C";
                case BasePaymentType.Transfer:
                    return "P";
                default:
                    return "P";
            }
        }

        public override void CloseFiscal()
        {
            StringBuilder receiptCommand = new StringBuilder();

            // FR record has the address prefix followed by separator-led fields. These are a
            // literal False, the receipt code, the number 2, the numeric payment method last
            // stored, the logged-in user's id, two single spaces and True. A final separator
            // closes it.
            receiptCommand.AppendFormat("PrintServer-Server0{1}:FR{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}{0}{7}{0}{8}{0}{9}{0}",
                printSeparator,
                LogicalAddress,
                "False",
                receipt.ReceiptCode,
                2,
                receipt.PaymentMethod,
                BusinessDomain.LoggedUser.Id,
                " ",
                " ",
                "True");

            InternalLogEntry.AddNew(receiptCommand.ToString());

            // Only Balance returns to 0. The other receipt fields keep their values.
            Balance = 0;
        }

        protected virtual string TaxGroupToString(FiscalPrinterTaxGroup group)
        {
            // Returns Cyrillic letters for groups A to D, and any other group falls back to the
            // letter used for group B.
            switch (group)
            {
                case FiscalPrinterTaxGroup.GroupA: return "А";
                case FiscalPrinterTaxGroup.GroupB: return "Б";
                case FiscalPrinterTaxGroup.GroupC: return "В";
                case FiscalPrinterTaxGroup.GroupD: return "Г";

                default: return "Б";
            }
        }
    }
}
