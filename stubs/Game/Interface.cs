// Stand-in for the game's HUD, map, cameras, menus, graphics and game-side networking: the members the plug-ins name.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

#pragma warning disable CS0169, CS0649 // private fields that patches read and write by reflection

public enum CameraMode { cockpit, orbit, chase, fixedChase, map }

public partial class CameraStateManager
{
    public static CameraMode cameraMode;
    public Camera mainCamera;

    public void SetDesiredFoV(float fov, float zoomedFoV) => mainCamera.fieldOfView = fov;
}

public partial class CameraOrbitState
{
    public void EnterState(CameraStateManager cam) => CameraStateManager.cameraMode = CameraMode.orbit;
}

public partial class CameraChaseState
{
    public void EnterState(CameraStateManager cam) => CameraStateManager.cameraMode = CameraMode.chase;
}

public partial class GameplayUI
{
    public Canvas gameplayCanvas;

    public void PauseGame() => gameplayCanvas.enabled = false;
}

public static class PlayerSettings
{
    public enum UnitSystem { Metric, Imperial }

    public static UnitSystem unitSystem;
    public static float defaultFoV;
}

public static partial class UnitConverter
{
    private static bool Metric => PlayerSettings.unitSystem == PlayerSettings.UnitSystem.Metric;

    public static string YieldReading(float yield) => Metric ? $"{yield:F0}kg" : $"{yield * 2.20462f:F0}lb";

    public static string AltitudeReading(float altitude) => Metric ? $"{altitude:F0}m" : $"{altitude * 3.28084f:F0}ft";

    public static string ClimbRateReading(float speed) => Metric ? $"{speed:F0}m/s" : $"{speed * 196.85f:F0}fpm";
}

// The loading screen's backgrounds are its first declared instance field.
public class LoadingScreen : MonoBehaviour
{
    private Sprite[] backgrounds = new Sprite[0];
}

public partial class CombatHUD
{
    public Aircraft aircraft;
    public bool laserGuidedShown;

    public void ShowWeaponStation(WeaponStation weaponStation) => laserGuidedShown = weaponStation.WeaponInfo.laserGuided;
}

public class FlightHud : MonoBehaviour
{
    public static bool canvasEnabled;

    public static void EnableCanvas(bool enabled) => canvasEnabled = enabled;
}

public partial class HUDLaserGuidedState
{
    public bool textShown;

    private void DisplayText() => textShown = true;

    private void HideAll() => textShown = false;
}

public partial class HUDUnitMarker
{
    public Image image;
    private bool hidden;

    // The wobble: a tilt that grows with the jamming.
    public void JammingDistortion(float jammingStrength) => image.transform.localEulerAngles = new Vector3(0f, 0f, jammingStrength * 30f);
}

public class MapIcon : MonoBehaviour { }

public partial class UnitMapIcon
{
    public Image iconImage;

    public void JammingDistortion(float jammingStrength) => iconImage.transform.localEulerAngles = new Vector3(0f, 0f, jammingStrength * 30f);
}

public partial class HUDBoresightState
{
    private Image projectedPosition, targetPosition, boresight, line;
    private WeaponInfo weaponInfo;
    private Vector3 targetVel, targetAccelSmoothed;

    public void UpdateWeaponDisplay(Aircraft aircraft, List<Unit> targetList) => line.enabled = targetList.Count > 0;
}

public partial class HUDTurretCrosshair
{
    private Gun gun;
    private Turret turret;
    private Image crosshair, circle;

    public void Refresh(Camera mainCamera, out Vector3 crosshairPosition)
    {
        crosshairPosition = mainCamera.WorldToScreenPoint(gun.transform.position + gun.transform.forward * 1000f);
        transform.position = crosshairPosition;
    }
}

public partial class DynamicMap
{
    public static bool mapMaximized, canvasEnabled;
    public static readonly Dictionary<Unit, UnitMapIcon> mapIcons = new Dictionary<Unit, UnitMapIcon>();
    public Image mapBackground, mapImage;
    private Color backgroundMinimized, backgroundMaximized;

    // Declared here so that a patch on DynamicMap.Awake hooks this type, not SceneSingleton's.
    protected override void Awake() => base.Awake();

    public void Maximize()
    {
        mapMaximized = true;
        mapBackground.color = backgroundMaximized;
    }

    public void Minimize()
    {
        mapMaximized = false;
        mapBackground.color = backgroundMinimized;
    }

    public static void EnableCanvas(bool enabled) => canvasEnabled = enabled;

    public static bool TryGetMapIcon(Unit unit, out UnitMapIcon icon) => mapIcons.TryGetValue(unit, out icon);
}

public partial class GridLabels
{
    private GameObject[] gridImages;

    private void SetupGrid() { }
}

public class TooltipItem : MonoBehaviour
{
    public void Setup(Sprite icon, Color? color, string text, int? count) { }
}

public partial class HintsTipsDisplay
{
    public TextAsset hintsCSV;
    public string[] tips;

    private void Awake() => tips = hintsCSV.text.Split('\n');
}

public partial class JoinMenu
{
    private void OnEnable() { }
}

public partial class AircraftSelectionMenu
{
    public List<WeaponSelector> weaponSelectors = new List<WeaponSelector>();

