/*
 * Keeps each database as a .db3 file in one folder and adapts the shared provider to SQLite.
 * CreateConnection builds a pooled read-write connection string for the current Database. It also
 * attaches a handler that registers regexp, now and curdate every time the connection opens.
 * CreateDatabase is the only method in this class that opens with ReadWriteCreate, so it is where
 * the file gets made, after which it calls CreateSchemaIn. ToDbValue and the SQL fragment
 * properties keep dates as yyyy-MM-dd HH:mm:ss text, so the first ten characters of a column are
 * its date.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Warehouse.Business;

namespace Warehouse.Data.SQLite
{
    /// <summary>
    /// A database in a file &lt;folder&gt;/&lt;name&gt;.db3, the folder being the server setting or, when that is
    /// empty, the shared data folder. Connecting never creates the file: <see cref="CreateDatabase"/> does.
    /// The functions the MySQL-style SQL of the program calls (NOW, CURDATE, REGEXP) are added to each connection.
    /// </summary>
    public class DataProvider : SQL.DataProvider
    {
        /// <summary>
        /// An empty Server means the shared data folder; a Server of "/data" means that folder
        /// itself.
        /// </summary>
        public string Folder => string.IsNullOrEmpty(Server) ? StoragePaths.CommonAppDataFolder : Server;

        /// <summary>
        /// For example, Folder "/data" and name "shop" give "/data/shop.db3".
        /// </summary>
        public string FileOf(string name) => Path.Combine(Folder, name + ".db3");

        protected override DbConnection CreateConnection(bool toServer = false)
        {
            // ReadWrite makes opening fail on a missing file instead of creating an empty one.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = FileOf(Database),
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = true,
                DefaultTimeout = 60
            };
            var connection = new SqliteConnection(builder.ToString());
            // Functions added with CreateFunction belong to the open connection, so they are added
            // again on every change to Open, including when the same object is reopened.
            connection.StateChange += (s, e) =>
            {
                if (e.CurrentState == System.Data.ConnectionState.Open)
                    AddFunctions(connection);
            };
            return connection;
        }

        static void AddFunctions(SqliteConnection connection)
        {
            // SQLite turns X REGEXP Y into regexp(Y, X), so the pattern comes first. A NULL on
            // either side gives false. The final true marks the function deterministic.
            connection.CreateFunction("regexp", (string pattern, string input) => input != null && pattern != null && Regex.IsMatch(input, pattern), true);
            // now and curdate are registered as non-deterministic because their value changes with
            // time. They give local time in the same text format that ToDbValue writes.
            connection.CreateFunction("now", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), false);
            connection.CreateFunction("curdate", () => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), false);
        }

        /// <summary>A file database answers when its file can be opened; a missing file is not created here.</summary>
        public override bool TryConnect()
        {
            // With no database chosen, or no file yet, success only means the folder exists or
            // could be made, so CreateDatabase has somewhere to write.
            if (string.IsNullOrEmpty(Database) || !File.Exists(FileOf(Database)))
                return Directory.Exists(Folder) || Directory.CreateDirectory(Folder).Exists;
            return base.TryConnect();
        }

        public override void Disconnect()
        {
            // Clears the pooled handles, which would otherwise keep the file open after
            // connections are disposed.
            SqliteConnection.ClearAllPools();
        }

        public override bool CheckDatabaseExists(string name) => File.Exists(FileOf(name));

        public override void CreateDatabase(string name, CreateDatabaseType type)
        {
            Directory.CreateDirectory(Folder);
            var file = FileOf(name);
            // Opening once with ReadWriteCreate and no pooling creates the empty file, which
            // CreateSchemaIn then fills.
            using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString()))
                connection.Open();

            CreateSchemaIn(name);
        }

        public override List<string> TableNames() => ExecuteList<string>("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'");

        protected override string LastAutoIdSql => "SELECT last_insert_rowid()";
        protected override string IdColumn => "INTEGER PRIMARY KEY AUTOINCREMENT";
        public override string CurrentDateTimeFunction => "datetime('now', 'localtime')";
        public override string SqlDateOf(string column) => "substr(" + column + ", 1, 10)";
        /// <summary>
        /// For example, 3 hours gives datetime('now', 'localtime', '-3 hours').
        /// </summary>
        public override string SqlHoursAgo(int hours) => "datetime('now', 'localtime', '-" + hours + " hours')";
        public override string SqlToInteger(string column) => "CAST(" + column + " AS INTEGER)";

        protected override object ToDbValue(object value)
        {
            // A DateTime is stored as invariant text, so it sorts and compares as text alongside
            // now() and datetime('now', 'localtime').
            if (value is DateTime date)
                return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return base.ToDbValue(value);
        }
    }
}
