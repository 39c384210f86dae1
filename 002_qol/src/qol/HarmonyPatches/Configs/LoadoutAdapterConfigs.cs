using System;
using System.Collections.Generic;

namespace qol.HarmonyPatches.Configs;

public static class LoadoutAdapterConfigs
{
    // Aircraft name → builds the modded aircraft's weapon list from a vanilla save's list, with a lookup of weapons by key.
    public static readonly Dictionary<string, Func<List<WeaponMount>, Func<string, WeaponMount>, List<WeaponMount>>> Adapters =
        new Dictionary<string, Func<List<WeaponMount>, Func<string, WeaponMount>, List<WeaponMount>>>();

    // Null when no adapter is listed for the aircraft: the loadout is kept.
    public static List<WeaponMount> AdaptLoadout(string aircraftName, List<WeaponMount> weapons, Func<string, WeaponMount> lookup) =>
        Adapters.TryGetValue(aircraftName, out var adapt) ? adapt(weapons, lookup) : null;
}
