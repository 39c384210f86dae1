/*
 * Two Harmony prefixes stop Hardpoint.ModifyDrag and Hardpoint.ModifyRCS from running when the
 * hardpoint's private hardpointSet has "Bay" in its name. Each call looks the field up by
 * reflection. Setting __runOriginal to false is how a void prefix skips the original.
 */
using HarmonyLib;
using System.Reflection;

namespace qol
{
    public partial class QOLPlugin
    {
        [HarmonyPatch(typeof(Hardpoint))]
        public static class HardpointPatches
        {
            [HarmonyPrepare]
            static bool Prepare() { return false; }
            
            [HarmonyPatch("ModifyDrag")]
            [HarmonyPrefix]
            static void Prefix_ModifyDrag(Hardpoint __instance, ref bool __runOriginal)
            {
                // The lookup runs on every call. If the field is not found, or its value is null,
                // the original method runs.
                FieldInfo hardpointSetField = typeof(Hardpoint).GetField("hardpointSet", BindingFlags.NonPublic | BindingFlags.Instance);
                if (hardpointSetField != null)
                {
                    HardpointSet hardpointSet = (HardpointSet)hardpointSetField.GetValue(__instance);
                    // Contains is ordinal and case-sensitive, so a set named "bay" or "BAY" is not
                    // matched and the original still runs.
                    if (hardpointSet != null && hardpointSet.name.Contains("Bay"))
                    {
                        __runOriginal = false;
                        return;
                    }
                }
            }

            [HarmonyPatch("ModifyRCS")]
            [HarmonyPrefix]
            static void Prefix_ModifyRCS(Hardpoint __instance, ref bool __runOriginal)
            {
                FieldInfo hardpointSetField = typeof(Hardpoint).GetField("hardpointSet", BindingFlags.NonPublic | BindingFlags.Instance);
                if (hardpointSetField != null)
                {
                    HardpointSet hardpointSet = (HardpointSet)hardpointSetField.GetValue(__instance);
                    if (hardpointSet != null && hardpointSet.name.Contains("Bay"))
                    {
                        __runOriginal = false;
                        return;
                    }
                }
            }
        }
    }
}
