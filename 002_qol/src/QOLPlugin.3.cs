/*
 * Harmony patches nested in the plugin class tie multiplayer joins to matching mod versions
 * through Steam lobby metadata. They also reformat some unit readings, tag the game version string
 * and add diagnostic logging. A host stores PluginVersion under qolkey in both its lobby data and
 * its own member data. A joining client writes its member data and leaves lobbies whose lobby data
 * lacks that key, and the server reads each spawning remote player's member data and kicks on
 * mismatch. These coroutines share mplogger, PluginVersion, qolkey and IsModdedClient from the
 * plugin class, and several classes return false from Prepare, so Harmony leaves them unapplied.
 */
using BepInEx;
using HarmonyLib;
using NuclearOption.Networking;
using NuclearOption.Networking.Lobbies;
using Steamworks;
using System;
using System.Collections;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Logger = BepInEx.Logging.Logger;
using Menu = NuclearOption.Networking.Menu;

using qol.Multiplayer;
using qol.Extensions;
using qol.PatchConfig;
using qol.Utilities;
using MapEditor;
using Mirage;
using EventSystem = UnityEngine.EventSystems.EventSystem;
using UnitRegistry = MapEditor.UnitRegistry;
namespace qol;





public partial class QOLPlugin : BaseUnityPlugin
{
    [HarmonyPatch(typeof(NetworkManagerNuclearOption), "SpawnCharacter")]
    public static partial class ValidateModdedPlayersPatch
    {
        /// <summary>
        /// Runs after the game's SpawnCharacter for each spawned network player. The check is
        /// handed to a coroutine because it waits on timers, which a synchronous postfix cannot do.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(INetworkPlayer networkPlayer)
        {
            mplogger.LogWarning("[ValidateModdedPlayersPatch] SpawnCharacter postfix called for network player");

            // The coroutine runs on the shared CoroutineRunner rather than on the player object,
            // so when no runner exists the player is never validated.
            var coroutineRunner = CoroutineRunner.Instance;
            if (coroutineRunner == null)
            {
                mplogger.LogError("[ValidateModdedPlayersPatch] CoroutineRunner instance is null, cannot start validation");
                return;
            }

            mplogger.LogWarning("[ValidateModdedPlayersPatch] Starting validation coroutine");
            coroutineRunner.StartCoroutine(ValidatePlayer(networkPlayer));
        }

