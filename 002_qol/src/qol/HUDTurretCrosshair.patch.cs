/*
 * Replaces HUDTurretCrosshair.Refresh for crosshairs that have no gun assigned. The crosshair and
 * circle images are hidden, and then the readiness circle is placed where the turret's current
 * direction lands on screen. Fields are reached by name through Traverse. When a gun is set, the
 * prefix returns true and the original Refresh runs untouched.
 */
using HarmonyLib;
using UnityEngine;
using System.Reflection.Emit;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Mirage;
using Steamworks;

namespace qol
{
    public partial class QOLPlugin
    {
        [HarmonyPatch(typeof(HUDTurretCrosshair))]
        [HarmonyPatch("Refresh")]
        public static class HUDTurretCrosshair_Refresh_Patch
        {

            public static bool Prefix(HUDTurretCrosshair __instance, Camera mainCamera, out Vector3 crosshairPosition)
            {
                // The out parameter must be assigned on every path; callers receive 10000 on each
                // axis when a missing turret, a missing camera or a point behind the camera leaves
                // it unset.
                crosshairPosition = Vector3.one * 10000;
                var traverse = Traverse.Create(__instance);
                if (traverse.Field("gun").GetValue() == null)
                {
                    traverse.Field("crosshair").Property("enabled").SetValue(false);
                    traverse.Field("circle").Property("enabled").SetValue(false);

                    Turret turret = traverse.Field("turret").GetValue<Turret>();

                    if (turret != null && mainCamera != null)
                    {
                        // GetDirection is a direction, so the point lies along it from the camera.
                        Vector3 point = mainCamera.transform.position + turret.GetDirection();

                        // A point behind the camera still projects to a mirrored screen position,
                        // so it is only drawn when its dot product with the forward axis is
                        // positive.
                        if (Vector3.Dot(mainCamera.transform.forward, point - mainCamera.transform.position) > 0)
                        {
                            crosshairPosition = SceneSingleton<CameraStateManager>.i.mainCamera.WorldToScreenPoint(point);
                            // WorldToScreenPoint puts depth in z, so z is cleared before the value
                            // is reused as the transform position.
                            crosshairPosition.z = 0;
                            __instance.transform.position = crosshairPosition;

                            Image readinessCircle = traverse.Field("circle").GetValue<Image>();
                            // Handle readiness circle visibility
                            if (readinessCircle != null)
                            {
                                readinessCircle.enabled = true;
                                readinessCircle.color = Color.green;
                            }
                        }
                        else
                        {
                            // Hide readiness circle if the point is behind the camera
                            Image readinessCircle = traverse.Field("circle").GetValue<Image>();
                            if (readinessCircle != null)
                            {
                                readinessCircle.enabled = false;
                            }
                        }
                    }
                    // Every gunless path returns here, including a missing turret or camera, so
                    // the original Refresh never runs without a gun.
                    return false;
                }

                return true;
            }
        }
    }
}
