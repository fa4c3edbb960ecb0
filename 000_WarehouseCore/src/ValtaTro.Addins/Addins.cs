using System.Reflection;

namespace ValtaTro.Addins
{
    /// <summary>Marks a class as an extension plugged in at a path (such as "/Warehouse/Business/Operations").</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class ExtensionAttribute : Attribute
    {
        public ExtensionAttribute()
        {
        }

        public ExtensionAttribute(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    /// <summary>Marks an interface or class as a point where extensions plug in.</summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class, AllowMultiple = false)]
    public class TypeExtensionPointAttribute : Attribute
    {
        public TypeExtensionPointAttribute(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    /// <summary>Finds the extensions of a path in the loaded assemblies, or in the ones given.</summary>
    public static class AddinManager
    {
        public static IEnumerable<Type> GetExtensionTypes(string path, IEnumerable<Assembly> assemblies = null)
        {
            foreach (var assembly in assemblies ?? AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                foreach (var type in types)
                {
                    if (!type.IsAbstract && !type.ContainsGenericParameters &&
                        type.GetCustomAttributes<ExtensionAttribute>(false).Any(a => a.Path == path))
                        yield return type;
                }
            }
        }

        /// <summary>One new object of each extension of the path.</summary>
        public static IEnumerable<T> GetExtensionObjects<T>(string path, IEnumerable<Assembly> assemblies = null) =>
            GetExtensionTypes(path, assemblies).Where(typeof(T).IsAssignableFrom).Select(t => (T)Activator.CreateInstance(t));
    }
}