        /// <summary>
        /// Checks one remote player's published mod version against PluginVersion and kicks the
        /// player on mismatch. The order is: lobby lookup, identity, Player component, local-player
        /// skip, five-second wait, member-data read, then compare. Any failed lookup before the
        /// compare ends the coroutine without a kick, so a player whose state cannot be read is
        /// left connected.
        /// </summary>
        static IEnumerator ValidatePlayer(INetworkPlayer networkPlayer)
        {
            mplogger.LogWarning($"[ValidateModdedPlayersPatch] ValidatePlayer coroutine started");

            CSteamID lobbyId = LobbyHelper.GetCurrentLobby();
            mplogger.LogWarning($"[ValidateModdedPlayersPatch] Current lobby ID: {lobbyId.m_SteamID}");

            // A zero SteamID means LobbyHelper found no current lobby. Without a lobby there is no
            // member data to read, so validation is dropped instead of kicking.
            if (lobbyId.m_SteamID == 0)
            {
                mplogger.LogWarning($"[ValidateModdedPlayersPatch] No active lobby for validation, aborting");
                yield break;
            }

            // Get NetworkIdentity properly
            var identity = networkPlayer?.Identity;
            // The null-conditional read above means both a null networkPlayer and a player without
            // an identity end up in this branch.
            if (identity == null)
            {
                mplogger.LogError($"[ValidateModdedPlayersPatch] NetworkIdentity not found for player");
                yield break;
            }

            mplogger.LogWarning($"[ValidateModdedPlayersPatch] Found NetworkIdentity: {identity.NetId}");

            // Get Player component from the identity's GameObject
            var player = identity.GetComponent<Player>();
            // The Player component supplies the name, SteamID and IsLocalPlayer flag used below,
            // so an identity lacking it is not validated.
            if (player == null)
            {
                mplogger.LogError($"[ValidateModdedPlayersPatch] Player component not found");
                yield break;
            }

            mplogger.LogWarning($"[ValidateModdedPlayersPatch] Found Player: {player.PlayerName} (SteamID: {player.SteamID})");

            // Skip validation for local player (host)
            if (player.IsLocalPlayer)
            {
                mplogger.LogWarning($"[ValidateModdedPlayersPatch] Skipping validation for local player {player.PlayerName}");
                yield break;
            }

            mplogger.LogWarning($"[ValidateModdedPlayersPatch] Validating remote player {player.PlayerName} ({player.SteamID})");
            // The client publishes its member data only after joining (see ModHandshakePatch), so
            // reading at spawn time could find no value yet. This delay gives that write time to
            // land before it is checked.
            yield return new WaitForSeconds(5f);


            // Member data is stored per player inside the lobby; it is read here under the literal
            // key "qol" for the player's SteamID wrapped in a CSteamID.
            string theirModStatus = SteamMatchmaking.GetLobbyMemberData(lobbyId, new CSteamID(player.SteamID), "qol");

            // Null is treated as a failed lookup and ends the coroutine without a kick, unlike the
            // empty string handled next.
            if (theirModStatus == null)
            {
                mplogger.LogError($"[ValidateModdedPlayersPatch] Player {player.PlayerName} not found in lobby or lobby invalid");
                yield break;
            }

            // Empty means the player published nothing. Replacing it with "null" feeds the log
            // lines, and the comparison below still fails unless PluginVersion is that same text,
            // so such a player is kicked.
            if (string.IsNullOrEmpty(theirModStatus))
            {
                theirModStatus = "null";
                mplogger.LogWarning($"[ValidateModdedPlayersPatch] Player mod status is NULL/empty");
            }
            else
            {
                mplogger.LogWarning($"[ValidateModdedPlayersPatch] Player mod status retrieved: {theirModStatus}");
            }

            // The comparison is an exact, case-sensitive string match with no version parsing. For
            // example, "1.2" against "1.2.0" counts as a mismatch and leads to a kick.
            mplogger.LogWarning($"[ValidateModdedPlayersPatch] Expected version: {PluginVersion}, Actual: {theirModStatus}");

            // Handle version mismatch
            if (theirModStatus != PluginVersion)
            {
                mplogger.LogWarning($"[ValidateModdedPlayersPatch] Version mismatch detected! Kicking player {player.PlayerName}");

                //create multiline kick message for CalledKick method
                string newline = new string('\n', 30);
                // The 30 leading and 31 trailing newlines are part of the text handed to
                // KickReason. The color tags are TextMeshPro rich-text markup.
                string kickReasonMessage =newline + $"<color=red>{guid2} Mod v{PluginVersion} is required.</color>\n" +
                    $"Need help? Visit the Sample Wing Discord: discord.example/samplewing" + new string('\n', 31);
                
                string kickReasonTitle = "<color=yellow>[SW MP Manager]</color>";
                
                // KickReason is issued while the player is still connected; Disconnect comes only
                // after the one-second wait below.
                player.KickReason(kickReasonMessage, kickReasonTitle);
                mplogger.LogWarning($"[ValidateModdedPlayersPatch] Kick reason set for player {player.PlayerName}");

                // Wait a bit for the client to receive the reason
                yield return new WaitForSeconds(1f);

                mplogger.LogWarning($"[ValidateModdedPlayersPatch] Disconnecting player {player.PlayerName}");
                // The disconnect goes through the INetworkPlayer passed into the postfix, not
                // through the Player component.
                networkPlayer.Disconnect();
                mplogger.LogWarning($"[ValidateModdedPlayersPatch] Player {player.PlayerName} kicked successfully");
            }
            else
            {
                mplogger.LogWarning($"[ValidateModdedPlayersPatch] Player {player.PlayerName} validated successfully - versions match!");
            }
        }
    }




    /// <summary>
    /// Client-side handshake run after TryJoinLobby. Its Prepare returns false, so Harmony does not
    /// apply this class and HandshakeProcess is never started from here while that holds.
    /// </summary>
    [HarmonyPatch(typeof(SteamLobby), "TryJoinLobby")]
    public static class ModHandshakePatch
    {
        [HarmonyPrepare]
        static bool Prepare() { return false; }

        [HarmonyPostfix]
        static void Postfix()
        {
            // Only clients flagged by IsModdedClient publish a version. The null-conditional call
            // skips the handshake without any log if no CoroutineRunner exists.
            if (!IsModdedClient) return;

            // Start a proper handshake process
            CoroutineRunner.Instance?.StartCoroutine(HandshakeProcess());
        }

