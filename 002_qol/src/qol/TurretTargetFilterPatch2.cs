/*
 * Two hooks on Turret.AssessTargetPriority. The prefix rejects climbing ballistic missiles,
 * missiles with no target and missiles chasing other missiles. Nuclear, bomb, over-horizon and
 * glide weapons go on to the original scoring. During a recurring time window, the postfix forces
 * an aircraft candidate in as the turret's target when that aircraft faces few missiles and none
 * from this turret's unit.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace qol
{
    public partial class QOLPlugin
    {
        [HarmonyPatch(typeof(Turret))]
        public class TurretTargetFilterPatch2
        {
            [HarmonyPatch("AssessTargetPriority")]
            [HarmonyPrefix]
            private static bool FilterTargets_Prefix(Turret __instance, Unit targetCandidate, ref float priorityThreshold)
            {
                if (targetCandidate == null || targetCandidate.disabled)
                {
                    return true;
                }

                // Candidates that are not missiles skip every check below and reach the original
                // unchanged.
                if (targetCandidate is Missile missile)
                {
                    WeaponInfo weaponInfo = missile.GetWeaponInfo();

                    // Reject ballistic missiles while they are still climbing
                    if (weaponInfo.overHorizon && missile.name.Contains("ballistic") && missile.rb.velocity.y > 0f)
                    {
                        // Each rejection raises a negative threshold to 0 and leaves a
                        // non-negative one as it is.
                        if (priorityThreshold < 0f)
                        {
                            priorityThreshold = 0f;
                        }
                        return false;
                    }

                    if (weaponInfo.nuclear)
                    {
                        return true;
                    }

                    if (weaponInfo.bomb)
                    {
                        return true;
                    }

                    // The ballistic check comes before this one, so an over-horizon missile named
                    // "ballistic" is rejected while climbing and accepted once its vertical
                    // velocity is 0 or below.
                    if (weaponInfo.overHorizon)
                    {
                        return true;
                    }

                    if (missile.name.Contains("glide"))
                    {
                        return true;
                    }

                    // The missile's private target is read by name; only guided missiles that get
                    // this far are checked.
                    Unit missileTarget = Traverse.Create(missile).Field<Unit>("target").Value;

                    // Reject missiles without a target
                    if (missileTarget == null)
                    {
                        if (priorityThreshold < 0f)
                        {
                            priorityThreshold = 0f;
                        }
                        return false;
                    }

                    // Reject missiles that are aimed at other missiles
                    if (missileTarget is Missile)
                    {
                        if (priorityThreshold < 0f)
                        {
                            priorityThreshold = 0f;
                        }
                        return false;
                    }
                }

                return true;
            }

            [HarmonyPatch("AssessTargetPriority")]
            [HarmonyPostfix]
            private static void FilterTargets_Postfix(Turret __instance, Unit targetCandidate, float priorityThreshold)
            {
                // Passes only in the first 10 seconds of every 100 seconds of timeSinceLevelLoad
                // (100.25 / 10 = 10.025, whole part 10, and 10 % 10 = 0).
                if ((int)(Time.timeSinceLevelLoad / 10f) % 10 != 0)
                {
                    return;
                }

                if (targetCandidate is Aircraft aircraft)
                {
                    MissileWarning missileWarning = aircraft.GetMissileWarningSystem();
                    // An aircraft already tracking two or more known missiles is left alone.
                    if (missileWarning.knownMissiles.Count >= 2)
                    {
                        return;
                    }

                    List<Missile> knownMissiles = missileWarning.knownMissiles;
                    // unknownMissiles is private, so it is read through Traverse and cast directly
                    // to List<Missile>.
                    List<Missile> unknownMissiles = (List<Missile>)Traverse.Create(missileWarning).Field("unknownMissiles").GetValue();

                    List<Missile> allMissiles = new List<Missile>(knownMissiles.Count + unknownMissiles.Count);
                    allMissiles.AddRange(knownMissiles);
                    allMissiles.AddRange(unknownMissiles);

                    // Known and unknown missiles are pooled: 1 known plus 2 unknown is 3 and
                    // passes, while 1 plus 3 is 4 and returns.
                    if (allMissiles.Count >= 4)
                    {
                        return;
                    }

                    // Skip aircraft that are already engaged by this turret's unit
                    foreach (Missile missile in allMissiles)
                    {
                        if (missile.ownerID == __instance.GetAttachedUnit().persistentID)
                        {
                            return;
                        }
                    }

                    // The postfix runs after the original, so this overwrites whatever target the
                    // original chose.
                    Traverse.Create(__instance).Field("target").SetValue(targetCandidate);
                }
            }
        }
    }
}
