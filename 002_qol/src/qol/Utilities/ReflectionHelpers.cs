/*
 * Looks fields up by name through a type and its base types, caching each answer per type, name
 * and flags. SetFieldValue uses this lookup to write any instance field, private ones included, on
 * an object.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace qol.Utilities;

public static class ReflectionHelpers
{
    private const BindingFlags InstanceFields = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    private static readonly ConcurrentDictionary<(Type, string, BindingFlags), FieldInfo> fields = new ConcurrentDictionary<(Type, string, BindingFlags), FieldInfo>();

    // Cached; walks up the base types, because Type.GetField never returns a base class's private field.
    public static FieldInfo GetField(Type type, string name, BindingFlags flags) => fields.GetOrAdd((type, name, flags), key =>
    {
        FieldInfo field = null;
        // The nearest declaring type wins, so a derived class's field hides a base field of the
        // same name.
        for (Type t = type; t != null && field == null; t = t.BaseType)
            field = t.GetField(name, flags);
        return field;
    });

    public static void SetFieldValue(object target, string name, object value) =>
        GetField(target.GetType(), name, InstanceFields).SetValue(target, value);
}
