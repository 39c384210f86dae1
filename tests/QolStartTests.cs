/*
 * These tests check how the qol plug-in starts: its log lines, its config file and switches, the
 * graphics and trailer settings, the resource hash, the field processor registry, and which patch
 * classes end up applied. Most of them read state left by the shared PluginsFixture start. Q1_Q4
 * also launches the host in separate processes so that batch mode is set before qol's statics are
 * first read. Tests that change process-wide state each restore it in a finally block. That state
 * is quality settings, isTrailer, temporary Harmony patches or the patch switch registry. The
 * Applied and NotApplied lists must together name the patch classes that
 * PatchAllAppliesEveryEnabledClassAndNoOther looks up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Host;
using qol;
using qol.PatchConfig;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shares the fixture and runs serially, since patches, quality settings and static flags are
    /// process-wide.
    /// </summary>
    [Collection("Plugins")]
    public class QolStartTests
    {
        /// <summary>
        /// Covers static fields of any visibility, used both for the plug-in's config entries and
        /// for PatchValue fields.
        /// </summary>
        private const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// These are the four classes behind the thirdPersonHUD switch; Q2 applies them, and
        /// NotApplied lists them as off by default.
        /// </summary>
        private static readonly string[] ThirdPerson = { "MinimapMaxHUDPatch", "MinimapMinHUDPatch", "ThirdPersonHUDPatch_Orbit", "ThirdPersonHUDPatch_Chase" };

        // Q21–Q53's patch classes, applied with the config at its defaults.
        private static readonly string[] Applied = ("VLSBoosterPatch MissileTangiblePatch ARHSeeker_StopImmediatelyTurning_Patch ARHLoftReduction " +
            "SARHSeekerImprovements ARHSeekerImprovements SARHChaffEffectivenessPatch ARHChaffEffectivenessPatch OpticalSeekerCruiseMissile_Patch " +
            "SpawnVehicleParamsPatch MissileSpawnPatch MissionEditor_SpawnUnitPreview_VisibilityFix_Patch EncyclopediaPatch " +
            "SavedLoadout_CreateLoadout_Patch Aircraft_Loadout_Trace_Patch MountSpawnChecker MountedCargo_RailPatch HardpointSpawnPatch " +
            "FlareEjectorAttachPatch BeefierBuildings NoSortAirbases NoSortDepots ReconBonusPatch JammingBonusPatch ResupplyBonusPatch " +
            "GroundVehicle_IRSource Ship_IRSource GroundVehicle_SlingloadFire_Patch JammingPod_FixedUpdate_Patch TurretTargetFilterPatch2 " +
            "GunPatchForRailcannon PowerPatchForRailcannon LaserTargetingPatch BulletSim_Patch RotorShaftPatche KillTypeExtensionsPatch " +
            "ShipNamePatch Unit_ReportKilled_Patch LaserGuidedWeaponPatch HUDLaserGuidedState_DisplayText_Patch HUDUnitMarker_Patches " +
            "UnitMapIcon_Patches SimpleDualPipPatch HUDTurretCrosshair_Refresh_Patch DynamicMapPatches GridLabelsPatches " +
            "HintsTipsDisplayPatches LevelInfoBloomPatch MoonBreaker NavLightsPatch2 LightAnimation_Patch VaporEmitter_SmoothAlpha " +
            "DamageParticles_SlowUpdate_Patch JetNozzleBlendShapes CanardTest AircraftOnStartClient YieldReadingPatch UnitConverter_Patches " +
            "VersionGetterPatch AlwaysShowVersionTagPatch ReadLiveryMetaNamePatch EjectionSequenceMoveNextPatch").Split(' ');

        // The classes whose Prepare always returns false, then the classes off at the defaults (thirdPersonHUD, trailer mode).
        private static readonly string[] NotApplied = ("ClusterMissileWarheadPatch MissileDelayedDestroyPatch Missile_MissedTarget_Patch " +
            "OpticalSeekerCruiseMissile_PreTerminalMode_Patch ValidateModdedPlayersPatch ModHandshakePatch HostHandshakePatch " +
            "UnitPart_Detached_Patch UnitPersistentIDPatch SpawnDebugPatch UnitDebugPatch UnitRegistryDebugPatch LaserArcFixPatch " +
            "HUDLaserGuidedState_UpdateWeaponDisplay_Patch GroundVehicleSkillPatch LandingCraftAI_Fix_Patch CloudLayer_Start_Patch " +
            "NightVisionPatch UnitRegistrationFix UnitRegistrationFix3 UnitRegistrationFix5 UnitRegistrationFix2 UnitRegistrationFix4 " +
            "UnitRegistrationFix6 MissileRegistrationFix PilotHealthPatch PilotOnStartClient PilotOnStartServer KillFeedLogger " +
            "RankThresholdPatch CameraStatePatches Altitude_Patches MountedCargo_OnPartDetached_Patch Encyclopedia_AfterLoad_Diagnostics " +
            "SavedLoadout_CreateLoadout_Diagnostics Aircraft_Loadout_Diagnostics Aircraft_Awake_RuntimeDiagnostics " +
            "MainMenu_Start_ModdedDiagnostics ShockwaveEffectsPatch ShockwaveDistortionFadeout Turbojet_SplitThrottle_Patch " +
            "ParasiticLossPatch RotorShaft_Awake_Patch MapToolTip_AircraftLinesPatch TargetLeadTimePatch Turret_AimTurret_Patch " +
            "ExtendedShipTypesPatch CombatAI_InterceptViability_Patch GunMountSpawnPatch HardpointPatches LaserDesignatorPatch " +
            "TurretTargetFilterPatch NoJoinMenuOnStartPatch " + string.Join(" ", ThirdPerson)).Split(' ');

        private readonly PluginsFixture fixture;

        public QolStartTests(PluginsFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Single throws unless exactly one qol plug-in was started.
        /// </summary>
        private QOLPlugin Plugin => fixture.Plugins.OfType<QOLPlugin>().Single();

        /// <summary>
        /// Searches the whole assembly by simple name, nested or not; Single throws if no type or
        /// more than one type has the name.
        /// </summary>
        private static Type Inner(string name) => typeof(QOLPlugin).Assembly.GetTypes().Single(t => t.Name == name);

        // Inactive: no Awake (it would patch again); its coroutines stop at their first yield.
        private static QOLPlugin Fresh()
        {
            var holder = new GameObject("fresh qol");
            holder.SetActive(false);
            return holder.AddComponent<QOLPlugin>();
        }

        private static IEnumerable<MethodBase> OwnedBy(string owner) =>
            Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(owner));

        // Returns what puts the process-wide quality settings back.
        private static Action SaveQuality()
        {
            // Captures the values before a test changes them; the returned closure writes them
            // back.
            var q = (QualitySettings.GetQualityLevel(), QualitySettings.shadowResolution, QualitySettings.shadowDistance,
                QualitySettings.terrainTreeDistance, QualitySettings.enableLODCrossFade, QualitySettings.lodBias, Application.targetFrameRate);
            return () =>
            {
                // The level is restored first, because SetQualityLevel applies that level's own
                // settings and would overwrite the individual values restored after it.
                QualitySettings.SetQualityLevel(q.Item1);
                (QualitySettings.shadowResolution, QualitySettings.shadowDistance, QualitySettings.terrainTreeDistance,
                    QualitySettings.enableLODCrossFade, QualitySettings.lodBias, Application.targetFrameRate) = (q.Item2, q.Item3, q.Item4, q.Item5, q.Item6, q.Item7);
            };
        }

        // host/'s start in a process of its own, from an empty folder: there Application.isBatchMode is set before qol's
        // statics are first read, as in the game. Answers what it printed.
        private static string Host(params string[] args)
        {
            string folder = Directory.CreateTempSubdirectory("qol-host").FullName;
            try
            {
                // Runs host.dll from the test output through the dotnet CLI with the given
                // arguments, reading its standard output.
                var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "host.dll"));
                foreach (string arg in args) start.ArgumentList.Add(arg);
                using Process host = Process.Start(start);
                // Output is read to the end before WaitForExit, so a full output pipe can't block
                // the child while the test waits for it.
                string log = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                // A non-zero exit fails the test before the folder is removed.
                Assert.Equal(0, host.ExitCode);
                return log;
            }
            finally { Directory.Delete(folder, true); }
        }

        // A dedicated server starts, and applies the embedded command config, inside Awake; a client spreads both over frames.
        [Fact]
        public void Q1_Q4_ServerAppliesTheCommandConfigInAwake_ClientAfterFrames()
        {
            const string started = "Starting load process coroutine", applied = "[Config] Applied: field LoadingScreen/background active true";
            // Each process is started with argument 0; only the first also gets -batchmode, which
            // makes it a dedicated server.
            string server = Host("0", "-batchmode"), client = Host("0");
            Assert.Contains("Loading dedicated server version", server);
            Assert.Contains(applied, server);
            Assert.DoesNotContain("[Error", server);
            Assert.Contains("Loading client version", client);
            // The client process ends before its coroutine has had a frame, so the load line never
            // appears there.
            Assert.DoesNotContain(started, client);

            // In this process, half a second of frames lets the fixture's client start run; each
            // line appears exactly once in the shared log.
            PlayerLoop.Run(0.5f);
            Assert.Equal((1, 1), (fixture.Count(LogLevel.Info, started), fixture.Count(LogLevel.Info, applied)));
        }

        [Fact]
        public void Q1_StartLogsAndCfgHoldsEveryBoundEntry()
        {
            // The first two lines logged from the qol source.
            Assert.Equal(new[] { "Initializing", "Loading client version" },
                fixture.Log.Where(e => e.Source.SourceName == "qol").Take(2).Select(e => e.Data.ToString()));

            // Turns the saved cfg into "Section/Key" strings: a line starting with "[" sets the
            // section, and a line containing " = " adds the text before it as a key.
            string section = "";
            var saved = new HashSet<string>();
            foreach (string line in File.ReadAllLines(Plugin.Config.ConfigFilePath))
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.Contains(" = ")) saved.Add(section + "/" + line.Substring(0, line.IndexOf(" = ")));

            // QOLPlugin's own static ConfigEntryBase fields, expected to number 9.
            ConfigEntryBase[] own = typeof(QOLPlugin).GetFields(Statics).Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().ToArray();
            Assert.Equal(9, own.Length);
            Type[] types = typeof(QOLPlugin).Assembly.GetTypes();
            // Three sources are combined: the plug-in's own entries, each class's PatchConfig
            // category/key, and each PatchValue field keyed under its class's category, or under
            // the class name when the class has no PatchConfig.
            IEnumerable<string> bound = own.Select(e => e.Section + "/" + e.Key)
                .Concat(types.Select(t => t.GetCustomAttribute<PatchConfigAttribute>()).Where(a => a != null).Select(a => a.Category + "/" + a.Key))
                .Concat(types.SelectMany(t => t.GetFields(Statics).Select(f => f.GetCustomAttribute<PatchValueAttribute>())
                    .Where(v => v != null).Select(v => (t.GetCustomAttribute<PatchConfigAttribute>()?.Category ?? t.Name) + "/" + v.Key)));
            // Only requires every bound entry to be in the file; extra lines in the file are
            // allowed.
            Assert.Empty(bound.Except(saved));
        }

        [Fact]
        public void Q2_PatchSwitchesAndValuesFollowTheCfg()
        {
            // With an empty cfg the defaults apply: the minimap HUD patch is off and ship names
            // are on. No classes are passed, so nothing is patched.
            fixture.Patched("", () =>
            {
                Assert.False(PatchConfigRegistry.IsEnabled(Inner("MinimapMaxHUDPatch")));
                Assert.True(PatchConfigRegistry.IsEnabled(Inner("ShipNamePatch")));
            });
            // The cfg turns the third-person HUD on, ship names off and the pip size to 20. Only
            // the four HUD classes patch anything, giving EnterState twice, Maximize and Minimize,
            // and the value reads 20 while applied.
            string[] patched = fixture.Patched("[Misc]\nthirdPersonHUD = true\n[Text]\nshipNames = false\n[Technical]\nleadPipSize = 20\n",
                () => Assert.Equal(20f, (float)Inner("SimpleDualPipPatch").GetField("LeadPipSize").GetValue(null)),
                ThirdPerson.Append("ShipNamePatch").ToArray());
            Assert.Equal(new[] { "EnterState", "EnterState", "Maximize", "Minimize" }, patched);
            // After Patched hands the registry back the plug-in's Config, the field reads 15
            // again.
            Assert.Equal(15f, (float)Inner("SimpleDualPipPatch").GetField("LeadPipSize").GetValue(null));
        }

        [Fact]
        public void Q7_GraphicsConfigWrittenBeforeTheStartIsApplied()
        {
            // The values match the cfg the fixture wrote before start, not the engine's defaults.
            Assert.Equal((2, ShadowResolution.VeryHigh, 250f, 500f, true), (QualitySettings.GetQualityLevel(), QualitySettings.shadowResolution,
                QualitySettings.shadowDistance, QualitySettings.terrainTreeDistance, QualitySettings.enableLODCrossFade));
        }

        [Fact]
        public void Q8_TrailerModeQualityAndEarlyJoinMenuHidden()
        {
            Action restore = SaveQuality();
            var h = new Harmony("test.q8");
            GameObject early = null, late = null;
            try
            {
                // Trailer mode is switched on and the join-menu patch applied before the scene
                // loads; quality is set to 0 first so the change to 5 is visible.
                QOLPlugin.isTrailer = true;
                h.CreateClassProcessor(Inner("NoJoinMenuOnStartPatch")).Patch();
                QualitySettings.SetQualityLevel(0);
                PlayerLoop.LoadScene(PluginHost.MainMenuScene);
                // Level 5 and 60 fps are set as the scene loads, before any frame runs.
                Assert.Equal((5, 60), (QualitySettings.GetQualityLevel(), Application.targetFrameRate));

                PlayerLoop.Run(3f);
                // The shadow and LOD values appear only after frames have run.
                Assert.Equal((ShadowResolution.VeryHigh, 1000f, 4f), (QualitySettings.shadowResolution, QualitySettings.shadowDistance, QualitySettings.lodBias));
                // A JoinMenu created 3 s after the load is hidden, but one created at 6 s stays
                // active, so the hiding is limited to an early window.
                early = new GameObject("join early").AddComponent<JoinMenu>().gameObject;
                PlayerLoop.Run(3f);
                late = new GameObject("join late").AddComponent<JoinMenu>().gameObject;
                Assert.False(early.activeSelf);
                Assert.True(late.activeSelf);
            }
            finally
            {
                QOLPlugin.isTrailer = false;
                PluginsFixture.Unpatch(h);
                UnityEngine.Object.Destroy(early);
                UnityEngine.Object.Destroy(late);
                restore();
            }
        }

        [Fact]
        public void Q11_ResourceHashIsTheSha256OfTheShippedCommandConfig()
        {
            // Goes from the test output folder up to the shipped resource; the plug-in must report
            // its SHA-256 as lowercase hex.
            byte[] shipped = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "../../../../002_qol/Resources/commands.qol"));
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(shipped)), QOLPlugin.GetResourceHash());
        }

        [Fact]
        public void Q12_FieldProcessorRegistryIsMadeOnce()
        {
            // The inactive copy gets no Awake, so the first read of FieldProcessorRegistry is what
            // builds it.
            QOLPlugin fresh = Fresh();
            int lines = fixture.Count(LogLevel.Debug, "Initialized 14 field processors");
            try
            {
                var registry = fresh.FieldProcessorRegistry;
                Assert.Equal(14, registry.Count);
                // A second read returns the same instance and adds no second debug line.
                Assert.Same(registry, fresh.FieldProcessorRegistry);
                Assert.Equal(lines + 1, fixture.Count(LogLevel.Debug, "Initialized 14 field processors"));
            }
            finally { UnityEngine.Object.Destroy(fresh.gameObject); }
        }

        [Fact]
        public void PatchAllAppliesEveryEnabledClassAndNoOther()
        {
            // ToDictionary throws on a duplicate name, and Inner on a name with no class.
            Dictionary<Type, string> listed = Applied.Concat(NotApplied).ToDictionary(Inner, n => n);
            var patched = new HashSet<string>();
            foreach (MethodBase method in Harmony.GetAllPatchedMethods())
            {
                HarmonyLib.Patches info = Harmony.GetPatchInfo(method);
                // Only patches registered under the qol plug-in's Harmony id are attributed.
                foreach (Patch patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                             .Where(p => p.owner == "com.fennoro.qol"))
                    // The nearest listed class counts: JetNozzleBlendShapes sits inside disabled Turbojet_SplitThrottle_Patch.
                    for (Type t = patch.PatchMethod.DeclaringType; t != null; t = t.DeclaringType)
                        if (listed.TryGetValue(t, out string name)) { patched.Add(name); break; }
            }
            // The sizes guard against a name being added to or dropped from either list.
            Assert.Equal((62, 57), (Applied.Length, NotApplied.Length));
            Assert.Empty(Applied.Except(patched));
            Assert.Empty(NotApplied.Intersect(patched));
            // The shared log must hold no patching exception from the start.
            Assert.Equal(0, fixture.Count(LogLevel.Error, "Patching exception"));
        }
    }
}
