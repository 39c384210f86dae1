using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Does BepInEx's and the game's part: creates each [BepInPlugin] class of the plug-in assemblies on a GameObject,
    /// loads the main-menu scene once and runs the player loop. Public so that the tests start the plug-ins the same way.
    /// </summary>
    public static class PluginHost
    {
        public const string MainMenuScene = "MainMenu";
        public static readonly string[] DefaultPlugins = { "blueprinter.kestrel.dll", "qol.dll" };

        public static List<BaseUnityPlugin> StartPlugins(IEnumerable<string> assemblyPaths)
        {
            // The game's loading screen, which stays up while the plug-ins start (qol dresses it on a client).
            var loadingScreen = new GameObject("LoadingScreen", typeof(Canvas), typeof(LoadingScreen));
            new GameObject("background", typeof(Image), typeof(AspectRatioFitter)).transform.SetParent(loadingScreen.transform, false);
            UnityEngine.Object.DontDestroyOnLoad(loadingScreen);
            var plugins = new List<BaseUnityPlugin>();
            foreach (string path in assemblyPaths)
            {
                Assembly assembly = LoadAssembly(path);
                foreach (Type type in assembly.GetTypes().Where(t =>
                             typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    var holder = new GameObject(type.GetCustomAttribute<BepInPlugin>().GUID);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    plugins.Add((BaseUnityPlugin)holder.AddComponent(type));
                }
            }
            PlayerLoop.LoadScene(MainMenuScene);
            return plugins;
        }

        // An assembly already loaded under the same name is used as it is, so the tests and the host share one copy.
        private static Assembly LoadAssembly(string path)
        {
            string full = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path));
            string name = AssemblyName.GetAssemblyName(full).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(full);
        }

        // Arguments: the seconds to run (default 10), -batchmode for a dedicated server, and plug-in paths.
        public static void Main(string[] args)
        {
            float seconds = 10f;
            var paths = new List<string>();
            foreach (string arg in args)
            {
                if (arg == "-batchmode") Application.isBatchMode = true;
                else if (float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float s)) seconds = s;
                else paths.Add(arg);
            }
            StartPlugins(paths.Count > 0 ? paths : DefaultPlugins);
            PlayerLoop.Run(seconds);
        }
    }
}
