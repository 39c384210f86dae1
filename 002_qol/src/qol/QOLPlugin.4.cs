/*
 * Replaces the carrier tooltip's content with a count of qualifying hangars, and Prepare returning
 * false keeps Harmony from applying it.
 */
using HarmonyLib;
using qol.HarmonyPatches.Configs;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace qol;

public partial class QOLPlugin
{
    [HarmonyPatch]
    public static class ExtendedShipTypesPatch
    {
        /// <summary>
        /// Looked up on first use and kept for later calls. It stays null only if the lookup fails,
        /// in which case the game's own method runs.
        /// </summary>
        private static FieldInfo _listToolTipsField;
        
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return false;
        }
        
        [HarmonyPatch(typeof(MapToolTip), "RefreshCarrierTooltip")]
        [HarmonyPrefix]
        public static bool RefreshCarrierTooltip_Prefix(Airbase airbase, MapToolTip __instance)
        {
            // Cache the field info on first access
            if (_listToolTipsField == null)
            {
                _listToolTipsField = typeof(MapToolTip).GetField("listToolTips", 
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                
                if (_listToolTipsField == null)
                {
                    QOLPlugin.logger.LogError("Failed to find listToolTips field in MapToolTip class");
                    return true;  // Continue with original method if reflection fails
                }
            }

            // Get the list from the instance
            var listToolTips = _listToolTipsField.GetValue(__instance) as List<TooltipItem>;
            if (listToolTips == null || listToolTips.Count == 0)
            {
                return true;  // Continue with original method if list is null or empty
            }

            // Only the first tooltip item is used. Any others in the list are left as the earlier
            // state set them.
            var tooltip = listToolTips[0];
            tooltip.gameObject.SetActive(true);
            
            int aircraftCount = 0;
            // Each hangar that is not disabled and whose attached unit's definition code is in
            // ShipTypeConfigs.CarrierTypeCodes adds one. For example, two such hangars plus a
            // disabled one give 2.
            if (airbase.AnyHangarsAvailable())
            {
                // Count carrier-type hangars
                for (int i = 0; i < airbase.hangars.Count; i++)
                {
                    if (!airbase.hangars[i].Disabled && ShipTypeConfigs.CarrierTypeCodes.Contains(airbase.hangars[i].attachedUnit.definition.code))
                    {
                        aircraftCount += 1;
                    }
                }
            }

            // The carrier sprite is tinted white when the count is above zero and grey at zero,
            // with the count shown as the number.
            tooltip.Setup(GameAssets.i.hangarSprite_carrier, 
                         new Color?(aircraftCount > 0 ? Color.white : Color.grey), 
                         null, 
                         new int?(aircraftCount));

            return false;  // Skip original method since we've completely replaced its functionality
        }
    }
}
