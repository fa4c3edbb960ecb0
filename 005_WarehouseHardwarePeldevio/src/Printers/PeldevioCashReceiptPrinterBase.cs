/*
 * Builds non-fiscal receipts for a printer driver by collecting the title, operator, partner,
 * location and item lines into a ReceiptContent object between OpenNonFiscal and CloseNonFiscal,
 * then printing them line by line through SendMessage. The header, footer and detailsText fields
 * act as templates. Once header is non-null, CloseNonFiscal renders the header, the queued text,
 * the item lines and the footer through DoScript instead of simply deferring to the base close;
 * PrintTitleNonFiscal makes header non-null by turning null into an empty string. While a receipt
 * is open with a header set, printed text is queued in pendingText until the close. After closing,
 * a short sequence of note codes is sent to the device.
 */
namespace Warehouse.Hardware.Peldevio.Printers;

using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Linq;
using System.Reflection;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Data;
using Warehouse.Hardware;
using Warehouse.Hardware.Drivers;



[Obfuscation(Exclude = false, Feature = "-rename")]
public abstract class PeldevioCashReceiptPrinterBase<TCon> : ICLPrinterBase<TCon>
    where TCon : DeviceConnector, new()
{
    /// <summary>
    /// Holds the state of the current receipt. OpenNonFiscal replaces this with a new instance, so
    /// anything set on it before opening is discarded.
    /// </summary>
    protected ReceiptContent receiptDocument = new(false);
    /// <summary>
    /// When true, CloseNonFiscal uses the name of location 1, a short title/user header and a
    /// total-only footer. It is reset to false at the end of every CloseNonFiscal that reaches the
    /// template path.
    /// </summary>
    protected bool isKeyValuePair = false;

    /// <summary>
    /// Header template. Null keeps the base close behaviour, blank selects a built-in company
    /// template, and any other text is split on newlines and scripted line by line.
    /// </summary>
    public string? header = null;
    /// <summary>
    /// Footer template. When it is non-blank and lacks a &lt;Cutter&gt; tag, CloseNonFiscal appends
    /// one to this field itself, so the change persists for later receipts and is not appended
    /// twice.
    /// </summary>
    public string? footer = null;
    /// <summary>
    /// Per-item template. When it is non-blank, AddItemNonFiscal builds no item lines, and
    /// CloseNonFiscal instead renders each ItemsDetails entry through it, except on kitchen and
    /// key-value receipts.
    /// </summary>
    public string? detailsText = null;
    /// <summary>
    /// Null outside an open receipt, so text printed then goes straight to the device.
    /// </summary>
    private List<string>? pendingText; // text of an open receipt with a header template: it prints after the header

    /// <summary>
    /// Blanks the font and paper-cut command strings of the initial receiptDocument instance.
    /// OpenNonFiscal later creates a fresh one without these assignments.
    /// </summary>
    public PeldevioCashReceiptPrinterBase() : base()
    {
        receiptDocument.CmdFontA = "";
        receiptDocument.CmdFontB = "";
        receiptDocument.CmdFontC = "";
        receiptDocument.CmdFontD = "";
        receiptDocument.CmdFontE = "";
        receiptDocument.CmdFontF = "";
        receiptDocument.CmdFontG = "";
        receiptDocument.CmdFontH = "";
        receiptDocument.CmdPaperCut = "";
    }


    public override void PrintTextNonFiscal(string text)
    {
        // Text is queued only between OpenNonFiscal and CloseNonFiscal, and only while a header
        // exists. CloseNonFiscal clears pendingText before printing, so its own calls here are
        // sent immediately instead of being re-queued.
        if (header != null && pendingText != null) { pendingText.Add(text); return; }
        text = DriverBase.GetAlignedString(text, NonFiscalTextCharsPerLine, TextAlign.Left);

        // An empty result becomes a single space so a blank line still produces a print message.
        // Newlines are stripped afterwards because template lines often end in "\n".
        if (string.IsNullOrEmpty(text)) text = " ";
        text = text.Replace("\n", string.Empty);
        SendMessage(0x2A, GetTextBytes(text));
    }

    public override void PrintTitleNonFiscal(string text)
    {
        // The title is always stored for scripting. Turning a null header into "" switches
        // CloseNonFiscal to the template path even when no header was configured.
        receiptDocument.Title = text;

        header ??= "";

        if (!string.IsNullOrWhiteSpace(header))
            return; // When header template is set, append nothing

        // The built-in title block is the centred title, a date/time line and a dash line.
        receiptDocument.HeaderLines.Add(Warehouse.Data.Str.AlignCenter(text, NonFiscalTextCharsPerLine));
        var dt = BusinessDomain.GetFormattedDate(BusinessDomain.Today);
        var time = BusinessDomain.Now.ToString("HH:mm:ss");
        // Places the date on the left and the time on the right. For example, with 46 chars per
        // line and the 8-char time "14:05:09", the date is padded to 38 characters.
        receiptDocument.HeaderLines.Add(dt.PadRight(NonFiscalTextCharsPerLine - time.Length) + time);
        receiptDocument.HeaderLines.Add("- ".PadRight(NonFiscalTextCharsPerLine));
    }

    public override void OpenNonFiscal(bool isKitchenReceipt)
    {
        // A new ReceiptContent and a fresh queue are created on every open, so totals, details and
        // VAT sums from a previous receipt never carry over.
        base.OpenNonFiscal(isKitchenReceipt);

        receiptDocument = new ReceiptContent(false);
        pendingText = new List<string>();

        receiptDocument.IsKitchenReceipt = isKitchenReceipt;
        receiptDocument.IsFiscal = false;
        receiptDocument.NonFiscalTextCharsPerLine = NonFiscalTextCharsPerLine;
        receiptDocument.IsFiscalPrinter = true;

        if (isKitchenReceipt)
        {
            receiptDocument.KitchenCounter++;
            receiptDocument.KitchenTables.Clear();
        }
    }

    public override void SetOperator(string @operator)
    {
        // If no user matches the name, nothing is changed and the operator fields keep their
        // previous values for this receipt.
        var user = Warehouse.Business.Entities.User.Cache.GetByName2(@operator, OperationType.Unknown);
        if (user == null) return;
        receiptDocument.OperatorCode = user.Code;
        receiptDocument.OperatorGroup = user.GroupName;
        receiptDocument.Operator = @operator;
    }

    public override void SetPartner(Warehouse.Business.Entities.Partner partner)
    {
        receiptDocument.Partner = partner;
    }

    public override void SetLocation(string location)
    {
        receiptDocument.Location = location;
    }


    public override void PrintBarcode(GeneratedBarcodeType type, string data, bool printText)
    {
        // Builds a tab-separated payload of the numeric barcode type, the data and a fixed height,
        // with a trailing tab after each field.
        var barcode = new StringBuilder();
        barcode.Append((int)type);
        barcode.Append("\t");
        barcode.Append(data);
        barcode.Append("\t");
        barcode.Append("5"); // barcode height
        barcode.Append("\t");
        SendMessage(0x54, GetTextBytes(barcode.ToString()));
    }

    public override void AddItemNonFiscal(
        string itemCode, string itemName, double quantity, string measUnit,
        double price, double vatPercent, double extraPercent,
        long itemGroupId,
        FiscalPrinterTaxGroup taxGroup, params string[] modifiers
    )
    {
        // Kitchen receipts are passed on with oldQuantity 0 so they take the new-item branch of
        // AddModifiedItemNonFiscal. They record no prices, totals or ItemsDetails.
        if (receiptDocument.IsKitchenReceipt)
        {
            AddModifiedItemNonFiscal(itemCode, itemName, 0, quantity, measUnit, price, vatPercent, extraPercent, taxGroup, modifiers, modifiers);
            return;
        }

        // The item count is increased with the quantity before it is rounded on the next lines.
        receiptDocument.ItemsQtty += quantity;

        price = Currency.Round(price);
        quantity = Quantity.Round(quantity);

        itemName = Warehouse.Data.Str.Trim(itemName, NonFiscalTextCharsPerLine, false);

        string qs = Quantity.ToString(quantity);
        var ps = Currency.ToString(price);
        var pts = Currency.ToString(quantity * price);
        string left = $"{qs} x {ps} {pts}";

        // If "qty x price total" is wider than a line, the code falls back to quantity and total,
        // and then to the total alone.
        if (left.Length > NonFiscalTextCharsPerLine)
        {
            left = $"{qs} x {ps} {pts}";
            if (left.Length > NonFiscalTextCharsPerLine)
            {
                left = qs + " " + pts;
                if (left.Length > NonFiscalTextCharsPerLine)
                {
                    left = pts ?? "";
                }
            }
        }

        double itemTotalDiscount;

        // Item lines are built here only when there is no detailsText template. Otherwise only the
        // discount amount is computed, and the layout comes from the template at close.
        if (string.IsNullOrWhiteSpace(detailsText))
        {
            // The one space counted keeps name and amounts apart. For example, "Coffee" (6) with
            // "2 x 1.50 3.00" (13) gives 20, which is at most 46, so the name is padded to 33
            // characters and the amounts fill the rest of the line.
            if (itemName.Length + left.Length + 1 <= NonFiscalTextCharsPerLine)
            {
                // Pad with whitespaces and append left entirely
                receiptDocument.DetailsLines.Add(itemName.PadRight(NonFiscalTextCharsPerLine - left.Length) + left);
            }
            else
            {
                // Append the entire name and append left on new line aligned to right
                receiptDocument.DetailsLines.Add(itemName);
                receiptDocument.DetailsLines.Add(left.PadLeft(NonFiscalTextCharsPerLine));
            }

            // If discount is set, write it below the item

            if (Math.Abs(extraPercent) > 0.00001)
            {
                itemTotalDiscount = price * extraPercent / 100 * quantity;
                var roundedItemTotalDiscount = Currency.Round(itemTotalDiscount);

                var discountedLeft = (extraPercent > 0
                    ?
                    $"{Warehouse.Business.Entities.Percent.ToString(extraPercent)} {Translator.GetString("Discount")} = {Currency.ToString(roundedItemTotalDiscount)}"
                    :
                    $"{Warehouse.Business.Entities.Percent.ToString(-extraPercent)} {Translator.GetString("Discount")} = {Currency.ToString(roundedItemTotalDiscount)}"
                );

                receiptDocument.DetailsLines.Add(DriverBase.GetAlignedString(discountedLeft, NonFiscalTextCharsPerLine, TextAlign.Right));
            }
            else itemTotalDiscount = 0;
        }
        else
        {
            if (Math.Abs(extraPercent) > 0.00001)
            {
                itemTotalDiscount = price * extraPercent / 100 * quantity;
            }
            else itemTotalDiscount = 0;
        }

        var detail = new ReceiptItemsDetail();
        detail.ItemName = itemName;
        // Math.Abs lowers the unit price for any sign of extraPercent. For example, price 10, 10%
        // and qty 2 give ItemPrice 9, ItemTotal 18 and ItemTotalFull 20; with VAT 20, net is
        // 9*2/120*100 = 15.
        detail.ItemPrice = price - Math.Abs(price * extraPercent / 100);
        detail.ItemPriceFull = price;
        detail.ItemCode = itemCode;
        detail.ItemQtty = quantity;
        detail.ItemTotal = quantity * detail.ItemPrice;
        detail.ItemTotalFull = quantity * detail.ItemPriceFull;
        detail.ItemTotalNet = detail.ItemPrice * quantity / (100.0 + vatPercent) * 100.0;
        detail.ItemVATPercent = vatPercent;
        detail.ItemVATCode = taxGroup.ToString();
        detail.ItemDiscountTotal = itemTotalDiscount;
        detail.ItemDiscountPercent = extraPercent;
        detail.ItemMeasUnit = measUnit;
        receiptDocument.ItemsDetails.Add(detail);

        // VAT is summed per tax-group code, as gross minus net. In the example above, 18 - 15 = 3
        // is added under that group.
        if (!receiptDocument.VatInfo.ContainsKey(detail.ItemVATCode)) receiptDocument.VatInfo.Add(detail.ItemVATCode, 0);
        receiptDocument.VatInfo[detail.ItemVATCode] += detail.ItemTotal - detail.ItemPrice * quantity / (100.0 + vatPercent) * 100.0;
        receiptDocument.TotalDiscount += itemTotalDiscount;

        receiptDocument.TotalNet += detail.ItemTotalNet;
        receiptDocument.TotalFull += detail.ItemTotalFull;

        // The running total adds the full line value minus the absolute discount. In the example,
        // 20 - 2 = 18 is added, and the sum is rounded after each item.
        receiptDocument.Total = Warehouse.Business.Entities.Currency.Round(receiptDocument.Total + price * quantity - Math.Abs(itemTotalDiscount));
    }

    public override void AddModifiedItemNonFiscal(
        string itemCode, string itemName, double oldQuantity, double quantity, string measUnit,
        double price, double vatPercent, double extraPercent, FiscalPrinterTaxGroup taxGroup,
        string[] oldModifiers, string[] modifiers)
    {
        string itemNameCaption = itemName.ToUpperInvariant() + " ";
        string modificationsCaption = Translator.GetString("Modifications");
        string oldCaption = "<Center>" + Translator.GetString("old").ToUpperInvariant();
        string newCaption = "<Center>" + Translator.GetString("new").ToUpperInvariant();

        // A non-zero oldQuantity marks a change to an item already ordered. The name is uppercased
        // and the new quantity is right-aligned on the same line.
        if (Math.Abs(oldQuantity) > 0.000001) // it is modification
        {
            itemNameCaption = itemNameCaption.PadRight(NonFiscalTextCharsPerLine - Quantity.ToString(quantity).Length) + Quantity.ToString(quantity);

            receiptDocument.DetailsLines.Add(modificationsCaption);
            receiptDocument.DetailsLines.Add(itemNameCaption);
            // Old and new quantity lines are printed only when the quantity really changed, using
            // the same 0.000001 tolerance.
            if (Math.Abs(oldQuantity - quantity) > 0.000001)
            {
                receiptDocument.DetailsLines.Add(oldCaption + $" {oldQuantity} {measUnit}");
                receiptDocument.DetailsLines.Add(newCaption + $" {quantity} {measUnit}");
            }
            if (oldModifiers.Length > 0) receiptDocument.DetailsLines.Add(oldCaption);
            foreach (string oldModifier in oldModifiers)
            {
                // Leading spaces and '>' are trimmed, and each remaining '>' becomes "<Chr0D>-> ".
                // For example, "> Sauce>Extra" becomes ">Sauce<Chr0D>-> Extra" before
                // RemoveSpecialCharacters, and the result is prefixed with "-".
                receiptDocument.DetailsLines.Add($"-" + ReceiptContent.RemoveSpecialCharacters(">" + oldModifier.TrimStart(' ', '>').Replace(">", "<Chr0D>-> ")));
            }
            if (modifiers.Length > 0) receiptDocument.DetailsLines.Add(newCaption);
            foreach (string modifier in modifiers)
            {
                receiptDocument.DetailsLines.Add($"-" + ReceiptContent.RemoveSpecialCharacters(">" + modifier.TrimStart(' ', '>').Replace(">", "<Chr0D>-> ")));
            }
        }
        else
        {
            // A new item is printed as quantity, two spaces and the uppercased name, followed by
            // one line per modifier.
            itemNameCaption = Quantity.ToString(quantity) + "  " + itemNameCaption;
            receiptDocument.DetailsLines.Add(itemNameCaption);

            foreach (string modifier in modifiers)
            {
                receiptDocument.DetailsLines.Add($"-" + ReceiptContent.RemoveSpecialCharacters(">" + modifier.TrimStart(' ', '>').Replace(">", "<Chr0D>-> ")));
            }
        }
    }

    public override void CloseNonFiscal()
    {
        if (isKeyValuePair)
        {
            receiptDocument.Location = Warehouse.Business.Entities.Location.Cache.GetById(1).Name2;
        }

        // Change is computed only when an amount was paid. Otherwise Change keeps whatever value
        // the new ReceiptContent started with.
        if (Math.Abs(receiptDocument.AmountPaid) > 0.000001)
        {
            receiptDocument.Change = receiptDocument.AmountPaid - receiptDocument.Total;
        }

        // A null header here means no title was printed and no header template was set.
        if (header == null)
        {
            // If header is null, no modification to the default functionality
            base.CloseNonFiscal();
            return;
        }

        // pendingText is nulled before any printing so that the PrintTextNonFiscal calls below
        // send their lines instead of queueing them again.
        var textLines = pendingText ?? new List<string>();
        pendingText = null;
        string[]? headerLines = null;
        if (receiptDocument.IsKitchenReceipt)
        {
            string kitchenOrderTitle = Translator.GetString("KITCHEN ORDER");
            // Scans the header case-insensitively. A <KitchenTitle> line, with the tag removed,
            // becomes the order title. The first <KitchenHeaderFile> line that names an existing
            // file supplies the whole header and stops the scan.
            foreach (var line in header.Split('\n'))
            {
                if (Regex.IsMatch(line, "<KitchenTitle>", RegexOptions.IgnoreCase)) kitchenOrderTitle = Regex.Replace(line, "<KitchenTitle>", "", RegexOptions.IgnoreCase);
                if (Regex.IsMatch(line, "<KitchenHeaderFile>", RegexOptions.IgnoreCase))
                {
                    var fileName = Regex.Replace(line, "<KitchenHeaderFile>", "", RegexOptions.IgnoreCase);
                    if (File.Exists(fileName))
                    {
                        headerLines = File.ReadAllLines(fileName);
                        break;
                    }
                }
            }

            // The built-in kitchen header is used only when no header file was found.
            headerLines ??=
            [
                "<Center>" + kitchenOrderTitle,
                "<Date><Stretch><Time>",
                Translator.GetString("Operator:") + " <Operator>\n",
                Translator.GetString("Location:") + " <Table>\n",
                Translator.GetString("Partner:") + " <Partner>\n",
            ];
        }
        else if (isKeyValuePair)
        {
            headerLines =
            [
                "<Center>" + receiptDocument.Title + "\n",
                "<Date><Stretch><Time>\n",
                Translator.GetString("User:") + " <User>\n",
            ];
        }
        else if (string.IsNullOrWhiteSpace(header))
        {
            headerLines =
            [
                "<Center>" + BusinessDomain.CurrentCompany.Name + "\n",
                "<Center>" + BusinessDomain.CurrentCompany.Address + "\n",
                "<Center>" + BusinessDomain.CurrentCompany.Email + "\n",
                !string.IsNullOrWhiteSpace(BusinessDomain.CurrentCompany.Telephone) ? "<Center>" + Translator.GetString("Phone:") + BusinessDomain.CurrentCompany.Telephone + "\n" : string.Empty,
                "<Empty>\n",
                "<Date><Stretch><Time>\n",
                Translator.GetString("Document:") + " <Document>\n",
                Translator.GetString("Partner:") + " <Partner>\n",
                Translator.GetString("Operator:") + " <Operator>\n",
                Translator.GetString("Location:") + " <Table>\n",
            ];
        }
        else headerLines = header!.Split('\n');

        foreach (var headerLine in headerLines)
        {
            // Each header line is expanded by DoScript, and lines that script to blank are not
            // printed, so missing partner or company values leave no empty rows.
            string headerLineStrVal = receiptDocument.DoScript(headerLine);
            if (!string.IsNullOrWhiteSpace(headerLineStrVal)) PrintTextNonFiscal(headerLineStrVal);
        }

        // Print separator line
        PrintTextNonFiscal(receiptDocument.DoScript("<Symbol>-"));
        // Text queued while the receipt was open prints after the header and its separator, before
        // the item lines.
        foreach (var line in textLines) PrintTextNonFiscal(line);

        // Kitchen and key-value receipts always use the prebuilt DetailsLines, since kitchen items
        // never add ItemsDetails entries.
        if (receiptDocument.IsKitchenReceipt || string.IsNullOrWhiteSpace(detailsText) || isKeyValuePair)
        {
            foreach (string line in receiptDocument.DetailsLines.ToArray())
            {
                PrintTextNonFiscal(receiptDocument.DoScript(line));
            }
        }
        else
        {
            foreach (var detail in receiptDocument.ItemsDetails)
            {
                // The template is scripted once per item, with that item's detail as context.
                PrintTextNonFiscal(receiptDocument.DoScript(detailsText, detail));
            }
        }

        // Print separator line
        PrintTextNonFiscal(receiptDocument.DoScript("<Symbol>-"));

        string[] footerLines;
        if (receiptDocument.IsKitchenReceipt)
            footerLines = ["<Cutter><FontA>"];
        else if (isKeyValuePair)
            footerLines = ["<TotalCaption><Stretch><Total>",];
        else if (string.IsNullOrWhiteSpace(footer))
        {
            // The default footer includes payments and change only on fiscal receipts.
            // OpenNonFiscal sets IsFiscal to false, so non-fiscal receipts get the count and total
            // lines.
            if (receiptDocument.IsFiscal)
                footerLines =
                [
                    "<ItemsCountCaption> <ItemsCount>",
                    "<TotalCaption><Stretch><Total>",
                    "<PaymentsCaption><Stretch><Payments>",
                    "<ChangeCaption><Stretch><Change>",
                ];
            else footerLines =
                [
                    "<ItemsCountCaption> <ItemsCount><FontBoldOn>",
                    "<TotalCaption><Stretch><Total>",
                ];
        }
        else
        {
            // Ensures that a custom footer always cuts the paper.
            if (!Regex.IsMatch(footer!, "<Cutter>", RegexOptions.IgnoreCase))
            {
                footer += "\n<Cutter>\n";
            }

            footerLines = footer!.Split('\n');
        }

        foreach (var footerLine in footerLines)
        {
            PrintTextNonFiscal(receiptDocument.DoScript(footerLine));
        }

        // Resetting the flag here limits key-value layout to one receipt.
        isKeyValuePair = false;

        base.CloseNonFiscal();

        // The melody is sent only after the base close has run.
        PlayMusic("C4E4G4C5G4E4C4");
    }

    protected string[] GetMusicNotes(string s)
    {
        // Replaces each note token with a four-digit code followed by ';', then splits on ';'. A
        // sharp such as "C#0" never contains the natural token "C0", and the inserted codes
        // contain no letters, so later replacements cannot alter earlier ones. Any characters that
        // are not tokens stay attached to a neighbouring code.
        s = s.Replace("C0", "0016;");
        s = s.Replace("C#0", "0017;"); // Db
        s = s.Replace("D0", "0018;");
        s = s.Replace("D#0", "0019;"); // Eb
        s = s.Replace("E0", "0020;");
        s = s.Replace("F0", "0021;");
        s = s.Replace("F#0", "0023;"); // Gb
        s = s.Replace("G0", "0024;");
        s = s.Replace("G#0", "0025;"); // Ab
        s = s.Replace("A0", "0027;");
        s = s.Replace("A#0", "0029;"); // Bb
        s = s.Replace("B0", "0030;");

        s = s.Replace("C1", "0032;");
        s = s.Replace("C#1", "0034;");
        s = s.Replace("D1", "0036;");
        s = s.Replace("D#1", "0038;");
        s = s.Replace("E1", "0041;");
        s = s.Replace("F1", "0043;");
        s = s.Replace("F#1", "0046;");
        s = s.Replace("G1", "0049;");
        s = s.Replace("G#1", "0051;");
        s = s.Replace("A1", "0055;");
        s = s.Replace("A#1", "0058;");  // Bb
        s = s.Replace("B1", "0061;");

        s = s.Replace("C2", "0065;");
        s = s.Replace("C#2", "0069;");
        s = s.Replace("D2", "0073;");
        s = s.Replace("D#2", "0077;");
        s = s.Replace("E2", "0082;");
        s = s.Replace("F2", "0087;");
        s = s.Replace("F#2", "0092;");
        s = s.Replace("G2", "0098;");
        s = s.Replace("G#2", "0103;");
        s = s.Replace("A2", "0110;");
        s = s.Replace("A#2", "0116;");
        s = s.Replace("B2", "0123;");

        s = s.Replace("C3", "0130;");
        s = s.Replace("C#3", "0138;");
        s = s.Replace("D3", "0146;");
        s = s.Replace("D#3", "0155;");
        s = s.Replace("E3", "0164;");
        s = s.Replace("F3", "0174;");
        s = s.Replace("F#3", "0185;");
        s = s.Replace("G3", "0196;");
        s = s.Replace("G#3", "0207;");
        s = s.Replace("A3", "0220;");
        s = s.Replace("A#3", "0233;");
        s = s.Replace("B3", "0246;");

        s = s.Replace("C4", "0261;");
        s = s.Replace("C#4", "0277;");
        s = s.Replace("D4", "0293;");
        s = s.Replace("D#4", "0311;");
        s = s.Replace("E4", "0329;");
        s = s.Replace("F4", "0349;");
        s = s.Replace("F#4", "0369;");
        s = s.Replace("G4", "0392;");
        s = s.Replace("G#4", "0415;");
        s = s.Replace("A4", "0440;");
        s = s.Replace("A#4", "0466;");
        s = s.Replace("B4", "0493;");

        s = s.Replace("C5", "0523;");
        s = s.Replace("C#5", "0554;");
        s = s.Replace("D5", "0587;");
        s = s.Replace("D#5", "0622;");
        s = s.Replace("E5", "0659;");
        s = s.Replace("F5", "0698;");
        s = s.Replace("F#5", "0739;");
        s = s.Replace("G5", "0783;");
        s = s.Replace("G#5", "0830;");
        s = s.Replace("A5", "0880;");
        s = s.Replace("A#5", "0932;");
        s = s.Replace("B5", "0987;");

        s = s.Replace("C6", "1046;");
        s = s.Replace("C#6", "1108;");
        s = s.Replace("D6", "1174;");
        s = s.Replace("D#6", "1244;");
        s = s.Replace("E6", "1318;");
        s = s.Replace("F6", "1396;");
        s = s.Replace("F#6", "1479;");
        s = s.Replace("G6", "1567;");
        s = s.Replace("G#6", "1661;");
        s = s.Replace("A6", "1760;");
        s = s.Replace("A#6", "1864;");
        s = s.Replace("B6", "1975;");

        s = s.Replace("C7", "2093;");
        s = s.Replace("C#7", "2217;");
        s = s.Replace("D7", "2349;");
        s = s.Replace("D#7", "2489;");
        s = s.Replace("E7", "2637;");
        s = s.Replace("F7", "2793;");
        s = s.Replace("F#7", "2959;");
        s = s.Replace("G7", "3135;");
        s = s.Replace("G#7", "3322;");
        s = s.Replace("A7", "3520;");
        s = s.Replace("A#7", "3729;");
        s = s.Replace("B7", "3951;");

        s = s.Replace("C8", "4186;");
        s = s.Replace("C#8", "4434;");
        s = s.Replace("D8", "4698;");
        s = s.Replace("D#8", "4978;");
        s = s.Replace("E8", "5274;");
        s = s.Replace("F8", "5587;");
        s = s.Replace("F#8", "5919;");
        s = s.Replace("G8", "6271;");
        s = s.Replace("G#8", "6644;");
        s = s.Replace("A8", "7040;");
        s = s.Replace("A#8", "7458;");
        s = s.Replace("B8", "7902;");

        // "C4E4G4C5G4E4C4" becomes "0261;0329;0392;0523;0392;0329;0261;". The trailing ';' yields
        // an empty last element, which PlayMusic skips.
        return s.Split(';');
    }

    protected virtual void PlayMusic(string s)
    {
        // Device debugging is switched off while the notes are sent. The finally block restores
        // the previous setting even when a send throws.
        var debugDevices = DriverHelper.DEBUG_DEVICES;
        DriverHelper.DEBUG_DEVICES = false;
        try
        {
            var parts = GetMusicNotes(s);
            foreach (var part in parts)
            {
                if (string.IsNullOrEmpty(part)) continue;
                // Each note is sent as its own message: the code, a tab, 200, and a trailing tab.
                var musicCmd = new StringBuilder();
                musicCmd.Append(part);
                musicCmd.AppendFormat("\t{0}", 200); // duration
                musicCmd.Append("\t");
                SendMessage(0x50, GetTextBytes(musicCmd.ToString()));
            }
        }
        finally
        {
            DriverHelper.DEBUG_DEVICES = debugDevices;
        }
    }


}
