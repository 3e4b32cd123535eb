// Stand-in for the game's own code (Assets.Scripts...): plain data the plugin reads and writes; the host program fills it.
// Positions named Global or passed to GameWorld.TerrainHeightAt are absolute (map) coordinates; Unity transforms are
// local to the floating origin: absolute = local + GameWorld.FloatingOriginOffset.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Assets.Scripts
{
    public class Game
    {
        public static Game Instance;
        public Multiplayer.NetworkGameManager NetworkGameManager;
        public SceneManager SceneManager = new SceneManager();
    }

    public class SceneManager
    {
        public bool InFlightScene;
    }

    public class GameWorld
    {
        public static GameWorld Instance;
        public Vector3 FloatingOriginOffset;
        // The sea surface's height in local (floating-origin) coordinates.
        public float FloatingOriginSeaLevel;
        // Terrain height at an absolute (x, z); set by the host. No function: no terrain.
        public Func<float, float, float> TerrainHeight;
        public float TerrainHeightAt(float x, float z) => TerrainHeight != null ? TerrainHeight(x, z) : float.NegativeInfinity;
    }

    public static class PauseManager
    {
        public static bool Paused;
    }
}

namespace Assets.Scripts.Audio
{
    public static class AudioMixing
    {
        public static bool IsInDesigner, IsUnderwater;
        public static float IsInCockpit;
    }

    public static class PitchbyDistance
    {
        public static AudioListener ActiveAudioListener;
    }
}

namespace Assets.Scripts.Design
{
    public class Designer
    {
        public bool Active;
    }
}

namespace Assets.Scripts.Multiplayer
{
    public class NetworkGameManager : MonoBehaviour
    {
        public FishNet.Managing.NetworkManager NetworkManager;
        public List<NetworkPlayer> RemotePlayers = new List<NetworkPlayer>();
    }

    public class NetworkPlayer
    {
        public bool IsNPC;
    }
}

namespace Assets.Scripts.Craft
{
    public class AircraftScript : MonoBehaviour
    {
        public bool RemoteAircraft;
        public Vector3 GlobalPosition, Velocity, WindVelocity;
        public List<BodyScript> Bodies = new List<BodyScript>();
    }

    // A rigid piece of the craft; its children hold the part renderers (glass among them).
    public class BodyScript : MonoBehaviour { }
}

namespace Assets.Scripts.Craft.Parts
{
    public class PartScript : MonoBehaviour
    {
        public float MaxHealth = 100f, Health = 100f;
        public readonly List<(float amount, Vector3 position, Vector3 direction)> Damage = new List<(float, Vector3, Vector3)>();

        public void OnDamaged(object source, float amount, Vector3 position, Vector3 direction)
        {
            Health = Mathf.Max(0f, Health - amount);
            Damage.Add((amount, position, direction));
        }
    }
}

namespace Assets.Scripts.Craft.Parts.Modifiers
{
    public class BaseWheelScript : MonoBehaviour
    {
        public NWH.WheelController3D.WheelController WheelCollider;
    }
}

namespace Assets.Scripts.Craft.Parts.Modifiers.Wheel
{
    public class ResizableWheelScript : MonoBehaviour
    {
        // Private as in the game (the plugin reaches it by reflection); picked up from this object or its children.
        private Flight.Simulation.CustomWheelCollider.ResizableWheelCollider _wc;
        void Awake() => _wc = GetComponentInChildren<Flight.Simulation.CustomWheelCollider.ResizableWheelCollider>(true);
    }
}

namespace Assets.Scripts.Flight.Simulation.CustomWheelCollider
{
    public class ResizableWheelCollider : MonoBehaviour
    {
        public float _frictionNormal = 1f, _frictionOffroad = 1f;
    }
}

namespace Assets.Scripts.Flight
{
    public class FlightSceneScript : MonoBehaviour
    {
        public static FlightSceneScript Instance;
        public FlightScenePlayer LocalPlayer;
        public List<FlightScenePlayer> AllPlayers = new List<FlightScenePlayer>();
        public Environment.IEnvironment Environment;
        public Environment.Wind.WindManager WindManager = new Environment.Wind.WindManager();
        public Design.Designer Designer = new Design.Designer();
        public event EventHandler FlightSceneUnloading;

        // The host leaves the flight through this.
        public void RaiseFlightSceneUnloading() => FlightSceneUnloading?.Invoke(this, EventArgs.Empty);
    }

    public class FlightScenePlayer
    {
        public Craft.AircraftScript Aircraft;
        public Multiplayer.NetworkPlayer NetworkPlayer;
    }
}

namespace Assets.Scripts.Flight.Cameras
{
    public class CameraManagerScript : MonoBehaviour
    {
        public static CameraManagerScript Instance;
        // The active view; its type says which one (cockpit, first person, or any other = outside).
        public CameraController Controller;
    }

    public class CameraController
    {
        public float IsCockpitAudio;
    }

    public class CockpitCameraController : CameraController { }
    public class FirstPersonCameraController : CameraController { }

    public class FirstPersonCharacterCameraController : CameraController
    {
        public bool IsCockpitMode;
    }
}

namespace Assets.Scripts.Environment
{
    public interface IEnvironment
    {
        float WeatherValue { get; set; }
        bool DynamicWeatherEnabled { get; set; }
        float CloudBottomHeight { get; }
        float CloudTopHeight { get; }
        float TimeOfDay { get; }
        bool IsDarkOutside { get; }
        Light Light { get; }
    }

    public class VolumetricEnvironment : MonoBehaviour, IEnvironment
    {
        public float WeatherValue { get; set; }
        public bool DynamicWeatherEnabled { get; set; }
        public float CloudBottomHeight { get; set; } = 1500f;
        public float CloudTopHeight { get; set; } = 3500f;
        public float TimeOfDay { get; set; } = 12f;   // hours, 0..24
        public bool IsDarkOutside { get; set; }
        public Light Light { get; set; }               // the sun

        // The game's per-frame environment step: the clock runs on by hoursPerSecond of game time, and the
        // current weather type's fog is set afresh from its stock values.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update(float deltaTime, float hoursPerSecond)
        {
            TimeOfDay = Mathf.Repeat(TimeOfDay + deltaTime * hoursPerSecond, 24f);
            Enviro.EnviroManager.instance?.Weather?.targetWeatherType?.SetStockFog();
        }

        // Leaving the level: the environment stops.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLevelUnloaded() => enabled = false;
    }
}

namespace Assets.Scripts.Environment.Wind
{
    public class WindManager
    {
        public Vector3 WindVelocity;
    }

    public class WindQueryManager
    {
        public static WindQueryManager Instance;
        public bool EnableTurbulence;

        // The game's wind query: the wind velocity at a local point, which is the flight's ambient wind.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetWindVelocity(Vector3 position) => Flight.FlightSceneScript.Instance?.WindManager.WindVelocity ?? Vector3.zero;
    }
}
