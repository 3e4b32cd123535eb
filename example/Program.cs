// The start: plays the host's part for the plugin (the engine's frame loop, the mod loader and the
// game's flight), using the stand-ins in stubs/, and reads commands from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Assets.Scripts;
using Assets.Scripts.Audio;
using Assets.Scripts.Craft;
using Assets.Scripts.Craft.Parts;
using Assets.Scripts.Craft.Parts.Modifiers;
using Assets.Scripts.Craft.Parts.Modifiers.Wheel;
using Assets.Scripts.Environment;
using Assets.Scripts.Environment.Wind;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Cameras;
using Assets.Scripts.Flight.Simulation.CustomWheelCollider;
using Assets.Scripts.Multiplayer;
using Enviro;
using JBooth.MicroSplat;
using NWH.WheelController3D;
using UnityEngine;
using UnityEngine.Rendering;
using WaveHarmonic.Crest;
using Object = UnityEngine.Object;

namespace ExtremeWeather.Example
{
    /// <summary>A stand-in flight with the plugin loaded, run frame by frame.</summary>
    public class Host
    {
        /// <summary>
        /// One frame lasts 0.02 s, and the constructor also makes this the fixed step. Each Frame
        /// therefore gives the plugin exactly one FixedUpdate, then one Update and one LateUpdate.
        /// Wait turns seconds into frames with it, so 1 s is 50 frames.
        /// </summary>
        public const float FrameTime = 0.02f;
        public Plugin Plugin;
        public FlightSceneScript Scene;
        public VolumetricEnvironment Environment;
        public AircraftScript Craft;
        public Rigidbody Body;
        public Camera Camera;
        public Material TerrainMaterial;
        public EnviroWeatherType Weather;
        public NetworkGameManager Network;
        /// <summary>
        /// Parts[0] carries the canopy, Parts[1] the wheel and Parts[2] the rover wheel. Fly
        /// refills the list in that order, and status prints part health in the same order.
        /// </summary>
        public readonly List<PartScript> Parts = new List<PartScript>();
        public WheelController Wheel;
        public ResizableWheelCollider OldWheel;
        /// <summary>
        /// Holds only what Keep registered: the flight root and the terrain material. Destroying
        /// the root also destroys everything parented under it (sun, terrain, craft, camera), so
        /// those objects are not listed on their own.
        /// </summary>
        private readonly List<Object> _flight = new List<Object>();

        /// <summary>Terrain height at an absolute point: open sea to the west, a coastal plain rising
        /// inland to hills in the east, a river valley winding north and a bay cut into the coast.</summary>
        public static float Height(float x, float z)
        {
            // At the origin, inland is 3000, so the ramp gives 160 and the hill term gives 180 × 1
            // × (0 + 1) = 180. The river and bay terms are near zero there, which leaves about
            // 340, some 60 m under the craft's starting height of 400. At x = -3000, z = 0, inland
            // is 0 and only the ramp's -20 remains.
            float inland = x + 0.2f * z + 3000f;
            float h = inland * 0.06f - 20f;
            // The hill term fades in over the first 3000 m of inland distance through Clamp01. It
            // never goes negative, because the product of the two sines is at least -1.
            h += 180f * Mathf.Clamp01(inland / 3000f) * (Mathf.Sin(x / 1700f) * Mathf.Sin(z / 2300f) + 1f);
            // The river's centre line lies at x = 2000 + 300·sin(z/3000). The Gaussian cuts up to
            // 220 m deep and falls to about 37% of that depth 350 m from the centre line.
            float river = (x - 2000f - 300f * Mathf.Sin(z / 3000f)) / 350f;
            h -= 220f * Mathf.Exp(-river * river);
            // The bay is a round Gaussian dip of up to 200 m, centred on x = -1500, z = 2500, with
            // a 900 m scale.
            float bx = (x + 1500f) / 900f, bz = (z - 2500f) / 900f;
            h -= 200f * Mathf.Exp(-(bx * bx + bz * bz));
            return h;
        }

