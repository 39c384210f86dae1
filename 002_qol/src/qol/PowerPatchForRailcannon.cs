using HarmonyLib;
using UnityEngine;

namespace qol
{
    public partial class QOLPlugin
    {
        // Patch for ChargeIndicator.SetVisibility to force them always visible
        [HarmonyPatch(typeof(ChargeIndicator), "SetVisibility")]
        public static class PowerPatchForRailcannon
        {
            /// <summary>
            /// Runs after SetVisibility, so even a false argument leaves the indicator and its
            /// object active.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(ChargeIndicator __instance, bool visible)
            {
                // Force the ChargeIndicator to stay enabled after SetVisibility is called
                __instance.enabled = true;
                __instance.gameObject.SetActive(true);
            }
        }
    }
}
