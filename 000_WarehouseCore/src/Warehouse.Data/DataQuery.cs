using System.Data;

namespace Warehouse.Data
{
    /// <summary>The filters (and the identity of the rows) of a report or list query.</summary>
    public class DataQuery
    {
        /// <summary>
        /// Filters are kept in the order they are added.
        /// </summary>
        public List<DataFilter> Filters { get; } = new List<DataFilter>();
        public bool VATIsIncluded { get; set; }
        /// <summary>
        /// Digits after the decimal point for money; 2 unless set otherwise.
        /// </summary>
        public int CurrencyPrecission { get; set; } = 2;
        public bool RoundPrices { get; set; }

        public DbTable IdTable { get; private set; }
        public DataField[] IdFields { get; private set; } = Array.Empty<DataField>();
        /// <summary>
        /// Holds a constant value after SetComplexId but a column index after SetSimpleId. The
        /// length of IdFields (two or one) tells which it is.
        /// </summary>
        public object IdConstant { get; private set; }

        /// <summary>A row is identified by a key and a type field (for example the operation number and its type).</summary>
        public void SetComplexId(DbTable table, DataField idField, DataField typeField, object constValue = null)
        {
            IdTable = table;
            IdFields = new[] { idField, typeField };
            IdConstant = constValue;
        }

        /// <summary>A row is identified by one field, at that index of the result.</summary>
        public void SetSimpleId(DbTable table, DataField idField, int fieldIndex)
        {
            IdTable = table;
            IdFields = new[] { idField };
            // The index of the id column is stored here, not a constant value.
            IdConstant = fieldIndex;
        }
    }

    public class DataFilter
    {
        public DataFilter(DataFilterLogic logic, params DbField[] fields)
        {
            Logic = logic;
            FilteredFields = fields;
            // InRange keeps two slots, the low bound and the high bound; every other logic keeps
            // one.
            Values = new object[logic == DataFilterLogic.InRange ? 2 : 1];
        }

        public DataFilterLogic Logic { get; }
        public DbField[] FilteredFields { get; }
        public object[] Values { get; set; }

        /// <summary>The condition on the columns of the query wrapped under <paramref name="alias"/>; empty when no value is set.</summary>
        public string ToSql(FieldTranslationCollection fields, string alias, List<DbParam> parameters)
        {
            // With no usable value the filter adds nothing, and callers get an empty string, not
            // "()".
            if (Values == null || Values.Length == 0 || Values.All(v => v == null))
                return string.Empty;

            var parts = new List<string>();
            foreach (var field in FilteredFields)
            {
                // A known field is addressed by the alias the provider selects it under. A text
                // name keeps only its last dotted part, so "goods.Name" becomes "alias.Name".
                var column = alias + "." + (field.StrongField.HasValue ? fields.GetFieldAlias(field.StrongField.Value) : field.Name.Split('.').Last());
                // Parameter names come from the count of the shared list, so filters built into
                // one list never collide: with 3 parameters already there, the next is "@f3".
                string P(object value)
                {
                    var p = new DbParam("f" + parameters.Count, value);
                    parameters.Add(p);
                    return p.ParameterName;
                }
                switch (Logic)
                {
                    case DataFilterLogic.Equal: parts.Add(column + " = " + P(Values[0])); break;
                    case DataFilterLogic.NotEqual: parts.Add(column + " <> " + P(Values[0])); break;
                    case DataFilterLogic.Greater: parts.Add(column + " > " + P(Values[0])); break;
                    case DataFilterLogic.GreatOrEqual: parts.Add(column + " >= " + P(Values[0])); break;
                    case DataFilterLogic.Less: parts.Add(column + " < " + P(Values[0])); break;
                    case DataFilterLogic.LessOrEqual: parts.Add(column + " <= " + P(Values[0])); break;
                    case DataFilterLogic.Contains: parts.Add(column + " LIKE " + P("%" + Values[0] + "%")); break;
                    case DataFilterLogic.StartsWith: parts.Add(column + " LIKE " + P(Values[0] + "%")); break;
                    // Either bound may be null, which leaves that side open; both bounds are
                    // inclusive.
                    case DataFilterLogic.InRange:
                        if (Values[0] != null) parts.Add(column + " >= " + P(Values[0]));
                        if (Values.Length > 1 && Values[1] != null) parts.Add(column + " <= " + P(Values[1]));
                        break;
                }
            }
            // The fields of one filter are joined with OR, so a row matches when any of them meets
            // the condition. The parentheses keep that OR apart from the ANDs around it.
            return parts.Count == 0 ? string.Empty : "(" + string.Join(" OR ", parts) + ")";
        }
    }

    /// <summary>A field of a query: one the provider knows by <see cref="DataField"/>, or a column named as text.</summary>
    public class DbField
    {
        public DbField(DataField field)
        {
            StrongField = field;
            Name = field.ToString();
        }

        public DbField(string name)
        {
            Name = name;
            // Any text that Enum.TryParse accepts becomes a strong field, including a numeric
            // text; other names stay text only.
            if (Enum.TryParse(name, out DataField field))
                StrongField = field;
        }

        public DataField? StrongField { get; }
        public string Name { get; }

        public static implicit operator DbField(string name) => new DbField(name);
        public static implicit operator DbField(DataField field) => new DbField(field);

        public override string ToString() => Name;
    }

    /// <summary>The rows a report query gave, with the query they answer.</summary>
    public class DataQueryResult
    {
        public DataQueryResult(DataQuery query, DataTable result)
        {
            Query = query;
            Result = result;
        }

        public DataQuery Query { get; }
        public DataTable Result { get; }
        /// <summary>
        /// Read from the table each time they are enumerated, so changes to Result show up.
        /// </summary>
        public IEnumerable<string> Columns => Result.Columns.Cast<DataColumn>().Select(c => c.ColumnName);
        /// <summary>
        /// Each row is given as its ItemArray, in column order.
        /// </summary>
        public IEnumerable<object[]> Rows => Result.Rows.Cast<DataRow>().Select(r => r.ItemArray);
    }

    /// <summary>The alias each <see cref="DataField"/> is selected under: its own name.</summary>
    public class FieldTranslationCollection
    {
        public string GetFieldAlias(DataField field) => field.ToString();
    }

    /// <summary>Two to five values read from one row (columns Value1 to Value5).</summary>
    public class ObjectsContainer<T1, T2>
    {
        public ObjectsContainer() { }
        public ObjectsContainer(T1 value1, T2 value2) { Value1 = value1; Value2 = value2; }
        public T1 Value1 { get; set; }
        public T2 Value2 { get; set; }
    }

    /// <summary>
    /// Each larger container adds one value to the smaller one, so any of them can be used where
    /// ObjectsContainer&lt;T1, T2&gt; is expected.
    /// </summary>
    public class ObjectsContainer<T1, T2, T3> : ObjectsContainer<T1, T2>
    {
        public T3 Value3 { get; set; }
    }

    public class ObjectsContainer<T1, T2, T3, T4> : ObjectsContainer<T1, T2, T3>
    {
        public T4 Value4 { get; set; }
    }

    public class ObjectsContainer<T1, T2, T3, T4, T5> : ObjectsContainer<T1, T2, T3, T4>
    {
        public T5 Value5 { get; set; }
    }
}