        /// <summary>Loads the plugin as the mod loader does, with its config in configDir, into a new flight.</summary>
        public Host(string configDir)
        {
            // This must be set before the plugin is added, because the plugin base class builds
            // its .cfg path from Paths.ConfigPath in its constructor.
            BepInEx.Paths.ConfigPath = configDir;
            Time.fixedDeltaTime = FrameTime;
            // GameWorld takes Height as its terrain function, so terrain queries are answered from
            // the formula above.
            GameWorld.Instance = new GameWorld { TerrainHeight = Height };
            WindQueryManager.Instance = new WindQueryManager();
            var network = new GameObject("Network");
            Network = network.AddComponent<NetworkGameManager>();
            Network.NetworkManager = network.AddComponent<FishNet.Managing.NetworkManager>();
            // The host starts as the server; the client command changes this flag.
            Network.NetworkManager.IsServerStarted = true;
            Game.Instance = new Game { NetworkGameManager = Network };
            // The render pipeline's shaders that the game ships, with their colour and texture slots.
            foreach (var name in new[] { "Universal Render Pipeline/Particles/Unlit", "Universal Render Pipeline/Unlit", "Universal Render Pipeline/Lit" })
                new Shader(name).Declare("_BaseMap", ShaderPropertyType.Texture).Declare("_BaseColor", ShaderPropertyType.Color);
            // Fly runs before the plugin exists. The scene, environment, camera and their
            // singletons are therefore already in place when AddComponent calls the plugin's
            // Awake.
            Fly();
            Plugin = new GameObject("BepInEx Manager").AddComponent<Plugin>();
            // One frame runs at once, so the plugin has had a FixedUpdate, Update and LateUpdate
            // before the first command is read.
            Frame();
        }

