/*
 * Holds replacement kill-feed verbs per kill type, with one table for kills that have a killer and
 * one for kills without.
 */
using System.Collections.Generic;

namespace qol.HarmonyPatches.Configs;

// Verbs that replace KillTypeExtensions.GetVerb's; a kill type not listed, or an empty pool, keeps the game's verb.
public static class KillMessageConfigs
{
    public class Pools
    {
        /// <summary>
        /// Both pools start as empty arrays, so a pool an entry leaves out counts as empty rather
        /// than null.
        /// </summary>
        public string[] Default = new string[0];
        // Used for 1 kill in 50.
        public string[] Rare = new string[0];
    }

    /// <summary>
    /// These verbs take the killer as subject and the victim as object, e.g. "rammed". Only Shot,
    /// Missile, Bomb and Crash are listed here.
    /// </summary>
    public static readonly Dictionary<KillType, Pools> KillerMessages = new Dictionary<KillType, Pools>
    {
        { KillType.Shot, new Pools { Default = new[] { "gunned down", "shredded", "downed" }, Rare = new[] { "turned to confetti" } } },
        { KillType.Missile, new Pools { Default = new[] { "splashed", "intercepted", "struck" }, Rare = new[] { "sent a love letter to" } } },
        { KillType.Bomb, new Pools { Default = new[] { "flattened", "levelled", "cratered" }, Rare = new[] { "redecorated" } } },
        { KillType.Crash, new Pools { Default = new[] { "rammed", "collided with", "ploughed into" }, Rare = new[] { "tried to hug" } } },
    };

    /// <summary>
    /// These verbs read with the victim as the only subject, e.g. "crashed" or "was hit".
    /// </summary>
    public static readonly Dictionary<KillType, Pools> NoKillerMessages = new Dictionary<KillType, Pools>
    {
        { KillType.Shot, new Pools { Default = new[] { "was shot down", "was gunned down", "went down" }, Rare = new[] { "forgot to dodge" } } },
        { KillType.Missile, new Pools { Default = new[] { "was hit", "was splashed", "was intercepted" }, Rare = new[] { "met a missile" } } },
        { KillType.Bomb, new Pools { Default = new[] { "was bombed", "was flattened", "was levelled" }, Rare = new[] { "was redecorated" } } },
        { KillType.Crash, new Pools { Default = new[] { "crashed", "hit the ground", "went in" }, Rare = new[] { "lithobraked" } } },
    };
}
