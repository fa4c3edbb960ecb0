using System;
using System.IO;
using System.Linq;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Data;

namespace ValtaTro.Kiosk
{
    /// <summary>
    /// The terminal's SQLite file: where it lives, which is called kiosco, and the actions it gets its
    /// data through — opening it, taking a snapshot of it, replacing it and dropping it.
    /// </summary>
    public static class KioskDatabase
    {
        /// <summary>The name the file takes and the database answers to.</summary>
        public const string Name = "kiosco";

        const string SqliteProvider = "Warehouse.Data.SQLite.DataProvider";
        const string LanguageFile = "idioma.txt";

        static string language;

        /// <summary>
        /// The language the terminal's messages are in, saved beside the database under ProgramData: a
        /// choice of the device — the kiosk and every shift on it — and not of whoever signs in. The mark
        /// is read once per process, on the first ask; setting it writes the file and applies the
        /// language right away.
        /// </summary>
        public static string Language
        {
            get => language ?? (language = ReadLanguage());
            set
            {
                var code = value ?? string.Empty;

                CoreBootstrap.EnsureStarted("ValtaTro", "SyneVik", KioskTranslations.Provider);

                try
                {
                    Directory.CreateDirectory(StoragePaths.CommonAppDataFolder);
                    File.WriteAllText(Path.Combine(StoragePaths.CommonAppDataFolder, LanguageFile), code);
                }
                catch (Exception)
                {
                    // The language is in memory already; what the next run reads back is a detail.
                }

                language = code;
                KioskTranslations.Provider.Use(code);
            }
        }

        static string ReadLanguage()
        {
            CoreBootstrap.EnsureStarted("ValtaTro", "SyneVik", KioskTranslations.Provider);

            try
            {
                var path = Path.Combine(StoragePaths.CommonAppDataFolder, LanguageFile);

                if (File.Exists(path))
                    return File.ReadAllText(path).Trim();
            }
            catch (Exception)
            {
                // Read the language of the device instead.
            }

            return KioskTranslations.DeviceLanguage();
        }

        /// <summary>
        /// Reports the journal mode the current connection is in, by name.
        /// </summary>
        static void LogJournalMode(Warehouse.Data.SQL.DataProvider provider, Action<string> log)
        {
            try
            {
                var mode = provider.ExecuteScalar<string>("PRAGMA journal_mode") ?? string.Empty;
                log("Diario de la base: " + mode + ".");
            }
            catch (Exception ex)
            {
                log("No se pudo comprobar el diario de la base: " + ex.Message);
            }
        }

        /// <summary>
        /// Puts the database back to the DELETE journal mode and lets the connection go. Each step is on
        /// its own: whichever one fails, the rest still go through.
        /// </summary>
        public static void Close(Action<string> log = null)
        {
            try
            {
                if (BusinessDomain.DataAccessProvider is Warehouse.Data.SQL.DataProvider provider)
                {
                    var mode = provider.ExecuteScalar<string>("PRAGMA journal_mode=DELETE") ?? string.Empty;
                    log?.Invoke("Diario al cerrar: " + mode + ".");
                }
            }
            catch (Exception ex)
            {
                log?.Invoke("No se pudo devolver el diario al modo antiguo: " + ex.Message);
            }
            finally
            {
                try
                {
                    BusinessDomain.Disconnect();
                }
                catch (Exception ex)
                {
                    log?.Invoke("No se pudo soltar la base al cerrar: " + ex.Message);
                }
            }
        }

        /// <summary>Where the file lives on the machine.</summary>
        public static string FilePath()
        {
            CoreBootstrap.EnsureStarted("ValtaTro", "SyneVik", KioskTranslations.Provider);

            KioskTranslations.Provider.Use(Language);

            return Path.Combine(StoragePaths.CommonAppDataFolder, Name + ".db3");
        }

