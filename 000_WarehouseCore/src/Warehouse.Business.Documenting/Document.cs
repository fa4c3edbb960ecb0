namespace Warehouse.Business.Documenting
{
    public enum FormMemberType
    {
        Nonempty,
        Label
    }

    /// <summary>Names the field of a printed form that a property fills.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class FormMemberMappingAttribute : Attribute
    {
        public FormMemberMappingAttribute(string name, FormMemberType type = FormMemberType.Nonempty)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }
        public FormMemberType Type { get; }
    }

    /// <summary>A printable document: its name and the form it is printed on.</summary>
    public abstract class Document
    {
        public abstract string Name { get; }
        public abstract string FormName { get; }

        /// <summary>The values of the form's fields, by the names the properties map to.</summary>
        public Dictionary<string, object> GetFormValues()
        {
            var values = new Dictionary<string, object>();
            foreach (var property in GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static))
            {
                foreach (FormMemberMappingAttribute mapping in property.GetCustomAttributes(typeof(FormMemberMappingAttribute), true))
                {
                    if (property.GetIndexParameters().Length == 0)
                        values[mapping.Name] = property.GetValue(property.GetMethod.IsStatic ? null : this);
                }
            }
            return values;
        }
    }
}
