using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtremeWeather
{
    // =====================================================================
    // The effects that make an ordinary flight feel alive, each guarded on
    // its own so a fault removes only itself.
    //
    //   Rain on glass      water on the cockpit view
    //   Rain on lens       water on the camera's lens
    //   Distant lightning  a brief flash and its thunder
    //   Morning fog        haze over the ground in the low hours
    //   Cloud at your craft  moisture around the player's craft
    // =====================================================================
    internal class WeatherLife
    {
        private readonly RainOnGlass _rain = new RainOnGlass();
        private readonly RainOnLens _lens = new RainOnLens();
        private readonly Lightning _lightning = new Lightning();
        private readonly MorningFog _fog = new MorningFog();

        // These run once per frame from LateUpdate, and each is guarded
        // separately (a throw in one would otherwise skip the others).
        private readonly Guard _rainGuard = new Guard("Rain on glass");
        private readonly Guard _lensGuard = new Guard("Rain on lens");
        private readonly Guard _lightningGuard = new Guard("Distant lightning");
        private readonly Guard _fogGuard = new Guard("Morning fog");

        /// <summary>
        /// The delegates are built once in the constructor, so the per-frame Run calls reuse them
        /// rather than creating new ones each frame.
        /// </summary>
        private readonly Action _rainStep, _lensStep, _lightningStep, _fogStep;
        private readonly Action _rainOff, _lensOff, _lightningOff, _fogOff;
        private readonly Action _restoreLight;

        public WeatherLife()
        {
            // The lambdas read the _dt field, not a captured value, so they see whatever
            // LateUpdate stored last.
            _rainStep = () => _rain.LateUpdate(_dt);
            _lensStep = () => _lens.LateUpdate(_dt);
            _lightningStep = () => _lightning.LateUpdate(_dt);
            _fogStep = () => _fog.LateUpdate(_dt);
            _rainOff = _rain.Shutdown;
            _lensOff = _lens.Shutdown;
            _lightningOff = _lightning.Shutdown;
            _fogOff = _fog.Shutdown;
            _restoreLight = _lightning.RestoreLight;
        }

        private float _dt;

        public void BeforeLight()
        {
            // This is called before lighting, separately from LateUpdate, and guarded like the
            // lightning step.
            _lightningGuard.Run(_restoreLight);
        }

        public void LateUpdate()
        {
            // This must come before the guarded steps, whose cached lambdas read _dt.
            _dt = Time.deltaTime;
            // Before the effects, which read the moisture it refreshes.
            try { CloudMoisture.Refresh(_dt); } catch (Exception) { }
            _rainGuard.Run(_rainStep, _rainOff);
            _lensGuard.Run(_lensStep, _lensOff);
            _lightningGuard.Run(_lightningStep, _lightningOff);
            _fogGuard.Run(_fogStep, _fogOff);
        }

        public void Shutdown()
        {
            try { _rain.Shutdown(); } catch (Exception ex) { Plugin.Log.LogWarning("Rain on glass cleanup: " + ex.Message); }
            try { _lens.Shutdown(); } catch (Exception ex) { Plugin.Log.LogWarning("Rain on lens cleanup: " + ex.Message); }
            try { _lightning.Shutdown(); } catch (Exception ex) { Plugin.Log.LogWarning("Lightning cleanup: " + ex.Message); }
            try { _fog.Shutdown(); } catch (Exception ex) { Plugin.Log.LogWarning("Morning fog cleanup: " + ex.Message); }
            // The guards are reset after the shutdowns, so the next flight starts with every
            // effect enabled and a zero error count.
            _rainGuard.Reset(); _lensGuard.Reset(); _lightningGuard.Reset(); _fogGuard.Reset();
            // This clears only the previous solar readings, so no sunrise is taken from one
            // flight's last value into the next. The last sunrise hour is kept.
            Sky.Forget();
        }

        /// <summary>Test control: make the next lightning strike as soon as possible.</summary>
        public string TestFlash()
        {
            if (!Plugin.DistantLightning.Value) return "Distant Lightning is switched off.";
            return _lightning.TestStrike();
        }

        public IEnumerable<(string, string)> Status()
        {
            yield return ("Rain on glass",
                _rainGuard.Failed ? "Stopped after errors (see log)" : _rain.Status());
            // The cloud and lens lines are listed only while their options are on.
            if (Plugin.CloudMoistureOn.Value)
                yield return ("Cloud at your craft", CloudStatus());
            if (Plugin.RainOnLens.Value)
                yield return ("Rain on lens",
                    _lensGuard.Failed ? "Stopped after errors (see log)" : _lens.Status());
            yield return ("Lightning",
                _lightningGuard.Failed ? "Stopped after errors (see log)" : _lightning.Status());
            yield return ("Morning fog",
                _fogGuard.Failed ? "Stopped after errors (see log)" : _fog.Status());
        }

        private static string CloudStatus()
        {
            // Any error from the reading shows as "Unknown" rather than failing the status list.
            try { return CloudMoisture.Describe(World.PlayerPosition); }
            catch (Exception) { return "Unknown"; }
        }

        private class Guard
        {
            private readonly string _name;
            private int _errors;
            public Guard(string name) { _name = name; }
            /// <summary>
            /// After 20 caught errors the guard counts as failed and Run skips the step until
            /// Reset. Only the first error is logged in full, and onFail runs once, on the 20th.
            /// </summary>
            public bool Failed { get { return _errors >= 20; } }
            public void Reset() { _errors = 0; }

            public void Run(Action step, Action onFail = null)
            {
                // A failed guard also skips BeforeLight's restore, because that shares the
                // lightning guard and its error count.
                if (Failed) return;
                try { step(); }
                catch (Exception ex)
                {
                    _errors++;
                    if (_errors == 1) Plugin.Log.LogError(_name + " failed: " + ex);
                    if (Failed)
                    {
                        Plugin.Log.LogError(_name + ": too many errors, switched off until the next flight.");
                        // Errors from the shutdown call are swallowed, so a failing cleanup cannot
                        // throw out of the frame loop.
                        try { if (onFail != null) onFail(); } catch (Exception) { }
                    }
                }
            }
        }
    }

    /// <summary>Where the player's view is from: no view, inside the craft, or outside it.</summary>
    internal enum ViewKind { None, Cockpit, Exterior }

    /// <summary>
    /// Shared readings and graphics helpers for the whole-sky effects:
    /// the weather, the hour, Enviro's solar time, the cloud layer, the
    /// camera's view and the airflow around the player's craft.
    /// </summary>
    internal static class Sky
    {
        private static bool _sunriseSeen;
        private static bool _loggedFog;
        private static float _sunriseHour = 6f;   // last known sunrise

        // The previous readings, to catch the moment solarTime crosses 0.5.
        private static float _lastSolar = -1f, _lastHour = -1f;

        /// <summary>The whole-sky weather value, or 0 out of a flight.</summary>
        public static float Weather
        {
            get
            {
                try { return World.Scene?.Environment?.WeatherValue ?? 0f; }
                catch (Exception) { return 0f; }
            }
        }

        /// <summary>0 up to 2.25, then 0.3 rising to 1 at 2.85.</summary>
        public static float RainStrength
        {
            get
            {
                float w = Weather;
                if (w <= 2.25f) return 0f;
                // Just above 2.25 the strength starts at 0.3, not 0, so rain begins at a
                // noticeable level.
                return Mathf.Lerp(0.3f, 1f, World.SmoothStep(2.25f, 2.85f, w));
            }
        }

        /// <summary>Hour of day 0..24, or NaN out of a flight.</summary>
        public static float Hour
        {
            // This wraps into 0..24, so for example 25 gives 1.
            get { try { var env = World.Scene?.Environment; return env != null ? Mathf.Repeat(env.TimeOfDay, 24f) : float.NaN; } catch (Exception) { return float.NaN; } }
        }

        /// <summary>Enviro's solar time, or -1 when it is not available.</summary>
        public static float SolarTime
        {
            // The value is -1 whenever the Enviro manager is absent or throws.
            get { try { var em = Enviro.EnviroManager.instance; return em != null ? em.solarTime : -1f; } catch (Exception) { return -1f; } }
        }

        /// <summary>
        /// The hour the sun came up, taken when Enviro's solar time crosses
        /// 0.5 in the morning. Holds the last sunrise seen, 6 until one is.
        /// </summary>
        public static float SunriseHour
        {
            get
            {
                float solar = SolarTime, hour = Hour;
                if (solar >= 0f && !float.IsNaN(hour))
                {
                    // A sunrise needs a valid previous reading, solar time crossing 0.5 upward, an
                    // hour between 2 and 12, and less than 0.25 h (15 min) of clock change since
                    // the last reading, so a jump in the time of day is never taken for a sunrise.
                    if (_lastSolar >= 0f && _lastSolar < 0.5f && solar >= 0.5f
                        && hour > 2f && hour < 12f && Mathf.Abs(hour - _lastHour) < 0.25f)
                    {
                        _sunriseHour = hour;
                        if (!_sunriseSeen)
                            Plugin.Log.LogInfo("Weather life: sunrise observed at " + Clock(hour) + ".");
                        _sunriseSeen = true;
                    }
                    // The readings are stored only while both are valid, and only when this getter
                    // is read.
                    _lastSolar = solar; _lastHour = hour;
                }
                return _sunriseHour;
            }
        }

        public static string Clock(float hour)
        {
            hour = Mathf.Repeat(hour, 24f);
            // The clamp keeps float rounding from giving minute 60. For example, 6.5 gives "6:30"
            // and 23.9999 gives "23:59".
            int h = Mathf.FloorToInt(hour), m = Mathf.Clamp(Mathf.FloorToInt((hour - h) * 60f), 0, 59);
            return h + ":" + m.ToString("00");
        }

        public static void Forget() { _lastSolar = -1f; _lastHour = -1f; }

        /// <summary>
        /// How dark it is, 0..1: from Enviro's solar time when it is
        /// available, otherwise the game's IsDarkOutside, and at least 0.45
        /// in heavy weather.
        /// </summary>
        public static float Darkness
        {
            get
            {
                float d;
                float solar = SolarTime;
                if (solar >= 0f)
                    d = 1f - World.SmoothStep(0.42f, 0.56f, solar);
                else
                {
                    try { d = (World.Scene?.Environment?.IsDarkOutside ?? false) ? 1f : 0f; }
                    catch (Exception) { d = 0f; }
                }
                // In heavy weather (3 and above) the darkness is at least 0.45, even in daylight.
                return Mathf.Max(d, 0.45f * World.SmoothStep(2.4f, 3f, Weather));
            }
        }

        /// <summary>The cloud layer's bottom and top, with defaults.</summary>
        public static void CloudLayer(out float bottom, out float top)
        {
            bottom = 1500f; top = 3500f;
            try
            {
                var env = World.Scene?.Environment;
                if (env != null)
                {
                    bottom = env.CloudBottomHeight;
                    top = env.CloudTopHeight;
                }
            }
            catch (Exception) { }
            // The comparisons are negated so that NaN also falls back to the default. If the top
            // is not more than 100 above the bottom, it becomes bottom + 2000.
            if (!(bottom > -1000f && bottom < 20000f)) bottom = 1500f;
            if (!(top > bottom + 100f)) top = bottom + 2000f;
        }

        /// <summary>Where the player's view is from.</summary>
        public static ViewKind View
        {
            get
            {
                try
                {
                    // The designer counts as no view, so no effect is drawn there.
                    if (World.Scene?.Designer != null && World.Scene.Designer.Active) return ViewKind.None;
                    var controller = Assets.Scripts.Flight.Cameras.CameraManagerScript.Instance?.Controller;
                    if (controller == null) return ViewKind.None;
                    if (controller is Assets.Scripts.Flight.Cameras.CockpitCameraController
                        || controller is Assets.Scripts.Flight.Cameras.FirstPersonCameraController)
                        return ViewKind.Cockpit;
                    var fp = controller as Assets.Scripts.Flight.Cameras.FirstPersonCharacterCameraController;
                    // The first-person character camera counts as cockpit only while it is in
                    // cockpit mode.
                    if (fp != null) return fp.IsCockpitMode ? ViewKind.Cockpit : ViewKind.None;
                    return ViewKind.Exterior;
                }
                catch (Exception) { return ViewKind.None; }
            }
        }

        /// <summary>True while the camera is below the water surface.</summary>
        public static bool CameraUnderwater
        {
            get
            {
                try
                {
                    var wr = WaveHarmonic.Crest.Internal.ManagerBehaviour<WaveHarmonic.Crest.WaterRenderer>.Instance;
                    return wr != null && wr.ViewerHeightAboveWater < 0f;
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// A distance within which far effects stay clear of Unity's fog:
        /// part way into a linear range, and the half-visibility distance
        /// of the exponential curves. Never less than 800 m.
        /// </summary>
        public static float FogSafeDistance()
        {
            // This stays at MaxValue when fog is off or too thin; the log below reports that case
            // as "the far clip".
            float d = float.MaxValue;
            try
            {
                if (RenderSettings.fog)
                {
                    if (RenderSettings.fogMode == FogMode.Linear)
                        d = Mathf.Lerp(RenderSettings.fogStartDistance, RenderSettings.fogEndDistance, 0.45f);
                    else if (RenderSettings.fogMode == FogMode.Exponential)
                    { if (RenderSettings.fogDensity > 0.000001f) d = 0.69f / RenderSettings.fogDensity; }
                    else if (RenderSettings.fogDensity > 0.000001f)
                        d = 0.83f / RenderSettings.fogDensity;
                }
                // This is logged once per session; Forget does not reset it.
                if (!_loggedFog)
                {
                    _loggedFog = true;
                    Plugin.Log.LogInfo("Weather life: Unity fog " + (RenderSettings.fog ? "on" : "off") +
                        " (" + RenderSettings.fogMode + ", density " + RenderSettings.fogDensity.ToString("0.#####") + ", " +
                        RenderSettings.fogStartDistance.ToString("F0") + "–" + RenderSettings.fogEndDistance.ToString("F0") +
                        " m); far effects drawn within " + (d > 10000000f ? "the far clip" : d.ToString("F0") + " m") + ".");
                }
            }
            catch (Exception) { }
            // Example: exponential density 0.002 gives 345 m, which is raised to 800.
            return Mathf.Max(d, 800f);
        }

        // The craft's velocity relative to the wind.
        public static UnityEngine.Vector3 Airflow(out UnityEngine.Vector3 craftVelocity)
        {
            craftVelocity = UnityEngine.Vector3.zero;
            try
            {
                var craft = World.Scene?.LocalPlayer?.Aircraft;
                // Without a craft, or on error, both the result and craftVelocity are zero.
                if (craft == null) return UnityEngine.Vector3.zero;
                craftVelocity = craft.Velocity;
                return craft.Velocity - craft.WindVelocity;
            }
            catch (Exception) { return UnityEngine.Vector3.zero; }
        }
    }

    /// <summary>A screen effect, drawn on a mesh just in front of the camera.</summary>
    internal class CameraOverlay
    {
        private readonly string _name;
        private readonly Material _material;
        private GameObject _go;
        private MeshRenderer _renderer;
        private Camera _camera;
        private bool _subscribed;

        public Mesh Mesh { get; private set; }
        /// <summary>True from when the effect starts until it has finished clearing.</summary>
        public bool Visible { get; set; }
        public Camera Camera { get { return _camera; } }
        /// <summary>Depth of the plane, a little in front of the near clip.</summary>
        public float Distance { get; private set; }
        public float HalfHeight { get; private set; }
        public float Aspect { get; private set; } = 16f / 9f;

        public CameraOverlay(string name, Material material)
        {
            _name = name;
            _material = material;
        }

        /// <summary>Build or re-aim the overlay from the current camera's parameters.</summary>
        public bool Attach()
        {
            var cam = World.MainCamera;
            if (cam == null) return false;
            if (_go == null)
            {
                _go = new GameObject("ExtremeWeather " + _name);
                var filter = _go.AddComponent<MeshFilter>();
                Mesh = new Mesh { name = "ExtremeWeather " + _name };
                Mesh.MarkDynamic();
                filter.sharedMesh = Mesh;
                _renderer = _go.AddComponent<MeshRenderer>();
                _renderer.sharedMaterial = _material;
                _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _renderer.receiveShadows = false;
                _renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                _renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                _renderer.allowOcclusionWhenDynamic = false;
                _renderer.enabled = false;
                // A new object has no parent yet, so clearing the camera forces the re-aim below.
                _camera = null;
            }
            if (_camera != cam)
            {
                _camera = cam;
                _go.transform.SetParent(cam.transform, false);
                _go.transform.localPosition = Vector3.zero;
                _go.transform.localRotation = Quaternion.identity;
                _go.transform.localScale = Vector3.one;
                // A layer this camera draws: layer 0 if it does, otherwise
                // the lowest one in its culling mask.
                int cm = cam.cullingMask, layer = 0;
                // A culling mask of 0 leaves layer 0.
                if ((cm & 1) == 0)
                    for (int i = 0; i < 32; i++)
                        if ((cm & (1 << i)) != 0) { layer = i; break; }
                _go.layer = layer;
            }
            // The handler is subscribed once per build. Destroy clears this flag, so a later
            // Attach subscribes again.
            if (!_subscribed)
            {
                UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += OnBeginCamera;
                _subscribed = true;
            }
            // Example: near clip 0.1 gives 0.16. With a 60° field of view, HalfHeight is 0.16 ·
            // tan 30° ≈ 0.092.
            Distance = Mathf.Max(cam.nearClipPlane * 1.6f, 0.012f);
            Aspect = cam.aspect > 0.1f ? cam.aspect : 16f / 9f;
            HalfHeight = Distance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // The mesh is re-posed every frame; keep a fixed bound so it can
            // never be culled while it is still on screen.
            Mesh.bounds = new Bounds(new Vector3(0f, 0f, 1f), new Vector3(6f, 6f, 4f));
            // This sets the state from Visible only; OnBeginCamera also hides the overlay from
            // every other camera.
            _renderer.enabled = Visible;
            return true;
        }

        // Shown only while the camera being rendered is the one this
        // overlay is attached to.
        private void OnBeginCamera(UnityEngine.Rendering.ScriptableRenderContext context, Camera camera)
        {
            try
            {
                if (_renderer != null)
                    _renderer.enabled = Visible && camera == _camera && _camera != null;
            }
            catch (Exception) { }
        }

        public void Destroy()
        {
            // The handler is removed before the objects are destroyed. After Destroy, the next
            // Attach builds the overlay anew.
            if (_subscribed) { UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= OnBeginCamera; _subscribed = false; }
            Fx.Destroy(_go);
            Fx.Destroy(Mesh);
            _go = null; _renderer = null; Mesh = null; _camera = null;
            Visible = false;
        }
    }
}
