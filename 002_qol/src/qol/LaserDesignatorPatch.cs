using HarmonyLib;
using Mirage;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace qol
{
    public partial class QOLPlugin
    {
        [HarmonyPatch(typeof(LaserDesignator))]
        public class LaserDesignatorPatch
        {
            /// <summary>
            /// Prepare returns false, so none of these patches are applied.
            /// </summary>
            [HarmonyPrepare]
            static bool Prepare() { return false; }

            // Originally intended to make line renderer affect the laser glow
            // Instead I want a line renderer to visualize the LD beam without modifying glow or beam renderer
            // Because then item will get nasty overlap artifacts rather than just a single renderer infront of another
            [HarmonyPatch("Awake")]
            [HarmonyPostfix]
            private static void AwakePostfix(LaserDesignator __instance)
            {
                __instance.gameObject.AddComponent<LineRenderer>();
            }

            // Patch into LaseTargets() method to kick off update coroutine
            [HarmonyPatch("LaseTargets")]
            [HarmonyPostfix]
            private static void LaseTargetsPostfix(LaserDesignator __instance)
            {
                // Each LaseTargets call starts another coroutine that loops until the designator
                // is destroyed. Repeated calls therefore run several updaters on the same
                // LineRenderer.
                __instance.StartCoroutine(LaserUpdateCoroutine(__instance));
            }

            // Coroutine to update line renderer every frame
            private static System.Collections.IEnumerator LaserUpdateCoroutine(LaserDesignator designator)
            {
                var lineRenderer = designator.GetComponent<LineRenderer>();
                // This setup only runs when Awake did not already add a renderer. A renderer added
                // in Awake keeps its default width, colors and material.
                if (lineRenderer == null)
                {
                    lineRenderer = designator.gameObject.AddComponent<LineRenderer>();
                    lineRenderer.startWidth = 0.01f;
                    lineRenderer.endWidth = 0.01f;
                    lineRenderer.positionCount = 2; // start with 2
                    lineRenderer.useWorldSpace = true;
                    lineRenderer.startColor = new Color(0f, 10f, 0f, 1); // Green start
                    lineRenderer.endColor = new Color(0f, 10f, 0f, 1);   // Green end
                    lineRenderer.enabled = false;
                    lineRenderer.material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                }

                // Unity's overloaded null check turns false once the designator is destroyed,
                // which ends the loop.
                while (designator != null && designator.gameObject != null)
                {
                    yield return null; // Wait for next frame

                    var targets = designator.GetLasedTargets();
                    if (targets != null && targets.Count > 0)
                    {
                        lineRenderer.enabled = true;
                        lineRenderer.material = new Material(Shader.Find("Universal Render Pipeline/Lit"));

                        // Set positions: each target gets its own segment (start, end pair)
                        lineRenderer.positionCount = targets.Count * 2;
                        for (int i = 0; i < targets.Count; i++)
                        {
                            if (targets[i] != null && targets[i].transform != null)
                            {
                                lineRenderer.SetPosition(i * 2, designator.transform.position); // Start at designator
                                lineRenderer.SetPosition(i * 2 + 1, targets[i].transform.position); // End at target
                            }
                        }
                    }
                    else
                    {
                        if (lineRenderer.enabled) lineRenderer.enabled = false;
                    }
                }
            }

            // Clean up on destroy
            [HarmonyPatch("OnDestroy")]
            [HarmonyPostfix]
            private static void OnDestroyPostfix(LaserDesignator __instance)
            {
                // After this, running coroutines stop at their next loop check, once the
                // designator reads as null.
                var lineRenderer = __instance.GetComponent<LineRenderer>();
                if (lineRenderer != null)
                {
                    UnityEngine.Object.Destroy(lineRenderer);
                }
            }
        }
    }
}
