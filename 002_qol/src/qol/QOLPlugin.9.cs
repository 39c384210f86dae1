using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using qol.HarmonyPatches.Configs;

namespace qol
{
    public partial class QOLPlugin
    {
        // Special patch for Hardpoint class to force turret to spawn even when the hardpoint has the same gun as an active turret
        [HarmonyPatch(typeof(Hardpoint), "SpawnMount")]
        public class HardpointSpawnPatch
        {
            static bool Prefix(Hardpoint __instance, Aircraft aircraft, WeaponMount weaponMount)
            {
                // Only mounts whose prefab holds a Gun are touched. The prefab is activated before
                // the spawn so the spawned copy starts active.
                if (weaponMount.prefab != null && weaponMount.prefab.GetComponentInChildren<Gun>() != null)
                {
                    weaponMount.prefab.SetActive(true); // Force active BEFORE spawn

                    if (weaponMount.prefab.GetComponentInChildren<Turret>() == null)
                    {
                        // Gun mounts without their own Turret have the prefab moved to the world
                        // origin before spawning.
                        weaponMount.prefab.transform.position = Vector3.zero;
                    }
                }
                return true;
            }

            static void Postfix(Hardpoint __instance, Aircraft aircraft, WeaponMount weaponMount, GameObject ___spawnedPrefab)
            {
                if (weaponMount.prefab.GetComponentInChildren<Gun>() != null)
                {
                    // Mounts not listed in ActiveTurretMounts have the prefab deactivated again
                    // after the spawn. Only the spawned copy is forced active.
                    if (!WeaponMountConfigs.ActiveTurretMounts.Contains(weaponMount.name))
                    {
                        weaponMount.prefab.SetActive(false);
                    }
                }

                ___spawnedPrefab.SetActive(true); // Ensure active AFTER spawn
            }
        }
    }
}