        /// <summary>Lays out a new flight, replacing any current one.</summary>
        public void Fly()
        {
            // Replacing a flight destroys the old objects without Leave's unloading calls. Parts
            // is emptied so that its indices match the new craft.
            foreach (var o in _flight) Object.Destroy(o);
            _flight.Clear(); Parts.Clear();
            var root = Keep(new GameObject("Flight"));
            Scene = root.AddComponent<FlightSceneScript>();
            // A fixed wind vector about 3.6 m/s long, the length of (3, 0, 2).
            Scene.WindManager.WindVelocity = new Vector3(3f, 0f, 2f);
            Game.Instance.SceneManager.InFlightScene = true;

            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.transform.SetParent(root.transform, false);
            Environment = root.AddComponent<VolumetricEnvironment>();
            // Weather starts at 0.5, which Frame turns into a cloud coverage of 0.5 × 0.5 − 1 =
            // −0.75.
            Environment.WeatherValue = 0.5f;
            Environment.DynamicWeatherEnabled = true;
            // Noon, which Frame maps to a solar value of 1, so it is not dark.
            Environment.TimeOfDay = 12f;
            Environment.Light = sun;
            Scene.Environment = Environment;

            var enviro = root.AddComponent<EnviroManager>();
            EnviroManager.instance = enviro;
            // The clear weather is the target type, and status reads its fog density and fog end.
            // HeavyFog is only added to the list of weather types.
            Weather = Fog("Clear", 0.01f, 0.0002f, 8000f);
            enviro.Weather = new EnviroWeatherModule { targetWeatherType = Weather };
            enviro.Weather.Settings.weatherTypes.Add(Weather);
            enviro.Weather.Settings.weatherTypes.Add(Fog("HeavyFog", 0.6f, 0.02f, 300f));
            enviro.Lightning = new EnviroLightningModule();
            enviro.VolumetricClouds = new EnviroVolumetricCloudsModule();
            WaterRenderer.Instance = root.AddComponent<WaterRenderer>();

            var shader = new Shader("MicroSplat/Terrain")
                .Declare("_SnowAmount", ShaderPropertyType.Range).Declare("_SnowHeightAngleRange", ShaderPropertyType.Vector);
            TerrainMaterial = Keep(new Material(shader));
            TerrainMaterial.SetFloat("_SnowAmount", 0.2f);
            TerrainMaterial.SetVector("_SnowHeightAngleRange", new Vector4(2500f, 200f, 0.6f, 0f));
            // The material's snow vector and the global one start out equal, and the global snow
            // level starts at 0.
            Shader.SetGlobalFloat("_Global_SnowLevel", 0f);
            Shader.SetGlobalVector("_Global_SnowMinMaxHeight", new Vector4(2500f, 200f, 0.6f, 0f));
            var terrain = new GameObject("Terrain");
            terrain.transform.SetParent(root.transform, false);
            var splat = terrain.AddComponent<MicroSplatTerrain>();
            splat.terrain = terrain.AddComponent<Terrain>();
            splat.terrain.materialTemplate = TerrainMaterial;
            // The terrain's snow keywords are carried on a keyword object, not on the material.
            splat.keywordSO = new MicroSplatKeywords { keywords = { "_SNOW", "_USEGLOBALSNOWLEVEL" } };

            var craft = new GameObject("Craft");
            craft.transform.SetParent(root.transform, false);
            Craft = craft.AddComponent<AircraftScript>();
            // GlobalPosition is the craft's absolute position; Place turns it into a transform
            // position relative to the floating origin.
            Craft.GlobalPosition = new Vector3(0f, 400f, 0f);
            var body = new GameObject("Body");
            body.transform.SetParent(craft.transform, false);
            Craft.Bodies.Add(body.AddComponent<BodyScript>());
            Body = body.AddComponent<Rigidbody>();
            // 50 m/s along +z. Frame adds velocity × 0.02 s to GlobalPosition, so the craft moves
            // 1 m per frame.
            Body.linearVelocity = new Vector3(0f, 0f, 50f);
            for (int i = 0; i < 3; i++) Parts.Add(Child(body, "Part " + i).AddComponent<PartScript>());
            var glass = Child(Parts[0].gameObject, "Canopy");
            glass.AddComponent<MeshFilter>().sharedMesh = Canopy();
            glass.AddComponent<MeshRenderer>().sharedMaterial =
                new Material(Shader.Find("Jundroo/Part Shader")) { name = "Part Material Transparent ZWrite" };
            var wheel = Child(Parts[1].gameObject, "Wheel");
            // The one chained assignment both stores the WheelController in Wheel and hands it to
            // the wheel script.
            wheel.AddComponent<BaseWheelScript>().WheelCollider = Wheel = wheel.AddComponent<WheelController>();
            var old = Child(Parts[2].gameObject, "Rover Wheel");
            OldWheel = old.AddComponent<ResizableWheelCollider>();
            // The rover wheel gets the resizable collider and its script on the same object.
            // Status prints this collider's _frictionNormal next to the other wheel's grip.
            old.AddComponent<ResizableWheelScript>();
            Scene.LocalPlayer = new FlightScenePlayer { Aircraft = Craft };
            // The local player flies this craft and is the only entry in AllPlayers.
            Scene.AllPlayers.Add(Scene.LocalPlayer);

            var cam = Child(root, "Main Camera");
            // The tag is what lets Camera.main find this camera.
            cam.tag = "MainCamera";
            Camera = cam.AddComponent<Camera>();
            CameraManagerScript.Instance = cam.AddComponent<CameraManagerScript>();
            CameraManagerScript.Instance.Controller = new CameraController();
            // The scene singleton is set last, after everything it refers to exists. Place then
            // gives the craft and camera their first positions.
            FlightSceneScript.Instance = Scene;
            Place();
        }

        /// <summary>
        /// Registers an object to be destroyed by the next Fly or Leave and returns it unchanged,
        /// so it can wrap a constructor call.
        /// </summary>
        private T Keep<T>(T o) where T : Object { _flight.Add(o); return o; }

