/*
 * Drives a networked cash-receipt printer: it opens a connection and keeps a per-printer `ecr`
 * state object, gathers receipt items and payments in memory, and sends the whole receipt in one
 * request when the receipt is closed. Each request is a fixed header, a two-byte operation code, a
 * big-endian length and a TripleDES-encrypted JSON body. Settings and Login bodies are encrypted
 * with a key derived from the admin password. Login returns a session key, and that key encrypts
 * the Receipt and Logout bodies. `GetStatus` must run the handshake before any call that uses the
 * session key; `CloseFiscal` calls it for this reason.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ValtaTro.Addins;
using Newtonsoft.Json;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Data;
using Warehouse.Hardware.Armenia;
using Warehouse.Hardware.Drivers;

namespace Warehouse.Hardware.Armenia
{
	[Obfuscation(Exclude = false, Feature = "-rename")]
	[ExtensionAttribute("/Warehouse/Business/Drivers")]
	public class TerminalMF2351 : CashReceiptPrinterBase<EthernetDeviceConnector>, IAddinDriver
	{
		private const byte STX = 2;

		private const byte ETX = 3;

		private const byte EOT = 4;

		private const byte ENQ = 5;

		private const byte SYN = 5;

		private const byte ACK = 6;

		private const byte DLE = 16;

		private const byte NAK = 21;

		private const byte CAN = 24;

		private const byte FS = 28;

		private TerminalMF2351.ecr _ecr;

		private bool flag;

		private static int charsPerLine;

		private List<DeviceCommands> supportedCommands;

		/// <summary>
		/// Tells the host which connection settings to ask the user for, and their default values,
		/// including code page 1251 as the default text encoding.
		/// </summary>
		public override SerializableDictionary<string, object> GetAttributes()
		{
			SerializableDictionary<string, object> attributes = new SerializableDictionary<string, object>();
			attributes.Add("USES_NETWORK_ADDRESS", true);
			attributes.Add("USES_NETWORK_PORT", true);
			attributes.Add("USES_PASSWORD", true);
			attributes.Add("DEFAULT_PASSWORD", "4");
			attributes.Add("USES_ADMIN_PASSWORD", true);
			attributes.Add("DEFAULT_ADMIN_PASSWORD", "1234");
			attributes.Add("USES_OPERATOR_CODE", true);
			attributes.Add("DEFAULT_OPERATOR_CODE", "4");
			attributes.Add("USES_ENCODING", true);
			attributes.Add("DEFAULT_ENCODING", 1251);
			return attributes;
		}

		/// <summary>
		/// The list is built on the first read and then cached in the field, so every later read
		/// returns the same instance.
		/// </summary>
		public override List<DeviceCommands> SupportedCommands
		{
			get
			{
				return this.supportedCommands ?? (this.supportedCommands = new List<DeviceCommands>
				{
					DeviceCommands.PrintReceiptDocument,
					DeviceCommands.PrintReferenceReceiptDocument,
					DeviceCommands.PrintReturnReceiptDocument,
					DeviceCommands.OpenMoneyDrawer,
					DeviceCommands.DailyFinancialReport
				});
			}
		}

		/// <summary>
		/// Offers the model both with and without the manufacturer name, so either entry selects
		/// this driver.
		/// </summary>
		public override DeviceInfo[] GetSupportedDevices()
		{
			return new DeviceInfo[]
			{
				new DeviceInfo("Partner", "MF-2351"),
				new DeviceInfo("MF-2351")
			};
		}

		/// <summary>
		/// Creates the state object only once. Calling it again keeps the current session key,
		/// sequence counter and any pending items.
		/// </summary>
		public override void Initialize()
		{
			if (this._ecr == null)
			{
				this._ecr = new TerminalMF2351.ecr();
				this._ecr.receipt = new TerminalMF2351.receiptObject();
				this._ecr.itemsList = new List<TerminalMF2351.itemObject>();
			}
		}

		/// <summary>
		/// Reconnects if needed, then does the handshake only when no session key is held. Settings
		/// is sent first and its encrypted reply is decoded. Login follows, and its reply carries
		/// the session key that `ReadSessionKey` stores. After `Disconnect` clears the key, the
		/// next call repeats both steps.
		/// </summary>
		public override void GetStatus()
		{
			try
			{
				if (!this.Connector.IsConnected)
				{
					this.Connector.Connect();
				}
			}
			catch (Exception)
			{
				this.lastErrorState.SetError("BadCommunicationParameters");
				throw new HardwareErrorException(this.lastErrorState, new Exception("BadCommunicationParameters"));
			}
			if (!this.Connector.IsConnected)
			{
				this.lastErrorState.SetError("BadCommunicationParameters");
				this._ecr.errorCode = TerminalMF2351.ecr.Error.GeneralError;
				throw new HardwareErrorException(this.lastErrorState, new Exception("BadCommunicationParameters"));
			}
			this.lastErrorState.Clear();
			this._ecr.errorCode = TerminalMF2351.ecr.Error.OK;
			if (this._ecr.key == null || this._ecr.key.keyBytes.Length == 0)
			{
				this._ecr.request = this._ecr.Settings();
				this.Connector.SendMessage(this._ecr.request);
				this.ReadBytes();
				if (this._ecr.errorCode != TerminalMF2351.ecr.Error.OK)
				{
					return;
				}
				this._ecr.ReadAnswer();
				this._ecr.request = this._ecr.Login();
				this.Connector.SendMessage(this._ecr.request);
				this.ReadBytes();
				if (this._ecr.errorCode != TerminalMF2351.ecr.Error.OK)
				{
					return;
				}
				this._ecr.ReadSessionKey();
			}
		}

		/// <summary>
		/// Starting a receipt drops any items and payments gathered for an earlier receipt that was
		/// never sent.
		/// </summary>
		public override void OpenFiscal()
		{
			this._ecr.receipt = new TerminalMF2351.receiptObject();
			this._ecr.itemsList = new List<TerminalMF2351.itemObject>();
		}

		/// <summary>
		/// Only a negative `extraPercent` is used, as a positive discount percentage; any positive
		/// markup becomes zero. Example: price 10, quantity 3, extraPercent -5 gives dp 5 and
		/// totalPrice 10 × 3 × 0.95 = 28.5.
		/// </summary>
		public override void AddItem(string itemCode, string itemName, double quantity, string measUnit, double price, double vatPercent, double extraPercent, FiscalPrinterTaxGroup taxGroup)
		{
			if (extraPercent < 0.0)
			{
				extraPercent *= -1.0;
			}
			else
			{
				extraPercent = 0.0;
			}
			TerminalMF2351.itemObject item = new TerminalMF2351.itemObject();
			// The department number is the tax group index plus one. Any result outside 1..19
			// falls back to department 1.
			item.dep = (int)(taxGroup + 1);
			if (item.dep < 1 || item.dep > 19)
			{
				item.dep = 1;
			}
			item.price = (decimal)price;
			item.qty = (decimal)quantity;
			try
			{
				// Expects item names like "CODE#Name". Without a '#', index 1 throws and the catch
				// sends "0000" with the full name. With more than one '#', any text after the
				// second '#' is dropped.
				item.adgCode = itemName.Split('#', StringSplitOptions.None)[0];
				item.productName = itemName.Split('#', StringSplitOptions.None)[1];
			}
			catch (Exception)
			{
				item.adgCode = "0000";
				item.productName = itemName;
			}
			// The item code must parse as a 32-bit integer, or this throws.
			item.productCode = Convert.ToInt32(itemCode);
			item.unit = measUnit;
			item.discountType = 1;
			// The same percentage goes into the discount, the additional discount and `dp`. Only
			// `dp` feeds `totalPrice`.
			item.discount = (decimal)extraPercent;
			item.additionalDiscountType = 8;
			item.additionalDiscount = (decimal)extraPercent;
			item.dp = (decimal)extraPercent;
			item.totalPrice = item.price * item.qty * (1m - item.dp / 100m);
			this._ecr.itemsList.Add(item);
		}

		/// <summary>
		/// Cash is added to `paidAmount`; every other payment type goes into `paidAmountCard`.
		/// Repeated calls add up.
		/// </summary>
		public override void Payment(double amountPaid, BasePaymentType paymentMethod, string info, string currency = "", double exchangeRate = 0.0)
		{
			if (paymentMethod == BasePaymentType.Cash)
			{
				this._ecr.receipt.paidAmount += (decimal)amountPaid;
				return;
			}
			this._ecr.receipt.paidAmountCard += (decimal)amountPaid;
		}

		/// <summary>
		/// `GetStatus` makes sure a session key exists, because `Receipt` encrypts with it. The
		/// receipt takes the current sequence number, and the counter moves on for the next
		/// request.
		/// </summary>
		public override void CloseFiscal()
		{
			this.GetStatus();
			if (this._ecr.errorCode != TerminalMF2351.ecr.Error.OK)
			{
				return;
			}
			this._ecr.receipt.seq = this._ecr.seq++;
			this._ecr.receipt.useExtPOS = true;
			this._ecr.receipt.mode = 2;
			// Copies the gathered items into the receipt. Items are only sent here, never one at a
			// time.
			this._ecr.receipt.items = this._ecr.itemsList.ToArray();
			this._ecr.receipt.partialAmount = 0m;
			this._ecr.receipt.prePaymentAmount = 0m;
			this._ecr.request = this._ecr.Receipt(this._ecr.receipt);
			this.Connector.SendMessage(this._ecr.request);
			this.ReadBytes();
			if (this._ecr.errorCode != TerminalMF2351.ecr.Error.OK)
			{
				return;
			}
			this.GetStatus();
		}

		/// <summary>
		/// Connection settings are applied only when not already connected. The PIN from the
		/// password field and the operator code are stored for `Login`, which converts both to
		/// integers. A reconnect without a disconnect keeps the earlier values.
		/// </summary>
		public override void Connect(ConnectParametersCollection parameters)
		{
			this.Initialize();
			try
			{
				if (!this.Connector.IsConnected)
				{
					// Reads wait up to 5000 ms, and the link stays open between commands.
					this.Connector.ReadTimeout = 5000;
					this.Connector.SetNetworkAddress(parameters);
					this.Connector.SetNetworkPort(parameters);
					this.Connector.AutoDisconnect = false;
					this.Connector.Connect();
					base.SetEncoding(parameters);
					this._ecr.password = parameters[ConnectParameters.Password].ToString();
					this._ecr.adminPassword = parameters[ConnectParameters.AdminPassword].ToString();
					this._ecr.operatorId = Convert.ToInt32(parameters[ConnectParameters.OperatorCode]);
				}
			}
			catch (Exception ex)
			{
				this.lastErrorState.SetError(ex.Message);
				this._ecr.errorCode = TerminalMF2351.ecr.Error.GeneralError;
				throw new HardwareErrorException(this.lastErrorState, new Exception("BadCommunicationParameters"));
			}
			if (!this.Connector.IsConnected)
			{
				this.lastErrorState.SetError("BadCommunicationParameters");
				this._ecr.errorCode = TerminalMF2351.ecr.Error.GeneralError;
				throw new HardwareErrorException(this.lastErrorState, new Exception("BadCommunicationParameters"));
			}
		}

		/// <summary>
		/// Reads one response into `_ecr.answer`. It polls up to 1000 times at 10 ms, about 10
		/// seconds, for the first byte. It then reads an 11-byte header holding a status code and a
		/// body length, followed by that many body bytes. A missing or short header disconnects and
		/// throws. A non-OK status throws with a message mapped from `Error`.
		/// </summary>
		private void ReadBytes()
		{
			List<byte> received = new List<byte>();
			int lastByte = 0;
			int waitsLeft = 1000;
			this._ecr.answer = Array.Empty<byte>();
			this._ecr.errorCode = TerminalMF2351.ecr.Error.OK;
			while (this.Connector.BytesToRead == 0 && waitsLeft > 0)
			{
				Thread.Sleep(10);
				waitsLeft--;
			}
			// If nothing arrived while waiting, no header bytes are read, so the length check
			// below fails.
			int headerBytesLeft = this.Connector.BytesToRead > 0 ? 11 : 0;
			while (headerBytesLeft > 0 && received.Count < 11)
			{
				try
				{
					lastByte = this.Connector.ReceiveByte();
					received.Add((byte)lastByte);
					headerBytesLeft--;
				}
				catch (Exception)
				{
					lastByte = -1;
					break;
				}
			}
			if (lastByte == -1 || received.Count < 11)
			{
				this.lastErrorState.SetError("BadCommunicationParameters");
				this._ecr.errorCode = TerminalMF2351.ecr.Error.GeneralError;
				this.Disconnect();
				throw new HardwareErrorException(this.lastErrorState, new Exception("BadCommunicationParameters"));
			}
			// Bytes 5 and 6 are swapped before `BitConverter` reads them, which treats the wire
			// value as big-endian on a little-endian host. The raw number is cast straight to
			// `Error`, where 200 means OK.
			short errorCode = BitConverter.ToInt16(new byte[]
			{
				received[6],
				received[5]
			}, 0);
			this._ecr.errorCode = (TerminalMF2351.ecr.Error)errorCode;
			if (this._ecr.errorCode != TerminalMF2351.ecr.Error.OK)
			{
				string error = "";
				switch (this._ecr.errorCode)
				{
				case TerminalMF2351.ecr.Error.PrinterGeneralError:
				case TerminalMF2351.ecr.Error.PrinterInitError:
					error = "BadPrinterStatusReceived";
					break;
				case TerminalMF2351.ecr.Error.PrinterNoPaper:
					error = "NoPaper";
					break;
				case TerminalMF2351.ecr.Error.OperatorPasswordError:
					error = "BadPassword";
					break;
				case TerminalMF2351.ecr.Error.PaymentLessThanTotal:
					error = "SumOverflow";
					break;
				case TerminalMF2351.ecr.Error.OK:
					break;
				default:
					// Codes without their own message show the enum name and number. A code with
					// no matching name shows only the number, twice.
					error = this._ecr.errorCode.ToString() + "!\r\nError code: " + ((int)this._ecr.errorCode).ToString();
					break;
				}
				this.lastErrorState.SetError(error);
				throw new HardwareErrorException(this.lastErrorState, new Exception("BadCommunicationParameters"));
			}
			// The body length is read from bytes 7 and 8, big-endian like the status code. A
			// length of 0 leaves an empty answer.
			int dataBytesLeft = (int)BitConverter.ToInt16(new byte[]
			{
				received[8],
				received[7]
			}, 0);
			List<byte> data = new List<byte>();
			while (dataBytesLeft > 0)
			{
				lastByte = this.Connector.ReceiveByte();
				received.Add((byte)lastByte);
				data.Add((byte)lastByte);
				dataBytesLeft--;
			}
			this._ecr.answer = data.ToArray();
		}

		/// <summary>
		/// Sends Logout, encrypted with the session key, without waiting for a reply. The `finally`
		/// always closes the socket and drops the key, so the next `GetStatus` logs in again.
		/// </summary>
		public override void Disconnect()
		{
			if (this.Connector == null || !this.Connector.IsConnected)
			{
				return;
			}
			try
			{
				this._ecr.request = this._ecr.Logout();
				this.Connector.SendMessage(this._ecr.request);
			}
			catch (Exception ex)
			{
				this.lastErrorState.SetError("BadCommunicationParameters");
				throw new HardwareErrorException(this.lastErrorState, ex);
			}
			finally
			{
				this.Connector.Disconnect();
				this._ecr.key = null;
			}
		}

		/// <summary>
		/// Hashes the UTF-8 text with SHA-256 and keeps the first 24 of the 32 bytes, which is the
		/// key length the TripleDES routines use.
		/// </summary>
		public static byte[] PassKeyHashSHA256(string text)
		{
			byte[] key = new byte[24];
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			SHA256 sha = new SHA256Managed();
			Array.Copy(sha.ComputeHash(bytes), key, 24);
			return key;
		}

		private static byte[] PROTOCOL_VERSION = new byte[]
		{
			0,
			2
		};

		/// <summary>
		/// Every request starts with these eight bytes: six fixed bytes and then the two protocol
		/// version bytes.
		/// </summary>
		private static byte[] REQUEST_HEADER = new byte[]
		{
			213,
			128,
			212,
			180,
			213,
			132,
			TerminalMF2351.PROTOCOL_VERSION[0],
			TerminalMF2351.PROTOCOL_VERSION[1]
		};

		/// <summary>
		/// Holds the protocol state for one printer: credentials, session key, sequence counter,
		/// last request and response, and pending receipt data. It also builds each request frame.
		/// </summary>
		protected class ecr
		{
			/// <summary>
			/// Decrypts the Login reply with the admin-password key and reads the JSON into
			/// `keyObject`. The base64 `key` text is decoded into `keyBytes`, which later requests
			/// use as their TripleDES key.
			/// </summary>
			public void ReadSessionKey()
			{
				string json = Encoding.UTF8.GetString(TerminalMF2351.Encryption.Decrypt(this.answer, TerminalMF2351.PassKeyHashSHA256(this.adminPassword)));
				this.key = JsonConvert.DeserializeObject<TerminalMF2351.keyObject>(json);
				this.key.keyBytes = Convert.FromBase64String(this.key.key);
				this.key.key = Encoding.Default.GetString(this.key.keyBytes);
			}

			public void ReadAnswer()
			{
				this.answerString = Encoding.UTF8.GetString(TerminalMF2351.Encryption.Decrypt(this.answer, TerminalMF2351.PassKeyHashSHA256(this.adminPassword)));
			}

			/// <summary>
			/// Frame layout: header, operation bytes 1 and 0, then the encrypted length high byte
			/// first, then the body. `Login`, `Logout` and `Receipt` build frames the same way,
			/// with operation codes 2, 3 and 4.
			/// </summary>
			public byte[] Settings()
			{
				TerminalMF2351.settingsObject settings = new TerminalMF2351.settingsObject();
				settings.password = this.adminPassword;
				byte[] key = TerminalMF2351.PassKeyHashSHA256(this.adminPassword);
				byte[] encrypted = TerminalMF2351.Encryption.Encrypt(settings.ToJson(), key);
				List<byte> message = new List<byte>();
				message.AddRange(TerminalMF2351.REQUEST_HEADER);
				message.Add(1);
				message.Add(0);
				// Casting the length to short limits the body to 32767 bytes.
				byte[] lengthBytes = BitConverter.GetBytes((short)encrypted.Length);
				message.Add(lengthBytes[1]);
				message.Add(lengthBytes[0]);
				message.AddRange(encrypted);
				return message.ToArray();
			}

			/// <summary>
			/// `password` holds the numeric PIN from the connect settings and is sent as `pin`. The
			/// admin password is both sent in the body and used to derive the encryption key.
			/// </summary>
			public byte[] Login()
			{
				TerminalMF2351.loginObject login = new TerminalMF2351.loginObject();
				login.password = this.adminPassword;
				login.cashier = this.operatorId;
				login.pin = Convert.ToInt32(this.password);
				byte[] key = TerminalMF2351.PassKeyHashSHA256(this.adminPassword);
				byte[] encrypted = TerminalMF2351.Encryption.Encrypt(login.ToJson(), key);
				List<byte> message = new List<byte>();
				message.AddRange(TerminalMF2351.REQUEST_HEADER);
				message.Add(2);
				message.Add(0);
				byte[] lengthBytes = BitConverter.GetBytes((short)encrypted.Length);
				message.Add(lengthBytes[1]);
				message.Add(lengthBytes[0]);
				message.AddRange(encrypted);
				return message.ToArray();
			}

			public byte[] Logout()
			{
				TerminalMF2351.logoutObject logout = new TerminalMF2351.logoutObject();
				// Logout uses a sequence number and advances the counter, just like a receipt.
				logout.seq = this.seq++;
				byte[] keyBytes = this.key.keyBytes;
				byte[] encrypted = TerminalMF2351.Encryption.Encrypt(logout.ToJson(), keyBytes);
				List<byte> message = new List<byte>();
				message.AddRange(TerminalMF2351.REQUEST_HEADER);
				message.Add(3);
				message.Add(0);
				byte[] lengthBytes = BitConverter.GetBytes((short)encrypted.Length);
				message.Add(lengthBytes[1]);
				message.Add(lengthBytes[0]);
				message.AddRange(encrypted);
				return message.ToArray();
			}

			public byte[] Receipt(TerminalMF2351.receiptObject receipt)
			{
				byte[] keyBytes = this.key.keyBytes;
				byte[] encrypted = TerminalMF2351.Encryption.Encrypt(receipt.ToJson(), keyBytes);
				List<byte> message = new List<byte>();
				message.AddRange(TerminalMF2351.REQUEST_HEADER);
				message.Add(4);
				message.Add(0);
				byte[] lengthBytes = BitConverter.GetBytes((short)encrypted.Length);
				message.Add(lengthBytes[1]);
				message.Add(lengthBytes[0]);
				message.AddRange(encrypted);
				return message.ToArray();
			}

			/// <summary>
			/// When no length is given, the byte count is (digits + 1) / 2 rounded up. For example,
			/// "1234" gives 3 bytes, {0x00, 0x12, 0x34}. Text that is not a valid long gives an
			/// empty array.
			/// </summary>
			public byte[] LongToBCD(string value, int? arrayLengthNullable)
			{
				int arrayLength = arrayLengthNullable.GetValueOrDefault();
				if (arrayLength == 0)
				{
					arrayLength = (int)Math.Ceiling((decimal)(value.Length + 1) / 2m);
				}
				long number;
				if (!long.TryParse(value, out number))
				{
					return Array.Empty<byte>();
				}
				return this.LongToBCD(number, arrayLength);
			}

			public byte[] LongToBCD(long value)
			{
				return this.LongToBCD(value.ToString(), null);
			}

			/// <summary>
			/// Packs two decimal digits per byte, filling from the last byte backward. For example,
			/// 1234 with length 2 becomes {0x12, 0x34}. Digits that do not fit are dropped.
			/// </summary>
			public byte[] LongToBCD(long value, int arrayLength)
			{
				byte[] array = new byte[arrayLength];
				for (int i = 0; i < arrayLength; i++)
				{
					array[arrayLength - i - 1] = (byte)(value % 10L);
					value /= 10L;
					array[arrayLength - i - 1] |= (byte)(value % 10L << 4);
					value /= 10L;
				}
				return array;
			}

			/// <summary>
			/// Reverses the packing: {0x12, 0x34} gives 12, then 12 × 100 + 34 = 1234.
			/// </summary>
			public static long BCDToLong(ICollection<byte> bcdBytes)
			{
				long result = 0;
				foreach (byte b in bcdBytes)
				{
					result *= 100;
					result += 10 * (b >> 4);
					result += (b & 15);
				}
				return result;
			}

			public string password;

			public string adminPassword;

			public int operatorId;

			public TerminalMF2351.keyObject key;

			public byte[] request;

			public byte[] answer;

			public int seq;

			public TerminalMF2351.ecr.Error errorCode;

			public List<TerminalMF2351.itemObject> itemsList;

			public TerminalMF2351.receiptObject receipt;

			public string answerString;

			public enum Error
			{
				OK = 200,
				InternalECRError = 500,
				RequestError = 400,
				AccessDenied = 403,
				OperationCodeError = 404,
				PasswordEncryptError = 101,
				SessionKeyEncryptError = 102,
				SequenceNumberError = 104,
				JSONFormatError = 105,
				NotLastReceiptRecord = 141,
				PrinterGeneralError = 143,
				PrinterInitError = 144,
				PrinterNoPaper = 145,
				OperatorPasswordError = 111,
				OperatorNotExists = 112,
				OperatorDisabled = 113,
				OperatorActionError = 121,
				DepartmentNotExists = 151,
				PaymentLessThanTotal = 152,
				NeedSynchronizeECR = 155,
				WrongNumberRefundReceipt = 157,
				ReceiptAlreadyRefunded = 158,
				PriceAndQttyCheckFault = 159,
				PercentCheckFault = 160,
				ItemCodeEmpty = 161,
				ItemNameEmpty = 162,
				ReceiptTotalOverflow = 163,
				NonCashPaymentFault = 164,
				RowIsEmptyOrNegative = 165,
				RowCalculationError = 166,
				GeneralError = 255
			}
		}

		/// <summary>
		/// Serialized as JSON for the Receipt request. Because the public field names become the
		/// JSON property names, renaming a field changes what the printer receives.
		/// </summary>
		public class receiptObject : TerminalMF2351.baseObject
		{
			public receiptObject()
			{
				this.items = Array.Empty<TerminalMF2351.itemObject>();
			}

			public int seq;

			public decimal paidAmount;

			public decimal paidAmountCard;

			public decimal partialAmount;

			public decimal prePaymentAmount;

			public int mode;

			public bool useExtPOS;

			public TerminalMF2351.itemObject[] items;
		}

		/// <summary>
		/// One receipt line. It is serialized as a JSON object inside the receipt's `items` array,
		/// with the field names as property names.
		/// </summary>
		public class itemObject : TerminalMF2351.baseObject
		{
			public int dep;

			public decimal qty;

			public decimal price;

			public int productCode;

			public decimal discount;

			public int discountType;

			public decimal additionalDiscount;

			public int additionalDiscountType;

			public string productName;

			public decimal dp;

			public string unit;

			public string adgCode;

			public decimal totalPrice;
		}

		/// <summary>
		/// Filled from the Login reply. `keyBytes` is set after deserialization, from the base64
		/// text in `key`.
		/// </summary>
		public class keyObject : TerminalMF2351.baseObject
		{
			public string key;

			public byte[] keyBytes;

			public char[] keyChars;

			public keyObject()
			{
			}
		}

		public class loginObject : TerminalMF2351.baseObject
		{
			public string password;

			public int cashier;

			public int pin;
		}

		public class settingsObject : TerminalMF2351.baseObject
		{
			public string password;
		}

		public class logoutObject : TerminalMF2351.baseObject
		{
			public int seq;
		}

		/// <summary>
		/// Newtonsoft serializes every public field of the derived request types, so any public
		/// field added to them goes into the request body.
		/// </summary>
		public class baseObject
		{
			public string ToJson()
			{
				return JsonConvert.SerializeObject(this);
			}
		}

		/// <summary>
		/// TripleDES in ECB mode with PKCS7 padding, with no IV. Encrypting and decrypting need the
		/// same 24-byte key, either from `PassKeyHashSHA256` or from the session key.
		/// </summary>
		public static class Encryption
		{
			public static byte[] Encrypt(string input, byte[] key)
			{
				byte[] bytes = Encoding.UTF8.GetBytes(input);
				TripleDES tripleDES = new TripleDESCryptoServiceProvider();
				tripleDES.Mode = CipherMode.ECB;
				tripleDES.Padding = PaddingMode.PKCS7;
				tripleDES.Key = key;
				byte[] encrypted = tripleDES.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length);
				// `Clear` releases the algorithm's resources, including the key it holds, once the
				// single block transform is done.
				tripleDES.Clear();
				return encrypted;
			}

			public static byte[] Decrypt(byte[] input, byte[] key)
			{
				TripleDES tripleDES = new TripleDESCryptoServiceProvider();
				tripleDES.Key = key;
				tripleDES.Mode = CipherMode.ECB;
				tripleDES.Padding = PaddingMode.PKCS7;
				byte[] decrypted = tripleDES.CreateDecryptor().TransformFinalBlock(input, 0, input.Length);
				tripleDES.Clear();
				return decrypted;
			}
		}
	}
}
