using BepInEx.Configuration;
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace qol
{
    public partial class QOLPlugin
    {
        /// <summary>
        /// FIX #1: LightAnimation Brightness Enhancement
        /// </summary>
        [HarmonyPatch(typeof(LightAnimation))]
        [PatchConfig.PatchConfig("Graphics", "brighterLights", true, 
            "Increases the brightness of dynamic lights and improves auto-exposure effects for nuclear weapons. Requires game restart.")]
        private class LightAnimation_Patch
        {
            /// <summary>
            /// Harmony skips the whole class when Prepare returns false. The config toggle is read
            /// once at patch time, which is why a restart is needed.
            /// </summary>
            [HarmonyPrepare]
            static bool Prepare()
            {
                return PatchConfig.PatchConfigRegistry.IsEnabled(typeof(QOLPlugin.LightAnimation_Patch));
            }

            static readonly ConditionalWeakTable<LightAnimation, object> brightened = new ConditionalWeakTable<LightAnimation, object>();

            [HarmonyPatch("OnEnable")]
            [HarmonyPrefix]
            static bool OnEnablePrefix(LightAnimation __instance)
            {
                var traverse = Traverse.Create(__instance);
                // Only the first OnEnable multiplies; the table stops a re-enable (e.g. a pooled
                // effect) from multiplying again, so 10 becomes 50 and stays 50.
                if (brightened.TryGetValue(__instance, out _)) return false;
                brightened.Add(__instance, null);
                float originalLightIntensity = traverse.Field("lightIntensity").GetValue<float>();

                // Multply brightness by 5
                traverse.Field("lightIntensity").SetValue(originalLightIntensity * 5f);

                // If the brightness is over a threshold, notify auto exposure controller
                if ((originalLightIntensity * 5f) > 100000)
                {
                    // The threshold applies to the multiplied value: an original intensity above
                    // 20000 (×5 = 100000) registers the light.
                    ExposureController.RegisterBrightLight(traverse.Field("animatedLight").GetValue<Light>());
                }

                return false; // Skip original method
            }
        }
    }
}
