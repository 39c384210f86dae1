using System;
using System.Collections;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace qol.UI.Branding;

public static class VersionWatermark
{
    private const string ObjectName = "QOL Version Watermark";
    // The scene's canvas appears a few frames after a scene load; past this many seconds it is not coming.
    private const float MaxWait = 10f;
    private static ManualLogSource logger;
    private static bool beta;
    private static bool trailer;
    private static string modName;

    public static void Initialize(ManualLogSource log, bool isBeta, bool isTrailer, string guid2)
    {
        logger = log;
        beta = isBeta;
        trailer = isTrailer;
        modName = guid2;
    }

    // Trailer footage is recorded clean, so trailer mode gets no watermark.
    public static IEnumerator AddWhenReady(bool notDedicatedServer, Func<Font> getFont)
    {
        if (!notDedicatedServer || trailer)
            yield break;

        Canvas canvas = null;
        float start = Time.time;
        while (canvas == null)
        {
            if (Time.time - start > MaxWait)
            {
                logger.LogWarning($"[VersionWatermark] No canvas in scene {SceneManager.GetActiveScene().name} after {MaxWait}s");
                yield break;
            }
            // Waits first: on a scene load the new scene's canvas is not there yet.
            yield return null;
            canvas = FindSceneCanvas();
        }

        // The canvas goes with its scene, so one watermark per canvas is one per scene.
        if (canvas.transform.Find(ObjectName) != null)
            yield break;

        GameObject go = new GameObject(ObjectName);
        go.transform.SetParent(canvas.transform, false);
        Text text = go.AddComponent<Text>();
        text.font = getFont();
        text.text = $"{modName} v{QOLPlugin.PluginVersion}{(beta ? " BETA" : "")}";
        text.color = QOLPlugin.secondaryWhite;
        logger.LogInfo($"[VersionWatermark] Added \"{text.text}\" to {canvas.name}");
    }

    // A root canvas of the active scene; objects kept across loads (the loading screen) belong to another scene.
    private static Canvas FindSceneCanvas()
    {
        int scene = SceneManager.GetActiveScene().handle;
        foreach (Canvas canvas in Object.FindObjectsOfType<Canvas>())
            if (canvas.transform.parent == null && canvas.gameObject.scene.handle == scene)
                return canvas;
        return null;
    }
}
