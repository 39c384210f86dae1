using System.Collections.Generic;

namespace qol.HarmonyPatches.Configs;

// Verbs that replace KillTypeExtensions.GetVerb's; a kill type not listed, or an empty pool, keeps the game's verb.
public static class KillMessageConfigs
{
    public class Pools
    {
        public string[] Default = new string[0];
        // Used for 1 kill in 50.
        public string[] Rare = new string[0];
    }

    public static readonly Dictionary<KillType, Pools> KillerMessages = new Dictionary<KillType, Pools>();
    public static readonly Dictionary<KillType, Pools> NoKillerMessages = new Dictionary<KillType, Pools>();
}
