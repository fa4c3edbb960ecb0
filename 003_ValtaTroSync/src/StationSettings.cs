using System.Text;
using Newtonsoft.Json;
using Warehouse.Business;
using Warehouse.Business.Entities;

namespace ValtaTro.Sync;

/// <summary>
/// Puente mínimo a la configuración de exportación e importación, para que la
/// pantalla de configuración y lo demás lean y escriban la MISMA configuración.
/// </summary>
public static class StationSettings
{
    /// <summary>Modo que se guarda al configurar la estación.</summary>
    public const int StationMode = 2;

    public static ExportImportConfig Load()
    {
        // Never throws: errors give a default config.
        try { return BusinessDomain.GetExportImportConfig(true) ?? new ExportImportConfig(); }
        catch (Exception) { return new ExportImportConfig(); }
    }

    public static ExportImportConfig Save(string cloudUrl, string user, string password, string locationCodes)
    {
        // Starts from the stored config, so fields not set here keep their saved values. Unlike
        // Load, failures here reach the caller.
        var config = BusinessDomain.GetExportImportConfig(true) ?? new ExportImportConfig();
        config.Mode = StationMode;
        // Trailing slashes are cut after trimming: " host/api// " becomes "host/api".
        config.UrlCloud = (cloudUrl ?? string.Empty).Trim().TrimEnd('/');
        config.UrlCloudUser = (user ?? string.Empty).Trim();
        // Una contraseña vacía no borra la guardada: una pantalla que no la muestre
        // no puede limpiarla por error.
        if (!string.IsNullOrEmpty(password)) config.UrlCloudPassword = password;
        config.EntityCodeOnImortExport = (locationCodes ?? string.Empty).Trim();
        // The whole config is stored as one JSON value.
        Write(ExportImportConfig.EXPORT_IMPORT_SETTINGS, JsonConvert.SerializeObject(config));
        // Reads back from storage so the caller gets what was actually saved.
        return BusinessDomain.GetExportImportConfig(true);
    }

    private static void Write(string key, string value)
    {
        var mine = CustomConfig.Get(ExportImportConfig.EXPORT_IMPORT_CATEGORY, ExportImportConfig.EXPORT_IMPORT_PROFILE, key, string.Empty).FirstOrDefault();
        if (mine == null || mine.Id == 0)
        {
            mine = new CustomConfig
            {
                Category = ExportImportConfig.EXPORT_IMPORT_CATEGORY, Profile = ExportImportConfig.EXPORT_IMPORT_PROFILE,
                Key = key, SubKey = string.Empty, Format = "bin", UserId = BusinessDomain.LoggedUser?.Id ?? 1,
                Data = Encoding.UTF8.GetBytes(value)
            };
        }
        else mine.Data = Encoding.UTF8.GetBytes(value);
        mine.CommitChanges();
    }
}
