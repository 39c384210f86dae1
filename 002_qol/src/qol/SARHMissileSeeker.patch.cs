/*
 * Two postfixes add 0.25 to the private jamAccumulation of SARHSeeker and ARHSeeker after each
 * chaff handler runs, so every chaff event jams more. The field is read and written through
 * Traverse.
 */
using HarmonyLib;
using UnityEngine;

namespace qol
{
    public partial class QOLPlugin
    {
        [HarmonyPatch(typeof(SARHSeeker))]
        public class SARHChaffEffectivenessPatch
        {
            [HarmonyPostfix]
            [HarmonyPatch("SARHSeeker_OnChaff")]
            public static void AddChaffBonus(RadarChaff source, SARHSeeker __instance)
            {
                var traverse = Traverse.Create(__instance);
                float currentAccumulation = traverse.Field("jamAccumulation").GetValue<float>();
                // The bonus is added after the original handler's own change, with no cap here:
                // 0.5 becomes 0.75.
                traverse.Field("jamAccumulation").SetValue(currentAccumulation + 0.25f);
            }
        }

        [HarmonyPatch(typeof(ARHSeeker))]
        public class ARHChaffEffectivenessPatch
        {
            [HarmonyPostfix]
            [HarmonyPatch("ARHSeeker_OnChaff")]
            public static void AddChaffBonus(RadarChaff source, ARHSeeker __instance)
            {
                var traverse = Traverse.Create(__instance);
                float currentAccumulation = traverse.Field("jamAccumulation").GetValue<float>();
                traverse.Field("jamAccumulation").SetValue(currentAccumulation + 0.25f);
            }
        }
    }
}