        /// <summary>
        /// Polls for the lobby, writes the local member data, confirms it reads back, then checks
        /// whether the lobby advertises the mod and leaves it if not. Each pass that finds no lobby
        /// waits 1 s. Each pass whose read-back fails waits 2 s on top of whatever
        /// WaitForMemberDataCallback yields.
        /// </summary>
        static IEnumerator HandshakeProcess()
        {
            mplogger.LogWarning("[ModHandshakePatch] HandshakeProcess coroutine started");

            int attempts = 0;
            // attempts is an int compared against this float, so passes run for attempts 0 through
            // 7: eight in all.
            const float timeout = 8f;
            CSteamID lobbyId = new CSteamID(0);

            // Wait for lobby connection
            while (attempts < timeout)
            {
                mplogger.LogWarning($"[ModHandshakePatch] Handshake attempt {attempts + 1}/{timeout}");

                // attempts is counted before the lobby test, so passes spent waiting for the lobby
                // use up the same budget as failed verifications.
                lobbyId = LobbyHelper.GetCurrentLobby();
                attempts++;
                if (lobbyId.m_SteamID == 0)
                {
                    mplogger.LogWarning($"[ModHandshakePatch] Waiting for lobby connection ({attempts}/{timeout})");
                    yield return new WaitForSeconds(1);
                    continue;
                }

                mplogger.LogWarning($"[ModHandshakePatch] Lobby found: {lobbyId.m_SteamID}, setting member data");

                // Set player data, not lobby data
                SteamMatchmaking.SetLobbyMemberData(lobbyId, qolkey, PluginVersion);

                mplogger.LogWarning($"[ModHandshakePatch] Set member data: {qolkey} = {PluginVersion}");

                // Wait for Steam to process the data
                yield return WaitForMemberDataCallback(SteamUser.GetSteamID().m_SteamID, 10f);

                // Verify it's set
                string memberData = SteamMatchmaking.GetLobbyMemberData(lobbyId, SteamUser.GetSteamID(), qolkey);
                // The read-back is for the local SteamID, so it confirms that Steam reports this
                // client's own entry.
                mplogger.LogWarning($"[ModHandshakePatch] Post-callback member data verification: {memberData}");

                // A match with PluginVersion ends the loop with lobbyId set. Anything else falls
                // through to the 2 s wait, and the next pass writes the member data again.
                if (!string.IsNullOrEmpty(memberData) && memberData == PluginVersion)
                {
                    mplogger.LogWarning($"[ModHandshakePatch] Member data verified successfully: {qolkey} = {memberData}");
                    break;
                }
                else
                {
                    mplogger.LogWarning($"[ModHandshakePatch] Member data verification failed, retrying...");
                }

                yield return new WaitForSeconds(2);
            }

            // Reached either after a verified break or after all eight passes. Only a zero lobby
            // ID aborts here, so a lobby that was found but never verified still proceeds to the
            // server check.
            if (lobbyId.m_SteamID == 0)
            {
                mplogger.LogError("[ModHandshakePatch] Failed to get lobby SteamID after all attempts");
                yield break;
            }

            mplogger.LogWarning($"[ModHandshakePatch] Lobby connection established: {lobbyId.m_SteamID}");

            // Check if server has mod with detailed info
            string serverModData = SteamMatchmaking.GetLobbyData(lobbyId, qolkey);
            // The server is judged by lobby data written by the host, not by member data. Any
            // non-empty value under qolkey counts as modded, whatever version it holds.
            bool serverHasMod = !string.IsNullOrEmpty(serverModData);
            mplogger.LogWarning($"[ModHandshakePatch] Server mod status check - HasMod: {serverHasMod}, Version: {serverModData}");

            if (!serverHasMod)
            {
                mplogger.LogWarning($"[ModHandshakePatch] Disconnecting from vanilla server ({lobbyId.m_SteamID})");

                // Without a network manager, the network connection is not stopped here, but the
                // Steam lobby is still left below.
                var networkManager = FindObjectOfType<NetworkManagerNuclearOption>();
                if (networkManager != null)
                {
                    mplogger.LogWarning($"[ModHandshakePatch] NetworkManager found, stopping connection");
                    // Stop(true) runs first, then the disconnect reason is stored, and only after
                    // that is Client.Disconnect called.
                    networkManager.Stop(true);
                    GameManager.SetDisconnectReason(new DisconnectInfo($"<color=red>{guid2} Mod is not supported on this server.</color>\nNeed help? Visit the Sample Wing Discord: discord.example/samplewing"));
                    mplogger.LogWarning($"[ModHandshakePatch] Disconnect reason set, disconnecting client");
                    networkManager.Client.Disconnect();
                }
                else
                {
                    mplogger.LogError($"[ModHandshakePatch] NetworkManager not found for disconnection");
                }

                mplogger.LogWarning($"[ModHandshakePatch] Leaving Steam lobby");
                // Leaving the Steam lobby happens whether or not a network manager was found.
                SteamMatchmaking.LeaveLobby(lobbyId);
                mplogger.LogWarning($"[ModHandshakePatch] Disconnected from vanilla server successfully");
            }
            else
            {
                mplogger.LogWarning($"[ModHandshakePatch] Joined modded server successfully!");
            }
        }
    }