        /// <summary>
        /// Connects on that file, creating an empty database when there is none and marking the rows it
        /// starts with; then checks the schema and reads the negative availability setting. Returns the
        /// file path; throws when the provider cannot be opened.
        /// </summary>
        /// <param name="log">Where what it does is reported.</param>
        public static string Open(Action<string> log)
        {
            var path = FilePath();

            Directory.CreateDirectory(Path.GetDirectoryName(path));

            if (!BusinessDomain.TryConnect(SqliteProvider, string.Empty, 0u,
                                           string.Empty, 0u, string.Empty,
                                           string.Empty, Name) ||
                BusinessDomain.DataAccessProvider == null)
            {
                throw new InvalidOperationException(
                    Translator.GetString("The core could not open the SQLite provider."));
            }

            var provider = (Warehouse.Data.SQL.DataProvider)BusinessDomain.DataAccessProvider;
            var fresh = !File.Exists(path);

            if (fresh)
            {
                log("No hay base: creando la del kiosco, en blanco…");
                provider.CreateDatabase(Name, CreateDatabaseType.Empty);
            }

            provider.Database = Name;

            LogJournalMode(provider, log);

            provider.CheckCompatible(string.Empty);

            if (fresh)
                MarkSeedRows();

            BusinessDomain.AppConfiguration.AllowNegativeAvailability =
                ConfigEntry.GetBoolValue("AllowNegativeAvailability", -1, true);

            return path;
        }

        /// <summary>
        /// Remembers the highest ids of the customers and payment types the terminal's own seeds left
        /// behind, so whatever is beyond counts as loaded from the catalog.
        /// </summary>
        public static void MarkSeedRows()
        {
            KioskMarks.Set("seed.partners",
                Partner.GetAll().Select(p => p.Id).DefaultIfEmpty(0).Max());

            KioskMarks.Set("seed.paymenttypes",
                PaymentType.GetAll().Select(p => p.Id).DefaultIfEmpty(0).Max());
        }

        /// <summary>
        /// Drops the database and opens a new one in its place. Returns the new file's path.
        /// </summary>
        /// <param name="log">Where what it does is reported.</param>
        public static string Reset(Action<string> log)
        {
            var path = FilePath();

            log(Translator.GetString("Erasing the terminal database: ") + path);
            BusinessDomain.Disconnect();
            Shift.CURRENT_SHIFTID = 0;
            Shift.CURRENT_SHIFT = null;
            DeleteFiles(path);

            return Open(log);
        }

        /// <summary>
        /// Writes a committed snapshot of the open database to that path with VACUUM INTO rather than
        /// copying the live file; a file already at the path is deleted first.
        /// </summary>
        /// <param name="path">Where the copy goes.</param>
        public static string VacuumInto(string path)
        {
            var provider = BusinessDomain.DataAccessProvider as Warehouse.Data.SQL.DataProvider;

            if (provider == null)
                throw new InvalidOperationException(Translator.GetString("The terminal database is not open."));

            if (File.Exists(path))
                File.Delete(path);

            provider.ExecuteNonQuery("VACUUM INTO '" + path.Replace("'", "''") + "'");

            return path;
        }

        /// <summary>
        /// Moves the copy over the database: closes the connection, clears the shift and permissions,
        /// erases the old files, moves the copy in and opens it.
        /// </summary>
        /// <param name="sourcePath">The finished copy.</param>
        /// <param name="log">Where what it does is reported.</param>
        public static string Replace(string sourcePath, Action<string> log)
        {
            var path = FilePath();

            log(Translator.GetString("Replacing the terminal database: ") + path);
            Close(log);
            Shift.CURRENT_SHIFTID = 0;
            Shift.CURRENT_SHIFT = null;
            KioskPermissions.Clear();
            DeleteFiles(path);
            File.Move(sourcePath, path);

            return Open(log);
        }

        /// <summary>
        /// What one path is erased together with: the database file itself, the rollback journal
        /// SQLite leaves beside it, and the WAL and shared-memory pair of a database switched to write-ahead mode.
        /// </summary>
        public static void DeleteFiles(string path)
        {
            foreach (var file in new[] { path, path + "-journal", path + "-wal", path + "-shm" })
            {
                if (File.Exists(file))
                    File.Delete(file);
            }
        }

        /// <summary>True when the database holds a catalog — more than one item.</summary>
        public static bool HasCatalog()
            => Item.GetAll(null, false, false, true, false).Count > 1;

        /// <summary>True when the database is filled in and the terminal can sell already.</summary>
        public static bool IsReady()
            => HasCatalog() || FirstRun.Done();

        /// <summary>How many rows the database holds, for the kiosk's screens.</summary>
        public static KioskCounts Counts()
            => new KioskCounts(
                User.GetAll().Count(u => u.Id != 1),
                Location.GetAll(null, false).Count,
                Item.GetAll(null, false, false, true, false).Count,
                Partner.GetAll().Count,
                PaymentType.GetAll().Count,
                Currency.GetAll().Count);
    }
}
