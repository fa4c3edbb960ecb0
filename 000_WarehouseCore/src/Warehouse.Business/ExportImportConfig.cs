using System.Text;
using Newtonsoft.Json;
using Warehouse.Business.Entities;

namespace Warehouse.Business
{
    /// <summary>How this database exchanges data with a Central: its address, the account and the location codes it works for.</summary>
    public class ExportImportConfig
    {
        public const string EXPORT_IMPORT_CATEGORY = "Kiosk";
        public const string EXPORT_IMPORT_PROFILE = "Kiosk";
        public const string EXPORT_IMPORT_SETTINGS = "exportimport.settings";

        public int Mode { get; set; }
        public string UrlCloud { get; set; } = string.Empty;
        public string UrlCloudUser { get; set; } = string.Empty;
        public string UrlCloudPassword { get; set; } = string.Empty;
        /// <summary>The codes of the locations this terminal works for, comma-separated.</summary>
        public string EntityCodeOnImortExport { get; set; } = string.Empty;

        /// <summary>The saved settings (written as JSON in the custom configuration), or new ones.</summary>
        public static ExportImportConfig Load()
        {
            if (BusinessDomain.DataAccessProvider == null)
                return new ExportImportConfig();
            var stored = CustomConfig.Get(EXPORT_IMPORT_CATEGORY, EXPORT_IMPORT_PROFILE, EXPORT_IMPORT_SETTINGS, string.Empty).FirstOrDefault();
            if (stored?.Data == null || stored.Data.Length == 0)
                return new ExportImportConfig();
            return JsonConvert.DeserializeObject<ExportImportConfig>(Encoding.UTF8.GetString(stored.Data)) ?? new ExportImportConfig();
        }
    }
}
