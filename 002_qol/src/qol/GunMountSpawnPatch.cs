using HarmonyLib;
using UnityEngine;

namespace qol
{
    public partial class QOLPlugin
    {
        // Activates the root object of a gun when it is attached to a hardpoint
        [HarmonyPatch(typeof(Gun), "AttachToHardpoint")]
        public class GunMountSpawnPatch
        {
            /// <summary>
            /// Prepare returns false, so Harmony never applies this patch and the prefix below
            /// never runs.
            /// </summary>
            [HarmonyPrepare]
            static bool Prepare() { return false; }

            static bool Prefix(Gun __instance, Aircraft aircraft, Hardpoint hardpoint, WeaponMount mount)
            {
                QOLPlugin.logger.LogDebug(__instance);
                __instance.transform.root.gameObject.SetActive(true);
                return true;
            }
        }
    }
}