    // One selector a hardpoint set: here the menu's own children.
    public void SetupWeaponSelectors() => weaponSelectors = new List<WeaponSelector>(GetComponentsInChildren<WeaponSelector>());
}

public partial class WeaponSelector
{
    private TMP_Dropdown dropdown;
    private List<WeaponMount> getCache = new List<WeaponMount>();
    public int selectedIndex;

    public WeaponMount GetValue() => selectedIndex < getCache.Count ? getCache[selectedIndex] : null;
}

public partial class LevelInfo
{
    public float timeOfDay;
    public GameObject moonObject;
    private float ambientIntensity;
    private Bloom bloom = new Bloom();
    private SkyAnimData skyAnimData;

    public struct SkyAnimData
    {
        public float hazeAmount;
    }

    // URP's Bloom volume component and its parameters, as far as a patch reaches them by reflection.
    public class Bloom
    {
        public FloatParameter threshold = new FloatParameter(), intensity = new FloatParameter();
    }

    public class FloatParameter
    {
        public float value { get; set; }
    }

    // Daylight follows the sun: full at noon, none from 18:00 to 06:00.
    public void UpdateTimeOfDayLighting() => ambientIntensity = Mathf.Clamp01(Mathf.Sin((timeOfDay - 6f) * Mathf.PI / 12f));

    public void ApplyMapSettings() { }

    public void LoadFromMission() { }
}

public class NavLights : MonoBehaviour
{
    public class NavLight
    {
        public Renderer renderer;
        public Material litMaterial, unlitMaterial;
        public GameObject[] objects;

        public void Toggle(bool enabled)
        {
            renderer.material = enabled ? litMaterial : unlitMaterial;
            foreach (GameObject obj in objects) obj.SetActive(enabled);
        }
    }
}

public partial class LightAnimation
{
    private float lightIntensity;
    private Light animatedLight;

    private void OnEnable()
    {
        if (animatedLight != null) animatedLight.enabled = true;
    }
}

public partial class VaporEmitter
{
    public ParticleSystem particles;
    public float opacity;
    public AnimationCurve alphaThresholdVelocity;
    private bool contrail;

    public void Emit(float alpha, float airspeed, Vector3 velocity, float altitude)
    {
        ParticleSystem.MainModule main = particles.main;
        Color color = main.startColor.color;
        color.a = opacity * Mathf.Clamp01(Mathf.Abs(alpha) / 90f);
        main.startColor = color;
    }
}

public partial class DamageParticles
{
    // Reads the sea height as a static field (a transpiler replaces that load).
    private void SlowUpdate()
    {
        if (transform.position.y < Datum.LocalSeaY) ParentObjectCulled();
    }

    private void ParentObjectCulled() => gameObject.SetActive(false);

    private void DetachTimer() => transform.SetParent(null);
}

public partial class JetNozzle
{
    public void Thrust(float thrustAmount, float rpmRatio, float thrustRatio, float throttle, bool allowAfterburner) { }
}

public class ControlInputs
{
    public float yaw, throttle;
}

public class SwashRotor : MonoBehaviour { }

public partial class RotorShaft
{
    public Aircraft aircraft;
    public bool unfolded;

    private void RotorShaft_OnSpawnedInPosition() => unfolded = true;

    private class RotorHinge { }
}

public partial class MapToolTip
{
    private Image line1, icon;
}

public partial class ControlSurface
{
    private Aircraft aircraft;

    public void UpdateJobFields() { }
}

public partial class NetworkManagerNuclearOption
{
    public Mirage.NetworkServer Server;
    public Mirage.NetworkClient Client;

    public void Stop(bool offlineSceneLoad) { }
}

public partial class ModLoader
{
    // Metadata already read, by the path it came from.
    public static readonly Dictionary<string, object> metaData = new Dictionary<string, object>();

    public static T? ReadMetaData<T>(Steamworks.PublishedFileId_t fileId, string path) where T : struct =>
        metaData.TryGetValue(path, out object data) ? (T)data : (T?)null;
}

public partial struct LiveryMetaData
{
    public string Aircraft;
}

namespace NuclearOption.Networking
{
    public partial class Player
    {
        public string PlayerName;
        public ulong SteamID;

        public void KickReason(string reason, string title) { }
    }

    public class Menu { }
}

namespace NuclearOption.Networking.Lobbies
{
    public partial class SteamLobby : MonoBehaviour
    {
        public Steamworks.CSteamID currentLobbyID;
    }
}

namespace NuclearOption.MissionEditorScripts.Buttons
{
    public partial class NewUnitPanel : MonoBehaviour
    {
        public GameObject unitPrefab;
        private GameObject placingObject;

        public void SpawnUnit() => placingObject = Instantiate(unitPrefab);
    }
}

namespace MapEditor
{
    public static class UnitRegistry
    {
        public static readonly Dictionary<PersistentID, Unit> persistentUnitLookup = new Dictionary<PersistentID, Unit>();
        public static readonly Dictionary<string, Unit> customIDLookup = new Dictionary<string, Unit>();
        private static uint lastIndex;

        public static void RegisterUnit(Unit unit, PersistentID id) => persistentUnitLookup[id] = unit;

        public static bool TryGetUnit(PersistentID id, out Unit unit) => persistentUnitLookup.TryGetValue(id, out unit);

        public static PersistentID GetNextIndex() => new PersistentID { Id = ++lastIndex };
    }
}