    /// <summary>
    /// Host-side setup run after StartHostAsync. Prepare returns false, so Harmony does not apply
    /// this class while that holds.
    /// </summary>
    [HarmonyPatch(typeof(NetworkManagerNuclearOption), "StartHostAsync")]
    public static class HostHandshakePatch
    {
        [HarmonyPrepare]
        static bool Prepare() { return false; }

        /// <summary>
        /// A postfix on an async method runs once the method hands back its task, which can be
        /// before hosting has finished. That is why the lobby work is deferred to a coroutine.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(NetworkManagerNuclearOption __instance, HostOptions options)
        {
            mplogger.LogWarning($"[HostHandshakePatch] StartHostAsync postfix called");

            if (!IsModdedClient)
            {
                mplogger.LogWarning($"[HostHandshakePatch] Not a modded client, skipping host setup");
                return;
            }

            mplogger.LogWarning($"[HostHandshakePatch] Starting host setup process");

            // Don't access lobby data here - just set up the data after a simple delay
            __instance.StartCoroutine(HostSetupProcess());
        }

        // Simple host setup that uses original lobby data
        static IEnumerator HostSetupProcess()
        {
            // Started on __instance, so the coroutine belongs to the network manager and Unity
            // stops it if that object is destroyed.
            mplogger.LogWarning($"[HostHandshakePatch] HostSetupProcess coroutine started");

            // Initial wait to let the original async method complete
            yield return new WaitForSeconds(5f);
            mplogger.LogWarning($"[HostHandshakePatch] Initial wait completed");

            // Wait for lobby to be ready by checking for valid SteamID
            bool lobbyReady = false;
            int attempts = 0;
            const int maxAttempts = 5;
            CSteamID lobbyId = new CSteamID(0);

            // Up to five polls one second apart follow the initial five-second wait. attempts only
            // grows on a miss, and a hit still waits one more second before the loop exits.
            while (!lobbyReady && attempts < maxAttempts)
            {
                mplogger.LogWarning($"[HostHandshakePatch] Host setup attempt {attempts + 1}/{maxAttempts}");

                lobbyId = LobbyHelper.GetCurrentLobby();
                if (lobbyId.m_SteamID != 0)
                {
                    mplogger.LogWarning($"[HostHandshakePatch] Lobby created successfully: {lobbyId.m_SteamID}");
                    lobbyReady = true;
                }
                else
                {
                    attempts++;
                    mplogger.LogWarning($"[HostHandshakePatch] Waiting for lobby creation ({attempts}/{maxAttempts})");
                }

                yield return new WaitForSeconds(1f);
            }

            // After five misses lobbyId is still zero, so no lobby or member data is written.
            if (lobbyId.m_SteamID == 0)
            {
                mplogger.LogError($"[HostHandshakePatch] Failed to get lobby SteamID after hosting attempts");
                yield break;
            }

            mplogger.LogWarning($"[HostHandshakePatch] Setting up modded lobby ({lobbyId.m_SteamID})");

            // Set lobby metadata
            mplogger.LogWarning($"[HostHandshakePatch] Setting lobby data: {qolkey} = {PluginVersion}");
            // Both entries are written here. Lobby data under qolkey is what ModHandshakePatch
            // reads to accept a server, and member data is the host's own per-player entry.
            SteamMatchmaking.SetLobbyData(lobbyId, qolkey, PluginVersion);

            mplogger.LogWarning($"[HostHandshakePatch] Setting member data: {qolkey} = {PluginVersion}");
            SteamMatchmaking.SetLobbyMemberData(lobbyId, qolkey, PluginVersion);

            // Verify lobby data was set correctly
            string verifyData = SteamMatchmaking.GetLobbyData(lobbyId, qolkey);
            // An empty read-back becomes the text "null" only for the log line; a failed write
            // does not stop the rest of the setup.
            if (string.IsNullOrEmpty(verifyData)) verifyData = "null";
            mplogger.LogWarning($"[HostHandshakePatch] Host data verification: {qolkey} = {verifyData}");


            // Add [MOD] prefix to vanilla lobby name
            string vanillaName = SteamMatchmaking.GetLobbyData(lobbyId, "name");
            mplogger.LogWarning($"[HostHandshakePatch] Current lobby name: {vanillaName}");
            // For example, a lobby named "Training" becomes "[MOD] Training". An empty name is
            // left untouched.
            if (!string.IsNullOrEmpty(vanillaName))
            {
                string moddedName = $"[MOD] {vanillaName}";
                SteamMatchmaking.SetLobbyData(lobbyId, "name", moddedName);
                mplogger.LogWarning($"[HostHandshakePatch] Lobby renamed to '{moddedName}'");
            }
            else
            {
                mplogger.LogWarning($"[HostHandshakePatch] Current lobby name is empty, skipping rename");
            }

            // Set modded server flag for overlay
            SteamMatchmaking.SetLobbyData(lobbyId, "modded_server", "1");
            mplogger.LogWarning($"[HostHandshakePatch] modded_server flag set to 1");

            mplogger.LogWarning($"[HostHandshakePatch] Host setup complete");
        }
    }



