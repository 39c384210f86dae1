/*
 * Harmony patches that change game behaviour only for aircraft whose definition jsonKey equals
 * "kestrel". Each patch checks that key first and leaves other aircraft untouched. Matching
 * aircraft get faster G-LOC recovery and reduced G-force damage, and the local player's hurt flash
 * is skipped. Ejection kills the first pilot, then returns a landed aircraft to inventory or
 * spawns a cached explosion prefab on an airborne one.
 */
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace blueprinter.kestrel;

internal class KestrelPatches
{
    private static readonly string AIRCRAFT_JSON = "kestrel";

    [HarmonyPatch(typeof(GLOC), nameof(GLOC.OnEnable))]
    private static class GLOCOnEnablePatch
    {
        /// <summary>
        /// Last priority runs this postfix after other postfixes, so these rates overwrite theirs.
        /// A missing Pilot or aircraft gives null, which fails the key check.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(GLOC __instance)
        {
            if (__instance.GetComponent<Pilot>()?.aircraft?.definition.jsonKey != AIRCRAFT_JSON)
                return;

            Traverse traverse = Traverse.Create(__instance);
            // The fields are private, so they are written through reflection.
            traverse.Field("bloodPumpRate").SetValue(10f);
            traverse.Field("staminaRecoveryRate").SetValue(10f);
        }
    }

    [HarmonyPatch(typeof(Aircraft), nameof(Aircraft.StartEjectionSequence))]
    internal static class AircraftSpawnEjectingPilotPatch
    {
        private static void Prefix(Aircraft __instance)
        {
            if (__instance?.definition.jsonKey != AIRCRAFT_JSON)
                return;
            if (GameManager.IsLocalAircraft(__instance))
            {
                // For the local player only, the camera stops following the aircraft and the map
                // opens before ejection starts.
                SceneSingleton<CameraStateManager>.i.SetFollowingUnit(null);
                __instance.Player.ShowMap(1f);
            }
        }
    }

    [HarmonyPatch(typeof(Aircraft), "EjectionSequence")]
    private static class AircrafEjectionSequencePatch
    {
        private static void Prefix(Aircraft __instance)
        {
            if (__instance?.definition.jsonKey != AIRCRAFT_JSON)
                return;
            // Damage goes to the first pilot before the original sequence runs.
            __instance.pilots[0].ApplyDamage(0, 100000, 0, 0);
            if (__instance.IsLanded())
            {
                __instance.ReturnToInventory();
            }
            else if (!__instance.IsLanded())
            {
                GameObject obj = SmallExplosion();
                // Without the prefab nothing spawns, and the original method still runs.
                if (obj == null) return;
                GameObject explosion = Object.Instantiate(obj, Datum.origin);
                // The explosion is parented under Datum.origin, placed at the aircraft and faced
                // along its velocity.
                Quaternion rot = FastMath.LookRotation(__instance.rb.velocity);
                explosion.transform.SetPositionAndRotation(__instance.transform.position, rot);
                var shockwave = explosion.GetComponentInChildren<Shockwave>();
                shockwave.SetOwner(__instance.persistentID, 0.0008f);
            }
        }
    }

    [HarmonyPatch(typeof(GameplayUI), nameof(GameplayUI.FlashHurt))]
    private static class GameplayUIFlashHurtPatch
    {
        private static bool Prefix(
            GameplayUI __instance,
            ref float damage,
            ref float remainingHitPoints
        )
        {
            GameManager.GetLocalAircraft(out var playerAircraft);
            // Returning false skips the original FlashHurt. With no local aircraft the null key
            // fails the check, so the flash still runs.
            return playerAircraft?.definition.jsonKey != AIRCRAFT_JSON;
        }
    }

    [HarmonyPatch(typeof(Pilot), nameof(Pilot.TakeGForceDamage))]
    private static class PilotTakeGForceDamagePatch
    {
        private static void Prefix(Pilot __instance, ref float sqrGForces)
        {
            if (__instance.aircraft?.definition.jsonKey != AIRCRAFT_JSON)
                return;
            // This scales the squared value, so 9 g gives 81 / 10 = 8.1, about 2.85 g.
            sqrGForces /= 10f;
        }
    }

    private static GameObject smallExplosion;

    private static GameObject SmallExplosion()
    {
        // A failed lookup leaves the field null, so the search and the error repeat on every call.
        if (smallExplosion == null)
        {
            smallExplosion = Resources
                .FindObjectsOfTypeAll<GameObject>()
                .FirstOrDefault(go => go.name == "explosion_1000kg");
            if (smallExplosion == null)
                Plugin.Log.LogError("explosion_1000kg not found");
        }
        return smallExplosion;
    }
}
