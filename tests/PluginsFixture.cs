using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Host;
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

        public void Dispose() => Logger.Listeners.Remove(this);
    }

    [CollectionDefinition("Plugins", DisableParallelization = true)]
    public sealed class PluginsCollection : ICollectionFixture<PluginsFixture> { }
}
