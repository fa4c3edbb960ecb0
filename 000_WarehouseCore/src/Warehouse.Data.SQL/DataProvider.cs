using System.Data.Common;
using System.Reflection;

namespace Warehouse.Data.SQL
{
    /// <summary>
    /// What the SQL dialects share: the schema script, its seed rows, and the dialect's pieces the
    /// callers put in their own SQL (dates, hours, integers).
    /// </summary>
    public abstract class DataProvider : Data.DataProvider
    {
        public const string SchemaVersion = "1.0";

        /// <summary>The SQL that takes the date part of a column as text yyyy-MM-dd.</summary>
        public abstract string SqlDateOf(string column);

        /// <summary>The SQL value for the moment <paramref name="hours"/> hours ago.</summary>
        public abstract string SqlHoursAgo(int hours);

        /// <summary>The SQL that reads a text column as an integer.</summary>
        public virtual string SqlToInteger(string column) => "CAST(" + column + " AS SIGNED)";


        protected abstract string IdColumn { get; }
        protected virtual string BlobColumn => "BLOB";
        protected virtual string TextColumn => "TEXT";

        static string Resource(string name)
        {
            using var stream = typeof(DataProvider).Assembly.GetManifestResourceStream("Warehouse.Data.SQL." + name);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>The statements of a script, in this dialect.</summary>
        protected IEnumerable<string> Script(string name)
        {
            var text = Resource(name).Replace("{ID}", IdColumn).Replace("{BLOB}", BlobColumn).Replace("{TEXT}", TextColumn);
            var lines = text.Split('\n').Where(l => !l.TrimStart().StartsWith("--"));
            return string.Join("\n", lines).Split(';').Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        /// <summary>Creates the tables in the selected database and, for a new one, its seed rows and version.</summary>
        protected void CreateSchema(bool seed)
        {
            using var transaction = new DbTransaction(this);
            foreach (var statement in Script("schema.sql"))
                ExecuteNonQuery(statement);
            if (seed)
            {
                foreach (var statement in Script("seed.sql"))
                    ExecuteNonQuery(statement);
                ExecuteNonQuery("INSERT INTO appversion (Version, ProductID) VALUES (@v, 'ValtaTro')", new DbParam("v", SchemaVersion));
            }
            transaction.Complete();
        }

        /// <summary>Makes the schema and seed rows of a new database, selected for that while the selection is kept.</summary>
        protected void CreateSchemaIn(string name)
        {
            var selected = Database;
            Database = name;
            try
            {
                CreateSchema(true);
            }
            finally
            {
                Database = selected ?? name;
            }
        }

        public override bool CheckCompatible(string version)
        {
            var before = TableNames().Count;
            CreateSchema(false);
            var stored = ExecuteScalar<string>("SELECT Version FROM appversion ORDER BY ID DESC LIMIT 1");
            if (string.IsNullOrEmpty(stored))
                ExecuteNonQuery("INSERT INTO appversion (Version, ProductID) VALUES (@v, 'ValtaTro')", new DbParam("v", SchemaVersion));
            return before == TableNames().Count && (string.IsNullOrEmpty(version) || version == (stored ?? SchemaVersion));
        }

        /// <summary>The names of the tables of the selected database.</summary>
        public abstract List<string> TableNames();
    }
}
