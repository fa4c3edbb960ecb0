/*
 * Adapts the shared SQL provider to MySQL through MySqlConnector, supplying connection strings and
 * the dialect pieces the base class puts into its scripts and callers' SQL. CreateConnection is
 * the path every connection takes, and each one fixes its session mode on opening. CreateDatabase
 * makes the empty database on a server connection, then hands over to CreateSchemaIn for tables
 * and seed rows.
 */
using System.Data.Common;
using MySqlConnector;

namespace Warehouse.Data.MySQL
{
    /// <summary>A database on a MySQL or MariaDB server, for a Central.</summary>
    public class DataProvider : SQL.DataProvider
    {
        string ConnectionString(bool toServer) => new MySqlConnectionStringBuilder
        {
            Server = string.IsNullOrEmpty(Server) ? "127.0.0.1" : Server,
            Port = Port == 0 ? 3306u : Port,
            UserID = User ?? string.Empty,
            Password = Password ?? string.Empty,
            Database = toServer ? string.Empty : Database ?? string.Empty,
            CharacterSet = "utf8mb4",
            AllowUserVariables = true,
            ConvertZeroDateTime = true,
            Pooling = true
        }.ToString();

        protected override DbConnection CreateConnection(bool toServer = false)
        {
            // With no Database set, even a normal connection goes to the server alone.
            var connection = new MySqlConnection(ConnectionString(toServer || string.IsNullOrEmpty(Database)));
            connection.StateChange += (s, e) =>
            {
                // The handler fires on every change to Open, so a reopened connection gets the
                // session mode again.
                if (e.CurrentState == System.Data.ConnectionState.Open)
                {
                    // The program's SQL groups by fewer columns than it selects.
                    using var command = new MySqlCommand("SET SESSION sql_mode = REPLACE(@@sql_mode, 'ONLY_FULL_GROUP_BY', '')", connection);
                    command.ExecuteNonQuery();
                }
            };
            return connection;
        }

        public override void Disconnect()
        {
            // ClearAllPools empties every MySqlConnector pool in the process, not just this
            // provider's.
            MySqlConnection.ClearAllPools();
        }

        public override bool CheckDatabaseExists(string name)
        {
            using var connection = CreateConnection(true);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @n";
            var p = command.CreateParameter();
            p.ParameterName = "@n";
            p.Value = name;
            command.Parameters.Add(p);
            return Convert.ToInt64(command.ExecuteScalar()) > 0;
        }

        public override void CreateDatabase(string name, CreateDatabaseType type)
        {
            using (var connection = CreateConnection(true))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                // Identifiers cannot be parameters, so the name is quoted in backticks with any
                // backticks removed: my`db becomes `mydb`.
                command.CommandText = "CREATE DATABASE `" + name.Replace("`", "") + "` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci";
                command.ExecuteNonQuery();
            }

            // Runs after the server connection is closed; CreateSchemaIn selects the new database
            // for the script.
            CreateSchemaIn(name);
        }

        /// <summary>
        /// DATABASE() is the schema the connection selected, so this lists the tables of Database.
        /// </summary>
        public override List<string> TableNames() => ExecuteList<string>("SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE()");

        protected override string LastAutoIdSql => "SELECT LAST_INSERT_ID()";
        protected override string IdColumn => "BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY";
        protected override string BlobColumn => "LONGBLOB";
        protected override string TextColumn => "LONGTEXT";
        public override string CurrentDateTimeFunction => "NOW()";
        public override string SqlDateOf(string column) => "DATE_FORMAT(" + column + ", '%Y-%m-%d')";
        /// <summary>
        /// For 5 this gives NOW() - INTERVAL 5 HOUR.
        /// </summary>
        public override string SqlHoursAgo(int hours) => "NOW() - INTERVAL " + hours + " HOUR";
    }
}
