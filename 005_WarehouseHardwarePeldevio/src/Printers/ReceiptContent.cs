/*
 * Renders receipt template lines into printer-ready text, one script line per DoScript call.
 * DoScript first handles control lines that only store a setting on the instance, such as hidden
 * item codes, the price currency or an hour offset, and print nothing. It then replaces tags with
 * dates, document, table, partner, company, operator and total values, or with per-item values
 * through DoDetailsScript when a detail is passed. After that it evaluates Calc tags, inserts the
 * command strings for barcodes, fonts, logo, drawer and cutter, and aligns each line. Finally it
 * turns <ChrXX> tags into raw characters with RemoveSpecialCharacters. The caller fills the sale
 * properties before rendering, and ReInitialize clears the per-receipt part between receipts; if
 * rendering throws, the exception is logged and the line comes back empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using static Warehouse.Hardware.Peldevio.Printers.ReceiptContent;

namespace Warehouse.Hardware.Peldevio.Printers;

[Obfuscation(Feature = "-rename", Exclude = false)]
public class ReceiptContent {
	/// <summary>
	/// Printer command strings that DoScript puts in place of the matching tags; they are settable,
	/// so a caller can supply other sequences.
	/// </summary>
	public string CmdResetPrinter { get; set; } = "\x1B" + "@";
	// EPSON TM-88V
	public string CmdLogo { get; set; } = "\x1D" + "/" + '\0';
	public string CmdPaperCut { get; set; } = "\x1B" + "i";
	public string CmdBeep { get; set; } = "\x1B" + 'B' + '\x03' + '\x05';
	public string CmdBarcodeSizeMini { get; set; } = "\x1D" + 'h' + (char) 63;
	public string CmdBarcodeSizeNormal { get; set; } = "\x1D" + 'h' + (char) 90;
	public string CmdBarcodeSizeMax { get; set; } = "\x1D" + 'h' + (char) 127;
	public string CmdBarcode { get; set; } = "\x1D" + 'k' + '\x02' + '\0';
	public string CmdBarcode39 { get; set; } = "\x1D" + 'k' + '\x04' + '\0';
	public string CmdBarcodeEAN13 { get; set; } = "\x1D" + 'k' + 'C' + '\0';
	public string CmdBarcodeEAN8 { get; set; } = "\x1D" + 'k' + (char) 3 + '\0';
	public string DefaultFont { get; set; } = "\x1B" + '!' + '\0';//Font A
	public string DefaultFontBold { get; set; } = "\x1B" + '!' + '\u0018';
	public string CmdFontA { get; set; } = "\x1B" + '!' + '\0';
	public string CmdFontB { get; set; } = "\x1B" + '!' + '\x01';
	public string CmdFontC { get; set; } = "\x1B" + '!' + '\u0008';
	public string CmdFontD { get; set; } = "\x1B" + '!' + '\u0009';
	public string CmdFontE { get; set; } = "\x1B" + '!' + '\u0010';
	public string CmdFontF { get; set; } = "\x1B" + '!' + '\u0011';
	public string CmdFontG { get; set; } = "\x1B" + '!' + '\u0018';
	public string CmdFontH { get; set; } = "\x1B" + '!' + '\u0019';
	/// <summary>
	/// Number of newlines put ahead of a line that contains &lt;Cutter&gt; before the tag is
	/// swapped for CmdPaperCut.
	/// </summary>
	public int LinesBeforePaperCut { get; set; } = 4;
	public string Title { get; set; } = string.Empty;
	/// <summary>
	/// Table name; DoScript looks it up in the location cache for the table tags and for kitchen
	/// filtering.
	/// </summary>
	public string Location { get; set; } = string.Empty;
	public string Operator { get; set; } = string.Empty;
	public string OperatorCode { get; set; } = string.Empty;
	public string OperatorGroup { get; set; } = string.Empty;
	/// <summary>
	/// Document number; &lt;DocumentCounter&gt; parses it as an integer and the note tags parse it
	/// as the sale id.
	/// </summary>
	public string ReceiptCode { get; set; } = string.Empty;
	public List<string> ItemList { get; set; } = new();
	public string KitchenTitle { get; set; } = string.Empty;
	/// <summary>
	/// Text that replaces the whole line when the line contains &lt;Buzzer&gt;; the later steps
	/// still run on that text.
	/// </summary>
	public string CashDrawerBuzzer { get; set; } = string.Empty;
	public string TotalCaption { get; set; } = Translator.GetString("TOTAL:");
	/// <summary>
	/// Totals per price group; DoScript reads indexes 0 to 7 for &lt;TotalPriceGroup1&gt; to
	/// &lt;TotalPriceGroup8&gt;.
	/// </summary>
	public double[] TotalByPriceGroup { get; set; } = new double[10];
	public List<KeyValuePair<string, double>> Payments { get; set; } = new();
	/// <summary>
	/// Each tuple holds caption, amount, currency label and exchange rate. &lt;PaymentsCurrency&gt;
	/// divides the amount by the tuple's own rate, while &lt;Payments&gt; divides it by
	/// CurrencyPrice's rate.
	/// </summary>
	public List<Tuple<string, double, string, double>> TPayments { get; set; } = new();
	public string ChangeCaption { get; set; } = Translator.GetString("Change:");
	/// <summary>
	/// Item codes set by control lines in the script; DoDetailsScript compares each item's code
	/// with these four values to collect that item or hide it.
	/// </summary>
	public string ServiceChargeCode { get; set; } = string.Empty;
	public string PartnerItemCode { get; set; } = string.Empty;
	public string HideItemCode { get; set; } = string.Empty;
	public string HideStartItemCode { get; set; } = string.Empty;
	public string ItemsCountCaption { get; set; } = Translator.GetString("Total Qtty:");
	public List<KeyValuePair<string, string>> keyValues { get; set; } = new();
	/// <summary>
	/// Values summed for &lt;VatTotal&gt;; a sum at or below 0.000001 drops the whole line.
	/// </summary>
	public Dictionary<string, double> VatInfo { get; set; } = new();
	public List<string> HeaderLines { get; set; } = new();
	public List<string> DetailsLines { get; set; } = new();
	public List<ReceiptItemsDetail> ItemsDetails { get; set; } = new();
	public List<string> FooterLines { get; set; } = new();
	/// <summary>
	/// Location codes used to filter kitchen receipts. A non-empty KitchenTables prints only the
	/// listed tables, and IgnoreKitchenTables drops the tables it lists.
	/// </summary>
	public List<string> KitchenTables { get; set; } = new();
	public List<string> IgnoreKitchenTables { get; set; } = new();

	/// <summary>
	/// CurrencyPrice starts as a new Currency so that the exchange-rate divisions in DoScript have
	/// an object to read. Passing true goes through the IsFiscalPrinter setter and blanks the font,
	/// cut and drawer commands.
	/// </summary>
	public ReceiptContent(bool isFiscalPrinter = false) {
		CurrencyPrice = new Currency();
		IsFiscalPrinter = isFiscalPrinter;
	}

	private bool isFiscalPrinter;

	public bool IsFiscalPrinter {
		get => isFiscalPrinter;

		// Setting the flag to true blanks the font, paper-cut and cash-drawer commands, so their
		// tags are replaced by nothing. Setting it back to false does not restore them.
		set {
			isFiscalPrinter = value;
			if (isFiscalPrinter) {
				CmdFontA = "";
				CmdFontB = "";
				CmdFontC = "";
				CmdFontD = "";
				CmdFontE = "";
				CmdFontF = "";
				CmdFontG = "";
				CmdFontH = "";
				CmdPaperCut = "";
				CmdCashDrawer = "";
			}
		}
	}

	/// <summary>
	/// Line width in characters, used by &lt;Symbol&gt;, the alignment tags and &lt;Stretch&gt;.
	/// </summary>
	public int NonFiscalTextCharsPerLine { get; set; }
	/// <summary>
	/// When set, supplies the currencies whose names can be used as tags; otherwise
	/// Currency.GetAll() supplies them.
	/// </summary>
	public static Func<IEnumerable<Currency>>? CurrenciesProvider { get; set; }
	/// <summary>
	/// Comma-separated decimal byte values. &lt;KickDrawer&gt; turns each part that parses as a
	/// byte into one character, e.g. "1,2,3" becomes three characters with codes 1, 2 and 3; parts
	/// that do not parse are skipped.
	/// </summary>
	public string CmdCashDrawer { get; set; }
	public SaleSignature SaleSignature { get; set; }
	/// <summary>
	/// Partner envolved in a transaction
	/// </summary>
	public Partner Partner { get; set; }
	/// <summary>
	/// Partner payment method for fiscal printing
	/// </summary>
	public int PaymentMethod { get; set; }

	public double AmountPaid { get; set; }
	public bool IsFiscal { get; set; }
	public bool IsKitchenReceipt { get; set; }
	/// <summary>
	/// Result of the last &lt;DocumentCounter&gt; calculation.
	/// </summary>
	public int KitchenCounter { get; set; }
	public double Total { get; set; }
	public double TotalNet { get; set; }
	public double TotalFull { get; set; }
	public double TotalDiscount { get; set; }
	public int TotalDiscountPercent { get; set; }
	public double Change { get; set; }
	public double DiscountPercent { get; set; }
	public double ServicChargeTotal { get; set; }
	public string CurrencyPriceName { get; set; }
	public Currency CurrencyPrice { get; set; }
	public int PartnersTotal { get; set; }
	public double ItemsQtty { get; set; }
	/// <summary>
	/// Hour offset added to the operation time for the date tags. An &lt;AddHours&gt; line sets it,
	/// and ReInitialize does not clear it.
	/// </summary>
	public int AddHours { get; set; }

	DateTime? _operationDatTime;
	public DateTime? OperationDatTime {
		// Reads as BusinessDomain.Now while no value or DateTime.MinValue is stored, so the date
		// tags always have a time. The setter stores the given value, unless the stored value is
		// DateTime.MinValue, in which case it stores BusinessDomain.Now instead.
		get => _operationDatTime.Equals(null) || _operationDatTime.Equals(DateTime.MinValue) ? BusinessDomain.Now : _operationDatTime;
		set => _operationDatTime = _operationDatTime.Equals(DateTime.MinValue) ? BusinessDomain.Now : value;
	}

	/// <summary>
	/// Resets amounts, lists, OperationDatTime and SaleSignature between receipts. Partner,
	/// Location, the operator fields, the hidden item codes, AddHours and CurrencyPrice keep their
	/// values.
	/// </summary>
	public void ReInitialize() {
		Change = 0;
		TotalDiscount = 0;
		Payments.Clear();
		TPayments.Clear();
		AmountPaid = 0;
		Total = 0;
		TotalNet = 0;
		TotalFull = 0;
		IsFiscal = false;
		ItemsQtty = 0;
		DetailsLines.Clear();
		HeaderLines.Clear();
		FooterLines.Clear();
		ItemsDetails.Clear();
		ItemList.Clear();
		VatInfo.Clear();
		ServicChargeTotal = 0;
		PartnersTotal = 0;
		OperationDatTime = null;
		SaleSignature = null!;
		// The array is recreated only if it was set to null; the loop then zeroes the first eight
		// entries, the ones the price group tags read.
		if (TotalByPriceGroup == null!) {
			TotalByPriceGroup = new double[8];
		}

		for (var i = 0; i < 8; i++) {
			TotalByPriceGroup[i] = 0;
		}
	}

	/// <summary>
	/// Renders one template line. It returns an empty string when the line only stores a setting or
	/// is filtered out, a single newline for &lt;Empty&gt;, the bare beep command for &lt;Beep&gt;,
	/// and otherwise the rendered text with a trailing newline. Passing detailVal switches from
	/// receipt totals to the per-item tags.
	/// </summary>
	public string DoScript(string script, ReceiptItemsDetail detailVal = null) {
		var outputText = script;
		// Any line that contains two dashes becomes a <Symbol> separator built from '-', and the
		// rest of the line is discarded. This test runs before the blank-line test.
		if (Regex.IsMatch(script, "--", RegexOptions.IgnoreCase|RegexOptions.Compiled)) {
			outputText = "<Symbol>-";
		}
		else if (string.IsNullOrWhiteSpace(script)) {
			return string.Empty;
		}

		try {
			// Control lines: the text left after removing the tag, trimmed, becomes the setting
			// and nothing prints. For example, "<HideItemCode> 999" stores "999".
			if (Regex.IsMatch(outputText, "<PartnerItemCode>", RegexOptions.IgnoreCase|RegexOptions.Compiled)) {
				outputText = Regex.Replace(outputText, "<PartnerItemCode>", string.Empty, RegexOptions.IgnoreCase|RegexOptions.Compiled);
				PartnerItemCode= outputText.Trim();
				return string.Empty;
			}

			if (Regex.IsMatch(outputText, "<HideItemCode>", RegexOptions.IgnoreCase|RegexOptions.Compiled)) {
				outputText = Regex.Replace(outputText, "<HideItemCode>", string.Empty, RegexOptions.IgnoreCase|RegexOptions.Compiled);
				HideItemCode = outputText.Trim();
				return string.Empty;
			}
			
			if (Regex.IsMatch(outputText, "<HideStartItemCode>", RegexOptions.IgnoreCase|RegexOptions.Compiled)) {
				outputText = Regex.Replace(outputText, "<HideStartItemCode>", string.Empty, RegexOptions.IgnoreCase|RegexOptions.Compiled);
				HideStartItemCode = outputText.Trim();
				return string.Empty;
			}
			
			if (Regex.IsMatch(outputText, "<ServiceChargeCode>", RegexOptions.IgnoreCase|RegexOptions.Compiled)) {
				outputText = Regex.Replace(outputText, "<ServiceChargeCode>", string.Empty, RegexOptions.IgnoreCase|RegexOptions.Compiled);
				ServiceChargeCode = outputText.Trim();
				return string.Empty;
			}

			// Default-font and kitchen-table lines produce no output here.
			if (Regex.IsMatch(outputText, "<DefaultFont", RegexOptions.IgnoreCase|RegexOptions.Compiled)) {
				return string.Empty;
			}

			if (Regex.IsMatch(outputText, "KitchenTable>", RegexOptions.IgnoreCase|RegexOptions.Compiled)) {
				return string.Empty;
			}

			// A non-numeric value leaves addHours at 0, because TryParse sets its out argument to
			// zero on failure, so such a line resets AddHours.
			if (Regex.IsMatch(outputText, "<AddHours>", RegexOptions.IgnoreCase)) {
				int.TryParse(Regex.Replace(outputText, "<AddHours>", string.Empty, RegexOptions.IgnoreCase), out var addHours);
				AddHours = addHours;
				return string.Empty;
			}

			// On a kitchen receipt with a table filter, every line for a location whose code fails
			// the filter renders empty. If the location name is not in the cache, no filtering
			// happens.
			if (IsKitchenReceipt && !string.IsNullOrWhiteSpace(Location)) {
				if (KitchenTables.Count > 0 || IgnoreKitchenTables.Count > 0) {
					if (Business.Entities.Location.Cache.GetByName2(Location) is {} location){
						if (KitchenTables.Count > 0 && !KitchenTables.Contains(location.Code)){
							return string.Empty;
						}

						if (IgnoreKitchenTables.Count > 0 && IgnoreKitchenTables.Contains(location.Code)){
							return string.Empty;
						}
					}
				}
			}

			DateTime operationDate;
			// Kitchen tickets use the current time rather than the operation time. The hour offset
			// is then added, e.g. 10:30 with AddHours 2 gives 12 for <Hour>.
			if (IsKitchenReceipt) {
				operationDate = BusinessDomain.Now;
			}
			else {
				operationDate = OperationDatTime ?? BusinessDomain.Now;
			}
			var dateTime = operationDate.AddHours(AddHours);
			outputText = Regex.Replace(outputText, "<DateTime>", dateTime.ToString(CultureInfo.InvariantCulture), RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<Date>", dateTime.ToShortDateString(), RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<Time>", dateTime.ToShortTimeString(), RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<Day>", dateTime.Day.ToString(), RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<DayOfWeek>", dateTime.DayOfWeek.ToString(), RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<Hour>", dateTime.Hour.ToString(), RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<Minute>", dateTime.Minute.ToString(), RegexOptions.IgnoreCase);
			// The Local tags use the machine clock and ignore both AddHours and OperationDatTime.
			outputText = Regex.Replace(outputText, "<LocalDate>", DateTime.Now.ToShortDateString(), RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<LocalTime>", DateTime.Now.ToShortTimeString(), RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<LocalDateTime>", DateTime.Now.ToString(CultureInfo.InvariantCulture), RegexOptions.IgnoreCase);

			// A line that contains <Empty> anywhere becomes a single blank line, and everything
			// else on it is dropped.
			if (Regex.IsMatch(outputText, "<Empty>", RegexOptions.IgnoreCase)) {
				return "\n";
			}

			if (Regex.IsMatch(outputText, "<KitchenTitle>", RegexOptions.IgnoreCase)) {
				return string.Empty;
			}

			// The whole line is replaced by CashDrawerBuzzer, and that text goes on through the
			// remaining steps.
			if (Regex.IsMatch(outputText, "<Buzzer>", RegexOptions.IgnoreCase)) {
				outputText = CashDrawerBuzzer;
			}

			if (Regex.IsMatch(outputText, "<KitchenHeaderFile>", RegexOptions.IgnoreCase)) {
				return string.Empty;
			}

			if (Regex.IsMatch(outputText, "<PrintCopiesNumber>", RegexOptions.IgnoreCase)) {
				return string.Empty;
			}

			// Counts documents since the start of today. The Acct of the newest type 2 operation
			// for this location dated before today is subtracted from ReceiptCode, e.g. 1057 minus
			// 1040 gives 17.
			if (Regex.IsMatch(outputText, "<DocumentCounter>",RegexOptions.IgnoreCase)){
				object lastDocumentBeforeToday;

				lastDocumentBeforeToday = BusinessDomain.DataAccessProvider.ExecuteScalar(
					@"SELECT Acct FROM operations LEFT JOIN objects ON objects.ID = operations.ObjectID
                                        WHERE
                                        operations.opertype = 2
                                        AND operations.Date < CURDATE()
                                        AND objects.Name = @location 
                                        ORDER BY operations.ID DESC
                                        LIMIT 1",
					new DbParam("location", Location));

				try {
					// No earlier document counts as 0. Values that do not parse also become 0
					// through TryParse, so the counter then equals the receipt code.
					lastDocumentBeforeToday ??= "0";

					int.TryParse(lastDocumentBeforeToday.ToString(), out var lastDocument);
					int.TryParse(ReceiptCode, out var currentDocument);

					KitchenCounter = currentDocument - lastDocument;
				}
				catch {
					// Falls back to 1 only if the conversion throws.
					KitchenCounter = 1;
				}

				outputText = Regex.Replace(outputText, "<DocumentCounter>", KitchenCounter.ToString(), RegexOptions.IgnoreCase);
			}

			if (Regex.IsMatch(outputText, "<Document>", RegexOptions.IgnoreCase)) {
				outputText = Regex.Replace(outputText, "<Document>", string.IsNullOrWhiteSpace(ReceiptCode) ? string.Empty : ReceiptCode, RegexOptions.IgnoreCase);
			}

			if (Regex.IsMatch(outputText, "<SignatureDocument>", RegexOptions.IgnoreCase)) {
				outputText = Regex.Replace(outputText, "<SignatureDocument>", string.IsNullOrWhiteSpace(SaleSignature?.FiscalNumber) ? string.Empty : SaleSignature.FiscalNumber, RegexOptions.IgnoreCase);
			}

			if (Regex.IsMatch(outputText, "<SignatureTitle>", RegexOptions.IgnoreCase)) {
				outputText = Regex.Replace(outputText, "<SignatureTitle>", string.IsNullOrWhiteSpace(SaleSignature?.FiscalTitle) ? string.Empty : SaleSignature.FiscalTitle, RegexOptions.IgnoreCase);
			}

			// Loads the sale by parsing ReceiptCode as its id. A non-numeric code throws, and the
			// outer catch logs it and returns an empty line.
			if (Regex.IsMatch(outputText, "<DocumentNote>", RegexOptions.IgnoreCase) || Regex.IsMatch(outputText, "<Note>", RegexOptions.IgnoreCase)) {
				var sale =Sale<SaleDetail>.GetById(long.Parse(ReceiptCode));
				outputText = Regex.Replace(outputText, "<DocumentNote>", sale.Note, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<Note>", sale.Note, RegexOptions.IgnoreCase);
			}

			// Without a location name the table tags are blanked. Otherwise the tags get the name,
			// plus the cached location's code and group when the location is found.
			if (Location == null!) {
				outputText = Regex.Replace(outputText, "<Table>", string.Empty, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<TableCode>", string.Empty, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<TableGroup>", string.Empty, RegexOptions.IgnoreCase);
			}
			else if (Regex.IsMatch(outputText, "<Table", RegexOptions.IgnoreCase)) {
				var location = Business.Entities.Location.Cache.GetByName2(Location);

				outputText = Regex.Replace(outputText, "<Table>", Location, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<TableCode>", location?.Code ?? string.Empty, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<TableGroup>", location?.GroupName ?? string.Empty, RegexOptions.IgnoreCase);
			}

			if (Partner == null!) {
				outputText = Regex.Replace(outputText, "<Partner>", string.Empty, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerAddress>", string.Empty, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerPhone>", string.Empty, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerCardNumber>", string.Empty, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerCode>", string.Empty, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerPaymentDays>", string.Empty, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerNote1>", string.Empty, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerNote2>", string.Empty, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerEmail>", string.Empty, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerGroup>", string.Empty, RegexOptions.IgnoreCase);
			}
			else {
				// Reloads the partner by id when data access is available and stores the result in
				// Partner. This happens again for every line rendered.
				if (BusinessDomain.DataAccessProvider != null!) {
					Partner = Partner.GetById(Partner.Id);
				}

				outputText = Regex.Replace(outputText, "<Partner>", Partner.Name2, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerAddress>", Partner.Address2, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerPhone>", Partner.Telephone, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerCardNumber>", Partner.CardNumber, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerCode>", Partner.Code, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerPaymentDays>", Partner.PaymentDays.ToString(), RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerNote1>", Partner.Note, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerNote2>", Partner.Note2, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<PartnerEmail>", Partner.Email, RegexOptions.IgnoreCase);

				if (Regex.IsMatch(outputText, "<PartnerGroup>", RegexOptions.IgnoreCase)) {
					// Pipe characters are removed from group names; the operator and user group
					// tags below do the same.
					outputText = Regex.Replace(outputText, "<PartnerGroup>", (Partner.GroupName ?? string.Empty).Replace("|", string.Empty), RegexOptions.IgnoreCase);
				}
			}

			// Control line: the trimmed text names the currency taken from the cache into
			// CurrencyPrice. Every amount shown afterwards is divided by that currency's exchange
			// rate.
			if (Regex.IsMatch(outputText, "<CurrencyPriceName>", RegexOptions.IgnoreCase|RegexOptions.Compiled)) {
				outputText = Regex.Replace(outputText, "<CurrencyPriceName>", string.Empty, RegexOptions.IgnoreCase|RegexOptions.Compiled);
				CurrencyPriceName = outputText.Trim();
				CurrencyPrice = Currency.Cache.GetByName(CurrencyPriceName);
				return string.Empty;
			}

			// A device exchange rate other than 1 overwrites the rate on CurrencyPrice, so with
			// rate 2 a Total of 100 prints as 50.
			if (Math.Abs(BusinessDomain.DeviceManager.ExchangeRate-1) > 0.000001){
				CurrencyPrice.ExchangeRate = BusinessDomain.DeviceManager.ExchangeRate;
			}

			outputText = Regex.Replace(outputText, "<Operator>", Operator ?? string.Empty, RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<OperatorCode>", OperatorCode ?? string.Empty, RegexOptions.IgnoreCase);
			if (OperatorGroup != null) {
				outputText = Regex.Replace(outputText, "<OperatorGroup>", OperatorGroup.Replace("|", string.Empty), RegexOptions.IgnoreCase);
			}

			// The owner and user tags are substituted only when a current company is set;
			// otherwise they stay in the text.
			if (BusinessDomain.CurrentCompany != null!) {
				outputText = Regex.Replace(outputText, "<Owner>", BusinessDomain.CurrentCompany.Name, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<OwnerAddress>", BusinessDomain.CurrentCompany.Address, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<OwnerPhone>", BusinessDomain.CurrentCompany.Telephone, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<OwnerCode>", BusinessDomain.CurrentCompany.Code, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<OwnerNote1>", BusinessDomain.CurrentCompany.Note1, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<OwnerNote2>", BusinessDomain.CurrentCompany.Note2, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<User>", BusinessDomain.LoggedUser.Name2, RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<UserCode>", BusinessDomain.LoggedUser.Code, RegexOptions.IgnoreCase);

				if (Regex.IsMatch(outputText, "<UserGroup>", RegexOptions.IgnoreCase)) {
					outputText = Regex.Replace(outputText, "<UserGroup>", (BusinessDomain.LoggedUser.GroupName ?? string.Empty).Replace("|", string.Empty), RegexOptions.IgnoreCase);
				}
			}

			// Control-character names are rewritten as <ChrXX> tags, which RemoveSpecialCharacters
			// later turns into raw characters.
			outputText = Regex.Replace(outputText, "<EMPTY>", " ", RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<ESC>", "<Chr1B>", RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<FS>", "<Chr1C>", RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<GS>", "<Chr1D>", RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<Gs>", "<Chr1D>", RegexOptions.IgnoreCase);

			// Returns only the beep command; the rest of the line is dropped.
			if (Regex.IsMatch(outputText, "<Beep>", RegexOptions.IgnoreCase)) {
				return CmdBeep;
			}

			outputText = Regex.Replace(outputText, "<Tab>", "<Chr09>", RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<BackSpace>", "<Chr08>", RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<NULL>", "<Chr00>", RegexOptions.IgnoreCase);
			// These two tags are replaced on every line. A service-charge total collected by
			// DoDetailsScript on an earlier item line therefore appears on total lines rendered
			// after it.
			outputText = Regex.Replace(outputText, "<ServiceChargeTotal>", Currency.ToString(ServicChargeTotal / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase | RegexOptions.Compiled);
			outputText = Regex.Replace(outputText, "<PartnersTotal>", PartnersTotal.ToString(), RegexOptions.IgnoreCase|RegexOptions.Compiled);

			if (Regex.IsMatch(outputText, "<VatTotal>", RegexOptions.IgnoreCase)) {
				double vatTotal = 0;

				foreach (var vatinfo in VatInfo) {
					vatTotal += vatinfo.Value;
				}

				if (vatTotal <= 0.000001) {
					return string.Empty;
				}

				outputText = Regex.Replace(outputText, "<VatTotal>", Currency.ToString(vatTotal / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
			}

			// Prints the value from Partner.GetDebt with its sign reversed. Without a Partner the
			// access throws, which is logged, and the line comes back empty.
			if (Regex.IsMatch(outputText, "<AdvancePayment>", RegexOptions.IgnoreCase)) {
				outputText = Regex.Replace(outputText, "<AdvancePayment>", Currency.ToString(-1 * Partner.GetDebt(Partner.Id) / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
			}

			// Without an item detail the line is treated as a header or total line. With a detail,
			// the branch below processes only item tags and <Chr> codes.
			if (detailVal == null) {
				outputText = Regex.Replace(outputText, "<Total>", Currency.ToString(Total / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<TotalNet>", Currency.ToString(TotalNet / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
				outputText = Regex.Replace(outputText, "<TotalFull>", Currency.ToString(TotalFull / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);

				// Each currency name used as a tag, e.g. <EUR>, shows Total at that currency's own
				// rate: Total 200 at rate 4 prints 50.
				var currencies = CurrenciesProvider?.Invoke() ?? Currency.GetAll();

				foreach (var c in currencies){
					if (outputText.Contains("<" + c.Name + ">")) {
						// Currency
						var cText = Currency.ToString(Total / c.ExchangeRate);
						outputText=outputText.Replace("<" + c.Name + ">", cText ?? "");
					}
				}

				if (Regex.IsMatch(outputText, "<TotalPriceGroup", RegexOptions.IgnoreCase)) {
					outputText = Regex.Replace(outputText, "<TotalPriceGroup1>", Currency.ToString(TotalByPriceGroup[0] / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
					outputText = Regex.Replace(outputText, "<TotalPriceGroup2>", Currency.ToString(TotalByPriceGroup[1] / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
					outputText = Regex.Replace(outputText, "<TotalPriceGroup3>", Currency.ToString(TotalByPriceGroup[2] / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
					outputText = Regex.Replace(outputText, "<TotalPriceGroup4>", Currency.ToString(TotalByPriceGroup[3] / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
					outputText = Regex.Replace(outputText, "<TotalPriceGroup5>", Currency.ToString(TotalByPriceGroup[4] / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
					outputText = Regex.Replace(outputText, "<TotalPriceGroup6>", Currency.ToString(TotalByPriceGroup[5] / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
					outputText = Regex.Replace(outputText, "<TotalPriceGroup7>", Currency.ToString(TotalByPriceGroup[6] / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
					outputText = Regex.Replace(outputText, "<TotalPriceGroup8>", Currency.ToString(TotalByPriceGroup[7] / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
				}

				// Item-count lines are dropped on fiscal receipts or when the quantity is zero.
				if (Regex.IsMatch(outputText, "<ItemsCount", RegexOptions.IgnoreCase)) {
					if (IsFiscal || Math.Abs(ItemsQtty) < 0.00001) {
						return string.Empty;
					}

					outputText = Regex.Replace(outputText, "<ItemsCount>", Quantity.ToString(ItemsQtty), RegexOptions.IgnoreCase);
					outputText = Regex.Replace(outputText, "<ItemsCountCaption>", Translator.GetString(ItemsCountCaption), RegexOptions.IgnoreCase);
				}

				outputText = Regex.Replace(outputText, "<TotalCaption>", Translator.GetString(TotalCaption), RegexOptions.IgnoreCase);

				// The discount percent is TotalDiscount relative to TotalFull, e.g. a discount of
				// 15 on 150 passes 10 to Percent.ToString.
				if (Math.Abs(TotalDiscount) > 0.000001) {
					outputText = Regex.Replace(outputText, "<TotalDiscount>", Currency.ToString(TotalDiscount / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
					if (Regex.IsMatch(outputText, "TotalDiscountPercent")) {
						outputText = Regex.Replace(outputText, "<TotalDiscountPercent>", Percent.ToString(TotalDiscount * 100 / TotalFull), RegexOptions.IgnoreCase);
					}
				}
				else {
					outputText = Regex.Replace(outputText, "<TotalCaption>", string.Empty, RegexOptions.IgnoreCase);
					outputText = Regex.Replace(outputText, "<TotalDiscount>", string.Empty, RegexOptions.IgnoreCase);
					outputText = Regex.Replace(outputText, "<TotalDiscountPercent>", string.Empty, RegexOptions.IgnoreCase);
				}

				// A payment line becomes one copy of the whole line per entry in TPayments, each
				// followed by a newline. With no payments the line ends up empty.
				if (Regex.IsMatch(outputText, "<Payments", RegexOptions.IgnoreCase)) {
					var builder = new StringBuilder();
					foreach (var payment in TPayments) {
						var paymentLine = string.Empty;
						var tBuilder = new StringBuilder();
						tBuilder.Append(payment.Item3);
						tBuilder.Append(" ");
						tBuilder.Append(Currency.ToString(payment.Item2 / payment.Item4));
						tBuilder.Append("\n");
						// Prints the label, then the amount at the payment's own rate, then a
						// newline, e.g. label "USD", amount 90 and rate 1.8 give "USD 50".
						if (outputText.Contains("<PaymentsCurrency>")) {
							paymentLine += Regex.Replace(outputText, "<PaymentsCurrency>", tBuilder.ToString(), RegexOptions.IgnoreCase);
						}
						else{
							paymentLine += Regex.Replace(outputText, "<Payments>", Currency.ToString(payment.Item2 / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
						}

						paymentLine = Regex.Replace(paymentLine, "<PaymentsCaption>", payment.Item1, RegexOptions.IgnoreCase);
						builder.Append(paymentLine);
						builder.Append("\n");
					}
					outputText = builder.ToString();
				}

				// Change lines are dropped when there is no change. Otherwise the amount goes
				// through Currency.DefaultForChange.CalculateChange and prints as an absolute
				// value; these two replacements are case-sensitive.
				if (Regex.IsMatch(outputText, "<Change", RegexOptions.IgnoreCase)) {
					if (Math.Abs(Change) <= 0.000001) {
						return string.Empty;
					}

					outputText = Regex.Replace(outputText, "<Change>", Currency.ToString(Math.Abs(Currency.DefaultForChange.CalculateChange(Change / CurrencyPrice.ExchangeRate))));
					outputText = Regex.Replace(outputText, "<ChangeCaption>", Translator.GetString(ChangeCaption));
				}
			}
			else {
				// Item lines have their <Chr> codes expanded before the item values go in.
				// DoDetailsScript may then blank the line for hidden or collected item codes.
				outputText = RemoveSpecialCharacters(outputText);
				outputText = DoDetailsScript(detailVal, outputText);
			}

			// <Calc>…</Calc> becomes a braced expression for MwoParser. <CalcPrice> and <CalcQtty>
			// are parsed once, wrapped in round(…, precision) and parsed again, and <CalcDate>
			// only has its tags removed before parsing.
			if (Regex.IsMatch(outputText, "<Calc")) {
				var parser = new MwoParser('.');
				if (Regex.IsMatch(outputText, "<Calc>", RegexOptions.IgnoreCase)) {
					outputText = Regex.Replace(outputText, "<Calc>", "{", RegexOptions.IgnoreCase);
					outputText = Regex.Replace(outputText, "</Calc>", "}", RegexOptions.IgnoreCase);
					outputText = parser.Parse(outputText);
				}

				if (Regex.IsMatch(outputText, "<CalcPrice>", RegexOptions.IgnoreCase)) {
					outputText = Regex.Replace(outputText, "<CalcPrice>", "<CalcPrice>{", RegexOptions.IgnoreCase);
					outputText = Regex.Replace(outputText, "</CalcPrice>", "}</CalcPrice>", RegexOptions.IgnoreCase);
					outputText = parser.Parse(outputText);
					outputText = Regex.Replace(outputText, "<CalcPrice>", "{round(", RegexOptions.IgnoreCase);
					// Currency precision settings of -10, -11 and -12 all map to 10; any other
					// value is used as it is.
					var currencyPrecision = BusinessDomain.AppConfiguration.CurrencyPrecision switch {
						-10 => 10,
						-11 => 10,
						-12 => 10,
						_ => (double)BusinessDomain.AppConfiguration.CurrencyPrecision,
					};
					outputText = Regex.Replace(outputText, "</CalcPrice>", "," + currencyPrecision + ")}", RegexOptions.IgnoreCase);
					outputText = parser.Parse(outputText);
				}

				if (Regex.IsMatch(outputText, "<CalcQtty>", RegexOptions.IgnoreCase)) {
					outputText = Regex.Replace(outputText, "<CalcQtty>", "<CalcQtty>{", RegexOptions.IgnoreCase);
					outputText = Regex.Replace(outputText, "</CalcQtty>", "}</CalcQtty>", RegexOptions.IgnoreCase);
					outputText = parser.Parse(outputText);
					outputText = Regex.Replace(outputText, "<CalcQtty>", "{round(", RegexOptions.IgnoreCase);
					outputText = Regex.Replace(outputText, "</CalcQtty>", ",(" + BusinessDomain.AppConfiguration.QuantityPrecision + "))}", RegexOptions.IgnoreCase);
					outputText = parser.Parse(outputText);
				}

				if (Regex.IsMatch(outputText, "<CalcDate>", RegexOptions.IgnoreCase)) {
					outputText = Regex.Replace(outputText, "<CalcDate>", string.Empty, RegexOptions.IgnoreCase);
					outputText = Regex.Replace(outputText, "</CalcDate>", string.Empty, RegexOptions.IgnoreCase);
					outputText = parser.Parse(outputText);
				}
			}

			if (Regex.IsMatch(outputText, "<Logo>", RegexOptions.IgnoreCase)) {
				outputText = Regex.Replace(outputText, "<Logo>", CmdLogo, RegexOptions.IgnoreCase);
			}

			// <Delay> is removed and has no other effect.
			if (Regex.IsMatch(outputText, "<Delay>", RegexOptions.IgnoreCase)) {
				outputText = Regex.Replace(outputText, "<Delay>", string.Empty, RegexOptions.IgnoreCase);
			}

			// Replaces the whole line with the characters built from CmdCashDrawer. The blank
			// command set for a fiscal printer gives an empty line.
			if (Regex.IsMatch(outputText, "<KickDrawer>", RegexOptions.IgnoreCase)) {
				var drawerCommand = new StringBuilder();
				foreach (var c in CmdCashDrawer.Split(',')) {
					if (byte.TryParse(c, out var r)) {
						drawerCommand.Append((char) r);
					}

					outputText = drawerCommand.ToString();
				}
			}

			if (Regex.IsMatch(outputText, "<Symbol>", RegexOptions.IgnoreCase)) {
				outputText = Regex.Replace(outputText, "<Symbol>", string.Empty, RegexOptions.IgnoreCase);
				outputText = outputText.Substring(0, 1);
				// A dash gives just "--". Any other first character is repeated
				// NonFiscalTextCharsPerLine times, e.g. "<Symbol>=" at width 32 gives 32 '='
				// characters.
				outputText = outputText == "-" ? ("--") : (new string(Convert.ToChar(outputText), NonFiscalTextCharsPerLine));
				outputText = DriverBase.GetAlignedString(outputText, NonFiscalTextCharsPerLine, DriverBase.TextAlign.Left) + "\n";
				return (outputText);
			}

			// <LimitJNN> tags pad or cut the text before them to NN columns; see ReplaceLimits.
			if (Regex.IsMatch(outputText, "<Limit", RegexOptions.IgnoreCase)) {
				outputText = ReplaceLimits(outputText);
			}

			outputText = Regex.Replace(outputText, "<BarcodeSizeMini>", CmdBarcodeSizeMini, RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<BarcodeSizeNormal>", CmdBarcodeSizeNormal, RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<BarcodeSizeMaxi>", CmdBarcodeSizeMax, RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<BarcodeSizeMax>", CmdBarcodeSizeMax, RegexOptions.IgnoreCase);
			// Only the first barcode type that matches, tested in this order, is replaced on a
			// line.
			if (Regex.IsMatch(outputText, "<Barcode>", RegexOptions.IgnoreCase)) {
				outputText = Regex.Replace(outputText, "<Barcode>", CmdBarcode, RegexOptions.IgnoreCase);
			}
			else if (Regex.IsMatch(outputText, "<Barcode39>", RegexOptions.IgnoreCase)) {
				outputText = Regex.Replace(outputText, "<Barcode39>", CmdBarcode39, RegexOptions.IgnoreCase);
			}
			else if (Regex.IsMatch(outputText, "<EAN13>", RegexOptions.IgnoreCase)) {
				outputText = Regex.Replace(outputText, "<EAN13>", CmdBarcodeEAN13, RegexOptions.IgnoreCase);
			}
			else if (Regex.IsMatch(outputText, "<EAN8>", RegexOptions.IgnoreCase)) {
				outputText = Regex.Replace(outputText, "<EAN8>", CmdBarcodeEAN8, RegexOptions.IgnoreCase);
			}

			outputText = Regex.Replace(outputText, "<FontA>", CmdFontA, RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<FontB>", CmdFontB, RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<FontC>", CmdFontC, RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<FontD>", CmdFontD, RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<FontE>", CmdFontE, RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<FontF>", CmdFontF, RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<FontG>", CmdFontG, RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<FontH>", CmdFontH, RegexOptions.IgnoreCase);
			// The bold tags reuse the FontG and FontA commands.
			outputText = Regex.Replace(outputText, "<FontBoldOn>", CmdFontG, RegexOptions.IgnoreCase);
			outputText = Regex.Replace(outputText, "<FontBoldOff>", CmdFontA, RegexOptions.IgnoreCase);

			// Add filter for justification lines here
			var auxScript = outputText;
			outputText = string.Empty;
			// Alignment works on each physical line after tag substitution. A line left blank once
			// <Center>, <Right> or <Left> is removed is dropped entirely.
			foreach (string outputLine in auxScript.Split('\n')) {
				var workLine = outputLine;

				if (Regex.IsMatch(workLine, "<Center>", RegexOptions.IgnoreCase)) {
					workLine = Regex.Replace(outputLine, "<Center>", string.Empty, RegexOptions.IgnoreCase);
					if (string.IsNullOrWhiteSpace(workLine)) {
						continue;
					}

					workLine = Str.AlignCenter(workLine, NonFiscalTextCharsPerLine);
				}

				if (Regex.IsMatch(workLine, "<Right>", RegexOptions.IgnoreCase)) {
					workLine = Regex.Replace(workLine, "<Right>", string.Empty, RegexOptions.IgnoreCase);
					if (string.IsNullOrWhiteSpace(workLine)) {
						continue;
					}

					workLine = Str.AlignRight(workLine, NonFiscalTextCharsPerLine);
				}

				if (Regex.IsMatch(workLine, "<Left>", RegexOptions.IgnoreCase)) {
					workLine = Regex.Replace(workLine, "<Left>", string.Empty, RegexOptions.IgnoreCase);
					if (string.IsNullOrWhiteSpace(workLine)) {
						continue;
					}
				}

				// Splits the line at the first <Stretch> and pads the left part so the right part
				// ends at the line width. For example, at width 20 "Total<Stretch>12.50" gives
				// "Total", then 10 spaces, then "12.50".
				if (Regex.IsMatch(workLine, "<Stretch>", RegexOptions.IgnoreCase)) {
					workLine = Regex.Replace(workLine, "<Stretch>", Convert.ToString((char) 1), RegexOptions.IgnoreCase);
					var split = workLine.Split(new[] {(char) 1}, 2);
					workLine = split[0].PadRight(NonFiscalTextCharsPerLine - split[1].Length, ' ') + split[1];
					if (split[0] == string.Empty && split[1] == string.Empty) {
						workLine = string.Empty;
					}
				}

				outputText += workLine + "\n";
			}

			// Trailing newlines are trimmed so that the single newline added on return ends the
			// text; blank lines inside the text are kept.
			outputText = outputText.TrimEnd('\n');

			// Expands the <Chr> tags produced by the control-character rewrites into raw
			// characters.
			outputText = RemoveSpecialCharacters(outputText);

			if (Regex.IsMatch(outputText, "<Cutter>", RegexOptions.IgnoreCase)) {
				for (var lineNr = 0; lineNr < LinesBeforePaperCut; lineNr++) {
					outputText = "\n" + outputText;
				}

				outputText = Regex.Replace(outputText, "<Cutter>", CmdPaperCut, RegexOptions.IgnoreCase);
			}
		}
		catch (Exception ex) {
			// Any failure during rendering is logged and the line prints nothing.
			ErrorHandling.LogException(ex, ErrorSeverity.Error);
			return string.Empty;
		}

		// Non-empty output always ends with exactly one newline.
		return outputText != string.Empty ? outputText + "\n" : string.Empty;
	}

	/// <summary>
	/// Fills the per-item tags from one detail, dividing amounts by CurrencyPrice's exchange rate,
	/// then decides whether the item prints. A service-charge item stores its total for
	/// &lt;ServiceChargeTotal&gt;, so the last such item wins. A partner item adds its quantity,
	/// truncated to int, to PartnersTotal, so 2.7 adds 2. Hidden codes return an empty string, and
	/// a null detail field makes Regex.Replace throw, which is logged as a warning and gives an
	/// empty line.
	/// </summary>
	public string DoDetailsScript(ReceiptItemsDetail details, string s)
	{
		try {
			s = Regex.Replace(s, "<ItemName>", details.ItemName, RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemCode>", details.ItemCode, RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemGroup>", details.ItemGroup, RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemPrice>", Currency.ToString(details.ItemPrice / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemPriceNet>", Currency.ToString(details.ItemPriceNet / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemPriceFull>", Currency.ToString(details.ItemPriceFull / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemPriceNetFull>", Currency.ToString(details.ItemPriceNetFull / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemQtty>", Quantity.ToString(details.ItemQtty), RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemTotal>", Currency.ToString(details.ItemTotal / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemTotalNet>", Currency.ToString(details.ItemTotalNet / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemTotalFull>", Currency.ToString(details.ItemTotalFull / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemTotalNetFull>", Currency.ToString(details.ItemTotalNetFull / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemVATCode>", details.ItemVATCode, RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemVATPercent>", Percent.ToString(details.ItemVATPercent), RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemDiscountTotal>", Currency.ToString(details.ItemDiscountTotal / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemDiscountPercent>", Percent.ToString(details.ItemDiscountPercent), RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemDiscountTotalNet>", Currency.ToString(details.ItemDiscountTotalNet / CurrencyPrice.ExchangeRate), RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemVATCode>", details.ItemVATCode, RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<ItemMeasUnit>", details.ItemMeasUnit, RegexOptions.IgnoreCase);

			// The code checks run after the substitutions, so a matching item renders nothing.
			if (details.ItemCode == ServiceChargeCode) {
				ServicChargeTotal = details.ItemTotal;
				return string.Empty;
			}

			if (details.ItemCode == PartnerItemCode) {
				PartnersTotal += (int)details.ItemQtty;
				return string.Empty;
			}

			if (details.ItemCode == HideItemCode) {
				return string.Empty;
			}

			// A blank prefix turns this rule off because the whitespace check fails. Otherwise,
			// for example, the prefix "SRV" hides the item "SRV01".
			if (details.ItemCode.StartsWith(HideStartItemCode)&&!string.IsNullOrWhiteSpace(HideStartItemCode)) {
				return string.Empty;
			}

			return s;
		}
		catch (Exception ex) {
			ErrorHandling.LogError(ex.Message, ErrorSeverity.Warning);
			return string.Empty;
		}
	}

	/// <summary>
	/// Replaces each &lt;ChrXX&gt; tag, XX being hexadecimal, with the character of that code, e.g.
	/// &lt;Chr41&gt; becomes 'A'. A value that is not hexadecimal or does not fit in a byte throws,
	/// so DoScript's catch returns an empty line.
	/// </summary>
	public static string RemoveSpecialCharacters(string str) {
		if (!Regex.IsMatch(str, "<Chr", RegexOptions.IgnoreCase)) {
			return str;
		}

		var chrTag = new Regex("<Chr(?<word>\\w+)>", RegexOptions.IgnoreCase);

		foreach (Match m in chrTag.Matches(str)) {
			byte charCode = Convert.ToByte(m.Groups["word"].ToString(), 16);
			StringBuilder replacement = new StringBuilder();
			replacement.Append((char) charCode);
			// Each match is replaced everywhere it occurs, so when a tag repeats, later matches of
			// it find nothing left to replace.
			str = Regex.Replace(str, m.Value, replacement.ToString(), RegexOptions.IgnoreCase|RegexOptions.Compiled);
		}

		return str;
	}

	internal enum Justification {
		JRight, JLeft, JNone, JCenter
	}

	/// <summary>
	/// Pads or cuts the text before each &lt;LimitJNN&gt; tag to NN columns; J is L, R or C and NN
	/// is two digits. Any prefix up to and including the first &lt;Stretch&gt; is set aside and put
	/// back unchanged afterwards. Each segment runs from the end of the previous formatted segment
	/// to the tag, so "Qty&lt;LimitR05&gt;Name&lt;LimitL08&gt;" becomes "  Qty" followed by "Name
	/// ".
	/// </summary>
	public static string ReplaceLimits(string text) {
		var headerText = string.Empty;
		if (text.ToUpper().Contains("<STRETCH>")) {
			// Adding 9 keeps the nine-character <STRETCH> tag in the prefix.
			headerText = text.Substring(0, text.ToUpper().IndexOf("<STRETCH>", StringComparison.Ordinal) + 9);
		}

		if (!string.IsNullOrWhiteSpace(headerText)) {
			text = Regex.Replace(text, Regex.Escape(headerText), string.Empty, RegexOptions.IgnoreCase);
		}
		var auxStr = "<Limit".ToUpper();
		var iPos = text.ToUpper().IndexOf(auxStr, StringComparison.Ordinal);
		var oldPos = 0;
		while (iPos >= 0) {
			var just = text.Substring(iPos + auxStr.Length, 1);
			var nr = text.ToUpper().Substring(iPos + auxStr.Length + 1, 2);
			// A width that is not numeric throws a FormatException.
			var iNr = Convert.ToInt32(nr);
			var str = FormatPrn(text.Substring(oldPos, iPos - oldPos), iNr, just);
			// nr is reused to hold the segment plus its ten-character tag, which is the text that
			// the formatted result replaces.
			nr = text.Substring(oldPos, iPos + auxStr.Length + 4 - oldPos);
			text = text.Replace(nr, str);
			// The next segment starts right after the formatted text.
			oldPos += str.Length;
			iPos = text.ToUpper().IndexOf(auxStr, StringComparison.Ordinal);
		}

		if (!string.IsNullOrWhiteSpace(headerText)) {
			text = headerText + text;
		}

		return text;
	}

	/// <summary>
	/// For L and R, fits the text to exactly lenght columns, cutting longer text. For C, centers
	/// shorter text with the extra space rounded down on the left, so "ab" in 7 columns gets 2
	/// spaces on the left and 3 on the right. Any other code returns the text unchanged.
	/// </summary>
	public static string FormatPrn(string text, int lenght, string just) {
		switch (just) {
			case "L":
				return text.PadRight(lenght).Substring(0, lenght);

			case "R":
				return text.PadLeft(lenght).Substring(0, lenght);

			case "C":
				if (text.Length < lenght) {
					text = text.PadLeft((lenght - text.Length) / 2 + text.Length);
					text = text.PadRight(lenght);
				}
				else {
					return text.Substring(0, lenght);
				}

				break;
		}

		return text;
	}
}