        /// <summary>
        /// Parents with worldPositionStays false, so the new object sits at its parent's origin.
        /// </summary>
        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>
        /// Both presets share the same fog heights and falloffs. The density drives fog, extinction
        /// and scattering alike, and linear fog starts at a tenth of its end distance: 800 m for
        /// Clear's 8000 m and 30 m for HeavyFog's 300 m.
        /// </summary>
        private static EnviroWeatherType Fog(string name, float density, float unity, float end) => new EnviroWeatherType
        {
            name = name,
            fogOverride = new EnviroFogOverride
            {
                fogDensity = density, fogHeight = 200f, fogHeightFalloff = 0.1f, fogHeight2 = 800f, fogHeightFalloff2 = 0.05f,
                extinction = density, scattering = density, fogColorBlend = 0.5f,
                unityFogDensity = unity, unityFogStartDistance = end * 0.1f, unityFogEndDistance = end,
            },
        };

        // A curved pane two metres across: a strip of quads bent over the cockpit.
        private static Mesh Canopy()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            // A 7 × 5 grid of vertices: i runs across the curve, and j runs along z in 0.5 m steps
            // up to 2 m.
            for (int i = 0; i <= 6; i++)
            for (int j = 0; j <= 4; j++)
            {
                // a spans −1 to 1 radian, so the pane is an arc of radius 1 and length 2 m; its
                // chord is 2·sin(1) ≈ 1.68 m.
                float a = (i / 6f - 0.5f) * 2f;
                v.Add(new Vector3(Mathf.Sin(a), Mathf.Cos(a), j * 0.5f));
                // Each normal points straight out from the arc's axis and equals the vertex
                // position with z dropped.
                n.Add(new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0f));
                uv.Add(new Vector2(i / 6f, j / 4f));
                if (i < 6 && j < 4)
                {
                    // Vertices are stored column by column, 5 per i, so k + 5 is the same j in the
                    // next column. For i = 0, j = 0 the quad gives triangles (0, 1, 5) and (1, 6,
                    // 5).
                    int k = i * 5 + j;
                    // 6 × 4 quads of two triangles each gives 48 triangles and 144 indices.
                    t.AddRange(new[] { k, k + 1, k + 5, k + 1, k + 6, k + 5 });
                }
            }
            var mesh = new Mesh { name = "Canopy" };
            mesh.SetVertices(v); mesh.normals = n.ToArray(); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // The game's part: the craft flies on, the camera follows it, the water reports the camera's height.
        private void Place()
        {
            // After Leave, Craft is null and nothing is placed.
            if (Craft == null) return;
            // The transform position is the absolute position minus the floating origin offset.
            Craft.transform.position = GameWorld.Instance.FloatingOriginOffset * -1f + Craft.GlobalPosition;
            bool inside = CameraManagerScript.Instance.Controller is CockpitCameraController;
            // Outside the cockpit the camera sits 5 m up and 25 m back along the world axes, not
            // along the craft's heading.
            Camera.transform.position = Craft.transform.position + (inside ? Vector3.zero : new Vector3(0f, 5f, -25f));
            Craft.Velocity = Body.linearVelocity;
            Craft.WindVelocity = WindQueryManager.Instance.GetWindVelocity(Craft.transform.position);
            // The camera's height above sea level, with both values measured in the same
            // floating-origin frame.
            WaterRenderer.Instance.ViewerHeightAboveWater = Camera.transform.position.y - GameWorld.Instance.FloatingOriginSeaLevel;
        }

        private static void Send(object target, string message)
        {
            if (target == null) return;
            // Looks up a parameterless instance method of that name, public or not, on the
            // target's runtime type and calls it. If there is none, nothing happens. A private
            // method declared only on a base class is not found by this lookup.
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(target, null);
        }