    // Patch to show more decimals on the Unit Converter if needed.

    [HarmonyPatch(typeof(UnitConverter))]
    public static class YieldReadingPatch
    {
        /// <summary>
        /// Replaces the game's yield text. Values above 1e9 are scaled by 1e-9 and shown in Mt,
        /// values above 1e6 are scaled by 1e-6 and shown in kt, and anything else is shown in kg or
        /// lb according to the unit setting, so the input is treated as kilograms. For example,
        /// 2.5e9 passes 2.5 to FormatWithSignificantDecimals with an "Mt" suffix, while exactly 1e9
        /// fails the strict test and becomes 1000 with "kt".
        /// </summary>
        [HarmonyPatch("YieldReading")]
        [HarmonyPostfix]
        static void Postfix(float yield, ref string __result)
        {
            if (yield > 1e9f)
            {
                __result = QOLPlugin.FormatWithSignificantDecimals(yield * 1e-9f, 0.01f) + "Mt";
            }
            else if (yield > 1e6f)
            {
                __result = QOLPlugin.FormatWithSignificantDecimals(yield * 1e-6f, 0.01f) + "kt";
            }
            else
            {
                if (PlayerSettings.unitSystem == PlayerSettings.UnitSystem.Metric)
                {
                    __result = QOLPlugin.FormatWithSignificantDecimals(yield, 0.01f) + "kg";
                }
                else
                {
                    // 2.20462 converts kilograms to pounds: 100 kg is passed on as 220.462 before
                    // the "lb" suffix.
                    __result = QOLPlugin.FormatWithSignificantDecimals(yield * 2.20462f, 0.01f) + "lb";
                }
            }
        }
    }


    /// <summary>
    /// The prefix would force IsDetached to return false and skip the original method. Prepare
    /// returning false keeps Harmony from applying it.
    /// </summary>
    [HarmonyPatch(typeof(UnitPart), "IsDetached")]
    private class UnitPart_Detached_Patch
    {
        [HarmonyPrepare]
        static bool Prepare() { return false; }

        [HarmonyPrefix]
        static bool Prefix(UnitPart __instance, ref bool __result)
        {
            __result = false; // Always report as attached
            return false; // Skip original method
        }
    }

    
    // Patch to show finer altitude and climb rate readings at low values.
  [HarmonyPatch(typeof(UnitConverter))]
    [PatchConfig("Technical", "decimals", true, "Improves some decimal displays when values are low. Requires game restart.")]
    public static class UnitConverter_Patches
    {
        
        /// <summary>
        /// Prepare is evaluated when Harmony applies this class, so the "decimals" setting is
        /// consulted only then. A later change takes effect only when patches are applied again,
        /// which matches the restart note in the setting's description.
        /// </summary>
        [HarmonyPrepare]
        static bool Prepare()
        {
            return PatchConfigRegistry.IsEnabled(typeof(UnitConverter_Patches));
        }
        
        [HarmonyPatch("AltitudeReading")]
        [HarmonyPrefix]
        static bool AltitudeReading_Prefix(float altitude, ref string __result)
        {
            // The 100 threshold is tested in the displayed unit. In metric, 42.37 m shows as
            // "42.4m" and 350.6 m as "351m". In imperial, 20 m becomes 65.6 ft, shown as "65.6ft",
            // while 40 m becomes 131.2 ft, shown as "131ft", so the one-decimal band ends near
            // 30.5 m.
            if (PlayerSettings.unitSystem == PlayerSettings.UnitSystem.Metric)
            {
                __result = altitude < 100f ? $"{altitude:F1}m" : $"{altitude:F0}m";
            }
            else
            {
                float feet = altitude * 3.28084f;
                __result = feet < 100f ? $"{feet:F1}ft" : $"{feet:F0}ft";
            }
            return false; // Skip original method
        }

