// Stand-in for InABox.Core's DatabaseSchema (the InABox package is not served): the columns of an
// entity type read over reflection, with dotted paths through entity links and enclosed entities.
using System.Reflection;

namespace InABox.Core;

public interface IProperty
{
    string Name { get; }
    IProperty? Parent { get; }
    Type PropertyType { get; }
    bool IsObsolete { get; }
    bool IsEntityLink { get; }
    bool IsForeignKey();
}

public static class DatabaseSchema
{
    private const int MaxDepth = 4;

    public static IEnumerable<IProperty> Properties(Type type) => Collect(type, null, 0);

    private static IEnumerable<IProperty> Collect(Type type, ReflectedProperty? parent, int depth)
    {
        foreach (var info in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (info.GetIndexParameters().Length > 0)
                continue;
            var property = new ReflectedProperty(info, parent);
            yield return property;
            var nested = property.IsEntityLink || typeof(IEnclosedEntity).IsAssignableFrom(info.PropertyType);
            if (nested && depth < MaxDepth)
                foreach (var child in Collect(info.PropertyType, property, depth + 1))
                    yield return child;
        }
    }

    private sealed class ReflectedProperty(PropertyInfo info, ReflectedProperty? parent) : IProperty
    {
        public string Name { get; } = parent == null ? info.Name : parent.Name + "." + info.Name;
        public IProperty? Parent => parent;
        public Type PropertyType => info.PropertyType;
        public bool IsObsolete => info.GetCustomAttribute<ObsoleteAttribute>() != null;
        public bool IsEntityLink => info.PropertyType.GetInterfaces()
            .Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntityLink<>));
        public bool IsForeignKey() => parent is { IsEntityLink: true } && info.Name == "ID";
    }
}

public static class CoreUtils
{
    public static IEnumerable<Type> TypeList(Func<Type, bool> predicate)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type?[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types;
            }
            foreach (var type in types)
                if (type != null && predicate(type))
                    yield return type;
        }
    }
}