        /// <summary>One engine frame: clock, physics step, the game's environment, then the plugin.</summary>
        public void Frame()
        {
            // The clock advances first, so everything in this frame sees the new time.
            Time.Advance(FrameTime);
            // FixedUpdate runs before the craft moves, so it sees the previous frame's positions.
            Send(Plugin, "FixedUpdate");
            if (FlightSceneScript.Instance != null)
            {
                // The craft moves by velocity × frame time; nothing else moves it.
                Craft.GlobalPosition += Body.linearVelocity * FrameTime;
                Place();
                // Enviro's sun: 0.5 on the horizon at 6:00 and 18:00, 1 at noon.
                float solar = 0.5f + 0.5f * Mathf.Sin((Environment.TimeOfDay - 6f) / 12f * Mathf.PI);
                EnviroManager.instance.solarTime = solar;
                // It counts as dark below 0.45, where the sine drops under −0.1. That is before
                // about 5:37 and after about 18:23.
                Environment.IsDarkOutside = solar < 0.45f;
                // Coverage rises with weather: 0 gives −1, 0.5 gives −0.75 and 2 gives 0, and it
                // reaches 1 only at 4 or more. The ?. skips both cloud settings when there is no
                // cloud module.
                EnviroManager.instance.VolumetricClouds?.settingsLayer1.coverage = Mathf.Clamp(Environment.WeatherValue * 0.5f - 1f, -1f, 1f);
                EnviroManager.instance.VolumetricClouds?.settingsLayer1.density = 0.3f;
                // Skipped while the environment is disabled.
                if (Environment.enabled) Environment.Update(FrameTime, 1f / 3600f);
            }
            // Update and LateUpdate run after the world step, so they see this frame's positions.
            Send(Plugin, "Update");
            Send(Plugin, "LateUpdate");
        }

        public void Wait(float seconds)
        {
            // The frame count is rounded to the nearest whole number, with halves going to even.
            // So 1 s is 50 frames, 0.03 s (1.5) is 2 frames and 0.01 s (0.5) is none; zero or
            // negative waits run nothing.
            for (int i = Mathf.RoundToInt(seconds / FrameTime); i > 0; i--) Frame();
        }

        /// <summary>Leaves the flight as the game does: the environment unloads, the scene says so, then no scene.</summary>
        public void Leave()
        {
            // Calling Leave again does nothing, because the scene is already gone.
            if (FlightSceneScript.Instance == null) return;
            // The unload calls go out before the singleton is cleared and the objects are
            // destroyed.
            Environment.OnLevelUnloaded();
            Scene.RaiseFlightSceneUnloading();
            FlightSceneScript.Instance = null;
            Game.Instance.SceneManager.InFlightScene = false;
            foreach (var o in _flight) Object.Destroy(o);
            _flight.Clear();
            // With Craft null, Place does nothing and status skips the craft line.
            Craft = null;
        }

        /// <summary>
        /// A row with an empty value prints only its label; any other prints "label: value".
        /// </summary>
        public IEnumerable<string> Status() =>
            Plugin.ValdarenMenuStatus().Select(r => string.IsNullOrEmpty(r.value) ? r.label : r.label + ": " + r.value);

        public bool Press(string label)
        {
            // Labels match regardless of case. The result is true only when a matched entry
            // carries an action, which is then invoked.
            var button = Plugin.ValdarenMenuActions.FirstOrDefault(a => string.Equals(a.label, label, StringComparison.OrdinalIgnoreCase));
            button.action?.Invoke();
            return button.action != null;
        }