        [HarmonyPatch("ClimbRateReading")]
        [HarmonyPrefix]
        static bool ClimbRateReading_Prefix(float speed, ref string __result)
        {
            // "+" is added only above 0.5: a value of 0.3 shows as "0.30m/s" with no sign, while
            // 0.7 shows as "+0.70m/s". Negative speeds get their minus sign from the number
            // formatting.
            string sign = speed > 0.5f ? "+" : "";

            if (PlayerSettings.unitSystem == PlayerSettings.UnitSystem.Metric)
            {
                float absSpeed = Math.Abs(speed);
                // The absolute value picks the precision, so descents use the same bands as
                // climbs: 0.42 gets two decimals, 5.4 shows as "+5.4m/s" and -12 shows as
                // "-12m/s".
                if (absSpeed < 1f)
                    __result = $"{sign}{speed:F2}m/s";
                else if (absSpeed < 10f)
                    __result = $"{sign}{speed:F1}m/s";
                else
                    __result = $"{sign}{speed:F0}m/s";
            }
            else
            {
                // Imperial output has no magnitude bands: 2 m/s times 3.28084 times 60 is 393.7,
                // shown as "+394fpm". A 0.4 m/s climb gives 78.7, shown as "79fpm" with no plus
                // sign, because the sign test uses m/s.
                float fpm = speed * 3.28084f * 60f; // Convert to feet per minute
                __result = $"{sign}{fpm:F0}fpm";
            }

            return false; // Skip original method
        }
    }




    [HarmonyPatch(typeof(Application), "version", MethodType.Getter)]
    static class VersionGetterPatch
    {
        /// <summary>
        /// Harmony recognises this method by its Postfix name, since it carries no attribute. The
        /// postfix receives the original getter's result on each call, so "_qol-v" plus
        /// PluginVersion is appended once per read rather than piling up. Every read also writes a
        /// warning to the log.
        /// </summary>
        static void Postfix(ref string __result)
        {
            __result = __result + $"_qol-v{QOLPlugin.PluginVersion}";
            QOLPlugin.mplogger.LogWarning($"Updated game version to {__result}");
        }
    }

    // Patch to fix PersistentID issues.
    [HarmonyPatch(typeof(Unit), "Awake")]
    static class UnitPersistentIDPatch
    {
        /// <summary>
        /// Prepare returns false, so Harmony does not apply this Unit.Awake postfix.
        /// </summary>
        [HarmonyPrepare]
        static bool Prepare() { return false; }

