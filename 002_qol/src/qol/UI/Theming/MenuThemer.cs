using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace qol.UI.Theming;

public static class MenuThemer
{
    // The menu canvas appears a few frames after a scene load; past this many seconds it is not coming.
    private const float MaxWait = 10f;
    private static ManualLogSource logger;
    private static bool oneTimeApplied;

    public static void Initialize(ManualLogSource log) => logger = log;

    public static IEnumerator ApplyOneTimeTheme(bool notDedicatedServer)
    {
        if (!notDedicatedServer || oneTimeApplied)
            yield break;
        oneTimeApplied = true;
        yield return ApplyWhenReady("one-time");
    }

    public static IEnumerator ApplySceneTheme(bool notDedicatedServer)
    {
        if (!notDedicatedServer)
            yield break;
        yield return ApplyWhenReady("scene");
    }

    // The main menu's canvas is the Canvas above the game's MainMenu component.
    private static IEnumerator ApplyWhenReady(string kind)
    {
        Canvas canvas = null;
        float start = Time.time;
        while (canvas == null)
        {
            if (Time.time - start > MaxWait)
            {
                logger.LogWarning($"[MenuThemer] No main menu canvas after {MaxWait}s, {kind} theme skipped");
                yield break;
            }
            // Waits first: on a scene load the new menu is not there yet.
            yield return null;
            MainMenu menu = Object.FindObjectOfType<MainMenu>();
            canvas = menu != null ? menu.GetComponentInParent<Canvas>() : null;
        }

        // GetBestFont is the plug-in's own private choice; the themer uses the same font.
        QOLPlugin plugin = Object.FindObjectOfType<QOLPlugin>();
        Font font = plugin != null ? Traverse.Create(plugin).Method("GetBestFont").GetValue<Font>() : null;

        Text[] texts = canvas.GetComponentsInChildren<Text>(true);
        foreach (Text text in texts)
        {
            if (font != null)
                text.font = font;
            text.color = QOLPlugin.primaryWhite;
        }
        // A button face is an image with its label below it; the menu background keeps its own colours.
        int images = 0;
        foreach (Image image in canvas.GetComponentsInChildren<Image>(true))
        {
            if (image.gameObject.name == "Background")
                continue;
            image.color = image.GetComponentInChildren<Text>(true) != null ? QOLPlugin.primaryGreen : QOLPlugin.secondaryWhite;
            images++;
        }
        logger.LogInfo($"[MenuThemer] Applied {kind} theme to {texts.Length} texts and {images} images");
    }
}
