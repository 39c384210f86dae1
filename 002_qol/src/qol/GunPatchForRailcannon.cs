using HarmonyLib;
using UnityEngine;

namespace qol
{
    public partial class QOLPlugin
    {
        // Patch for Gun.Fire to deduct power for railcannon projectiles
        [HarmonyPatch(typeof(Gun), "Fire")]
        public static class GunPatchForRailcannon
        {
            [HarmonyPrefix]
            private static bool Prefix(Gun __instance, Unit firingUnit, Unit target, Vector3 inheritedVelocity, WeaponStation weaponStation, GlobalPosition aimpoint)
            {
                // Weapons not flagged as energy fire through the original unchanged.
                if (!weaponStation.WeaponInfo.energy)
                {
                    return true;
                }

                // Check if the firing unit is an Aircraft and has a PowerSupply component
                if (firingUnit is Aircraft aircraft && aircraft.gameObject.TryGetComponent<PowerSupply>(out PowerSupply powerSupply))
                {
                    // Check the charge before every shot
                    if (powerSupply.GetCharge() < 0.6f)
                    {
                        return false; // Skip firing if no power
                    }

                    // Deduct power (override power deduction to be unaffected by weapon RPM)
                    powerSupply.DrawPower(15000f);

                    return true;
                }

                return true;
            }
        }
    }
}
