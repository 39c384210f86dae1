// Stand-in for the game's Assembly-CSharp: its types with the fields and methods the plug-ins name; bodies do the least that shows a patch's effect.
using System.Collections;
using NuclearOption.Networking;
using UnityEngine;

public partial struct PersistentID
{
    public uint Id;
    public static PersistentID None => new PersistentID();
    public override string ToString() => Id.ToString();
}

public partial class UnitDefinition : ScriptableObject
{
    public string jsonKey;
    public string unitName;
}

public partial class AircraftDefinition : UnitDefinition { }

public partial class Unit : Mirage.NetworkBehaviour
{
    public UnitDefinition definition;
    public PersistentID persistentID;
    public Rigidbody rb;
}

public partial class Aircraft : Unit
{
    public Pilot[] pilots = new Pilot[0];
    public bool landed;
    public bool inInventory;
    public int ejectionDelayMs;
    public int ejectionForce;

    public Player Player { get; set; }

    public bool IsLanded() => landed;

    public void ReturnToInventory()
    {
        inInventory = true;
    }

    public void StartEjectionSequence()
    {
        StartCoroutine(EjectionSequence());
    }

    // The values 1000 and 500 are loaded as int constants in the compiled iterator (a transpiler rewrites 1000).
    private IEnumerator EjectionSequence()
    {
        ejectionDelayMs = 1000;
        ejectionForce = 500;
        yield return null;
    }
}

public partial class Pilot : MonoBehaviour
{
    public Aircraft aircraft;
    public float health = 100f;

    public void TakeGForceDamage(float sqrGForces)
    {
        health -= sqrGForces;
    }

    public void ApplyDamage(float blunt, float pierce, float heat, float blast)
    {
        health -= blunt + pierce + heat + blast;
    }
}

public class GLOC : MonoBehaviour
{
    private float bloodPumpRate = 1f;
    private float staminaRecoveryRate = 1f;

    public void OnEnable() { }
}

public partial class GameplayUI : MonoBehaviour
{
    public int hurtFlashes;

    public void FlashHurt(float damage, float remainingHitPoints)
    {
        hurtFlashes++;
    }
}

public static partial class GameManager
{
    // The aircraft the local player flies; null when none.
    public static Aircraft localAircraft;

    public static bool IsLocalAircraft(Aircraft aircraft) => aircraft != null && aircraft == localAircraft;

    public static bool GetLocalAircraft(out Aircraft aircraft)
    {
        aircraft = localAircraft;
        return aircraft != null;
    }
}

public class SceneSingleton<T> : MonoBehaviour where T : SceneSingleton<T>
{
    public static T i { get; private set; }

    protected virtual void Awake()
    {
        i = (T)this;
    }
}

public partial class CameraStateManager : SceneSingleton<CameraStateManager>
{
    public Unit followingUnit;

    public void SetFollowingUnit(Unit unit)
    {
        followingUnit = unit;
    }
}

public static partial class Datum
{
    // The floating origin every world object is placed under.
    public static Transform origin => (originObject != null ? originObject : originObject = new GameObject("Datum")).transform;
    private static GameObject originObject;
}

public static partial class FastMath
{
    public static Quaternion LookRotation(Vector3 forward) => Quaternion.LookRotation(forward);
}

public partial class Shockwave : MonoBehaviour
{
    public PersistentID ownerID;
    public float yield;

    public void SetOwner(PersistentID ownerID, float yield)
    {
        this.ownerID = ownerID;
        this.yield = yield;
    }
}

namespace NuclearOption.Networking
{
    public partial class Player : Mirage.NetworkBehaviour
    {
        public float mapShownAfter = -1f;

        public void ShowMap(float delay)
        {
            mapShownAfter = delay;
        }
    }
}
