using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;

namespace qol.PatchConfig;

public static class PatchConfigRegistry
{
    private static readonly Dictionary<Type, ConfigEntry<bool>> switches = new Dictionary<Type, ConfigEntry<bool>>();

    // Binds one entry per [PatchConfig] key (classes naming the same section and key share it) and one per
    // [PatchValue] field, whose configured value is written into the field. Runs before PatchAll.
    public static void Initialize(ConfigFile config)
    {
        var shared = new Dictionary<(string, string), ConfigEntry<bool>>();
        MethodInfo bind = typeof(ConfigFile).GetMethods().First(m => m.Name == nameof(ConfigFile.Bind)
            && m.GetParameters().Length == 4 && m.GetParameters()[3].ParameterType == typeof(string));
        foreach (Type type in typeof(PatchConfigRegistry).Assembly.GetTypes())
        {
            var patch = type.GetCustomAttribute<PatchConfigAttribute>();
            if (patch != null)
            {
                if (!shared.TryGetValue((patch.Category, patch.Key), out ConfigEntry<bool> entry))
                    shared[(patch.Category, patch.Key)] = entry = config.Bind(patch.Category, patch.Key, patch.DefaultEnabled, patch.Description);
                switches[type] = entry;
            }
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var value = field.GetCustomAttribute<PatchValueAttribute>();
                if (value == null)
                    continue;
                var entry = (ConfigEntryBase)bind.MakeGenericMethod(field.FieldType)
                    .Invoke(config, new[] { patch?.Category ?? type.Name, value.Key, field.GetValue(null), value.Description });
                field.SetValue(null, entry.BoxedValue);
            }
        }
    }

    // A class without [PatchConfig] (HUDLaserGuidedState_DisplayText_Patch) has no switch and is always applied.
    public static bool IsEnabled(Type patchType) => !switches.TryGetValue(patchType, out ConfigEntry<bool> entry) || entry.Value;
}
