using System.Collections.Generic;

namespace qol.HarmonyPatches.Configs;

public static class WeaponMountConfigs
{
    // Gun mount names whose prefab stays active after Hardpoint.SpawnMount.
    public static readonly HashSet<string> ActiveTurretMounts = new HashSet<string>();
    // Names of the objects holding trailer-launched cargo; RailLaunch moves such cargo along its rail first.
    public static readonly HashSet<string> CustomTrailerMounts = new HashSet<string>();
}
