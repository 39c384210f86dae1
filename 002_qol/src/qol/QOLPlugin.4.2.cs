using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace qol
{
    public partial class QOLPlugin
    {
        public static class NavLightsPatch
        {
            // Check time of day directly without using private methods
            private static bool IsNightTime()
            {
                // Get LevelInfo directly from the scene
                LevelInfo levelInfo = GameObject.Find("LevelInfo")?.GetComponent<LevelInfo>();
                // Without an active "LevelInfo" object, it is treated as daytime and the original
                // runs. Night spans 18.0 inclusive to 6.0 exclusive, so 18.0 counts as night and
                // 6.0 does not.
                if (levelInfo == null)
                    return false;

                // Using timeOfDay from game
                float timeOfDay = levelInfo.timeOfDay;

                // Night is between sunset (18.0) and sunrise (6.0)
                return (timeOfDay < 6.0f || timeOfDay >= 18.0f);
            }

            // Prefix method for standard lights
            public static bool Prefix_NavLight_OnSetGear(object __instance, Aircraft.OnSetGear e)
            {
                // Force enable during nighttime
                if (IsNightTime())
                {
                    // Call Toggle with true parameter
                    AccessTools.Method(__instance.GetType(), "Toggle")?.Invoke(__instance, new object[] { true });
                    // At night the original is skipped whatever the gear state. If no Toggle
                    // method is found, nothing is switched on, but the original is still skipped.
                    return false; // Skip original method
                }
                return true; // Run original method during daytime
            }
        }
    }
}
