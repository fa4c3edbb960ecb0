/*
 * Describes the hardware drivers to the licensing system as always valid, with a fixed name, a
 * translated description, an empty license type, no challenge code, and opting into cash receipt
 * printer handling.
 */
using Warehouse.Business;
using Warehouse.Business.Licensing;

namespace Warehouse.Hardware.Peldevio
{
	public class HardwareLicenseConsumer : ILicenseConsumer
	{
		public string Name
		{
			get
			{
				return "Neo Printer Drivers";
			}
		}

		public string Description
		{
			get
			{
				return Translator.GetString("Warehose Open Neo printer drivers.");
			}
		}

		public string LicenseType
		{
			get
			{
				return string.Empty;
			}
		}

		public string ChallengeCode
		{
			get
			{
				return null;
			}
		}

		public LicenseConsumerStatus Status
		{
			get
			{
				return LicenseConsumerStatus.Valid;
			}
		}

		public bool CareAboutCashReceiptPrinter
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Left empty because every property returns a constant, so there is no state to reload.
		/// </summary>
		public void Reinit()
		{
		}
	}
}
