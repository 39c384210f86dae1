using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Host;
using qol;
using qol.PatchConfig;
using Xunit;

namespace Tests
{
    /// <summary>Starts both plug-ins once through host/'s code and records every log line.</summary>
    public sealed class PluginsFixture : ILogListener, IDisposable
    {
        public readonly List<LogEventArgs> Log = new List<LogEventArgs>();
        public readonly List<BaseUnityPlugin> Plugins;

        public PluginsFixture()
        {
            Logger.Listeners.Add(this);
            // A user's edited qol cfg, there before the plug-ins start.
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.fennoro.qol.cfg"),
                "[Graphics]\nqualityLevel = 2\nshadowResolution = veryhigh\nshadowDistance = 250\nterrainTreeDistance = 500\nLODcrossFade = true\n");
            Plugins = PluginHost.StartPlugins(PluginHost.DefaultPlugins);
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (Log) Log.Add(eventArgs);
        }

        public int Count(LogLevel level, string text)
        {
            lock (Log) return Log.Count(e => e.Level == level && e.Data.ToString().Contains(text));
        }

        // Removes only the patches this instance owns: Harmony's UnpatchAll(id) removes by patch method, so it would
        // also drop the plug-in's own patches made with the same methods.
        public static void Unpatch(HarmonyLib.Harmony harmony)
        {
            foreach (System.Reflection.MethodBase method in HarmonyLib.Harmony.GetAllPatchedMethods().ToList())
                harmony.Unpatch(method, HarmonyLib.HarmonyPatchType.All, harmony.Id);
        }

        // Applies the named qol patch classes through a temporary Harmony instance while the switch registry reads the
        // given .cfg text, runs check while they are applied, then removes them and gives the registry back the plug-in's
        // own Config. Answers the names of the methods they patched.
        public string[] Patched(string cfg, Action check, params string[] classes)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, cfg);
            var harmony = new HarmonyLib.Harmony("test.switch");
            try
            {
                PatchConfigRegistry.Initialize(new ConfigFile(path));
                foreach (string name in classes) harmony.CreateClassProcessor(HarmonyLib.AccessTools.Inner(typeof(QOLPlugin), name)).Patch();
                check?.Invoke();
                return harmony.GetPatchedMethods().Select(m => m.Name).OrderBy(n => n).ToArray();
            }
            finally
            {
                Unpatch(harmony);
                PatchConfigRegistry.Initialize(Plugins.OfType<QOLPlugin>().Single().Config);
                File.Delete(path);
            }
        }

        public void Dispose() => Logger.Listeners.Remove(this);
    }

    [CollectionDefinition("Plugins", DisableParallelization = true)]
    public sealed class PluginsCollection : ICollectionFixture<PluginsFixture> { }
}
