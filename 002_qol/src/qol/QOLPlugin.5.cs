/*
 * Re-enables the gameplay canvas after GameplayUI.PauseGame runs, so it stays visible while the
 * game is paused.
 */
using HarmonyLib;
namespace qol;

public partial class QOLPlugin
{
    [HarmonyPatch(typeof(GameplayUI))]
    public static class AlwaysShowVersionTagPatch
    {

        [HarmonyPatch(nameof(GameplayUI.PauseGame))]
        [HarmonyPostfix]
        public static void Postfix(GameplayUI __instance)
        {
            __instance.gameplayCanvas.enabled = true;
        }
    }
}
