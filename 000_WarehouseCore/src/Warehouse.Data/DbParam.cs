namespace Warehouse.Data
{
    /// <summary>A named parameter of an SQL statement. The name may be given with or without the leading @.</summary>
    public class DbParam
    {
        public DbParam(string name, object value)
        {
            // "x" and "@x" give the same name "@x"; a null name gives "@".
            ParameterName = name != null && name.StartsWith("@") ? name : "@" + name;
            Value = value;
        }

        public string ParameterName { get; }
        public object Value { get; set; }

        public override string ToString() => ParameterName + "=" + Value;
    }

    /// <summary>Binds a property to a column: by name, or by a field whose alias the provider knows.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class DbColumnAttribute : Attribute
    {
        public DbColumnAttribute(string column)
        {
            Column = column;
        }

        public DbColumnAttribute(DataField field)
        {
            Field = field;
            // Column is the enum member's name, so the text and field forms for the same name bind
            // the same column.
            Column = field.ToString();
        }

        public string Column { get; }
        public DataField? Field { get; }
        /// <summary>Read from the database but never written back (auto numbers, joined names).</summary>
        public bool ReadOnly { get; set; }
    }
}
