/*
 * Unit tests that check how the game's weapon, spawning, loadout and faction behaviour acts once
 * the plugin's Harmony patches are applied: VLS boosters, radar seekers, cruise-missile
 * detonation, spawning, the editor preview, custom weapon lookup, saved loadouts, mounts and cargo
 * rails, building hitpoints, HQ scoring, ground jamming, turret targeting, railguns, bullet
 * traces, rotor folding, ship names and life rafts. Each test builds bare GameObjects with Make or
 * So, writes private fields through Traverse (F), and calls private methods by name (Call). Every
 * root object is recorded in made and destroyed in Dispose. Tests that change static game or
 * plugin state save it first and restore it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mirage;
using NuclearOption.MissionEditorScripts.Buttons;
using NuclearOption.SavedMission;
using qol;
using qol.HarmonyPatches.Configs;
using qol.PatchConfig;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// Membership in the "Plugins" collection gives the class the shared PluginsFixture and keeps
    /// it from running in parallel with other tests in that collection, which matters because many
    /// tests change static state such as Datum.LocalSeaY, config values and singletons.
    /// </summary>
    [Collection("Plugins")]
    public class WeaponPatchTests : IDisposable
    {
        /// <summary>
        /// The shared fixture is used to count log lines (see Q36).
        /// </summary>
        private readonly PluginsFixture fixture;
        /// <summary>
        /// Root GameObjects and ScriptableObjects created by the current test; Dispose destroys
        /// them all.
        /// </summary>
        private readonly List<Object> made = new List<Object>();

        /// <summary>
        /// xUnit builds a new instance for each test, so made starts empty every time and Dispose
        /// runs after every test.
        /// </summary>
        public WeaponPatchTests(PluginsFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Destroying a root also destroys its children, which is why Make records only parentless
        /// objects.
        /// </summary>
        public void Dispose() => made.ForEach(Object.Destroy);

        /// <summary>
        /// Creates a new GameObject that holds a single component T, placed under parent if one is
        /// given. SetParent with worldPositionStays false keeps the local position at zero. Only
        /// parentless objects are recorded for cleanup.
        /// </summary>
        private T Make<T>(string name, Transform parent = null) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // A child is destroyed with its parent, so recording it as well would make Dispose
            // destroy it twice.
            if (parent == null) made.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Gives reflective read/write access to a field, including private ones, so tests can set
        /// up internal state without public setters.
        /// </summary>
        private static Traverse F(object o, string field) => Traverse.Create(o).Field(field);

        /// <summary>
        /// Invokes a parameterless instance method by name, including non-public ones. It throws if
        /// no such method exists on the runtime type.
        /// </summary>
        private static void Call(object o, string method) => AccessTools.Method(o.GetType(), method).Invoke(o, null);

        /// <summary>
        /// Creates a named ScriptableObject instance and records it for cleanup. Each call returns
        /// a fresh instance, even when the name repeats.
        /// </summary>
        private T So<T>(string name) where T : ScriptableObject, new()
        {
            var so = ScriptableObject.CreateInstance<T>();
            so.name = name;
            made.Add(so);
            return so;
        }

        [Fact]
        public void Q21_VlsBoostersByMissileAndOwner()
        {
            // Builds a missile with the given name and owner (a Ship, or none), attaches a
            // VLSBooster child that points back at it, then runs the booster's initialize hook so
            // its counters show which path it took.
            VLSBooster Booster(string name, string owner)
            {
                var missile = Make<Missile>(name);
                missile.owner = owner == null ? null : Make<Ship>(owner);
                var booster = Make<VLSBooster>("vls", missile.transform);
                F(booster, "missile").SetValue(missile);
                Call(booster, "VLSBooster_OnInitialize");
                return booster;
            }
            // Only an "AShM1" launched by "Destroyer1" counts as an initialization. Every other
            // combination below counts one activation instead.
            VLSBooster destroyer = Booster("AShM1", "Destroyer1");
            Assert.Equal((1, 0), (destroyer.initializations, destroyer.activations));
            // The cases are a helicopter owner, a different missile name, a "(Clone)" name, and no
            // owner. None of them matches exactly, so each takes the activation path.
            foreach ((string name, string owner) in new[] { ("AShM1", "UtilityHelo1"), ("P_HAsM1", "Destroyer1"), ("AShM1(Clone)", "Destroyer1"), ("AShM1", null) })
            {
                VLSBooster b = Booster(name, owner);
                Assert.Equal((0, 1), (b.initializations, b.activations));
            }

            // StartMissile is expected to strip "(Clone)" and the trailing space, leaving both the
            // object name and unitName as "AShM1".
            var clone = Make<Missile>("AShM1(Clone)");
            clone.unitName = "AShM1(Clone) ";
            clone.StartMissile();
            Assert.Equal(("AShM1", "AShM1"), (clone.name, clone.unitName));

            // While the motor is still in its delay, MotorThrust activates the child boosters once.
            var missile = destroyer.GetComponentInParent<Missile>();
            // delayTimer sits on the private motor object, so two Traverse steps reach it.
            F(F(missile, "motor").GetValue(), "delayTimer").SetValue(1f);
            // Two calls in a row test that activation is not repeated. The destroyer booster had 0
            // activations after init, so after both calls it must show exactly 1.
            missile.MotorThrust();
            missile.MotorThrust();
            Assert.Equal(1, destroyer.activations);
            Assert.True(F(destroyer, "activated").GetValue<bool>());
        }

        [Fact]
        public void Q22_RadarSeekersLoftCutBlurAndChaff()
        {
            // Builds a seeker of type T on a missile named "ARH". The target is placed straight
            // ahead at the given distance with the given speed. Loft 0.5, terminal range 5000, max
            // lead 7 and jam accumulation 0.1 are seeded, then Initialize and Seek run once.
            T Seeker<T>(float distance, float speed) where T : MissileSeeker
            {
                var missile = Make<Missile>("ARH");
                var seeker = Make<T>("seeker", missile.transform);
                var target = Make<Aircraft>("target");
                target.transform.position = new Vector3(0, 0, distance);
                target.speed = speed;
                F(seeker, "targetUnit").SetValue(target);
                F(seeker, "loftAmount").SetValue(0.5f);
                F(seeker, "terminalRange").SetValue(5000f);
                F(seeker, "maxLead").SetValue(7f);
                F(seeker, "jamAccumulation").SetValue(0.1f);
                Call(seeker, "Initialize");
                Call(seeker, "Seek");
                return seeker;
            }
            // Both distances are inside the 5000 terminal range. Loft is cleared in both cases,
            // but max lead rises to 20 only for the target at 2000, while the one at 3000 keeps 7.
            ARHSeeker near = Seeker<ARHSeeker>(2000, 0), mid = Seeker<ARHSeeker>(3000, 0);
            Assert.Equal((0f, 20f), (F(near, "loftAmount").GetValue<float>(), F(near, "maxLead").GetValue<float>()));
            Assert.Equal((0f, 7f), (F(mid, "loftAmount").GetValue<float>(), F(mid, "maxLead").GetValue<float>()));

            // Both SARH targets are 2000 ahead. The one moving at 900 is tracked exactly, while
            // the one at 3000 has its known position blurred.
            SARHSeeker slow = Seeker<SARHSeeker>(2000, 900), fast = Seeker<SARHSeeker>(2000, 3000);
            Assert.Equal(new Vector3(0, 0, 2000), F(slow, "knownPos").GetValue<GlobalPosition>().AsVector3());
            // The slow case leaves sentPos at its default value.
            Assert.Equal(default, slow.sentPos);
            Vector3 blurred = F(fast, "knownPos").GetValue<GlobalPosition>().AsVector3();
            // The blur stays within 12.5 of the true position, and the blurred point is also the
            // position that gets sent.
            Assert.InRange(Vector3.Distance(blurred, new Vector3(0, 0, 2000)), 0f, 12.5f);
            Assert.Equal(blurred, fast.sentPos.AsVector3());

            // A chaff event raises jam accumulation from the seeded 0.1 to 0.35 (an increase of
            // 0.25) for both the SARH and ARH seekers. The last argument checks 5 decimal places.
            slow.SARHSeeker_OnChaff(null);
            near.ARHSeeker_OnChaff(null);
            Assert.Equal(0.35f, F(slow, "jamAccumulation").GetValue<float>(), 5);
            Assert.Equal(0.35f, F(near, "jamAccumulation").GetValue<float>(), 5);

            // A ship's ARH first climbs: its aimpoint is set far above the seeker.
            var shipMissile = Make<Missile>("ARH");
            // With a Ship as owner the missile's aimpoint is expected at (0, 100000, 0). The
            // seeker sits at the origin, so this point is straight up.
            shipMissile.owner = Make<Ship>("Destroyer1");
            Make<ARHSeeker>("seeker", shipMissile.transform).Initialize();
            Assert.Equal(new Vector3(0, 100000, 0), shipMissile.aimpoint.AsVector3());
        }

        [Fact]
        public void Q23_CruiseMissileDetonatesWhenStoppedOrBelowSea()
        {
            // SlowChecks is read twice: once as the unpatched IL and once as the IL now in effect,
            // so the two can be compared.
            var method = AccessTools.Method(typeof(OpticalSeekerCruiseMissile), "SlowChecks");
            List<CodeInstruction> original = PatchProcessor.GetOriginalInstructions(method), il = PatchProcessor.GetCurrentInstructions(method);
            // Instructions 8 through 39 must have become Nop. Every other instruction must keep
            // its original opcode.
            Assert.All(Enumerable.Range(0, il.Count), i => Assert.Equal(i >= 8 && i <= 39 ? OpCodes.Nop : original[i].opcode, il[i].opcode));

            // LocalSeaY is static, so it is saved here and restored in finally. Setting it to 0
            // makes y = -5 lie below the sea.
            float sea = Datum.LocalSeaY;
            Datum.LocalSeaY = 0f;
            try
            {
                // Each case gives speed, height and expected detonations. Speed 0.5 at height 100
                // counts as stopped and detonates. Speed 200 at -5 is under the sea and detonates.
                // Speed 200 at 100 does not.
                foreach ((float speed, float y, int detonations) in new[] { (0.5f, 100f, 1), (200f, -5f, 1), (200f, 100f, 0) })
                {
                    var missile = Make<Missile>("CruiseMissile1");
                    // A Rigidbody is added and assigned to rb, presumably because SlowChecks reads
                    // it; set it up the same way in new cases.
                    missile.rb = missile.gameObject.AddComponent<Rigidbody>();
                    missile.speed = speed;
                    missile.transform.position = new Vector3(0, y, 0);
                    var seeker = Make<OpticalSeekerCruiseMissile>("seeker", missile.transform);
                    F(seeker, "missile").SetValue(missile);
                    // The method is invoked directly on the seeker, with its private missile field
                    // already pointing at the test missile.
                    method.Invoke(seeker, null);
                    Assert.Equal(detonations, missile.detonations);
                }
            }
            finally { Datum.LocalSeaY = sea; }
        }

        [Fact]
        public void Q24_MissileSpawnSetsOffsetOwnerAndSpawnsOnce()
        {
            // The spawner's identity is given a ServerObjectManager so that spawned objects get
            // net ids from it.
            var spawner = Make<Spawner>("spawner");
            var objects = spawner.gameObject.AddComponent<ServerObjectManager>();
            spawner.Identity.ServerObjectManager = objects;
            // The prefab's own definition carries the display name "AAM-1", which the spawned
            // missile should copy. A separate definition with the same asset name points at the
            // prefab.
            var prefab = Make<Missile>("AAM1");
            prefab.gameObject.AddComponent<Rigidbody>();
            prefab.definition = So<MissileDefinition>("AAM1");
            prefab.definition.unitName = "AAM-1";
            var def = So<MissileDefinition>("AAM1");
            def.unitPrefab = prefab.gameObject;
            var owner = Make<Aircraft>("owner");
            owner.persistentID = new PersistentID { Id = 7 };

            // Before the identity is marked as server, SpawnMissile throws Mirage's
            // MethodInvocationException.
            Assert.Throws<MethodInvocationException>(() => spawner.SpawnMissile(def, Vector3.zero, Quaternion.identity, Vector3.zero, null, owner));
            spawner.Identity.IsServer = true;
            // A missile spawned at x = 10 with an owner records that position as its start offset
            // from the owner, takes the owner's persistent ID 7, and starts with velocity
            // Vector3.one.
            Missile m = spawner.SpawnMissile(def, new Vector3(10, 0, 0), Quaternion.identity, Vector3.one, null, owner);
            made.Add(m.gameObject);
            Assert.Equal(new Vector3(10, 0, 0), m.NetworkstartOffsetFromOwner);
            Assert.Equal(owner.persistentID, m.ownerID);
            Assert.Equal("AAM-1", m.unitName);
            Assert.Equal(Vector3.one, m.GetComponent<Rigidbody>().velocity);
            Assert.Equal(1u, m.Identity.NetId);
            // The manager's lastNetId is also 1, so the rejected call above used up no id.
            Assert.Equal(1u, F(objects, "lastNetId").GetValue<uint>());
            uint netId = 1;
            // Two ownerless spawns follow, one from the definition and one straight from the
            // prefab GameObject. Each gets a zero offset, PersistentID.None and the next id (2,
            // then 3).
            foreach (Missile ownerless in new[] { spawner.SpawnMissile(def, Vector3.one, Quaternion.identity, Vector3.one, null, null), spawner.SpawnMissile(prefab.gameObject, Vector3.one, Quaternion.identity, Vector3.one, null, null) })
            {
                made.Add(ownerless.gameObject);
                Assert.Equal((Vector3.zero, PersistentID.None, ++netId), (ownerless.NetworkstartOffsetFromOwner, ownerless.ownerID, ownerless.Identity.NetId));
            }

            var tank = Make<GroundVehicle>("tank");
            tank.gameObject.AddComponent<Rigidbody>();
            tank.definition = So<UnitDefinition>("tank");
            tank.definition.unitName = "Tank";
            // Arguments set position (5,0,0), unique name "t1", skill 0.7 and hold position true.
            // The vehicle should take net id 4, after the three missiles.
            GroundVehicle v = spawner.SpawnVehicle(tank.gameObject, new GlobalPosition(5, 0, 0), Quaternion.identity, Vector3.zero, null, "t1", 0.7f, true, null);
            made.Add(v.gameObject);
            Assert.Equal((new Vector3(5, 0, 0), "Tank", "t1", 0.7f, true, 4u), (v.transform.position, v.unitName, v.NetworkUniqueName, v.skill, v.holdPosition, v.Identity.NetId));
            // The vehicle's rb must be filled with its own Rigidbody.
            Assert.Same(v.GetComponent<Rigidbody>(), v.rb);
        }

        [Fact]
        public void Q25_EditorPlacementPreviewShown()
        {
            // The prefab is left inactive to check that the placement preview created by SpawnUnit
            // is active anyway.
            var panel = Make<NewUnitPanel>("panel");
            panel.unitPrefab = new GameObject("tank");
            made.Add(panel.unitPrefab);
            panel.unitPrefab.SetActive(false);
            panel.SpawnUnit();
            var placing = F(panel, "placingObject").GetValue<GameObject>();
            // The preview is a new root object, so it is recorded for cleanup.
            made.Add(placing);
            Assert.True(placing.activeSelf);
        }

        [Fact]
        public void Q26_CustomWeaponsIndexedByAfterLoad()
        {
            // The custom mount is registered in the static customWeapons list for this test only.
            var custom = So<WeaponMount>("qolCustomGun");
            var encyclopedia = So<Encyclopedia>("encyclopedia");
            QOLPlugin.customWeapons.Add(custom);
            try
            {
                // After AfterLoad the custom mount can be looked up by its asset name, and on this
                // fresh encyclopedia it is the only entry in weaponMounts.
                encyclopedia.AfterLoad();
                Assert.Same(custom, Encyclopedia.WeaponLookup["qolCustomGun"]);
                Assert.Equal(new[] { custom }, encyclopedia.weaponMounts);
            }
            finally
            {
                // Both static collections are cleaned in finally so later tests do not see the
                // custom mount.
                QOLPlugin.customWeapons.Remove(custom);
                Encyclopedia.WeaponLookup.Remove("qolCustomGun");
            }
        }

        [Fact]
        public void Q27_SavedLoadoutRebuiltByKey()
        {
            WeaponMount aam = So<WeaponMount>("AAM1"), gun = So<WeaponMount>("Gun1");
            // The manager sits under an aircraft named "Fighter1(Clone)". The remap key below uses
            // "Fighter1", so the name is matched without the clone suffix.
            var manager = Make<WeaponManager>("manager", Make<Aircraft>("Fighter1(Clone)").transform);
            manager.hardpointSets = new[]
            {
                new HardpointSet { weaponOptions = { aam } }, new HardpointSet(), new HardpointSet { weaponOptions = { null, gun } },
            };
            var saved = new SavedLoadout();
            // The keys line up with hardpoint sets 0 to 2. "AAM1" matches set 0, the empty key
            // leaves empty set 1 null, and the unknown "Bogus" on set 2 (options null, gun) still
            // gives gun.
            foreach (string key in new[] { "AAM1", "", "Bogus" }) saved.Selected.Add(new SavedLoadout.SelectedMount { Key = key });
            Assert.Equal(new[] { aam, null, gun }, saved.CreateLoadout(manager).weapons);

            // A remap of ("Fighter1", set 0, "AAM1") to null clears slot 0. It is removed in
            // finally because Remaps is static.
            LoadoutRemapConfigs.Remaps[("Fighter1", 0, "AAM1")] = null;
            try { Assert.Equal(new[] { null, null, gun }, saved.CreateLoadout(manager).weapons); }
            finally { LoadoutRemapConfigs.Remaps.Remove(("Fighter1", 0, "AAM1")); }
            // With no manager, every selected slot comes back null.
            Assert.Equal(new WeaponMount[] { null, null, null }, saved.CreateLoadout(null).weapons);
        }

        [Fact]
        public void Q28_MountsSpawnEjectorsAttachCargoRails()
        {
            // The inactive prefab checks that the spawned mount is switched on while the prefab
            // itself stays inactive.
            var mount = So<WeaponMount>("GunPod1");
            mount.prefab = Make<Gun>("gunPrefab").gameObject;
            mount.prefab.SetActive(false);
            var aircraft = Make<Aircraft>("Fighter1");
            aircraft.weaponManager = aircraft.gameObject.AddComponent<WeaponManager>();
            var hardpoint = new Hardpoint { transform = aircraft.transform, part = aircraft.gameObject.AddComponent<UnitPart>() };
            GameObject spawned = hardpoint.SpawnMount(aircraft, mount);
            Assert.False(mount.prefab.activeSelf);
            Assert.True(spawned.activeSelf);
            // A missing part skips the spawn, but the postfix then dereferences the unset spawnedPrefab (reported).
            Assert.Throws<NullReferenceException>(() => new Hardpoint { transform = aircraft.transform }.SpawnMount(aircraft, mount));

            // A rail named "TrailerRail1" is treated as a custom trailer mount only while its name
            // is in CustomTrailerMounts. The name is removed in finally.
            var trailer = Make<Transform>("TrailerRail1");
            var cargo = Make<MountedCargo>("cargo", trailer);
            // With mounted position (0,-1,2) and rail vector (0,0,5), one launch must leave the
            // cargo at local (0,-1,35) and count a single launch.
            F(cargo, "mountedPosition").SetValue(new Vector3(0, -1, 2));
            F(cargo, "railVector").SetValue(new Vector3(0, 0, 5));
            WeaponMountConfigs.CustomTrailerMounts.Add("TrailerRail1");
            try { cargo.RailLaunch(); }
            finally { WeaponMountConfigs.CustomTrailerMounts.Remove("TrailerRail1"); }
            Assert.Equal(new Vector3(0, -1, 35), cargo.transform.localPosition);
            Assert.Equal(1, cargo.launches);

            // An ejector on a pod part finds the aircraft through the part's first joint.
            var body = Make<AeroPart>("fuselage");
            // The aircraft is a child of the fuselage part, not of the pod, so the ejector can
            // only reach it through the joint set below.
            var plane = Make<Aircraft>("plane", body.transform);
            var pod = Make<AeroPart>("pod");
            F(pod, "joints").SetValue(new[] { new PartJoint { connectedPart = body } });
            var ejector = Make<FlareEjector>("ejector", pod.transform);
            Assert.Same(plane, ejector.aircraft);
            // The ejector registers itself once as the aircraft's only countermeasure.
            Assert.Equal(new MonoBehaviour[] { ejector }, plane.countermeasureManager.countermeasures);
        }

        [Theory]
        [InlineData("revetment1(Clone)", 250f)]
        [InlineData("shelter1", 20f)]
        [InlineData("hangar_large", 100f)]
        public void Q29_BuildingHitpointsByName(string name, float hitpoints)
        {
            // Hitpoints follow the building name, and a "(Clone)" suffix still matches: revetment
            // 250, shelter 20, large hangar 100.
            Assert.Equal(hitpoints, F(Make<Building>(name), "hitpoints").GetValue<float>());
        }

        [Fact]
        public void Q30_FactionHqShufflesAndMultipliesScores()
        {
            var hq = Make<FactionHQ>("hq");
            // Reports of 10 bring the asserted totals to 40, 70 and 100 in turn: recon adds 40,
            // while jamming and supply add 30 each.
            hq.ReportReconAction(null, 10);
            Assert.Equal(40f, hq.score);
            hq.ReportJammingAction(null, null, 10);
            Assert.Equal(70f, hq.score);
            hq.ReportSupplyAction(null, null, 10, true);
            Assert.Equal(100f, hq.score);

            // The private sorted lists are filled directly with three airbases and two depots,
            // then copied so their contents can be compared after deployment.
            var bases = F(hq, "airbasesSorted").GetValue<List<(Airbase, float)>>();
            bases.AddRange(Enumerable.Range(0, 3).Select(i => (Make<Airbase>("base" + i), (float)i)));
            var before = bases.ToArray();
            var depots = F(hq, "depotSorted").GetValue<List<(VehicleDepot, float)>>();
            depots.AddRange(Enumerable.Range(0, 2).Select(i => (Make<VehicleDepot>("depot" + i), (float)i)));
            var depotsBefore = depots.ToArray();
            hq.DeployAIAircraft();
            hq.DeployVehicles();
            // Deployment may change the order, but sorted by score both lists must still hold the
            // same pairs. Each deploy call counts once, so deployments is 2.
            Assert.Equal(before.OrderBy(p => p.Item2), bases.OrderBy(p => p.Item2));
            Assert.Equal(depotsBefore.OrderBy(p => p.Item2), depots.OrderBy(p => p.Item2));
            Assert.Equal(2, hq.deployments);
        }

        [Fact]
        public void Q31_IrSourcesNoStowingGroundJamming()
        {
            var vehicle = Make<GroundVehicle>("truck");
            var ship = Make<Ship>("ship");
            foreach (Unit u in new Unit[] { vehicle, ship })
                Assert.Equal((u.transform, 0.5f, false), (u.irSources.Single().transform, u.irSources.Single().intensity, u.irSources.Single().flare));
            // Stowing is disabled for ground vehicles, so the flag stays false.
            vehicle.StowTurrets();
            Assert.False(vehicle.turretsStowed);

            // The network manager singleton is saved so the finally block can restore it through
            // Traverse.
            NetworkManagerNuclearOption previous = NetworkManagerNuclearOption.i;
            var manager = Make<NetworkManagerNuclearOption>("network");
            manager.Server = manager.gameObject.AddComponent<NetworkServer>();
            manager.Server.Active = true;
            try
            {
                vehicle.NetworkHQ = Make<FactionHQ>("hq");
                var pod = Make<JammingPod>("pod", vehicle.transform);
                var target = Make<Aircraft>("target");
                target.transform.position = new Vector3(0, 0, 500);
                F(pod, "attachedUnit").SetValue(vehicle);
                F(pod, "directionTransform").SetValue(pod.transform);
                // With no current target, FixedUpdate leaves the tick counter at 0.
                Call(pod, "FixedUpdate");
                Assert.Equal(0, pod.ticks);
                F(pod, "currentTarget").SetValue(target);
                float now = Time.timeSinceLevelLoad;
                // Only 0.15 s since the last tick is too soon to jam. The later 0.21 s gap is
                // enough, so the jamming interval lies between these two values.
                F(pod, "lastJammingTick").SetValue(now - 0.15f);
                Call(pod, "FixedUpdate");
                Assert.Equal(0f, target.jammed);
                F(pod, "lastJammingTick").SetValue(now - 0.21f);
                PlayerLoop.Frame(); // the player loop sends FixedUpdate
                Assert.Equal(1f, target.jammed);
                // A successful jam sets lastJammingTick to the current level time and turns the
                // pod toward the target at +z.
                Assert.Equal(Time.timeSinceLevelLoad, F(pod, "lastJammingTick").GetValue<float>());
                Assert.Equal(Vector3.forward, pod.transform.forward);

                // A layer-6 collider in the way, an inactive server or no HQ each stop the jam.
                F(pod, "lastJammingTick").SetValue(now - 1f);
                var wall = Make<BoxCollider>("wall");
                wall.gameObject.layer = 6;
                wall.transform.position = new Vector3(0, 0, 250);
                wall.size = new Vector3(10, 10, 10);
                Call(pod, "FixedUpdate");
                // The wall is switched off after its call, so the next two calls each test one
                // condition alone: the inactive server, then the missing HQ.
                wall.enabled = false;
                manager.Server.Active = false;
                Call(pod, "FixedUpdate");
                manager.Server.Active = true;
                vehicle.NetworkHQ = null;
                Call(pod, "FixedUpdate");
                // None of the three blocked calls added to the jam, so it stays at 1.
                Assert.Equal(1f, target.jammed);

                // With an aircraft as the attached unit, the tick counter reaches exactly one.
                F(pod, "attachedUnit").SetValue(target);
                Call(pod, "FixedUpdate");
                Assert.Equal(1, pod.ticks);
            }
            finally { Traverse.Create(typeof(NetworkManagerNuclearOption)).Property("i").SetValue(previous); }
        }

        /// <summary>
        /// Records the priorityThreshold argument that the Harmony postfix below sees on each
        /// AssessTargetPriority call.
        /// </summary>
        private static float seenThreshold;
        private static void SeeThreshold(float priorityThreshold) => seenThreshold = priorityThreshold;

        [Fact]
        public void Q32_TurretSkipsTargetlessAndClimbingMissiles()
        {
            var turret = Make<Turret>("turret");
            turret.attachedUnit = Make<Ship>("ship");
            // levelLoadTime is a static field on PlayerLoop, saved here and restored in finally.
            var levelLoad = AccessTools.Field(typeof(PlayerLoop), "levelLoadTime");
            object loadTime = levelLoad.GetValue(null);
            var h = new Harmony("test.turret");
            // A test-only Harmony instance adds the recording postfix. The fixture unpatches it in
            // finally so no other test sees it.
            h.Patch(AccessTools.Method(typeof(Turret), nameof(Turret.AssessTargetPriority)), postfix: new HarmonyMethod(typeof(WeaponPatchTests), nameof(SeeThreshold)));
            try
            {
                // Builds a missile with the given weapon-info flag, vertical velocity (positive
                // means climbing) and target.
                Missile Candidate(string name, bool overHorizon, float climb, Unit target)
                {
                    var m = Make<Missile>(name);
                    m.weaponInfo = So<WeaponInfo>(name);
                    m.weaponInfo.overHorizon = overHorizon;
                    m.rb = m.gameObject.AddComponent<Rigidbody>();
                    m.rb.velocity = new Vector3(0, climb, 0);
                    m.SetTarget(target);
                    return m;
                }
                // Each case pairs a candidate with whether assessment should run. Skipped: no
                // target, a climbing over-horizon missile, and a missile aimed at another missile.
                // Run: a missile aimed at the turret's own unit, and a descending over-horizon
                // missile even without a target.
                foreach ((Missile m, bool runs) in new[]
                {
                    (Candidate("SAM1", false, 0, null), false),
                    (Candidate("ballistic1", true, 50, turret.attachedUnit), false),
                    (Candidate("SAM1", false, 0, Candidate("AAM1", false, 0, null)), false),
                    (Candidate("SAM1", false, 0, turret.attachedUnit), true),
                    (Candidate("ballistic1", true, -50, null), true),
                })
                {
                    // NaN is the marker for "not assessed", because -5 is the value a run writes.
                    turret.lastPriorityThreshold = float.NaN;
                    turret.AssessTargetPriority(m, -5f);
                    Assert.Equal(runs ? -5f : float.NaN, turret.lastPriorityThreshold);
                    // When a candidate is skipped, the recording postfix sees a threshold of 0
                    // instead of the -5 passed in.
                    Assert.Equal(runs ? -5f : 0f, seenThreshold);
                }

                // In the first 10 s of each 100 s of level time the postfix hands the turret an aircraft not yet engaged by its unit.
                turret.attachedUnit.persistentID = new PersistentID { Id = 9 };
                var ownMissile = Candidate("SAM2", false, 0, null);
                ownMissile.ownerID = turret.attachedUnit.persistentID;
                // Each case gives how many known missiles the plane has, whether it has the unit's
                // own missile as an unknown, the expected assignment, and the level time. Only one
                // known missile at 100.25 s (inside the first 10 s of the window) gets assigned.
                // Two missiles, the unit's own missile, or 150 s do not.
                foreach ((int known, bool ownUnknown, bool assigned, float levelTime) in new[] { (1, false, true, 100.25f), (2, false, false, 100.25f), (0, true, false, 100.25f), (0, false, false, 150f) })
                {
                    // Moving the load time back by levelTime makes the elapsed level time equal
                    // levelTime.
                    levelLoad.SetValue(null, Time.time - levelTime);
                    var plane = Make<Aircraft>("plane");
                    for (int i = 0; i < known; i++) plane.missileWarning.knownMissiles.Add(Candidate("AAM1", false, 0, plane));
                    if (ownUnknown) F(plane.missileWarning, "unknownMissiles").GetValue<List<Missile>>().Add(ownMissile);
                    // The target is cleared so each case starts unassigned.
                    F(turret, "target").SetValue(null);
                    turret.AssessTargetPriority(plane, 0f);
                    Assert.Same(assigned ? plane : null, F(turret, "target").GetValue<Unit>());
                }
            }
            finally
            {
                // Unpatching before restoring the clock removes the postfix even if an assertion
                // failed.
                PluginsFixture.Unpatch(h);
                levelLoad.SetValue(null, loadTime);
            }
        }

        [Fact]
        public void Q33_RailcannonPowerChargeIndicatorLaser()
        {
            var aircraft = Make<Aircraft>("Fighter1");
            var power = aircraft.gameObject.AddComponent<PowerSupply>();
            // With capacity 100000, a charge of 50000 is too low to fire: no shot, and nothing is
            // drawn. At 80000 one shot fires and the charge drops to 65000, so a shot costs 15000
            // here.
            power.capacity = 100000f;
            var gun = Make<Gun>("railgun", aircraft.transform);
            var station = Make<WeaponStation>("station");
            station.WeaponInfo = So<WeaponInfo>("rail");
            station.WeaponInfo.energy = true;
            power.charge = 50000f;
            gun.Fire(aircraft, null, Vector3.zero, station, default);
            Assert.Equal((0, 50000f), (gun.shots, power.charge));
            power.charge = 80000f;
            gun.Fire(aircraft, null, Vector3.zero, station, default);
            Assert.Equal((1, 65000f), (gun.shots, power.charge));

            var indicator = Make<ChargeIndicator>("charge");
            // Asking to hide the indicator leaves both the component and its GameObject active.
            indicator.SetVisibility(false);
            Assert.True(indicator.enabled && indicator.gameObject.activeSelf);

            var laser = Make<Laser>("laser");
            laser.SetTarget(aircraft);
            // The laser is disabled before clearing the target to check that clearing switches it
            // back on and resets both target fields to null.
            laser.enabled = false;
            laser.SetTarget(null);
            Assert.True(laser.enabled);
            Assert.Null(F(laser, "currentTarget").GetValue());
            Assert.Null(F(laser, "currentTargetTransform").GetValue());
        }

        [Fact]
        public void Q34_BulletTraceAlongNegatedLastStep()
        {
            // TrajectoryTrace is read twice, as unpatched and as current IL, for an
            // instruction-by-instruction comparison.
            var method = AccessTools.Method(typeof(BulletSim.Bullet), nameof(BulletSim.Bullet.TrajectoryTrace));
            List<CodeInstruction> original = PatchProcessor.GetOriginalInstructions(method), current = PatchProcessor.GetCurrentInstructions(method);
            // Instruction 217 must change from loading 1f to loading -1f. The instruction count
            // and every other opcode and operand must stay the same.
            Assert.Equal((OpCodes.Ldc_R4, (object)1f), (original[217].opcode, original[217].operand));
            Assert.Equal((OpCodes.Ldc_R4, (object)-1f), (current[217].opcode, current[217].operand));
            Assert.Equal(original.Count, current.Count);
            Assert.All(Enumerable.Range(0, original.Count).Where(i => i != 217),
                i => Assert.Equal((original[i].opcode, original[i].operand), (current[i].opcode, current[i].operand)));

            // A bullet moving at 10 along +z traced with 1f must end with trace (0,0,520).
            var bullet = new BulletSim.Bullet { velocity = new Vector3(0, 0, 10) };
            bullet.TrajectoryTrace(1f);
            Assert.Equal(new Vector3(0, 0, 520), bullet.trace);
        }

        [Fact]
        public void Q35_NeutralAircraftStayFolded()
        {
            var rotor = Make<RotorShaft>("rotor");
            rotor.aircraft = Make<Aircraft>("Helo1");
            // An aircraft without an HQ stays folded when spawned in position. Once it is given an
            // HQ, the same hook unfolds the rotor.
            Call(rotor, "RotorShaft_OnSpawnedInPosition");
            Assert.False(rotor.unfolded);
            rotor.aircraft.NetworkHQ = Make<FactionHQ>("hq");
            Call(rotor, "RotorShaft_OnSpawnedInPosition");
            Assert.True(rotor.unfolded);
        }

        [Fact]
        public void Q36_ShipNamesAndKillFeedVerbs()
        {
            // A ship with an airbase child named "Alpha" is renamed to "Alpha [Carrier]".
            var ship = Make<Ship>("carrier");
            ship.unitName = "Carrier";
            Make<Airbase>("deck", ship.transform).SavedAirbase.DisplayName = "Alpha";
            // Starting the server twice must rename once and log once, not give "Alpha [Alpha
            // [Carrier]]".
            ship.Identity.OnStartServer.Invoke();
            ship.Identity.OnStartServer.Invoke();
            Assert.Equal("Alpha [Carrier]", ship.unitName);
            Assert.Equal(1, fixture.Count(LogLevel.Info, "Renamed Carrier to Alpha [Carrier]"));

            // Every kill type, with a killer and without, takes its verb from the shipped pools.
            foreach (KillType type in Enum.GetValues<KillType>())
                foreach (bool hasKiller in new[] { true, false })
                {
                    // The killer and no-killer tables must hold a pool for every KillType, or the
                    // indexer throws here.
                    KillMessageConfigs.Pools pools = (hasKiller ? KillMessageConfigs.KillerMessages : KillMessageConfigs.NoKillerMessages)[type];
                    Assert.Contains(KillTypeExtensions.GetVerb(type, hasKiller), pools.Default.Concat(pools.Rare));
                }
        }

        [Fact]
        public void Q37_SunkShipsLeaveLifeRafts()
        {
            // The GameAssets singleton and the sea level are saved, then restored in finally.
            GameAssets previous = GameAssets.i;
            var assets = Make<GameAssets>("assets");
            assets.pilotDismounted = Make<PilotDismounted>("pilot").gameObject;
            assets.pilotDismounted.AddComponent<BoxCollider>();
            // The raft template has an inactive "P_LifeRaft1" child, which each spawned raft must
            // show as active.
            new GameObject("P_LifeRaft1").transform.SetParent(assets.pilotDismounted.transform, false);
            assets.pilotDismounted.transform.Find("P_LifeRaft1").gameObject.SetActive(false);
            var objects = assets.gameObject.AddComponent<ServerObjectManager>();
            float sea = Datum.LocalSeaY;
            Datum.LocalSeaY = -2f;
            try
            {
                // Gives the unit a 200 by 30 definition with the given manpower, places it at
                // (1000,5,0) with persistent ID 4242, kills it, and returns the rafts spawned for
                // it.
                PilotDismounted[] Rafts(Unit unit, float manpower, string name)
                {
                    unit.definition = So<UnitDefinition>("def");
                    (unit.definition.manpower, unit.definition.length, unit.definition.width) = (manpower, 200f, 30f);
                    unit.unitName = name;
                    unit.transform.position = new Vector3(1000, 5, 0);
                    unit.Identity.ServerObjectManager = objects;
                    unit.persistentID = new PersistentID { Id = 4242 };
                    unit.ReportKilled();
                    // Rafts are found among all loaded PilotDismounted objects by the parent ID
                    // 4242.
                    PilotDismounted[] rafts = Resources.FindObjectsOfTypeAll<PilotDismounted>().Where(p => p.NetworkparentUnit.Id == 4242).ToArray();
                    made.AddRange(rafts.Select(r => r.gameObject));
                    // The parent ID is reset so the next Rafts call, which reuses 4242, finds only
                    // its own rafts.
                    foreach (PilotDismounted r in rafts) r.NetworkparentUnit = default;
                    return rafts;
                }
                // A ship with manpower 150 leaves five rafts with pilot numbers 0 to 4. Each raft
                // is named after the first word of the unit name, sits on the sea at y = -2, lies
                // 100 to 300 from the wreck horizontally, is network-spawned, and has a (4,3,4)
                // collider.
                PilotDismounted[] five = Rafts(Make<Ship>("Carrier"), 150, "Carrier Alpha");
                Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, five.Select(r => r.NetworkpilotNumber).OrderBy(n => n));
                foreach (PilotDismounted r in five)
                {
                    Assert.Equal("Carrier Life Raft", r.unitName);
                    Assert.Equal(-2f, r.transform.position.y);
                    Assert.InRange(Vector3.Distance(r.transform.position, new Vector3(1000, -2, 0)), 99.99f, 300.01f);
                    Assert.True(r.Identity.NetId > 0 && r.transform.Find("P_LifeRaft1").gameObject.activeSelf);
                    Assert.Equal(new Vector3(4, 3, 4), r.GetComponent<BoxCollider>().size);
                }
                // Manpower 15 leaves one raft, while a ground vehicle leaves none even with
                // manpower 150.
                Assert.Single(Rafts(Make<Ship>("Corvette"), 15, "Corvette"));
                Assert.Empty(Rafts(Make<GroundVehicle>("Truck"), 150, "Truck"));
                // With the life-raft option switched off, a ship leaves no rafts. The option is
                // set back to true in finally.
                QOLPlugin.config_lifeRafts.Value = false;
                Assert.Empty(Rafts(Make<Ship>("Carrier"), 150, "Carrier"));
            }
            finally
            {
                QOLPlugin.config_lifeRafts.Value = true;
                Datum.LocalSeaY = sea;
                Traverse.Create(typeof(GameAssets)).Property("i").SetValue(previous);
            }
        }
    }
}
