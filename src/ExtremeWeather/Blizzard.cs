/*
 * Runs one blizzard from start to finish. Spawn picks a noise seed and the direction the wind
 * comes from. Each Update moves a 0..1 ramp up over 25 s, or down over 20 s once Stop is called,
 * and eases it into a strength. That strength is written into WindField's blizzard values and
 * Atmosphere's fog and tint requests, and is passed to the nested snow. Finished becomes true once
 * the ramp is back at zero and the snow has emptied, after which Destroy turns the wind flag off
 * and frees the particle objects.
 */
using System.Collections.Generic;
using Assets.Scripts.Craft;
using BepInEx.Configuration;
using UnityEngine;

namespace ExtremeWeather;

/// <summary>One blizzard, over everything below the clouds.</summary>
internal class Blizzard
{
    /// <summary>
    /// Update divides dt by these, so the ramp climbs 1/25 per second and falls 1/20 per second.
    /// </summary>
    private const float RampUpSeconds = 25f;
    private const float RampDownSeconds = 20f;

    private float _ramp = 0f;        // 0 building/calm, 1 full
    /// <summary>
    /// Compass bearing the wind comes from, fixed at spawn; Update adds 180 to get the direction it
    /// blows toward.
    /// </summary>
    private float _fromDegrees;
    /// <summary>
    /// Offsets the Perlin sample so each blizzard wanders differently; it is also handed to
    /// WindField.
    /// </summary>
    private float _seed;
    private BlizzardSnow _snow = null;

    /// <summary>0..1, how much everyone hears it.</summary>
    public static float AudibleStrength { get; private set; }

    /// <summary>True when the wind is winding down, off but the snow still to leave the sky.</summary>
    public bool Stopping { get; private set; }
    /// <summary>
    /// A null snow does not hold this open, so a blizzard without particles finishes as soon as its
    /// ramp reaches zero.
    /// </summary>
    public bool Finished { get { return Stopping && _ramp <= 0f && (_snow == null || _snow.Finished); } }

    /// <summary>Grip left in the snow right now.</summary>
    public float TractionFactor => Mathf.Lerp(1f, Mathf.Clamp(Plugin.BlizzardTraction.Value, 0.3f, 1f), _ramp);

    public static Blizzard Spawn()
    {
        var b = new Blizzard
        {
            _seed = Random.Range(0f, 1000f),
        };
        var wind = Vector3.zero;
        // If the wind can't be read it stays zero, which falls through to a random direction
        // below.
        try { wind = World.Scene.WindManager.WindVelocity; } catch (System.Exception) { }
        wind.y = 0f;
        // Negating the wind turns its heading into where it comes from: wind (0,0,5) gives
        // Atan2(-0,-5) = 180; Update's +180 then gives 360, blowing toward +z again. Below 2 m/s
        // the direction is random.
        b._fromDegrees = wind.magnitude > 2f ? Mathf.Atan2(-wind.x, -wind.z) * Mathf.Rad2Deg : Random.Range(0f, 360f);
        b._snow = BlizzardSnow.Create();
        Plugin.Log.LogInfo($"Blizzard starting, wind from {World.Compass(b._fromDegrees)} at {Plugin.BlizzardWind.Value:F0} m/s.");
        return b;
    }

    public void Stop()
    {
        // Not instant: the wind dies down before the snow's gone
        Stopping = true;
    }

