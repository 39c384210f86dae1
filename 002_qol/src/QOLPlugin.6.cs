/*
 * Shows weapon mount details while the pointer hovers over an aircraft weapon selector or one of
 * its dropdown options, and clears them when it leaves. The selector component, on Start, attaches
 * the option component to the dropdown template's toggle and passes on its selector and menu
 * references. Because dropdown items are cloned from that template, every option then carries
 * these references. A Harmony transpiler swaps the integer 1000 for 0 in Aircraft's nested
 * EjectionSequence iterator. A config context reads an embedded config and runs it through a
 * threaded or single-thread processor as a coroutine on the plugin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Mirage;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Steamworks;
using BepInEx;
using HarmonyLib;
using UnityEngine.UI;
using qol.CommandProcessing.Processing;
namespace qol;

public partial class QOLPlugin : BaseUnityPlugin
{
    /// <summary>
    /// selectionMenu must be assigned before Start runs, because Start copies it into the option
    /// component.
    /// </summary>
    public class WeaponSelectorDescriptionOnHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private TMP_Dropdown dropdown;

        private WeaponSelector weaponSelector;

        public AircraftSelectionMenu selectionMenu;

        void Start()
        {
            weaponSelector = GetComponent<WeaponSelector>();
            // The dropdown is a private field of WeaponSelector, so it is read by reflection
            // through Traverse.
            dropdown = Traverse.Create(weaponSelector).Field("dropdown").GetValue<TMP_Dropdown>();
            var template = dropdown.template;
            if (template != null) {
                var toggle = template.GetComponentInChildren<Toggle>();
                if (toggle != null) {
                    // The check leaves at most one option component on the template toggle.
                    if (toggle.GetComponent<WeaponDropdownDescriptionOnHover>() == null) {
                        toggle.gameObject.AddComponent<WeaponDropdownDescriptionOnHover>();
                        var comp = toggle.gameObject.GetComponent<WeaponDropdownDescriptionOnHover>();
                        comp.weaponSelector = weaponSelector;
                        comp.selectionMenu = selectionMenu;
                    }
                }
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // If weaponSelector is null, this passes null, the same value OnPointerExit passes.
            var mount = weaponSelector?.GetValue();
            DisplayMountInfo(selectionMenu, mount);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            DisplayMountInfo(selectionMenu, null);
        }
    }

    public class WeaponDropdownDescriptionOnHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private TMP_Dropdown dropdown;

        private TMPro.TMP_Text itemLabel;

        public WeaponSelector weaponSelector;
        public AircraftSelectionMenu selectionMenu;

        void Start()
        {
            dropdown = GetComponentInParent<TMP_Dropdown>();
            // If no child named "Item Label" exists, itemLabel stays null and OnPointerEnter does
            // nothing.
            itemLabel = transform.Find("Item Label")?.GetComponent<TMPro.TMP_Text>();

        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (dropdown != null && itemLabel != null) {
                var optionText = itemLabel.text;
                WeaponMount mount = null;
                // The "Empty" option maps to no mount, so nothing is displayed for it.
                if (optionText != "Empty") {
                    // The label text is matched against mountName in the selector's private
                    // getCache list, and the first match wins. A label "X" with no cached mount
                    // named "X" logs an error and displays nothing.
                    var getCache = Traverse.Create(weaponSelector).Field("getCache").GetValue<List<WeaponMount>>();
                    var found = getCache.Find(obj => obj.mountName == optionText);
                    if (found == null) {
                        logger.LogError($"Couldn't find mount for displayName {optionText}");
                    }
                    mount = found;
                }
                if (mount != null) {
                    if (selectionMenu != null) {
                        DisplayMountInfo(selectionMenu, mount);
                    }
                }
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            DisplayMountInfo(selectionMenu, null);
        }
    }

    public static class EjectionSequencePatch
    {
        /// <summary>
        /// Replaces the int constant "1000" in the ejection sequence with 0.
        /// </summary>
        [HarmonyPatch]
        public static class EjectionSequenceMoveNextPatch
        {
            /// <summary>
            /// Returns the MoveNext of the first non-public nested type whose name contains
            /// "&lt;EjectionSequence&gt;d__", or null if no such type exists.
            /// </summary>
            static MethodBase TargetMethod()
            {
                // Find the EjectionSequence state machine class
                var stateMachineType = typeof(Aircraft)
                    .GetNestedTypes(BindingFlags.NonPublic)
                    .FirstOrDefault(t => t.Name.Contains("<EjectionSequence>d__"));

                return stateMachineType?.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }

            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                foreach (var code in instructions)
                {
                    // Every load of the int 1000 in MoveNext is replaced, not only the first one.
                    if (
                        (code.opcode == OpCodes.Ldc_I4 || code.opcode == OpCodes.Ldc_I4_S) &&
                        code.operand is int i && i == 1000
                    )
                    {
                        var newCode = new CodeInstruction(OpCodes.Ldc_I4, 0);
                        // Labels are copied so branches that targeted the original instruction
                        // still land on its replacement.
                        newCode.labels.AddRange(code.labels);
                        yield return newCode;
                        continue;
                    }
                    yield return code;
                }
            }
        }
    }

    /// <summary>
    /// plugin and assembly must be set before LoadConfig is called.
    /// </summary>
    private sealed class ConfigLoadContext
    {
        public QOLPlugin plugin;
        public Assembly assembly;

        internal void LoadConfig()
        {
            try
            {
                var configJson = ConfigLoader.LoadEmbeddedConfig(assembly, logger);
                // A null result means there is no embedded config, so no processing starts.
                if (configJson == null)
                {
                    return;
                }

                IEnumerator processor;

                if (this.plugin._processingContext.MultiThreadingEnabled)
                {
                    processor = new ThreadedProcessor(this.plugin._processingContext).Process(configJson);
                }
                else
                {
                    processor = new SingleThreadProcessor(this.plugin._processingContext, "1.1.8.0").Process(configJson);
                }

                // The try block covers loading and setup only. Steps the coroutine runs after its
                // first yield happen outside the try block.
                this.plugin.StartCoroutine(processor);
                logger.LogInfo($"Starting load process coroutine");
            }
            catch (Exception ex)
            {
                logger.LogError($"Failed processing config: {ex}");
            }
        }
    }
}
