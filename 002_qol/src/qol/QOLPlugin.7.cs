/*
 * Before HintsTipsDisplay.Awake runs, replaces its hintsCSV with the text of an embedded resource,
 * so Awake loads these hints instead of the ones it was given.
 */
using System.Reflection;
using HarmonyLib;

namespace qol;

public partial class QOLPlugin
{
    [HarmonyPatch(typeof(HintsTipsDisplay))]
    public static class HintsTipsDisplayPatches
    {
        [HarmonyPatch("Awake")]
        [HarmonyPrefix]
        private static void AwakePrefix(HintsTipsDisplay __instance)
        {
            var assembly = Assembly.GetExecutingAssembly();

            // The resource name is the assembly's simple name followed by ".Resources.hints2.csv".
            // If no such resource exists the stream is null and the StreamReader constructor
            // throws ArgumentNullException.
            using (var stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".Resources.hints2.csv"))
            {
                using (var reader = new System.IO.StreamReader(stream))
                {
                    var csvText = reader.ReadToEnd();
                    __instance.hintsCSV = new UnityEngine.TextAsset(csvText);
                }
            }
        }
    }
}
