/*
 * Runs SQL with named parameters through one shared helper, Run, which the execute methods use
 * either directly or through ExecuteTable. Run uses the flow's transaction connection when
 * BeginTransaction has opened one, and otherwise opens and disposes a connection for each call.
 * Query results are first read in full into a DataTable. MapRow then turns each row into a scalar,
 * an ObjectsContainer filled as Value1..ValueN, or an object whose properties match the columns,
 * and ConvertValue bridges the types. Transaction state and the last inserted key live in
 * AsyncLocal fields, so they follow the async flow rather than the thread. BeginTransaction and
 * EndTransaction must come in pairs; nested levels share the outer connection, which commits or
 * rolls back once.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using Warehouse.Data.Model;

namespace Warehouse.Data
{
    /// <summary>
    /// The way to the database: runs SQL with named parameters, maps rows to objects by their
    /// [DbColumn] properties, and keeps transactions. Each dialect (SQLite, MySQL) derives from
    /// <see cref="SQL.DataProvider"/> and says how to open a connection.
    /// </summary>
    public abstract partial class DataProvider : IDisposable
    {
        /// <summary>
        /// Column-to-property maps, built once per type by ColumnMap and shared by every provider
        /// instance.
        /// </summary>
        static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> columnMaps = new ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>>();
        /// <summary>
        /// Each async flow sees its own transaction. A flow started inside one inherits the
        /// reference to the same state object, so Depth and Failed changes are shared.
        /// </summary>
        readonly AsyncLocal<TransactionState> transaction = new AsyncLocal<TransactionState>();
        /// <summary>
        /// Set after each statement starting with INSERT that runs through ExecuteNonQuery. Insert
        /// and SaveEntity's insert do not set it.
        /// </summary>
        readonly AsyncLocal<long> lastAutoId = new AsyncLocal<long>();
        FieldTranslationCollection fieldsTable;

        /// <summary>
        /// One open database transaction shared by nested Begin/End pairs. Depth counts the open
        /// levels, and Failed records that some level ended without completing.
        /// </summary>
        sealed class TransactionState
        {
            public DbConnection Connection;
            public System.Data.Common.DbTransaction Transaction;
            public int Depth;
            public bool Failed;
        }

        public string Server { get; set; }
        public uint Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public virtual string Database { get; set; }

        /// <summary>The aliases every report and list selects its fields under.</summary>
        public FieldTranslationCollection FieldsTable => fieldsTable ??= new FieldTranslationCollection();

        /// <summary>How many rows one INSERT may carry.</summary>
        public virtual int MaxInsertedRows => 500;

        /// <summary>The columns of an operation row (the operation's and its line's), under the names the operation and line classes map.</summary>
        public virtual string OperationDefaultAliases =>
            "operations.Acct AS OperationNumber, operations.Id AS DetailId, operations.OperType AS OperationType, operations.ObjectID AS OperationLocationId, " +
            "operations.PartnerID AS PartnerId, operations.OperatorID AS UserId, operations.UserID AS LoggedUserId, operations.Date AS OperationDate, " +
            "operations.UserRealTime AS OperationDateTime, operations.Note AS Note, operations.SrcDocID AS ReferenceDocumentId, " +
            "operations.GoodID AS ItemId, operations.Qtty AS Quantity, operations.Sign AS Sign, operations.PriceIn AS PriceIn, operations.PriceOut AS PriceOut, " +
            "operations.VATIn AS VATIn, operations.VATOut AS VATOut, operations.Discount AS Discount, operations.Lot AS Lot, operations.LotID AS LotId";

        /// <summary>The short names used to number documents, per operation type.</summary>
        public static Dictionary<OperationType, string> OperationAbbreviations { get; } = new Dictionary<OperationType, string>
        {
            { OperationType.Purchase, "PUR" }, { OperationType.Sale, "SAL" }, { OperationType.Waste, "WST" },
            { OperationType.StockTaking, "STK" }, { OperationType.TransferIn, "TRI" }, { OperationType.Transfer, "TRO" },
            { OperationType.WriteOff, "WOF" }, { OperationType.PurchaseOrder, "PO" }, { OperationType.Offers, "OFR" },
            { OperationType.ProformaInvoice, "PRF" }, { OperationType.Consignment, "CON" }, { OperationType.ConsignmentSale, "CSA" },
            { OperationType.ConsignmentReturn, "CRT" }, { OperationType.SalesOrder, "SO" }, { OperationType.DebitNote, "DN" },
            { OperationType.CreditNote, "CN" }, { OperationType.WarrantyCard, "WAR" }, { OperationType.TransferOrder, "TO" },
            { OperationType.RestaurantOrder, "RO" }, { OperationType.SaleReturn, "SRT" }, { OperationType.PurchaseReturn, "PRT" }
        };

        #region Connections

        /// <summary>A new, closed connection to the selected database (or to the server when <paramref name="toServer"/>).</summary>
        protected abstract DbConnection CreateConnection(bool toServer = false);

        /// <summary>Opens a connection once to see that the server answers.</summary>
        public virtual bool TryConnect()
        {
            // With no Database selected, it connects to the server itself. A failure surfaces as
            // an exception from Open; otherwise the method returns true.
            using var connection = CreateConnection(string.IsNullOrEmpty(Database));
            connection.Open();
            return true;
        }

        /// <summary>
        /// The base has nothing to release; the SQLite provider clears its pools here, and Dispose
        /// calls this method.
        /// </summary>
        public virtual void Disconnect()
        {
        }

        public abstract void CreateDatabase(string name, CreateDatabaseType type);

        public abstract bool CheckDatabaseExists(string name);

        /// <summary>Checks that the open database holds the schema, and adds the tables it lacks. True when it was complete.</summary>
        public abstract bool CheckCompatible(string version);

        /// <summary>
        /// Inside a transaction, the action runs on that connection and transaction and leaves them
        /// open. Outside one, the connection lives only for this action, so results must be read
        /// completely inside it, which is why queries are materialised into DataTables.
        /// </summary>
        T Run<T>(Func<DbConnection, System.Data.Common.DbTransaction, T> action)
        {
            var state = transaction.Value;
            if (state != null)
                return action(state.Connection, state.Transaction);

            using var connection = CreateConnection();
            connection.Open();
            return action(connection, null);
        }

        /// <summary>
        /// Null parameters and repeated names are skipped, so the first occurrence wins:
        /// DbParam("id", 1) followed by DbParam("id", 2) binds 1. Values pass through ToDbValue, so
        /// enums and bools reach the driver as integers. Every command gets a 300-second timeout.
        /// </summary>
        DbCommand NewCommand(DbConnection connection, System.Data.Common.DbTransaction tx, string commandText, DbParam[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = commandText;
            command.Transaction = tx;
            command.CommandTimeout = 300;
            if (parameters != null)
            {
                foreach (var p in parameters)
                {
                    if (p == null || command.Parameters.Contains(p.ParameterName))
                        continue;
                    var dbp = command.CreateParameter();
                    dbp.ParameterName = p.ParameterName;
                    dbp.Value = ToDbValue(p.Value);
                    command.Parameters.Add(dbp);
                }
            }
            return command;
        }

        /// <summary>
        /// null becomes DBNull, an enum its long value, and a bool 1 or 0. Other values pass
        /// unchanged unless a dialect overrides this, as the SQLite provider does for DateTime.
        /// </summary>
        protected virtual object ToDbValue(object value)
        {
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case Enum e:
                    return Convert.ToInt64(e, CultureInfo.InvariantCulture);
                case bool b:
                    return b ? 1 : 0;
                default:
                    return value;
            }
        }

        #endregion

        /// <summary>The SQL function that gives the date and time now.</summary>
        public abstract string CurrentDateTimeFunction { get; }

        /// <summary>
        /// The helper receives this dialect's SQL text for the current date and time.
        /// </summary>
        public SqlHelper GetSqlHelper() => new SqlHelper(CurrentDateTimeFunction);

        #region Transactions

        /// <summary>
        /// A nested call only raises Depth. The first call opens a connection and a transaction and
        /// keeps both until the matching outermost EndTransaction. For example, two Begin calls
        /// give Depth 2 on one connection.
        /// </summary>
        public void BeginTransaction()
        {
            var state = transaction.Value;
            if (state != null)
            {
                state.Depth++;
                return;
            }

            var connection = CreateConnection();
            connection.Open();
            transaction.Value = new TransactionState { Connection = connection, Transaction = connection.BeginTransaction(), Depth = 1 };
        }

        /// <summary>Ends one level; the outermost level commits, unless a level below it failed.</summary>
        public void EndTransaction(bool completed)
        {
            // Without a transaction in this flow, the call does nothing.
            var state = transaction.Value;
            if (state == null)
                return;

            // One inner level ending incomplete rolls back the whole transaction. For example,
            // Begin, Begin, End(false), End(true) ends in Rollback.
            if (!completed)
                state.Failed = true;
            if (--state.Depth > 0)
                return;

            // The flow's state is cleared before Commit or Rollback, so even if they throw, the
            // flow no longer points at a finished transaction. The finally block disposes both
            // objects either way.
            transaction.Value = null;
            try
            {
                if (state.Failed)
                    state.Transaction.Rollback();
                else
                    state.Transaction.Commit();
            }
            finally
            {
                state.Transaction.Dispose();
                state.Connection.Dispose();
            }
        }

        public bool InTransaction => transaction.Value != null;

        #endregion

        #region Execution

        /// <summary>
        /// Returns the number of affected rows. After a statement starting with INSERT (leading
        /// spaces ignored), the dialect's last-key query runs on the same connection and
        /// transaction, because SQLite's last_insert_rowid is per connection. An INSERT behind a
        /// comment or a WITH clause is not detected.
        /// </summary>
        public int ExecuteNonQuery(string commandText, params DbParam[] parameters)
        {
            return Run((c, t) =>
            {
                int rows;
                using (var command = NewCommand(c, t, commandText, parameters))
                    rows = command.ExecuteNonQuery();
                if (commandText.TrimStart().StartsWith("INSERT", StringComparison.OrdinalIgnoreCase))
                {
                    using var last = NewCommand(c, t, LastAutoIdSql, null);
                    lastAutoId.Value = Convert.ToInt64(last.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                return rows;
            });
        }

        public object ExecuteScalar(string commandText, params DbParam[] parameters)
        {
            return Run((c, t) =>
            {
                using var command = NewCommand(c, t, commandText, parameters);
                return command.ExecuteScalar();
            });
        }

        /// <summary>
        /// NULL or no row becomes default(T): MAX or SUM over no rows gives 0 for long or double.
        /// </summary>
        public T ExecuteScalar<T>(string commandText, params DbParam[] parameters)
        {
            return (T)ConvertValue(ExecuteScalar(commandText, parameters), typeof(T));
        }

        public bool IsDBNull(object value) => value == null || value is DBNull;

        /// <summary>The rows of the query, read in full: the reader holds no connection.</summary>
        public IDataReader ExecuteReader(string commandText, params DbParam[] parameters)
        {
            // Reading from a DataTable means the connection is already closed, or back with its
            // transaction, before the caller reads anything.
            return ExecuteTable(commandText, parameters).CreateDataReader();
        }

        /// <summary>
        /// Every column is typed object, so driver values reach ConvertValue unchanged.
        /// </summary>
        public DataTable ExecuteTable(string commandText, params DbParam[] parameters)
        {
            return Run((c, t) =>
            {
                using var command = NewCommand(c, t, commandText, parameters);
                using var reader = command.ExecuteReader();
                var table = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var name = reader.GetName(i);
                    var unique = name;
                    // Repeated column names get a number: a second ID becomes ID2 and a third ID3,
                    // so no value is lost.
                    for (int n = 2; table.Columns.Contains(unique); n++)
                        unique = name + n;
                    table.Columns.Add(unique, typeof(object));
                }
                var values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    // The array is reused for each row; Rows.Add copies its values into a new row.
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
                return table;
            });
        }

        /// <summary>
        /// Each row goes through MapRow, so T may be a scalar, an ObjectsContainer or a class.
        /// </summary>
        public List<T> ExecuteList<T>(string commandText, params DbParam[] parameters)
        {
            var table = ExecuteTable(commandText, parameters);
            var result = new List<T>(table.Rows.Count);
            foreach (DataRow row in table.Rows)
                result.Add(MapRow<T>(row));
            return result;
        }

        public T[] ExecuteArray<T>(string commandText, params DbParam[] parameters) => ExecuteList<T>(commandText, parameters).ToArray();

        /// <summary>
        /// Gives the first row, or default(T) when there are none (null for classes, 0 for
        /// numbers). Every row is still read.
        /// </summary>
        public T ExecuteObject<T>(string commandText, params DbParam[] parameters)
        {
            var list = ExecuteList<T>(commandText, parameters);
            return list.Count > 0 ? list[0] : default;
        }

        /// <summary>
        /// No query runs here; the model gets a delegate that runs this text with these parameters
        /// whenever it calls it.
        /// </summary>
        public LazyListModel<T> ExecuteLazyModel<T>(string commandText, params DbParam[] parameters)
        {
            return new LazyListModel<T>(() => ExecuteList<T>(commandText, parameters));
        }

        /// <summary>
        /// Column 0 is the key and column 1 the value, or the value type's default with a single
        /// column. A later row with the same key replaces the earlier one.
        /// </summary>
        public Dictionary<TKey, TValue> ExecuteDictionary<TKey, TValue>(string commandText, params DbParam[] parameters)
        {
            var result = new Dictionary<TKey, TValue>();
            foreach (DataRow row in ExecuteTable(commandText, parameters).Rows)
                result[(TKey)ConvertValue(row[0], typeof(TKey))] = (TValue)ConvertValue(row.Table.Columns.Count > 1 ? row[1] : null, typeof(TValue));
            return result;
        }

        /// <summary>Runs a report or list query with the filters of the data query applied to its columns.</summary>
        public DataQueryResult ExecuteDataQuery(DataQuery dataQuery, string commandText, params DbParam[] parameters)
        {
            // A copy, so the filters can add their parameters without changing the caller's array.
            var all = new List<DbParam>(parameters ?? Array.Empty<DbParam>());
            var table = ExecuteTable(ApplyFilters(dataQuery, commandText, all), all.ToArray());
            return new DataQueryResult(dataQuery, table);
        }

        public LazyListModel<T> ExecuteDataQuery<T>(DataQuery dataQuery, string commandText, params DbParam[] parameters)
        {
            var all = new List<DbParam>(parameters ?? Array.Empty<DbParam>());
            var sql = ApplyFilters(dataQuery, commandText, all);
            return ExecuteLazyModel<T>(sql, all.ToArray());
        }

        /// <summary>
        /// Each filter of the query may add parameters and returns a condition, given the fields
        /// table and the alias dq; empty conditions are dropped. With no conditions the text is
        /// unchanged. Otherwise the query is wrapped as SELECT * FROM (query) dq WHERE c1 AND c2,
        /// so the conditions see the inner query's column names.
        /// </summary>
        protected virtual string ApplyFilters(DataQuery dataQuery, string commandText, List<DbParam> parameters)
        {
            var conditions = new List<string>();
            if (dataQuery != null)
            {
                foreach (var filter in dataQuery.Filters)
                {
                    var condition = filter.ToSql(FieldsTable, "dq", parameters);
                    if (!string.IsNullOrEmpty(condition))
                        conditions.Add(condition);
                }
            }
            if (conditions.Count == 0)
                return commandText;

            return "SELECT * FROM (" + commandText + ") dq WHERE " + string.Join(" AND ", conditions);
        }

        /// <summary>The key the database gave the last row inserted through <see cref="ExecuteNonQuery"/> in this flow.</summary>
        public long GetLastAutoId() => lastAutoId.Value;

        #endregion

        #region Mapping

        /// <summary>
        /// Two passes. First, [DbColumn] properties, public or not, are keyed by the attribute's
        /// column name. Second, public settable properties are added under their own name when that
        /// key is still free, so one property can be filled from either name. Indexers and
        /// properties without a setter are skipped. Keys ignore case, so a column "id" fills ID.
        /// </summary>
        static Dictionary<string, PropertyInfo> ColumnMap(Type type)
        {
            return columnMaps.GetOrAdd(type, t =>
            {
                var map = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
                {
                    if (property.GetIndexParameters().Length > 0 || property.SetMethod == null)
                        continue;
                    var column = property.GetCustomAttribute<DbColumnAttribute>(true);
                    if (column != null)
                        map[column.Column] = property;
                }
                foreach (var property in t.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (property.GetIndexParameters().Length == 0 && property.SetMethod != null && !map.ContainsKey(property.Name))
                        map[property.Name] = property;
                }
                return map;
            });
        }

        /// <summary>
        /// Such types are read straight from column 0 instead of being built and filled. object is
        /// included so List&lt;object&gt; gets the first column raw.
        /// </summary>
        static bool IsScalar(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
                   type == typeof(DateTime) || type == typeof(byte[]) || type == typeof(Guid) || type == typeof(object);
        }

        public static T MapRow<T>(DataRow row) => (T)MapRow(typeof(T), row);

        public static object MapRow(Type type, DataRow row)
        {
            if (IsScalar(type))
                return ConvertValue(row[0], type);

            // The true argument allows a non-public parameterless constructor.
            var item = Activator.CreateInstance(type, true);
            // ObjectsContainer types are recognised by name. Each ValueN comes from a column named
            // ValueN, otherwise from column N-1 by position, otherwise the default. For example,
            // SELECT MAX(a), MIN(b) fills Value1 and Value2 by position.
            if (type.IsGenericType && type.Name.StartsWith("ObjectsContainer", StringComparison.Ordinal))
            {
                var args = type.GetGenericArguments();
                for (int i = 0; i < args.Length; i++)
                {
                    var name = "Value" + (i + 1);
                    var value = row.Table.Columns.Contains(name) ? row[name] : i < row.Table.Columns.Count ? row[i] : null;
                    type.GetProperty(name).SetValue(item, ConvertValue(value, args[i]));
                }
                return item;
            }

            // Columns without a property are ignored, and properties without a column keep what
            // the constructor set. IDbLoaded objects are told once all columns are set.
            var map = ColumnMap(type);
            foreach (DataColumn column in row.Table.Columns)
            {
                if (map.TryGetValue(column.ColumnName, out var property))
                    property.SetValue(item, ConvertValue(row[column], property.PropertyType));
            }
            (item as IDbLoaded)?.OnLoaded();
            return item;
        }

        /// <summary>Converts a value read from the database: NULL becomes the default of the type.</summary>
        public static object ConvertValue(object value, Type type)
        {
            // NULL gives the type's default: 0, false or DateTime.MinValue for value types, and
            // null for Nullable and reference types.
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull)
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (target.IsInstanceOfType(value))
                return value;
            if (target == typeof(object))
                return value;
            // Enums take numbers, even as text, or names ignoring case: "2" gives value 2, and
            // "sale" gives Sale.
            if (target.IsEnum)
            {
                if (value is string s && !long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                    return Enum.Parse(target, s, true);
                return Enum.ToObject(target, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            // Text is true only for "1" or "true" in any case, so "yes" is false. A number is true
            // when it is not zero.
            if (target == typeof(bool))
            {
                if (value is string text)
                    return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
            }
            if (target == typeof(DateTime))
            {
                // Text is parsed with the invariant culture, and empty text gives
                // DateTime.MinValue. Other values fall through to ChangeType.
                if (value is string date)
                    return string.IsNullOrEmpty(date) ? DateTime.MinValue : DateTime.Parse(date, CultureInfo.InvariantCulture);
                if (value is DateTimeOffset offset)
                    return offset.DateTime;
            }
            // A DateTime becomes text in the same yyyy-MM-dd HH:mm:ss format the SQLite provider
            // writes.
            if (target == typeof(string))
                return value is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (target == typeof(byte[]) && value is string str)
                return System.Text.Encoding.UTF8.GetBytes(str);
            // Everything else uses invariant conversion, e.g. long to int, or "1.5" to double with
            // a dot as the decimal separator.
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        #endregion

        #region Entities

        /// <summary>The columns an object writes: its [DbColumn] properties that are not read-only.</summary>
        public static IEnumerable<(string Column, object Value)> GetColumnValues(object entity)
        {
            // Only [DbColumn] properties that are not ReadOnly and have a getter are read, public
            // or not. Values are read lazily while the sequence is enumerated.
            foreach (var property in entity.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var column = property.GetCustomAttribute<DbColumnAttribute>(true);
                if (column == null || column.ReadOnly || property.GetMethod == null || property.GetIndexParameters().Length > 0)
                    continue;
                var value = property.GetValue(entity);
                // A null string is written as '' rather than NULL; other nulls become DBNull
                // through ToDbValue.
                yield return (column.Column, value == null && property.PropertyType == typeof(string) ? string.Empty : value);
            }
        }

        /// <summary>
        /// Backtick quoting, which SQLite accepts as well; a dialect may override it.
        /// </summary>
        protected virtual string QuoteName(string name) => "`" + name + "`";

        /// <summary>Inserts the row and returns its new key.</summary>
        public long Insert(string table, IEnumerable<(string Column, object Value)> values)
        {
            // Any ID column is dropped so the database assigns the key. Placeholders come from the
            // parameter names in column order.
            var list = values.Where(v => !v.Column.Equals("ID", StringComparison.OrdinalIgnoreCase)).ToList();
            var parameters = list.Select((v, i) => new DbParam("p" + i, v.Value)).ToArray();
            var sql = "INSERT INTO " + table + " (" + string.Join(", ", list.Select(v => QuoteName(v.Column))) + ") VALUES (" +
                      string.Join(", ", parameters.Select(p => p.ParameterName)) + ")";
            // The insert and the last-key query run inside one Run call so they share a
            // connection. This path leaves GetLastAutoId unchanged.
            return Run((c, t) =>
            {
                using (var command = NewCommand(c, t, sql, parameters))
                    command.ExecuteNonQuery();
                using var last = NewCommand(c, t, LastAutoIdSql, null);
                return Convert.ToInt64(last.ExecuteScalar(), CultureInfo.InvariantCulture);
            });
        }

        /// <summary>
        /// The dialect's query for the key of the last row inserted on the connection, e.g.
        /// last_insert_rowid() in SQLite.
        /// </summary>
        protected abstract string LastAutoIdSql { get; }

        /// <summary>
        /// Returns the number of rows changed, which is 0 when no row has that ID.
        /// </summary>
        public int Update(string table, long id, IEnumerable<(string Column, object Value)> values)
        {
            var list = values.Where(v => !v.Column.Equals("ID", StringComparison.OrdinalIgnoreCase)).ToList();
            var parameters = list.Select((v, i) => new DbParam("p" + i, v.Value)).Append(new DbParam("id", id)).ToArray();
            var sql = "UPDATE " + table + " SET " + string.Join(", ", list.Select((v, i) => QuoteName(v.Column) + " = @p" + i)) + " WHERE ID = @id";
            return ExecuteNonQuery(sql, parameters);
        }

        /// <summary>Saves an object with an ID column: inserts it when the ID is 0 (and sets the new ID), else updates it.</summary>
        public long SaveEntity(string table, object entity)
        {
            // The type must map a column or property named ID in any case, or the lookup throws.
            var idProperty = ColumnMap(entity.GetType())["ID"];
            var id = Convert.ToInt64(idProperty.GetValue(entity), CultureInfo.InvariantCulture);
            var values = GetColumnValues(entity);
            // A positive ID not found in the table is inserted with that same ID, and an ID of 0
            // or less gets a new one. For example, ID 15 missing inserts row 15, while ID 0 writes
            // the new key back.
            if (id <= 0 || ExecuteScalar<long>("SELECT COUNT(*) FROM " + table + " WHERE ID = @id", new DbParam("id", id)) == 0)
            {
                var newId = id > 0 ? InsertWithId(table, id, values) : Insert(table, values);
                // The key is converted to the ID property's type, such as int, before it is set.
                idProperty.SetValue(entity, ConvertValue(newId, idProperty.PropertyType));
                return newId;
            }
            Update(table, id, values);
            return id;
        }

        long InsertWithId(string table, long id, IEnumerable<(string Column, object Value)> values)
        {
            // ID is put first explicitly and removed from the values so it is not listed twice.
            var list = values.Where(v => !v.Column.Equals("ID", StringComparison.OrdinalIgnoreCase)).Prepend((Column: "ID", Value: (object)id)).ToList();
            var parameters = list.Select((v, i) => new DbParam("p" + i, v.Value)).ToArray();
            ExecuteNonQuery("INSERT INTO " + table + " (" + string.Join(", ", list.Select(v => QuoteName(v.Column))) + ") VALUES (" +
                            string.Join(", ", parameters.Select(p => p.ParameterName)) + ")", parameters);
            // Returns the given ID; ExecuteNonQuery has also stored the database's last key.
            return id;
        }

        public T GetById<T>(string table, long id) => ExecuteObject<T>("SELECT * FROM " + table + " WHERE ID = @id", new DbParam("id", id));

        /// <summary>The shifts opened in the period; a period ending at midnight takes in that whole day.</summary>
        public IEnumerable<T> GetAllShift<T>(DateTime filterDateBegin, DateTime filterDateEnd)
        {
            // An end exactly at midnight takes in that whole day by moving to the next midnight.
            // Any other end stays as given, and is excluded.
            var end = filterDateEnd == filterDateEnd.Date ? filterDateEnd.AddDays(1) : filterDateEnd;
            return ExecuteList<T>("SELECT * FROM shift WHERE DateTimeOpen >= @begin AND DateTimeOpen < @end ORDER BY DateTimeOpen",
                new DbParam("begin", filterDateBegin), new DbParam("end", end));
        }

        /// <summary>
        /// Returns the number of rows removed, which is 0 when none match.
        /// </summary>
        public int DeleteById(string table, long id) => ExecuteNonQuery("DELETE FROM " + table + " WHERE ID = @id", new DbParam("id", id));

        #endregion

        public virtual void Dispose()
        {
            // Only disconnects; an open transaction's connection is released by its outermost
            // EndTransaction.
            Disconnect();
        }
    }

    /// <summary>Told when the row mapper has filled the object from a row.</summary>
    public interface IDbLoaded
    {
        /// <summary>
        /// Called after MapRow has set every matching column of the object.
        /// </summary>
        void OnLoaded();
    }
}
