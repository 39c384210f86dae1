/*
 * Keeps the flight HUD and map canvases on while the camera is in third person. Four patch classes
 * share the "thirdPersonHUD" config key, and each one's Prepare asks PatchConfigRegistry whether
 * to apply it. Because that check happens only when Harmony patches, a change to the setting needs
 * a restart. The shown postfixes run after the map is maximised or minimised and after the orbit
 * camera state is entered.
 */
using HarmonyLib;
using qol.PatchConfig;
namespace qol;

public partial class QOLPlugin
{
    /// <summary>
    /// Maximising the map can change canvas visibility, so the HUD is turned back on afterwards.
    /// </summary>
    [HarmonyPatch(typeof(DynamicMap), nameof(DynamicMap.Maximize))]
    [PatchConfig("Misc", "thirdPersonHUD", false, "Show HUD and other cockpit information in orbit and chase views. Requires game restart.")]
    class MinimapMaxHUDPatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return PatchConfigRegistry.IsEnabled(typeof(MinimapMaxHUDPatch));
        }
        
        [HarmonyPostfix]
        static void Postfix(DynamicMap __instance)
        {
            // Acts only while the CombatHUD has an aircraft and the camera is in chase, orbit or
            // map mode. In any other camera mode nothing is changed.
            if (SceneSingleton<CombatHUD>.i.aircraft != null && (CameraStateManager.cameraMode == CameraMode.chase || CameraStateManager.cameraMode == CameraMode.orbit || CameraStateManager.cameraMode == CameraMode.map))
            {
                FlightHud.EnableCanvas(true);
                DynamicMap.EnableCanvas(true);
            }
        }
    }

    [HarmonyPatch(typeof(DynamicMap), nameof(DynamicMap.Minimize))]
    [PatchConfig("Misc", "thirdPersonHUD", false, "Show HUD and other cockpit information in orbit and chase views. Requires game restart.")]
    class MinimapMinHUDPatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return PatchConfigRegistry.IsEnabled(typeof(MinimapMinHUDPatch));
        }
        
        [HarmonyPostfix]
        static void Postfix(DynamicMap __instance)
        {
            
            if (SceneSingleton<CombatHUD>.i.aircraft != null && (CameraStateManager.cameraMode == CameraMode.chase || CameraStateManager.cameraMode == CameraMode.orbit || CameraStateManager.cameraMode == CameraMode.map))
            {
                FlightHud.EnableCanvas(true);
                DynamicMap.EnableCanvas(true);
            }
        }
    }

    /// <summary>
    /// Entering orbit view is one of the moments this postfix re-enables the HUD.
    /// </summary>
    [HarmonyPatch(typeof(CameraOrbitState), nameof(CameraOrbitState.EnterState))]
    [PatchConfig("Misc", "thirdPersonHUD", false, "Show HUD and other cockpit information in orbit and chase views. Requires game restart.")]
    class ThirdPersonHUDPatch_Orbit
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return PatchConfigRegistry.IsEnabled(typeof(ThirdPersonHUDPatch_Orbit));
        }
        
        [HarmonyPostfix]
        static void Postfix(CameraOrbitState __instance)
        {
            if (SceneSingleton<CombatHUD>.i.aircraft != null && (CameraStateManager.cameraMode == CameraMode.chase || CameraStateManager.cameraMode == CameraMode.orbit || CameraStateManager.cameraMode == CameraMode.map))
            {
                FlightHud.EnableCanvas(true);
                DynamicMap.EnableCanvas(true);
            }
        }
    }

    [HarmonyPatch(typeof(CameraChaseState), nameof(CameraChaseState.EnterState))]
    [PatchConfig("Misc", "thirdPersonHUD", false, "Show HUD and other cockpit information in orbit and chase views. Requires game restart.")]
    private partial class ThirdPersonHUDPatch_Chase
    {
        /// <summary>
        /// Uses the same shared registry check as the other three classes, keyed on this class's
        /// type.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return PatchConfigRegistry.IsEnabled(typeof(ThirdPersonHUDPatch_Chase));
        }
    }
}
