using System.Collections.Generic;
using BepInEx.Logging;
namespace qol.Multiplayer;

// Tracks which players' member-data callbacks have arrived; WaitForMemberDataCallback polls it.
public static class ModVerificationManager
{
    private static ManualLogSource logger;
    private static readonly HashSet<ulong> received = new HashSet<ulong>();

    public static void Initialize(ManualLogSource log)
    {
        logger = log;
        received.Clear();
        logger.LogInfo("[ModVerification] Initialized");
    }

    public static bool IsVerificationPending(ulong steamId) => !received.Contains(steamId);

    // A failed update also ends the wait: Steam will not send another callback for it.
    public static void OnMemberDataUpdated(ulong steamId, bool success)
    {
        received.Add(steamId);
        if (success)
            logger.LogInfo($"[ModVerification] Member data received for SteamID: {steamId}");
        else
            logger.LogError($"[ModVerification] Member data update failed for SteamID: {steamId}");
    }
}
