/*
 * Drives snow cover on MicroSplat terrain, and the falling flakes around the camera, from a single
 * Progress value between 0 and 1. Start and Stop switch Snowing on and off. Each Update call ramps
 * Progress up while it snows or a blizzard falls, and melts it back otherwise. While Progress is
 * above zero, Update rescans terrains at most every five seconds and writes blended snow amounts
 * and height/angle windows into the terrain materials, and into the global shader values where
 * keywords select them. Scan records baselines, which ApplyGroundSnow blends from and
 * RestoreGroundSnow writes back once Progress reaches zero or on Shutdown. The nested Flurries
 * helper owns the particle objects and is created and disposed on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Craft;
using JBooth.MicroSplat;
using UnityEngine;
using UnityEngine.Rendering;

namespace ExtremeWeather
{
    // Snow cover on the terrain through MicroSplat's snow material properties (a coverage amount and
    // a height/steepness window per terrain material, or the global snow block), ramped up while it
    // snows and melted back to the terrain's own values afterwards, plus falling flakes around the camera.
    internal class Snow
    {
        /// <summary>
        /// Terrains found with a snow feature, each with the snow values it had before any were
        /// written; entries whose terrain was destroyed are dropped on the next scan.
        /// </summary>
        private readonly List<TerrainSnow> _terrains = new List<TerrainSnow>();
        /// <summary>
        /// Unscaled time before which a non-forced Scan returns at once.
        /// </summary>
        private float _nextScan;

        /// <summary>
        /// Property IDs resolved once; the same IDs are read for baselines, written while snowing,
        /// and read again by TerrainSnow.Refresh.
        /// </summary>
        private static readonly int SnowAmountId = Shader.PropertyToID("_SnowAmount");
        private static readonly int SnowRangeId = Shader.PropertyToID("_SnowHeightAngleRange");
        /// <summary>
        /// Global counterparts, written only when a scanned terrain's keyword asset enables the
        /// matching global-snow keyword.
        /// </summary>
        private static readonly int GlobalLevelId = Shader.PropertyToID("_Global_SnowLevel");
        private static readonly int GlobalRangeId = Shader.PropertyToID("_Global_SnowMinMaxHeight");

        /// <summary>
        /// Set when any scanned terrain selects the global level or global height; they only ever
        /// turn on until Shutdown clears them.
        /// </summary>
        private bool _globalLevel, _globalRange;
        private bool _loggedProbe;
        /// <summary>
        /// Global shader values captured on the first scan after construction or Shutdown, and
        /// written back on restore.
        /// </summary>
        private float _baseGlobalLevel;
        private Vector4 _baseGlobalRange;
        /// <summary>
        /// _haveGlobals marks that the global baseline has been captured; _applied marks that
        /// ground snow has been written and must be restored.
        /// </summary>
        private bool _haveGlobals, _applied;

        public float Progress { get; private set; } // 0 = none, 1 = full
        public bool Snowing { get; private set; }
        /// <summary>
        /// Stays true after Stop until the melt brings Progress back to zero.
        /// </summary>
        public bool Active => Snowing || Progress > 0f;
        /// <summary>
        /// Null when snow can be shown; otherwise a short reason set by the last scan.
        /// </summary>
        public string Problem { get; private set; }

        // Height where the new snow fades in; NaN when not applied.
        public float CurrentSnowLine { get; private set; } = float.NaN;

        /// <summary>
        /// The forced scan skips the five-second throttle, so terrains and the global baseline are
        /// read before the first Update writes any snow.
        /// </summary>
        public void Start()
        {
            Snowing = true;
            Scan(force: true);
        }
        /// <summary>
        /// Only stops new snow; melting and restoring happen in later Update calls.
        /// </summary>
        public void Stop() => Snowing = false;

        /// <summary>
        /// While set, Progress keeps building even with Snowing off, and melting is held off.
        /// </summary>
        public bool BlizzardFalling { get; set; }

        /// <summary>
        /// Created when flakes are wanted and released once it reports Finished.
        /// </summary>
        private Flurries _flurries;

        public void Update(float dt)
        {
            // Laid down steadily; a blizzard lays it down twice as fast.
            if (Snowing || BlizzardFalling)
                Progress = Mathf.MoveTowards(Progress, 1f,
                    (BlizzardFalling ? 2f : 1f) * dt / Mathf.Max(1f, Plugin.SnowBuildUpMinutes.Value * 60f));

            // While snowing, fog is requested each call at weight 0.3 at zero Progress, reaching
            // full weight near Progress 0.233. The melt below runs at 1/(SnowMeltMinutes·60) per
            // second, and only when neither snowing nor a blizzard.
            if (Snowing)
            {
                if (Plugin.SnowOvercast.Value)
                    WeatherControl.Request(1.9f);
                // Visibility from the falling snow.
                Atmosphere.RequestFog(Plugin.SnowFog.Value * Mathf.Clamp01(0.3f + Progress * 3f));
            }
            else if (Progress > 0f && !BlizzardFalling)
                Progress = Mathf.MoveTowards(Progress, 0f, dt / Mathf.Max(1f, Plugin.SnowMeltMinutes.Value * 60f));

            // Ground snow is rewritten every call while any remains; the first call after Progress
            // reaches zero restores the baselines exactly once, guarded by _applied.
            if (Progress > 0f)
            {
                Scan(force: false);
                ApplyGroundSnow();
            }
            else if (_applied)
            {
                RestoreGroundSnow();
            }

            // Runs regardless of Progress, so existing flakes can fade out after Stop.
            UpdateFlurries();
        }

        // Finds terrain materials that can show snow. A material without those properties simply
        // contributes nothing.
        private void Scan(bool force)
        {
            // Non-forced calls rescan at most once every five seconds of unscaled time, which is
            // unaffected by the game's time scale.
            if (!force && Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 5f;

            try
            {
                MicroSplatTerrain[] terrains = UnityEngine.Object.FindObjectsByType<MicroSplatTerrain>(
                    FindObjectsInactive.Exclude, FindObjectsSortMode.None);

                // Unity's null check also matches destroyed terrains, so their records are dropped
                // before new terrains are matched.
                _terrains.RemoveAll(t => t.Terrain == null);
                foreach (MicroSplatTerrain t in terrains)
                {
                    // Terrains already recorded keep their first baseline; only new ones are read.
                    if (t == null || _terrains.Any(x => x.Terrain == t)) continue;

                    Material template = t.templateMaterial;
                    Material shared = t.terrain != null ? t.terrain.materialTemplate : null;
                    // Baselines are read from the terrain's own template material, with the Unity
                    // terrain's material template as the fallback.
                    Material mat = template != null ? template : shared;

                    MicroSplatKeywords keywords = t.keywordSO;
                    bool snowKeyword = keywords != null && keywords.IsKeywordEnabled("_SNOW");

                    if (mat == null) continue;
                    // A terrain qualifies if its keyword asset enables _SNOW or its material has
                    // either snow property.
                    if (!snowKeyword && !mat.HasProperty(SnowRangeId) && !mat.HasProperty(SnowAmountId))
                        continue;

                    // A missing property gets a default baseline (amount 1, zero range); it is
                    // never written back, because every write checks HasProperty first.
                    var record = new TerrainSnow
                    {
                        Terrain = t,
                        Template = template,
                        Amount = mat.HasProperty(SnowAmountId) ? mat.GetFloat(SnowAmountId) : 1f,
                        Range = mat.HasProperty(SnowRangeId) ? mat.GetVector(SnowRangeId)
                                                               : Vector4.zero,
                    };
                    // MicroSplat can draw snow from the global properties instead
                    // (_Global_SnowLevel / _Global_SnowMinMaxHeight), chosen per keyword, so remember
                    // which of them are in use.
                    if (keywords != null)
                    {
                        _globalLevel |= keywords.IsKeywordEnabled("_USEGLOBALSNOWLEVEL");
                        _globalRange |= keywords.IsKeywordEnabled("_USEGLOBALSNOWHEIGHT");
                    }
                    _terrains.Add(record);
                }

                // One-time base for the global snow block.
                if (!_haveGlobals)
                {
                    // Captured only on the first successful pass, so later scans during snowfall
                    // never read back values this class has already raised.
                    _haveGlobals = true;
                    _baseGlobalLevel = Shader.GetGlobalFloat(GlobalLevelId);
                    _baseGlobalRange = Shader.GetGlobalVector(GlobalRangeId);
                }

                // Diagnostics are logged once, on the first scan that finds any terrain.
                if (!_loggedProbe && terrains.Length > 0)
                {
                    _loggedProbe = true;
                    LogProbe(terrains);
                }

                // The message separates no terrain at all from terrains whose shader lacks snow;
                // null clears an earlier problem.
                Problem = terrains.Length == 0 ? "No MicroSplat terrain found"
                    : _terrains.Count == 0 ? "This terrain shader has no snow feature" : null;
            }
            catch (Exception e)
            {
                // A failure keeps the records already gathered, and the scan is tried again once
                // the throttle allows.
                Problem = "Terrain snow unavailable";
                Plugin.Log.LogWarning("Snow terrain scan failed: " + e.Message);
            }
        }

        // One-time diagnostics naming whatever drives snow on this install.
        private void LogProbe(MicroSplatTerrain[] found)
        {
            try
            {
                // Only the first terrain found is described.
                MicroSplatTerrain probe = found[0];
                Material template = probe.templateMaterial != null
                    ? probe.templateMaterial : probe.terrain?.materialTemplate;

                // Lists only keywords containing SNOW, in any letter case.
                string keywords = probe.keywordSO?.keywords == null ? "(no keyword asset)"
                    : string.Join(" ", probe.keywordSO.keywords.Where(k =>
                        k.IndexOf("SNOW", StringComparison.OrdinalIgnoreCase) >= 0).ToArray());

                Plugin.Log.LogInfo(string.Format("MicroSplat terrains: {0}; snow keywords: {1}",
                    found.Length, keywords));

                if (template != null)
                {
                    var props = new List<string>();
                    Shader s = template.shader;
                    // Each shader property whose name contains Snow is logged with its current
                    // value; textures and other types are logged by name only.
                    for (int i = 0; i < s.GetPropertyCount(); i++)
                    {
                        string name = s.GetPropertyName(i);
                        if (name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        switch (s.GetPropertyType(i))
                        {
                            case ShaderPropertyType.Range:
                            case ShaderPropertyType.Float:
                                props.Add(string.Format("{0}={1:0.###}", name, template.GetFloat(name))); break;
                            case ShaderPropertyType.Vector:
                                props.Add(string.Format("{0}={1}", name, template.GetVector(name))); break;
                            case ShaderPropertyType.Color:
                                props.Add(string.Format("{0}={1}", name, template.GetColor(name))); break;
                            default:
                                props.Add(name); break;
                        }
                    }
                    Plugin.Log.LogInfo("Terrain shader '" + s.name + "' snow properties: " +
                        (props.Count > 0 ? string.Join(", ", props.ToArray()) : "none"));
                }

                // Reports whether level and height come from the globals or from the material,
                // together with the captured global baseline.
                Plugin.Log.LogInfo(string.Format(
                    "Global snow: level {0} (_Global_SnowLevel={1:0.###}), height {2} (_Global_SnowMinMaxHeight={3}).",
                    _globalLevel ? "global" : "material", _baseGlobalLevel,
                    _globalRange ? "global" : "material", _baseGlobalRange));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Snow probe logging failed: " + e.Message);
            }
        }

        // Whatever snow is already down stays — new snow only ever adds.
        private void ApplyGroundSnow()
        {
            if (_terrains.Count == 0) return;

            // eased is a smoothstep of Progress: 0.25 gives 0.156, 0.5 gives 0.5, 0.75 gives
            // 0.844. Amounts follow eased, while the height window follows raw Progress.
            float p = Progress, eased = p * p * (3f - 2f * p);
            float targetAmount = Plugin.SnowAmount.Value;
            // The desired snow line, measured from sea level.
            float line = World.SeaLevel + Plugin.SnowLine.Value;
            // Sum and count of the written window heights, averaged into CurrentSnowLine.
            float lineSum = 0f;
            int lineCount = 0;

            foreach (TerrainSnow t in _terrains)
            {
                if (t.Terrain == null || t.Terrain.terrain == null) continue;
                // Picks up a replaced template material first, so the blend starts from its
                // values.
                t.Refresh();
                // Writes go to the Unity terrain's material template, which may be a different
                // material from the one the baseline was read from.
                Material mat = t.Terrain.terrain.materialTemplate;
                if (mat == null) continue;

                Vector4 range = Range(t.Range, line, FadeBand, p);
                // Max keeps coverage from dropping below the terrain's own. A base of 0.8 with a
                // target of 0.5 stays 0.8; a base of 0.2 with a target of 0.6 at eased 0.5 gives
                // 0.4.
                float amount = Mathf.Lerp(t.Amount, Mathf.Max(t.Amount, targetAmount), eased);

                if (mat.HasProperty(SnowAmountId))
                    mat.SetFloat(SnowAmountId, amount);
                if (mat.HasProperty(SnowRangeId))
                {
                    mat.SetVector(SnowRangeId, range);
                    // range.x is the fade-in height, so its average over materials becomes the
                    // reported snow line.
                    lineSum += range.x;
                    lineCount++;
                }
            }

            // Global path: the globals are what draws snow under the global keyword sets.
            if (_globalLevel)
                Shader.SetGlobalFloat(GlobalLevelId,
                    Mathf.Lerp(_baseGlobalLevel, Mathf.Max(_baseGlobalLevel, targetAmount), eased));
            // With the global height in use, its value alone becomes the reported line, replacing
            // the per-material average.
            if (_globalRange)
            {
                Vector4 range = Range(_baseGlobalRange, line, FadeBand, p);
                Shader.SetGlobalVector(GlobalRangeId, range);
                lineSum = range.x;
                lineCount = 1;
            }

            // NaN when neither a material window nor the global window was written.
            CurrentSnowLine = lineCount > 0 ? lineSum / lineCount : float.NaN;
            _applied = true;
        }

        // How far below the visible line snow still builds — the fade-in band under the full line.
        private const float FadeBand = 40f;

        private static Vector4 Range(Vector4 baseline, float line, float fadeBand, float p)
        {
            float height = Mathf.Min(baseline.x, line - fadeBand);
            // A baseline width of about zero is replaced by the fade band, so the blend still
            // moves toward a 40 m band.
            float width = Mathf.Min(baseline.y > 0.001f ? baseline.y : fadeBand, fadeBand);
            // A little less steepness limit, so snow settles on slopes as well as flat ground.
            float angle = Mathf.Min(baseline.z, Mathf.Max(0f, baseline.z - 0.1f));
            return new Vector4(
                Mathf.Lerp(baseline.x, height, p),
                Mathf.Lerp(baseline.y, width, p),
                Mathf.Lerp(baseline.z, angle, p),
                baseline.w);
        }

        /// <summary>
        /// Writes each recorded baseline back, plus the global baseline when it was captured. A
        /// failure on one terrain is swallowed so the rest are still restored.
        /// </summary>
        private void RestoreGroundSnow()
        {
            foreach (TerrainSnow t in _terrains)
            {
                try
                {
                    Material mat = t.Terrain != null && t.Terrain.terrain != null
                        ? t.Terrain.terrain.materialTemplate : null;
                    if (mat == null) continue;
                    if (mat.HasProperty(SnowAmountId)) mat.SetFloat(SnowAmountId, t.Amount);
                    if (mat.HasProperty(SnowRangeId)) mat.SetVector(SnowRangeId, t.Range);
                }
                catch (Exception) { }
            }
            if (_haveGlobals)
            {
                if (_globalLevel) Shader.SetGlobalFloat(GlobalLevelId, _baseGlobalLevel);
                if (_globalRange) Shader.SetGlobalVector(GlobalRangeId, _baseGlobalRange);
            }
            // Cleared so Update does not restore again until new snow has been applied.
            _applied = false;
            CurrentSnowLine = float.NaN;
        }

        // Falling snow around the player — only while snowing. Two layers follow the camera:
        // small flakes close by and bigger ones further out.
        private void UpdateFlurries()
        {
            // Flakes are wanted only while actively snowing with the flurries setting on; a
            // blizzard flag alone does not request them.
            float target = Snowing && Plugin.SnowFlurries.Value ? 1f : 0f;
            if (target <= 0f && _flurries == null) return;

            if (_flurries == null)
            {
                // A failed creation returns null and is tried again on the next call that wants
                // flakes.
                _flurries = Flurries.Create();
                if (_flurries == null) return;
            }
            _flurries.Update(target);
            // Disposed only after the intensity has faded to zero and the last particles have
            // died, so falling flakes are not cut off.
            if (_flurries.Finished)
            {
                _flurries.Dispose();
                _flurries = null;
            }
        }

        /// <summary>
        /// Resets all state so a later Start rescans terrains and recaptures baselines. When the
        /// scene is unloading, only the global shader values are put back; otherwise the terrain
        /// materials are restored as well.
        /// </summary>
        public void Shutdown(bool sceneUnloading)
        {
            Snowing = false;
            BlizzardFalling = false;
            Progress = 0f;

            if (_applied && !sceneUnloading) RestoreGroundSnow();
            else if (_applied && _haveGlobals)
            {
                if (_globalLevel) Shader.SetGlobalFloat(GlobalLevelId, _baseGlobalLevel);
                if (_globalRange) Shader.SetGlobalVector(GlobalRangeId, _baseGlobalRange);
            }
            _applied = false;
            // Clearing the records and _haveGlobals makes the next scan read fresh baselines.
            _terrains.Clear();
            _haveGlobals = false; _globalLevel = _globalRange = false;
            _flurries?.Dispose();
            _flurries = null;
            CurrentSnowLine = float.NaN;
        }

        /// <summary>
        /// Baseline record for one terrain, read at scan time and updated by Refresh.
        /// </summary>
        private class TerrainSnow
        {
            public MicroSplatTerrain Terrain;
            public Material Template;    // identity of the source material, for refreshing
            public float Amount;         // the terrain's normal snow coverage
            public Vector4 Range;        // the terrain's normal snow height/angle window

            // When the terrain's template material is replaced, take its snow values as the
            // terrain's normal ones.
            public void Refresh()
            {
                Material mat = Terrain.templateMaterial;
                // Template stays null when the scan fell back to the Unity terrain material, so a
                // template assigned later counts as a replacement.
                if (mat == null || mat == Template) return;
                Template = mat;
                if (mat.HasProperty(Snow.SnowAmountId)) Amount = mat.GetFloat(Snow.SnowAmountId);
                if (mat.HasProperty(Snow.SnowRangeId)) Range = mat.GetVector(Snow.SnowRangeId);
            }
        }

        // Falling snow around the camera. Each layer's box rides with the camera, led by the
        // aircraft's motion, and drifts with the wind.
        private class Flurries
        {
            /// <summary>
            /// Parent of both layers' particle objects; destroying it removes them all.
            /// </summary>
            private GameObject _root;
            private Material _material;
            /// <summary>
            /// Emission scale from 0 to 1, moved toward the requested target by Update.
            /// </summary>
            private float _intensity;
            /// <summary>
            /// Last floating-origin offset seen, used to detect shifts.
            /// </summary>
            private Vector3 _lastOffset;
            /// <summary>
            /// Frames left with the camera-velocity stretch turned off after a shift.
            /// </summary>
            private int _shiftFrames;
            private readonly List<Layer> _layers = new List<Layer>();

            /// <summary>
            /// True only once intensity is zero and no layer still has live particles.
            /// </summary>
            public bool Finished
            {
                get
                {
                    if (_intensity > 0f) return false;
                    for (int i = 0; i < _layers.Count; i++)
                    {
                        ParticleSystem ps = _layers[i].Ps;
                        if (ps != null && ps.particleCount > 0) return false;
                    }
                    return true;
                }
            }

            public static Flurries Create()
            {
                try
                {
                    // A single material is shared by both layers, and Dispose destroys it.
                    Material material = Fx.Transparent(Fx.SoftDot, Color.white, false, false);
                    if (material == null)
                    {
                        Plugin.Log.LogWarning("No particle shader found; snow flurries disabled.");
                        return null;
                    }

                    var f = new Flurries { _material = material };
                    f._root = new GameObject("ExtremeWeather Snowfall");

                    // The near layer has a 30×24×30 m box, 70% of the particle budget, 8–12 s
                    // lifetimes, and sits 6 m (0.25 box heights) above the camera. The far layer
                    // has a 110×60×110 m box, 30% of the budget, larger flakes, and sits 21 m
                    // above the camera.
                    f.AddLayer("Near Flakes", new Vector3(30f, 24f, 30f), 0.7f, 8f, 12f, 0.03f, 0.065f, 0.25f);
                    f.AddLayer("Far Flakes", new Vector3(110f, 60f, 110f), 0.3f, 12f, 18f, 0.09f, 0.18f, 0.35f);
                    // Starts from the current offset, so creation itself does not count as a
                    // shift.
                    f._lastOffset = World.Offset;
                    return f;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't create snowfall: " + e.Message);
                    return null;
                }
            }

            private void AddLayer(string name, Vector3 box, float share,
                float minLife, float maxLife, float minSize, float maxSize, float lift)
            {
                // Capacity is the layer's share of the budget with a floor of 100: a budget of
                // 1000 gives 700 near and 300 far particles.
                ParticleSystem ps = Fx.NewParticles(name, _root.transform, _material,
                    Mathf.Max(100, (int)(Plugin.SnowFlurryParticles.Value * share)), false);

                ParticleSystem.MainModule main = ps.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(minLife, maxLife);
                main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
                main.startColor = Color.white;

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = box;

                // Side-to-side flutter over a mostly-vertical fall.
                ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
                vol.enabled = true;
                // World-space velocity, so the wind values set by Update map directly onto world
                // axes.
                vol.space = ParticleSystemSimulationSpace.World;
                vol.x = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
                // Each flake falls at 1–2 m/s; Update replaces the x and z ranges with wind-driven
                // ones.
                vol.y = new ParticleSystem.MinMaxCurve(-2f, -1f);
                vol.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);

                ParticleSystem.NoiseModule noise = ps.noise;
                noise.enabled = true;
                noise.strength = 0.4f;
                noise.frequency = 0.6f;
                noise.scrollSpeed = 0.3f;
                noise.quality = ParticleSystemNoiseQuality.Low;

                Fx.FadeInOut(ps, 0.95f, 0.08f, 0.15f);

                ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                // Stretched particles lengthen with flake speed; the camera-velocity stretch is
                // set each frame by Update.
                r.renderMode = ParticleSystemRenderMode.Stretch;
                r.velocityScale = 0.06f;
                r.lengthScale = 1.3f;
                r.cameraVelocityScale = 0f;
                r.maxParticleSize = 0.03f; // keeps the near layer from ballooning close up

                // Lifetime keeps the mean of the range, so Update can derive an emission rate that
                // fills the cap.
                _layers.Add(new Layer { Ps = ps, Box = box, Share = share,
                    Lifetime = (minLife + maxLife) * 0.5f, Lift = lift });

                ps.Play();
            }

            public void Update(float target)
            {
                // Intensity moves 1/6 per second of scaled time, so a full fade in or out takes
                // six seconds.
                _intensity = Mathf.MoveTowards(_intensity, target, Time.deltaTime / 6f);

                Camera cam = World.MainCamera;
                if (cam == null) return;

                Vector3 camPos = cam.transform.position;
                // Adding the origin offset gives an absolute altitude to compare with the cloud
                // base.
                float altitude = camPos.y + World.Offset.y;

                // No flakes above the cloud base: fade out over the 300 m above it.
                float cloudBottom = 2500f;
                try
                {
                    cloudBottom = World.Scene.Environment.CloudBottomHeight;
                }
                catch (Exception) { }
                // Example: with a cloud base of 2500 m, flakes are full at or below 2500 m and
                // gone from 2800 m up, smoothed in between; 2500 m is also used if the cloud
                // lookup throws.
                float cloudMask = 1f - World.SmoothStep(cloudBottom, cloudBottom + 300f, altitude);

                // Lead the aircraft's motion by half a second.
                Vector3 velocity = Vector3.zero;
                try
                {
                    AircraftScript ship = World.Scene.LocalPlayer.Aircraft;
                    if (ship != null) velocity = ship.Velocity;
                }
                catch (Exception) { }
                // Capped at 150 m/s, so the half-second lead puts the boxes at most 75 m ahead.
                if (velocity.magnitude > 150f) velocity = velocity.normalized * 150f;

                Vector3 wind = Vector3.zero;
                try
                {
                    // Global wind plus the local field at the camera's absolute position; any
                    // failure leaves calm air.
                    wind = World.Scene.WindManager.WindVelocity
                         + WindField.Evaluate(World.ToAbsolute(camPos));
                }
                catch (Exception) { }

                // No camera-velocity stretch for a few frames after a floating-origin shift.
                Vector3 offset = World.Offset;
                if (offset != _lastOffset)
                {
                    _lastOffset = offset;
                    _shiftFrames = 3;
                }
                // An offset change gives 3 frames with the stretch off; the counter counts down
                // once per call.
                float cameraVel = _shiftFrames > 0 ? 0f : 0.012f;
                if (_shiftFrames > 0) _shiftFrames--;

                int budget = Plugin.SnowFlurryParticles.Value;
                foreach (Layer l in _layers)
                {
                    ParticleSystem ps = l.Ps;
                    if (ps == null) continue;

                    // Each box centre sits half a second ahead along the aircraft's velocity and
                    // is raised by Lift box heights.
                    ps.transform.position = camPos + velocity * 0.5f + Vector3.up * (l.Box.y * l.Lift);
                    ParticleSystem.MainModule m = ps.main;
                    int cap = Mathf.Max(100, (int)(budget * l.Share));
                    // Assigned only when changed, so edits to the budget take effect while flakes
                    // are falling.
                    if (m.maxParticles != cap) m.maxParticles = cap;

                    ParticleSystem.EmissionModule e = ps.emission;
                    // At full intensity each layer emits cap ÷ mean lifetime per second, which
                    // holds it near its cap: 700 over 10 s is 70 flakes per second for the near
                    // layer.
                    e.rateOverTime = cap / l.Lifetime * _intensity * cloudMask;

                    ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
                    // Horizontal drift follows 90% of the wind, with ±0.3 m/s of flutter.
                    vol.x = new ParticleSystem.MinMaxCurve(wind.x * 0.9f - 0.3f, wind.x * 0.9f + 0.3f);
                    vol.z = new ParticleSystem.MinMaxCurve(wind.z * 0.9f - 0.3f, wind.z * 0.9f + 0.3f);

                    ps.GetComponent<ParticleSystemRenderer>().cameraVelocityScale = cameraVel;
                }

                Fx.SetColor(_material, Fx.Lit(new Color(1f, 1f, 1.02f), 1f));
            }

            /// <summary>
            /// Releases the objects and the shared material; the owner drops its reference
            /// afterwards.
            /// </summary>
            public void Dispose()
            {
                Fx.Destroy(_root);
                Fx.Destroy(_material);
                _root = null;
                _layers.Clear();
            }

            /// <summary>
            /// Per-layer settings kept for repositioning and rate updates each frame.
            /// </summary>
            private class Layer
            {
                public ParticleSystem Ps;
                public Vector3 Box;
                public float Share;
                public float Lifetime;
                public float Lift;
            }
        }
    }
}
