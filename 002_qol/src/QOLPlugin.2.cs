/*
 * Harmony patches on the game's own classes that change how missiles boost, seek, spawn and
 * detonate, how buildings and flare ejectors are set up, and how AI factions pick airbases and
 * depots. Each nested class targets one game method with a prefix, postfix or transpiler. Prefixes
 * that return false replace the game's method outright, as the vehicle and missile spawners, the
 * VLS initializer and the cruise missile pre-terminal step do. Private game fields are read and
 * written by name through Traverse and AccessTools reflection. The set of missiles with fired
 * boosters is the only state this code keeps between calls, and classes whose Prepare method
 * returns false are left unapplied by Harmony.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Mirage;
using Steamworks;
using UnityEngine;
using NuclearOption.SavedMission;
using HarmonyLib;
using NuclearOption.Networking;
using Object = UnityEngine.Object;
using System.Collections;
using BepInEx.Logging;
namespace qol;

//Quality of Life Plugin, changes missile seekers and buildings, and applies randomness to the movement of AI deployment Bases and Depots
public partial class QOLPlugin : BaseUnityPlugin
{
    //Compatible missiles with VLS Booster
    [HarmonyPatch(typeof(VLSBooster))]
    [HarmonyPatch("VLSBooster_OnInitialize")]
    public class VLSBoosterPatch
    {
        //Add VLSs so they actually work on Chairman and other aircraft that need the whole aircraft armament for easier control
        internal static string[] enableVLS = {"UtilityHelo1", "AttackHelo1", "QuadVTOL1"};
        
        //List of missiles that are compatible for VLS
        internal static string[] compatibleMissiles = { "bomb_glide1", "CruiseMissile1", "AShM1", "AShM2", "CruiseMissile20kt", "P_SAMRadar1" };
        
        //List of missiles that don't ever use VLS
        internal static string[] alwaysActiveMissiles = { "P_HAsM1" };


        /// <summary>
        /// Lets the game's own VLS initialization run only when the missile is not in
        /// alwaysActiveMissiles, is in compatibleMissiles, has an owner, and that owner's name is
        /// not in enableVLS. In every other case the booster is activated at once and the original
        /// is skipped. Example: "CruiseMissile1" whose owner is named "QuadVTOL1" fails the
        /// enableVLS test, so Activate runs immediately. Names are matched exactly, so a name still
        /// ending in "(Clone)" matches no list entry.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(VLSBooster __instance)
        {
            Missile field = Traverse.Create(__instance).Field("missile").GetValue<Missile>();
            
            if (!alwaysActiveMissiles.Contains(field.name) && compatibleMissiles.Contains(field.name) && field.owner != null && !enableVLS.Contains(field.owner.name))
            {
                return true;
            }
            
            // Activate is private and is called by reflection; if it cannot be found, nothing is
            // invoked but the original is still skipped.
            AccessTools.Method(typeof(VLSBooster), "Activate")?.Invoke(__instance, null);
            return false;
        }
    }
    
    [HarmonyPatch(typeof(ARHSeeker))]
    [HarmonyPatch("Initialize")]
    public static class ARHSeeker_StopImmediatelyTurning_Patch
    {
        /// <summary>
        /// Runs after every seeker initialization but acts only on missiles whose owner is a Ship.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(ARHSeeker __instance)
        {
            Missile missile = Traverse.Create(__instance).Field("missile").GetValue<Missile>();
            //Check if firing entity is a ship
            if (missile.owner is Ship)
            {
                //Set target aimpoint far above, so it instantly turns and never turns towards enemy
                Vector3 targetPosition = __instance.transform.position + Vector3.up * 100000;
                // The aimpoint is placed 100000 units straight above the seeker's current
                // position, with zero target velocity; a seeker at y=10 aims at y=100010.
                missile.SetAimpoint(new GlobalPosition(targetPosition.x, targetPosition.y, targetPosition.z), Vector3.zero);
            }
        }
    }

    [HarmonyPatch(typeof(Missile))]
    class MissileTangiblePatch
    {
        /// <summary>
        /// Unity appends "(Clone)" to instantiated objects. This strips it, and the surrounding
        /// whitespace, from the GameObject name and then from unitName, so "AShM1(Clone)" becomes
        /// "AShM1" and exact name comparisons elsewhere match. unitName is cleaned only when the
        /// GameObject name carried the suffix.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Missile), "StartMissile")]
        static void StartMissilePostfix(Missile __instance)
        {
            if (__instance.gameObject.name.Contains("(Clone)"))
            {
                var gameobject_name = __instance.gameObject.name.Replace("(Clone)", "");
                gameobject_name = gameobject_name.Trim(); 
                __instance.gameObject.name = gameobject_name;
                if (!String.IsNullOrEmpty(__instance.unitName))
                {
                    if (__instance.unitName.Contains("(Clone)"))
                    {
                        var missile_name = __instance.unitName.Replace("(Clone)", "");
                        missile_name = missile_name.Trim();
                        __instance.unitName = missile_name;
                    }
                }
            }
        }
        

        /// <summary>
        /// Runs after every MotorThrust call. While the motor is still in its delay, meaning
        /// delayTimer is above zero and activated is false, it fires the missile's VLS boosters
        /// once and remembers the missile.
        /// </summary>
        [HarmonyPatch("MotorThrust")]
        [HarmonyPostfix]
        static void MotorThrustPostfix(Missile __instance)
        {
            // Checking the set first skips all reflection for missiles whose boosters have already
            // fired.
            if (missilesWithActivatedBoosters.Contains(__instance))
            {
                return;
            }

            var motorField = AccessTools.Field(typeof(Missile), "motor");
            
            var motorInstance = motorField?.GetValue(__instance);

            // Missiles without a motor object have nothing to inspect.
            if(motorInstance is null)
            {
                return;
            }
            
            var delayTimerField = AccessTools.Field(motorInstance.GetType(), "delayTimer");
            var activatedField = AccessTools.Field(motorInstance.GetType(), "activated");
            
            var delayTimerValue = (float) delayTimerField.GetValue(motorInstance);
            var activatedValue = (bool)activatedField.GetValue(motorInstance);

            if (delayTimerValue > 0.0f && !activatedValue)
            {
                ActivateVLSBoosters(__instance);
                // Unity's null comparison treats destroyed missiles as null, so this purges them
                // before each add and stops the set from growing over a match.
                missilesWithActivatedBoosters.RemoveWhere(missile => missile == null);
                missilesWithActivatedBoosters.Add(__instance);
            }
        }

        static void ActivateVLSBoosters(Missile missile)
        {
            // Missiles with no owner, and every missile while the game is in the Respawn state,
            // get no booster activation.
            if (missile.owner == null || GameManager.gameState == GameState.Respawn) return;

            // Every VLSBooster anywhere under the missile is considered, not only the first.
            var vlsBoosters = missile.GetComponentsInChildren<VLSBooster>();

            foreach (var vlsBooster in vlsBoosters)
            {
                if (vlsBooster == null || GetActivatedField(vlsBooster)) continue;
                
                AccessTools.Method(typeof(VLSBooster), "Activate")?.Invoke(vlsBooster, null);
                // Marking the booster activated after the call makes any later pass skip it.
                SetActivatedField(vlsBooster, true);
            }
        }

        static bool GetActivatedField(VLSBooster instance)
        {
            var activatedField = AccessTools.Field(typeof(VLSBooster), "activated");
            return (bool)activatedField.GetValue(instance);
        }

        // Method to set the value of 'activated'
        static void SetActivatedField(VLSBooster instance, bool value)
        {
            var activatedField = AccessTools.Field(typeof(VLSBooster), "activated");
            activatedField?.SetValue(instance, value);
        }
        
        /// <summary>
        /// Shared by every missile and touched only by MotorThrustPostfix; entries are removed only
        /// by the purge of destroyed missiles.
        /// </summary>
        static readonly HashSet<Missile> missilesWithActivatedBoosters = new HashSet<Missile>();
    }
    
    [HarmonyPatch(typeof(ARHSeeker))]
    [HarmonyPatch("Seek")]
    class ARHLoftReduction
    {
        /// <summary>
        /// Runs after each Seek. Inside terminalRange it removes lofting, and inside half of
        /// terminalRange it also sets maxLead to 20. Example with terminalRange 4000: at 3000
        /// loftAmount becomes 0; at 1500, since 1500*2=3000 is under 4000, maxLead is set as well.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ARHSeeker __instance)
        {
            Traverse traverse = Traverse.Create(__instance);
            
            //Return early if ARH has loft disabled
            float field = traverse.Field("loftAmount").GetValue<float>();
            // A zero or negative loft returns here, and that includes missiles whose loft this
            // patch has already cleared.
            if(field <= 0)
            {
                return;
            }

            //Get variables needed for terminal mode activation/deactivation
            GlobalPosition globalPosition = traverse.Field("knownPos").GetValue<GlobalPosition>();
            Missile missile = traverse.Field("missile").GetValue<Missile>();
            // Straight-line distance between the seeker's known target position and the missile's
            // current position.
            float num = Vector3.Distance(globalPosition.AsVector3(), missile.GlobalPosition().AsVector3());
            float terminalRange = (float)traverse.Field("terminalRange").GetValue();

            //If ARH is in terminal mode prepare for swap to next phase
            if (num < terminalRange)
            {
                //Remove lofting
                traverse.Field("loftAmount").SetValue(0f);
                
                //If close enough, activate terminal mode
                if (num * 2 < terminalRange)
                {
                    traverse.Field("maxLead").SetValue(20f);
                }
            }
        }
    }


    [HarmonyPatch]
    public static class SARHSeekerImprovements
    {
        [HarmonyPatch(typeof(SARHSeeker))]
        [HarmonyPatch("Seek")]
        [HarmonyPostfix]
        public static void Postfix(SARHSeeker __instance)
        {
            var traverse = Traverse.Create(__instance);
            var targetUnit = (Unit)traverse.Field("targetUnit").GetValue();

            if (targetUnit != null && targetUnit.speed > 1000f)
            {
                // InverseLerp clamps to 0..1, so speed 3000 gives 0.5 and an offset anywhere
                // inside a 12.5 radius sphere; at 5000 or above the radius is the full 25.
                var blurFactor = Mathf.InverseLerp(1000f, 5000f, targetUnit.speed);
                var randomOffset = UnityEngine.Random.insideUnitSphere * 25 * blurFactor;
                
                traverse.Field("knownPos").SetValue(new GlobalPosition((((GlobalPosition)((object)traverse.Field("knownPos").GetValue())).AsVector3()) + randomOffset));
                // Traverse.Method(...).GetValue() invokes the private SendTargetInfo, pushing the
                // blurred position on right away.
                traverse.Method("SendTargetInfo").GetValue();
            }
        }
    }

    [HarmonyPatch]
    public static class ARHSeekerImprovements
    {
        [HarmonyPatch(typeof(ARHSeeker))]
        [HarmonyPatch("Seek")]
        [HarmonyPostfix]
        public static void Postfix(ARHSeeker __instance)
        {
            var traverse = Traverse.Create(__instance);
            var targetUnit = (Unit)traverse.Field("targetUnit").GetValue();
            
            if (targetUnit != null && targetUnit.speed > 1000f)
            {
                var blurFactor = Mathf.InverseLerp(1000f, 5000f, targetUnit.speed);
                var randomOffset = UnityEngine.Random.insideUnitSphere * 25 * blurFactor;
                
                var originalPos = (GlobalPosition)traverse.Field("knownPos").GetValue();
                var blurredPos = new GlobalPosition(originalPos.AsVector3() + randomOffset);
                traverse.Field("knownPos").SetValue(blurredPos);
            }
        }
    }
    
    [HarmonyPatch(typeof(Spawner))]
    [HarmonyPatch("SpawnVehicle", new Type[]
    {
        typeof(GameObject),
        typeof(GlobalPosition),
        typeof(Quaternion),
        typeof(Vector3),
        typeof(FactionHQ),
        typeof(string),
        typeof(float),
        typeof(bool),
        typeof(NuclearOption.Networking.Player)
    })]
    class SpawnVehicleParamsPatch
    {
        // Replaces SpawnVehicle completely: it instantiates and places the prefab, fills in owner,
        // HQ, names, start pose, skill and hold state, then spawns the object through the server
        // object manager and returns the vehicle through __result.
        public static bool Prefix(
            Spawner __instance,
            ref GroundVehicle __result,
            ref GameObject prefab,
            ref GlobalPosition globalPosition,
            Quaternion rotation,
            Vector3 velocity,
            FactionHQ hq,
            string uniqueName,
            float skill,
            bool holdPosition,
            NuclearOption.Networking.Player player)
        {
            GameObject gameObject = Object.Instantiate(prefab);
            gameObject.SetActive(true);
            gameObject.transform.position = globalPosition.ToLocalPosition();
            gameObject.transform.rotation = rotation;

            GroundVehicle groundVehicle = gameObject.GetComponent<GroundVehicle>();

            // The rb field may not be assigned yet on a freshly instantiated object; it is filled
            // from the object's own Rigidbody because the lines below use it at once.
            if (groundVehicle.rb == null)
            {
                var rbField = typeof(GroundVehicle).GetField(
                    "rb",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Static
                );
                rbField.SetValue(groundVehicle, gameObject.GetComponent<Rigidbody>());
            }
            
            // The body is moved as well as the transform, so physics starts from the requested
            // pose.
            groundVehicle.rb.MovePosition(globalPosition.ToLocalPosition());
            groundVehicle.rb.MoveRotation(rotation);
            groundVehicle.rb.velocity = velocity;
            // The Network-prefixed setters are assigned before Spawn so the values are in place
            // when the object is spawned on the network.
            groundVehicle.Networkowner = player;
            groundVehicle.NetworkHQ = hq;
            groundVehicle.NetworkUniqueName = uniqueName;
            groundVehicle.NetworkstartPosition = globalPosition;
            groundVehicle.NetworkstartRotation = rotation;
            groundVehicle.NetworkunitName = groundVehicle.definition.unitName;
            groundVehicle.skill = skill;
            groundVehicle.SetHoldPosition(holdPosition);

            // Must come after every field is set; the spawned vehicle is then handed back as the
            // result.
            __instance.ServerObjectManager.Spawn(gameObject);

            __result = groundVehicle;
            return false; // Skip the original method
        }
    }


    [HarmonyPatch(typeof(Spawner))]
    public static class MissileSpawnPatch
    {
        // Patch for the SpawnMissile(MissileDefinition, ...) method
        [HarmonyPrefix]
        [HarmonyPatch("SpawnMissile", new Type[] { 
            typeof(MissileDefinition), 
            typeof(Vector3), 
            typeof(Quaternion), 
            typeof(Vector3), 
            typeof(Unit), 
            typeof(Unit)
        })]
        public static bool Prefix1(
            MissileDefinition missile,
            Vector3 launchPosition,
            Quaternion rotation,
            Vector3 velocity,
            Unit target,
            Unit owner,
            Spawner __instance,
            out Missile __result)
        {
            if(!__instance.IsServer)
            {
                throw new MethodInvocationException("[Server] function 'SpawnMissile' called when server not active");
            }
            GameObject gameObject = Object.Instantiate(missile.unitPrefab, launchPosition, rotation);
            gameObject.SetActive(true);
            gameObject.GetComponent<Rigidbody>().velocity = velocity;
            Missile component = gameObject.GetComponent<Missile>();
            // A null owner yields no HQ, PersistentID.None and no offset.
            component.NetworkHQ = ((owner != null) ? owner.NetworkHQ : null);
            component.NetworkunitName = component.definition.unitName;
            component.NetworkownerID = ((owner != null) ? owner.persistentID : PersistentID.None);
            component.SetTarget(target);
            component.NetworkstartPosition = launchPosition.ToGlobalPosition();
            // Offset of the launch point from the owner; a launch at (10,5,0) by an owner at
            // (10,0,0) stores (0,5,0).
            component.NetworkstartOffsetFromOwner = ((owner != null) ? launchPosition - owner.transform.position : Vector3.zero);
            component.NetworkstartingVelocity = velocity;
            component.NetworkstartRotation = rotation;
            __instance.ServerObjectManager.Spawn(gameObject, null);
            __result = component;

            return false; // Skip the original method
        } 

        // Patch for the SpawnMissile(GameObject, ...) method
        [HarmonyPrefix]
        [HarmonyPatch("SpawnMissile", new Type[] { 
            typeof(GameObject), 
            typeof(Vector3), 
            typeof(Quaternion), 
            typeof(Vector3), 
            typeof(Unit), 
            typeof(Unit)
        })]
        public static bool Prefix2(
            GameObject missile,
            Vector3 launchPosition,
            Quaternion rotation,
            Vector3 velocity,
            Unit target,
            Unit owner,
            Spawner __instance,
            out Missile __result)
        {
            if(!__instance.IsServer)
            {
                throw new MethodInvocationException("[Server] function 'SpawnMissile' called when server not active");
            }
            GameObject gameObject = Object.Instantiate(missile, launchPosition, rotation);
            gameObject.SetActive(true);
            gameObject.GetComponent<Rigidbody>().velocity = velocity;
            Missile component = gameObject.GetComponent<Missile>();
            component.NetworkHQ = ((owner != null) ? owner.NetworkHQ : null);
            component.NetworkunitName = component.definition.unitName;
            component.NetworkownerID = ((owner != null) ? owner.persistentID : PersistentID.None);
            component.SetTarget(target);
            component.NetworkstartPosition = launchPosition.ToGlobalPosition();
            component.NetworkstartOffsetFromOwner = ((owner != null) ? launchPosition - owner.transform.position : Vector3.zero);
            component.NetworkstartingVelocity = velocity;
            component.NetworkstartRotation = rotation;
            __instance.ServerObjectManager.Spawn(gameObject, null);
            __result = component;
            return false; // Skip the original method
        }
    }

    [HarmonyPatch(typeof(Encyclopedia), "AfterLoad")]
    public class EncyclopediaPatch
    {
        /// <summary>
        /// Loads the custom weapons before the game's AfterLoad, and returns true so the original
        /// still runs afterwards with them in place.
        /// </summary>
        [HarmonyPatch("AfterLoad", new Type[] { })]
        [HarmonyPrefix]
        static bool Prefix(Encyclopedia __instance)
        {
            LoadCustomWeapons(__instance);
            return true;
        }
    }

    [HarmonyPatch(typeof(FlareEjector))]
    public class FlareEjectorAttachPatch
    {
        /// <summary>
        /// Runs after Awake and acts only when the ejector has no aircraft. Starting from the root
        /// AeroPart it follows the first joint's connected part up to 10 times, stopping at a part
        /// with no joints, then looks for the Aircraft under the last part reached.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("Awake")]
        static void Postfix(FlareEjector __instance)
        {
            if(__instance.aircraft == null)
            {
                logger.LogDebug("Attempting to attach FlareEjector");
                AeroPart aeroPart = __instance.transform.root.GetComponent<AeroPart>();
                for(int i = 0; i < 10; i++)
                {
                    logger.LogDebug(aeroPart.name);
                    var joints = (PartJoint[])Traverse.Create(aeroPart).Field("joints").GetValue();
                    if(joints.Length == 0)
                    {
                        break;
                    }
                    aeroPart = joints[0].connectedPart as AeroPart;
                }
                __instance.aircraft = aeroPart.gameObject.GetComponentInChildren<Aircraft>();
                foreach(var ejectionPoint in (FlareEjector.EjectionPoint[])Traverse.Create(__instance).Field("ejectionPoints").GetValue())
                {
                    // Every ejection point is bound to the nearest AeroPart above the ejector
                    // itself, not to the part found by the walk.
                    ejectionPoint.part = __instance.GetComponentInParent<AeroPart>();
                }
                // Registration makes the aircraft's countermeasure manager aware of this ejector.
                __instance.aircraft.countermeasureManager.RegisterCountermeasure(__instance);
            }
        }
    }


    [HarmonyPatch(typeof(Building))]
    [HarmonyPatch("Awake")]
    private class BeefierBuildings
    {
        /// <summary>
        /// Overrides hitpoints after the building's own Awake, using substring matches on the
        /// object name. The first matching branch wins, so a name such as "revetment1" gets 250.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Building __instance)
        {
            // Note: the two revetments are the same prefab
            // shelter1 is vulnerable to sabot rounds while
            // revetment1 is not
            if (__instance.name.Contains("shelter1"))
            {
                Traverse.Create(__instance).Field("hitpoints").SetValue(20f);
            }
            else if (__instance.name.Contains("revetment1"))
            {
                Traverse.Create(__instance).Field("hitpoints").SetValue(250f);
            }    
            else if (__instance.name.Contains("Helipad"))
            {
                Traverse.Create(__instance).Field("hitpoints").SetValue(500f);
            }
            else if (__instance.name.Contains("hangar_med"))
            {
                Traverse.Create(__instance).Field("hitpoints").SetValue(250f);
            }
            else if (__instance.name.Contains("VehicleDepot1"))
            {
                Traverse.Create(__instance).Field("hitpoints").SetValue(250f);
            }
        }
    }

    //Re-shuffle the Airbases sorted list to randomise takeoffs
    [HarmonyPatch(typeof(FactionHQ))]
    public static class NoSortAirbases
    {
        /// <summary>
        /// Shuffles airbasesSorted in place before DeployAIAircraft reads it, so aircraft launch
        /// from airbases in random order. Random.Range excludes its upper bound, so j lies in
        /// i..Count-1; for three entries i=0 picks from 0..2 and i=1 from 1..2. Lists that are null
        /// or hold one entry are left as they are.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(FactionHQ.DeployAIAircraft))]
        public static void DeployAIAircraftPrefix(FactionHQ __instance)
        {
            Traverse traverse = Traverse.Create(__instance);
            
            var airbasesSorted = traverse.Field("airbasesSorted").GetValue<List<ValueTuple<Airbase, float>>>();
   
            if (airbasesSorted != null && airbasesSorted.Count > 1)
            {
                for (int i = 0; i < airbasesSorted.Count - 1; i++)
                {
                    int j = UnityEngine.Random.Range(i, airbasesSorted.Count);
                    var temp = airbasesSorted[i];
                    airbasesSorted[i] = airbasesSorted[j];
                    airbasesSorted[j] = temp;
                }
            }
        }
    }
    
    //Re-shuffle the Depot sorted list to randomise movement
    [HarmonyPatch(typeof(FactionHQ))]
    public static class NoSortDepots
    {
        /// <summary>
        /// Same in-place shuffle as the airbase patch, applied to depotSorted before DeployVehicles
        /// reads it, so vehicles head to depots in random order.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(FactionHQ.DeployVehicles))]
        public static void DeployVehiclesPrefix(FactionHQ __instance)
        {
            Traverse traverse = Traverse.Create(__instance);
            
            var depotSorted = traverse.Field("depotSorted").GetValue<List<ValueTuple<VehicleDepot, float>>>();
   
            if (depotSorted != null && depotSorted.Count > 1)
            {
                for (int i = 0; i < depotSorted.Count - 1; i++)
                {
                    int j = UnityEngine.Random.Range(i, depotSorted.Count);
                    var temp = depotSorted[i];
                    depotSorted[i] = depotSorted[j];
                    depotSorted[j] = temp;
                }
            }
        }
    }
    
    [HarmonyPatch(typeof(Missile.Warhead))]
    [HarmonyPatch("Detonate")]
    class ClusterMissileWarheadPatch
    {
        /// <summary>
        /// Harmony applies a class's patches only when Prepare returns true; this one returns
        /// false.
        /// </summary>
        [HarmonyPrepare]
        static bool Prepare()
        {
            return false;
        }

        /// <summary>
        /// Acts only on an armed burst that hit neither armor nor terrain and whose airEffect name
        /// contains "bomb_125_1". It then spawns ten single-bomb mounts at the detonation point and
        /// fires each with the carrier's owner, no target, the carrier's velocity and an origin
        /// aimpoint.
        /// </summary>
        static void Prefix(Missile.Warhead __instance, Rigidbody rb, int ownerID, Vector3 position, Vector3 normal, bool armed, float blastYield, bool hitArmor, bool hitTerrain)
        {
            var airEffect = (GameObject)airEffectField?.GetValue(__instance);
            if (!armed || hitArmor || hitTerrain || airEffect == null || !airEffect.name.Contains("bomb_125_1"))
            {
                return;
            }

            var missile = rb.GetComponent<Missile>();
            if (missile == null)
            {
                return;
            }

            Unit owner = missile.owner;
            Unit target = null;
            var velocity = rb.velocity;
            var aimpoint = new GlobalPosition(0f, 0f, 0f);

            // FindObjectsOfTypeAll also sees inactive and asset objects, so the prefab is found
            // without an instance in the scene; the name is compared ignoring case.
            var bombPrefab = Resources.FindObjectsOfTypeAll<GameObject>()
                .FirstOrDefault(go => go.name.Equals("bomb_125_single", StringComparison.InvariantCultureIgnoreCase));
            if (bombPrefab == null)
            {
                logger.LogError("Could not find bomb_125_single prefab!");
                return;
            }

            //Release ten single bombs from the detonation point
            for (int i = 0; i < 10; i++)
            {
                var bombMount = Object.Instantiate(bombPrefab, position, rb.rotation);
                var mountedMissile = bombMount.GetComponentInChildren<MountedMissile>();
                if (mountedMissile != null)
                {
                    mountedMissile.Fire(owner, target, velocity, null, aimpoint);
                }
                else
                {
                    logger.LogWarning("No MountedMissile component found in bomb mount hierarchy");
                    // Mounts without a MountedMissile are destroyed so no inert copy is left
                    // behind.
                    Object.Destroy(bombMount);
                }
            }
        }

        /// <summary>
        /// Resolved once at class load; the null-conditional read above skips a missing field, and
        /// a null effect takes the early return.
        /// </summary>
        static readonly FieldInfo airEffectField = typeof(Missile.Warhead).GetField("airEffect", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    }

    [HarmonyPatch]
    public class MissileDelayedDestroyPatch
    {
        [HarmonyPrepare]
        static bool Prepare()
        {
            return false;
        }
        
        /// <summary>
        /// Picks the DelayedDestroy overload taking one float.
        /// </summary>
        [HarmonyTargetMethod]
        public static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Missile), "DelayedDestroy", new Type[] { typeof(float) });
        }

        [HarmonyPrefix]
        public static bool Prefix(ref float delay)
        {
            // A 2 second delay becomes 10; returning true keeps the original running with the
            // scaled value.
            delay *= 5.0f; // Multiply the delay by 5

            return true; // Execute the original method
        }
    }
    
    [HarmonyPatch(typeof(Missile))]
    [HarmonyPatch("MissedTarget")]
    class Missile_MissedTarget_Patch
    {
        [HarmonyPrepare]
        static bool Prepare()
        {
            return false;
        }
        /// <summary>
        /// Reports "AGM_scanner1" as never having missed and skips the original check; every other
        /// missile keeps the game's result. The exact comparison needs the "(Clone)" suffix
        /// removed, which StartMissilePostfix does.
        /// </summary>
        static bool Prefix(Missile __instance, ref bool __result)
        {
            if (__instance.name == "AGM_scanner1")
            {
                __result = false;
                return false; // skip original
            }

            return true; // run original
        }
    }
    
    [HarmonyPatch(typeof(OpticalSeekerCruiseMissile))]
    public static class OpticalSeekerCruiseMissile_Patch
    {
        [HarmonyPrepare]
        static bool Prepare()
        {
            return true;
        }

        [HarmonyPatch("SlowChecks")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var il = new List<CodeInstruction>(instructions);

            for (int i = 0; i <= il.Count; i++)
            {
                if (i >= 8 && i <= 39)
                {
                    il[i] = new CodeInstruction(OpCodes.Nop);
                }
            }

            return il;
        }
        [HarmonyPatch("SlowChecks")]
        [HarmonyPostfix]
        static void Postfix(OpticalSeekerCruiseMissile __instance)
        {
            var traverse = Traverse.Create(__instance);
            var missile = (Missile)traverse.Field("missile").GetValue();

            if (missile.speed < 1f || missile.GlobalPosition().y < Datum.LocalSeaY)
            {
                missile.Detonate(missile.rb.velocity, false, false);
            }
        }
    }

    [HarmonyPatch(typeof(OpticalSeekerCruiseMissile))]
    [HarmonyPatch("PreTerminalMode")]
    public static class OpticalSeekerCruiseMissile_PreTerminalMode_Patch
    {
        [HarmonyPrepare]
        static bool Prepare()
        {
            return false;
        }
        /// <summary>
        /// Replaces PreTerminalMode and always returns false, so the original never runs while this
        /// patch is applied.
        /// </summary>
        private static bool Prefix(OpticalSeekerCruiseMissile __instance)
        {
            var traverse = Traverse.Create(__instance);
            var missile = (Missile)traverse.Field("missile").GetValue();

            var lastTerminalCheck = (float)traverse.Field("lastTerminalCheck").GetValue();
            var timeSinceLevelLoad = Time.timeSinceLevelLoad;
            // Throttles the work to once every 0.75 s: last check at 10.0 and now 10.5 returns,
            // while 10.8 goes on and stores 10.8.
            if (timeSinceLevelLoad - lastTerminalCheck < 0.75f)
            {
                return false;
            }
            traverse.Field("lastTerminalCheck").SetValue(timeSinceLevelLoad);

            var globalPosition = (GlobalPosition)traverse.Field("knownPos").GetValue();
            var position = __instance.TerrainWaypoint(globalPosition);

            var initialBoostMode = (bool)traverse.Field("initialBoostMode").GetValue();
            if (!initialBoostMode)
            {
                // During initial boost the aimpoint is left alone; otherwise the missile steers to
                // a terrain waypoint toward the known position.
                missile.SetAimpoint(position, Vector3.zero);
            }

            // No terminal decision is made in the first 2 s after spawn.
            if (missile.timeSinceSpawn > 2f)
            {
                var terminalRange = (float)traverse.Field("terminalRange").GetValue();
                var targetUnit = (Unit)traverse.Field("targetUnit").GetValue();

                if (FastMath.InRange(__instance.transform.GlobalPosition(), globalPosition, terminalRange))
                {
                    // Inside terminalRange a live target gets a random aimed part and terminal
                    // mode; a missing or disabled target makes the missile detonate upward.
                    if (targetUnit != null && !targetUnit.disabled)
                    {
                        traverse.Field("targetPart").SetValue(targetUnit.GetRandomPart());
                        traverse.Field("terminalMode").SetValue(true);
                    }
                    else
                    {
                        missile.Detonate(Vector3.up, false, false);
                    }
                }
            }

            return false;
        }
    }
    
    //Patch to allow mods to work on servers
    [HarmonyPatch(typeof(NetworkManagerNuclearOption), "SpawnCharacter")]
    public static partial class ValidateModdedPlayersPatch
    {
        [HarmonyPrepare]
        static bool Prepare()
        {
            return false;
        }
    }

    
    public static partial class Aircraft_Loadout_Trace_Patch
    {
        /// <summary>
        /// Logs weapon counts from three routes to the loadout, the "loadout" field and the
        /// "Networkloadout" and "loadout" properties, using -1 for a route that is missing or null.
        /// </summary>
        static void LogLoadoutState(Aircraft aircraft, string phase)
        {
            try
            {
                // Get all loadout-related fields
                var fieldLoadout = typeof(Aircraft).GetField("loadout", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(aircraft) as NuclearOption.SavedMission.Loadout;
                var propNetworkLoadout = typeof(Aircraft).GetProperty("Networkloadout", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(aircraft) as NuclearOption.SavedMission.Loadout;
                var propLoadout = typeof(Aircraft).GetProperty("loadout", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(aircraft) as NuclearOption.SavedMission.Loadout;

                int countField = fieldLoadout?.weapons?.Count ?? -1;
                int countNetwork = propNetworkLoadout?.weapons?.Count ?? -1;
                int countLoadout = propLoadout?.weapons?.Count ?? -1;

                logger.LogDebug($"[LoadoutTrace] {aircraft.name} @ {phase}: field={countField}, Network={countNetwork}, public={countLoadout}");

                // Lists the weapons of the first non-null loadout in that order, printing "null"
                // for empty slots.
                var selected = fieldLoadout ?? propNetworkLoadout ?? propLoadout;
                if (selected?.weapons != null)
                {
                    for (int i = 0; i < selected.weapons.Count; i++)
                    {
                        var w = selected.weapons[i];
                        logger.LogDebug($"[LoadoutTrace]   [{i}] = {(w != null ? w.name : "null")}");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"[LoadoutTrace] {aircraft.name} @ {phase}: Error - {ex.Message}");
            }
        }
    }
    
    [HarmonyPatch(typeof(ModLoader))]
    public static class ReadLiveryMetaNamePatch
    {
        /// <summary>
        /// ReadMetaData is generic, so the target is the closed form for LiveryMetaData with a
        /// PublishedFileId_t and string signature; if the method is missing, the null-conditional
        /// yields null.
        /// </summary>
        public static MethodBase TargetMethod()
        {
            return AccessTools.Method(
                typeof(ModLoader),
                "ReadMetaData",
                new Type[] { typeof(PublishedFileId_t), typeof(string) }
            )?.MakeGenericMethod(typeof(LiveryMetaData));
        }

        [HarmonyPostfix]
        public static void Postfix(ref LiveryMetaData? __result)
        {
            // A null result is left untouched.
            if (__result is not { } liveryMetaData) return;
            
            // Aircraft names with an entry in newAircraftName are replaced by the mapped name; all
            // others keep their value.
            liveryMetaData.Aircraft = newAircraftName.GetValueOrDefault(liveryMetaData.Aircraft, liveryMetaData.Aircraft);

            // The possibly remapped value is written back through the ref result the caller
            // receives.
            __result = liveryMetaData;
        }
    }
}
