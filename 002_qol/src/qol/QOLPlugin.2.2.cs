/*
 * Draws a line on the map tooltip from the hovered aircraft toward each target its weapon manager
 * lists. The first target reuses the tooltip's own line1 image and every further target gets a
 * clone of it. The MapToolTip fields line1 and icon are private, so they are read through
 * reflection handles found once in the static constructor. The RefreshAirUnitTooltip postfix grows
 * the shared clone pool, then sizes, rotates and colours one line per target. The ResetAll postfix
 * hides the clones, and the pool keeps them for reuse.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
namespace qol;

public partial class QOLPlugin
{
    [HarmonyPatch]
    public static class MapToolTip_AircraftLinesPatch
    {
        /// <summary>
        /// Clones of line1 for targets after the first: entry i - 1 serves target i. The list is
        /// static, so every MapToolTip shares it. It only grows, and surplus entries are hidden
        /// rather than destroyed.
        /// </summary>
        private static List<Image> additionalLines = new List<Image>();
        
        /// <summary>
        /// Both handles are filled by the static constructor and stay null if the field is not
        /// found, in which case the ?. reads below yield null.
        /// </summary>
        private static FieldInfo line1Field;
        private static FieldInfo iconField;

        /// <summary>
        /// Harmony calls this before patching and skips the whole class when it returns false, so
        /// these postfixes are not applied while it returns false.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return false;
        }
        
        /// <summary>
        /// Runs once before the class is first used. Public and non-public instance members are
        /// both searched, so the lookup does not depend on the fields' visibility. A failed lookup
        /// is only logged.
        /// </summary>
        static MapToolTip_AircraftLinesPatch()
        {
            // Cache private fields
            line1Field = typeof(MapToolTip).GetField("line1", 
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            iconField = typeof(MapToolTip).GetField("icon", 
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                
            if (line1Field == null)
            {
                QOLPlugin.logger.LogError("Failed to find line1 field in MapToolTip!");
            }
            if (iconField == null)
            {
                QOLPlugin.logger.LogError("Failed to find icon field in MapToolTip!");
            }
        }
        
        /// <summary>
        /// Runs after the game has filled the tooltip. A unit that is not an aircraft, a missing
        /// weapon manager or a null line1 each return before any line is touched. A missing icon
        /// only leaves every distance at 0.
        /// </summary>
        [HarmonyPatch(typeof(MapToolTip), "RefreshAirUnitTooltip")]
        [HarmonyPostfix]
        static void RefreshAirUnitTooltip_Postfix(MapToolTip __instance, Unit unit)
        {
            QOLPlugin.logger.LogInfo($"RefreshAirUnitTooltip_Postfix called for unit: {unit?.name}");

            Aircraft aircraft = unit as Aircraft;
            if (aircraft == null)
            {
                QOLPlugin.logger.LogWarning("Unit is not an aircraft");
                return;
            }

            if (aircraft.weaponManager == null)
            {
                QOLPlugin.logger.LogWarning("Aircraft has no weapon manager");
                return;
            }

            // Get components
            Image line1 = (Image)line1Field?.GetValue(__instance);
            MapIcon mapIcon = (MapIcon)iconField?.GetValue(__instance);

            if (line1 == null)
            {
                QOLPlugin.logger.LogError("line1 is null!");
                return;
            }

            if (mapIcon == null)
            {
                QOLPlugin.logger.LogWarning("icon is null - will use default distance calculation");
            }

            List<Unit> targets = aircraft.weaponManager.GetTargetList();
            if (targets == null || targets.Count == 0)
            {
                QOLPlugin.logger.LogInfo("No targets found");
                return;
            }

            QOLPlugin.logger.LogInfo($"Processing {targets.Count} targets");

            // Ensure we have enough line segments
            EnsureEnoughLines(__instance, line1, targets.Count);

            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i] == null)
                {
                    QOLPlugin.logger.LogWarning($"Target {i} is null");
                    continue;
                }

                // With three targets, target 0 draws on line1 and targets 1 and 2 draw on
                // additionalLines[0] and [1].
                Image currentLine = (i == 0) ? line1 : additionalLines[i - 1];
                if (currentLine == null)
                {
                    QOLPlugin.logger.LogError($"Line {i} is null!");
                    continue;
                }

                // Uses the position known to the unit's network HQ, not the target's true
                // position. A target the HQ cannot place is skipped, and its line keeps whatever
                // state it had before.
                if (!unit.NetworkHQ.TryGetKnownPosition(targets[i], out var tpos))
                {
                    QOLPlugin.logger.LogWarning($"Could not get position for target {i}");
                    continue;
                }

                Vector3 normalDirection = FastMath.Direction(unit.GlobalPosition(), tpos);
                // Dropping the vertical part makes the angle below a pure map heading.
                Vector3 horizontalDirection = new Vector3(normalDirection.x, 0f, normalDirection.z);

                float distance = 0f;
                // The angle is measured clockwise from world forward as seen from above, so a
                // target due east gives +90. It is negated for the UI rotation because a positive
                // z rotation turns counterclockwise on screen.
                float angle = Vector3.SignedAngle(Vector3.forward, horizontalDirection, Vector3.up);

                // Get distance from map icon if available
                if (DynamicMap.TryGetMapIcon(targets[i], out UnitMapIcon targetIcon) && mapIcon != null)
                {
                    distance = Vector3.Distance(targetIcon.transform.localPosition, mapIcon.transform.localPosition);
                    QOLPlugin.logger.LogInfo($"Target {i} distance: {distance}");
                }
                else
                {
                    QOLPlugin.logger.LogWarning($"Could not find map icon for target {i}");
                }

                // The line is 1 unit wide and its length is scaled by the map image's x scale so
                // it follows map zoom. For example, a distance of 40 at scale 2 gives a height of
                // 80.
                currentLine.rectTransform.sizeDelta = new Vector2(1f, distance * SceneSingleton<DynamicMap>.i.mapImage.transform.localScale.x);
                currentLine.rectTransform.localEulerAngles = new Vector3(0f, 0f, -angle);

                // The colour comes from the aircraft's selected weapon station, not from the
                // target, so all lines share it. The checks run in order: jammer gives yellow,
                // then anti-surface gives red, then anti-air gives cyan, and grey is kept
                // otherwise. A weapon rated for both surface and air therefore draws red.
                Color color = Color.grey;
                var currentWeapon = aircraft.weaponManager.currentWeaponStation;
                if (currentWeapon != null && currentWeapon.WeaponInfo != null)
                {
                    if (currentWeapon.WeaponInfo.jammer)
                    {
                        color = Color.yellow;
                    }
                    else if (currentWeapon.WeaponInfo.effectiveness.antiSurface > 0f)
                    {
                        color = Color.red;
                    }
                    else if (currentWeapon.WeaponInfo.effectiveness.antiAir > 0f)
                    {
                        color = Color.cyan;
                    }

                    QOLPlugin.logger.LogInfo($"Target {i} color set to {color}");
                }

                // The alpha of 0.6 applies to every colour, grey included.
                color.a = 0.6f;
                currentLine.color = color;
                currentLine.enabled = true;
                
                QOLPlugin.logger.LogInfo($"Enabled line for target {i}");
            }
        }

        /// <summary>
        /// Only the clones are hidden here. line1 belongs to the tooltip itself and is left to the
        /// game's own ResetAll.
        /// </summary>
        [HarmonyPatch(typeof(MapToolTip), "ResetAll")]
        [HarmonyPostfix]
        static void ResetAll_Postfix(MapToolTip __instance)
        {
            QOLPlugin.logger.LogInfo("ResetAll called");
            
            // Disable all additional lines
            foreach (Image line in additionalLines)
            {
                if (line != null)
                {
                    line.enabled = false;
                    line.rectTransform.sizeDelta = Vector2.zero;
                }
            }
        }
        
        /// <summary>
        /// The count includes line1, so the pool must hold requiredCount - 1 clones. With
        /// requiredCount 4 and one clone pooled, two are created. Pool entries from index
        /// requiredCount - 1 onward are then hidden, so with 2 targets and 3 clones, indices 1 and
        /// 2 go dark.
        /// </summary>
        private static void EnsureEnoughLines(MapToolTip instance, Image line1, int requiredCount)
        {
            QOLPlugin.logger.LogInfo($"Ensuring we have {requiredCount} lines (currently have {additionalLines.Count + 1})");
            
            // Create new lines if needed
            int additionalNeeded = requiredCount - 1 - additionalLines.Count;
            if (additionalNeeded > 0)
            {
                if (line1 == null)
                {
                    QOLPlugin.logger.LogError("Cannot create lines - line1 is null!");
                    return;
                }
                
                if (line1.transform.parent == null)
                {
                    QOLPlugin.logger.LogError("Cannot create lines - line1 has no parent!");
                    return;
                }
                
                QOLPlugin.logger.LogInfo($"Creating {additionalNeeded} new lines");
                
                // Copy the original line multiple times
                for (int i = 0; i < additionalNeeded; i++)
                {
                    // The clone copies line1's current size, rotation and colour. It is placed
                    // under the same parent so it shares the tooltip's coordinate space.
                    Image newLine = GameObject.Instantiate(line1, line1.transform.parent);
                    // Names are numbered from 1 in pool order.
                    newLine.name = $"TargetLine_{additionalLines.Count + 1}";
                    additionalLines.Add(newLine);
                    QOLPlugin.logger.LogInfo($"Created new line: {newLine.name}");
                }
            }
            
            // Disable any extra lines
            for (int i = requiredCount - 1; i < additionalLines.Count; i++)
            {
                if (additionalLines[i] != null)
                {
                    additionalLines[i].enabled = false;
                    additionalLines[i].rectTransform.sizeDelta = Vector2.zero;
                    QOLPlugin.logger.LogInfo($"Disabled extra line {i}");
                }
            }
        }
    }
}
