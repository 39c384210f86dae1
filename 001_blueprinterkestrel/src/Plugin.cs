/*
 * BepInEx entry point. The plugin loads only when the blueprinter plugin is present. Awake stores
 * the logger for the patch classes, then applies all Harmony patches in the assembly.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace blueprinter.kestrel;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
[BepInDependency("com.brarirex.blueprinter", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    internal static new ManualLogSource Log;
    private Harmony harmony;

    private void Awake()
    {
        // Log is set before PatchAll, so the patches can log through it.
        Log = Logger;
        harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);
        harmony.PatchAll();
        Logger.LogInfo($"Plugin {MyPluginInfo.PLUGIN_GUID} is loaded!");
    }
}
