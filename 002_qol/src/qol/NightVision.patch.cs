/*
 * A postfix on NightVision.Start widens four private tuning ranges and then retunes the
 * night-vision post-processing Volume. The ranges are written first, so they take effect even when
 * the Volume or its profile is missing and the method returns early. Each TryGet is independent: a
 * profile lacking one effect only skips that override.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using HarmonyLib;
using static UnityEngine.Random;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using Mirage;

namespace qol
{
    public partial class QOLPlugin : BaseUnityPlugin
    {
        public static partial class NightVisionPatch
        {
            [HarmonyPatch("Start")]
            [HarmonyPostfix]
            private static void Start_Postfix(NightVision __instance)
            {
                // Set gain range
                qol.Utilities.ReflectionHelpers.SetFieldValue(__instance, "gainMin", -3f);
                qol.Utilities.ReflectionHelpers.SetFieldValue(__instance, "gainMax", 3f);

                // Set bloom threshold range
                qol.Utilities.ReflectionHelpers.SetFieldValue(__instance, "bloomThresholdMin", 0f);
                qol.Utilities.ReflectionHelpers.SetFieldValue(__instance, "bloomThresholdMax", 2f);

                // The Volume is read through postProcessingField, a reflection handle applied to
                // the NightVision instance.
                var postProcessing = (Volume)postProcessingField.GetValue(__instance); // Use postProcessingField
                if (postProcessing == null || postProcessing.profile == null)
                {
                    return;
                }

                var profile = postProcessing.profile;

                // Contrast adjustment
                if (profile.TryGet<UnityEngine.Rendering.Universal.ColorAdjustments>(out var colorAdjustments))
                {
                    // Override both stores the value and turns on the parameter's override flag,
                    // so the Volume uses it in place of the default.
                    colorAdjustments.contrast.Override(25f);
                }

                // Modify film grain settings
                if (profile.TryGet<UnityEngine.Rendering.Universal.FilmGrain>(out var filmGrain))
                {
                    filmGrain.intensity.Override(2.0f);
                    filmGrain.response.Override(2.0f);
                }

                // Reduce chromatic aberration (reduces colored fringing)
                if (profile.TryGet<UnityEngine.Rendering.Universal.ChromaticAberration>(out var chromaticAberration))
                {
                    chromaticAberration.intensity.Override(0.5f);
                }

                // Vignette for center focus
                if (profile.TryGet<UnityEngine.Rendering.Universal.Vignette>(out var vignette))
                {
                    vignette.intensity.Override(0.3f);
                }
            }
        }
    }
}
