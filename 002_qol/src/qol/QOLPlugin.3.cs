/*
 * Hides the join menu whenever it is enabled within five seconds of a scene loading; Harmony
 * applies the patch only while QOLPlugin.isTrailer is true.
 */
using HarmonyLib;
using UnityEngine;
using qol.PatchConfig;

namespace qol;

public partial class QOLPlugin
{
    [HarmonyPatch]
    public static class NoJoinMenuOnStartPatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return QOLPlugin.isTrailer;
        }

        [HarmonyPatch(typeof(JoinMenu), "OnEnable")]
        [HarmonyPostfix]
        public static void Postfix(JoinMenu __instance)
        {
            if (Time.timeSinceLevelLoad < 5f)
                __instance.gameObject.SetActive(false);
        }
    }
}
