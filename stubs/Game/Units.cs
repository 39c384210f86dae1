// Stand-in for the game's units, factions, bases and world position helpers: the members the plug-ins name.
using System;
using System.Collections.Generic;
using NuclearOption.Networking;
using NuclearOption.SavedMission;
using UnityEngine;

public partial struct PersistentID
{
    public bool IsValid => Id != 0;
    public static bool operator ==(PersistentID a, PersistentID b) => a.Id == b.Id;
    public static bool operator !=(PersistentID a, PersistentID b) => a.Id != b.Id;
    public override bool Equals(object o) => o is PersistentID p && p.Id == Id;
    public override int GetHashCode() => (int)Id;
}

public partial class UnitDefinition
{
    public string code;
    public float manpower, length, width;
    public Vector3 spawnOffset;
    public GameObject unitPrefab;
}

public partial class Unit
{
    public string unitName;
    public float speed, skill;
    public bool disabled;
    public FactionHQ NetworkHQ;
    public Radar radar;
    public float jammed;
    public List<IRSource> irSources = new List<IRSource>();
    public GlobalPosition NetworkstartPosition;
    public Quaternion NetworkstartRotation;
    public PersistentID NetworkpersistentID { get => persistentID; set => persistentID = value; }
    public string NetworkunitName { get => unitName; set => unitName = value; }

    public struct JamEventArgs
    {
        public float jamAmount;
        public Unit jammingUnit;
    }

    public GlobalPosition GlobalPosition() => transform.position.ToGlobalPosition();
    public void Jam(JamEventArgs e) => jammed += e.jamAmount;
    public void AddIRSource(IRSource source) => irSources.Add(source);
    public void ReportKilled() { }
    public UnitPart GetRandomPart() => GetComponentInChildren<UnitPart>();
}

public partial class Aircraft
{
    public WeaponManager weaponManager;
    public CountermeasureManager countermeasureManager = new CountermeasureManager();
    public Cockpit cockpit;
    public float radarAlt, RCS;
    public PlayerRef playerRef;
    public Loadout loadout;
    public MissileWarning missileWarning = new MissileWarning();
    public int starts;

    public struct OnSetGear { }
    public struct PlayerRef { public Player Player; }

    public MissileWarning GetMissileWarningSystem() => missileWarning;
    private void Awake() => weaponManager ??= GetComponentInChildren<WeaponManager>();
    private void OnStartServer() => starts++;
    private void OnStartClient() => starts++;
}

public partial class AircraftDefinition
{
    public AircraftParameters aircraftParameters;
}

public static partial class GameManager
{
    public static GameState gameState;
    public static Rewired.Player playerInput;
    public static void SetDisconnectReason(DisconnectInfo info) { }
}

public enum GameState { Menu, Multiplayer, Respawn }

public class DisconnectInfo
{
    public string reason;
    public DisconnectInfo(string reason) => this.reason = reason;
}

public static partial class Datum
{
    // A static field, not a property: a transpiler looks for its ldsfld.
    public static float LocalSeaY;
}

public static partial class FastMath
{
    public static Vector3 Direction(GlobalPosition from, GlobalPosition to) => (to.AsVector3() - from.AsVector3()).normalized;
    public static bool InRange(GlobalPosition a, GlobalPosition b, float range) => (a.AsVector3() - b.AsVector3()).sqrMagnitude < range * range;
}

// Positions relative to the world, not to the floating origin (Datum.origin).
public partial struct GlobalPosition
{
    public float x, y, z;
    public GlobalPosition(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public GlobalPosition(Vector3 v) : this(v.x, v.y, v.z) { }
    public Vector3 AsVector3() => new Vector3(x, y, z);
    public Vector3 ToLocalPosition() => AsVector3() - Datum.origin.position;
}

public static class GlobalPositionExtensions
{
    public static GlobalPosition ToGlobalPosition(this Vector3 v) => new GlobalPosition(v + Datum.origin.position);
    public static GlobalPosition GlobalPosition(this Transform t) => t.position.ToGlobalPosition();
    public static float GlobalY(this Vector3 v) => v.y + Datum.origin.position.y;
}

public partial class FactionHQ
{
    public Faction faction;
    public Dictionary<Unit, GlobalPosition> knownPositions = new Dictionary<Unit, GlobalPosition>();
    public float score;
    public int deployments;
    private List<ValueTuple<Airbase, float>> airbasesSorted = new List<(Airbase, float)>();
    private List<ValueTuple<VehicleDepot, float>> depotSorted = new List<(VehicleDepot, float)>();

