/*
 * These tests check a plug-in that changes game behaviour only for aircraft whose definition key
 * is "kestrel". The areas covered are patch ownership, GLOC recovery rates, g-force damage, the
 * hurt flash and a scuttling explosion on ejection. Each test builds bare aircraft through
 * MakeAircraft, then calls the patched game methods directly and reads the resulting fields. All
 * of them share the Plugins fixture, which started the plug-ins once and captures every log line.
 * Tests that set the static GameManager.localAircraft put it back to null before they end.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using NuclearOption.Networking;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joining the collection shares one PluginsFixture and runs these tests one at a time, so
    /// process-wide Harmony patches and static game state are never touched by two tests at once.
    /// </summary>
    [Collection("Plugins")]
    public class KestrelTests
    {
        private readonly PluginsFixture fixture;

        public KestrelTests(PluginsFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// The key is both the GameObject name and definition.jsonKey, so only the key selects the
        /// patched behaviour; the single pilot points back at its aircraft so code starting from a
        /// Pilot can reach the definition.
        /// </summary>
        private static Aircraft MakeAircraft(string jsonKey)
        {
            var aircraft = new GameObject(jsonKey).AddComponent<Aircraft>();
            aircraft.definition = ScriptableObject.CreateInstance<AircraftDefinition>();
            aircraft.definition.jsonKey = jsonKey;
            aircraft.rb = aircraft.gameObject.AddComponent<Rigidbody>();
            var pilot = aircraft.gameObject.AddComponent<Pilot>();
            pilot.aircraft = aircraft;
            aircraft.pilots = new[] { pilot };
            return aircraft;
        }

        [Fact]
        public void K1_LoadsAndPatchesTheFiveTargets()
        {
            // Every method with a patch whose owners include the kestrel Harmony id; comparing
            // with the expected list checks both that all five are patched and that nothing else
            // is.
            MethodBase[] owned = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("blueprinter.kestrel")).ToArray();
            MethodBase[] expected =
            {
                AccessTools.Method(typeof(GLOC), nameof(GLOC.OnEnable)),
                AccessTools.Method(typeof(Aircraft), nameof(Aircraft.StartEjectionSequence)),
                AccessTools.Method(typeof(Aircraft), "EjectionSequence"),
                AccessTools.Method(typeof(GameplayUI), nameof(GameplayUI.FlashHurt)),
                AccessTools.Method(typeof(Pilot), nameof(Pilot.TakeGForceDamage)),
            };
            // Both sides are sorted by name, so Harmony's enumeration order doesn't matter.
            Assert.Equal(expected.OrderBy(m => m.Name), owned.OrderBy(m => m.Name));
            // The load line appears exactly once in the whole shared log, so the plug-in was
            // started only once.
            Assert.Equal(1, fixture.Count(LogLevel.Info, "Plugin blueprinter.kestrel is loaded!"));
        }

        [Theory]
        [InlineData("kestrel", 10f)]
        [InlineData("tarantula", 1f)]
        public void K2_GlocRecoveryRatesOnlyForKestrel(string jsonKey, float expected)
        {
            Aircraft aircraft = MakeAircraft(jsonKey);
            // The GLOC is added after the aircraft and pilot exist, so its patched OnEnable can
            // find them; kestrel gets 10 for both rates, tarantula keeps 1.
            var gloc = aircraft.gameObject.AddComponent<GLOC>();
            Assert.Equal(expected, Traverse.Create(gloc).Field<float>("bloodPumpRate").Value);
            Assert.Equal(expected, Traverse.Create(gloc).Field<float>("staminaRecoveryRate").Value);
            Object.Destroy(aircraft.gameObject);

            // With no aircraft or pilot on the object, the rate stays at 1.
            var lone = new GameObject("no pilot").AddComponent<GLOC>();
            Assert.Equal(1f, Traverse.Create(lone).Field<float>("bloodPumpRate").Value);
            Object.Destroy(lone.gameObject);
        }

        [Theory]
        [InlineData("kestrel", 100f - 8.1f)]
        [InlineData("tarantula", 100f - 81f)]
        public void K3_GForceDamageDividedByTenForKestrel(string jsonKey, float expectedHealth)
        {
            Aircraft aircraft = MakeAircraft(jsonKey);
            // 81 damage leaves a kestrel pilot at 100 − 8.1 = 91.9 (a tenth of the damage) and a
            // tarantula pilot at 100 − 81 = 19, compared to 3 decimals.
            aircraft.pilots[0].TakeGForceDamage(81f);
            Assert.Equal(expectedHealth, aircraft.pilots[0].health, 3);
            Object.Destroy(aircraft.gameObject);
        }

        [Fact]
        public void K4_NoHurtFlashWhileLocalAircraftIsKestrel()
        {
            var ui = new GameObject("ui").AddComponent<GameplayUI>();
            Aircraft kestrel = MakeAircraft("kestrel");
            // The same FlashHurt call counts nothing while the local aircraft is a kestrel and
            // counts once after it is cleared, so the suppression follows
            // GameManager.localAircraft.
            GameManager.localAircraft = kestrel;
            ui.FlashHurt(10f, 50f);
            Assert.Equal(0, ui.hurtFlashes);
            GameManager.localAircraft = null;
            ui.FlashHurt(10f, 50f);
            Assert.Equal(1, ui.hurtFlashes);
            Object.Destroy(kestrel.gameObject);
            Object.Destroy(ui.gameObject);
        }

        [Fact]
        public void K5_EjectionScuttlesTheKestrel()
        {
            // A prefab named explosion_1000kg with a Shockwave child is what the ejection looks up
            // by name; the id, position and velocity let the test check the spawned copy.
            var camera = new GameObject("camera").AddComponent<CameraStateManager>();
            var prefab = new GameObject("explosion_1000kg");
            new GameObject("shockwave").AddComponent<Shockwave>().transform.SetParent(prefab.transform);
            Aircraft airborne = MakeAircraft("kestrel");
            airborne.persistentID = new PersistentID { Id = 42 };
            airborne.transform.position = new Vector3(100f, 50f, 0f);
            airborne.rb.velocity = new Vector3(0f, 0f, 200f);
            airborne.Player = airborne.gameObject.AddComponent<Player>();
            GameManager.localAircraft = airborne;
            camera.SetFollowingUnit(airborne);

            airborne.StartEjectionSequence();

            // After ejection the camera stops following, the map delay is 1, the pilot is dead and
            // exactly one clone sits at the aircraft's position carrying owner id 42 and yield
            // 0.0008.
            Assert.Null(camera.followingUnit);
            Assert.Equal(1f, airborne.Player.mapShownAfter);
            Assert.True(airborne.pilots[0].health < 0f);
            GameObject[] clones = Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "explosion_1000kg(Clone)").ToArray();
            Assert.Single(clones);
            Assert.Equal(new Vector3(100f, 50f, 0f), clones[0].transform.position);
            Shockwave shockwave = clones[0].GetComponentInChildren<Shockwave>();
            Assert.Equal(42u, shockwave.ownerID.Id);
            Assert.Equal(0.0008f, shockwave.yield);

            Aircraft landed = MakeAircraft("kestrel");
            landed.landed = true;
            // A landed kestrel goes to inventory instead, and the clone count stays at one, so no
            // second explosion is spawned.
            landed.StartEjectionSequence();
            Assert.True(landed.inInventory);
            Assert.Single(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "explosion_1000kg(Clone)");

            // No such object loaded: one error a call, nothing spawned.
            Object.Destroy(prefab);
            // The clone is destroyed as well, so the later search for the name prefix finds
            // nothing; errors are counted before the call because the log is shared across tests.
            Object.Destroy(clones[0]);
            int errors = fixture.Count(LogLevel.Error, "explosion_1000kg not found");
            Aircraft other = MakeAircraft("kestrel");
            other.StartEjectionSequence();
            Assert.Equal(errors + 1, fixture.Count(LogLevel.Error, "explosion_1000kg not found"));
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name.StartsWith("explosion_1000kg"));

            // Another aircraft type is left alone.
            Aircraft tarantula = MakeAircraft("tarantula");
            // A non-kestrel pilot keeps health of zero or more.
            tarantula.StartEjectionSequence();
            Assert.False(tarantula.pilots[0].health < 0f);

            GameManager.localAircraft = null;
            foreach (Aircraft a in new[] { airborne, landed, other, tarantula }) Object.Destroy(a.gameObject);
            Object.Destroy(camera.gameObject);
        }
    }
}
