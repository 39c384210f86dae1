/*
 * Checks the game behaviour that the plug-in's patches change, one test per feature. Each test
 * builds minimal Unity components with Make, MakeInactive or MakeImage, wires private fields
 * through Harmony's Traverse, calls the game methods directly or by reflection through Call, and
 * asserts the results. Behaviour gated by a setting is exercised through Patched, which hands the
 * fixture a config text and the patch classes to apply while a check runs. Tests that change
 * static game state, config values or the current culture restore them in finally blocks or at the
 * end, and tests destroy the GameObjects they build.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using qol;
using qol.PatchConfig;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    [Collection("Plugins")]
    public class InterfacePatchTests
    {
        private readonly PluginsFixture fixture;

        public InterfacePatchTests(PluginsFixture fixture) { this.fixture = fixture; }

        private static Type Patch(string name) => AccessTools.Inner(typeof(QOLPlugin), name);

        /// <summary>
        /// Looks the method up on the target's runtime type, so private game methods and Unity
        /// messages can be invoked without arguments.
        /// </summary>
        private static object Call(object target, string method) => AccessTools.Method(target.GetType(), method).Invoke(target, null);

        /// <summary>
        /// Traverse reaches private fields, which is how these tests wire up references that the
        /// game's components would otherwise hold already.
        /// </summary>
        private static T Field<T>(object target, string field) => Traverse.Create(target).Field<T>(field).Value;

        private static void SetField(object target, string field, object value) => Traverse.Create(target).Field(field).SetValue(value);

        /// <summary>
        /// Each call makes a fresh GameObject carrying only the requested component; the caller is
        /// responsible for destroying it.
        /// </summary>
        private static T Make<T>(string name = "t") where T : Component => new GameObject(name).AddComponent<T>();

        private static Image MakeImage(Color color)
        {
            Image image = Make<Image>("image");
            image.color = color;
            return image;
        }

        // Awake (and OnEnable) run once the object is activated, so fields can be set first.
        private static T MakeInactive<T>(Action<T> setup) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            T c = go.AddComponent<T>();
            setup(c);
            go.SetActive(true);
            return c;
        }

        private static void Destroy(params Component[] components)
        {
            foreach (Component c in components) Object.Destroy(c.gameObject);
        }

        private static CameraStateManager MakeCamera()
        {
            // The HUD tests create this before their HUD components and give the manager a Camera
            // on its own object. Q41 moves that camera to change what the turret crosshair
            // projects.
            var manager = Make<CameraStateManager>("camera");
            manager.mainCamera = manager.gameObject.AddComponent<Camera>();
            return manager;
        }

        /// <summary>
        /// Both images are assigned while the map is still inactive, so they are in place before
        /// Awake runs. Their red start colour makes it visible when the configured colours replace
        /// it.
        /// </summary>
        private static DynamicMap MakeMap() => MakeInactive<DynamicMap>(m =>
        {
            m.mapBackground = MakeImage(Color.red);
            m.mapImage = MakeImage(Color.red);
        });

        [Fact]
        public void Q38_LaserGuidedStationShownAsNotLaserGuidedAndLaserTextHidden()
        {
            var hud = Make<CombatHUD>();
            var station = Make<WeaponStation>();
            station.WeaponInfo = ScriptableObject.CreateInstance<WeaponInfo>();
            station.WeaponInfo.laserGuided = true;
            hud.ShowWeaponStation(station);
            // With a laser-guided weapon the HUD reports no laser guidance shown, yet the
            // WeaponInfo keeps its laserGuided flag, so only the display changes.
            Assert.False(hud.laserGuidedShown);
            Assert.True(station.WeaponInfo.laserGuided);
            station.WeaponInfo.laserGuided = false;
            hud.ShowWeaponStation(station);
            Assert.False(station.WeaponInfo.laserGuided);

            var state = Make<HUDLaserGuidedState>();
            // DisplayText is private, so it is called by reflection, and afterward the laser text
            // must stay hidden.
            Call(state, "DisplayText");
            Assert.False(state.textShown);
            Destroy(hud, station, state);
        }

        [Fact]
        public void Q39_JammedMarkersAndIconsFadeWithoutWobble()
        {
            // Each case gives the image's blue component, the jamming strength and the alpha
            // expected afterward. With blue at 0.02, a strength of 0.25 gives alpha 0.5 and a
            // strength of 0.6 gives 0.01. With blue at 1 the alpha stays 1.
            foreach ((float blue, float strength, float alpha) in new[] { (0.02f, 0.25f, 0.5f), (0.02f, 0.6f, 0.01f), (1f, 0.25f, 1f) })
            {
                var marker = Make<HUDUnitMarker>();
                marker.image = MakeImage(new Color(1f, 0f, blue, 1f));
                var icon = Make<UnitMapIcon>();
                icon.iconImage = MakeImage(new Color(1f, 0f, blue, 1f));
                marker.JammingDistortion(strength);
                icon.JammingDistortion(strength);
                foreach (Image image in new[] { marker.image, icon.iconImage })
                {
                    Assert.Equal(new Color(1f, 0f, blue, alpha), image.color);
                    // Visible markers and map icons get no rotation from jamming; the rotation
                    // only comes back below.
                    Assert.Equal(Vector3.zero, image.transform.localEulerAngles);
                }
                // Once the marker is flagged hidden, distortion rotates it about z by strength
                // times 30: 7.5 degrees at 0.25 and 18 degrees at 0.6.
                SetField(marker, "hidden", true);
                marker.JammingDistortion(strength);
                Assert.Equal(strength * 30f, marker.image.transform.localEulerAngles.z, 3);
                Destroy(marker, icon, marker.image, icon.iconImage);
            }
        }

        [Fact]
        public void Q40_BetterPipFillsRangeRingWithinMaxRange()
        {
            CameraStateManager camera = MakeCamera();
            var hud = Make<HUDBoresightState>();
            // The four images are assigned to the HUD's private fields by name. Their array order
            // is used below: 0 projected position, 1 target position, 2 boresight, 3 line.
            Image[] images = new[] { "projectedPosition", "targetPosition", "boresight", "line" }.Select(n =>
            {
                Image image = MakeImage(Color.green);
                SetField(hud, n, image);
                return image;
            }).ToArray();
            // The boresight gets a sprite so its texture can be gathered with the others further
            // down and destroyed at the end.
            images[2].sprite = Sprite.Create(new Texture2D(64, 64) { name = "boresight" }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            var info = ScriptableObject.CreateInstance<WeaponInfo>();
            // The target sits 600 units ahead of an aircraft at the origin, which is half of
            // maxRange 1200 and matches the ring fill of 0.5 expected below.
            info.targetRequirements.maxRange = 1200f;
            info.muzzleVelocity = 1000f;
            SetField(hud, "weaponInfo", info);
            var aircraft = Make<Aircraft>();
            aircraft.rb = aircraft.gameObject.AddComponent<Rigidbody>();
            var target = Make<Unit>("target");
            target.transform.position = new Vector3(0f, 0f, 600f);

            // Before the pip textures are loaded the game's own pips are left as they are.
            hud.UpdateWeaponDisplay(aircraft, new List<Unit> { target });
            Assert.Null(images[1].transform.Find("RangeRing"));
            // Once textures with these names exist, the next update adds a RangeRing child to the
            // target image. The boresight's texture is appended only so that it is destroyed with
            // the rest.
            Texture2D[] textures = new[] { "leadPipper", "CCIP_pipper", "CircleThick" }
                .Select(n => new Texture2D(64, 64) { name = n }).Append(images[2].sprite.texture).ToArray();
            hud.UpdateWeaponDisplay(aircraft, new List<Unit> { target });
            Image ring = images[1].transform.Find("RangeRing").GetComponent<Image>();
            Assert.Equal(0.5f, ring.fillAmount, 3);
            Assert.True(images[0].enabled && images[1].enabled && ring.enabled);
            Assert.False(images[3].enabled);
            Assert.Equal(new Vector2(15f, 15f), images[0].rectTransform.sizeDelta);
            Assert.Equal(new Vector2(50f, 50f), images[1].rectTransform.sizeDelta);
            Assert.Equal(new Vector2(60f, 60f), ring.rectTransform.sizeDelta);

            // At 1300 the target is beyond maxRange 1200, so the pip, the target marker and the
            // ring turn off and the line shows instead.
            target.transform.position = new Vector3(0f, 0f, 1300f);
            hud.UpdateWeaponDisplay(aircraft, new List<Unit> { target });
            Assert.False(images[0].enabled || images[1].enabled || ring.enabled);
            Assert.True(images[3].enabled);
            Destroy(images.Append<Component>(camera).Append(hud).Append(aircraft).Append(target).ToArray());
            foreach (Texture2D texture in textures) Object.Destroy(texture);
        }

        [Fact]
        public void Q41_TurretCrosshairWithoutGunFollowsTheTurret()
        {
            CameraStateManager camera = MakeCamera();
            var hud = Make<HUDTurretCrosshair>();
            Image crosshair = MakeImage(Color.white), circle = MakeImage(Color.white);
            SetField(hud, "crosshair", crosshair);
            SetField(hud, "circle", circle);
            // With neither turret nor gun assigned, Refresh returns a far-off point of 10000 on
            // every axis and keeps both images disabled.
            hud.Refresh(camera.mainCamera, out Vector3 position);
            Assert.Equal(Vector3.one * 10000f, position);
            Assert.False(crosshair.enabled || circle.enabled);

            // The turret's direction is taken from the camera: ahead of it while the turret faces the camera's way.
            camera.mainCamera.transform.position = new Vector3(0f, 0f, 100f);
            // An unrotated turret faces +z, the same way as the unrotated camera, so its aim point
            // projects onto the screen with depth 0 and the circle shows green.
            var turret = Make<Turret>("turret");
            SetField(hud, "turret", turret);
            hud.Refresh(camera.mainCamera, out position);
            Assert.Equal(new Vector3(960f, 540f, 0f), position);
            Assert.Equal(position, hud.transform.position);
            Assert.True(circle.enabled);
            Assert.Equal(Color.green, circle.color);
            // Turned by 180 degrees the turret points back past the camera, so Refresh falls back
            // to the far-off point and hides the circle.
            turret.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            hud.Refresh(camera.mainCamera, out position);
            Assert.Equal(Vector3.one * 10000f, position);
            Assert.False(circle.enabled);

            // Once a gun is assigned, the returned point keeps the same screen x and y but gets a
            // depth of 900 instead of 0.
            var gun = Make<Gun>("gun");
            SetField(hud, "gun", gun);
            hud.Refresh(camera.mainCamera, out position);
            Assert.Equal(new Vector3(960f, 540f, 900f), position);
            Destroy(camera, hud, crosshair, circle, turret, gun);
        }

        [Fact]
        public void Q42_HudInThirdPersonViewsOnlyWhenSwitchedOn()
        {
            var hud = Make<CombatHUD>();
            var aircraft = hud.aircraft = Make<Aircraft>();
            DynamicMap map = MakeMap();
            var orbit = Make<CameraOrbitState>();
            var chase = Make<CameraChaseState>();
            // Resets both static canvas flags to false, runs the camera or map action, requires
            // the HUD and map flags to agree, and returns whether the HUD came on.
            bool Shown(CameraMode mode, Action enter)
            {
                CameraStateManager.cameraMode = mode;
                FlightHud.canvasEnabled = DynamicMap.canvasEnabled = false;
                enter();
                Assert.Equal(FlightHud.canvasEnabled, DynamicMap.canvasEnabled);
                return FlightHud.canvasEnabled;
            }
            // With thirdPersonHUD on and the four listed patch classes applied: orbit and map
            // views show the HUD, and cockpit view with a maximized map does not. Entering the
            // orbit or chase camera state shows it, and a HUD with no aircraft stays off.
            Assert.True(Patched("Misc", "thirdPersonHUD", true, () =>
            {
                Assert.True(Shown(CameraMode.orbit, map.Maximize));
                Assert.True(Shown(CameraMode.map, map.Minimize));
                Assert.False(Shown(CameraMode.cockpit, map.Maximize));
                Assert.True(Shown(CameraMode.cockpit, () => orbit.EnterState(null)));
                Assert.True(Shown(CameraMode.cockpit, () => chase.EnterState(null)));
                hud.aircraft = null;
                Assert.False(Shown(CameraMode.orbit, map.Maximize));
                hud.aircraft = aircraft;
            }, "MinimapMaxHUDPatch", "MinimapMinHUDPatch", "ThirdPersonHUDPatch_Orbit", "ThirdPersonHUDPatch_Chase"));
            // Outside Patched the same actions leave the HUD off, so the behaviour follows the
            // setting.
            Assert.False(Shown(CameraMode.orbit, map.Maximize));
            Assert.False(Shown(CameraMode.cockpit, () => chase.EnterState(null)));
            // cameraMode is static, so it is put back to cockpit for later tests.
            CameraStateManager.cameraMode = CameraMode.cockpit;
            Destroy(hud, aircraft, map, map.mapBackground, map.mapImage, orbit, chase);
        }

        [Fact]
        public void Q43_MapColoursFromConfig()
        {
            // The current values are saved so finally can put them back, since these config
            // entries are static and shared with other tests.
            Vector4 background = QOLPlugin.config_mapBackgroundColor.Value, topology = QOLPlugin.config_mapTopologyColor.Value;
            QOLPlugin.config_mapBackgroundColor.Value = new Vector4(0.1f, 0.2f, 0.3f, 1f);
            QOLPlugin.config_mapTopologyColor.Value = new Vector4(1f, 0.8f, 0.6f, 1f);
            try
            {
                DynamicMap map = MakeMap();
                var expected = new Color(0.1f, 0.2f, 0.3f, 1f);
                Assert.Equal(expected, map.mapBackground.color);
                Assert.Equal(new Color(1f, 0.8f, 0.6f, 1f), map.mapImage.color);
                // The maximized background field is black, yet Maximize and Minimize both leave
                // the configured background colour in place.
                Assert.Equal(Color.black, Field<Color>(map, "backgroundMaximized"));
                map.Maximize();
                Assert.Equal(expected, map.mapBackground.color);
                map.Minimize();
                Assert.Equal(expected, map.mapBackground.color);

                var grid = Make<GridLabels>();
                Image line = MakeImage(Color.red);
                SetField(grid, "gridImages", new[] { line.gameObject });
                Call(grid, "SetupGrid");
                // The grid line takes half of the topology colour's red, green and blue with alpha
                // 0.5, so (1, 0.8, 0.6) becomes (0.5, 0.4, 0.3, 0.5).
                Assert.Equal(new Color(0.5f, 0.4f, 0.3f, 0.5f), line.color);
                Destroy(map, map.mapBackground, map.mapImage, grid, line);
            }
            finally
            {
                QOLPlugin.config_mapBackgroundColor.Value = background;
                QOLPlugin.config_mapTopologyColor.Value = topology;
            }
        }

        [Fact]
        public void Q45_WeaponDescriptionsOnHoverInTheSelectionMenu()
        {
            var menu = Make<AircraftSelectionMenu>("menu");
            var selector = Make<WeaponSelector>("selector");
            var dropdown = Make<TMP_Dropdown>("dropdown");
            Image template = MakeImage(Color.white);
            var toggle = Make<Toggle>("Item");
            var label = Make<TextMeshProUGUI>("Item Label");
            // Nests the objects as menu, selector, dropdown, template, the Item toggle and its
            // Item Label, following the dropdown template's layout.
            selector.transform.SetParent(menu.transform);
            dropdown.transform.SetParent(selector.transform);
            template.transform.SetParent(dropdown.transform);
            toggle.transform.SetParent(template.transform);
            label.transform.SetParent(toggle.transform);
            dropdown.template = template.rectTransform;
            SetField(selector, "dropdown", dropdown);
            var mount = ScriptableObject.CreateInstance<WeaponMount>();
            mount.mountName = "AAM-2";
            mount.description = "Radar-guided missile";
            // getCache is the selector's private mount list, and the mount put there is the one
            // that hovering a label of the same name finds.
            Field<List<WeaponMount>>(selector, "getCache").Add(mount);

            // Setup runs twice and two frames pass, yet exactly one hover component must exist on
            // the selector and on the entry, so repeated setup must not stack them.
            menu.SetupWeaponSelectors();
            menu.SetupWeaponSelectors();
            PlayerLoop.Frame();
            PlayerLoop.Frame();
            var onSelector = selector.GetComponents<QOLPlugin.WeaponSelectorDescriptionOnHover>().Single();
            var onEntry = toggle.GetComponents<QOLPlugin.WeaponDropdownDescriptionOnHover>().Single();
            Assert.Same(menu, onEntry.selectionMenu);
            // The description is shown in a child of the menu named qolMountInfo. It is looked up
            // fresh on each call because it may not exist yet.
            TMP_Text Shown() => menu.transform.Find("qolMountInfo")?.GetComponent<TMP_Text>();

            // The label Empty matches no mount and must create no info text. AAM-2 matches the
            // mount's name and shows its description.
            label.text = "Empty";
            onEntry.OnPointerEnter(null);
            Assert.Null(Shown());
            label.text = "AAM-2";
            onEntry.OnPointerEnter(null);
            Assert.Equal("Radar-guided missile", Shown().text);
            onEntry.OnPointerExit(null);
            Assert.False(Shown().gameObject.activeSelf);
            // Hovering the selector itself shows the info text again, and leaving it hides the
            // text.
            onSelector.OnPointerEnter(null);
            Assert.True(Shown().gameObject.activeSelf);
            onSelector.OnPointerExit(null);
            Assert.False(Shown().gameObject.activeSelf);

            // The count is taken first, so the check sees only the one error this hover adds,
            // however many were logged before.
            int errors = fixture.Count(LogLevel.Error, "Couldn't find mount for displayName AAM-9");
            label.text = "AAM-9";
            onEntry.OnPointerEnter(null);
            Assert.Equal(errors + 1, fixture.Count(LogLevel.Error, "Couldn't find mount for displayName AAM-9"));
            Assert.False(Shown().gameObject.activeSelf);
            Destroy(menu);
        }

        [Fact]
        public void Q46_TwilightBloomMoonHazeAndFracturedMoon()
        {
            var level = Make<LevelInfo>();
            var bloom = Field<LevelInfo.Bloom>(level, "bloom");
            // Each case gives an ambient level and the bloom threshold and intensity expected at
            // that level.
            foreach ((float ambient, float threshold, float intensity) in new[] { (0f, 0.3f, 3f), (0.075f, 0.8f, 1.75f), (0.2f, 1.3f, 0.5f) })
            {
                // Picks the time of day for which sin((timeOfDay - 6) * pi / 12) equals the wanted
                // ambient. Ambient 0 gives 6, 0.075 gives about 6.29, and 0.2 gives about 6.77.
                level.timeOfDay = 6f + (float)Math.Asin(ambient) * 12f / Mathf.PI;
                level.UpdateTimeOfDayLighting();
                Assert.Equal(threshold, bloom.threshold.value, 3);
                Assert.Equal(intensity, bloom.intensity.value, 3);
            }

            level.moonObject = new GameObject("moon");
            var filter = level.moonObject.AddComponent<MeshFilter>();
            Mesh moon = filter.mesh = new Mesh { name = "Moon" };
            Patched("Misc", "moon", false, level.ApplyMapSettings); // no class: only the switch is set
            // ApplyMapSettings sets the haze to 0.2 and leaves the moon mesh alone; only
            // LoadFromMission swaps the mesh.
            Assert.Equal(0.2f, Field<LevelInfo.SkyAnimData>(level, "skyAnimData").hazeAmount);
            Assert.Same(moon, filter.mesh);
            // The shipped bundle's mesh replaces the moon once; a second load keeps it.
            level.LoadFromMission();
            Mesh fractured = filter.mesh;
            Assert.NotSame(moon, fractured);
            Assert.Equal("ReplacedMoon", fractured.name);
            level.LoadFromMission();
            Assert.Same(fractured, filter.mesh);
            Object.Destroy(fractured);
            Object.Destroy(level.moonObject);
            Destroy(level);
        }

        [Fact]
        public void Q47_SlimeNavLightsStayLitAndDynamicLightsBrighter()
        {
            var renderer = Make<MeshRenderer>();
            var lamp = new GameObject("lamp");
            Material slime = new Material(null) { name = "SlimeGreen" }, unlit = new Material(null) { name = "Off" };
            var navLight = new NavLights.NavLight { renderer = renderer, litMaterial = slime, unlitMaterial = unlit, objects = new[] { lamp } };
            // Switched off with a lit material named SlimeGreen, the renderer keeps that lit
            // material while the lamp objects are still hidden. With a lit material named Red, the
            // unlit material is used.
            navLight.Toggle(false);
            Assert.Same(slime, renderer.material);
            Assert.False(lamp.activeSelf);
            navLight.litMaterial = new Material(null) { name = "Red" };
            navLight.Toggle(false);
            Assert.Same(unlit, renderer.material);

            LightAnimation Animated(float intensity) => MakeInactive<LightAnimation>(a =>
            {
                SetField(a, "lightIntensity", intensity);
                var light = a.gameObject.AddComponent<Light>();
                light.enabled = false;
                SetField(a, "animatedLight", light);
            });
            // Both intensities are multiplied by five: 30000 becomes 150000 and 10 becomes 50.
            // Only the strong light joins ExposureController.brightLights, and the weak light
            // stays disabled.
            LightAnimation strong = Animated(30000f), weak = Animated(10f);
            Assert.Equal(150000f, Field<float>(strong, "lightIntensity"));
            Assert.Contains(Field<Light>(strong, "animatedLight"), ExposureController.brightLights);
            Assert.Equal(50f, Field<float>(weak, "lightIntensity"));
            Assert.DoesNotContain(Field<Light>(weak, "animatedLight"), ExposureController.brightLights);
            Assert.False(Field<Light>(weak, "animatedLight").enabled);
            // Reactivating the weak light must not multiply it again, so 50 stays 50.
            weak.gameObject.SetActive(false);
            weak.gameObject.SetActive(true);
            Assert.Equal(50f, Field<float>(weak, "lightIntensity"));
            // brightLights is static, so the light added here is removed for later tests.
            ExposureController.brightLights.Remove(Field<Light>(strong, "animatedLight"));

            Object.Destroy(lamp);
            Destroy(renderer, strong, weak);
        }

        [Fact]
        public void Q48_VapourOpacityAndDamageParticlesKept()
        {
            VaporEmitter Emitter(bool contrail)
            {
                var emitter = Make<VaporEmitter>();
                emitter.particles = emitter.gameObject.AddComponent<ParticleSystem>();
                emitter.opacity = 0.8f;
                // A constant curve gives Emit a velocity threshold of 5 at any input.
                emitter.alphaThresholdVelocity = new AnimationCurve(new Keyframe(0f, 5f));
                SetField(emitter, "contrail", contrail);
                return emitter;
            }
            VaporEmitter vapour = Emitter(false), contrail = Emitter(true);
            // The vapour's start alpha comes out at 0.4, half of its opacity of 0.8.
            vapour.Emit(5f, 100f, Vector3.zero, 0f);
            Assert.Equal(0.4f, vapour.particles.main.startColor.color.a, 4);
            // A contrail keeps the original's colour, which shows the doubled alpha it was given.
            contrail.Emit(20f, 100f, Vector3.zero, 0f);
            Assert.Equal(0.8f * 40f / 90f, contrail.particles.main.startColor.color.a, 4);

            var engine = new GameObject("engine");
            var particles = Make<DamageParticles>();
            particles.transform.SetParent(engine.transform);
            // At a height of -100 the damage particles stay active, and at -200 SlowUpdate
            // deactivates them.
            particles.transform.position = new Vector3(0f, -100f, 0f);
            Call(particles, "SlowUpdate");
            Assert.True(particles.gameObject.activeSelf);
            particles.transform.position = new Vector3(0f, -200f, 0f);
            Call(particles, "SlowUpdate");
            Assert.False(particles.gameObject.activeSelf);
            // DetachTimer leaves the inactive particles under the engine and only detaches them
            // once they are active again.
            Call(particles, "DetachTimer");
            Assert.Same(engine.transform, particles.transform.parent);
            particles.gameObject.SetActive(true);
            Call(particles, "DetachTimer");
            Assert.Null(particles.transform.parent);
            Object.Destroy(engine);
            Destroy(vapour, contrail);
        }

        [Fact]
        public void Q49_NozzleCanardAndRemoteCockpitLight()
        {
            var nozzle = Make<JetNozzle>();
            var skin = nozzle.gameObject.AddComponent<SkinnedMeshRenderer>();
            // Each case gives the throttle, the afterburner state and the expected first blend
            // shape weight. The weight is reset to 10 before each call, so each result is seen
            // against the same start.
            foreach ((float throttle, bool afterburner, float weight) in new[] { (0.5f, false, 11f), (0.95f, true, 9f), (0.95f, false, 11f) })
            {
                skin.SetBlendShapeWeight(0, 10f);
                nozzle.Thrust(1f, 1f, 0.6f, throttle, afterburner);
                Assert.Equal(weight, skin.GetBlendShapeWeight(0));
            }

            Aircraft Plane(string name)
            {
                var aircraft = Make<Aircraft>(name);
                aircraft.unitName = name;
                aircraft.cockpit = aircraft.gameObject.AddComponent<Cockpit>();
                aircraft.cockpit.rb = aircraft.gameObject.AddComponent<Rigidbody>();
                new GameObject("nightlight").transform.SetParent(aircraft.transform);
                return aircraft;
            }
            Aircraft remote = Plane("remote jet"), local = Plane("local jet");
            // The velocity points 10 degrees below the +z axis at 100 units per second, giving an
            // angle of attack of 10 degrees at a radar altitude of 10.
            float aoa = 10f * Mathf.Deg2Rad;
            remote.radarAlt = 10f;
            remote.cockpit.rb.velocity = new Vector3(0f, -Mathf.Sin(aoa), Mathf.Cos(aoa)) * 100f;
            var surface = Make<ControlSurface>("canard");
            // The canard's moving part is the child named New Game Object, and UpdateJobFields is
            // expected to tilt it by 1 degree about x.
            var canard = new GameObject("New Game Object").transform;
            canard.SetParent(surface.transform);
            SetField(surface, "aircraft", remote);
            surface.UpdateJobFields();
            Assert.Equal(1f, canard.localEulerAngles.x, 3);

            // Only the local jet has a player and is flagged as the local player. OnStartClient
            // keeps its nightlight child but removes the remote jet's, logging the removal with
            // the unit's name.
            local.playerRef.Player = local.gameObject.AddComponent<NuclearOption.Networking.Player>();
            local.Identity.IsLocalPlayer = true;
            Call(remote, "OnStartClient");
            Call(local, "OnStartClient");
            Assert.Null(remote.transform.Find("nightlight"));
            Assert.NotNull(local.transform.Find("nightlight"));
            Assert.Equal(1, fixture.Count(LogLevel.Info, "Removed cockpit lighting from remote jet"));
            Destroy(nozzle, remote, local, surface);
        }

        [Fact]
        public void Q50_UnitConverterReadings()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The invariant culture fixes the decimal point in the formatted readings; the saved
            // culture is restored in finally.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // A small altitude keeps one decimal (42.37 becomes 42.4m), while a larger one is
                // rounded to whole metres (250.6 becomes 251m).
                Assert.Equal("42.4m", UnitConverter.AltitudeReading(42.37f));
                Assert.Equal("251m", UnitConverter.AltitudeReading(250.6f));
                // Climb rates carry a sign. Yields change unit with size: 1e9 shows as 1000kt,
                // 2.5e9 as 2.5Mt and 500 as 500kg.
                Assert.Equal("-5.3m/s", UnitConverter.ClimbRateReading(-5.34f));
                Assert.Equal("+0.80m/s", UnitConverter.ClimbRateReading(0.8f));
                Assert.Equal("1000kt", UnitConverter.YieldReading(1e9f));
                Assert.Equal("2.5Mt", UnitConverter.YieldReading(2.5e9f));
                Assert.Equal("500kg", UnitConverter.YieldReading(500f));
                PlayerSettings.unitSystem = PlayerSettings.UnitSystem.Imperial;
                // 1 m/s is about 196.85 feet per minute, shown as +197fpm. 30 m is about 98.4 ft,
                // and 500 kg is about 1102.31 lb.
                Assert.Equal("+197fpm", UnitConverter.ClimbRateReading(1f));
                Assert.Equal("98.4ft", UnitConverter.AltitudeReading(30f));
                Assert.Equal("1102.31lb", UnitConverter.YieldReading(500f));
            }
            finally
            {
                // unitSystem is static, so it goes back to metric whatever the asserts did.
                PlayerSettings.unitSystem = PlayerSettings.UnitSystem.Metric;
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Q51_VersionCarriesTheModVersionAndTagStaysWhilePaused()
        {
            // Read unpatched through the property's backing field, so the one set back is the one found.
            Traverse stored = Traverse.Create(typeof(Application)).Field("<version>k__BackingField");
            string version = stored.GetValue<string>();
            int warnings = fixture.Count(LogLevel.Warning, "Updated game version to 0.30.1_qol-v1.1.8.0");
            // Setting the version through the patched setter appends the mod's tag and logs one
            // warning. stored.SetValue then writes the saved string back without passing through
            // the setter.
            Application.version = "0.30.1";
            Assert.Equal("0.30.1_qol-v1.1.8.0", Application.version);
            Assert.Equal(warnings + 1, fixture.Count(LogLevel.Warning, "Updated game version to 0.30.1_qol-v1.1.8.0"));
            stored.SetValue(version);

            var ui = Make<GameplayUI>();
            ui.gameplayCanvas = ui.gameObject.AddComponent<Canvas>();
            // Pausing the game must leave the gameplay canvas enabled.
            ui.PauseGame();
            Assert.True(ui.gameplayCanvas.enabled);
            Destroy(ui);
        }

        [Fact]
        public void Q52_LiveryAircraftNamesRemapped()
        {
            // newAircraftName maps an old aircraft name to a new one. ReadMetaData is expected to
            // apply it to livery metadata, leave other names unchanged and return null for an
            // unknown key. The static entries are removed in finally.
            QOLPlugin.newAircraftName["OldJet"] = "NewJet";
            ModLoader.metaData["old"] = new LiveryMetaData { Aircraft = "OldJet" };
            ModLoader.metaData["other"] = new LiveryMetaData { Aircraft = "Other" };
            try
            {
                Assert.Equal("NewJet", ModLoader.ReadMetaData<LiveryMetaData>(default, "old")?.Aircraft);
                Assert.Equal("Other", ModLoader.ReadMetaData<LiveryMetaData>(default, "other")?.Aircraft);
                Assert.Null(ModLoader.ReadMetaData<LiveryMetaData>(default, "missing"));
            }
            finally
            {
                QOLPlugin.newAircraftName.Remove("OldJet");
                ModLoader.metaData.Remove("old");
                ModLoader.metaData.Remove("other");
            }
        }

        [Fact]
        public void Q53_EjectionSequenceLoadsZeroForThousand()
        {
            var aircraft = Make<Aircraft>();
            aircraft.definition = ScriptableObject.CreateInstance<AircraftDefinition>();
            aircraft.definition.jsonKey = "tarantula";
            // EjectionSequence is a private coroutine, and a single MoveNext runs it to its first
            // yield. By then the ejection delay is expected to be 0 and the force 500.
            var sequence = (IEnumerator)Call(aircraft, "EjectionSequence");
            sequence.MoveNext();
            Assert.Equal(0, aircraft.ejectionDelayMs);
            Assert.Equal(500, aircraft.ejectionForce);
            Destroy(aircraft);
        }

        /// <summary>
        /// Builds a config text with one section and one key, hands it to the fixture with the
        /// check and the patch class names, and reports whether the returned array has any
        /// elements. Q46 passes no class names and ignores the result.
        /// </summary>
        private bool Patched(string section, string key, bool value, Action check, params string[] classes) =>
            fixture.Patched($"[{section}]\n{key} = {value}\n", check, classes).Length > 0;
    }
}
