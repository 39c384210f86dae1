/*
 * A prefix on Turret.AssessTargetPriority rejects any candidate whose name equals the prefab name
 * of one of the turret's own weapon stations. On rejection it raises priorityThreshold to at least
 * 0, clears the turret's private target field and skips the original. Every other case runs the
 * original.
 */
using HarmonyLib;
using Mirage;
using System;
using System.Reflection;
using UnityEngine; // Required for GameObject, Component, etc.
using System.Linq;

namespace qol
{
    public partial class QOLPlugin
    {
        [HarmonyPatch(typeof(Turret))]
        public class TurretTargetFilterPatch
        {
            [HarmonyPrepare]
            static bool Prepare() { return false; }

            [HarmonyPatch("AssessTargetPriority")]
            [HarmonyPrefix]
            private static bool FilterSameWeaponTypeTargets(
                Turret __instance,
                Unit targetCandidate,
                ref float priorityThreshold)
            {
                try
                {
                    // Null or disabled candidates, a turret with no stations and an empty
                    // candidate name all defer to the original.
                    if (targetCandidate == null || targetCandidate.disabled)
                    {
                        return true;
                    }

                    WeaponStation[] weaponStations = __instance.GetWeaponStations();
                    if (weaponStations == null || weaponStations.Length == 0)
                    {
                        return true;
                    }

                    string candidateName = targetCandidate.name;
                    if (string.IsNullOrEmpty(candidateName))
                    {
                        return true;
                    }

                
                    foreach (var station in weaponStations)
                    {
                        // The comparison is exact, case-sensitive string equality.
                        if (station.WeaponInfo.weaponPrefab != null &&
                            station.WeaponInfo.weaponPrefab.name == candidateName
                            )
                        {
                            // Math.Max only raises the threshold: -5 becomes 0 and 3 stays 3.
                            priorityThreshold = Math.Max(priorityThreshold, 0f);

                            Type type = typeof(Turret);
                            FieldInfo fieldIL2CPP = type.GetField("target",
                                BindingFlags.Instance | BindingFlags.NonPublic);
                            // If the field is not found, ?. skips the write, but the candidate is
                            // still rejected.
                            fieldIL2CPP?.SetValue(__instance, null);

                            return false; // Reject this target
                        }
                    }

                    return true; // allow other targets
                }
                catch (System.Exception e)
                {
                    // Any exception is logged and the original method runs, so a failed check
                    // never blocks targeting.
                    QOLPlugin.logger.LogError($"Error in TurretTargetFilterPatch: {e}");
                    return true; // fall back to original logic if something goes wrong
                }

            }
        }
    }
}
