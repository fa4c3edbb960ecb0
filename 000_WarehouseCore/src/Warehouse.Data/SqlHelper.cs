using System.Reflection;

namespace Warehouse.Data
{
    /// <summary>Builds the SET and INSERT parts of a statement from the [DbColumn] properties of an object.</summary>
    public class SqlHelper
    {
        /// <summary>
        /// Each column keeps its owning object, so several objects added in turn make one statement
        /// and one parameter set.
        /// </summary>
        readonly List<(object Owner, PropertyInfo Property, DbColumnAttribute Column)> columns = new List<(object, PropertyInfo, DbColumnAttribute)>();

        public SqlHelper(string currentDateTimeFunction)
        {
            CurrentDateTimeFunction = currentDateTimeFunction;
        }

        /// <summary>The SQL function that gives the server's date and time now.</summary>
        public string CurrentDateTimeFunction { get; }

        /// <summary>Columns that take the current date and time instead of the object's value.</summary>
        public List<DbField> TimeStamps { get; } = new List<DbField>();

        public void AddObject(object obj)
        {
            // Non-public properties count too, and inherited [DbColumn] attributes are found.
            foreach (var property in obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var column = property.GetCustomAttribute<DbColumnAttribute>(true);
                // Indexers are skipped, because GetValue without index arguments would throw for
                // them.
                if (column != null && property.GetIndexParameters().Length == 0)
                    columns.Add((obj, property, column));
            }
        }

        public DbParam[] Parameters =>
            columns.Select(c => new DbParam(c.Column.Column, c.Property.GetValue(c.Owner))).ToArray();

        static string Bare(DbField field) => field.Name.Split('.').Last();

        /// <summary>
        /// The written columns are those not read-only and not excluded, matched by bare name
        /// without case. Timestamp columns that no property binds are added after them. Duplicates
        /// that differ only in case are written once.
        /// </summary>
        IEnumerable<string> Written(DbField[] excluded) =>
            columns.Where(c => !c.Column.ReadOnly && !excluded.Any(e => Bare(e).Equals(c.Column.Column, StringComparison.OrdinalIgnoreCase)))
                   .Select(c => c.Column.Column)
                   .Concat(TimeStamps.Select(Bare).Where(t => !columns.Any(c => c.Column.Column.Equals(t, StringComparison.OrdinalIgnoreCase))))
                   .Distinct(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A timestamp column always takes the server's function, even when a property backs it;
        /// every other column takes its parameter.
        /// </summary>
        string ValueOf(string column) =>
            TimeStamps.Any(t => Bare(t).Equals(column, StringComparison.OrdinalIgnoreCase)) ? CurrentDateTimeFunction : "@" + column;

        /// <summary>"SET a = @a, b = @b" for every column but the excluded ones.</summary>
        public string GetSetStatement(params DbField[] excluded) =>
            "SET " + string.Join(", ", Written(excluded).Select(c => "`" + c + "` = " + ValueOf(c)));

        /// <summary>"(a, b) VALUES (@a, @b)" for every column but the excluded ones.</summary>
        public string GetColumnsAndValuesStatement(params DbField[] excluded)
        {
            var list = Written(excluded).ToList();
            return "(" + string.Join(", ", list.Select(c => "`" + c + "`")) + ") VALUES (" + string.Join(", ", list.Select(ValueOf)) + ")";
        }

        public void SetObjectValue(string column, object value)
        {
            // Every property bound to the column is set, one per object that maps it, after
            // conversion to that property's type.
            foreach (var c in columns.Where(c => c.Column.Column.Equals(column, StringComparison.OrdinalIgnoreCase)))
                c.Property.SetValue(c.Owner, DataProvider.ConvertValue(value, c.Property.PropertyType));
        }

        public void SetObjectValue(DataField field, object value)
        {
            // Matches a property bound by the field, or one bound by a text column equal to the
            // field's name.
            foreach (var c in columns.Where(c => c.Column.Field == field || c.Column.Column == field.ToString()))
                c.Property.SetValue(c.Owner, DataProvider.ConvertValue(value, c.Property.PropertyType));
        }
    }
}
