using System.Collections.Generic;

namespace qol.HarmonyPatches.Configs;

public static class LoadoutRemapConfigs
{
    // (aircraft name, hardpoint index, saved weapon key) → key to load instead; a null key empties the slot.
    public static readonly Dictionary<(string, int, string), string> Remaps = new Dictionary<(string, int, string), string>();

    public static bool TryGetRemappedKey(string aircraftName, int hardpointIndex, string weaponKey, out string remappedKey) =>
        Remaps.TryGetValue((aircraftName, hardpointIndex, weaponKey), out remappedKey);
}