        /// <summary>
        /// Uses reflection to find the SyncVarAttribute on Unit's persistentID field and set its
        /// initialOnly property to false. Whenever a lookup fails, it logs the fields, attributes
        /// or properties that do exist.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(Unit __instance)
        {
            UnityEngine.Debug.Log($"[UnitPersistentIDPatch] Starting patch for Unit instance {__instance.GetInstanceID()}");

            // All reflection steps sit inside one try, so an unexpected exception is logged with
            // its stack trace instead of leaving Awake.
            try
            {
                // Get field info
                var persistentIDField = typeof(Unit).GetField("persistentID",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

                // Each missing piece returns right after dumping what is available, so the later
                // steps never run against a null reference.
                if (persistentIDField == null)
                {
                    UnityEngine.Debug.LogError("[UnitPersistentIDPatch] Failed to find 'persistentID' field on Unit class");

                    // List all fields on Unit class
                    UnityEngine.Debug.Log("[UnitPersistentIDPatch] All fields on Unit class:");
                    foreach (var field in typeof(Unit).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
                    {
                        UnityEngine.Debug.Log($"  - {field.Name} (Type: {field.FieldType.Name}, Public: {field.IsPublic})");
                    }

                    return;
                }

                UnityEngine.Debug.Log($"[UnitPersistentIDPatch] Found field 'persistentID' of type {persistentIDField.FieldType.Name}");

                // Get the attribute
                var syncVarAttr = persistentIDField.GetCustomAttribute<SyncVarAttribute>();
                if (syncVarAttr == null)
                {
                    UnityEngine.Debug.LogError("[UnitPersistentIDPatch] No SyncVarAttribute found on persistentID field");

                    // List all attributes
                    UnityEngine.Debug.Log("[UnitPersistentIDPatch] All attributes on persistentID field:");
                    foreach (var attr in persistentIDField.GetCustomAttributes(true))
                    {
                        UnityEngine.Debug.Log($"  - {attr.GetType().Name}: {attr.ToString()}");
                    }

                    return;
                }

                UnityEngine.Debug.Log("[UnitPersistentIDPatch] Found SyncVarAttribute. Current state:");
                UnityEngine.Debug.Log($"[UnitPersistentIDPatch]  - Attribute Type: {syncVarAttr.GetType().FullName}");
                UnityEngine.Debug.Log($"[UnitPersistentIDPatch]  - Attribute ToString: {syncVarAttr.ToString()}");

                // Try to access the initialOnly property
                var initialOnlyProperty = syncVarAttr.GetType().GetProperty("initialOnly",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                if (initialOnlyProperty == null)
                {
                    UnityEngine.Debug.LogError("[UnitPersistentIDPatch] 'initialOnly' property not found on SyncVarAttribute");

                    // List all properties
                    UnityEngine.Debug.Log("[UnitPersistentIDPatch] All properties on SyncVarAttribute:");
                    foreach (var prop in syncVarAttr.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        UnityEngine.Debug.Log($"  - {prop.Name} (Type: {prop.PropertyType.Name}, CanRead: {prop.CanRead}, CanWrite: {prop.CanWrite})");
                    }

                    // List all fields
                    UnityEngine.Debug.Log("[UnitPersistentIDPatch] All fields on SyncVarAttribute:");
                    foreach (var field in syncVarAttr.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        UnityEngine.Debug.Log($"  - {field.Name} (Type: {field.FieldType.Name}, Value: {field.GetValue(syncVarAttr)})");
                    }

                    return;
                }

                UnityEngine.Debug.Log($"[UnitPersistentIDPatch] Found 'initialOnly' property. Type: {initialOnlyProperty.PropertyType.Name}");
                UnityEngine.Debug.Log($"[UnitPersistentIDPatch]  - CanRead: {initialOnlyProperty.CanRead}");
                UnityEngine.Debug.Log($"[UnitPersistentIDPatch]  - CanWrite: {initialOnlyProperty.CanWrite}");

                // Try to get current value
                if (initialOnlyProperty.CanRead)
                {
                    // The value is read before and after the write so the log shows whether the
                    // change took effect.
                    try
                    {
                        var currentValue = initialOnlyProperty.GetValue(syncVarAttr);
                        UnityEngine.Debug.Log($"[UnitPersistentIDPatch] Current initialOnly value: {currentValue}");
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Debug.LogError($"[UnitPersistentIDPatch] Failed to read current value: {ex.Message}");
                    }
                }

                // Try to set value
                if (initialOnlyProperty.CanWrite)
                {
                    try
                    {
                        initialOnlyProperty.SetValue(syncVarAttr, false);
                        UnityEngine.Debug.Log($"[UnitPersistentIDPatch] Successfully set initialOnly to false");

                        // Verify
                        if (initialOnlyProperty.CanRead)
                        {
                            var newValue = initialOnlyProperty.GetValue(syncVarAttr);
                            UnityEngine.Debug.Log($"[UnitPersistentIDPatch] Verified new initialOnly value: {newValue}");
                        }
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Debug.LogError($"[UnitPersistentIDPatch] Failed to set initialOnly to false: {ex.Message}");
                        UnityEngine.Debug.LogError($"[UnitPersistentIDPatch] Exception details: {ex}");
                    }
                }
                else
                {
                    // When the property has no setter, the auto-property's backing field is
                    // written directly. If that field is absent, nothing is changed and only this
                    // error is logged.
                    UnityEngine.Debug.LogError($"[UnitPersistentIDPatch] 'initialOnly' property is read-only!");

                    // Try to modify the backing field directly
                    var backingField = syncVarAttr.GetType().GetField("<initialOnly>k__BackingField",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

                    if (backingField != null)
                    {
                        UnityEngine.Debug.Log($"[UnitPersistentIDPatch] Found backing field, attempting to modify directly...");
                        try
                        {
                            backingField.SetValue(syncVarAttr, false);
                            UnityEngine.Debug.Log($"[UnitPersistentIDPatch] Successfully modified backing field!");
                        }
                        catch (Exception ex)
                        {
                            UnityEngine.Debug.LogError($"[UnitPersistentIDPatch] Failed to modify backing field: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[UnitPersistentIDPatch] Unexpected error: {ex.Message}");
                UnityEngine.Debug.LogError($"[UnitPersistentIDPatch] Stack trace: {ex.StackTrace}");
            }

            UnityEngine.Debug.Log($"[UnitPersistentIDPatch] Patch completed");
        }
    }

    

    // Debug logging for missile spawning
    [HarmonyPatch(typeof(ServerObjectManager))]
    public class SpawnDebugPatch
    {
        /// <summary>
        /// Prepare returns false, so Harmony does not apply this logging prefix.
        /// </summary>
        [HarmonyPrepare]
        static bool Prepare() { return false; }

        /// <summary>
        /// Targets the Spawn overload taking a single NetworkIdentity and runs before it, so the
        /// values logged are the state before spawning. Non-missile identities return at once.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("Spawn", new Type[] { typeof(NetworkIdentity) })]
        static void SpawnPrefix(NetworkIdentity identity)
        {
            if (identity == null) return;

            var missile = identity.GetComponent<Missile>();
            if (missile == null) return;

            UnityEngine.Debug.Log($"=== SPAWNING MISSILE ===");
            UnityEngine.Debug.Log($"Name: {missile.name}");
            UnityEngine.Debug.Log($"NetId: {identity.NetId}");
            // PrefabHash and SceneId are printed in hexadecimal.
            UnityEngine.Debug.Log($"PrefabHash: 0x{identity.PrefabHash:X}");
            UnityEngine.Debug.Log($"SceneId: 0x{identity.SceneId:X}");
            UnityEngine.Debug.Log($"IsSceneObject: {identity.IsSceneObject}");
            UnityEngine.Debug.Log($"IsPrefab: {identity.IsPrefab}");

            // Check _hasSpawned
            bool hasSpawned = identity.GetFieldValue<bool>("_hasSpawned");
            
            // _hasSpawned is a private field, read above through the GetFieldValue extension.
            UnityEngine.Debug.Log($"_hasSpawned: {hasSpawned}");
           
            // Registry membership is logged only when the missile's persistent ID is nonzero.
            if (missile.persistentID.Id != 0)
            {
                bool inRegistry = UnitRegistry.persistentUnitLookup.ContainsKey(missile.persistentID);
                UnityEngine.Debug.Log($"In UnitRegistry: {inRegistry} (ID: {missile.persistentID.Id})");
            }
        }
    }

    [HarmonyPatch(typeof(Unit))]
    public class UnitDebugPatch
    {
        /// <summary>
        /// Prepare returns false, so none of the Unit postfixes in this class are applied.
        /// </summary>
        [HarmonyPrepare]
        static bool Prepare() { return false; }

        /// <summary>
        /// After OnStartServer, logs a missile's persistent ID and whether
        /// UnitRegistry.persistentUnitLookup contains it. A nonzero ID missing from the lookup gets
        /// a warning.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("OnStartServer")]
        static void OnStartServerPostfix(Unit __instance)
        {
            // Only log for missiles
            if (!(__instance is Missile missile)) return;

            UnityEngine.Debug.Log($"=== After OnStartServer ===");
            UnityEngine.Debug.Log($"Missile: {missile.name}");
            UnityEngine.Debug.Log($"PersistentID assigned: {missile.persistentID.Id}");
            UnityEngine.Debug.Log($"NetId: {missile.Identity?.NetId}");

            // Check UnitRegistry
            bool inRegistry = UnitRegistry.persistentUnitLookup.ContainsKey(missile.persistentID);
            UnityEngine.Debug.Log($"In UnitRegistry: {inRegistry}");

            if (!inRegistry && missile.persistentID.Id != 0)
            {
                UnityEngine.Debug.LogWarning($"Missile has PersistentID {missile.persistentID.Id} but not in UnitRegistry!");
            }
        }

        /// <summary>
        /// After RegisterUnit, the same lookup is repeated. customIDLookup is checked only when
        /// UniqueName is non-empty, since that name is the key used for it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("RegisterUnit")]
        static void RegisterUnitPostfix(Unit __instance)
        {
            // Only log for missiles
            if (!(__instance is Missile missile)) return;

            UnityEngine.Debug.Log($"=== After RegisterUnit ===");
            UnityEngine.Debug.Log($"Missile: {missile.name}");
            UnityEngine.Debug.Log($"PersistentID: {missile.persistentID.Id}");

            // Check again
            bool inRegistry = UnitRegistry.persistentUnitLookup.ContainsKey(missile.persistentID);
            UnityEngine.Debug.Log($"Now in UnitRegistry: {inRegistry}");

            // Also check if it's in customIDLookup
            if (!string.IsNullOrEmpty(missile.UniqueName))
            {
                bool inCustomLookup = UnitRegistry.customIDLookup.ContainsKey(missile.UniqueName);
                UnityEngine.Debug.Log($"In customIDLookup: {inCustomLookup}");
            }
        }

        // Also log when PersistentID is set
        private static FieldInfo persistentIDField = typeof(Unit).GetField("persistentID",
    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// Targets the persistentID setter. It reads the current value through the cached
        /// persistentIDField, then logs it beside the incoming value along with a full stack trace
        /// showing the caller.
        /// </summary>
        [HarmonyPatch("persistentID", MethodType.Setter)]
        static void SetPersistentIDPostfix(Unit __instance, PersistentID value)
        {
            if (!(__instance is Missile missile)) return;

            PersistentID oldValue = (PersistentID)persistentIDField.GetValue(__instance);
            UnityEngine.Debug.Log($"Missile {missile.name}: PersistentID changed from {oldValue.Id} to {value.Id}");
            UnityEngine.Debug.Log($"Stack Trace: {new System.Diagnostics.StackTrace()}");
        }
    }

    [HarmonyPatch(typeof(UnitRegistry))]
    public partial class UnitRegistryDebugPatch
    {
        /// <summary>
        /// Prepare returning false keeps Harmony from applying this UnitRegistry patch class.
        /// </summary>
        [HarmonyPrepare]
        static bool Prepare() { return false; }
    }
}
