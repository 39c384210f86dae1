/*
 * Converts config text into field values on game objects and assets. The registry asks its
 * processors in list order whether they take a target and field. Typed processors find the field
 * by reflection and parse the text for its type. Fallback processors send a field the target lacks
 * to a related object through the registry again, and the dotted-path processor walks nested
 * fields one step at a time, ending in a registry call on the innermost object.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using qol.FieldModification.Core;
using Object = UnityEngine.Object;

namespace qol.FieldModification.Processors;

// A processor for the fields of the types it accepts: it turns the text into the field's value.
public abstract class FieldTypeProcessor : IFieldProcessor
{
    protected abstract bool Accepts(object target, Type fieldType);
    protected abstract object Parse(Type fieldType, string value);

    /// <summary>
    /// A null target, or a target without the named field, is declined, which leaves that field to
    /// the fallback processors.
    /// </summary>
    public bool CanProcess(object target, string field) =>
        FieldProcessorRegistry.FieldOf(target, field) is FieldInfo info && Accepts(target, info.FieldType);

    public void Process(object target, string field, string value, FieldProcessorRegistry registry)
    {
        FieldInfo info = FieldProcessorRegistry.FieldOf(target, field);
        // The field is looked up again here because CanProcess keeps nothing between calls.
        info.SetValue(target, Parse(info.FieldType, value));
    }
}

public class VectorProcessor : FieldTypeProcessor
{
    protected override bool Accepts(object target, Type t) => t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Vector4);

    protected override object Parse(Type t, string value)
    {
        if (t == typeof(Vector2)) { float[] v = Floats(value, 2, 2); return new Vector2(v[0], v[1]); }
        if (t == typeof(Vector3)) { float[] v = Floats(value, 3, 3); return new Vector3(v[0], v[1], v[2]); }
        // Any other accepted type is Vector4.
        float[] w = Floats(value, 4, 4);
        return new Vector4(w[0], w[1], w[2], w[3]);
    }

    /// <summary>
    /// Parses comma-separated numbers with the invariant culture, e.g. "1.5, 2,3" gives [1.5, 2,
    /// 3]. A bad number, or a count outside min..max, throws FormatException.
    /// </summary>
    public static float[] Floats(string value, int min, int max)
    {
        float[] v = value.Split(',').Select(s => float.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
        return v.Length >= min && v.Length <= max ? v : throw new FormatException($"'{value}' needs {min} to {max} numbers");
    }
}

public class ColorProcessor : FieldTypeProcessor
{
    protected override bool Accepts(object target, Type t) => t == typeof(Color);

    protected override object Parse(Type t, string value)
    {
        float[] c;
        if (value.StartsWith("#"))
        {
            string hex = value.Substring(1);
            if (hex.Length != 6 && hex.Length != 8)
                throw new FormatException($"'{value}' is not #RRGGBB[AA]");
            // Each pair of hex digits becomes a 0–1 channel: "#FF8000" gives 1, 0.502 and 0, and
            // alpha then defaults to 1 below.
            c = Enumerable.Range(0, hex.Length / 2).Select(i => int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f).ToArray();
        }
        else
            c = VectorProcessor.Floats(value, 3, 4);
        return new Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1f);
    }
}

// A reference to a loaded object (prefabs and inactive ones included) by its name; "null" clears it.
public class ObjectProcessor : FieldTypeProcessor
{
    /// <summary>
    /// AudioClip fields are left to AudioProcessor, which uses the same name lookup.
    /// </summary>
    protected override bool Accepts(object target, Type t) => typeof(Object).IsAssignableFrom(t) && t != typeof(AudioClip);

    /// <summary>
    /// Every call searches all loaded objects, and when names repeat, the first object with a
    /// matching type and exact name wins.
    /// </summary>
    protected override object Parse(Type t, string value) => value == "null" ? null :
        Resources.FindObjectsOfTypeAll<Object>().FirstOrDefault(o => t.IsInstanceOfType(o) && o.name == value)
            ?? throw new ArgumentException($"no {t.Name} named '{value}'");
}

public class AudioProcessor : ObjectProcessor
{
    /// <summary>
    /// This narrows acceptance to AudioClip only; the lookup by name is inherited unchanged.
    /// </summary>
    protected override bool Accepts(object target, Type t) => t == typeof(AudioClip);
}

// The pseudo-field "active" of a GameObject, or of a component's GameObject.
public class ActiveProcessor : IFieldProcessor
{
    public bool CanProcess(object target, string field) => field == "active" && (target is GameObject || target is Component);

    /// <summary>
    /// bool.Parse accepts "true" or "false" in any letter case; any other text throws.
    /// </summary>
    public void Process(object target, string field, string value, FieldProcessorRegistry registry) =>
        (target as GameObject ?? ((Component)target).gameObject).SetActive(bool.Parse(value));
}

// A field the target doesn't hold itself is set on the object it falls back to (a unit's definition).
public abstract class FallbackProcessor<T> : IFieldProcessor where T : class
{
    protected abstract object Fallback(T target);

    /// <summary>
    /// This is taken only when the target lacks the field and has a fallback object, so a field
    /// present on both is set on the target itself.
    /// </summary>
    public bool CanProcess(object target, string field) =>
        target is T t && FieldProcessorRegistry.FieldOf(target, field) == null && Fallback(t) != null;

    /// <summary>
    /// Going back through the registry lets any processor handle the fallback object, including
    /// another fallback, which PartProcessor relies on to reach the definition.
    /// </summary>
    public void Process(object target, string field, string value, FieldProcessorRegistry registry) =>
        registry.Set(Fallback((T)target), field, value);
}

public class ShipProcessor : FallbackProcessor<Ship>
{
    protected override object Fallback(Ship target) => target.definition;
}

public class MissileProcessor : FallbackProcessor<Missile>
{
    protected override object Fallback(Missile target) => target.definition;
}

// A part holds no definition: its unit does, so the field goes to the unit and from there to the unit's definition.
public class PartProcessor : FallbackProcessor<UnitPart>
{
    protected override object Fallback(UnitPart target) => target.GetComponentInParent<Unit>();
}

public class VehicleProcessor : FallbackProcessor<GroundVehicle>
{
    protected override object Fallback(GroundVehicle target) => target.definition;
}

public class AircraftProcessor : FallbackProcessor<Aircraft>
{
    protected override object Fallback(Aircraft target) => target.definition;
}

// A field an asset of type T holds, converted as StandardProcessor converts.
public abstract class AssetProcessor<T> : FieldTypeProcessor
{
    /// <summary>
    /// Acceptance depends on the target's type, not the field's, so every field of such an asset is
    /// converted as StandardProcessor would, whatever its type.
    /// </summary>
    protected override bool Accepts(object target, Type t) => target is T;
    protected override object Parse(Type t, string value) => StandardProcessor.Convert(t, value);
}

public class MissileDefinitionProcessor : AssetProcessor<MissileDefinition> { }

public class WeaponInfoProcessor : AssetProcessor<WeaponInfo> { }

// A dotted path inside a WeaponInfo, e.g. targetRequirements.maxRange.
public class WeaponInfoEditProcessor : IFieldProcessor
{
    public bool CanProcess(object target, string field) => target is WeaponInfo && field.Contains('.');

    public void Process(object target, string field, string value, FieldProcessorRegistry registry) =>
        SetPath(target, field.Split('.'), 0, value, registry);

    private static void SetPath(object target, string[] path, int i, string value, FieldProcessorRegistry registry)
    {
        // At the last name, the registry sets the field on the innermost object, so that object's
        // type picks the processor.
        if (i == path.Length - 1)
        {
            registry.Set(target, path[i], value);
            return;
        }
        FieldInfo info = FieldProcessorRegistry.FieldOf(target, path[i]) ?? throw new MissingFieldException(target.GetType().Name, path[i]);
        // A null step cannot be walked into, so it throws and the line fails.
        object inner = info.GetValue(target) ?? throw new ArgumentException($"{path[i]} is null");
        SetPath(inner, path, i + 1, value, registry);
        // A struct was changed in its boxed copy, which has to be written back.
        if (info.FieldType.IsValueType)
            info.SetValue(target, inner);
    }
}

public class StandardProcessor : FieldTypeProcessor
{
    /// <summary>
    /// Every field the target has is accepted, so any processor listed after this one only ever
    /// receives fields the target lacks.
    /// </summary>
    protected override bool Accepts(object target, Type t) => true;
    protected override object Parse(Type t, string value) => Convert(t, value);

    public static object Convert(Type t, string value) =>
        t == typeof(string) ? value
        : t.IsEnum ? Enum.Parse(t, value, true)
        : System.Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
}
