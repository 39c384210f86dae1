using System.Collections.Generic;

namespace qol.HarmonyPatches.Configs;

public static class ShipTypeConfigs
{
    // Unit definition codes of ships whose hangars count as carrier hangars in the map tooltip.
    public static readonly HashSet<string> CarrierTypeCodes = new HashSet<string>();
}
