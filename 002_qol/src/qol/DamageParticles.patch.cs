using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

namespace qol
{
    public partial class QOLPlugin
    {
        /// <summary>
        /// The culling system incorrectly thinks the engine is out of the PVS and culls it.
        /// This patches the actual seaHeightSystem check to allow the engine to remain visible.
        /// </summary>
        [HarmonyPatch(typeof(DamageParticles))]
        public static class DamageParticles_SlowUpdate_Patch
        {
            [HarmonyPatch("SlowUpdate")]
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> SlowUpdate_Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var codes = new List<CodeInstruction>(instructions);

                // Look for LocalSeaY reference (seaHeightSystem.LocalSeaY)
                for (int i = 0; i < codes.Count; i++)
                {
                    // Only the first static-field load whose operand text contains "LocalSeaY" is
                    // replaced. If none matches, the IL is returned unchanged. The float constant
                    // keeps the stack shape only while that field is a float.
                    if (codes[i].opcode == OpCodes.Ldsfld && codes[i].operand.ToString().Contains("LocalSeaY"))
                    {
                        // Replace with constant float value of -150 (very deep sea level)
                        codes[i] = new CodeInstruction(OpCodes.Ldc_R4, -150f);
                        break;
                    }
                }

                return codes;
            }

            [HarmonyPatch("ParentObjectCulled")]
            [HarmonyPrefix]
            static bool ParentObjectCulled_Prefix(DamageParticles __instance)
            {
                // Always returns true, so the original always runs and this prefix changes
                // nothing.
                return true; // Continue with original method
            }

            /// <summary>
            /// Returning false skips the original DetachTimer while the object is culled (inactive);
            /// a visible object still detaches.
            /// </summary>
            [HarmonyPatch("DetachTimer")]
            [HarmonyPrefix]
            static bool DetachTimer_Prefix(DamageParticles __instance)
            {
                // Prevent the timer from detaching when in culled scene
                return __instance.gameObject.activeInHierarchy;
            }
        }
    }
}
