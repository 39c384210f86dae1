using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using qol.PatchConfig;
namespace qol;

public partial class QOLPlugin : BaseUnityPlugin
{
    // Must match the BepInPlugin version: players whose "qol" lobby data differs are kicked.
    public const string PluginVersion = "1.1.8.0";
    // ValidateModdedPlayersPatch reads the literal "qol", so this key must stay that text.
    public const string qolkey = "qol";
    // The name shown to players in kick and disconnect messages and in the watermark.
    public static string guid2 = "qol";
    public static bool isBeta = false;
    public static bool isTrailer = false;
    // A dedicated server runs the game in batch mode.
    public static bool notDedicatedServer = !Application.isBatchMode;
    public static bool multiThreadingEnabled = false;
    // Embedded images (qol.Resources.<name>) shown on the loading screen and the menu.
    public static string[] backgroundNames = { "bg1.png", "bg2.png" };
    public static Color primaryWhite = new Color(1f, 1f, 1f, 1f);
    public static Color primaryGreen = new Color(0.4f, 0.9f, 0.4f, 1f);
    public static Color secondaryWhite = new Color(0.7f, 0.7f, 0.7f, 1f);
    // Livery aircraft name → aircraft name to use instead; LiveryNameHandler fills it.
    public static readonly Dictionary<string, string> newAircraftName = new Dictionary<string, string>();
    // Weapon mounts the command config defines; LoadCustomWeapons hands them to the encyclopedia.
    public static readonly List<WeaponMount> customWeapons = new List<WeaponMount>();
    private static readonly StringBuilder diagnosticsBuffer = new StringBuilder();
    private static bool diagnosticsStarted;

    private void Awake()
    {
        logger = Logger;
        mplogger = BepInEx.Logging.Logger.CreateLogSource("qol.mp");
        kflogger = BepInEx.Logging.Logger.CreateLogSource("qol.killfeed");

        config_fastLoad = Config.Bind("Loading", "fastLoad", false, "Applies the command config without spreading it over frames: a shorter but frozen load.");
        config_lifeRafts = Config.Bind("Features", "lifeRafts", true, "Sunk ships leave life rafts with their crew.");
        config_mapTopologyColor = Config.Bind("Map", "mapTopologyColor", new Vector4(1f, 1f, 1f, 1f), "Map topology colour (r, g, b, a); grid lines get half of it.");
        config_mapBackgroundColor = Config.Bind("Map", "mapBackgroundColor", new Vector4(0f, 0f, 0f, 1f), "Map background colour (r, g, b, a).");
        config_qualityLevel = Config.Bind("Graphics", "qualityLevel", 3, "Quality level index, applied first at start.");
        config_shadowResolution = Config.Bind("Graphics", "shadowResolution", "High", "Low, Medium, High or VeryHigh; anything else gives Low.");
        config_shadowDistance = Config.Bind("Graphics", "shadowDistance", 500f, "Shadow distance in metres.");
        config_terrainTreeDistance = Config.Bind("Graphics", "terrainTreeDistance", 5000f, "Terrain tree distance in metres.");
        config_LODcrossFade = Config.Bind("Graphics", "LODcrossFade", true, "Cross-fade between levels of detail.");

        // The patches' Prepare methods read the registry, so it is filled before PatchAll.
        PatchConfigRegistry.Initialize(Config);
        harmony = new Harmony(Info.Metadata.GUID);
        harmony.PatchAll(typeof(QOLPlugin).Assembly);

        LoadGraphicsConfig();
        InitializeMultiplayer();
        InitializeUI();
        SceneManager.sceneLoaded += OnSceneLoaded;
        LobbyDataUpdateCallback = Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdated);
        StartCoroutine(DelayedStart());
    }

    public void ExecuteAfterFrame(Action action)
    {
        StartCoroutine(Run());
        IEnumerator Run()
        {
            yield return null;
            action();
        }
    }

    // ConfigLoadContext is private to QOLPlugin: this is how ConfigLoader.Process reaches its LoadConfig.
    internal void LoadConfig(System.Reflection.Assembly assembly) => new ConfigLoadContext { plugin = this, assembly = assembly }.LoadConfig();

    // Rounds to the given step and shows only the decimals needed: 2.5 → "2.5", 1000 → "1000".
    public static string FormatWithSignificantDecimals(float value, float step) =>
        value.ToString("0." + new string('#', Math.Max(0, (int)Math.Round(-Math.Log10(step)))));

    // Runs before Encyclopedia.AfterLoad, which then indexes these mounts with the game's own.
    public static void LoadCustomWeapons(Encyclopedia encyclopedia)
    {
        foreach (WeaponMount mount in customWeapons)
            if (!encyclopedia.weaponMounts.Contains(mount))
                encyclopedia.weaponMounts.Add(mount);
        logger.LogInfo($"[Weapons] {customWeapons.Count} custom weapons added to the encyclopedia");
    }

    // Bundles sit beside the plug-in's DLL.
    public static string GetBundlePath(string bundleName) =>
        Path.Combine(Path.GetDirectoryName(typeof(QOLPlugin).Assembly.Location) ?? "", bundleName);

    public static T LoadFirstAssetFromBundle<T>(string bundlePath, bool unloadAllLoadedObjects) where T : UnityEngine.Object
    {
        if (!File.Exists(bundlePath))
            return null;
        AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
        if (bundle == null)
            return null;
        T asset = bundle.LoadAllAssets<T>().FirstOrDefault();
        // With false the asset stays loaded once the bundle is released.
        bundle.Unload(unloadAllLoadedObjects);
        return asset;
    }

    // Shows the mount's description in a text object on the menu; null hides it.
    public static void DisplayMountInfo(AircraftSelectionMenu selectionMenu, WeaponMount mount)
    {
        if (selectionMenu == null)
            return;
        Transform info = selectionMenu.transform.Find("qolMountInfo");
        if (info == null)
        {
            if (mount == null)
                return;
            info = new GameObject("qolMountInfo").transform;
            info.SetParent(selectionMenu.transform, false);
            info.gameObject.AddComponent<TextMeshProUGUI>();
        }
        info.GetComponent<TMP_Text>().text = mount != null ? mount.description : "";
        info.gameObject.SetActive(mount != null);
    }
}
