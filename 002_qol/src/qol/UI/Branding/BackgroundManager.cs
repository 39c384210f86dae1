using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
namespace qol.UI.Branding;

public static class BackgroundManager
{
    private static ManualLogSource logger;
    private static IList<string> backgrounds;
    private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    private static int nextBackground;

    public static void Initialize(ManualLogSource log, IList<string> backgroundNames)
    {
        logger = log;
        backgrounds = backgroundNames;
    }

    // name is the resource's file name with its extension, embedded as "<assembly>.Resources.<name>".
    // cache keeps the texture, so the loading screen and every menu visit share one copy.
    public static Texture2D LoadTextureFromResources(string name, bool cache)
    {
        if (textures.TryGetValue(name, out Texture2D cached) && cached != null)
            return cached;

        Assembly assembly = Assembly.GetExecutingAssembly();
        byte[] bytes;
        using (Stream stream = assembly.GetManifestResourceStream($"{assembly.GetName().Name}.Resources.{name}"))
        {
            if (stream == null)
            {
                logger.LogError($"[BackgroundManager] Embedded image {name} not found");
                return null;
            }
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                bytes = memory.ToArray();
            }
        }

        // LoadImage resizes the texture to the image's own size.
        Texture2D texture = new Texture2D(2, 2);
        if (!texture.LoadImage(bytes))
        {
            logger.LogError($"[BackgroundManager] Embedded image {name} could not be decoded");
            return null;
        }
        texture.name = name;
        if (cache)
            textures[name] = texture;
        return texture;
    }

    // The menu's background is the Image named "Background" on the canvas above the game's MainMenu.
    // Each call takes the next background in turn, so every visit to the menu shows a different one.
    public static void ReplaceBackgroundImage()
    {
        if (backgrounds == null || backgrounds.Count == 0)
            return;
        MainMenu menu = Object.FindObjectOfType<MainMenu>();
        Canvas canvas = menu != null ? menu.GetComponentInParent<Canvas>() : null;
        Image image = canvas != null ? canvas.transform.Find("Background")?.GetComponent<Image>() : null;
        if (image == null)
        {
            logger.LogWarning("[BackgroundManager] No menu background image in this scene");
            return;
        }

        string name = backgrounds[nextBackground++ % backgrounds.Count];
        Texture2D texture = LoadTextureFromResources(name, true);
        if (texture == null)
            return;
        image.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        logger.LogInfo($"[BackgroundManager] Menu background set to {name}");
    }
}
