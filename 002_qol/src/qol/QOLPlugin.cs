/*
 * Harmony patches, written as nested classes of the plugin, hook the game's weapon-mount, cargo,
 * aircraft, encyclopedia, shockwave and level-loading code. Most of them are diagnostics: a prefix
 * logs and guards Hardpoint.SpawnMount, and several dumps write encyclopedia, loadout and
 * spawned-aircraft hardpoint data, either through WriteDiagnostics followed by FlushDiagnostics or
 * straight into text files under the BepInEx root. The behavior changes are a rail-launch prefix
 * that shifts cargo on listed trailer mounts, a moon patch that calls ReplaceMoonMesh after map
 * settings or a mission load, and a shockwave spawn and fade pair. Every class whose
 * HarmonyPrepare returns false is skipped by Harmony, which leaves only MountSpawnChecker,
 * MountedCargo_RailPatch and MoonBreaker without such a veto.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using static Missile;
using Mirage;
using NuclearOption.SavedMission;
using qol.HarmonyPatches.Configs;
using qol.Utilities;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace qol
{
    [BepInDependency("com.brarirex.blueprinter.kestrel", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class QOLPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs before every Hardpoint.SpawnMount call and logs the state the spawn depends on. It
        /// cancels the spawn with a null result whenever anything it checks is missing, so the
        /// original method never reaches those missing references.
        /// </summary>
        [HarmonyPatch]
        public class MountSpawnChecker
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Hardpoint), "SpawnMount")]
            private static bool Prefix(
                Hardpoint __instance,
                Aircraft aircraft,
                WeaponMount weaponMount,
                ref GameObject __result,
                ref Transform ___transform,
                ref UnitPart ___part,
                ref GameObject ___spawnedPrefab)
            {
                logger.LogInfo("=== Hardpoint.SpawnMount Diagnostic ===");
                
                // Collects the findings that do not need an immediate exit, so all of them get
                // logged before the decision at the end. The two weaponMount checks return at once
                // instead, because the lines after them read that object's members.
                bool hasNull = false;
                
                // Check transform
                if (___transform == null)
                {
                    logger.LogError("transform is null!");
                    hasNull = true;
                }
                else
                {
                    logger.LogInfo($"transform: {___transform.name}");
                }
                
                // Check part
                if (___part == null)
                {
                    logger.LogError("part is null!");
                    hasNull = true;
                }
                else
                {
                    logger.LogInfo($"part: {___part.name}, detached: {___part.IsDetached()}");
                }
                
                // Check spawnedPrefab
                if (___spawnedPrefab != null)
                {
                    logger.LogWarning($"spawnedPrefab already exists: {___spawnedPrefab.name}");
                }
                
                // Check __instance fields
                if(__instance.BuiltInTurrets == null) {
                    logger.LogError("BuiltInTurrets array is null!");
                    hasNull = true;
                } else {
                    logger.LogInfo($"BuiltInTurrets count: {__instance.BuiltInTurrets.Length}");
                    for(int i=0; i<__instance.BuiltInTurrets.Length; i++) {
                        if(__instance.BuiltInTurrets[i] == null) {
                            logger.LogError($"BuiltInTurrets[{i}] is null!");
                            hasNull = true;
                        }
                    }
                }
                
                if(__instance.BuiltInWeapons == null) {
                    logger.LogError("BuiltInWeapons array is null!");
                    hasNull = true;
                } else {
                    logger.LogInfo($"BuiltInWeapons count: {__instance.BuiltInWeapons.Length}");
                    for(int i=0; i<__instance.BuiltInWeapons.Length; i++) {
                        if(__instance.BuiltInWeapons[i] == null) {
                            logger.LogError($"BuiltInWeapons[{i}] is null!");
                            hasNull = true;
                        }
                    }
                }
                
                // Check parameters
                if (weaponMount == null)
                {
                    logger.LogError("weaponMount parameter is null!");
                    hasNull = true;
                    __result = null;
                    return false;
                }
                else
                {
                    logger.LogInfo($"weaponMount: {weaponMount.mountName}");
                }
                
                if (weaponMount.prefab == null)
                {
                    logger.LogError("weaponMount.prefab is null!");
                    hasNull = true;
                    __result = null;
                    return false;
                }
                else
                {
                    logger.LogInfo($"weaponMount.prefab: {weaponMount.prefab.name}");
                }
                
                if (aircraft == null)
                {
                    logger.LogError("aircraft parameter is null!");
                    hasNull = true;
                }
                else
                {
                    logger.LogInfo($"aircraft: {aircraft.name}");
                }
                
                // weaponManager is checked only when aircraft exists. A null aircraft has already
                // set hasNull above.
                if (aircraft != null && aircraft.weaponManager == null)
                {
                    logger.LogError("aircraft.weaponManager is null!");
                    hasNull = true;
                }
                
                // Any single finding cancels the spawn. For example, one null entry in
                // BuiltInWeapons with everything else present still yields a null result, and the
                // original method is skipped.
                if (hasNull)
                {
                    logger.LogError("Null reference detected");
                    __result = null;
                    return false;
                }
                
                logger.LogInfo("proceeding with original method");
                return true;
            }
        }
        
        /// <summary>
        /// Prepare returns false, so Harmony never applies this class. If it were applied, the
        /// prefix's false return would suppress MountedCargo_OnPartDetached completely.
        /// </summary>
        [HarmonyPatch(
            typeof(MountedCargo),
            "MountedCargo_OnPartDetached")]
        class MountedCargo_OnPartDetached_Patch
        {
            [HarmonyPrepare]
            static bool Prepare() => false;

            static bool Prefix(MountedCargo __instance, UnitPart part)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs before RailLaunch. Cargo whose parent object's name is in
        /// WeaponMountConfigs.CustomTrailerMounts is moved 33 units along the rail direction from
        /// its stored mounted position. Any other cargo is left where it is.
        /// </summary>
        [HarmonyPatch(typeof(MountedCargo))]
        public class MountedCargo_RailPatch
        {
            [HarmonyPatch("RailLaunch")]
            [HarmonyPrefix]
            public static bool Prefix(MountedCargo __instance)
            {
            
                // Get the fields
                var mountedPosition = Traverse.Create(__instance).Field("mountedPosition");
                // Traverse reads the private mountedPosition and railVector fields of MountedCargo
                // by name. Their values are only fetched inside the branch below.
                var railVector = Traverse.Create(__instance).Field("railVector");
                
                // Get parent state
                if (WeaponMountConfigs.CustomTrailerMounts.Contains(__instance.gameObject.transform.parent.name))
                {
                    Vector3 offsetFromMountPosition = mountedPosition.GetValue<Vector3>();
                    Vector3 rail = railVector.GetValue<Vector3>();
                    // Normalising makes the shift independent of the rail vector's length. For
                    // example, a rail of (0,0,4) becomes (0,0,1), so a mounted position of (1,2,3)
                    // gives a new local position of (1,2,36).
                    Vector3 direction = rail.normalized;

                    Vector3 newPosition = offsetFromMountPosition + direction * 33;

                    // The result is assigned as localPosition, relative to the parent mount.
                    // Because the prefix returns true, the original RailLaunch then runs from this
                    // shifted position.
                    __instance.transform.localPosition = newPosition;
                }

                return true;
            }
        }

        /// <summary>
        /// Postfix on the parameterless Encyclopedia.AfterLoad, disabled by its Prepare. For each
        /// aircraft definition it would dump the prefab's hardpoint sets with their weapon options
        /// and the preset loadouts, then list all weapon lookup keys.
        /// </summary>
        [HarmonyPatch(typeof(Encyclopedia), "AfterLoad", new Type[] { })]
        public static class Encyclopedia_AfterLoad_Diagnostics
        {
            [HarmonyPrepare]
            static bool Prepare() => false;

            [HarmonyPostfix]
            public static void Postfix(Encyclopedia __instance)
            {
                // Lines go through WriteDiagnostics and are only pushed out by FlushDiagnostics at
                // the end. Either throw below leaves the method before that flush happens.
                WriteDiagnostics("ENCYCLOPEDIA AIRCRAFT DATA");
                WriteDiagnostics("-".PadRight(60, '-'));

                var aircraftList = __instance.aircraft;
                if (aircraftList == null)
                {
                    throw new Exception("[LoadoutDiagnostics] Encyclopedia.aircraft is null!");
                }

                WriteDiagnostics($"Found {aircraftList.Count} aircraft definitions\n");

                foreach (var aircraft in aircraftList)
                {
                    // Null definitions are skipped without any output. A missing prefab,
                    // WeaponManager or hardpointSets is reported instead, and ends that aircraft's
                    // entry before its preset loadouts are listed.
                    if (aircraft == null)
                        continue;

                    // The label falls back from jsonKey to the object name, and then to "unknown".
                    var name = aircraft.jsonKey ?? aircraft.name ?? "unknown";
                    var prefab = aircraft.unitPrefab;

                    WriteDiagnostics($"\nAIRCRAFT: {name}");

                    if (prefab == null)
                    {
                        WriteDiagnostics("  ERROR: unitPrefab is null");
                        continue;
                    }

                    WriteDiagnostics($"  Prefab Name: {prefab.name}");

                    // Get WeaponManager from prefab
                    var weaponManager = prefab.GetComponentInChildren<WeaponManager>();
                    if (weaponManager == null)
                    {
                        WriteDiagnostics($"  No WeaponManager found");
                        continue;
                    }

                    var hardpointSets = weaponManager.hardpointSets;
                    if (hardpointSets == null)
                    {
                        WriteDiagnostics($"  No hardpointSets");
                        continue;
                    }

                    WriteDiagnostics($"  Hardpoint Count: {hardpointSets.Length}");

                    for (int i = 0; i < hardpointSets.Length; i++)
                    {
                        var hardpoint = hardpointSets[i];
                        if (hardpoint == null)
                        {
                            WriteDiagnostics($"    [{i}] NULL");
                            continue;
                        }

                        var weaponOptions = hardpoint.weaponOptions;
                        // A null options list is reported as 0 options and produces no mount
                        // lines.
                        int optionCount = weaponOptions?.Count ?? 0;

                        WriteDiagnostics($"    [{i}] {hardpoint.name ?? "unnamed"} - {optionCount} options:");
                        
                        if (weaponOptions != null)
                        {
                            foreach (var mount in weaponOptions)
                            {
                                string mountName = mount?.name ?? "null";
                                WriteDiagnostics($"        - {mountName}");
                            }
                        }
                    }

                    // Also check preset loadouts
                    var aircraftParams = aircraft.aircraftParameters;
                    // Loadouts are listed only when the list exists and is non-empty. A loadout
                    // with a null weapons list gets no line at all, so the printed Loadout[l]
                    // indices can skip numbers.
                    if (aircraftParams?.loadouts != null && aircraftParams.loadouts.Count > 0)
                    {
                        WriteDiagnostics($"  Preset Loadouts ({aircraftParams.loadouts.Count}):");
                        for (int l = 0; l < aircraftParams.loadouts.Count; l++)
                        {
                            var loadout = aircraftParams.loadouts[l];
                            if (loadout?.weapons != null)
                            {
                                WriteDiagnostics($"    Loadout[{l}] ({loadout.weapons.Count} weapons):");
                                for (int w = 0; w < loadout.weapons.Count; w++)
                                {
                                    var mount = loadout.weapons[w];
                                    WriteDiagnostics($"      [{w}] {(mount != null ? mount.name : "null")}");
                                }
                            }
                        }
                    }
                }

                WriteDiagnostics("\n" + "-".PadRight(60, '-'));
                WriteDiagnostics("WEAPON LOOKUP KEYS");
                WriteDiagnostics("-".PadRight(60, '-'));

                if (Encyclopedia.WeaponLookup != null)
                {
                    // The keys are copied into a list and sorted, so the dump does not depend on
                    // the dictionary's enumeration order.
                    var sortedKeys = new List<string>(Encyclopedia.WeaponLookup.Keys);
                    sortedKeys.Sort();
                    foreach (var key in sortedKeys)
                    {
                        WriteDiagnostics($"  {key}");
                    }
                    WriteDiagnostics($"\nTotal weapons in Encyclopedia: {Encyclopedia.WeaponLookup.Count}");
                }
                else
                {
                    throw new Exception("[LoadoutDiagnostics] Encyclopedia.WeaponLookup is null!");
                }

                FlushDiagnostics();
                logger.LogInfo("[LoadoutDiagnostics] Encyclopedia data written successfully");
            }
        }

        /// <summary>
        /// Prefix on SavedLoadout.CreateLoadout(WeaponManager), disabled by its Prepare. Before the
        /// loadout is built, it would record the Selected keys held by the saved loadout next to
        /// the hardpoint slots of the target WeaponManager, so the two can be compared.
        /// </summary>
        [HarmonyPatch(typeof(SavedLoadout), "CreateLoadout", new Type[] { typeof(WeaponManager) })]
        public static class SavedLoadout_CreateLoadout_Diagnostics
        {
            [HarmonyPrepare]
            static bool Prepare() => false;

            [HarmonyPrefix]
            public static void Prefix(SavedLoadout __instance, WeaponManager weaponManager)
            {
                try
                {
                    string aircraftName = "Unknown";
                    // The aircraft field is looked up by reflection with both public and
                    // non-public flags. If the field is missing or does not hold an Aircraft, the
                    // name stays "Unknown".
                    var aircraftField = typeof(WeaponManager).GetField("aircraft", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    var weaponAircraft = aircraftField?.GetValue(weaponManager) as Aircraft;
                    if (weaponAircraft != null)
                    {
                        // Unity gives instantiated objects a "(Clone)" suffix. Stripping it makes
                        // "X(Clone)" log as "X", so instances match their definition names.
                        aircraftName = weaponAircraft.name?.Replace("(Clone)", "").Trim() ?? "Unknown";
                    }

                    WriteDiagnostics($"\n" + "=".PadRight(60, '='));
                    WriteDiagnostics($"SAVED LOADOUT -> CREATE LOADOUT");
                    WriteDiagnostics($"Aircraft: {aircraftName}");
                    WriteDiagnostics("-".PadRight(60, '-'));

                    // What SavedLoadout has (from JSON)
                    var selected = __instance.Selected;
                    if (selected != null)
                    {
                        WriteDiagnostics($"SavedLoadout.Selected ({selected.Count} items):");
                        for (int i = 0; i < selected.Count; i++)
                        {
                            var item = selected[i];
                            // Only each item's Key is logged, and a null key prints as "null".
                            string key = item.Key ?? "null";
                            WriteDiagnostics($"  [{i}] Key=\"{key}\"");
                        }
                    }
                    else
                    {
                        WriteDiagnostics("SavedLoadout.Selected is NULL");
                    }

                    // What WeaponManager has (from code)
                    var hardpoints = weaponManager?.hardpointSets;
                    if (hardpoints != null)
                    {
                        WriteDiagnostics($"\nWeaponManager hardpointSets ({hardpoints.Length} slots):");
                        for (int h = 0; h < hardpoints.Length; h++)
                        {
                            var hardpoint = hardpoints[h];
                            if (hardpoint == null)
                            {
                                WriteDiagnostics($"  [{h}] NULL");
                                continue;
                            }
                            var options = hardpoint.weaponOptions;
                            int optCount = options?.Count ?? 0;
                            WriteDiagnostics($"  [{h}] {hardpoint.name ?? "unnamed"} - {optCount} options");
                        }
                    }

                    WriteDiagnostics("-".PadRight(60, '-'));
                    FlushDiagnostics();
                }
                catch (Exception ex)
                {
                    WriteDiagnostics($"ERROR in CreateLoadout diagnostics: {ex}");
                    FlushDiagnostics();
                }
            }
        }

        /// <summary>
        /// Prefix and postfix pairs on Aircraft.OnStartServer and OnStartClient, disabled by
        /// Prepare. Each patched call yields a PRE and a POST snapshot of the same aircraft, so
        /// anything the callback changes in its loadout shows up as a difference between the two.
        /// </summary>
        [HarmonyPatch(typeof(Aircraft))]
        public static class Aircraft_Loadout_Diagnostics
        {
            [HarmonyPrepare]
            static bool Prepare() => false;

            [HarmonyPatch("OnStartServer")]
            [HarmonyPrefix]
            public static void OnStartServerPrefix(Aircraft __instance)
            {
                LogAircraftLoadout(__instance, "OnStartServer-PRE");
            }

            [HarmonyPatch("OnStartServer")]
            [HarmonyPostfix]
            public static void OnStartServerPostfix(Aircraft __instance)
            {
                LogAircraftLoadout(__instance, "OnStartServer-POST");
            }

            [HarmonyPatch("OnStartClient")]
            [HarmonyPrefix]
            public static void OnStartClientPrefix(Aircraft __instance)
            {
                LogAircraftLoadout(__instance, "OnStartClient-PRE");
            }

            [HarmonyPatch("OnStartClient")]
            [HarmonyPostfix]
            public static void OnStartClientPostfix(Aircraft __instance)
            {
                LogAircraftLoadout(__instance, "OnStartClient-POST");
            }

            /// <summary>
            /// Reads the aircraft's loadout field by reflection and lists its weapons. It adds the
            /// WeaponManager hardpoint count when one is present. It then flushes at once, so each
            /// phase reaches the output separately.
            /// </summary>
            private static void LogAircraftLoadout(Aircraft aircraft, string phase)
            {
                try
                {
                    string aircraftName = aircraft.name?.Replace("(Clone)", "").Trim() ?? "Unknown";
                    var loadoutField = typeof(Aircraft).GetField("loadout", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    // The as-cast leaves loadout null when the field is missing or holds another
                    // type. That case is reported the same way as a loadout with no weapons list.
                    var loadout = loadoutField?.GetValue(aircraft) as NuclearOption.SavedMission.Loadout;

                    WriteDiagnostics($"\n[{phase}] {aircraftName}");

                    if (loadout?.weapons == null)
                    {
                        WriteDiagnostics($"  Loadout: NULL or no weapons");
                    }
                    else
                    {
                        WriteDiagnostics($"  Loadout ({loadout.weapons.Count} weapons):");
                        for (int i = 0; i < loadout.weapons.Count; i++)
                        {
                            var mount = loadout.weapons[i];
                            WriteDiagnostics($"    [{i}] {(mount != null ? mount.name : "null")}");
                        }
                    }

                    // Check WeaponManager
                    var weaponManager = aircraft.GetComponentInChildren<WeaponManager>();
                    // The hardpoint line is left out entirely when there is no WeaponManager or no
                    // hardpointSets.
                    if (weaponManager?.hardpointSets != null)
                    {
                        WriteDiagnostics($"  WeaponManager hardpoints: {weaponManager.hardpointSets.Length}");
                    }

                    FlushDiagnostics();
                }
                catch (System.Exception ex)
                {
                    // Only the exception message is written here, without the stack trace that the
                    // CreateLoadout diagnostics include.
                    WriteDiagnostics($"ERROR in Aircraft diagnostics: {ex.Message}");
                    FlushDiagnostics();
                }
            }
        }

        /// <summary>
        /// Postfix on Aircraft.Awake, disabled by Prepare. It appends the hardpoint layout of
        /// spawned aircraft instances to its own file under the BepInEx root, once per cleaned
        /// aircraft name for the life of the process.
        /// </summary>
        [HarmonyPatch(typeof(Aircraft), "Awake")]
        public static class Aircraft_Awake_RuntimeDiagnostics
        {
            /// <summary>
            /// Static de-duplication set keyed by the name with "(Clone)" removed. A second
            /// instance of the same aircraft is skipped even if its hardpoints differ.
            /// </summary>
            private static HashSet<string> loggedAircraft = new HashSet<string>();
            /// <summary>
            /// Static flag, so the timestamped banner goes only into the first entry of a session.
            /// The file is appended to and never cleared here, so it can collect one banner per
            /// session.
            /// </summary>
            private static bool headerWritten = false;
            
            private static string RuntimeDiagnosticsPath => 
                Path.Combine(Paths.BepInExRootPath, "LoadoutDiagnostics_Runtime.txt");

            [HarmonyPrepare]
            static bool Prepare() => false;

            [HarmonyPostfix]
            public static void Postfix(Aircraft __instance)
            {
                try
                {
                    // Get aircraft name
                    string name = __instance.name?.Replace("(Clone)", "").Trim() ?? "Unknown";
                    
                    // Skip if already logged
                    if (loggedAircraft.Contains(name))
                        return;
                    
                    // The name is recorded before anything is written, so an aircraft whose write
                    // fails is not retried on later spawns.
                    loggedAircraft.Add(name);

                    var sb = new System.Text.StringBuilder();
                    
                    // Write header on first entry
                    if (!headerWritten)
                    {
                        sb.AppendLine("=".PadRight(80, '='));
                        sb.AppendLine($"RUNTIME AIRCRAFT DIAGNOSTICS - {DateTime.Now}");
                        sb.AppendLine("(Captured from actual spawned aircraft instances)");
                        sb.AppendLine("=".PadRight(80, '='));
                        sb.AppendLine();
                        headerWritten = true;
                    }

                    // Get WeaponManager
                    var weaponManager = __instance.GetComponentInChildren<WeaponManager>();
                    if (weaponManager == null)
                    {
                        // Even without a WeaponManager an entry is written, so the aircraft's name
                        // still shows up in the file.
                        sb.AppendLine($"\nAIRCRAFT: {name} - No WeaponManager");
                        File.AppendAllText(RuntimeDiagnosticsPath, sb.ToString());
                        return;
                    }

                    // Get hardpoint sets
                    var hardpointSets = weaponManager.hardpointSets;

                    sb.AppendLine($"\nAIRCRAFT: {name}");
                    // A null hardpointSets prints a count of 0 and lists no slots.
                    sb.AppendLine($"  Hardpoint Count: {(hardpointSets != null ? hardpointSets.Length : 0)}");

                    if (hardpointSets != null)
                    {
                        for (int i = 0; i < hardpointSets.Length; i++)
                        {
                            var hardpoint = hardpointSets[i];
                            if (hardpoint == null)
                            {
                                sb.AppendLine($"    [{i}] NULL");
                                continue;
                            }

                            var weaponOptions = hardpoint.weaponOptions;
                            int optionCount = weaponOptions?.Count ?? 0;

                            sb.AppendLine($"    [{i}] {hardpoint.name ?? "unnamed"} - {optionCount} options:");
                            
                            if (weaponOptions != null)
                            {
                                foreach (var mount in weaponOptions)
                                {
                                    string mountName = mount?.name ?? "null";
                                    sb.AppendLine($"        - {mountName}");
                                }
                            }
                        }
                    }

                    // Each aircraft's block, including the banner on the first entry, is appended
                    // in a single call.
                    File.AppendAllText(RuntimeDiagnosticsPath, sb.ToString());
                    logger.LogInfo($"[LoadoutDiagnostics] Logged runtime config for {name}");
                }
                catch (Exception ex)
                {
                    // Errors go to the plugin log rather than the diagnostics file.
                    logger.LogError($"[LoadoutDiagnostics] Runtime diagnostic error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Postfix on MainMenu.Start, disabled by Prepare. It rebuilds the encyclopedia dump in a
        /// separate file and overwrites that file each time the main menu starts, so the file shows
        /// the data as it stands at that moment.
        /// </summary>
        [HarmonyPatch(typeof(MainMenu), "Start")]
        public static class MainMenu_Start_ModdedDiagnostics
        {
            private static string ModdedDiagnosticsPath => 
                Path.Combine(Paths.BepInExRootPath, "LoadoutDiagnostics_Modded.txt");

            [HarmonyPrepare]
            static bool Prepare() => false;

            [HarmonyPostfix]
            public static void Postfix()
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("=".PadRight(80, '='));
                sb.AppendLine($"MODDED LOADOUT DIAGNOSTICS - {DateTime.Now}");
                sb.AppendLine("(After commands.qol applied)");
                sb.AppendLine("=".PadRight(80, '='));
                sb.AppendLine();

                // This runs after mods have loaded on main menu
                var encyclopedia = Resources.FindObjectsOfTypeAll<Encyclopedia>().FirstOrDefault();
                if (encyclopedia == null)
                {
                    sb.AppendLine("ERROR: Could not find Encyclopedia instance!");
                    // Even on failure the file is overwritten with the header and the error, so no
                    // dump from an earlier run is left behind.
                    File.WriteAllText(ModdedDiagnosticsPath, sb.ToString());
                    return;
                }

                sb.AppendLine($"Found {encyclopedia.aircraft.Count} aircraft definitions\n");

                foreach (var aircraft in encyclopedia.aircraft)
                {
                    if (aircraft == null) continue;

                    // Same per-aircraft layout as the AfterLoad dump, but built in a StringBuilder
                    // and written in one go at the end.
                    var name = aircraft.jsonKey ?? aircraft.name ?? "unknown";
                    var prefab = aircraft.unitPrefab;

                    sb.AppendLine($"\nAIRCRAFT: {name}");

                    if (prefab == null)
                    {
                        sb.AppendLine("  ERROR: unitPrefab is null");
                        continue;
                    }

                    sb.AppendLine($"  Prefab Name: {prefab.name}");

                    var weaponManager = prefab.GetComponentInChildren<WeaponManager>();
                    if (weaponManager == null)
                    {
                        sb.AppendLine($"  No WeaponManager found");
                        continue;
                    }

                    var hardpointSets = weaponManager.hardpointSets;
                    if (hardpointSets == null)
                    {
                        sb.AppendLine($"  No hardpointSets");
                        continue;
                    }

                    sb.AppendLine($"  Hardpoint Count: {hardpointSets.Length}");

                    for (int i = 0; i < hardpointSets.Length; i++)
                    {
                        var hardpoint = hardpointSets[i];
                        if (hardpoint == null)
                        {
                            sb.AppendLine($"    [{i}] NULL");
                            continue;
                        }

                        var weaponOptions = hardpoint.weaponOptions;
                        int optionCount = weaponOptions?.Count ?? 0;

                        sb.AppendLine($"    [{i}] {hardpoint.name ?? "unnamed"} - {optionCount} options:");
                        
                        if (weaponOptions != null)
                        {
                            foreach (var mount in weaponOptions)
                            {
                                string mountName = mount?.name ?? "null";
                                sb.AppendLine($"        - {mountName}");
                            }
                        }
                    }

                    var aircraftParams = aircraft.aircraftParameters;
                    if (aircraftParams?.loadouts != null && aircraftParams.loadouts.Count > 0)
                    {
                        sb.AppendLine($"  Preset Loadouts ({aircraftParams.loadouts.Count}):");
                        for (int l = 0; l < aircraftParams.loadouts.Count; l++)
                        {
                            var loadout = aircraftParams.loadouts[l];
                            if (loadout?.weapons != null)
                            {
                                sb.AppendLine($"    Loadout[{l}] ({loadout.weapons.Count} weapons):");
                                for (int w = 0; w < loadout.weapons.Count; w++)
                                {
                                    var mount = loadout.weapons[w];
                                    sb.AppendLine($"      [{w}] {(mount != null ? mount.name : "null")}");
                                }
                            }
                        }
                    }
                }

                // The whole report replaces the file's previous contents.
                File.WriteAllText(ModdedDiagnosticsPath, sb.ToString());
                logger.LogInfo($"[LoadoutDiagnostics] Modded config written to {ModdedDiagnosticsPath}");
            }
        }

        /// <summary>
        /// Harmony patch to spawn shockwaves when warheads detonate
        /// Adds shockwave effects to armed warheads with yield above 100
        /// </summary>
        [HarmonyPatch]
        public static class ShockwaveEffectsPatch
        {
            [HarmonyPrepare]
            static bool Prepare() => false;  // Enable/disable the entire patch

            /// <summary>
            /// Patch the Warhead.Detonate method to spawn shockwaves
            /// </summary>
            [HarmonyPatch(typeof(Warhead), "Detonate")]
            [HarmonyPostfix]
            static void Detonate_Postfix(
                Rigidbody rb,
                PersistentID ownerID,
                Vector3 position,
                Vector3 normal,
                bool armed,
                float blastYield,
                bool hitArmor,
                bool hitTerrain)
            {
                // Runs after every Warhead.Detonate and logs each call. Harmony binds the
                // parameters by name to the original's arguments. Only position, ownerID, armed
                // and blastYield are used.
                logger.LogInfo($"Patching warhead detonation");
                try
                {
                    // Only spawn shockwave if warhead armed and yield exceeds threshold
                    if (armed && blastYield > 100f)
                    {
                        logger.LogInfo($"Warhead met arm and yield conditions");
                        // Scale the yield for the shockwave
                        float scaledYield = blastYield * 0.000001f * 2f;

                        // Spawn shockwave prefab
                        GameObject shockwavePrefab = GameObject.Instantiate(standardShockwave_GO);
                        shockwavePrefab.transform.position = position;  // Move to detonation point
                        // A fresh Shockwave component is added to the clone. Its fields are filled
                        // by reflection below, before SetOwner is called.
                        Shockwave newShockwave = shockwavePrefab.AddComponent<Shockwave>();

                        if (newShockwave != null)
                        {
                            logger.LogInfo($"Got shockwave");
                            // Configure the shockwave with warhead data
                            
                            // (using reflection for fields)
                            FieldInfo yieldField = typeof(Shockwave).GetField("yieldKilotons", 
                                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                            if (yieldField != null)
                            {
                                logger.LogInfo($"Setting yield to {blastYield} as {scaledYield}");
                                // Each reflected field is assigned only if it exists on Shockwave.
                                // A missing field is skipped without logging.
                                yieldField.SetValue(newShockwave, scaledYield);
                            }

                            FieldInfo vaporCloudField = typeof(Shockwave).GetField("vaporCloud", 
                                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                            if (vaporCloudField != null)
                            {
                                logger.LogInfo($"Setting {newShockwave} vaporCloud to {shockwavePrefab}");
                                // The clone itself becomes the shockwave's vaporCloud, so the
                                // component drives the visuals of the same object it is attached
                                // to.
                                vaporCloudField.SetValue(newShockwave, shockwavePrefab);
                            }

                            // Copy the vapor cloud alpha from the larger shockwave
                            FieldInfo vaporCloudAlphaField = typeof(Shockwave).GetField("vaporCloudAlpha", 
                                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                            if (vaporCloudAlphaField != null)
                            {
                                // vaporCloudAlpha is copied from the Shockwave on the object that
                                // PathLookup.Find returns for "explosion_250kt".
                                GameObject larger_shockwave = PathLookup.Find(
                                    "explosion_250kt", true
                                );
                                vaporCloudAlphaField.SetValue(
                                    newShockwave,
                                    vaporCloudAlphaField.GetValue(larger_shockwave.GetComponent<Shockwave>())
                                );
                            }

                            // Set owner information (for damage attribution)
                            newShockwave.SetOwner(ownerID, scaledYield);

                            
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // Any failure is logged by message and swallowed, so it does not reach
                    // Detonate's caller.
                    logger.LogError($"Error in ShockwaveEffectsPatch: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Make the shockwave's white distortion fade out with time.
        /// This version patches Shockwave.Update directly for better control.
        /// </summary>
        [HarmonyPatch]
        public static class ShockwaveDistortionFadeout
        {
            [HarmonyPrepare]
            static bool Prepare() => false;  // Enable/disable the entire patch

            /// <summary>
            /// Runs before every Shockwave.Update. When the shockwave's vaporCloud uses a material
            /// whose name contains "HeatDistortion", it ties that material's alpha to the
            /// shockwave's dustOpacity each frame. Once that opacity reaches zero it destroys the
            /// cloud and the component. Other shockwaves are only logged.
            /// </summary>
            [HarmonyPatch(typeof(Shockwave), "Update")]
            [HarmonyPrefix]
            static bool ShockwaveUpdate_Prefix(Shockwave __instance)
            {
                
                // Get the dust opacity for the shockwave to get the fade factor
                FieldInfo vaporField = typeof(Shockwave).GetField("vaporCloud", 
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                logger.LogInfo($"vaporField is '{vaporField}'");
                // The vaporCloud field is looked up and read by reflection on every Update call.
                var vaporCloud = (GameObject)vaporField.GetValue(__instance);
                logger.LogInfo($"vaporCloud is '{vaporCloud}' and Shockwave parent is '{__instance.gameObject.name}'");
               
                // The decision rests only on a substring match against the shared material's name.
                var nameOfMaterial = vaporCloud.GetComponent<MeshRenderer>().sharedMaterial.name;
                if (nameOfMaterial.Contains("HeatDistortion"))
                {
                    FieldInfo opacityField = typeof(Shockwave).GetField("dustOpacity", 
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    logger.LogInfo($"opacityField is '{opacityField}'");
                    // dustOpacity becomes the alpha after clamping at 0; for example, an opacity
                    // of 0.4 gives white at 40% alpha. Writing to sharedMaterial changes the
                    // material for every renderer that shares it, not just this cloud.
                    var shockwaveOpacity = (float) opacityField.GetValue(__instance);

                    // Override the material opacity to be based on the shockwave's opacity.
                    vaporCloud.GetComponent<MeshRenderer>().sharedMaterial.color
                        = new Color(
                            1f,
                            1f,
                            1f,
                            Mathf.Max(shockwaveOpacity, 0f)
                        );
                    logger.LogInfo($"vaporCloud {vaporCloud} set opacity to {shockwaveOpacity}");
                    
                    // Destroy the game objects when the shockwave fading gets pretty far along
                    if (shockwaveOpacity <= 0.0f) {
                        // Unity's Destroy takes effect at the end of the frame, so the original
                        // Update still runs this frame, as allowed by the return below. Destroying
                        // __instance removes only the Shockwave component, not its GameObject.
                        Destroy(vaporCloud);
                        Destroy(__instance);
                    }                    
                }
                // After all single ring tweaking is done, return true to allow the shockwave to continue updating
                return true;
            }
        }

        /// <summary>
        /// Patch to fracture the moon when the level loads.
        /// </summary>
        [HarmonyPatch]
        [qol.PatchConfig.PatchConfig(
            "Misc", 
            "moon",
            true,
            "Fractures the moon. Looks cool. Requires game restart."
        )]
        public partial class MoonBreaker
        {
            /// <summary>
            /// Unlike the disabled patches above, Prepare returns true here, so both postfixes are
            /// applied. The PatchConfig attribute declares the Misc/moon setting with a default of
            /// true.
            /// </summary>
            [HarmonyPrepare]
            static bool Prepare() => true;

            /// <summary>
            /// Patch LevelInfo.ApplyMapSettings to fracture the moon after level loads.
            /// </summary>
            [HarmonyPatch(typeof(LevelInfo), "ApplyMapSettings")]
            [HarmonyPostfix]
            static void ApplyMapSettingsPostfix(LevelInfo __instance)
            {
                // Calls ReplaceMoonMesh after the level's map settings are applied, passing the
                // LevelInfo that was just updated.
                ReplaceMoonMesh(__instance);
            }
            
            /// <summary>
            /// Patch LevelInfo.LoadFromMission to fracture the moon when mission loads.
            /// </summary>
            [HarmonyPatch(typeof(LevelInfo), "LoadFromMission")]
            [HarmonyPostfix]
            static void LoadFromMissionPostfix(LevelInfo __instance)
            {
                // Repeats the replacement after a mission load, so the moon is handled on that
                // path as well, again with the LevelInfo that ran the hook.
                ReplaceMoonMesh(__instance);
            }
        }
    }
}
