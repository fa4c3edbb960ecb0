using System.Globalization;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Data;

namespace Warehouse.Business
{
    /// <summary>The program's state: the open database, its settings, who is signed in and the company.</summary>
    public static class BusinessDomain
    {
        static CompanyRecord currentCompany;

        /// <summary>The database the program works on; null until <see cref="TryConnect"/> succeeds.</summary>
        public static DataProvider DataAccessProvider { get; private set; }

        /// <summary>Told each time a database is connected (parts join their own data access to it).</summary>
        public static event Action<DataProvider> Connected;

        public static ConfigurationHolder AppConfiguration { get; } = new ConfigurationHolder();

        public static User LoggedUser { get; set; } = new User();

        /// <summary>The terminal's devices: receipt, kitchen and label printers, customer display.</summary>
        public static DeviceManagerBase DeviceManager { get; } = new DeviceManagerBase();

        public static CompanyRecord CurrentCompany
        {
            get => currentCompany ??= (DataAccessProvider != null ? CompanyRecord.GetDefault() : null) ?? new CompanyRecord();
            set => currentCompany = value;
        }

        public static DateTime Now => DateTime.Now;

        public static DateTime Today => DateTime.Today;

        /// <summary>Operations dated before this moment are closed for editing.</summary>
        public static DateTime CloseOperationsDatetime { get; private set; } = DateTime.MinValue;

        public static void SetCloseOperationsDatetime(DateTime value) => CloseOperationsDatetime = value;

        public static string GetFormattedDate(DateTime date) => date.ToString(AppConfiguration.DateFormat, CultureInfo.CurrentCulture);

        public static string GetFormattedDateTime(DateTime date) => date.ToString(AppConfiguration.DateFormat + " HH:mm", CultureInfo.CurrentCulture);

        /// <summary>
        /// Opens the provider named by its type (for example "Warehouse.Data.SQLite.DataProvider") on
        /// the database. False when the provider is unknown or the server does not answer.
        /// </summary>
        public static bool TryConnect(string provider, string server, uint port, string slaveServer, uint slavePort, string user, string password, string database)
        {
            try
            {
                var type = typeof(DataProvider).Assembly.GetType(provider) ?? Type.GetType(provider);
                if (type == null || !typeof(DataProvider).IsAssignableFrom(type))
                    return false;

                var dataProvider = (DataProvider)Activator.CreateInstance(type);
                dataProvider.Server = server;
                dataProvider.Port = port;
                dataProvider.User = user;
                dataProvider.Password = password;
                dataProvider.Database = database;
                if (!dataProvider.TryConnect())
                    return false;

                Disconnect();
                DataAccessProvider = dataProvider;
                Connected?.Invoke(dataProvider);
                return true;
            }
            catch (Exception ex)
            {
                ErrorHandling.LogException(ex, ErrorSeverity.Warning);
                return false;
            }
        }

        public static void Disconnect()
        {
            var provider = DataAccessProvider;
            DataAccessProvider = null;
            currentCompany = null;
            Entities.Caches.Clear();
            provider?.Dispose();
        }

        public static ExportImportConfig GetExportImportConfig(bool reload) => ExportImportConfig.Load();
    }

    /// <summary>The settings of the program, with the defaults a shop starts with.</summary>
    public class ConfigurationHolder
    {
        public bool VATIncluded { get; set; } = true;
        public bool AllowNegativeAvailability { get; set; } = true;
        public string BankNotesAndCoins { get; set; } = "500;200;100;50;20;10;5;2;1;0.5;0.2;0.1;0.05;0.02;0.01";
        public bool ExternalDisplayEnabled { get; set; }
        public bool CashReceiptPrinterEnabled { get; set; }
        public int CurrencyPrecision { get; set; } = 2;
        public int PurchaseCurrencyPrecision { get; set; } = 2;
        public int QuantityPrecision { get; set; } = 3;
        public bool RoundedPrices { get; set; } = true;
        public bool Mode24Hours { get; set; }
        public ItemsManagementType ItemsManagementType { get; set; } = ItemsManagementType.AveragePrice;
        public bool ItemsManagementUseLots { get; set; }
        public bool ItemsManagementUseLotsForAllItems { get; set; }
        public bool DocumentNumbersPerLocation { get; set; }
        public int StockTakingPriceType { get; set; }
        public string DateFormat { get; set; } = "dd/MM/yyyy";
    }
}
