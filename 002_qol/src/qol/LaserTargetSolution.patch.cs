/*
 * Replaces Laser.SetTarget. The prefix enables the Laser component and writes the target and its
 * transform straight into the private fields currentTarget and currentTargetTransform. It then
 * returns false so the original never runs.
 */
using System;
using System.IO;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Mirage;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using static UnityEngine.Random;
using UnityEngine.UI;
using Traverse = HarmonyLib.Traverse;

namespace qol
{
    public partial class QOLPlugin
    {
        [HarmonyPatch(typeof(Laser))]
        public class LaserTargetingPatch
        {
            [HarmonyPrefix]
            [HarmonyPatch("SetTarget")]
            public static bool SetTargetPrefix(Laser __instance, Unit target)
            {
                // The component is enabled even when target is null; in that case both fields are
                // cleared.
                __instance.enabled = true;
                var traverse = Traverse.Create(__instance);

                // Set the field directly
                traverse.Field("currentTargetTransform").SetValue(
                    target != null ? target.transform : null);
                traverse.Field("currentTarget").SetValue(target);

                return false; // Skip original method
            }
        }
    }
}