    public void Update(float dt)
    {
        // Calling Stop partway through the build-up starts the fall from the current value, not
        // from 1.
        _ramp = Mathf.MoveTowards(_ramp, Stopping ? 0f : 1f, dt / (Stopping ? RampDownSeconds : RampUpSeconds));

        float intensity = Mathf.Clamp01(Plugin.BlizzardIntensity.Value);
        // Smoothstep of the ramp: 0.5 stays 0.5, while 0.25 becomes about 0.16, so the start and
        // end are gentle.
        float strength = _ramp * _ramp * (3f - 2f * _ramp);

        // the direction wanders slowly around where the wind came from
        float wander = (Mathf.PerlinNoise(_seed, Time.time * 0.01f) - 0.5f) * 50f;
        // The noise term spans ±25°, and the 180 converts from-bearing to travel direction.
        float radians = (_fromDegrees + wander + 180f) * Mathf.Deg2Rad;
        WindField.BlizzardDir = new Vector3(Mathf.Sin(radians), 0f, Mathf.Cos(radians));
        WindField.BlizzardSpeed = Plugin.BlizzardWind.Value * strength;
        WindField.BlizzardSeed = _seed;
        // Stays on during the whole ease-down and goes off only once the ramp is exactly zero.
        WindField.BlizzardOn = _ramp > 0f;

        // With no camera both stay 1, so the effects run at full.
        float belowClouds = 1f, nearObstruction = 1f;
        var cam = World.MainCamera;
        if (cam != null)
        {
            var camAbs = World.ToAbsolute(cam.transform.position);
            Sky.CloudLayer(out float cloudLow, out _);

            // fades out over the 300 m above the cloud base
            belowClouds = 1f - World.SmoothStep(cloudLow, cloudLow + 300f, camAbs.y);

            // Below clouds the ground/sea visibly blots out distant whiteout. A simple above-ground
            // fade preserves a hilltop whiteout while letting flat country fill the horizon.
            var surface = World.GroundOrSea(camAbs.x, camAbs.z);
            // Height above the ground or sea: up to 300 m gives 1, from 1500 m it gives 0.35, and
            // heights in between are smoothed.
            nearObstruction = Mathf.Lerp(1f, 0.35f, World.SmoothStep(300f, 1500f, camAbs.y - surface));
        }

        AudibleStrength = strength * intensity * belowClouds;

        // The blizzard strengthens the whole weather system while it blows.
        if (!Stopping)
        {
            // Sent every frame only while blowing, so these requests end the moment Stop is
            // called, even though the ramp takes 20 s to fall.
            WeatherControl.Request(2.15f);
            WeatherControl.RequestTurbulence();
        }

        if (strength > 0f)
        {
            // Example: whiteout 1, intensity 1, full strength, camera high above the surface
            // (0.35) and above the clouds (Lerp gives 0.25) requests 0.0875 fog.
            Atmosphere.RequestFog(Plugin.BlizzardWhiteout.Value * intensity * strength * nearObstruction * Mathf.Lerp(0.25f, 1f, belowClouds));
            // At full strength and intensity the tint request is 0.7 toward a pale blue.
            Atmosphere.RequestTint(new Color(0.86f, 0.9f, 1f), 0.7f * strength * intensity);
        }
        if (_snow != null)
        {
            try { _snow.Update(strength * intensity, belowClouds); }
            catch (System.Exception e)
            {
                // a broken snow layer logs and drops only itself
                Plugin.Log.LogError($"Blizzard snow failed: {e}");
                // Only the snow is dropped; wind, fog and sound carry on.
                _snow.Dispose();
                _snow = null;
            }
        }
    }

    public string Status()
    {
        string wind = $"{WindField.BlizzardSpeed:F0} m/s from {World.Compass(_fromDegrees)}";
        string grip = $"traction {TractionFactor:P0}";
        // Stopping is checked first, so an ease-down reads as easing off even while the ramp is
        // below 1.
        if (Stopping) return $"Easing off ({_ramp:P0}), {wind}";
        if (_ramp < 1f) return $"Building up ({_ramp:P0}), {wind}, {grip}";
        return $"Raging, {wind}, {grip}";
    }

    public void Destroy()
    {
        // Clears only the on flag and the sound; direction and speed keep their last values.
        WindField.BlizzardOn = false;
        AudibleStrength = 0f;
        _snow?.Dispose();
        _snow = null;
    }

    /// <summary>Snow filling everything below the clouds, everywhere the player flies.</summary>
    private class BlizzardSnow
    {
        private GameObject _root;
        private Material _flakeMat;
        private Material _puffMat;
        private readonly List<Layer> _layers = new List<Layer>();
        private float _intensity;
        /// <summary>
        /// World.Offset seen last frame; a change starts the _shiftFrames countdown.
        /// </summary>
        private Vector3 _lastOffset;
        /// <summary>
        /// Frames left during which camera motion is kept out of the flake stretch.
        /// </summary>
        private int _shiftFrames;
        private bool _cockpitFade;
        /// <summary>
        /// False until the first Update, so the flake fade is set once even before any view change.
        /// </summary>
        private bool _fadeSet;

        /// <summary>
        /// Waits for live particles to die out after emission stops, so snow doesn't vanish
        /// mid-air.
        /// </summary>
        public bool Finished => _intensity <= 0.001f && !_layers.Exists(l => l.Ps != null && l.Ps.particleCount > 0);

