using System;
using System.Collections.Generic;

namespace qol.HarmonyPatches.Configs;

public static class FactionConfigs
{
    // Kill-feed colour code (RRGGBBAA, as in <color=#...>) → faction name.
    public static readonly Dictionary<string, string> FactionNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    // An unlisted code is returned as it is.
    public static string GetFactionName(string colorCode) => FactionNames.TryGetValue(colorCode, out string name) ? name : colorCode;
}