        /// <summary>Runs one command line; false on quit.</summary>
        public bool Run(string line, TextWriter output)
        {
            // The first word becomes the verb and the rest is kept whole, so "craft 0 400 0 50"
            // gives verb "craft" and arg "0 400 0 50".
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0].ToLowerInvariant() : "", arg = words.Length > 1 ? words[1].Trim() : "";
            // An arg that is not a single invariant-culture number gives 0, so "wait" alone runs
            // no frames and "weather" alone sets 0.
            float number = float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f;
            switch (verb)
            {
                // A blank line, or one whose first word is "#", is skipped. "#note" has no space
                // after the mark, so it becomes a verb of its own and ends as an unknown command.
                case "": case "#": break;
                case "status":
                    foreach (var row in Status()) output.WriteLine("  " + row);
                    // The game's own flight display: where the craft is and how fast it goes.
                    if (Craft != null) output.WriteLine($"  (game) craft at {Craft.GlobalPosition}, {Body.linearVelocity.magnitude:F1} m/s, weather {Environment.WeatherValue:F2}, "
                        + $"part health {string.Join("/", Parts.Select(p => p.Health.ToString("F0")))}, wheel grip {Wheel.LateralFrictionGrip:F2}/{OldWheel._frictionNormal:F2}, "
                        + $"fog density {EnviroManager.instance.Weather.targetWeatherType.fogOverride.fogDensity:0.###}, "
                        + $"fog end {EnviroManager.instance.Weather.targetWeatherType.fogOverride.unityFogEndDistance:F0} m");
                    break;
                case "wait": Wait(number); break;
                case "weather": Environment.WeatherValue = number; break;
                case "time": Environment.TimeOfDay = number; break;
                case "view":
                    // Only "designer" turns the designer on; any other view turns it off.
                    Scene.Designer.Active = arg == "designer";
                    AudioMixing.IsInDesigner = arg == "designer";
                    // "cockpit" selects the cockpit camera with cockpit audio. Every other
                    // argument, "designer" included, goes back to the camera placed 25 m behind.
                    CameraManagerScript.Instance.Controller = arg == "cockpit" ? new CockpitCameraController { IsCockpitAudio = 1f } : new CameraController();
                    AudioMixing.IsInCockpit = arg == "cockpit" ? 1f : 0f;
                    break;
                case "players":
                    Network.RemotePlayers.Clear();
                    // The remote player list is rebuilt rather than added to, and the count is
                    // truncated: "players 2.7" leaves exactly 2.
                    for (int i = 0; i < (int)number; i++) Network.RemotePlayers.Add(new NetworkPlayer());
                    break;
                case "craft":
                    // Expects at least three invariant-format numbers for x, y and z. A fourth
                    // number replaces the whole velocity with that speed along +z.
                    var v = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray();
                    Craft.GlobalPosition = new Vector3(v[0], v[1], v[2]);
                    if (v.Length > 3) Body.linearVelocity = new Vector3(0f, 0f, v[3]);
                    break;
                // The server flag is the opposite of the word: "client off" makes the host the
                // server, and any other argument makes it a client.
                case "client": Network.NetworkManager.IsServerStarted = arg == "off"; break;
                // The plugin is sent OnDisable right after being disabled.
                case "disable": Plugin.enabled = false; Send(Plugin, "OnDisable"); break;
                case "leave": Leave(); break;
                case "fly": Fly(); break;
                // On quit the plugin gets OnApplicationQuit, OnDisable and OnDestroy in that
                // order, and returning false ends the read loop.
                case "quit": Send(Plugin, "OnApplicationQuit"); Send(Plugin, "OnDisable"); Send(Plugin, "OnDestroy"); return false;
                default:
                    // Anything else is tried as a menu button label. The whole line is used, so
                    // labels may contain spaces.
                    if (!Press(line.Trim())) output.WriteLine("Unknown command: " + line.Trim());
                    break;
            }
            return true;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no argument the config goes in a fixed folder under the system temp path, so
            // settings carry over between runs.
            string config = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "extreme-weather-config");
            // Created up front so the config folder exists before the plugin loads.
            Directory.CreateDirectory(config);
            var host = new Host(config);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Each command is echoed with "> " so the output reads as a transcript.
                Console.WriteLine("> " + line);
                if (!host.Run(line, Console.Out)) break;
            }
            // Always 0, whether the input ended or quit was given.
            return 0;
        }
    }
}
