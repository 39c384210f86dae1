/*
 * A postfix on Turret.AimTurret(WeaponStation) recomputes the on-target result. It uses the angle
 * between aimVector and the current direction plus the absolute traverse and elevation errors, and
 * stores the result in onTarget as well.
 */
using HarmonyLib;
using System;
using UnityEngine;
using Traverse = HarmonyLib.Traverse;

namespace qol
{
    public partial class QOLPlugin
    {
        [HarmonyPatch(typeof(Turret), "AimTurret", new Type[] { typeof(WeaponStation) })]
        private class Turret_AimTurret_Patch
        {
            [HarmonyPrepare]
            static bool Prepare() { return false; }
            
            static void Postfix(Turret __instance, ref bool __result)
            {
                Traverse instanceTraverse = Traverse.Create(__instance);
                float angle = Vector3.Angle(instanceTraverse.Field("aimVector").GetValue<Vector3>().normalized, __instance.GetDirection().normalized);

                // All three are summed against 3 degrees: 1.5 + 0.8 + 0.5 = 2.8 passes.
                __result = (angle + Mathf.Abs(instanceTraverse.Field("traverseError").GetValue<float>()) + Mathf.Abs(instanceTraverse.Field("elevationError").GetValue<float>()) < 3f);
                instanceTraverse.Field("onTarget").SetValue(__result);
            }
        }
    }
}
