using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace qol
{
    public partial class QOLPlugin
    {
        /// <summary>
        /// Fix the missile bullet sim patch to calculate bullet trajectory using projected velocity vector.
        /// Allows for correct prediction based on orientation rather than ignoring any bank angles.
        /// </summary>
        [HarmonyPatch(typeof(BulletSim.Bullet))]
        public static class BulletSim_Patch
        {
            [HarmonyPatch(typeof(BulletSim.Bullet), "TrajectoryTrace")]
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> instructionList = new List<CodeInstruction>(instructions);
                // Replaces the instruction at fixed index 217 with a push of -1f. Any change to
                // TrajectoryTrace's IL shifts which instruction this hits.
                instructionList[217] = new CodeInstruction(OpCodes.Ldc_R4, -1f);

                return instructionList;
            }
        }
    }
}
