/*
 * Reads a public or non-public instance field of obj's runtime type by name and casts it to T.
 */
using System.Reflection;
using qol.Utilities;

namespace qol.Extensions;

public static class ReflectionExtensions
{
    public static T GetFieldValue<T>(this object obj, string name) =>
        (T)ReflectionHelpers.GetField(obj.GetType(), name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
}
