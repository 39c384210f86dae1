/*
 * Exercises the plug-in's text command processor end to end. Each test builds Unity objects and
 * assets named with a cmd prefix, feeds command lines through Run or RunOnce, and then checks the
 * changed fields and the info and error log counts that the fixture collects. Objects a test
 * creates go into the made list. Dispose also strips cmd-named entries from the plug-in's static
 * weapon list and aircraft-name map before destroying everything, so static state does not carry
 * into later tests that share the Plugins collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using qol;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// The Plugins collection gives every test here the same PluginsFixture, and xUnit runs tests
    /// of one collection one after another, so the static plug-in state is never touched by two
    /// tests at once.
    /// </summary>
    [Collection("Plugins")]
    public class CommandTests : IDisposable
    {
        private readonly PluginsFixture fixture;
        /// <summary>
        /// Holds every object or asset a test creates through Go, Asset or Jet. Children made by
        /// Child are not listed, because destroying a parent GameObject destroys its children with
        /// it.
        /// </summary>
        private readonly List<Object> made = new List<Object>();

        public CommandTests(PluginsFixture fixture) { this.fixture = fixture; }

        public void Dispose()
        {
            // The weapon command registers copies made inside the plug-in. They are gathered here
            // before being removed from the static list; otherwise nothing would destroy them and
            // they would outlive the test.
            made.AddRange(QOLPlugin.customWeapons.Where(m => m.name.StartsWith("cmd")));
            QOLPlugin.customWeapons.RemoveAll(m => m.name.StartsWith("cmd"));
            // The keys are copied with ToArray first, because removing from a dictionary while
            // enumerating its keys throws.
            foreach (string key in QOLPlugin.newAircraftName.Keys.Where(k => k.StartsWith("cmd")).ToArray())
                QOLPlugin.newAircraftName.Remove(key);
            foreach (Object o in made) Object.Destroy(o);
        }

        /// <summary>
        /// Single throws unless the fixture holds exactly one QOLPlugin, so a missing or duplicated
        /// plug-in fails every test here at once.
        /// </summary>
        private QOLPlugin Plugin => fixture.Plugins.OfType<QOLPlugin>().Single();

        private GameObject Go(string name, params Type[] components)
        {
            var go = new GameObject(name, components);
            made.Add(go);
            return go;
        }

        private static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>
        /// The asset's name is what commands look it up by, so the name must match the text used in
        /// the command line.
        /// </summary>
        private T Asset<T>(string name) where T : ScriptableObject, new()
        {
            T asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            made.Add(asset);
            return asset;
        }

        /// <summary>
        /// Gives the Aircraft its own AircraftDefinition and AircraftParameters, so commands that
        /// fall back to the definition or write its loadouts have somewhere to write.
        /// </summary>
        private Aircraft Jet(string name)
        {
            var jet = Go(name).AddComponent<Aircraft>();
            var definition = Asset<AircraftDefinition>(name + "Def");
            definition.aircraftParameters = Asset<AircraftParameters>(name + "Params");
            jet.definition = definition;
            return jet;
        }

        // Runs the text as another plug-in would: through CreateConfigProcessor, to its end.
        private void Run(params string[] lines)
        {
            // The lines are joined with newlines into one script. The enumerator is drained here
            // in one go, so every line is applied before the asserts run, with no frames in
            // between.
            IEnumerator run = Plugin.CreateConfigProcessor(string.Join("\n", lines));
            while (run.MoveNext()) { }
        }

        // Each line reaches its handler exactly once and succeeds.
        private void RunOnce(params string[] lines)
        {
            Run(lines);
            // The applied log message contains the line text, and each test uses its own cmd
            // names. A count other than one therefore means the line was skipped, failed or
            // handled twice.
            foreach (string line in lines)
                Assert.Equal(1, fixture.Count(LogLevel.Info, "[Config] Applied: " + line));
        }

        private int Errors(string text) => fixture.Count(LogLevel.Error, text);

        [Fact]
        public void Q10_CreateConfigProcessorBuildsTheDispatcherOnce_SkipsCommentsAndBlanks()
        {
            // Clearing the private dispatcher field forces CreateConfigProcessor to build it anew,
            // so the instance checked below is the one built by this run.
            Traverse dispatcher = Traverse.Create(Plugin).Field("_commandDispatcher");
            dispatcher.SetValue(null);
            // A line starting with # is a comment, and empty or whitespace-only lines are skipped.
            // The uppercase LIVERY shows that command names match regardless of case.
            Run("# livery cmdQ10a x", "", "   ", "LIVERY cmdQ10b y");
            object first = dispatcher.GetValue();
            Assert.NotNull(first);
            // A second run, even of empty text, must reuse the dispatcher it already built rather
            // than make another.
            Run("");
            Assert.Same(first, dispatcher.GetValue());
            Assert.Equal("y", QOLPlugin.newAircraftName["cmdQ10b"]);
            Assert.False(QOLPlugin.newAircraftName.ContainsKey("cmdQ10a"));
            Assert.Equal(0, Errors("cmdQ10"));
        }

        [Fact]
        public void Q13_FieldSetsAComponentFieldAndAnAssetField()
        {
            Aircraft jet = Go("cmdF13").AddComponent<Aircraft>();
            WeaponInfo info = Asset<WeaponInfo>("cmdInfo13");
            // Object:Component selects a component on a scene object, and a bare name finds an
            // asset such as a WeaponInfo.
            RunOnce("field cmdF13:Aircraft ejectionDelayMs 250", "field cmdInfo13 muzzleVelocity 900");
            Assert.Equal(250, jet.ejectionDelayMs);
            Assert.Equal(900f, info.muzzleVelocity);
        }

        [Fact]
        public void Q14_HardpointSetsTheWeaponOptionsOfOneSet()
        {
            // The WeaponManager sits on a child named body, so the hardpoint command has to find
            // it below the object it names.
            var manager = Child(Go("cmdJet14"), "body", typeof(WeaponManager)).GetComponent<WeaponManager>();
            manager.hardpointSets = new[] { new HardpointSet(), new HardpointSet() };
            WeaponMount a = Asset<WeaponMount>("cmdA14"), b = Asset<WeaponMount>("cmdB14");
            // The set index is zero-based, so 1 selects the second of the two sets and the first
            // keeps its empty option list. Mounts are given as a comma-separated list of names and
            // are kept in that order.
            RunOnce("hardpoint cmdJet14 1 cmdA14,cmdB14");
            Assert.Empty(manager.hardpointSets[0].weaponOptions);
            Assert.Equal(new[] { a, b }, manager.hardpointSets[1].weaponOptions);
        }

        [Fact]
        public void Q15_TransformSetsLocalPositionRotationScale()
        {
            Transform arm = Child(Go("cmdT15"), "arm").transform;
            RunOnce("transform cmdT15/arm position 1,2,3", "transform cmdT15/arm rotation 0,90,0", "transform cmdT15/arm scale 2,2,2");
            Assert.Equal(new Vector3(1, 2, 3), arm.localPosition);
            Assert.Equal(90f, arm.localEulerAngles.y, 3);
            Assert.Equal(new Vector3(2, 2, 2), arm.localScale);
        }

        [Fact]
        public void Q16_WeaponCopiesAMountUnderANewName_OnceOnly()
        {
            WeaponMount basis = Asset<WeaponMount>("cmdBase16");
            basis.mountName = "Base pod";
            RunOnce("weapon cmdNew16 cmdBase16");
            // The second run reuses an existing custom weapon name, so it must fail with exactly
            // one logged error instead of adding a duplicate.
            Run("weapon cmdNew16 cmdBase16");
            Assert.Equal(1, Errors("Failed: weapon cmdNew16 cmdBase16"));
            WeaponMount added = QOLPlugin.customWeapons.Single(m => m.name == "cmdNew16");
            Assert.NotSame(basis, added);
            Assert.Equal("Base pod", added.mountName);
            var encyclopedia = Asset<Encyclopedia>("cmdEnc16");
            // LoadCustomWeapons is expected to put the registered copies into the encyclopedia's
            // weapon mounts.
            QOLPlugin.LoadCustomWeapons(encyclopedia);
            Assert.Contains(added, encyclopedia.weaponMounts);
        }

        [Fact]
        public void Q17_MountSetsAMountField_LastArgumentTakesTheRest()
        {
            WeaponMount mount = Asset<WeaponMount>("cmdM17");
            // The two spaces inside the value survive, which shows that the last argument is the
            // rest of the line as written.
            RunOnce("mount cmdM17 description Two  words");
            Assert.Equal("Two  words", mount.description);
        }

        [Fact]
        public void Q18_AddComponentFromAnyLoadedAssembly()
        {
            GameObject go = Go("cmdAdd18");
            // The three types come from the game, from Unity's physics module and from this test
            // assembly, so type lookup has to search every loaded assembly.
            RunOnce("addcomponent cmdAdd18 WeaponManager", "addcomponent cmdAdd18 Rigidbody", "addcomponent cmdAdd18 ModuleComponent18");
            Assert.NotNull(go.GetComponent<WeaponManager>());
            Assert.NotNull(go.GetComponent<Rigidbody>());
            Assert.NotNull(go.GetComponent<ModuleComponent18>());
        }

        // A component in an assembly of its own, as Unity's modules hold theirs.
        public class ModuleComponent18 : Component { }

        [Fact]
        public void Q19_LiveryFillsNewAircraftName()
        {
            RunOnce("livery cmdOld19 cmdNew19");
            Assert.Equal("cmdNew19", QOLPlugin.newAircraftName["cmdOld19"]);
        }

        [Fact]
        public void Q20_LoadoutSetsTheDefaultLoadout()
        {
            Aircraft jet = Jet("cmdJet20");
            WeaponMount mount = Asset<WeaponMount>("cmdM20");
            // The keyword empty leaves a null slot in the weapons array, and the loadout list ends
            // up with a single loadout.
            RunOnce("loadout cmdJet20 cmdM20,empty");
            var loadouts = ((AircraftDefinition)jet.definition).aircraftParameters.loadouts;
            Assert.Equal(new[] { mount, null }, loadouts.Single().weapons);
        }

        [Fact]
        public void Vector_FromCommaSeparatedNumbers()
        {
            UnitDefinition definition = Asset<UnitDefinition>("cmdDefV");
            // A Vector3 is written as three comma-separated numbers, and both decimals and
            // negatives parse.
            RunOnce("field cmdDefV spawnOffset 1,2.5,-3");
            Assert.Equal(new Vector3(1, 2.5f, -3), definition.spawnOffset);
        }

        [Fact]
        public void Colour_FromNumbersOrHex()
        {
            Image image = Go("cmdC", typeof(Image)).GetComponent<Image>();
            // Three numbers give red, green and blue, with alpha defaulting to 1. The hex form
            // carries alpha as its last byte, here 0x80 = 128, hence 128/255.
            RunOnce("field cmdC:Image color 1,0,0.5");
            Assert.Equal(new Color(1, 0, 0.5f, 1), image.color);
            RunOnce("field cmdC:Image color #00FF0080");
            Assert.Equal(new Color(0, 1, 0, 128 / 255f), image.color);
        }

        [Fact]
        public void Object_ByNameOfTheFieldsType_NullClears()
        {
            WeaponMount mount = Asset<WeaponMount>("cmdMo");
            // A prefab and an asset of one name: each field takes the object of its own type.
            GameObject prefab = Go("cmdO");
            WeaponInfo info = Asset<WeaponInfo>("cmdO");
            // The field's declared type decides which object is taken. prefab is a GameObject
            // field and info is a WeaponInfo field, so each gets its own match even though both
            // objects are named cmdO.
            RunOnce("mount cmdMo prefab cmdO", "mount cmdMo info cmdO");
            Assert.Same(prefab, mount.prefab);
            Assert.Same(info, mount.info);
            // The word null clears an object field instead of being looked up as a name.
            RunOnce("mount cmdMo info null");
            Assert.Null(mount.info);
        }

        [Fact]
        public void Active_OfAnObjectOrAComponentsObject()
        {
            GameObject go = Go("cmdAct", typeof(Image));
            // active is a field of neither type. It switches the GameObject itself, whether the
            // target names the object or one of its components.
            RunOnce("field cmdAct active false");
            Assert.False(go.activeSelf);
            RunOnce("field cmdAct:Image active true");
            Assert.True(go.activeSelf);
        }

        [Fact]
        public void Definition_HoldsWhatTheUnitOrItsPartDoesNot()
        {
            Aircraft jet = Jet("cmdJetD");
            Child(jet.gameObject, "wing", typeof(UnitPart));
            // manpower and length are not found on Aircraft or UnitPart, so the command falls back
            // to the unit's definition. unitName does exist on Aircraft, so it is written there
            // and the definition's copy stays null.
            RunOnce("field cmdJetD:Aircraft manpower 12", "field cmdJetD:Aircraft unitName Own", "field cmdJetD/wing:UnitPart length 7.5");
            Assert.Equal(12f, jet.definition.manpower);
            Assert.Equal(7.5f, jet.definition.length);
            Assert.Equal("Own", jet.unitName);
            Assert.Null(jet.definition.unitName);
        }

        [Fact]
        public void WeaponInfo_DottedPath()
        {
            WeaponInfo info = Asset<WeaponInfo>("cmdInfoD");
            // A dotted name walks into a nested member, here maxRange inside targetRequirements.
            RunOnce("field cmdInfoD targetRequirements.maxRange 5000");
            Assert.Equal(5000f, info.targetRequirements.maxRange);
        }

        [Fact]
        public void Standard_NumbersBoolsStringsEnums_InvariantCulture()
        {
            GameObject go = Go("cmdS", typeof(Image), typeof(Aircraft));
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // German culture writes decimals with a comma, so 1.5 still parsing as one and a
                // half shows that numbers are read with the invariant culture. The culture is
                // restored in finally so other tests are unaffected.
                CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
                // Enum names match regardless of case (filled becomes Image.Type.Filled), and the
                // trailing Big Jet is taken whole as one string.
                RunOnce("field cmdS:Image type filled", "field cmdS:Image fillOrigin 3", "field cmdS:Aircraft speed 1.5",
                    "field cmdS:Aircraft landed true", "field cmdS:Aircraft unitName Big Jet");
            }
            finally { CultureInfo.CurrentCulture = culture; }
            Image image = go.GetComponent<Image>();
            Aircraft jet = go.GetComponent<Aircraft>();
            Assert.Equal(Image.Type.Filled, image.type);
            Assert.Equal(3, image.fillOrigin);
            Assert.Equal(1.5f, jet.speed);
            Assert.True(jet.landed);
            Assert.Equal("Big Jet", jet.unitName);
        }

        [Fact]
        public void Errors_AreLoggedWithTheLine_AndTheNextLineRuns()
        {
            Aircraft jet = Go("cmdErr").AddComponent<Aircraft>();
            jet.ejectionDelayMs = 100;
            // The lines cover an unknown command, too few arguments, a missing object, an
            // unparsable int and a missing field, followed by one valid line.
            Run("bogus cmdErr 1", "field cmdErr:Aircraft", "field cmdNowhere:Aircraft speed 1",
                "field cmdErr:Aircraft ejectionDelayMs soon", "field cmdErr:Aircraft noSuchField 1", "field cmdErr:Aircraft speed 7");
            Assert.Equal(1, Errors("Unknown command 'bogus': bogus cmdErr 1"));
            Assert.Equal(1, Errors("takes 3 arguments: field cmdErr:Aircraft"));
            Assert.Equal(1, Errors("Failed: field cmdNowhere:Aircraft speed 1"));
            Assert.Equal(1, Errors("Failed: field cmdErr:Aircraft ejectionDelayMs soon"));
            Assert.Equal(1, Errors("Failed: field cmdErr:Aircraft noSuchField 1"));
            // A failed line changes nothing: the int that failed to parse leaves the earlier 100
            // in place, and the last line still applies afterward.
            Assert.Equal(100, jet.ejectionDelayMs);
            Assert.Equal(7f, jet.speed);
        }
    }
}
