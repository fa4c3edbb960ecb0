/*
 * Sets up what the whole process shares: the data folder path, a one-time start, translation with
 * a fallback to the message itself, logging and readable database errors. EnsureStarted changes
 * the product and company names that CommonAppDataFolder puts in its path. It should therefore run
 * before that path is read.
 */
using System.Globalization;
using System.Text;
using Warehouse.Data;

namespace Warehouse.Business
{
    /// <summary>Where the program keeps its files. The VALTATRO_DATA setting moves the shared data folder.</summary>
    public static class StoragePaths
    {
        public const string DataFolderVariable = "VALTATRO_DATA";

        internal static string Product { get; set; } = "ValtaTro";
        internal static string Company { get; set; } = "SyneVik";

        /// <summary>The folder shared by every user of the machine (writable: under the user's data on Linux).</summary>
        public static string CommonAppDataFolder
        {
            get
            {
                // When the variable is set, it wins, made absolute against the current directory.
                var folder = Environment.GetEnvironmentVariable(DataFolderVariable);
                if (!string.IsNullOrWhiteSpace(folder))
                    return Path.GetFullPath(folder);
                var root = OperatingSystem.IsWindows()
                    ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                    : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Without the variable the path is the system folder, then the company name, then
                // the product name.
                return Path.Combine(root, Company, Product);
            }
        }
    }

    /// <summary>Starts the core once per process: names the data folder and installs the translations.</summary>
    public static class CoreBootstrap
    {
        /// <summary>
        /// Guards the check-and-start so two threads cannot both start the core.
        /// </summary>
        static readonly object sync = new object();

        public static bool Started { get; private set; }

        public static void EnsureStarted(string product, string company, ITranslationProvider provider)
        {
            lock (sync)
            {
                // Later calls are ignored, even with other names or another provider.
                if (Started)
                    return;
                StoragePaths.Product = product;
                StoragePaths.Company = company;
                // Makes the legacy code pages available through Encoding.GetEncoding.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                // With a null provider, the provider already installed stays in place.
                if (provider != null)
                {
                    // The provider is initialised before it is installed, so Translator never
                    // serves an uninitialised one.
                    provider.Init(product, Thread.CurrentThread, CultureInfo.CurrentUICulture);
                    Translator.Provider = provider;
                }
                // Set only after every step succeeds. If Init throws, the lock is released,
                // Started stays false and the next call tries again.
                Started = true;
            }
        }
    }

    public interface ITranslationProvider
    {
        void Init(string packageName, Thread thread, CultureInfo culture);
        void Reload();
        string GetString(string message, string context = null);
    }

    /// <summary>The program's texts in the user's language, through the installed provider.</summary>
    public static class Translator
    {
        public static ITranslationProvider Provider { get; set; }

        /// <summary>
        /// The message itself is returned when no provider is installed or it gives null.
        /// </summary>
        public static string GetString(string message, string context = null) =>
            Provider?.GetString(message, context) ?? message;

        public static string GetOperationTypeGlobalName(OperationType type)
        {
            // A space goes between a lowercase letter and the uppercase one after it, so
            // "StockTaking" becomes "Stock Taking". A run of capitals is not split.
            var words = System.Text.RegularExpressions.Regex.Replace(type.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
            return GetString(words);
        }
    }

    public static class ErrorHandling
    {
        /// <summary>Where the messages go besides the standard error (tests and hosts may listen).</summary>
        public static event Action<string, ErrorSeverity> Logged;

        public static void LogException(Exception ex) => LogException(ex, ErrorSeverity.Error);

        /// <summary>
        /// A null exception writes the severity with an empty message.
        /// </summary>
        public static void LogException(Exception ex, ErrorSeverity severity) => LogError(ex?.ToString(), severity);

        public static void LogError(string message, ErrorSeverity severity = ErrorSeverity.Error)
        {
            Console.Error.WriteLine("[" + severity + "] " + message);
            // Listeners run after the console write. An exception thrown by one reaches the
            // caller.
            Logged?.Invoke(message, severity);
        }
    }

    /// <summary>Says in words what went wrong with the database.</summary>
    public static class SqlErrorText
    {
        public static string Describe(Exception ex)
        {
            var inner = ex;
            // Unwraps nested wrappers down to the first one with no inner exception, or to one of
            // another kind. For an AggregateException that is its first inner exception.
            while ((inner is AggregateException || inner is System.Reflection.TargetInvocationException) && inner.InnerException != null)
                inner = inner.InnerException;
            switch (inner)
            {
                // A null exception gives empty text.
                case null:
                    return string.Empty;
                case System.Data.Common.DbException db:
                    return Translator.GetString("Database error: ") + db.Message;
                case TimeoutException:
                    return Translator.GetString("The database did not answer in time.");
                default:
                    return inner.Message;
            }
        }
    }
}
