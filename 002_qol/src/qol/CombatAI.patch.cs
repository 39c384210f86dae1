using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using HarmonyLib;
using Mirage;
using System.Reflection.Emit;

namespace qol
{
    public partial class QOLPlugin
    {
        [HarmonyPatch(typeof(CombatAI), "InterceptViability")]
        public static class CombatAI_InterceptViability_Patch
        {
            /// <summary>
            /// Prepare returns false, so neither the prefix nor the transpiler below is applied.
            /// </summary>
            [HarmonyPrepare]
            static bool Prepare() { return false; }

            /// <summary>
            /// Rejects gun intercepts when the target is beyond the gun's maximum range
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(
              Unit target,
              Unit analyzer,
              WeaponStation weaponStation,
              float maxRange,
              float targetDist,
              float targetMaxSpeed)
            {
                // Set return to false if 
                // - the weapon is a gun and 
                // - the maximum range is less than the target distance
                if (weaponStation.WeaponInfo.gun && maxRange < targetDist)
                {
                    return false;
                }

                return true;

            }

            /// <summary>
            /// Removes the instructions 26 to 66 from the original method
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                int i = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    // Skip the patch bounds
                    if (i < 26 || i > 66)
                    {
                        yield return instruction;
                    }
                    i++;
                }
            }
        }
    }
}
