/*
 * Boots the mod and wires its subsystems together. The DelayedStart coroutine looks up fields on
 * four game types, builds the command dispatcher and processing context, and on clients swaps the
 * loading-screen backgrounds. It then runs the embedded config through ConfigLoader and starts the
 * one-time menu theme. Clients yield a frame between these stages, while a dedicated server runs
 * them back to back. Config lines reach the handlers through the ProcessingContext callback
 * ProcessCommandLine, which passes each line to the CommandDispatcher with one shared
 * CommandContext. The file also holds the lazily built field processor registry, a buffered
 * diagnostics log, Steam lobby data logging and per-scene UI hooks.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Steamworks;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using qol.Multiplayer;
using qol.Utilities;
using qol.UI;
using qol.CommandProcessing.Core;
using qol.CommandProcessing.Handlers;
using qol.CommandProcessing.Processing;
using qol.FieldModification.Core;
using qol.FieldModification.Processors;
using qol.UI.Branding;
using qol.UI.Theming;
namespace qol;


[BepInPlugin("com.fennoro.qol", "qol", "1.1.8.0")]
[BepInDependency("com.brarirex.blueprinter.kestrel", BepInDependency.DependencyFlags.SoftDependency)]
public partial class QOLPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Created by InitializeCommandDispatcher; CreateConfigProcessor checks this field for null to
    /// decide whether that setup still has to run.
    /// </summary>
    private CommandDispatcher _commandDispatcher;
    private CommandContext _commandContext;
    /// <summary>
    /// Carries the logger, client/server flags, fast-load and threading settings, the
    /// ProcessCommandLine callback, the font lookup and three colours to each config processor.
    /// </summary>
    private ProcessingContext _processingContext;
    private FieldProcessorRegistry _fieldProcessorRegistry;

    /// <summary>
    /// Must run before ProcessCommandLine or CreateConfigProcessor use the dispatcher. Calling it
    /// again replaces the dispatcher and both contexts with new instances.
    /// </summary>
    private void InitializeCommandDispatcher()
    {
        _commandContext = new CommandContext(this, logger);
        _commandDispatcher = new CommandDispatcher(logger);

        // Register all command handlers
        _commandDispatcher.RegisterHandlers(
            new FieldModifyHandler(),
            new HardpointSetHandler(),
            new TransformHandler(),
            new WeaponHandler(),
            new MountModHandler(),
            new AddComponentHandler(),
            new LiveryNameHandler(),
            new DefaultLoadoutHandler()
        );

        // Setup processing context
        _processingContext = new ProcessingContext(
            logger,
            notDedicatedServer,
            config_fastLoad.Value,
            multiThreadingEnabled,
            guid2,
            ProcessCommandLine,
            GetBestFont,
            primaryWhite,
            primaryGreen,
            secondaryWhite
        );
    }

    /// <summary>
    /// Stages plugin startup. The yields between stages only happen on clients, so each client
    /// stage gets its own frame.
    /// </summary>
    private IEnumerator DelayedStart()
    {
        logger.LogInfo("Initializing");

        if (notDedicatedServer)
            logger.LogInfo("Loading client version");
        else
            logger.LogInfo("Loading dedicated server version");

        // allow static initializers to run first
        if (notDedicatedServer) 
            yield return null;

        // Resolves every instance field, public or not, of these four types through
        // ReflectionHelpers.GetField. The return values are discarded, so only the lookups' side
        // effects matter here.
        foreach (Type type in new List<Type> { typeof(WeaponMount), typeof(AircraftParameters), typeof(HardpointSet), typeof(WeaponManager) })
            foreach (FieldInfo m in type.GetFields( BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
                ReflectionHelpers.GetField(type, m.Name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        
        // Built before the config is processed, since ProcessConfigFileForModifications leads to
        // command lines reaching the dispatcher.
        InitializeCommandDispatcher();
        
        if (notDedicatedServer)
            yield return null;

        if (notDedicatedServer)
        {
            // Both lookups pass true as their second argument. The background image's aspect ratio
            // is then forced to 16:9.
            GameObject LoadingScreen = PathLookup.Find("LoadingScreen", true);
            GameObject LoadingImageObject = PathLookup.Find("LoadingScreen/background", true);
            LoadingImageObject.GetComponent<Image>().GetComponent<AspectRatioFitter>().aspectRatio = 16f/9f;
            LoadingScreen loadingScreen = LoadingScreen.GetComponent<LoadingScreen>();
            // Fields come back in reflection order. The sprite array below is written into
            // whichever field is first in that list.
            FieldInfo[] fields = loadingScreen.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

            // Starts empty and grows by one per background name, keeping the same order. For
            // example, three names give lengths 1, 2 and 3, ending as three sprites.
            Sprite[] sprites = new Sprite[0];
            foreach (string backgroundName in backgroundNames)
            {
                Texture2D t = BackgroundManager.LoadTextureFromResources(backgroundName, true);
                // Each sprite covers the whole texture, from (0,0) to its width and height, with
                // its pivot at the centre.
                Sprite s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));

                Array.Resize(ref sprites, sprites.Length + 1);
                sprites[sprites.Length - 1] = s;
            }
            fields[0].SetValue(loadingScreen, sprites);
        }

        if (notDedicatedServer)
            yield return null;

        // On clients this runs after the dispatcher and loading screen are set up. The call defers
        // its real work by one more frame.
        ProcessConfigFileForModifications();
        
        if (notDedicatedServer)
            yield return null;

        // The menu theme starts as a separate coroutine, so DelayedStart ends without waiting for
        // it.
        if (notDedicatedServer)
            StartCoroutine(ModifyMenuOnceWhenReady());
    }

    /// <summary>
    /// Hands the running assembly to ConfigLoader, which computes the hash.
    /// </summary>
    public static string GetResourceHash()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        return ConfigLoader.GetResourceHash(assembly);
    }

    private void ProcessConfigFileForModifications()
    {
        Assembly assembly = typeof(QOLPlugin).Assembly;

        // Clients defer through ExecuteAfterFrame. A dedicated server has already run DelayedStart
        // without frame yields and starts at once.
        if (notDedicatedServer)
            ExecuteAfterFrame(ProcessConfig);
        else
            ProcessConfig(); // dedicated server is already delayed
        
        // Local function shared by both branches. It starts ConfigLoader.Process as a coroutine on
        // this plugin, using the assembly captured above.
        void ProcessConfig() => StartCoroutine(ConfigLoader.Process(this, assembly));
    }

    /// <summary>
    /// Given to ProcessingContext as its line callback. Every config line goes to the dispatcher
    /// together with the single shared command context.
    /// </summary>
    private void ProcessCommandLine(string line)
    {
        _commandDispatcher.ProcessLine(line, _commandContext);
    }

    /// <summary>
    /// Builds the dispatcher on demand, so the method also works before DelayedStart has done so.
    /// It returns the processor's enumerator without starting it, leaving the caller to run it.
    /// </summary>
    public IEnumerator CreateConfigProcessor(string configContent)
    {
        if (_commandDispatcher == null)
            InitializeCommandDispatcher();

        // The version string passed here matches the one in the BepInPlugin attribute.
        var processor = new SingleThreadProcessor(_processingContext, "1.1.8.0");
        return processor.Process(configContent);
    }

    #region Field Processor 

    /// <summary>
    /// Built on first access, so the registry is created only when something asks for it.
    /// </summary>
    public FieldProcessorRegistry FieldProcessorRegistry
    {
        get
        {
            if (_fieldProcessorRegistry == null)
                InitializeFieldProcessorRegistry();
            return _fieldProcessorRegistry;
        }
    }

    /// <summary>
    /// Processors are registered in this order, ending with StandardProcessor.
    /// </summary>
    private void InitializeFieldProcessorRegistry()
    {
        _fieldProcessorRegistry = new FieldProcessorRegistry();

        // Register all field processors
        _fieldProcessorRegistry.Register(new VectorProcessor());
        _fieldProcessorRegistry.Register(new ColorProcessor());
        _fieldProcessorRegistry.Register(new ObjectProcessor());
        _fieldProcessorRegistry.Register(new AudioProcessor());
        _fieldProcessorRegistry.Register(new ActiveProcessor());
        _fieldProcessorRegistry.Register(new ShipProcessor());
        _fieldProcessorRegistry.Register(new MissileProcessor());
        _fieldProcessorRegistry.Register(new PartProcessor());
        _fieldProcessorRegistry.Register(new VehicleProcessor());
        _fieldProcessorRegistry.Register(new AircraftProcessor());
        _fieldProcessorRegistry.Register(new MissileDefinitionProcessor());
        _fieldProcessorRegistry.Register(new WeaponInfoProcessor());
        _fieldProcessorRegistry.Register(new WeaponInfoEditProcessor());
        _fieldProcessorRegistry.Register(new StandardProcessor());

        logger.LogDebug($"Initialized {_fieldProcessorRegistry.Count} field processors");
    }
    #endregion

    #region Multiplayer

    /// <summary>
    /// Resolves to LoadoutDiagnostics.txt in the BepInEx root folder.
    /// </summary>
    private static string DiagnosticsPath => System.IO.Path.Combine(
        BepInEx.Paths.BepInExRootPath, "LoadoutDiagnostics.txt");

    /// <summary>
    /// Only adds text to the in-memory buffer. Nothing reaches disk until FlushDiagnostics runs.
    /// </summary>
    private static void WriteDiagnostics(string message)
    {
        // Initialize on first call
        if (!diagnosticsStarted)
        {
            // The static flag means the header, a row of 80 '=' characters, a timestamp and a
            // second row, is written only once per process. Messages added after a flush come
            // without a new header.
            diagnosticsStarted = true;
            diagnosticsBuffer.Clear();
            diagnosticsBuffer.AppendLine("=".PadRight(80, '='));
            diagnosticsBuffer.AppendLine($"LOADOUT DIAGNOSTICS - {System.DateTime.Now}");
            diagnosticsBuffer.AppendLine("=".PadRight(80, '='));
            diagnosticsBuffer.AppendLine();
        }
        
        diagnosticsBuffer.AppendLine(message);
    }

    private static void FlushDiagnostics()
    {
        if (diagnosticsBuffer.Length > 0)
        {
            try
            {
                // Appends, so the file grows across flushes and game sessions. The buffer is
                // cleared only after a successful write, so after a failure the text stays and is
                // retried on the next flush.
                System.IO.File.AppendAllText(DiagnosticsPath, diagnosticsBuffer.ToString());
                diagnosticsBuffer.Clear();
                logger.LogInfo($"[Diagnostics] Written to {DiagnosticsPath}");
            }
            catch (Exception ex)
            {
                logger.LogError($"[Diagnostics] Failed to write: {ex.Message}");
            }
        }
    }

    private static Callback<LobbyDataUpdate_t> LobbyDataUpdateCallback;

    public static bool IsModdedClient => true;

    private void InitializeMultiplayer()
    {
        // Gives each of the three multiplayer helpers the multiplayer logger.
        CoroutineRunner.Initialize(mplogger);
        LobbyHelper.Initialize(mplogger);
        ModVerificationManager.Initialize(mplogger);
    }
    
    /// <summary>
    /// Waits for member data to be updated by the callback rather than using WaitForEndOfFrame
    /// </summary>
    private static IEnumerator WaitForMemberDataCallback(ulong steamId, float maxWaitTime = 10f)
    {
        // Checks every 0.5 seconds until ModVerificationManager stops reporting this SteamID as
        // pending or maxWaitTime runs out. With the default 10 seconds that is about 20 checks. A
        // timeout only logs an error, and the coroutine ends normally either way.
        float startTime = Time.time;
        bool callbackReceived = false;
        
        // Poll for callback invocation
        while (Time.time - startTime < maxWaitTime && !callbackReceived)
        {
            // The callback sets a pending flag; check if it's been cleared
            if (!ModVerificationManager.IsVerificationPending(steamId))
            {
                callbackReceived = true;
                break;
            }
            
            yield return new WaitForSeconds(0.5f); // Check every half second
        }
        
        if (!callbackReceived)
        {
            mplogger.LogError($"[CallbackWait] Timeout waiting for member data callback for SteamID: {steamId}");
        }
    }

    /// <summary>
    /// Sorts each lobby data callback into one of three cases: an update about the local user,
    /// about another valid member, or about the lobby itself. Only updates about the local user
    /// reach ModVerificationManager.
    /// </summary>
    private void OnLobbyDataUpdated(LobbyDataUpdate_t callback)
    {
        mplogger.LogWarning($"[LobbyDataCallback] Lobby data updated - LobbyID: {callback.m_ulSteamIDLobby}, MemberID: {callback.m_ulSteamIDMember}, Success: {callback.m_bSuccess}");
        
        CSteamID lobbyId = new CSteamID(callback.m_ulSteamIDLobby);
        CSteamID memberId = new CSteamID(callback.m_ulSteamIDMember);
        
        // The callback's success flag is a byte, and only 1 counts as success.
        if (callback.m_bSuccess == 1)
        {
            // Reports success for the local user, which clears the pending state that
            // WaitForMemberDataCallback polls.
            if (memberId == SteamUser.GetSteamID())
            {
                // update about self
                string memberqol = SteamMatchmaking.GetLobbyMemberData(lobbyId, memberId, "qol");
                mplogger.LogWarning($"[LobbyDataCallback] Self member data updated - qol = {memberqol}");
                
                // Notify verification manager that member data callback was received
                ModVerificationManager.OnMemberDataUpdated(memberId.m_SteamID, true);
            }
            else if (memberId.IsValid())
            {
                // Updates about other members are only logged.
                string playerqol = SteamMatchmaking.GetLobbyMemberData(lobbyId, memberId, "qol");
                mplogger.LogWarning($"[LobbyDataCallback] Player ({memberId}) data updated - {"qol"} = {playerqol}");
            }
            else
            {
                // An invalid member ID marks a lobby-wide change, so the lobby's own "qol" value
                // is read instead.
                string lobbyqol = SteamMatchmaking.GetLobbyData(lobbyId, "qol");
                mplogger.LogWarning($"[LobbyDataCallback] Lobby data updated - qol = {lobbyqol}");
            }
        }
        else
        {
            mplogger.LogError($"[LobbyDataCallback] Lobby data update FAILED - LobbyID: {lobbyId.m_SteamID}, MemberID: {memberId.m_SteamID}");
            
            // If it failed and it's a member update, we should clear the pending flag
            if (memberId == SteamUser.GetSteamID())
                ModVerificationManager.OnMemberDataUpdated(memberId.m_SteamID, false);
        }
    }

    #endregion
    #region UI modification

    private void InitializeUI()
    {
        MenuThemer.Initialize(logger);
        VersionWatermark.Initialize(logger, isBeta, isTrailer, guid2);
        BackgroundManager.Initialize(logger, backgroundNames);
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        base.Logger.LogInfo($"OnSceneLoaded called to scene={scene} name={scene.name} mode={mode}");
        // Unity's overloaded equality reports a destroyed component as null, which this check
        // catches before any coroutine is started.
        if (this == null)
        {
            base.Logger.LogError("Plugin instance is null!");
            return;
        }
        if (notDedicatedServer)
        {
            // Client-only scene work: watermark, scene theme, background swap and, for trailer
            // builds, the graphics overrides.
            StartCoroutine(VersionWatermark.AddWhenReady(notDedicatedServer, GetBestFont));
            StartCoroutine(MenuThemer.ApplySceneTheme(notDedicatedServer));
            BackgroundManager.ReplaceBackgroundImage();
            
            if (isTrailer)
                StartCoroutine(TrailerBuildSetup());
        }

        // Runs on every scene load, on clients and dedicated servers alike.
        PathLookup.ClearCache();
    }

    #endregion

    #region Config
    public static ConfigEntry<bool> config_fastLoad;
    public static ConfigEntry<bool> config_designations;
    public static ConfigEntry<bool> config_rightSideIbis;
    public static ConfigEntry<bool> config_cockpitLights;
    public static ConfigEntry<bool> config_lifeRafts;
    public static ConfigEntry<Vector4> config_mapTopologyColor;
    public static ConfigEntry<Vector4> config_mapBackgroundColor;
    static ConfigEntry<int> config_qualityLevel;
    static ConfigEntry<string> config_shadowResolution;
    static ConfigEntry<float> config_shadowDistance;
    static ConfigEntry<float> config_terrainTreeDistance;
    static ConfigEntry<bool> config_LODcrossFade;

    /// <summary>
    /// Applies the quality level first, then overrides the individual settings read from config.
    /// </summary>
    private void LoadGraphicsConfig()
    {
        QualitySettings.SetQualityLevel(config_qualityLevel.Value);
        ShadowResolution shadowResolutionValueName;
        // Matching ignores case. If the text matches no ShadowResolution name, TryParse leaves the
        // enum's zero value, and that value is applied.
        Enum.TryParse(config_shadowResolution.Value, true, out shadowResolutionValueName);
        QualitySettings.shadowResolution = shadowResolutionValueName;
        QualitySettings.shadowDistance = config_shadowDistance.Value;
        QualitySettings.terrainTreeDistance = config_terrainTreeDistance.Value;
        QualitySettings.enableLODCrossFade = config_LODcrossFade.Value;
    }
    
    public static Material lifeRaftMat = null;
    public static Mesh lifeRaftMesh = null;
    public static UnitDefinition lifeRaftDef = null;

    public static Sprite IRFlareSprite = null;
    public static Sprite RadarChaffSprite = null;

    public static Material altPilot = null;
    public static GameObject standardShockwave_GO = null;

    public static Material p_missiles1 = null;

    #endregion

    IEnumerator TrailerBuildSetup()
    {
        Application.targetFrameRate = 60;
        logger.LogInfo("targetFrameRate set to " + Application.targetFrameRate.ToString());

        // The last quality index is the highest level. Passing true also applies the expensive
        // changes, and the yield lets a frame pass before the level is read back.
        QualitySettings.SetQualityLevel(QualitySettings.names.Length-1, true);
        yield return null;
        logger.LogInfo("qualityLevel set to " + QualitySettings.names[QualitySettings.GetQualityLevel()]);

        QualitySettings.shadowResolution = ShadowResolution.VeryHigh;
        logger.LogInfo("shadowResolution set to " + QualitySettings.shadowResolution.ToString());

        QualitySettings.shadowDistance = 1000f;
        logger.LogInfo("shadowDistance set to " + QualitySettings.shadowDistance.ToString());

        QualitySettings.lodBias = 4f;
        logger.LogInfo("lodBias set to " + QualitySettings.lodBias.ToString());
    }

    IEnumerator ModifyMenuOnceWhenReady() => MenuThemer.ApplyOneTimeTheme(notDedicatedServer);
    IEnumerator ModifyMenuWhenReady() => MenuThemer.ApplySceneTheme(notDedicatedServer);

    /// <summary>
    /// Returns the first loaded font named BrassMono-Regular or Barlow-Regular, in the order Unity
    /// lists them. If neither is found, it creates a size-13 Arial from the OS fonts.
    /// </summary>
    private UnityEngine.Font GetBestFont()
    {
        UnityEngine.Font[] allFonts = Resources.FindObjectsOfTypeAll<UnityEngine.Font>();

        foreach (UnityEngine.Font candidate in allFonts)
        {
            if (candidate.name == "BrassMono-Regular" || candidate.name == "Barlow-Regular") return candidate;
        }

        // fallback
        return Font.CreateDynamicFontFromOSFont("Arial", 13) ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
    }

    // Other
    private static ManualLogSource logger;
    private static ManualLogSource mplogger;
    private static ManualLogSource kflogger;
    private string _pluginFolder;
    private Harmony harmony;
}
