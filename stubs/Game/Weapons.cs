// Stand-in for the game's weapons, missiles, seekers, spawning and loadouts: the members the plug-ins name.
using System.Collections.Generic;
using NuclearOption.Networking;
using NuclearOption.SavedMission;
using UnityEngine;

public partial class Missile
{
    public Unit owner;
    public PersistentID ownerID;
    public WeaponInfo weaponInfo;
    public float timeSinceSpawn;
    public string UniqueName;
    public Vector3 NetworkstartOffsetFromOwner, NetworkstartingVelocity, aimVelocity;
    public GlobalPosition aimpoint;
    public int detonations, thrustTicks;
    public bool started;
    private Unit target;
    private Motor motor = new Motor();

    public PersistentID NetworkownerID { get => ownerID; set => ownerID = value; }

    private class Motor
    {
        public float delayTimer;
        public bool activated;
    }

    public class Warhead
    {
        private GameObject airEffect;
    }

    public WeaponInfo GetWeaponInfo() => weaponInfo;
    public void SetTarget(Unit target) => this.target = target;
    public void SetAimpoint(GlobalPosition aimpoint, Vector3 velocity) { this.aimpoint = aimpoint; aimVelocity = velocity; }
    public void Detonate(Vector3 normal, bool hitArmor, bool hitTerrain) => detonations++;
    public void StartMissile() => started = true;

    public void MotorThrust()
    {
        thrustTicks++;
        if (motor.delayTimer > 0f) motor.delayTimer -= Time.deltaTime;
        else motor.activated = true;
    }
}

// The seekers' shared state. Initialize and Seek are declared on each seeker: a patch on an inherited method would
// patch the base one and reach both seekers.
public partial class MissileSeeker : MonoBehaviour
{
    protected Missile missile;
    protected Unit targetUnit;
    protected GlobalPosition knownPos;
    protected float loftAmount, terminalRange, maxLead, jamAccumulation;

    protected void Track()
    {
        if (targetUnit != null) knownPos = targetUnit.GlobalPosition();
    }
}

public partial class ARHSeeker
{
    public void Initialize() => missile ??= GetComponentInParent<Missile>();
    public void Seek() => Track();
    public void ARHSeeker_OnChaff(RadarChaff source) { }
}

public partial class SARHSeeker
{
    public GlobalPosition sentPos;

    public void Initialize() => missile ??= GetComponentInParent<Missile>();
    public void Seek() => Track();
    public void SARHSeeker_OnChaff(RadarChaff source) { }
    private void SendTargetInfo() => sentPos = knownPos;
}

public partial class OpticalSeekerCruiseMissile
{
    private Missile missile;
    // A history of the missile's speed at each check. The shifts are one IL shape (ldarg, ldarg, ldfld, stfld) so
    // that any span of them a transpiler blanks (IL 8-39) leaves the stack balanced in Debug and Release builds alike.
    private float speed0, speed1, speed2, speed3, speed4, speed5, speed6, speed7, speed8, speed9, speed10;

    public GlobalPosition TerrainWaypoint(GlobalPosition position) => new GlobalPosition(position.x, Mathf.Max(position.y, Datum.LocalSeaY), position.z);

    private void SlowChecks()
    {
        speed10 = speed9;
        speed9 = speed8;
        speed8 = speed7;
        speed7 = speed6;
        speed6 = speed5;
        speed5 = speed4;
        speed4 = speed3;
        speed3 = speed2;
        speed2 = speed1;
        speed1 = speed0;
        speed0 = missile.speed;
    }
}

public partial class VLSBooster
{
    private Missile missile;
    private bool activated;
    public int activations, initializations;

    private void Activate() => activations++;
    private void VLSBooster_OnInitialize() => initializations++;
}

public partial class RadarChaff { }

public partial class Spawner
{
    public GroundVehicle SpawnVehicle(GameObject prefab, GlobalPosition globalPosition, Quaternion rotation, Vector3 velocity, FactionHQ hq, string uniqueName, float skill, bool holdPosition, Player player) =>
        Object.Instantiate(prefab, globalPosition.ToLocalPosition(), rotation).GetComponent<GroundVehicle>();

    public Missile SpawnMissile(MissileDefinition missile, Vector3 launchPosition, Quaternion rotation, Vector3 velocity, Unit target, Unit owner) =>
        SpawnMissile(missile.unitPrefab, launchPosition, rotation, velocity, target, owner);

    public Missile SpawnMissile(GameObject missile, Vector3 launchPosition, Quaternion rotation, Vector3 velocity, Unit target, Unit owner) =>
        Object.Instantiate(missile, launchPosition, rotation).GetComponent<Missile>();
}

public partial class WeaponMount
{
    public string mountName;
    public string description;
    public GameObject prefab;
    public WeaponInfo info;
}

public partial class WeaponManager
{
    public HardpointSet[] hardpointSets = new HardpointSet[0];
    public WeaponStation currentWeaponStation;
    public List<Unit> targetList = new List<Unit>();
    private Aircraft aircraft;

    public List<Unit> GetTargetList() => targetList;
}

public partial class WeaponInfo
{
    public bool energy, laserGuided, overHorizon, nuclear, bomb, gun, jammer;
    public float muzzleVelocity, dragCoef;
    public GameObject weaponPrefab;
    public TargetRequirements targetRequirements = new TargetRequirements();
    public Effectiveness effectiveness = new Effectiveness();

    public class Effectiveness
    {
        public float antiAir, antiSurface;
    }

    public class TargetRequirements
    {
        public float maxRange;
    }
}

public partial class MissileDefinition { }

