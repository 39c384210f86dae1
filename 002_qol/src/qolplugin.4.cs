/*
 * Harmony patches nested in QOLPlugin that change game behaviour: remote aircraft lose their
 * cockpit night light, killed ships release life rafts, recon, jamming and resupply rewards are
 * multiplied, and kill-feed verbs are drawn at random from configured pools. Many of the other
 * patch classes have a Prepare that returns false, so Harmony never applies them. Those classes
 * hold missile registration experiments, pilot material swaps, kill-feed repeat counting, camera
 * FOV and zoom tweaks, and an altitude readout. The patches do not call each other. They read
 * static members of QOLPlugin such as logger, kflogger, config_lifeRafts, lifeRaftDef and
 * altPilot, so those must be set before the patched game methods run.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Mirage;
using BepInEx.Logging;
using HarmonyLib;
using System;
using NuclearOption.SavedMission;
using NuclearOption.Networking;
using MapEditor;
using Mirage.Serialization;
using System.IO;
using System.Linq;
using qol.PatchConfig;
using qol.HarmonyPatches.Configs;
using TMPro;
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace qol;


public partial class QOLPlugin : BaseUnityPlugin
{
    public partial class UnitRegistryDebugPatch
    {
        /// <summary>
        /// Runs after RegisterUnit and acts only on Missile units. It logs the ID being registered
        /// next to the unit's own persistentID, so a registry key of 42 against a unit ID of 0
        /// shows up as an error line.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("RegisterUnit")]
        private static void RegisterUnitPostfix(Unit unit, PersistentID id)
        {
            // Check if this is a missile
            if (unit is Missile)
            {
                Debug.Log("=== UnitRegistry.RegisterUnit ===");
                Debug.Log($"Missile: {unit.name}");
                Debug.Log($"ID being registered: {id.Id}");
                Debug.Log($"Unit's current PersistentID: {unit.persistentID.Id}");
            
                if (id.Id != unit.persistentID.Id)
                {
                    Debug.LogError($"ID MISMATCH! Registry: {id.Id}, Unit: {unit.persistentID.Id}");
                }
            }
        }
    }

    /// <summary>
    /// Harmony skips this class because Prepare returns false. If it were applied, both postfixes
    /// would act on client-side missiles only. A missile with a valid ID that is not found in
    /// UnitRegistry is registered, and a missile with an invalid ID is always registered. In both
    /// cases the key is a fresh index from GetNextIndex.
    /// </summary>
    [HarmonyPatch(typeof(Unit))]
    public static class UnitRegistrationFix
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return false; // Disable this patch
        }
        [HarmonyPatch("DeserializeSyncVars")]
        [HarmonyPostfix]
        public static void OnDeserializeSyncVars(Unit __instance, NetworkReader reader, bool initialState)
        {
            // Any exception is caught and logged, so a failure here is not thrown back into the
            // game's sync-var deserialization.
            try
            {
                // Only run on clients
                if (!__instance.IsServer && __instance is Missile missile)
                {

                    logger.LogInfo($"RegistrationFix: Start, checking {__instance.unitName} ({__instance.name}) PID={__instance.persistentID.Id} NPID={__instance.NetworkpersistentID} NID={__instance.NetId}");
                    // Make sure the unit has a valid ID
                    if (__instance.persistentID.IsValid)
                    {
                        // Check if it's already registered
                        if (!UnitRegistry.TryGetUnit(__instance.persistentID, out _))
                        {
                            // Register it to fix the ID mismatch
                            logger.LogWarning($"RegistrationFix: Registering {__instance.unitName} ({__instance.name}) ID={__instance.persistentID.Id}");
                            // The key is the next free registry index, not the unit's
                            // persistentID. A later TryGetUnit with persistentID looks up a
                            // different key.
                            UnitRegistry.RegisterUnit(__instance, UnitRegistry.GetNextIndex());
                        }
                    }
                    else
                    {
                        // For units with PersistentID=0, try to assign a new ID
                        logger.LogWarning($"RegistrationFix: {__instance.unitName} ({__instance.name}) ID={__instance.persistentID.Id} has invalid ID, using secondary method");
                        // Alternative method to handle units without proper IDs
                        UnitRegistry.RegisterUnit(__instance, UnitRegistry.GetNextIndex());
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogError($"RegistrationFix: Error in DeserializeSyncVars: {e}");
            }
        }
        
        /// <summary>
        /// Uses the same decision logic as OnDeserializeSyncVars, but runs after Unit.RegisterUnit,
        /// which is the last point at which a missile can still be caught unregistered.
        /// </summary>
        [HarmonyPatch("RegisterUnit")]
        [HarmonyPostfix]
        public static void OnRegisterUnit(Unit __instance, float? updateInterval)
        {
            try
            {
                // Only run on clients
                if (!__instance.IsServer && __instance is Missile missile)
                {

                    logger.LogInfo($"RegistrationFix: Missile RegisterUnit called for {__instance.unitName} ({__instance.name}) ID={__instance.persistentID.Id}, Valid={__instance.persistentID.IsValid}");
                    // Make sure the unit has a valid ID
                    if (__instance.persistentID.IsValid)
                    {
                        // Check if it's already registered
                        if (!UnitRegistry.TryGetUnit(__instance.persistentID, out _))
                        {
                            // Register it to fix the ID mismatch
                            logger.LogMessage($"RegistrationFix: Late registration for {__instance.unitName} ({__instance.name}) ID={__instance.persistentID.Id}");
                            UnitRegistry.RegisterUnit(__instance, UnitRegistry.GetNextIndex());
                        }
                    }
                    else
                    {
                        logger.LogMessage($"RegistrationFix: Doublate registration for {__instance.unitName} ({__instance.name}) ID={__instance.persistentID.Id}");
                        // This branch skips the TryGetUnit check. Every call with an invalid ID
                        // therefore adds one more registration under a new index.
                        UnitRegistry.RegisterUnit(__instance, UnitRegistry.GetNextIndex());
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogError($"[RegistrationFix] Error in RegisterUnit: {e}");
            }
        }
    }

    /// <summary>
    /// Disabled by Prepare. It would take a missile whose persistentID is 0 but whose network
    /// identity already has a NetId, and reuse the NetId as its ID. For example, NetId 57 becomes
    /// PersistentID 57. The missile is then registered under that ID and looked up again to log the
    /// result.
    /// </summary>
    [HarmonyPatch(typeof(Unit))]
    public static class UnitRegistrationFix3
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return false; // Disable this patch
        }
        [HarmonyPostfix]
        [HarmonyPatch("RegisterUnit")]
        public static void FixMissileID(Unit __instance)
        {
            if (__instance is not Missile missile) {return;}
            // Identity is checked for null before NetId is read. A NetId of 0 means no network ID
            // is assigned yet, so there is nothing to copy.
            if (missile.persistentID.Id == 0 && missile.Identity != null && missile.Identity.NetId != 0)
            {
                missile.persistentID = new PersistentID {Id = missile.NetId };
                UnitRegistry.RegisterUnit(missile, missile.persistentID);
                logger.LogInfo($"Registered {missile.unitName} with PID={missile.persistentID} NPID={missile.NetworkpersistentID} NID={missile.NetId}");
                // The lookup result is only written to the log. Nothing else depends on it.
                UnitRegistry.TryGetUnit(missile.persistentID, out Unit uu);
                logger.LogInfo($"Checking {missile.persistentID} resulted in {uu}");
            }
            
        }
    }

    /// <summary>
    /// Disabled by Prepare. After Mirage fills in a spawned object's client-side values, it would
    /// set a client missile's network-synced persistent ID to that object's NetId.
    /// </summary>
    [HarmonyPatch(typeof(NetworkIdentity))]
    public static class UnitRegistrationFix5
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return false; // Disable this patch
        }
        [HarmonyPostfix]
        [HarmonyPatch("SetClientValues")]
        public static void SetPersistentID(NetworkIdentity __instance, ClientObjectManager clientObjectManager, SpawnMessage msg)
        {
            Missile m = __instance.GetComponent<Missile>();
            // Objects without a Missile component, and missiles running on the server, are left
            // alone.
            if (m == null || m.IsServer) { return; }
            m.NetworkpersistentID = new PersistentID {Id = __instance.NetId };
            Debug.Log("SetClientValues: NetId=" + __instance.NetId + ", PersistentID=" + m.persistentID.Id);
        }
    }

    /// <summary>
    /// Disabled by Prepare. This prefix would run before StartMissile on the server or host. It
    /// acts only while the identity's NetId is still 0. It gives an ID-less missile a new registry
    /// index and then spawns the identity through its ServerObjectManager.
    /// </summary>
    [HarmonyPatch(typeof(Missile))]
    public class UnitRegistrationFix2
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return false; // Disable this patch
        }
        [HarmonyPrefix]
        [HarmonyPatch("StartMissile")]
        private static void StartMissilePrefix(Missile __instance)
        {
            // Returns only when the code is neither server nor host, which leaves pure clients
            // untouched.
            if (!__instance.IsServer && !__instance.IsHost) { return; }
            if (__instance.Identity != null && __instance.Identity.NetId == 0)
            {
                // Server-side: ensure ID is set before spawn
                if (__instance.persistentID.Id == 0)
                {
                    PersistentID pid = UnitRegistry.GetNextIndex();
                    
                    // The property is found by name through reflection. If it does not exist, the
                    // null-conditional call skips the assignment without an error.
                    var netIdProperty = typeof(Unit).GetProperty("NetworkpersistentID");
                    netIdProperty?.SetValue(__instance, pid);
                }
                // manually spawn if not already spawned
                var objManager = __instance.Identity.ServerObjectManager;
                if (objManager != null)
                {
                    // Spawn is reached only while NetId is 0, so a missile that already has a
                    // network ID is not spawned again by this prefix.
                    objManager.Spawn(__instance.Identity);
                }
            }
        }
    }

    /// <summary>
    /// Disabled by Prepare. After StartMissile on a client, a missile whose ID is still 0 would
    /// take its network identity's NetId as its persistent ID.
    /// </summary>
    [HarmonyPatch(typeof(Missile))]
    public static class UnitRegistrationFix4
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return false; // Disable this patch
        }
        [HarmonyPostfix]
        [HarmonyPatch("StartMissile")]
        public static void SetID(Missile __instance)
        {
            // [Client‑side only] If missile hasn’t received network data yet
            if (!__instance.IsServer && __instance.persistentID.Id == 0)
            {
                __instance.NetworkpersistentID = new PersistentID { Id = __instance.Identity.NetId };
                logger.LogInfo($"StartMissile: __instance.NetworkpersistentID set to {__instance.NetworkpersistentID}");
            }
        }
    }

    /// <summary>
    /// Disabled by Prepare. Logs the frame counters when Missile.Awake and Missile.OnEnable run, so
    /// their order and timing against other missile events can be compared. Both prefixes return
    /// true, so the original methods always run.
    /// </summary>
    [HarmonyPatch(typeof(Missile))]
    public static class UnitRegistrationFix6
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return false; // Disable this patch
        }
        [HarmonyPatch("Awake")]
        [HarmonyPrefix]
        static bool Prefix1(Missile __instance)
        {
            logger.LogInfo($"Awake {Time.frameCount}, {Time.renderedFrameCount}");
            return true;
        }
        [HarmonyPatch("OnEnable")]
        [HarmonyPrefix]
        static bool Prefix2(Missile __instance)
        {
            logger.LogInfo($"OnEnable {Time.frameCount}, {Time.renderedFrameCount}");
            return true;
        }
    }

    /// <summary>
    /// Disabled by Prepare. After StartMissile it logs the missile's state. A client missile with a
    /// valid ID that is not yet in UnitRegistry is registered under its own persistentID, and the
    /// entry is read back to confirm it.
    /// </summary>
    [HarmonyPatch(typeof(Missile))]
    [HarmonyPatch("StartMissile")]
    public static class MissileRegistrationFix
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return false; // Disable this patch
        }
        private static void Postfix(Missile __instance)
        {
            try
            {
                logger.LogMessage($" Starting {__instance.unitName} ({__instance.name})");
                logger.LogInfo($" persistentID = {__instance.persistentID}");
                logger.LogInfo($" IsServer = {__instance.IsServer}");
                logger.LogInfo($" IsValid = {__instance.persistentID.IsValid}");
                // Check if this is a client (not server) and if it has a valid ID
                if (!__instance.IsServer && __instance.persistentID.IsValid)
                {
                    // Check if this object is already registered
                    if (!UnitRegistry.TryGetUnit(__instance.persistentID, out _))
                    {
                        logger.LogInfo($" Registering custom missile with ID: {__instance.persistentID.Id}, Name: {__instance.unitName}");
                        // Force registration using the server ID
                        UnitRegistry.RegisterUnit(__instance, __instance.persistentID);
                        
                        // Verify the registration was successful
                        if (UnitRegistry.TryGetUnit(__instance.persistentID, out _))
                        {
                            logger.LogInfo($" Successfully registered missile with ID: {__instance.persistentID.Id}");
                        }
                        else
                        {
                            logger.LogError($" Failed to register missile with ID: {__instance.persistentID.Id}");
                        }
                    }
                    else
                    {
                        logger.LogInfo($" Missile already exists with ID: {__instance.persistentID.Id}");
                    }
                }
                else if (__instance.IsServer)
                {
                    logger.LogInfo($" Skipping register, running on server");
                }
                else if (!__instance.persistentID.IsValid)
                {
                    logger.LogInfo($" Skipping register, invalid persistent ID: {__instance.persistentID.Id}");
                }
            }
            catch (Exception e)
            {
                logger.LogError($" Error in registration patch: {e}");
            }
        }
    }
    /// <summary>
    /// Disabled by Prepare. After the Pilot constructor it would set a field named hitPoints on the
    /// patched instance to 200. Traverse finds the field by name at runtime.
    /// </summary>
    [HarmonyPatch(typeof(Pilot))]
    [HarmonyPatch(MethodType.Constructor)]
    class PilotHealthPatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return false; // Disable this patch
        }
        [HarmonyPostfix]
        public static void Postfix(Aircraft __instance)
        {
            Traverse.Create(__instance).Field("hitPoints").SetValue(200.0f);
        }
    }

    /// <summary>
    /// Disabled by Prepare. After Aircraft.OnStartClient it checks that the aircraft's HQ faction
    /// has a name and a factionName of "Primeva". It then reads the private pilots array and each
    /// pilot's skinnedMeshRenderer field by reflection, and logs the root object name for each
    /// renderer.
    /// </summary>
    [HarmonyPatch]
    public class PilotOnStartClient
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return false; // Disable this patch
        }
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Aircraft), "OnStartClient")]
        public static void PostfixOnStartClient(Aircraft __instance)
        {
            logger.LogInfo("Aircraft OnStartClient for " + __instance.name);
            if (__instance.NetworkHQ == null || __instance.NetworkHQ.faction.name == null) {
                logger.LogWarning($"Faction for NetworkHQ was null, exiting");
                return;
            }
            if (__instance.NetworkHQ.faction.factionName != "Primeva")
            {
                logger.LogWarning($"Faction was not Primeva, exiting");
                return;
            }

            // The cast assumes the field holds a Pilot array. Traverse returns the value as an
            // untyped object.
            Pilot[] pilots = (Pilot[])Traverse.Create(__instance).Field("pilots").GetValue();
            foreach (var pilot in pilots)
            {
                SkinnedMeshRenderer renderer = (SkinnedMeshRenderer)Traverse.Create(pilot).Field("skinnedMeshRenderer").GetValue();
                logger.LogInfo($"Replaced pilot material on {renderer.transform.root.name}");
            }
        }
    }

    /// <summary>
    /// Disabled by Prepare. After Aircraft.OnStartServer, for aircraft whose HQ faction name is
    /// "Primeva", every child SkinnedMeshRenderer whose shared material is named exactly "pilot"
    /// gets QOLPlugin.altPilot instead. Nothing is swapped when altPilot has not been loaded.
    /// </summary>
    [HarmonyPatch]
    public class PilotOnStartServer
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return false; // Disable this patch
        }
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Aircraft), "OnStartServer")]
        public static void PostfixAwake(Aircraft __instance)
        {
            if (__instance.NetworkHQ == null) { return; }
            if (__instance.NetworkHQ.faction.name == null) { logger.LogWarning($"Faction for NetworkHQ was null, exiting");
                return;
            }
            if (__instance.NetworkHQ.faction.name != "Primeva") { return; }
            if (altPilot == null)
            {
                logger.LogWarning("New pilot material not initialized!");
                return;
            }

            // Passing true includes inactive children, so renderers that are currently hidden are
            // swapped as well.
            SkinnedMeshRenderer[] allSMRs = __instance.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var smr in allSMRs) {
                // The name must match exactly. A material copy created per renderer, whose name
                // has a suffix, is not replaced.
                if (smr.sharedMaterial != null && smr.sharedMaterial.name == "pilot")
                {
                    smr.sharedMaterial = altPilot;
                    logger.LogInfo($"Replaced pilot material on {smr.gameObject.name}");
                }
            }
        }
    }
    
    /// <summary>
    /// Active patch. After Aircraft.OnStartClient it destroys the cockpit's "nightlight" child on
    /// aircraft that are not the local player's, so their light does not show on this client.
    /// </summary>
    [HarmonyPatch]
    public class AircraftOnStartClient {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Aircraft), "OnStartClient")]
        public static void PostfixOnStartClient(Aircraft __instance)
        {
            if (__instance == null) { return; }
            // Don't remove lights for local player
            if (__instance.playerRef.Player != null && __instance.IsLocalPlayer) { return; }
            
            // Only for remote players
            if (__instance.TryGetComponent<Cockpit>(out var cockpit))
            {
                // A name without a slash makes Transform.Find search only the cockpit's direct
                // children.
                Transform nightLight = cockpit.transform.Find("nightlight");
                if (nightLight != null)
                {
                    // Unity destroys the object at the end of the frame, not right away.
                    UnityEngine.Object.Destroy(nightLight.gameObject);
                    logger.LogInfo($"Removed cockpit lighting from {__instance.unitName}");
                }
            }
        }

    }

    /// <summary>
    /// Active patch, gated by the config_lifeRafts setting. Before a Ship's ReportKilled runs, it
    /// places a crew-based number of life rafts on the water in a ring around the hull. Each raft
    /// is a dismounted-pilot prefab, filled in with the ship's details and network-spawned under
    /// the ship's owner.
    /// </summary>
    [HarmonyPatch(typeof(Unit))]
    [HarmonyPatch("ReportKilled")]
    public static class Unit_ReportKilled_Patch
    {
        [HarmonyPrefix]
        [HarmonyPatch("ReportKilled")]
        public static void Prefix_ReportKilled(Unit __instance)
        {
            if (!QOLPlugin.config_lifeRafts.Value) { return; }
            if (!(__instance is Ship ship)) { return; }

            // Manpower is cast to int, so any fractional part is dropped. A crew of 0 or less gets
            // no rafts.
            int survivors = (int)ship.definition.manpower;
            if (survivors <= 0) { return; }

            float maximumLifeRafts = 10f;
            float scalingConstant = 150f;
            // Dividing by the float constant gives float division, so the count grows quickly at
            // first and then levels off. A crew of 50 gives 50/200*10 = 2.5, floored to 2. A crew
            // of 150 gives 5, and a crew of 600 gives 8.
            int liferafts = Mathf.FloorToInt((survivors / (survivors + scalingConstant)) * maximumLifeRafts);
            // The minimum of one means a small crew still gets a raft. A crew of 5 would otherwise
            // get floor(0.32) = 0. The cap keeps the count at 10 or fewer.
            liferafts = Mathf.Max(1, liferafts);
            liferafts = Mathf.Min(10, liferafts);

            // Calculate orbital parameters for life rafts
            float shipLength = ship.definition.length;
            float shipWidth = ship.definition.width;
            // Rafts land in a ring between half and one and a half times the ship's larger
            // dimension. A hull 200 long and 30 wide gives radii from 100 to 300.
            float orbitRadius = Mathf.Max(shipLength, shipWidth) * 0.5f;
            float maxSpawnRadius = Mathf.Max(shipLength, shipWidth) * 1.5f;

            for (int i = 0; i < liferafts; i++)
            {
                // Random angle around the ship
                float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                // The radius is drawn uniformly, not by area, so rafts gather more densely near
                // the inner edge of the ring.
                float spawnRadius = UnityEngine.Random.Range(orbitRadius, maxSpawnRadius);
                
                Vector3 spawnOffset = new Vector3(
                    Mathf.Cos(angle) * spawnRadius,
                    0,
                    Mathf.Sin(angle) * spawnRadius
                );
                
                Vector3 spawnPosition = ship.transform.position + spawnOffset;
                // The offset is horizontal only, and the height is then forced to local sea level
                // so every raft sits on the water.
                spawnPosition.y = Datum.LocalSeaY; // Place on water surface
                
                Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                
                GameObject raftInstance = GameObject.Instantiate(GameAssets.i.pilotDismounted, spawnPosition, rotation);
                PilotDismounted pilot = raftInstance.GetComponent<PilotDismounted>();
                if (pilot != null)
                {
                    // These network-synced values are set before Spawn, so they go out with the
                    // raft's initial state. The parent link, HQ and start position tie each raft
                    // to the ship that sank.
                    pilot.definition = QOLPlugin.lifeRaftDef;
                    pilot.NetworkparentUnit = __instance.persistentID;
                    pilot.NetworkunitPart = 0;
                    // Only the first word of the ship's name is kept. A unit named "Destroyer 3"
                    // gives "Destroyer Life Raft".
                    pilot.NetworkunitName = __instance.unitName.Split(' ')[0] + " Life Raft";
                    pilot.NetworkHQ = __instance.NetworkHQ;
                    // The loop index becomes the pilot number, 0 to 9, so rafts from the same ship
                    // have different numbers.
                    pilot.NetworkpilotNumber = (byte)i;
                    pilot.NetworkstartPosition = spawnPosition.ToGlobalPosition();
                    ship.ServerObjectManager.Spawn(raftInstance, ship.Owner);
                }

                // These steps run for every instance, outside the pilot check. They switch on the
                // life raft model child and give the object a 4×3×4 box collider centred on it.
                Transform rigTransform = raftInstance.transform.Find("P_LifeRaft1");
                rigTransform.gameObject.SetActive(true);

                BoxCollider box = raftInstance.GetComponent<BoxCollider>();
                box.center = Vector3.zero;
                box.size = new Vector3(4, 3, 4);
            }
        }
    }

    /// <summary>
    /// Disabled by Prepare. Before GameplayUI.KillFeed, it parses a message of the form coloured
    /// item, verb, coloured item. It counts how often each pair has occurred, logs the pair with
    /// faction names, and appends a repeat count to the displayed message.
    /// </summary>
    [HarmonyPatch]
    public class KillFeedLogger
    {
        /// <summary>
        /// The history is keyed first by the killer item plus its colour, then by the victim item
        /// plus its colour. It is never cleared and is searched linearly.
        /// </summary>
        internal static readonly List<ItemRelationship> _messageHistory = new List<ItemRelationship>();
        /// <summary>
        /// Each colour must be exactly eight hex digits. The lazy groups stop at the first closing
        /// tag, and the verb is whatever text lies between the two tags.
        /// </summary>
        private static readonly Regex _logRegex = new Regex(
            @"<color=#(?<type1>[0-9a-fA-F]{8})>(?<item1>.*?)</color>" +
            @"\s+(?<verb>.*?)\s+" +
            @"<color=#(?<type2>[0-9a-fA-F]{8})>(?<item2>.*?)</color>"
        );


        [HarmonyPrepare]
        private static bool Prepare()
        {
            return false; // Disable this patch
        }
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameplayUI), "KillFeed")]
        public static bool PrefixKillFeed(GameplayUI __instance, ref string message)
        {
            // Match takes the first occurrence anywhere in the string. Text before or after the
            // pattern is ignored.
            Match match = _logRegex.Match(message);
            if (!match.Success)
            {
                return true; // No pattern match, continue with original method
            }
            
            // Extract components
            string item1 = match.Groups["item1"].Value;
            string type1 = match.Groups["type1"].Value;
            string item2 = match.Groups["item2"].Value;
            string type2 = match.Groups["type2"].Value;
            
            // Find or create the relationship for this item
            ItemRelationship relationship = _messageHistory.Find(x => x.Item1 == item1 && x.Type1 == type1);
            if (relationship == null)
            {
                relationship = new ItemRelationship { Item1 = item1, Type1 = type1 };
                _messageHistory.Add(relationship);
            }
            
            // Find or create the relationship count
            RelationshipCount countRelationship = relationship.Relationships.Find(
                x => x.Item2 == item2 && x.Type2 == type2);
                
            if (countRelationship == null)
            {
                countRelationship = new RelationshipCount { Item2 = item2, Type2 = type2, Count = 1 };
                relationship.Relationships.Add(countRelationship);
            }
            else
            {
                countRelationship.Count++;
            }
            
            // Colours are mapped to faction names only for the log line. The counting above still
            // uses the raw hex values.
            type1 = FactionConfigs.GetFactionName(type1);
            type2 = FactionConfigs.GetFactionName(type2);

            // Log the event
            kflogger.LogMessage($"{type1} {item1} >>> {type2} {item2} x{countRelationship.Count}");
            
            // Modify the message if this combination has occurred before
            if (countRelationship.Count > 1)
            {
                // Because message is passed by ref, the original method shows the changed text.
                // The third identical pair reads "... x3".
                message = message + $" x{countRelationship.Count}";
            }
            
            return true;
        }
    }

    /// <summary>
    /// Active patch. The recon value is scaled before the original method uses it. It is passed by
    /// ref, so a value of 10 reaches the original as 40.
    /// </summary>
    [HarmonyPatch(typeof(FactionHQ), "ReportReconAction")]
    public static class ReconBonusPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(FactionHQ __instance, Player player, ref float totalValue)
        {
            totalValue = totalValue * 4; // Quadruple recon bonus
            return true; // Continue with original method
        }
    }

    /// <summary>
    /// Active patch. Scales the jamming value the same way, so 10 becomes 30 before the original
    /// method uses it.
    /// </summary>
    [HarmonyPatch(typeof(FactionHQ), "ReportJammingAction")]
    public static class JammingBonusPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(FactionHQ __instance, Player player, Unit target, ref float totalJamValue)
        {
            totalJamValue = totalJamValue * 3; // Triple jamming bonus
            return true; // Continue with original method
        }
    }
    /// <summary>
    /// Active patch. Scales the resupply value the same way, so 10 becomes 30. The singleUse flag
    /// is not consulted.
    /// </summary>
    [HarmonyPatch(typeof(FactionHQ), "ReportSupplyAction")]
    public static class ResupplyBonusPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(FactionHQ __instance, Player player, Unit target, ref float refillValue, bool singleUse)
        {
            refillValue = refillValue * 3; // Triple resupply bonus
            return true; // Continue with original method
        }
    }

    /// <summary>
    /// Disabled by Prepare. After each Player is constructed, it would overwrite the private
    /// rankThresholds field with RankConfigs.RankThresholds.
    /// </summary>
    [HarmonyPatch(typeof(Player))]
    [HarmonyPatch(MethodType.Constructor)]
    class RankThresholdPatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return false; // Disable this patch
        }
        [HarmonyPatch]
        public static void PostFix(Player __instance)
        {
            Traverse.Create(__instance).Field("rankThresholds").SetValue(RankConfigs.RankThresholds);
        }
    }

    /// <summary>
    /// Applied only when PatchConfigRegistry reports this class enabled. Prepare runs at patch
    /// time, which is why the attribute asks for a restart. It replaces GetVerb's result with a
    /// random entry from the KillMessageConfigs table for the kill type, using the killer or
    /// no-killer table as appropriate.
    /// </summary>
    [PatchConfig("Text", "killfeed", true, "Adds flavor to killfeed messages by randomly choosing between multiple verbs per kill type, including rare entries. Requires game restart.")]
    [HarmonyPatch(typeof(KillTypeExtensions), nameof(KillTypeExtensions.GetVerb))]
    class KillTypeExtensionsPatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return PatchConfigRegistry.IsEnabled(typeof(KillTypeExtensionsPatch));
        }
        [HarmonyPostfix]
        private static void Postfix(ref string __result, KillType killType, bool hasKiller)
        {
            try {
                var rand = new System.Random();
                
                // Determine which message collection to use
                if ((hasKiller ? KillMessageConfigs.KillerMessages : KillMessageConfigs.NoKillerMessages)
                    .TryGetValue(killType, out var messages))
                {
                    // 1/50 chance to use rare message pool if available
                    var messagePool = (rand.Next(50) == 0) ? messages.Rare : messages.Default;
                    
                    // If the chosen pool is empty, or the kill type has no entry, the game's
                    // original verb is kept.
                    if (messagePool.Length > 0)
                    {
                        __result = messagePool[rand.Next(messagePool.Length)];
                    }
                }
            }
            catch(Exception e) { logger.LogError($"Error in kill message: {e}"); }
        }
    }

    /// <summary>
    /// Disabled by Prepare. The postfixes reset the camera to the player's default FOV when
    /// entering the encyclopedia, orbit and selection camera states. The prefix scales cockpit zoom
    /// input before the game's cockpit update.
    /// </summary>
    [HarmonyPatch]
    public class CameraStatePatches
    {
        const float ZOOM_SPEED_MULTIPLIER = 2.0f;
        const float CAMERA_SPEED_MULTIPLIER = 2f;
        const bool DISABLE_AUTO_ROTATION = true;

        [HarmonyPrepare]
        private static bool Prepare()
        {
            return false; // Disable this patch
        }

        // Fix 1: Patch encyclopedia camera FOV
        // Activated when Q int encyclopedia
        [HarmonyPatch(typeof(CameraEncyclopediaState), "EnterState")]
        [HarmonyPostfix]
        static void PatchEncyclopediaFOV(CameraEncyclopediaState __instance, CameraStateManager cam)
        {
            cam.mainCamera.fieldOfView = PlayerSettings.defaultFoV;
        }
        
        // Fix 2: Patch orbit camera FOV
        // Activated when Left Alt in cockpit
        [HarmonyPatch(typeof(CameraOrbitState), "EnterState")]
        [HarmonyPostfix]
        static void PatchOrbitFOV(CameraOrbitState __instance, CameraStateManager cam)
        {
            cam.mainCamera.fieldOfView = PlayerSettings.defaultFoV;
            cam.SetDesiredFoV(PlayerSettings.defaultFoV, PlayerSettings.defaultFoV);
        }
        
        // Fix 3: Patch selection camera FOV
        // Activated when hovering an aircraft at airbase
        // Select aircraft at arming pad
        [HarmonyPatch(typeof(CameraSelectionState), "EnterState")]
        [HarmonyPostfix]
        static void PatchSelectionFOV(CameraSelectionState __instance, CameraStateManager cam)
        {
            cam.mainCamera.fieldOfView = PlayerSettings.defaultFoV;
        }

        // Fix 4: Faster zoom in cockpit
        [HarmonyPatch(typeof(CameraCockpitState), "UpdateState")]
        [HarmonyPrefix]
        static bool PatchCockpitZoomSpeed (CameraCockpitState __instance, CameraStateManager cam)
        {
            try
            {
                // Fast zoom
                var stateTraverse = Traverse.Create(__instance);
                // While the map is maximized the zoom axis is left alone, and the original method
                // runs unchanged.
                var mapMaximized = DynamicMap.mapMaximized;
                
                if (!mapMaximized)
                {
                    // Adjust FOV adjustment with configurable multiplier
                    float FOVAdjustment = stateTraverse.Field("FOVAdjustment").GetValue<float>();
                    // The axis is negated, so positive zoom input lowers the adjustment, and the
                    // multiplier doubles each frame's step. An axis value of 0.5 changes the
                    // adjustment by -1.0.
                    FOVAdjustment += GameManager.playerInput.GetAxis("Zoom View") * -1 * ZOOM_SPEED_MULTIPLIER; // Apply multiplier here
                    // The limits keep base FOV plus adjustment between 25 and 80. At a camera FOV
                    // of 60 the adjustment stays within -35 to 20.
                    FOVAdjustment = Mathf.Clamp(
                        FOVAdjustment,
                        25 - cam.mainCamera.fieldOfView, 
                        80 - cam.mainCamera.fieldOfView
                    );
                    // The value is written back before the original UpdateState runs, so the
                    // original reads the adjusted amount.
                    stateTraverse.Field("FOVAdjustment").SetValue(FOVAdjustment);
                }
                // End fast zoom
                return true; // Run the original method
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"Error in cockpit zoom patch: {ex}");
                return true; // Allow original method to run if there's an error
            }
        }
    }
    
    /// <summary>
    /// Prepare looks up the Altitude fields radarAlt, absAlt and aircraft by reflection and stores
    /// them for Refresh_Postfix.
    /// </summary>
    [HarmonyPatch(typeof(Altitude))] 
    public static class Altitude_Patches
    {
        private static System.Reflection.FieldInfo _radarAltField;
        private static System.Reflection.FieldInfo _absAltField;
        private static System.Reflection.FieldInfo _aircraftField;
        
        [HarmonyPrepare]
        private static bool Prepare()
        {
            // Cache the reflection fields once
            _radarAltField = typeof(Altitude).GetField("radarAlt", 
                System.Reflection.BindingFlags.Instance | 
                System.Reflection.BindingFlags.NonPublic | 
                System.Reflection.BindingFlags.Public);
            
            // GetField returns null when a field with that name is missing. These cached values
            // are used only in Refresh_Postfix.
            _absAltField = typeof(Altitude).GetField("absAlt", 
                System.Reflection.BindingFlags.Instance | 
                System.Reflection.BindingFlags.NonPublic | 
                System.Reflection.BindingFlags.Public);

            _aircraftField = typeof(Altitude).GetField("aircraft", 
                System.Reflection.BindingFlags.Instance | 
                System.Reflection.BindingFlags.NonPublic | 
                System.Reflection.BindingFlags.Public);
            return false;
        }
        // This won't be enabled since Prepare returns false
        [HarmonyPatch("Refresh")]
        [HarmonyPostfix]
        static void Refresh_Postfix(Altitude __instance)
        {
            Aircraft aircraft = (Aircraft)_aircraftField.GetValue(__instance);
            Text _absAlt = (Text)_absAltField.GetValue(__instance);
            Text _radarAlt = (Text)_radarAltField.GetValue(__instance);

            // Casting to UnityEngine.Object uses Unity's own equality, which also treats a
            // destroyed aircraft as null.
            if ((UnityEngine.Object)aircraft == (UnityEngine.Object)null) { return; }
            // The radar-altitude label is reused to show radar cross section to four decimals. The
            // absolute label shows height above the global datum, then radar altitude, separated
            // by " | ".
            _radarAlt.text = "RCS " + aircraft.RCS.ToString("F4");
            _absAlt.text = "ALT " + UnitConverter.AltitudeReading(aircraft.transform.position.GlobalY()) + " | " + UnitConverter.AltitudeReading(aircraft.radarAlt);
        }
    }

    
}
