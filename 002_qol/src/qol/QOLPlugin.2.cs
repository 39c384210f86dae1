/*
 * Harmony patches and helpers that change game visuals, engine and rotor behaviour, and how saved
 * loadouts are loaded, all inside the plugin class. Some patch classes use a HarmonyPrepare method
 * to decide whether Harmony applies them: some ask PatchConfigRegistry for their config flag, some
 * return false outright, and some have no Prepare at all. Most patches reach private game fields
 * through reflection, AccessTools or Traverse. A prefix either changes the game method's inputs or
 * skips the method, and a postfix overwrites the visible result afterwards. The turbojet prefix
 * and postfix share a per-engine dictionary, so a throttle change lasts for only one FixedUpdate.
 * The loadout patch rebuilds a Loadout from saved keys by hardpoint index, using remap and adapter
 * configs keyed by the aircraft's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Steamworks;
using Mirage;
using UnityEngine.SceneManagement;
using System.IO;
using UnityEngine.UI;
using Mirage.Serialization;
using HarmonyLib;
using NuclearOption.SavedMission;
using qol.PatchConfig;
using UnityEngine.Rendering.Universal;

namespace qol
{
    public partial class QOLPlugin : BaseUnityPlugin
    {



        public partial class MoonBreaker
        {
            /// <summary>
            /// Lowers the level's sky haze and, when MoonBreaker is enabled, puts the first Mesh
            /// from the moon bundle into the moon object's MeshFilter. The haze write comes before
            /// the config check, so it takes effect even when the mesh swap is disabled.
            /// </summary>
            private static void ReplaceMoonMesh(LevelInfo __instance)
            {
                // Use reflection to get non-public skyAnimData field
                var skyAnimDataField = typeof(LevelInfo).GetField("skyAnimData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // The value is cast out of a boxed object, so changing hazeAmount on this local
                // does not reach the instance until the SetValue call below writes it back.
                var skyAnimData = (LevelInfo.SkyAnimData)skyAnimDataField.GetValue(__instance);

                // hazeAmount determines the brightness of the "glow" around the edge of the moon
                // the higher it is, the less bright the night skybox gets.

                skyAnimData.hazeAmount = 0.2f;

                // Save the modified struct
                skyAnimDataField.SetValue(__instance, skyAnimData);

                // moonObject is a public field, so no reflection is needed here, unlike for
                // skyAnimData.
                GameObject moonObject = __instance.moonObject;
                // Only the mesh replacement is gated by the MoonBreaker flag; the haze change
                // above has already been applied.
                if (PatchConfigRegistry.IsEnabled(typeof(MoonBreaker)))
                {
                    // Skip if already replaced
                    if (moonObject.GetComponent<MeshFilter>()?.mesh?.name?.Contains("ReplacedMoon") == true)
                    {
                        // The "ReplacedMoon" name is given to the mesh at the end of this method,
                        // so a second call on the same level returns here instead of loading the
                        // bundle again.
                        return;
                    }
                    // Attempt to find a replacement mesh from FBXMod asset bundles
                    string targetBundle = GetBundlePath("FBXMod.Moon.bundle");
                    // GetBundlePath turns the bundle file name into a path, and
                    // LoadFirstAssetFromBundle returns the first Mesh it finds there or null.
                    Mesh replacement = null;
                    replacement = QOLPlugin.LoadFirstAssetFromBundle<Mesh>(targetBundle, false);
                    // If no mesh could be loaded, the moon keeps its original mesh and nothing is
                    // logged.
                    if (replacement == null)
                    {
                        return;
                    }
                    // Try to get an existing MeshFilter first
                    var mf = moonObject.GetComponent<MeshFilter>();
                    // If the moon object has no MeshFilter, the loaded mesh is not used and the
                    // moon stays unchanged.
                    if (mf != null)
                    {
                        mf.mesh = replacement;
                        // The rename happens after assignment and is the marker checked by the
                        // early return above.
                        replacement.name = "ReplacedMoon";
                        QOLPlugin.logger.LogDebug($"Replaced moon mesh");
                    }
                }
            }
        }

        // Harmony patch for slime-colored navigation lights during Formation Lights mode
        // Allows formation lights to stay on all the time.
        [PatchConfig("Graphics", "slimelights", true, "Forces formation lights to stay on, regardless of navigation light state. Requires restart.")]
        [HarmonyPatch]
        public static class NavLightsPatch2
        {
            /// <summary>
            /// Harmony evaluates Prepare when it applies patches, so changing the slimelights flag
            /// later has no effect until restart, as the config description says.
            /// </summary>
            [HarmonyPrepare]
            private static bool Prepare()
            {
                // Apply this patch only when enabled in config
                return PatchConfigRegistry.IsEnabled(typeof(NavLightsPatch2));
            }
            /// <summary>
            /// Harmony patches the method returned here instead of one named in an attribute,
            /// because the target lives in a nested type of NavLights.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                // Picks the first nested type of NavLights whose name contains "NavLight" and
                // takes its Toggle(bool) overload.
                return AccessTools.Method(AccessTools.FirstInner(typeof(NavLights), t => t.Name.Contains("NavLight")), "Toggle", new Type[] { typeof(bool) });
            }

            // Prevent the light from turning off
            [HarmonyPrefix]
            public static bool Prefix_Toggle(object __instance, bool enabled)
            {

                // Reflection to access private fields

                var rendererField = AccessTools.Field(__instance.GetType(), "renderer");
                // The fields are looked up on the runtime type of the instance on every call, with
                // no caching.
                var litMaterialField = AccessTools.Field(__instance.GetType(), "litMaterial");
                // If any of these lookups fails, the null-conditional reads below yield null and
                // the matching step is skipped.
                var objectsField = AccessTools.Field(__instance.GetType(), "objects");

                // Renderer receiving the lit material; null if the field is missing or unset.
                Renderer renderer = (Renderer)rendererField?.GetValue(__instance);
                Material litMaterial = (Material)litMaterialField?.GetValue(__instance);
                // Objects whose active state follows the enabled argument.
                GameObject[] objects = (GameObject[])objectsField?.GetValue(__instance);

                // Only proceed if litMaterial is the slime material
                if (litMaterial != null && litMaterial.name.IndexOf("slime", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Replace renderer material with slime material
                    if (renderer != null)
                        renderer.material = litMaterial;

                    // Ensure objects are toggled correctly
                    if (objects != null)
                    {
                        // Each non-null object follows enabled, but the renderer keeps the lit
                        // material either way. A Toggle(false) call hides these objects while the
                        // light itself stays lit.
                        foreach (var obj in objects)
                        {
                            if (obj != null)
                                obj.SetActive(enabled);
                        }
                    }

                    // Returning false here means the original Toggle never runs, so its own
                    // material switch does not happen for slime lights.
                    return false; // Skip original method
                }

                // Not slime material — run original method to preserve regular nav lights behavior
                return true;
            }
        }






        /// <summary>
        /// This class has no Prepare method and no PatchConfig attribute, so no config flag turns
        /// it off.
        /// </summary>
        [HarmonyPatch(typeof(VaporEmitter))]
        [HarmonyPatch("Emit")]
        public static class VaporEmitter_SmoothAlpha
        {
            /// <summary>
            /// alpha is taken by ref, so the original Emit receives the changed value.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(VaporEmitter __instance, ref float alpha, float airspeed, Vector3 velocity, float altitude)
            {
                // Amplify the alpha before it's used
                alpha *= 2f;
                // Worked example: an alpha of 30 becomes 60, an alpha of 50 doubles to 100 and is
                // clamped to 90, and an alpha of -60 becomes -90.
                alpha = Mathf.Clamp(alpha, -90f, 90f); // Optional: keep it in a valid range
            }

            /// <summary>
            /// Runs after Emit and rewrites the particle start alpha so the vapour fades in
            /// gradually instead of appearing at full opacity.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(VaporEmitter __instance, float alpha, float airspeed, Vector3 velocity, float altitude)
            {
                // Emitters with the private contrail flag set are left exactly as Emit produced
                // them.
                if (Traverse.Create(__instance).Field("contrail").GetValue<bool>())
                    return;

                // The threshold depends on airspeed through the emitter's curve, so the fade
                // starts at a different alpha at each speed.
                float threshold = __instance.alphaThresholdVelocity.Evaluate(airspeed);
                // The fade ramps over 10 units above the threshold. With a threshold of 20, an
                // |alpha| of 25 gives 0.5, 30 or more gives 1, and 20 or less gives 0.
                float alphaInterp = Mathf.Clamp01((Mathf.Abs(alpha) - threshold) / 10f);

                // MainModule is a handle onto the particle system, so assigning startColor through
                // this copy updates the system itself.
                var main = __instance.particles.main;
                var gradient = main.startColor;

                // Only the single-colour mode is handled; gradient and random-colour modes keep
                // whatever Emit set.
                if (gradient.mode == ParticleSystemGradientMode.Color)
                {
                    Color c = gradient.color;
                    // alphaInterp 0 gives a fully transparent start colour, and 1 gives the
                    // emitter's configured opacity.
                    c.a = Mathf.Lerp(0f, __instance.opacity, alphaInterp);
                    main.startColor = c;
                }
            }
        }






        // TURBOJET
        [HarmonyPatch(typeof(Turbojet))]
        public static class Turbojet_SplitThrottle_Patch
        {
            /// <summary>
            /// HarmonyPrepare on this class decides whether Harmony applies the FixedUpdate prefix
            /// and postfix below.
            /// </summary>
            [HarmonyPrepare]
            private static bool Prepare()
            {
                // Returning false tells Harmony to skip this class's FixedUpdate patches entirely.
                return false;
            }
            // Store engine-specific settings: key is GameObject name substring, value is (splitThrust, maxModifier)
            public static Dictionary<string, (float splitThrust, float maxModifier)> EngineSettings = new Dictionary<string, (float, float)>();

            // Configure settings for engines by flexible name pattern
            public static void ConfigureEngineByPattern(string namePattern, float splitThrust, float maxModifier = 0.5f)
            {
                // Patterns are stored lowercase to match the lowercased GameObject name in the
                // prefix. A repeated pattern overwrites the earlier entry, and only maxModifier is
                // clamped to 0..1; splitThrust keeps any value, including negatives.
                string lNamePattern = namePattern.ToLower();
                EngineSettings[lNamePattern] = (splitThrust, Mathf.Clamp(maxModifier, 0f, 1f));
            }

            // Static dictionary to store original throttle values for each Turbojet instance
            private static Dictionary<Turbojet, float> originalThrottles = new Dictionary<Turbojet, float>();

            // Prefix patch to modify the throttle value before FixedUpdate processes it
            [HarmonyPatch("FixedUpdate")]
            [HarmonyPrefix]
            public static void FixedUpdate_Prefix(Turbojet __instance)
            {
                // The lowercase name is compared with substring matching, so the pattern
                // "engine_l" matches "F45_Engine_L(Clone)".
                string instanceName = __instance.gameObject.name.ToLower();

                // Default to no modifications unless a pattern matches
                var defaultSettings = (splitThrust: 0f, maxModifier: 0.5f);
                // Stays false when no pattern matches, so unlisted engines are left alone.
                bool matched = false;

                // The first key contained in the name wins. When several patterns match one name,
                // the dictionary's enumeration order decides which one is used.
                foreach (var kvp in EngineSettings)
                {
                    if (instanceName.Contains(kvp.Key))
                    {
                        defaultSettings = kvp.Value;
                        matched = true;
                        break; // Found a matching pattern, no need to check further patterns
                    }
                }

                // If no match found or splitThrust effectively zero, skip modification
                if (!matched || Mathf.Abs(defaultSettings.splitThrust) < 0.01f)
                    return;

                // Get controlInputs via reflection
                var controlInputsField = AccessTools.Field(typeof(Turbojet), "controlInputs");
                // A missing field or a null ControlInputs exits before anything is stored, so the
                // postfix then finds no entry and does nothing.
                if (controlInputsField == null)
                    return;

                // ControlInputs is read by reference, so changing its throttle here is what
                // FixedUpdate will then see.
                var controlInputs = controlInputsField.GetValue(__instance) as ControlInputs;
                if (controlInputs == null)
                    return;

                // Calculate modifier bounded by maxModifier, using yaw sign and splitThrust
                float modifier = -controlInputs.yaw * defaultSettings.splitThrust * defaultSettings.maxModifier;
                // Worked example: yaw 0.5, splitThrust 1 and maxModifier 0.5 give -0.25. Yaw -1
                // with splitThrust 2 gives 1.0, which is clamped to 0.5. The sign of splitThrust
                // decides which yaw direction cuts this engine.
                modifier = Mathf.Clamp(modifier, -defaultSettings.maxModifier, defaultSettings.maxModifier);

                // Adjust and clamp throttle
                float oldThrottle = controlInputs.throttle;
                // Continuing the example, a throttle of 0.8 becomes 0.8 × 0.75 = 0.6, or 0.8 × 1.5
                // = 1.2, which Clamp01 limits to 1.
                controlInputs.throttle = Mathf.Clamp01(oldThrottle * (1f + modifier));

                // The unmodified throttle is stored per engine so the postfix can put it back once
                // FixedUpdate has used the changed value.
                originalThrottles[__instance] = oldThrottle;
            }

            // Postfix patch to restore the original throttle value after FixedUpdate completes
            [HarmonyPatch("FixedUpdate")]
            [HarmonyPostfix]
            public static void FixedUpdate_Postfix(Turbojet __instance)
            {
                // Only engines that the prefix actually modified have an entry, so all other
                // engines pass through untouched.
                if (originalThrottles.TryGetValue(__instance, out float originalThrottle))
                {
                    // The field is looked up again here instead of being shared with the prefix.
                    var controlInputsField = AccessTools.Field(typeof(Turbojet), "controlInputs");
                    if (controlInputsField != null)
                    {
                        var controlInputs = controlInputsField.GetValue(__instance) as ControlInputs;
                        if (controlInputs != null)
                        {
                            // Restoring the throttle stops the change from compounding across
                            // frames, because each prefix otherwise would multiply an already
                            // modified value.
                            controlInputs.throttle = originalThrottle;
                        }
                    }
                    // The entry is removed even if the restore could not happen, so the dictionary
                    // does not hold on to engine instances between frames.
                    originalThrottles.Remove(__instance);
                }
            }
            /// <summary>
            /// Separate patch class on JetNozzle.Thrust that drives blend shape 0 of the nozzle's
            /// SkinnedMeshRenderer from the thrust ratio.
            /// </summary>
            [HarmonyPatch(typeof(JetNozzle), "Thrust")]
            private static class JetNozzleBlendShapes
            {
                /// <summary>
                /// Works only when the nozzle GameObject itself carries the SkinnedMeshRenderer;
                /// GetComponent does not search children.
                /// </summary>
                static void Postfix(JetNozzle __instance, float thrustAmount, float rpmRatio, float thrustRatio, float throttle, bool allowAfterburner)
                {
                    SkinnedMeshRenderer smr = __instance?.GetComponent<SkinnedMeshRenderer>();
                    if (smr == null)
                        return;

                    // Blend shape weights run 0 to 100, so a thrust ratio of 0.6 targets a weight
                    // of 60.
                    float desiredWeight = thrustRatio * 100f;
                    float currentWeight = smr.GetBlendShapeWeight(0);

                    if (throttle > 0.9f && allowAfterburner)
                    {
                        // With this value fixed at 1, Lerp returns its end value of 0, so full
                        // throttle with afterburner allowed targets a weight of 0.
                        float timeSinceAfterburner = 1.0f;
                        desiredWeight = Mathf.Lerp(thrustRatio * 100f, 0f, timeSinceAfterburner);
                    }

                    // The weight moves by at most 1 per Thrust call. From 40 toward 60 it goes to
                    // 41, from 59.5 it lands on 60, and from 80 toward 0 it goes to 79, so the
                    // speed depends on how often Thrust is called.
                    float newWeight = currentWeight < desiredWeight
                        ? Mathf.Min(currentWeight + 1f, desiredWeight)
                        : Mathf.Max(currentWeight - 1f, desiredWeight);

                    // Only blend shape index 0 is driven; other shapes on the mesh are untouched.
                    smr.SetBlendShapeWeight(0, newWeight);
                }
            }
        }

        /// <summary>
        /// Patch that would halve the loss passed to Turbojet.SetParasiticLoss.
        /// </summary>
        [HarmonyPatch(typeof(Turbojet))]
        [HarmonyPatch("SetParasiticLoss")]
        public static class ParasiticLossPatch
        {
            /// <summary>
            /// HarmonyPrepare decides whether Harmony applies this prefix.
            /// </summary>
            [HarmonyPrepare]
            private static bool Prepare()
            {
                // Returning false means Harmony does not apply this class's prefix.
                return false;
            }
            // Prefix patch to modify loss directly
            private static bool Prefix(ref float loss)
            {
                // Because loss is passed by ref, the original receives the halved value; 0.4
                // becomes 0.2.
                loss *= 0.5f;  // Reduce parasitic loss to 50%

                // The original still runs, now using the reduced value.
                return true;  // Allow original method to proceed
            }
        }

        /// <summary>
        /// Patches the RotorShaft method named RotorShaft_OnSpawnedInPosition, gated by the
        /// neutralFold config flag.
        /// </summary>
        [HarmonyPatch(typeof(RotorShaft), "RotorShaft_OnSpawnedInPosition")]
        [PatchConfig("Misc", "neutralFold", true, "Prevent neutral aircraft from deploying foldables, such as rotors. Requires game restart.")]
        public static class RotorShaftPatche
        {
            /// <summary>
            /// Evaluated when patches are applied, which is why the config description asks for a
            /// restart.
            /// </summary>
            [HarmonyPrepare]
            private static bool Prepare()
            {
                // Only apply this patch if neutrally deploy patch is enabled
                return PatchConfigRegistry.IsEnabled(typeof(RotorShaftPatche));
            }

            /// <summary>
            /// Decides per rotor shaft whether the original spawn handler may run.
            /// </summary>
            [HarmonyPrefix]
            private static bool PreventUnfoldForNeutral(RotorShaft __instance)
            {
                // The aircraft is read from the shaft's public field.
                Aircraft aircraft = __instance.aircraft;
                // A shaft with no aircraft is not judged, and the original runs unchanged.
                if (aircraft == null) return true;

                // If NetworkHQ is null, this aircraft needs someone to assume control
                if (aircraft.NetworkHQ == null)
                {
                    // Skipping the original leaves the foldables in whatever state they had before
                    // this handler ran.
                    return false; // Skip original method
                }

                // Aircraft that belong to an HQ keep the unmodified behaviour.
                return true; // Allow original method to run
            }
        }

        /// <summary>
        /// Postfix on ControlSurface.UpdateJobFields that turns a canard child toward the
        /// aircraft's angle of attack. It has no Prepare or config gate.
        /// </summary>
        [HarmonyPatch(typeof(ControlSurface))]
        [HarmonyPatch("UpdateJobFields")]
        class CanardTest
        {
            /// <summary>
            /// Runs after every UpdateJobFields call, so the canard moves a little each time the
            /// control surface updates.
            /// </summary>
            [HarmonyPostfix]
            static void Postfix(ControlSurface __instance)
            {
                // The name check is case-sensitive, so only names containing lowercase "canard"
                // are handled.
                if (!__instance.gameObject.name.Contains("canard"))
                    return;

                // Traverse reads the surface's private aircraft field and casts it.
                Aircraft aircraft = (Aircraft)Traverse.Create(__instance).Field("aircraft").GetValue();
                // Without an aircraft there is no velocity to measure, so the canard is left as it
                // is.
                if (aircraft == null) return;

                // Skip if aircraft is on the ground
                if (aircraft.radarAlt < 2f) return;

                // 1. Get velocity in world space and transform to local space of the aircraft (cockpit)
                Vector3 velocity = aircraft.cockpit.rb.velocity;
                // In the cockpit's local frame y points up and z points forward, which is what the
                // angle below relies on.
                Vector3 localVelocity = aircraft.cockpit.transform.InverseTransformDirection(velocity);

                // 2. Compute angle of attack (AoA) in degrees
                float aoaRad = Mathf.Atan2(-localVelocity.y, localVelocity.z);
                // Air arriving from below gives a positive angle. A local velocity of (0, -10,
                // 100) gives atan2(10, 100) ≈ 5.7°, and the 0.9 scale below turns that into about
                // 5.1°.
                float aoaDeg = Mathf.Clamp(aoaRad * Mathf.Rad2Deg, -50f, 50f);

                // 3. Apply a fixed scale factor to de-line VDI
                aoaDeg *= 0.9f;


                // 5. Find and animate the canard child
                Transform canard = __instance.transform.Find("New Game Object");
                // The canard is found as a direct child named "New Game Object"; if there is none,
                // the surface is left alone.
                if (canard == null) return;

                // eulerAngles returns 0 to 360, so 350 stands for -10.
                float currentPitch = canard.localRotation.eulerAngles.x;
                // The shift maps 350 to -10, so the clamp and the difference below work on signed
                // angles.
                if (currentPitch > 180f) currentPitch -= 360f; // Normalize to [-180, 180]

                // Clamp target pitch as well
                currentPitch = Mathf.Clamp(currentPitch, -50f, 50f);

                // Limits movement to 1° per call. From -10 toward a target of 5.1, the canard
                // steps to -9.
                float deltaPitch = Mathf.Clamp(aoaDeg - currentPitch, -1.0f, 1.0f);
                // The rotation is rebuilt from pitch alone, so any local yaw or roll on the child
                // is reset to zero.
                canard.localRotation = Quaternion.Euler(currentPitch + deltaPitch, 0f, 0f);
            }
        }


        [HarmonyPatch(typeof(RotorShaft))]
        [HarmonyPatch("Awake")]
        public static class RotorShaft_Awake_Patch
        {
            /// <summary>
            /// HarmonyPrepare decides whether Harmony applies the Awake prefix below.
            /// </summary>
            [HarmonyPrepare]
            private static bool Prepare()
            {
                // Returning false means Harmony does not apply this class's Awake prefix.
                return false;
            }
            // Cache reflection metadata for private fields
            private static FieldInfo rotorsField;
            /// <summary>
            /// Each FieldInfo and MethodInfo here stays null if its lookup in the static
            /// constructor fails, and every use below checks for null first.
            /// </summary>
            private static FieldInfo unfoldedField;
            private static FieldInfo startupProgressField;
            private static FieldInfo aircraftField;
            private static FieldInfo unitPartField;
            private static FieldInfo rotorHingesField;
            private static MethodInfo unfoldRotorsMethod;
            private static Type rotorHingeType;
            private static FieldInfo hingeHingeField;
            private static FieldInfo hingeFoldAngleField;
            private static FieldInfo hingeFoldSpeedField;
            private static FieldInfo hingeFoldAmountField;
            private static MethodInfo hingeInitializeMethod;
            private static MethodInfo hingeUnfoldMethod;

            /// <summary>
            /// Resolves all the reflection handles once. Fields and methods are searched both
            /// public and non-public on instances.
            /// </summary>
            static RotorShaft_Awake_Patch()
            {
                Type rotorShaftType = typeof(RotorShaft);

                // Get fields with flexible BindingFlags
                rotorsField = rotorShaftType.GetField("rotors", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                // Lookups are by exact member name on RotorShaft.
                unfoldedField = rotorShaftType.GetField("unfolded", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                startupProgressField = rotorShaftType.GetField("startupProgress", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                aircraftField = rotorShaftType.GetField("aircraft", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                unitPartField = rotorShaftType.GetField("unitPart", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                rotorHingesField = rotorShaftType.GetField("rotorHinges", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                unfoldRotorsMethod = rotorShaftType.GetMethod("UnfoldRotors", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

                // Get nested type and its fields/methods with flexible BindingFlags
                rotorHingeType = rotorShaftType.GetNestedType("RotorHinge", BindingFlags.NonPublic);
                // The hinge members can only be resolved once the nested type itself is known.
                if (rotorHingeType != null)
                {
                    hingeHingeField = rotorHingeType.GetField("hinge", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    hingeFoldAngleField = rotorHingeType.GetField("foldAngle", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    hingeFoldSpeedField = rotorHingeType.GetField("foldSpeed", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    hingeFoldAmountField = rotorHingeType.GetField("foldAmount", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    hingeInitializeMethod = rotorHingeType.GetMethod("Initialize", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    hingeUnfoldMethod = rotorHingeType.GetMethod("Unfold", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                }
                else
                {
                    // Without the nested type every hinge handle stays null, so hinge
                    // initialisation is skipped or does nothing.
                    Debug.LogError("[RotorShaft Patch] Could not find RotorHinge nested type!");
                }
            }

            /// <summary>
            /// Replaces Awake only for shafts with no SwashRotor entries, setting up fold state and
            /// hinges by hand. Shafts with rotors run the original Awake.
            /// </summary>
            public static bool Prefix(RotorShaft __instance)
            {
                try
                {
                    // Get the rotors field
                    SwashRotor[] rotors = rotorsField?.GetValue(__instance) as SwashRotor[];

                    // If no rotors (Syyrax F-577A case), initialize hinges manually
                    if (rotors == null || rotors.Length == 0)
                    {
                        // Logs which GameObject takes the hinge-only path.
                        Debug.LogWarning($"[RotorShaft Patch] Initializing as hinge-only system on {__instance.gameObject.name}");

                        // Initialize rotors array as empty (will be created by VRotor.Initialize if needed)
                        rotorsField?.SetValue(__instance, new SwashRotor[0]);

                        // Get references
                        Aircraft aircraft = aircraftField?.GetValue(__instance) as Aircraft;
                        // The value read here is not kept.
                        unitPartField?.GetValue(__instance);
                        // Read as Array because the element type is the non-public nested hinge
                        // type.
                        Array rotorHinges = rotorHingesField?.GetValue(__instance) as Array;

                        // Check unfold state and set appropriately
                        if (aircraft != null)
                        {
                            // Worked example: with a spawn offset height of 2, a radar altitude
                            // above 3 counts as airborne.
                            if (aircraft.radarAlt > aircraft.definition.spawnOffset.y + 1f)
                            {
                                // Airborne - start unfolded
                                unfoldedField?.SetValue(__instance, true);
                                // A progress of 1 marks startup as complete for an airborne spawn.
                                startupProgressField?.SetValue(__instance, 1f);

                                // Initialize hinges to unfolded state
                                if (rotorHinges != null && rotorHingeType != null)
                                {
                                    // A fold amount of 0 is paired with the unfolded state and 1
                                    // with the folded state.
                                    InitializeHinges(rotorHinges, 0f);
                                }
                            }
                            else
                            {
                                // On ground - start folded
                                unfoldedField?.SetValue(__instance, false);
                                // Progress starts at 0 for a grounded spawn.
                                startupProgressField?.SetValue(__instance, 0f);

                                if (rotorHinges != null && rotorHingeType != null)
                                {
                                    // Hinges start fully folded on the ground, before the unfold
                                    // call below.
                                    InitializeHinges(rotorHinges, 1f);
                                }

                                // Start unfolding
                                if (unfoldRotorsMethod != null)
                                {
                                    // UnfoldRotors is invoked with no arguments.
                                    unfoldRotorsMethod.Invoke(__instance, null);
                                }
                            }
                        }

                        // Start a coroutine that will skip through the required 3 frames
                        __instance.gameObject.AddComponent<RotorShaftSkipper>().Initialize(__instance);

                        // Skip the original method
                        return false;
                    }

                    // Has rotors - let original method run
                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception on the hinge-only path is logged, and the original Awake then
                    // runs, even if some fields were already written above.
                    Debug.LogError($"[RotorShaft Patch] Error in prefix patch: {ex}");
                    // Returning true lets the original Awake run after the logged failure.
                    return true;
                }
            }

            /// <summary>
            /// Calls each hinge's own Initialize(foldSpeed, foldAmount) through reflection. It
            /// falls back to setting fields by hand for all hinges when the method is missing, or
            /// for one hinge when its call throws.
            /// </summary>
            private static void InitializeHinges(Array rotorHinges, float foldAmount)
            {
                if (hingeInitializeMethod == null)
                {
                    // Logged once per call when the Initialize method could not be resolved.
                    Debug.LogWarning("[RotorShaft Patch] hingeInitializeMethod not found, using manual initialization");
                    // The whole array goes to the manual path, which draws its own fold speed.
                    ManualInitializeHinges(rotorHinges, foldAmount);
                    return;
                }

                // One random speed from 0.8 to 1.2 is shared by every hinge in this call.
                float foldSpeed = UnityEngine.Random.Range(0.8f, 1.2f);

                foreach (var hinge in rotorHinges)
                {
                    try
                    {
                        // Call Initialize via reflection
                        hingeInitializeMethod.Invoke(hinge, new object[] { foldSpeed, foldAmount });
                    }
                    catch (Exception ex)
                    {
                        // Only the failing hinge is handed to the manual path, wrapped in a
                        // one-element array; the others keep their successful Initialize.
                        Debug.LogError($"[RotorShaft Patch] Error calling Initialize on hinge: {ex}");
                        // Fallback: manually set fields
                        ManualInitializeHinges(new[] { hinge }, foldAmount);
                    }
                }
            }

            /// <summary>
            /// Writes fold speed and fold amount straight into each hinge. It then sets the hinge
            /// transform to foldAngle scaled by the fold amount.
            /// </summary>
            private static void ManualInitializeHinges(Array rotorHinges, float foldAmount)
            {
                // Draws its own speed, so hinges set up here can get a different speed than those
                // set up through Initialize.
                float foldSpeed = UnityEngine.Random.Range(0.8f, 1.2f);

                foreach (var hinge in rotorHinges)
                {
                    try
                    {
                        // Set fields directly
                        hingeFoldSpeedField?.SetValue(hinge, foldSpeed);
                        // Missing field handles make these writes no-ops without throwing.
                        hingeFoldAmountField?.SetValue(hinge, foldAmount);

                        // Apply the rotation manually
                        Transform hingeTransform = hingeHingeField?.GetValue(hinge) as Transform;
                        // A boxed Vector3 unboxes through the nullable cast, and a missing field
                        // gives null.
                        Vector3? foldAngle = hingeFoldAngleField?.GetValue(hinge) as Vector3?;

                        // With no hinge Transform there is nothing to rotate, but the fields above
                        // are already set.
                        if (hingeTransform != null)
                        {
                            // A missing fold angle falls back to zero, which leaves the hinge at
                            // its rest rotation.
                            Vector3 angle = foldAngle ?? Vector3.zero;
                            // Worked example: a foldAngle of (0, 0, 90) with foldAmount 1 gives
                            // (0, 0, 90); with 0 it gives zero; values outside 0..1 are clamped
                            // first.
                            hingeTransform.localEulerAngles = angle * Mathf.Clamp01(foldAmount);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged per hinge, and the loop moves on to the next one.
                        Debug.LogError($"[RotorShaft Patch] Error in manual hinge initialization: {ex}");
                    }
                }
            }
        }


        /// <summary>
        /// Replaces SavedLoadout.CreateLoadout(WeaponManager). Each saved key is resolved to a
        /// WeaponMount for the hardpoint with the same index, after remaps and before the adapter
        /// pass.
        /// </summary>
        [HarmonyPatch(typeof(SavedLoadout), "CreateLoadout", new Type[] { typeof(WeaponManager) })]
        public static class SavedLoadout_CreateLoadout_Patch
        {
            // Returns false after setting __result on every path except a null WeaponManager.
            [HarmonyPrefix]
            public static bool Prefix(SavedLoadout __instance, WeaponManager weaponManager, ref Loadout __result)
            {
                // Only a missing WeaponManager hands control back to the original method.
                if (weaponManager == null)
                {
                    // The original method then builds the loadout itself.
                    logger.LogWarning("[LoadoutPatch] WeaponManager is null, falling back to original");
                    return true; // Run original method as fallback
                }

                // The cleaned aircraft name is the key for both the remap and the adapter configs
                // below.
                string aircraftName = GetAircraftName(weaponManager);
                // Starts from an empty weapon list, which is returned as is on the early exits
                // below.
                Loadout loadout = new Loadout();
                loadout.weapons = new List<WeaponMount>();

                // Get the saved weapon keys from Selected
                var selectedKeys = __instance.Selected;
                // An empty or null selection yields an empty loadout instead of running the
                // original.
                if (selectedKeys == null || selectedKeys.Count == 0)
                {
                    logger.LogDebug($"[LoadoutPatch] {aircraftName}: No selected weapons in saved loadout");
                    __result = loadout;
                    return false;
                }

                // Get hardpoint sets from WeaponManager
                HardpointSet[] hardpointSets = weaponManager.hardpointSets;
                // A null hardpoint array also yields an empty loadout.
                if (hardpointSets == null)
                {
                    logger.LogWarning($"[LoadoutPatch] {aircraftName}: No hardpoint sets on WeaponManager");
                    __result = loadout;
                    return false;
                }

                // Build the loadout by resolving each key to a WeaponMount
                for (int i = 0; i < selectedKeys.Count; i++)
                {
                    // Position i in the saved selection is treated as hardpoint index i
                    // throughout.
                    string weaponKey = selectedKeys[i].Key;

                    // Handle empty keys
                    if (string.IsNullOrEmpty(weaponKey))
                    {
                        // A null entry keeps the slot, so later weapons stay on their own
                        // hardpoint index.
                        loadout.weapons.Add(null);
                        continue;
                    }

                    // Check for loadout remapping first
                    if (qol.HarmonyPatches.Configs.LoadoutRemapConfigs.TryGetRemappedKey(aircraftName, i, weaponKey, out string remappedKey))
                    {
                        // A true result with a null key clears the slot; a true result with a key
                        // swaps the key; a false result keeps the saved key.
                        if (remappedKey == null)
                        {
                            // Explicitly remapped to empty
                            logger.LogDebug($"[LoadoutPatch] {aircraftName} hardpoint {i}: '{weaponKey}' remapped to empty slot");
                            loadout.weapons.Add(null);
                            continue;
                        }
                        else
                        {
                            logger.LogDebug($"[LoadoutPatch] {aircraftName} hardpoint {i}: '{weaponKey}' remapped to '{remappedKey}'");
                            // The remapped key then goes through the same lookup as an unmapped
                            // key.
                            weaponKey = remappedKey;
                        }
                    }

                    // Try to get weapon from hardpoint options first, then fall back to Encyclopedia
                    WeaponMount weapon = TryGetWeaponMount(weaponManager, hardpointSets, i, weaponKey, aircraftName);

                    // A failed lookup adds null, again keeping slot positions aligned.
                    loadout.weapons.Add(weapon);
                }

                // Apply legacy adapter transformation for vanilla saves on modded aircraft
                List<WeaponMount> adapted = qol.HarmonyPatches.Configs.LoadoutAdapterConfigs.AdaptLoadout(
                    aircraftName, loadout.weapons,
                    key => TryEncyclopediaLookup(key));
                // AdaptLoadout gets the encyclopedia lookup to resolve any keys it needs. A null
                // result means the built list is kept as is.
                if (adapted != null)
                {
                    // The count in this log is still the pre-adaptation count, because the list is
                    // replaced on the next line.
                    logger.LogInfo($"[LoadoutPatch] {aircraftName}: Adapted vanilla {loadout.weapons.Count}-slot loadout to modded {adapted.Count}-slot:");
                    // The adapted list replaces the built one.
                    loadout.weapons = adapted;
                }
                else
                {
                    logger.LogInfo($"[LoadoutPatch] {aircraftName}: Built loadout with {loadout.weapons.Count} weapons (no adaptation needed):");
                }
                for (int i = 0; i < loadout.weapons.Count; i++)
                {
                    var w = loadout.weapons[i];
                    // Each slot is logged by Unity object name, or "null" for an empty slot.
                    logger.LogInfo($"[LoadoutPatch]   [{i}] = {(w != null ? (w as UnityEngine.Object).name : "null")}");
                }
                __result = loadout;
                // The original CreateLoadout is skipped, so the loadout built here is the one the
                // game uses.
                return false; // Skip original method
            }

            // Tries in order: an exact name match among this hardpoint's options, the game-wide
            // encyclopedia, then the first non-null option. Worked example: key "X" found in
            // neither place with options [null, A] returns A with a warning. An index past the
            // hardpoint array can only be resolved through the encyclopedia.
            private static WeaponMount TryGetWeaponMount(WeaponManager manager, HardpointSet[] hardpointSets,
                int index, string weaponKey, string aircraftName)
            {
                // Strategy 1: Check if the weapon key matches a weapon in the hardpoint's weaponOptions
                if (index < hardpointSets.Length)
                {
                    HardpointSet hardpoint = hardpointSets[index];
                    if (hardpoint != null && hardpoint.weaponOptions != null && hardpoint.weaponOptions.Count > 0)
                    {
                        foreach (WeaponMount option in hardpoint.weaponOptions)
                        {
                            // The comparison is an exact, case-sensitive match against the
                            // WeaponMount object name.
                            if (option != null && option.name == weaponKey)
                            {
                                logger.LogDebug($"[LoadoutPatch] {aircraftName} hardpoint {index}: Found '{weaponKey}' in weaponOptions");
                                // An option matching the key is returned without touching the
                                // encyclopedia.
                                return option;
                            }
                        }
                    }
                }

                // Strategy 2: Use static Encyclopedia lookup (searches all weapons in the game)
                WeaponMount encyclopediaMount = TryEncyclopediaLookup(weaponKey);
                if (encyclopediaMount != null)
                {
                    logger.LogDebug($"[LoadoutPatch] {aircraftName} hardpoint {index}: Found '{weaponKey}' via Encyclopedia fallback");
                    // An encyclopedia hit is used even if that weapon is not among this
                    // hardpoint's options.
                    return encyclopediaMount;
                }

                // Strategy 3: If still not found, use the first available weapon option as fallback
                // This handles cases like the AiStandAloneHardpoints patch where weapons can be swapped
                if (index < hardpointSets.Length)
                {
                    // The fallback applies only when a hardpoint exists at this index.
                    HardpointSet hardpoint = hardpointSets[index];
                    if (hardpoint?.weaponOptions != null && hardpoint.weaponOptions.Count > 0)
                    {
                        foreach (WeaponMount option in hardpoint.weaponOptions)
                        {
                            if (option != null)
                            {
                                logger.LogWarning($"[LoadoutPatch] {aircraftName} hardpoint {index}: '{weaponKey}' not found, using fallback '{option.name}'");
                                // Returns the first non-null option, so the slot gets some weapon
                                // that the hardpoint supports instead of staying empty.
                                return option;
                            }
                        }
                        // Reached when the option list exists but every entry is null.
                        logger.LogWarning($"[LoadoutPatch] {aircraftName} hardpoint {index}: '{weaponKey}' not found, weaponOptions has {hardpoint.weaponOptions.Count} entries but all null");
                    }
                    else
                    {
                        // Reached when the hardpoint exists but offers no options.
                        logger.LogWarning($"[LoadoutPatch] {aircraftName} hardpoint {index}: '{weaponKey}' not found, weaponOptions is null or empty");
                    }
                }

                // Strategy 4: Nothing worked, return null
                logger.LogWarning($"[LoadoutPatch] {aircraftName} hardpoint {index}: Failed to find weapon '{weaponKey}' (not in options, Encyclopedia, or fallback)");
                // The caller adds this null to the list, leaving the slot empty.
                return null;
            }

            // Wrapper around Encyclopedia.WeaponLookup dictionary
            private static WeaponMount TryEncyclopediaLookup(string weaponKey)
            {
                // Looks for a static WeaponLookup field first and then a property, and reads it as
                // Dictionary<string, WeaponMount>. A different type, a missing key or any
                // exception gives null. The reflection is repeated on every call.
                try
                {
                    // Get the static WeaponLookup field/property via reflection
                    var lookupField = typeof(Encyclopedia).GetField("WeaponLookup",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                    // No field with that name means the property form is tried.
                    if (lookupField == null)
                    {
                        // Try as property instead
                        var lookupProp = typeof(Encyclopedia).GetProperty("WeaponLookup",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                        if (lookupProp != null)
                        {
                            // The static property is read with a null target.
                            var lookup = lookupProp.GetValue(null) as Dictionary<string, WeaponMount>;
                            if (lookup != null && lookup.TryGetValue(weaponKey, out WeaponMount result))
                            {
                                return result;
                            }
                        }
                        // Neither a field nor a usable property gives null.
                        return null;
                    }

                    // A field that is not of this dictionary type gives null here.
                    var lookupDict = lookupField.GetValue(null) as Dictionary<string, WeaponMount>;
                    if (lookupDict != null && lookupDict.TryGetValue(weaponKey, out WeaponMount weapon))
                    {
                        return weapon;
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, and the method falls through to return
                    // null.
                    logger.LogError($"[LoadoutPatch] Error accessing Encyclopedia.WeaponLookup: {ex.Message}");
                }
                return null;
            }

            // Works out a name for config lookups in three tiers: the manager's aircraft field,
            // then an Aircraft found up the hierarchy, then the manager's own name. "(Clone)" is
            // removed in each case, so "Jet1(Clone)" becomes "Jet1".
            private static string GetAircraftName(WeaponManager manager)
            {
                // Try to get aircraft from the manager's reference
                Aircraft aircraft = typeof(WeaponManager).GetField("aircraft",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(manager) as Aircraft;

                if (aircraft != null)
                {
                    // Removing the clone suffix makes instantiated aircraft match config entries
                    // written for the prefab name.
                    return aircraft.name?.Replace("(Clone)", "").Trim() ?? "Unknown";
                }

                // Fallback: search up hierarchy
                aircraft = manager.GetComponentInParent<Aircraft>();
                if (aircraft != null)
                {
                    return aircraft.name?.Replace("(Clone)", "").Trim() ?? "Unknown";
                }

                // This last tier uses the WeaponManager object's name, so config entries would
                // have to use that name to match.
                return manager.name?.Replace("(Clone)", "").Trim() ?? "Unknown";
            }
        }

        // Combined trace patch: Awake/OnStartServer/OnStartClient
        [HarmonyPatch(typeof(Aircraft))]
        public static partial class Aircraft_Loadout_Trace_Patch
        {
            /// <summary>
            /// Each hook passes a stage label to LogLoadoutState. The PRE and POST pairs around
            /// OnStartServer and OnStartClient show what each of those calls changed in the
            /// loadout.
            /// </summary>
            [HarmonyPatch("Awake")]
            [HarmonyPostfix]
            public static void AwakePostfix(Aircraft __instance)
            {
                // Awake gets a postfix only, recording the state right after the aircraft's own
                // setup.
                LogLoadoutState(__instance, "Awake");
            }

            [HarmonyPatch("OnStartServer")]
            [HarmonyPrefix]
            public static void OnStartServerPrefix(Aircraft __instance)
            {
                // Logged before the server start logic runs.
                LogLoadoutState(__instance, "OnStartServer-PRE");
            }

            [HarmonyPatch("OnStartServer")]
            [HarmonyPostfix]
            public static void OnStartServerPostfix(Aircraft __instance)
            {
                // Logged after the server start logic, so a difference from the PRE entry shows
                // what OnStartServer changed.
                LogLoadoutState(__instance, "OnStartServer-POST");
            }

            [HarmonyPatch("OnStartClient")]
            [HarmonyPrefix]
            public static void OnStartClientPrefix(Aircraft __instance)
            {
                // Logged before the client start logic runs.
                LogLoadoutState(__instance, "OnStartClient-PRE");
            }

            [HarmonyPatch("OnStartClient")]
            [HarmonyPostfix]
            public static void OnStartClientPostfix(Aircraft __instance)
            {
                // Logged after the client start logic, so it can be compared with the PRE entry
                // for OnStartClient.
                LogLoadoutState(__instance, "OnStartClient-POST");
            }
        }
    }
}