        /// <summary>
        /// Returns null when no shader is found or anything throws; the blizzard then runs without
        /// visible snow.
        /// </summary>
        public static BlizzardSnow Create()
        {
            try
            {
                var flakeMat = Fx.Transparent(Fx.SoftDot, Color.white);
                var puffMat = Fx.Transparent(Fx.Puff, Color.white);
                if (flakeMat == null || puffMat == null)
                {
                    // Destroys whichever of the two materials was made.
                    Fx.Destroy(flakeMat);
                    Fx.Destroy(puffMat);
                    Plugin.Log.LogWarning("No particle shader found; blizzard snow disabled.");
                    return null;
                }
                flakeMat.name = "ExtremeWeather Blizzard Flakes";
                puffMat.name = "ExtremeWeather Blizzard Drift";

                Fx.CameraFade(puffMat, 4f, 25f);

                var bs = new BlizzardSnow
                {
                    _flakeMat = flakeMat,
                    _puffMat = puffMat,
                    _root = new GameObject("ExtremeWeather Blizzard"),
                    _lastOffset = World.Offset,
                };

                // flakes: near and mid distance
                bs.AddLayer("Blizzard Near", flakeMat, new Vector3(16, 12, 16), 0.62f, 1.2f, 1.8f, 0.02f, 0.045f, 0.95f, false);
                // Arguments after the box: budget share, lifetime range, size range, alpha, and
                // whether it is a puff layer.
                bs.AddLayer("Blizzard Mid", flakeMat, new Vector3(80, 40, 80), 0.36f, 2.5f, 4f, 0.06f, 0.14f, 0.85f, false);

                // drift: large soft puffs in a wide box
                bs.AddLayer("Blizzard Drift", puffMat, new Vector3(140, 35, 140), 0.02f, 4f, 7f, 5f, 14f, 0.13f, true);
                return bs;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Couldn't create blizzard snow: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The box set here is the base; Update lengthens its z side each frame.
        /// </summary>
        private void AddLayer(string name, Material material, Vector3 box, float share, float minLife, float maxLife, float minSize, float maxSize, float alpha, bool puffs)
        {
            // each layer's particle budget comes from its share
            var ps = Fx.NewParticles(name, _root.transform, material, MaxFor(share, puffs));
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(minLife, maxLife);
            main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
            main.startColor = Color.white;
            if (puffs) main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = box;

            // a gentle fall to start with; Update turns it into the wind's
            var vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            vol.x = new ParticleSystem.MinMaxCurve(-1f, 1f);
            vol.y = new ParticleSystem.MinMaxCurve(-2.5f, -1f);
            vol.z = new ParticleSystem.MinMaxCurve(-1f, 1f);

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = puffs ? 1.5f : 2.2f;
            noise.frequency = puffs ? 0.15f : 0.5f;
            noise.scrollSpeed = 0.6f;
            noise.quality = ParticleSystemNoiseQuality.Low;

            // Puff layers get longer fade-in and fade-out fractions than flakes.
            Fx.FadeInOut(ps, alpha, puffs ? 0.25f : 0.1f, puffs ? 0.35f : 0.15f);

            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            if (puffs)
            {
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.maxParticleSize = 1.5f;
            }
            else
            {
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.velocityScale = 0.025f;
                renderer.lengthScale = 1.5f;
                // Update writes 0 or 0.01 here, depending on whether the offset just shifted.
                renderer.cameraVelocityScale = 0f;        // set each frame in Update
                renderer.maxParticleSize = 0.04f;
            }

            _layers.Add(new Layer
            {
                Ps = ps,
                Renderer = renderer,
                Box = box,
                Share = share,
                Lifetime = (minLife + maxLife) / 2f,
                Puffs = puffs,
            });
            ps.Play();
        }

        private static int MaxFor(float share, bool puffs)
        {
            // Puffs always get 300. Flakes get their share of the configured count with a floor of
            // 200: with 10000, Near gets 6200 and Mid 3600.
            return puffs ? 300 : Mathf.Max(200, (int)(Plugin.BlizzardSnowflakes.Value * share));
        }

        public void Update(float target, float belowClouds)
        {
            float dt = Time.deltaTime;
            // Eases at 1/3 per second, so going from 0 to 1 takes 3 s.
            _intensity = Mathf.MoveTowards(_intensity, target, dt / 3f);
            var camera = World.MainCamera;
            if (camera == null) return;
            var camPos = camera.transform.position;

            // Flakes move with the wind relative to the aircraft.
            var velocity = Vector3.zero;
            try
            {
                var aircraft = World.Scene.LocalPlayer.Aircraft;
                if (aircraft != null) velocity = aircraft.Velocity;
            }
            catch (System.Exception) { }
            // Keeps the relative speed and the box stretch within bounds.
            if (velocity.magnitude > 150f) velocity = velocity.normalized * 150f;   // clamp implausible readings
            var wind = Vector3.zero;
            try { wind = World.Scene.WindManager.WindVelocity + WindField.Evaluate(World.ToAbsolute(camPos)); }
            catch (System.Exception) { }

            var offset = World.Offset;
            if (offset != _lastOffset)
            {
                _lastOffset = offset;
                _shiftFrames = 3;
            }
            // For three frames after an offset jump the stretch ignores camera motion, so the jump
            // doesn't draw streaks.
            float camMotion = _shiftFrames > 0 ? 0f : 0.01f;
            if (_shiftFrames > 0) _shiftFrames--;

            bool cockpit = Sky.View == ViewKind.Cockpit;
            // The material fade is rewritten only when the view kind changes, not every frame.
            if (!_fadeSet || cockpit != _cockpitFade)
            {
                _fadeSet = true;
                _cockpitFade = cockpit;
                if (cockpit)
                    Fx.CameraFade(_flakeMat, 1.7f, 2.8f);
                else
                    Fx.CameraFade(_flakeMat, 0.15f, 0.6f);
            }

            // Flakes are seen moving with the wind minus the aircraft's own motion.
            var rel = wind - velocity;
            float speed = Mathf.Min(rel.magnitude, 160f);
            // Below 0.5 m/s relative speed the fall is straight down rather than an unstable
            // direction.
            var fall = speed > 0.5f ? rel / rel.magnitude : Vector3.down;
            // LookRotation needs an up vector that isn't parallel to the look direction, so a
            // near-vertical fall uses forward instead.
            var up = Mathf.Abs(Vector3.Dot(fall, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up;
            var rotation = Quaternion.LookRotation(fall, up);

            foreach (var layer in _layers)
            {
                var ps = layer.Ps;
                if (ps == null) continue;

                // the box is stretched by one lifetime of travel and centred upwind of the camera
                float fallLength = speed * layer.Lifetime;
                var shape = ps.shape;
                shape.scale = new Vector3(layer.Box.x, layer.Box.y, layer.Box.z + fallLength);
                ps.transform.SetPositionAndRotation(camPos - fall * (fallLength * 0.5f), rotation);

                var main = ps.main;
                int max = MaxFor(layer.Share, layer.Puffs);
                // Changing the snowflake setting takes effect here without rebuilding the layers.
                if (main.maxParticles != max) main.maxParticles = max;

                // enough to hold this layer's share of the budget with this particle lifetime
                var emission = ps.emission;
                // Budget divided by lifetime keeps roughly the whole budget alive: 6200 / 1.5 is
                // about 4133 per second at full intensity under the clouds.
                emission.rateOverTime = max / layer.Lifetime * _intensity * belowClouds;

                var vol = ps.velocityOverLifetime;
                float spread = layer.Puffs ? 1.5f : 2.5f;
                vol.x = new ParticleSystem.MinMaxCurve(wind.x - spread, wind.x + spread);
                // Every particle also falls 0.5 to 2.5 m/s relative to the wind.
                vol.y = new ParticleSystem.MinMaxCurve(wind.y - 2.5f, wind.y - 0.5f);
                vol.z = new ParticleSystem.MinMaxCurve(wind.z - spread, wind.z + spread);

                if (!layer.Puffs) layer.Renderer.cameraVelocityScale = camMotion;
            }

            // Both colours are reapplied every frame.
            Fx.SetColor(_flakeMat, Fx.Lit(new Color(1f, 1f, 1.03f), 1f));
            Fx.SetColor(_puffMat, Fx.Lit(new Color(0.95f, 0.97f, 1f), 1f));
        }

        public void Dispose()
        {
            Fx.Destroy(_root);
            Fx.Destroy(_flakeMat);
            Fx.Destroy(_puffMat);
            _root = null;
            _layers.Clear();
        }

        private class Layer
        {
            public ParticleSystem Ps;
            public ParticleSystemRenderer Renderer;
            public Vector3 Box;
            public float Share;
            public float Lifetime;
            public bool Puffs;
        }
    }
}
