/*
 * Applies command lines one by one through the supplied processLine callback and, on a client,
 * shows progress on the loading screen. The caller supplies the logger, the callback, the font
 * source and the colours through the constructor. Run is a coroutine: it has to be stepped by
 * Unity or by a caller's MoveNext loop, as ThreadedProcessor does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using qol.Utilities;

namespace qol.CommandProcessing.Processing;

public class ProcessingContext
{
    // On the client a frame passes after this many lines, so the loading screen stays live.
    private const int LinesPerFrame = 25;

    public readonly bool MultiThreadingEnabled;
    private readonly ManualLogSource logger;
    private readonly bool notDedicatedServer, fastLoad;
    private readonly string modName;
    private readonly Action<string> processLine;
    private readonly Func<Font> getFont;
    private readonly Color primaryWhite, primaryGreen, secondaryWhite;
    private Text progressText;

    public ProcessingContext(ManualLogSource logger, bool notDedicatedServer, bool fastLoad, bool multiThreadingEnabled, string modName,
        Action<string> processLine, Func<Font> getFont, Color primaryWhite, Color primaryGreen, Color secondaryWhite)
    {
        this.logger = logger;
        this.notDedicatedServer = notDedicatedServer;
        this.fastLoad = fastLoad;
        MultiThreadingEnabled = multiThreadingEnabled;
        this.modName = modName;
        this.processLine = processLine;
        this.getFont = getFont;
        this.primaryWhite = primaryWhite;
        this.primaryGreen = primaryGreen;
        this.secondaryWhite = secondaryWhite;
    }

    /// <summary>
    /// Blank lines and lines starting with '#' are dropped, and null text gives an empty list. Trim
    /// also removes the "\r" left by Windows line ends.
    /// </summary>
    internal static List<string> CommandLines(string text) =>
        (text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#').ToList();

    // Applies the lines in order on the main thread, which game objects require.
    internal IEnumerator Run(List<string> lines, string version)
    {
        // With a null version, Trim drops the trailing space and the label is just the mod name.
        string label = $"{modName} {version}".Trim();
        logger.LogInfo($"[Config] {label}: {lines.Count} command lines");
        for (int i = 0; i < lines.Count; i++)
        {
            processLine(lines[i]);
            if (notDedicatedServer && !fastLoad && (i + 1) % LinesPerFrame == 0)
            {
                ShowProgress(version, i + 1, lines.Count);
                yield return null;
            }
        }
        // Because done equals total here, this final update turns the text green.
        ShowProgress(version, lines.Count, lines.Count);
        logger.LogInfo($"[Config] {label}: done");
    }

    private void ShowProgress(string version, int done, int total)
    {
        if (!notDedicatedServer)
            return;
        if (progressText == null)
        {
            // The text object is created once under the loading screen and then reused. Without a
            // LoadingScreen object no progress is shown, and the lookup is tried again on the next
            // update.
            GameObject screen = PathLookup.Find("LoadingScreen", true);
            if (screen == null)
                return;
            var textObject = new GameObject("qolConfigProgress");
            textObject.transform.SetParent(screen.transform, false);
            progressText = textObject.AddComponent<Text>();
            progressText.font = getFont();
        }
        progressText.color = done < total ? primaryWhite : primaryGreen;
        progressText.text = $"{modName} <color=#{Hex(secondaryWhite)}>{version}</color> {done}/{total}";
    }

    /// <summary>
    /// Gives RRGGBB with each channel clamped to 0–1 and truncated, e.g. 0.7 → 178.5 → 178 → "B2".
    /// </summary>
    private static string Hex(Color c) => string.Concat(new[] { c.r, c.g, c.b }.Select(x => ((int)(Math.Clamp(x, 0f, 1f) * 255)).ToString("X2")));
}
