/*
 * Harmony patches, declared inside the partial QOLPlugin, that change how the game behaves and
 * looks. They cover HUD and map canvases, map colors, laser-guided weapon display, jamming visuals
 * and jamming pods, ship names, IR signatures, turret stowing, landing craft AI, the mission
 * editor spawn preview and bloom lighting. Most classes either gate themselves with a
 * HarmonyPrepare method or reach private game members through cached FieldInfo or MethodInfo
 * lookups and Harmony's Traverse. A HarmonyPrepare method gets its answer from
 * PatchConfigRegistry.IsEnabled or from a constant false, and Harmony then patches or skips the
 * whole class. LaserGuidedWeaponPatch carries one WeaponInfo from its prefix to its postfix in
 * static fields. LandingCraftAI_Fix_Patch keeps per-craft dictionaries that its Update postfix
 * fills and its ReturnToShip postfix reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Mirage;
using NuclearOption.MissionEditorScripts.Buttons;
using NuclearOption.Networking;
using NuclearOption.SavedMission;
using qol.PatchConfig;
using qol.Utilities;
using UnityEngine;
using UnityEngine.UI;
namespace qol;
// ReSharper disable InconsistentNaming

// ReSharper disable once CheckNamespace
public partial class QOLPlugin : BaseUnityPlugin
{
    // ReSharper disable once ClassNeverInstantiated.Global
    partial class ThirdPersonHUDPatch_Chase
    {
        /// <summary>
        /// Runs after the chase camera state's method. It turns the flight HUD and dynamic map
        /// canvases back on, so a third-person view still shows them. No other camera mode triggers
        /// this.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(CameraChaseState __instance)
        {
            // Both conditions are needed: the combat HUD must have an aircraft, and the camera
            // mode must be orbit, chase or fixedChase. In every other case the canvases keep
            // whatever state the original method left them in.
            if (SceneSingleton<CombatHUD>.i.aircraft != null &&
                (CameraStateManager.cameraMode == CameraMode.orbit ||
                 CameraStateManager.cameraMode == CameraMode.chase || CameraStateManager.cameraMode ==
                 CameraMode.fixedChase))
            {
                // The flight HUD is enabled before the map, and both are always enabled together
                // when the condition holds.
                FlightHud.EnableCanvas(true);
                DynamicMap.EnableCanvas(true);
            }
        }
    }

    /// <summary>
    /// Recolors the dynamic map from config once on Awake. It then reapplies the configured
    /// background after each Maximize and Minimize, so the background color set from config is back
    /// in place after every size change.
    /// </summary>
    [HarmonyPatch(typeof(DynamicMap))]
    public class DynamicMapPatches
    {
        // Reflection fields for auto-applying config
        private static readonly FieldInfo _backgroundMinimizedField = typeof(DynamicMap).GetField("backgroundMinimized",
            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// The lookup accepts public and non-public instance fields. If no field has this name the
        /// result is null, and the null-conditional SetValue calls in Awake then skip it without
        /// error.
        /// </summary>
        private static readonly FieldInfo _backgroundMaximizedField = typeof(DynamicMap).GetField("backgroundMaximized",
            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

        // Patch Awake (private - unchanged)
        [HarmonyPostfix]
        [HarmonyPatch("Awake")]
        private static void ModifyInitialColors(DynamicMap __instance)
        {
            // Both stored background colors are set to black. The visible mapBackground then takes
            // the configured color, whose Vector4 components x, y, z and w become red, green, blue
            // and alpha.
            _backgroundMinimizedField?.SetValue(__instance, Color.black);
            _backgroundMaximizedField?.SetValue(__instance, Color.black);

            // Map background - use config directly
            __instance.mapBackground.color = new Color(
                config_mapBackgroundColor.Value.x,
                config_mapBackgroundColor.Value.y,
                config_mapBackgroundColor.Value.z,
                config_mapBackgroundColor.Value.w
            );

            // mapImage may not carry an Image component. In that case GetComponent returns null
            // and only the topology tint is skipped, while the background color above still
            // applies.
            var topologyImage = __instance.mapImage.GetComponent<Image>();
            if (topologyImage != null)
            {
                // The topology tint uses the same x, y, z, w to r, g, b, a mapping as the
                // background, but from the separate topology config entry.
                topologyImage.color = new Color(
                    config_mapTopologyColor.Value.x,
                    config_mapTopologyColor.Value.y,
                    config_mapTopologyColor.Value.z,
                    config_mapTopologyColor.Value.w
                );
            }
        }

        // Patch Maximize/Minimize (private methods)
        [HarmonyPostfix]
        [HarmonyPatch("Maximize")]
        private static void ForceBlackBackgroundOnMaximize(DynamicMap __instance)
        {
            // Runs after Maximize and writes the configured background color again, using the same
            // channel mapping as in Awake.
            __instance.mapBackground.color = new Color(
                config_mapBackgroundColor.Value.x,
                config_mapBackgroundColor.Value.y,
                config_mapBackgroundColor.Value.z,
                config_mapBackgroundColor.Value.w
            );
        }

        /// <summary>
        /// Mirror of the Maximize postfix, so the map shows the configured background after a
        /// change in either direction.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("Minimize")]
        private static void ForceBlackBackgroundOnMinimize(DynamicMap __instance)
        {
            __instance.mapBackground.color = new Color(
                config_mapBackgroundColor.Value.x,
                config_mapBackgroundColor.Value.y,
                config_mapBackgroundColor.Value.z,
                config_mapBackgroundColor.Value.w
            );
        }
    }

    /// <summary>
    /// Tints every grid line image from the topology color once the grid has been built by
    /// SetupGrid.
    /// </summary>
    [HarmonyPatch(typeof(GridLabels))]
    public class GridLabelsPatches
    {
        // Reflection field for auto-applying config
        private static readonly FieldInfo _gridImagesField = typeof(GridLabels).GetField("gridImages",
            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

        // Patch SetupGrid (private method)
        [HarmonyPostfix]
        [HarmonyPatch("SetupGrid")]
        private static void MakeGridLinesWhite(GridLabels __instance)
        {
            // The field value is cast straight to GameObject[]. A null array skips the loop, and
            // null entries or entries without an Image are passed over one by one.
            var gridImages = (GameObject[])_gridImagesField.GetValue(__instance);
            if (gridImages != null)
            {
                foreach (var gridLineObj in gridImages)
                {
                    if (gridLineObj != null)
                    {
                        var gridImage = gridLineObj.GetComponent<Image>();
                        if (gridImage != null)
                        {
                            // Each channel of the topology color, alpha included, is halved, so
                            // grid lines come out darker and more see-through than the topology.
                            // For example, a topology color of (0.4, 0.6, 0.8, 1.0) gives grid
                            // lines of (0.2, 0.3, 0.4, 0.5).
                            gridImage.color = new Color(config_mapTopologyColor.Value.x * 0.5f,
                                config_mapTopologyColor.Value.y * 0.5f,
                                config_mapTopologyColor.Value.z * 0.5f,
                                config_mapTopologyColor.Value.w * 0.5f);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Makes ShowWeaponStation treat a laser-guided weapon as if it were not laser-guided, and
    /// restores the flag as soon as the original method returns.
    /// </summary>
    [HarmonyPatch(typeof(CombatHUD))]
    [HarmonyPatch("ShowWeaponStation")]
    public class LaserGuidedWeaponPatch
    {
        /// <summary>
        /// These statics carry state from the prefix to the postfix of the same ShowWeaponStation
        /// call. They hold a value only while that call is running.
        /// </summary>
        private static bool wasLaserGuided;
        private static WeaponInfo weaponInfo;

        // ReSharper disable once InconsistentNaming
        [HarmonyPrefix]
        static void Prefix(WeaponStation weaponStation)
        {
            // A null station or a null WeaponInfo is left alone, and so is any weapon that is not
            // laser-guided. In all these cases the statics stay cleared and the postfix does
            // nothing.
            if (weaponStation?.WeaponInfo != null && weaponStation.WeaponInfo.laserGuided)
            {
                weaponInfo = weaponStation.WeaponInfo;
                wasLaserGuided = true;
                // This writes to the WeaponInfo object itself, not to a copy, so anything that
                // reads laserGuided while ShowWeaponStation runs sees false.
                weaponInfo.laserGuided = false;
            }
        }

        [HarmonyPostfix]
        static void Postfix()
        {
            // The flag is restored first and the statics are cleared afterwards, so the next call
            // starts with no leftover reference.
            if (weaponInfo != null && wasLaserGuided)
            {
                weaponInfo.laserGuided = true;
                weaponInfo = null;
                wasLaserGuided = false;
            }
        }
    }

    /// <summary>
    ///     Prevents HUD unit markers from distorting when the unit is jammed.
    ///     Also removes jam effect when playing CAD Ops.
    /// </summary>
    [HarmonyPatch(typeof(HUDUnitMarker))]
    [PatchConfig("Accessibility", "betterJam", true, "Removes jamming wobble and improves visibility during jam effect")]
    public static class HUDUnitMarker_Patches
    {
        /// <summary>
        /// Reads the betterJam setting through the registry. Returning false makes Harmony skip
        /// every patch in this class.
        /// </summary>
        [HarmonyPrepare]
        static bool Prepare()
        {
            return PatchConfigRegistry.IsEnabled(typeof(HUDUnitMarker_Patches));
        }

        /// <summary>
        ///     Original detects if .b is less than .05 and by default sets alpha to 1. However,
        ///     calling WithAlpha later to set to a higher visibility overrides this. Instead of trying
        ///     to guess the original intended behavior, however, add a clear check for .b < 1 to 
        ///     know the icon was actually jammed.
        /// </summary>
        [HarmonyPatch("JammingDistortion")]
        [HarmonyPrefix]
        static bool JammingDistortion_Prefix(HUDUnitMarker __instance, float jammingStrength)
        {
            // The hidden field is looked up again on every JammingDistortion call rather than
            // being cached. Its value is then cast to bool.
            var hiddenField = typeof(HUDUnitMarker).GetField("hidden", 
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var hidden = (bool)hiddenField.GetValue(__instance);
            if (hidden)
            {
                // A hidden marker returns true, so the game's own JammingDistortion still runs for it.
                return true;
            }

            // A blue channel under 1 counts as jammed. For example, jammingStrength 0.25
            // gives alpha 1 - 0.5 = 0.5, and 0.6 gives -0.2, which is clamped to 0.01 so the
            // marker never becomes fully transparent.
            if (__instance.image.color.b < 1 || __instance.image.color.b < 0.05f)
            {
                // Set to very low alpha while jammed to act as a flicker effect during jamming
                __instance.image.color = __instance.image.color.WithAlpha(Mathf.Max(0.01f, 1.0f - (jammingStrength * 2)));
            }
            
            // Don't run the original method that causes unwanted wobbling
            return false;
        }
    }

    /// <summary>
    ///     Same as for HUD unit markers, but applies to map icons instead.
    ///     Prevents map icons from distorting when the unit is jammed.
    ///     Also removes jam effect when playing CAD Ops.
    /// </summary>
    [HarmonyPatch(typeof(UnitMapIcon))]
    [PatchConfig("Accessibility", "betterJam", true, "Removes jamming wobble and improves visibility during jam effect")]
    public static class UnitMapIcon_Patches
    {
        /// <summary>
        /// Uses the same betterJam key as HUDUnitMarker_Patches, so each class asks the registry
        /// about its own type.
        /// </summary>
        [HarmonyPrepare]
        static bool Prepare()
        {
            return PatchConfigRegistry.IsEnabled(typeof(UnitMapIcon_Patches));
        }

        [HarmonyPatch("JammingDistortion")]
        [HarmonyPrefix]
        static bool JammingDistortion_Prefix(UnitMapIcon __instance, float jammingStrength)
        {
            // Same rule as for HUD markers, but without the hidden check. With a blue channel of
            // 0.8 and jammingStrength 0.1, alpha becomes 1 - 0.2 = 0.8. With a blue channel of
            // exactly 1 the color is left unchanged. Either way the prefix returns false, so the
            // original never runs.
            if (__instance.iconImage.color.b < 1 || __instance.iconImage.color.b < 0.05f)
            {
                // Set to very low alpha while jammed to act as a flicker effect during jamming
                __instance.iconImage.color = __instance.iconImage.color.WithAlpha(Mathf.Max(0.01f, 1.0f - (jammingStrength * 2)));
            }

            // Don't run the original method that causes unwanted wobbling
            return false;
        }
    }

    /// <summary>
    /// The target is chosen at runtime by TargetMethod instead of by an attribute argument. The
    /// patch applies only if the registry reports this type as enabled.
    /// </summary>
    [HarmonyPatch]
    public static class HUDLaserGuidedState_DisplayText_Patch
    {
        private static MethodInfo hideAllMethod;

        [HarmonyPrepare]
        static bool Prepare()
        {
            return PatchConfigRegistry.IsEnabled(typeof(HUDLaserGuidedState_DisplayText_Patch));
        }

        /// <summary>
        /// The static constructor caches the HideAll lookup once. If the method is not found,
        /// hideAllMethod stays null and the postfix does nothing.
        /// </summary>
        static HUDLaserGuidedState_DisplayText_Patch()
        {
            hideAllMethod = typeof(HUDLaserGuidedState).GetMethod("HideAll",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>
        /// Harmony patches whatever MethodBase this returns, which is
        /// HUDLaserGuidedState.DisplayText found among public and non-public instance methods.
        /// </summary>
        [HarmonyTargetMethod]
        public static MethodBase TargetMethod()
        {
            return typeof(HUDLaserGuidedState).GetMethod("DisplayText",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance
            );
        }

        [HarmonyPostfix]
        public static void Postfix(HUDLaserGuidedState __instance)
        {
            // Right after DisplayText finishes, this calls the same instance's HideAll with no
            // arguments.
            hideAllMethod?.Invoke(__instance, null);
        }
    }

    #region Hud patches

    /// <summary>
    /// Its Prepare returns false, so Harmony never applies this postfix.
    /// </summary>
    [HarmonyPatch(typeof(HUDLaserGuidedState), "UpdateWeaponDisplay")]
    class LaserArcFixPatch
    {
        [HarmonyPrepare]
        static bool Prepare() 
        {
            return false;  // Temporarily disabled
        }

        [HarmonyPostfix]
        static void UpdateWeaponDisplay_Postfix(HUDLaserGuidedState __instance)
        {
            // Every lookup below runs on each call. Any exception is caught, so a failure in this
            // postfix cannot break the original UpdateWeaponDisplay.
            try
            {
                // Set currentMaxArc to minimum alignment to keep it consistent
                var minAlignmentField = AccessTools.Field(typeof(HUDLaserGuidedState), "minAlignment");
                var currentMaxArcField = AccessTools.Field(typeof(HUDLaserGuidedState), "currentMaxArc");
                var currentMaxArcPrevField = AccessTools.Field(typeof(HUDLaserGuidedState), "currentMaxArcPrev");
                var innerCircleField = typeof(HUDLaserGuidedState).GetField("innerCircle",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                var outerCircleField = typeof(HUDLaserGuidedState).GetField("innerCircle",
                    BindingFlags.NonPublic | BindingFlags.Instance);

                if (minAlignmentField != null && currentMaxArcField != null)
                {
                    // Both the current and the previous max arc are set to minAlignment. For
                    // example, a minAlignment of 8 leaves both fields at 8 after every update.
                    var minAlign = (float)minAlignmentField.GetValue(__instance);
                    currentMaxArcField.SetValue(__instance, minAlign);
                    currentMaxArcPrevField.SetValue(__instance, minAlign);
                }
                else
                {
					// This warning appears when either the minAlignment or the currentMaxArc field
					// cannot be found.
					QOLPlugin.logger.LogWarning("LaserArcFix encountered null for alignment or arc");
				}
            }
            catch (Exception ex)
            {
				QOLPlugin.logger.LogError($"Error in LaserArcFix: {ex}");
			}
        }
    }

    /// <summary>
    /// Also disabled by its Prepare. The static constructor still resolves the cached reflection
    /// members when the type is first used.
    /// </summary>
    [HarmonyPatch(typeof(HUDLaserGuidedState))]
    [HarmonyPatch("UpdateWeaponDisplay")]
    public static class HUDLaserGuidedState_UpdateWeaponDisplay_Patch
    {
        // Cache reflection fields for performance
        private static readonly FieldInfo _innerCircleField;
        /// <summary>
        /// These are resolved once in the static constructor with non-public instance lookups. A
        /// missing field is null, and it then causes an exception that the postfix's catch logs.
        /// </summary>
        private static readonly FieldInfo _currentMaxArcField;
        private static readonly FieldInfo _currentMaxArcPrevField;
        private static readonly FieldInfo _fovPrevField;
        private static readonly FieldInfo _camField;
        private static readonly FieldInfo _minAlignmentField;
        private static readonly FieldInfo _outerCircleField;
        private static readonly MethodInfo _displayTextMethod;

        /// <summary>
        /// Caches every private member the postfix needs, so its per-frame work avoids new
        /// reflection lookups.
        /// </summary>
        static HUDLaserGuidedState_UpdateWeaponDisplay_Patch()
        {
            _innerCircleField = typeof(HUDLaserGuidedState).GetField("innerCircle",
                BindingFlags.NonPublic | BindingFlags.Instance);
            _currentMaxArcField = typeof(HUDLaserGuidedState).GetField("currentMaxArc",
                BindingFlags.NonPublic | BindingFlags.Instance);
            _currentMaxArcPrevField = typeof(HUDLaserGuidedState).GetField("currentMaxArcPrev",
                BindingFlags.NonPublic | BindingFlags.Instance);
            _fovPrevField = typeof(HUDLaserGuidedState).GetField("fovPrev",
                BindingFlags.NonPublic | BindingFlags.Instance);
            _camField = typeof(HUDLaserGuidedState).GetField("cam",
                BindingFlags.NonPublic | BindingFlags.Instance);
            _minAlignmentField = typeof(HUDLaserGuidedState).GetField("minAlignment",
                BindingFlags.NonPublic | BindingFlags.Instance);
            _outerCircleField = typeof(HUDLaserGuidedState).GetField("outerCircle",
                BindingFlags.NonPublic | BindingFlags.Instance);
            _displayTextMethod = typeof(HUDLaserGuidedState).GetMethod("DisplayText",
                BindingFlags.NonPublic | BindingFlags.Instance);
        }

        [HarmonyPrepare]
        static bool Prepare() 
        {
            return false;  // Temporarily disabled
        }

        [HarmonyPostfix]
        public static void Postfix(HUDLaserGuidedState __instance)
        {
            try
            {
                // Reads the circle images, camera, minAlignment and previous FOV before writing
                // anything.
                var innerCircleImage = (Image)_innerCircleField.GetValue(__instance);
                
                // Get minAlignment first, before any access attempts
                var minAlignmentValue = (float)_minAlignmentField.GetValue(__instance);
                
                var outerCircleTransform = (Image)_outerCircleField.GetValue(__instance);
                var cam = (Camera)_camField.GetValue(__instance);
                var fovPrev = (float)_fovPrevField.GetValue(__instance);

                // The inner circle is forced to a full fill on every update.
                innerCircleImage.fillAmount = 1f;

                _currentMaxArcField.SetValue(__instance, minAlignmentValue);
                var currentMaxArc = minAlignmentValue;
                var currentMaxArcPrev = (float)_currentMaxArcPrevField.GetValue(__instance);

                // The outer circle is rescaled only when the camera FOV or the stored previous arc
                // has changed since the last rescale. Both stored values are updated first, so an
                // unchanged frame skips the rescale.
                if (cam.fieldOfView != fovPrev || currentMaxArcPrev != currentMaxArc)
                {
                    _fovPrevField.SetValue(__instance, cam.fieldOfView);
                    _currentMaxArcPrevField.SetValue(__instance, currentMaxArc);
                    // The scale grows as FOV shrinks and as minAlignment grows. For example, FOV
                    // 50 with minAlignment 8 gives 50/50 × 8/8 = 1, and FOV 25 with minAlignment
                    // 16 gives 2 × 2 = 4. All three axes get the same value.
                    float newScale = 50f / cam.fieldOfView * (minAlignmentValue / 8f);
                    outerCircleTransform.transform.localScale = new Vector3(newScale, newScale, newScale);
                }

                // DisplayText is invoked after the circles are updated, with no arguments.
                _displayTextMethod.Invoke(__instance, null);
            }
            catch (Exception ex)
            {
                // Any reflection or cast failure above is logged here instead of propagating.
                QOLPlugin.logger.LogError($"Error in HUDLaserGuidedState patch: {ex}");
            }
        }
    }
    #endregion

    #region Misc patches

    /// <summary>
    /// Jamming pods mounted on aircraft keep the game's own FixedUpdate. For pods on any other
    /// unit, this prefix does the aiming, line-of-sight check and jamming itself, and then skips
    /// the original.
    /// </summary>
    [HarmonyPatch(typeof(JammingPod))]
    [HarmonyPatch("FixedUpdate")]
    // ReSharper disable once InconsistentNaming
    public static class JammingPod_FixedUpdate_Patch
    {
        // ReSharper disable once InconsistentNaming
        private static FieldInfo attachedUnitField = AccessTools.Field(typeof(Weapon), "attachedUnit");
        private static FieldInfo currentTargetField = AccessTools.Field(typeof(JammingPod), "currentTarget");
        private static FieldInfo lastJammingTickField = AccessTools.Field(typeof(JammingPod), "lastJammingTick");
        private static FieldInfo directionTransformField = AccessTools.Field(typeof(JammingPod), "directionTransform");

        /// <summary>
        /// Harmony recognizes this method as a prefix by its name, since it has no HarmonyPrefix
        /// attribute. Returning true runs the original FixedUpdate and returning false skips it.
        /// </summary>
        static bool Prefix(JammingPod __instance)
        {
            var attachedUnit = (Unit)attachedUnitField.GetValue(__instance);
            // An aircraft host returns true here, which is the only path that lets the original
            // method run.
            if (attachedUnit is Aircraft)
            {
                return true;
            }

            var currentTarget = (Unit)currentTargetField.GetValue(__instance);
            var directionTransform = (Transform)directionTransformField.GetValue(__instance);
            // With no target the pod does nothing this frame, not even aiming.
            if (currentTarget == null)
            {
                return false;
            }

            var direction = currentTarget != null
                ? currentTarget.transform.position - __instance.transform.position
                : __instance.transform.forward;
            // Points the pod's direction transform at the target, when such a transform exists.
            if (directionTransform != null)
            {
                directionTransform.rotation = Quaternion.LookRotation(direction);
            }

            // A host unit without a NetworkHQ aims but never jams.
            if (attachedUnit.NetworkHQ == null)
            {
                return false;
            }

            // The line-of-sight end point is the target radar's scan point if the target has a
            // radar, and the target's own transform otherwise.
            var scanPoint = currentTarget.radar != null
                ? currentTarget.radar.GetScanPoint()
                : currentTarget.transform;
            // The line runs from the direction transform to the scan point. If it hits anything in
            // layer mask 64, the view is treated as blocked and no jam is applied this frame.
            if (Physics.Linecast(directionTransform.position, scanPoint.position,
                    out var hit, 64))
            {
                return false;
            }

            var now = Time.timeSinceLevelLoad;
            var lastJammingTick = (float)lastJammingTickField.GetValue(__instance);
            // Limits jamming to one tick every 0.2 seconds of level time, and only while the
            // server is active. For example, with a last tick at 10.0, a frame at 10.15 is skipped
            // and a frame at 10.25 jams.
            if (now - lastJammingTick <= 0.2f || !NetworkManagerNuclearOption.i.Server.Active)
            {
                return false;
            }

            // The tick time is stored before Jam is called, so the next 0.2-second window starts
            // from now.
            lastJammingTickField.SetValue(__instance, now);
            // Applies a full jamAmount of 1 with the host unit as the jammer. The prefix then
            // returns false, so the original never runs for non-aircraft pods.
            currentTarget.Jam(new Unit.JamEventArgs
            {
                jamAmount = 1f,
                jammingUnit = attachedUnit
            });
            return false;
        }
    }

    #endregion

    #region Easier IR missiles

    /// <summary>
    /// Gated by the shipNames setting. The rename is deferred to a listener on the ship's server
    /// start, not done in Awake itself.
    /// </summary>
    [HarmonyPatch(typeof(Ship))]
    [PatchConfig("Text", "shipNames", true, "Gives AI ships names based on their linked airbase name, if applicable. Requires game restart.")]
    public class ShipNamePatch
    {
        [HarmonyPrepare]
        static bool Prepare()
        {
            return PatchConfigRegistry.IsEnabled(typeof(ShipNamePatch));
        }

        [HarmonyPostfix]
        [HarmonyPatch("Awake")]
        static void Postfix(Ship __instance)
        {
            // Check for an airbase once the ship is spawned on the server,
            // as that's the only time linking is guaranteed to be complete.
            __instance.Identity.OnStartServer.AddListener(() =>
            {
                // Searches the ship and its children for an Airbase. A ship without one keeps its
                // name.
                var airbase = __instance.gameObject.GetComponentInChildren<Airbase>();
                if (airbase == null)
                {
                    return;
                }
    
                // The rename is skipped when the name already equals the airbase display name or
                // already contains "[". The second check keeps a second start from wrapping the
                // name again. For example, "Frigate" linked to "Harbor" becomes "Harbor
                // [Frigate]", and a later pass leaves it unchanged.
                if (__instance.unitName != airbase.SavedAirbase.DisplayName && !__instance.unitName.Contains("[") )
                {
                    logger.LogInfo("Renamed " + __instance.unitName + " to " + airbase.SavedAirbase.DisplayName + " [" + __instance.unitName + "]");
                    // The new name puts the airbase display name first and keeps the old unit name
                    // in brackets, exactly as the log line above reports it.
                    __instance.unitName = airbase.SavedAirbase.DisplayName + " [" + __instance.unitName + "]";
                }
            });
        }
    }
    
    /// <summary>
    /// Every ground vehicle gets an extra IR source after Awake. This class has no Prepare method,
    /// so the patch is not config-gated.
    /// </summary>
    [HarmonyPatch(typeof(GroundVehicle))]
    public class GroundVehicle_IRSource
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        static void Postfix(GroundVehicle __instance)
        {
            // The source follows the vehicle's transform with a value of 0.5, and it is registered
            // on the vehicle through AddIRSource.
            var infraredSource = new IRSource(__instance.transform, 0.5f, false);
            __instance.AddIRSource(infraredSource);
        }
    }

    /// <summary>
    /// The same IR source as for ground vehicles is added to every ship after Awake, also without a
    /// config gate.
    /// </summary>
    [HarmonyPatch(typeof(Ship))]
    public class Ship_IRSource
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        static void Postfix(Ship __instance)
        {
            var infraredSource = new IRSource(__instance.transform, 0.5f, false);
            __instance.AddIRSource(infraredSource);
        }
    }

    #endregion

    #region GroundVehicle

    /// <summary>
    /// Prevents slingloaded units from stowing their turrets.
    /// </summary>
    [HarmonyPatch(typeof(GroundVehicle))]
    public static class GroundVehicle_SlingloadFire_Patch
    {
        /// <summary>
        /// Intercepts StowTurrets which is called during slingload collider collapse
        /// and skips the original method entirely.
        /// </summary>
        [HarmonyPatch("StowTurrets")]
        [HarmonyPrefix]
        public static bool Prefix(GroundVehicle __instance)
        {
            // The prefix makes no check on the vehicle, so StowTurrets is skipped for every
            // GroundVehicle, slingloaded or not, whenever this patch is applied.
            return false;
        }
    }

    #endregion

    #region AI Stuff

    /// <summary>
    /// Its Prepare returns false, so the skill change in the postfix is never applied.
    /// </summary>
    [HarmonyPatch(typeof(GroundVehicle), "OnStartServer")]
    public static class GroundVehicleSkillPatch
    {
        [HarmonyPrepare]
        static bool Prepare()
        {
            return false;  // Temporarily disabled - quicktest
        }

        /// <summary>
        /// When enabled, the postfix would give each instance a random skill between 0.7 and 1.4
        /// when the server starts it.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Aircraft __instance)
        {
            // Testing higher values, and randomizing:
            __instance.skill = UnityEngine.Random.Range(0.7f, 1.4f);
        }
    }

    // ReSharper disable once InconsistentNaming
    // ReSharper disable once ClassNeverInstantiated.Global
    [HarmonyPatch(typeof(LandingCraftAI))]
    public class LandingCraftAI_Fix_Patch
    {
        /// <summary>
        /// Disabled by default. The whole class, including both postfixes and their dictionaries,
        /// does nothing until this returns true.
        /// </summary>
        [HarmonyPrepare]
        static bool Prepare() 
        {
            return false;  // Set to true to enable this patch
        }

        /// <summary>
        /// Maps each landing craft to the level time at which its storage was first seen empty
        /// while unloading. An entry is removed whenever the craft leaves that wait.
        /// </summary>
        private static readonly Dictionary<LandingCraftAI, float> _deploymentFinishTimes = new();
        /// <summary>
        /// Caches one Traverse per landing craft, so the private-field access in Update does not
        /// build a new wrapper every frame.
        /// </summary>
        private static readonly Dictionary<LandingCraftAI, Traverse> _cachedTraverses = new();
        
        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        static void Update_Postfix(LandingCraftAI __instance)
        {
            // The first Update for a craft creates its Traverse. ReturnToShip_Postfix depends on
            // this entry already being present.
            if (!_cachedTraverses.TryGetValue(__instance, out var traverse))
            {
                traverse = Traverse.Create(__instance);
                _cachedTraverses[__instance] = traverse;
            }

            var ship = traverse.Field("ship").GetValue<Ship>();
            if (ship == null) return;
            
            var airCushion = traverse.Field("airCushion").GetValue<AirCushion>();
            var unitStorage = traverse.Field("unitStorage").GetValue<UnitStorage>();

            // The handlers run in a fixed order: holding, then unloading, then landing or
            // navigating. The first one that returns true ends this update.
            if (HandleHoldingState(__instance, traverse)) return;

            if (HandleUnloadingState(__instance, unitStorage, airCushion)) return;

            if (HandleLandingOrNavigatingState(__instance, ship, airCushion, traverse)) return;

            // This line is reached only when no handler claims the current state, and it then
            // drops any pending unload timer for this craft.
            _deploymentFinishTimes.Remove(__instance);
        }

        // When returning to ship, if we've essentially stopped, force the AI to resume normal navigation
        [HarmonyPatch("ReturnToShip")]
        [HarmonyPostfix]
        static void ReturnToShip_Postfix(LandingCraftAI __instance)
        {
            // Only applies when we're in the ReturnToShip state
            if (__instance.state != ShipAI.ShipAIState.ReturnToShip)
            {
                // Any state other than ReturnToShip after the original method leaves the craft
                // untouched.
                return;
            }
            
            // Get cached traverse - must exist from Update_Postfix
            if (!_cachedTraverses.TryGetValue(__instance, out var traverse))
            {
                // Without a cached Traverse from an earlier Update this does nothing, so it needs
                // at least one Update_Postfix call for the same craft first.
                return;
            }
            
            var ship = traverse.Field("ship").GetValue<Ship>();
            if (ship == null)
            {
                return;
            }
            
            // If the ship speed has dropped below ~2 m/s, treat this as being in a stopped state.
            if (ship.speed < 2f)
            {
                // Clear destination reset time immediately
                // This ensures ShipAI creates a new spline from current position to exit point
                // instead of following the old spline.
                __instance.state = ShipAI.ShipAIState.Destination;
                traverse.Field("lastDestinationSelected").SetValue(-100f);
                // Full throttle is applied together with the state change, so the craft starts
                // moving on the new route at once.
                traverse.Field("inputs").Field("throttle").SetValue(1f);
            }
        }

        // 1. Handle Holding state - resume moving
        private static bool HandleHoldingState(LandingCraftAI instance, Traverse traverse)
        {
            // Only the Holding state is handled here. Every other state returns false so the next
            // handler can check it.
            if (instance.state != ShipAI.ShipAIState.Holding)
            {
                return false;
            }

            // Holding is replaced by Landing with full throttle, and returning true ends this
            // update.
            instance.state = ShipAI.ShipAIState.Landing;
            traverse.Field("inputs").Field("throttle").SetValue(1f);
            return true;
        }

        // 2. Handle Unloading state - return to ship 5 seconds after units are deployed
        private static bool HandleUnloadingState(LandingCraftAI instance, UnitStorage unitStorage, AirCushion airCushion)
        {
            // Only the Unloading state is handled. Every other state falls through to the next
            // handler.
            if (instance.state != ShipAI.ShipAIState.Unloading)
            {
                return false;
            }

            // While the craft still carries units, or has no storage at all, the timer is cleared
            // and the craft keeps waiting in Unloading.
            if (unitStorage == null || unitStorage.HasUnits())
            {
                _deploymentFinishTimes.Remove(instance);
                return true;
            }

            // Record when deployment finished
            if (!_deploymentFinishTimes.TryGetValue(instance, out var finishTime))
            {
                // The first update that finds the storage empty records the time and returns. The
                // countdown starts from here.
                _deploymentFinishTimes[instance] = Time.timeSinceLevelLoad;
                return true;
            }

            // Waits more than 5 seconds after the storage emptied. For example, if it emptied at
            // 30.0, the craft is still waiting at 34.0 and switches to ReturnToShip at 35.1.
            if (Time.timeSinceLevelLoad - finishTime <= 5f)
            {
                return true;
            }

            // The switch to ReturnToShip, inflating the cushion if there is one, and removing the
            // timer happen together, so the next Unloading phase starts clean.
            instance.state = ShipAI.ShipAIState.ReturnToShip;
            airCushion?.Inflate();
            _deploymentFinishTimes.Remove(instance);
            return true;
        }

        // 3. Handle Landing/Navigating state - deploy units
        private static bool HandleLandingOrNavigatingState(LandingCraftAI instance, Ship ship, AirCushion airCushion, Traverse traverse)
        {
            // Landing and Destination are the only states this handler acts on.
            if (instance.state != ShipAI.ShipAIState.Landing &&
                instance.state != ShipAI.ShipAIState.Destination)
            {
                return false;
            }

            var altitude = ship.GlobalPosition().y;
            // At a global height of 5 or below the handler returns false, and Update_Postfix then
            // clears the timer. Only above 5 does the craft switch to Unloading.
            if (altitude <= 5f)
            {
                return false;
            }

            instance.state = ShipAI.ShipAIState.Unloading;
            // The cushion is deflated if present. Then WaitDeployUnits is invoked by reflection,
            // but only if Traverse finds a method with that name.
            airCushion?.Deflate();

            // Trigger deployment if needed (only once)
            var deployMethod = traverse.Method("WaitDeployUnits");
            if (deployMethod.MethodExists())
            {
                deployMethod.GetValue();
            }

            // The timer is cleared here, so the unloading countdown can only begin once the
            // storage is seen empty.
            _deploymentFinishTimes.Remove(instance); // Reset timer
            return true;
        }
    }
    #endregion

    #region Mission editor patches

    /// <summary>
    /// After the editor spawns the unit being placed, the postfix makes sure it is active in the
    /// scene.
    /// </summary>
    [HarmonyPatch(typeof(NewUnitPanel), "SpawnUnit")]
    public static class MissionEditor_SpawnUnitPreview_VisibilityFix_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(NewUnitPanel __instance)
        {
            // Make sure the unit being placed is visible
            var placingObject = (GameObject)Traverse.Create(__instance).Field("placingObject").GetValue();
            // A null placing object is ignored, because SpawnUnit may not have produced one.
            if (placingObject != null)
            {
                placingObject.SetActive(true);
            }
        }
    }

    #endregion

    #region Graphics patches

    /// <summary>
    /// Its Prepare returns false, so the cloud layer thickness stays at the game's value.
    /// </summary>
    [HarmonyPatch(typeof(CloudLayer), "Start")]
    public static class CloudLayer_Start_Patch
    {
        private static readonly FieldInfo _layerThicknessField = AccessTools.Field(typeof(CloudLayer), "layerThickness");

        [HarmonyPrepare]
        static bool Prepare()
        {
            return false;  // Temporarily disabled
        }

        [HarmonyPostfix]
        public static void Postfix(CloudLayer __instance)
        {
            if (_layerThicknessField == null)
            {
                QOLPlugin.logger.LogError("[CloudLayer Patch] Could not find layerThickness field!");
                return;
            }

            // When enabled, this would override the layer thickness with 250 after Start. If the
            // field could not be found, an error is logged instead.
            _layerThicknessField.SetValue(__instance, 250f);
        }
    }

    /// <summary>
    /// Recomputes the bloom threshold and intensity after every time-of-day lighting update, from
    /// the current ambient intensity. It is gated by the betterBloom setting.
    /// </summary>
    [HarmonyPatch(typeof(LevelInfo), "UpdateTimeOfDayLighting")]
    [PatchConfig("Graphics", "betterBloom", true, "Improves bloom during day and night cycle for smoother transitions and beautiful twilight periods. Requires game restart.")]
    public class LevelInfoBloomPatch
    {
        [HarmonyPrepare]
        static bool Prepare()
        {
            return PatchConfigRegistry.IsEnabled(typeof(LevelInfoBloomPatch));
        }

        [HarmonyPostfix]
        static void ModifyBloomThreshold(LevelInfo __instance)
        {
            try
            {
                // Both fields are looked up on every call. If either is missing, an error is
                // logged and the game's bloom values are left as they are.
                var bloomField = typeof(LevelInfo).GetField("bloom",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                var ambientIntensityField = typeof(LevelInfo).GetField("ambientIntensity",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (bloomField == null || ambientIntensityField == null)
                {
                    Debug.LogError("Could not find required fields via reflection");
                    return;
                }

                var bloom = bloomField.GetValue(__instance);
                var ambientIntensity = (float)ambientIntensityField.GetValue(__instance);
                if (bloom == null)
                {
                    return;
                }

                // The bloom object's threshold and intensity fields are found by reflection on its
                // runtime type. Both must be public fields for GetField with default binding flags
                // to find them.
                var bloomType = bloom.GetType();
                var thresholdField = bloomType.GetField("threshold");
                var intensityField = bloomType.GetField("intensity");
                if (thresholdField == null || intensityField == null)
                {
                    Debug.LogError("Could not find Bloom fields");
                    return;
                }

                var thresholdParameter = thresholdField.GetValue(bloom);
                var intensityParameter = intensityField.GetValue(bloom);
                // The value property is taken from the threshold parameter's type and then used to
                // set the intensity parameter as well. Any mismatch throws, and the catch below
                // logs it.
                var valueProperty = thresholdParameter.GetType().GetProperty("value");
                if (valueProperty == null)
                {
                    Debug.LogError("Could not find 'value' property on MinFloatParameter");
                    return;
                }

                // Blend between night and day bloom settings based on ambient light
                var nightAmbient = 0.05f;
                var dayAmbient = 0.1f;
                // Below 0.05 ambient, night values are used: threshold 0.3 and intensity 3. Above
                // 0.1 ambient, day values are used: threshold 1.3 and intensity 0.5.
                if (ambientIntensity < nightAmbient)
                {
                    valueProperty.SetValue(thresholdParameter, 0.3f);
                    valueProperty.SetValue(intensityParameter, 3f);
                }
                else if (ambientIntensity > dayAmbient)
                {
                    valueProperty.SetValue(thresholdParameter, 1.3f);
                    valueProperty.SetValue(intensityParameter, 0.5f);
                }
                else
                {
                    // Between the two bounds the values blend linearly. For example, an ambient of
                    // 0.075 gives a blend of 0.5, a threshold of 0.8 and an intensity of 1.75.
                    var blend = (ambientIntensity - nightAmbient) / (dayAmbient - nightAmbient);
                    var threshold = Mathf.Lerp(1.3f, 0.3f, blend);
                    var intensity = Mathf.Lerp(0.5f, 3f, blend);
                    valueProperty.SetValue(thresholdParameter, threshold);
                    valueProperty.SetValue(intensityParameter, intensity);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the bloom keeps whatever values were
                // set before the failure.
                Debug.LogError("Error in bloom patch: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(NightVision))]
    public static partial class NightVisionPatch
    {
        /// <summary>
        /// These are filled once by the static constructor, with public and non-public instance
        /// lookups on NightVision.
        /// </summary>
        private static FieldInfo postProcessingField;
        private static FieldInfo colorAdjustmentsField;

        [HarmonyPrepare]
        static bool Prepare()
        {
            // Harmony skips every NightVision patch in this class while this returns false, even
            // though the static constructor still resolves the two fields when the type is first
            // used.
            return false;  // Temporarily disabled
        }

        static NightVisionPatch()
        {
            var nightVisionType = typeof(NightVision);
            postProcessingField = nightVisionType.GetField("postProcessing",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            colorAdjustmentsField = nightVisionType.GetField("colorAdjustments",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        }
    }

    #endregion
}
