using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx.Logging;

namespace qol.CommandProcessing.Processing;

public static class ConfigLoader
{
    private const string ResourceName = "qol.Resources.commands.qol";

    public static string LoadEmbeddedConfig(Assembly assembly, ManualLogSource logger)
    {
        using Stream stream = assembly.GetManifestResourceStream(ResourceName);
        if (stream == null)
        {
            logger.LogError($"[Config] Embedded resource {ResourceName} not found");
            return null;
        }
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    // Hex SHA-256 of the embedded config, null when it is absent.
    public static string GetResourceHash(Assembly assembly)
    {
        using Stream stream = assembly.GetManifestResourceStream(ResourceName);
        if (stream == null)
            return null;
        using SHA256 sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    // StartCoroutine runs this at once: the load, and the start of the processor coroutine, happen in the calling frame.
    public static IEnumerator Process(QOLPlugin plugin, Assembly assembly)
    {
        plugin.LoadConfig(assembly);
        yield break;
    }
}