    public bool TryGetKnownPosition(Unit unit, out GlobalPosition position) => knownPositions.TryGetValue(unit, out position);
    public void DeployAIAircraft() => deployments++;
    public void DeployVehicles() => deployments++;
    public void ReportReconAction(Player player, float totalValue) => score += totalValue;
    public void ReportJammingAction(Player player, Unit target, float totalJamValue) => score += totalJamValue;
    public void ReportSupplyAction(Player player, Unit target, float refillValue, bool singleUse) => score += refillValue;
}

public partial class Faction : ScriptableObject
{
    public string factionName;
}

public partial class Building
{
    private float hitpoints = 100f;

    private void Awake() { }
}

public partial class VehicleDepot : MonoBehaviour { }

public partial class Airbase
{
    public SavedAirbase SavedAirbase = new SavedAirbase();
    public List<Hangar> hangars = new List<Hangar>();

    public bool AnyHangarsAvailable() => hangars.Exists(h => !h.Disabled);
}

public partial class Hangar : MonoBehaviour
{
    public bool Disabled;
    public Unit attachedUnit;
}

public partial class UnitStorage
{
    public List<Unit> units = new List<Unit>();

    public bool HasUnits() => units.Count > 0;
}

public partial class CombatAI
{
    private bool InterceptViability() => true;
}

public partial class GroundVehicle
{
    public Player Networkowner;
    public string NetworkUniqueName;
    public bool holdPosition, turretsStowed;

    public void SetHoldPosition(bool hold) => holdPosition = hold;
    public void StowTurrets() => turretsStowed = true;
    private void Awake() { }
    private void OnStartServer() { }
}

public partial class Ship
{
    private void Awake() { }
}

public partial class ShipAI : MonoBehaviour
{
    public enum ShipAIState { Destination, Holding, Landing, Unloading, ReturnToShip }
}

public partial class LandingCraftAI
{
    public ShipAI.ShipAIState state;
}

public partial class AirCushion
{
    public bool inflated;

    public void Inflate() => inflated = true;
    public void Deflate() => inflated = false;
}

public partial class UnitPart
{
    public bool detached;

    public bool IsDetached() => detached;
}

public partial class AeroPart : UnitPart
{
    private PartJoint[] joints = new PartJoint[0];
}

public class PartJoint
{
    public UnitPart connectedPart;
}

public partial class Cockpit : MonoBehaviour
{
    public Rigidbody rb;
}

public class CountermeasureManager
{
    public List<MonoBehaviour> countermeasures = new List<MonoBehaviour>();

    public void RegisterCountermeasure(FlareEjector ejector) => countermeasures.Add(ejector);
}

public class MissileWarning
{
    public List<Missile> knownMissiles = new List<Missile>();
    private List<Missile> unknownMissiles = new List<Missile>();
}

public partial class Radar : MonoBehaviour
{
    public Transform scanPoint;

    public Transform GetScanPoint() => scanPoint != null ? scanPoint : transform;
}

public class IRSource
{
    public Transform transform;
    public float intensity;
    public bool flare;

    public IRSource(Transform transform, float intensity, bool flare) { this.transform = transform; this.intensity = intensity; this.flare = flare; }
}

public partial class PowerSupply : MonoBehaviour
{
    public float charge, capacity = 1f;

    public float GetCharge() => charge / capacity;
    public void DrawPower(float amount) => charge = Mathf.Max(0f, charge - amount);
}

public partial class PilotDismounted : Unit
{
    public PersistentID NetworkparentUnit;
    public byte NetworkunitPart, NetworkpilotNumber;
}

public partial class GameAssets : SceneSingleton<GameAssets>
{
    public GameObject pilotDismounted;
    public Sprite hangarSprite_carrier;
}

namespace NuclearOption.SavedMission
{
    public class SavedAirbase
    {
        public string DisplayName;
    }
}
