// Stand-in for the game's Assembly-CSharp: one line a type, with its base; members stand in the files named after each area.
using UnityEngine;

// Weapons, missiles, spawning, loadouts, units and factions (members in Weapons.cs and Units.cs).
public partial class Missile : Unit { }
public partial class ARHSeeker : MissileSeeker { }
public partial class SARHSeeker : MissileSeeker { }
public partial class OpticalSeekerCruiseMissile : MonoBehaviour { }
public partial class VLSBooster : MonoBehaviour { }
public partial class RadarChaff : MonoBehaviour { }
public partial class Spawner : Mirage.NetworkBehaviour { }
public partial class WeaponMount : ScriptableObject { }
public partial class WeaponManager : MonoBehaviour { }
public partial class WeaponInfo : ScriptableObject { }
public partial class MissileDefinition : UnitDefinition { }
public partial class Hardpoint { }
public partial class HardpointSet { }
public partial class WeaponStation : MonoBehaviour { }
public partial class Gun : MonoBehaviour { }
public partial class BulletSim : MonoBehaviour { }
public partial class Laser : MonoBehaviour { }
public partial class LaserDesignator : MonoBehaviour { }
public partial class Turret : MonoBehaviour { }
public partial class FlareEjector : MonoBehaviour { }
public partial class JammingPod : Weapon { }
public partial class MountedCargo : MonoBehaviour { }
public partial class Encyclopedia : ScriptableObject { }
public partial class ChargeIndicator : MonoBehaviour { }
public partial class TargetCalc : MonoBehaviour { }
public partial struct GlobalPosition { }
public partial class FactionHQ : MonoBehaviour { }
public partial class Building : Unit { }
public partial class CombatAI : MonoBehaviour { }
public partial class Airbase : MonoBehaviour { }
public partial class UnitStorage : MonoBehaviour { }
public static partial class KillTypeExtensions { }
public partial class LandingCraftAI : MonoBehaviour { }
public partial class GroundVehicle : Unit { }
public partial class Ship : Unit { }
public partial class UnitPart : MonoBehaviour { }
public partial class AirCushion : MonoBehaviour { }

// HUD, map, cameras, menus, graphics and game-side networking (members in Interface.cs).
public partial class DynamicMap : SceneSingleton<DynamicMap> { }
public partial class MapToolTip : MonoBehaviour { }
public partial class LevelInfo : MonoBehaviour { }
public partial class HUDLaserGuidedState : MonoBehaviour { }
public partial class HUDBoresightState : MonoBehaviour { }
public partial class HUDUnitMarker : MonoBehaviour { }
public partial class HUDTurretCrosshair : MonoBehaviour { }
public partial class CameraOrbitState : MonoBehaviour { }
public partial class CameraSelectionState : MonoBehaviour { }
public partial class CameraEncyclopediaState : MonoBehaviour { }
public partial class CameraCockpitState : MonoBehaviour { }
public partial class CameraChaseState : MonoBehaviour { }
public partial class CombatHUD : SceneSingleton<CombatHUD> { }
public static partial class UnitConverter { }
public partial class Altitude : MonoBehaviour { }
public partial class HintsTipsDisplay : MonoBehaviour { }
public partial class JoinMenu : MonoBehaviour { }
public partial class MainMenu : MonoBehaviour { }
public partial class AircraftSelectionMenu : MonoBehaviour { }
public partial class WeaponSelector : MonoBehaviour { }
public partial class NightVision : MonoBehaviour { }
public partial class CloudLayer : MonoBehaviour { }
public partial class LightAnimation : MonoBehaviour { }
public partial class VaporEmitter : MonoBehaviour { }
public partial class DamageParticles : MonoBehaviour { }
public partial class JetNozzle : MonoBehaviour { }
public partial class Turbojet : MonoBehaviour { }
public partial class RotorShaft : MonoBehaviour { }
public partial class ControlSurface : MonoBehaviour { }
public partial class GridLabels : MonoBehaviour { }
public partial class UnitMapIcon : MapIcon { }
public partial class NetworkManagerNuclearOption : SceneSingleton<NetworkManagerNuclearOption> { }
public partial class HostOptions { }
public partial class ModLoader : MonoBehaviour { }