public partial class Hardpoint
{
    public Transform transform;
    public UnitPart part;
    public Turret[] BuiltInTurrets = new Turret[0];
    public Weapon[] BuiltInWeapons = new Weapon[0];
    private GameObject spawnedPrefab;

    public GameObject SpawnMount(Aircraft aircraft, WeaponMount weaponMount) => spawnedPrefab = Object.Instantiate(weaponMount.prefab, transform);
}

public partial class HardpointSet
{
    public string name;
    public List<WeaponMount> weaponOptions = new List<WeaponMount>();
    public List<Hardpoint> hardpoints = new List<Hardpoint>();
}

public partial class WeaponStation
{
    public WeaponInfo WeaponInfo;
}

public partial class Weapon : MonoBehaviour
{
    private Unit attachedUnit;
}

public partial class MountedMissile : Weapon
{
    public int shots;

    public void Fire(Unit owner, Unit target, Vector3 inheritedVelocity, WeaponStation weaponStation, GlobalPosition aimpoint) => shots++;
}

public partial class Gun
{
    public int shots;

    public void Fire(Unit firingUnit, Unit target, Vector3 inheritedVelocity, WeaponStation weaponStation, GlobalPosition aimpoint) => shots++;
}

public partial class BulletSim
{
    public class Bullet
    {
        public Vector3 position, velocity, trace;

        // One expression, so Debug builds add no nop: 54 sub-steps, the last along velocity * 1f, whose constant
        // is IL instruction 217 (a transpiler flips it).
        public void TrajectoryTrace(float dt) => trace =
            S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(position, velocity, dt)
            , velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt)
            , velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt)
            , velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt)
            , velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt)
            , velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt)
            , velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity, dt)
            , velocity, dt), velocity, dt), velocity, dt), velocity, dt), velocity * 1f, dt);

        static Vector3 S(Vector3 p, Vector3 v, float dt) => p + v * dt;
    }
}

public partial class Laser
{
    private Transform currentTargetTransform;
    private Unit currentTarget;

    public void SetTarget(Unit target)
    {
        currentTarget = target;
        currentTargetTransform = target != null ? target.transform : null;
        enabled = target != null;
    }
}

public partial class LaserDesignator
{
    public List<Unit> lasedTargets = new List<Unit>();

    public List<Unit> GetLasedTargets() => lasedTargets;
}

public partial class Turret
{
    public Unit attachedUnit;
    public WeaponStation[] weaponStations = new WeaponStation[0];
    public float lastPriorityThreshold;
    private Unit target;

    public Unit GetAttachedUnit() => attachedUnit;
    public Vector3 GetDirection() => transform.forward;
    public WeaponStation[] GetWeaponStations() => weaponStations;
    public void AssessTargetPriority(Unit targetCandidate, float priorityThreshold) => lastPriorityThreshold = priorityThreshold;
}

public partial class FlareEjector
{
    public Aircraft aircraft;
    private EjectionPoint[] ejectionPoints = new EjectionPoint[0];

    public class EjectionPoint
    {
        public UnitPart part;
    }

    private void Awake() { }
}

public partial class JammingPod
{
    private Unit currentTarget;
    private float lastJammingTick;
    private Transform directionTransform;
    public int ticks;

    private void FixedUpdate() => ticks++;
}

public partial class MountedCargo
{
    private Vector3 mountedPosition, railVector;
    public int launches;

    public void RailLaunch() => launches++;
}

public partial class Encyclopedia
{
    public static Dictionary<string, WeaponMount> WeaponLookup = new Dictionary<string, WeaponMount>();
    public List<AircraftDefinition> aircraft = new List<AircraftDefinition>();
    public List<WeaponMount> weaponMounts = new List<WeaponMount>();

    public void AfterLoad()
    {
        foreach (WeaponMount mount in weaponMounts) WeaponLookup[mount.name] = mount;
    }
}

public partial class AircraftParameters : ScriptableObject
{
    public List<Loadout> loadouts = new List<Loadout>();
}

namespace NuclearOption.SavedMission
{
    public partial class SavedLoadout
    {
        public List<SelectedMount> Selected = new List<SelectedMount>();

        public class SelectedMount
        {
            public string Key;
        }

        public Loadout CreateLoadout(WeaponManager weaponManager) =>
            new Loadout { weapons = Selected.ConvertAll(s => Encyclopedia.WeaponLookup.TryGetValue(s.Key ?? "", out WeaponMount w) ? w : null) };
    }

    public partial class Loadout
    {
        public List<WeaponMount> weapons = new List<WeaponMount>();
    }
}

public partial class ChargeIndicator
{
    public void SetVisibility(bool visible)
    {
        enabled = visible;
        gameObject.SetActive(visible);
    }
}

public partial class TargetCalc
{
    // Time of flight to the target's current position, refined for drag over the given iterations.
    public static float TargetLeadTime(Unit target, GameObject shooter, Rigidbody rb, float muzzleVelocity, float dragCoef, int iterations)
    {
        float distance = Vector3.Distance(target.transform.position, shooter.transform.position), t = distance / muzzleVelocity;
        for (int i = 0; i < iterations; i++) t = distance / (muzzleVelocity * Mathf.Max(0.1f, 1f - dragCoef * t));
        return t;
    }
}

public enum KillType { Shot, Missile, Bomb, Crash }

public static partial class KillTypeExtensions
{
    static readonly string[] verbs = { "shot down", "hit", "bombed", "crashed into" };

    public static string GetVerb(KillType killType, bool hasKiller) => hasKiller ? verbs[(int)killType] : "was lost";
}
