using BepInEx.Logging;
using UnityEngine;
namespace qol.Multiplayer;

// The static Harmony patches have no MonoBehaviour of their own to run coroutines on. This one lives
// on its own object that survives scene loads, so a running check is not cut off by a level change.
public class CoroutineRunner : MonoBehaviour
{
    public static CoroutineRunner Instance;

    public static void Initialize(ManualLogSource logger)
    {
        if (Instance != null)
            return;
        GameObject go = new GameObject("QOL CoroutineRunner");
        DontDestroyOnLoad(go);
        Instance = go.AddComponent<CoroutineRunner>();
        logger.LogInfo("[CoroutineRunner] Initialized");
    }
}
