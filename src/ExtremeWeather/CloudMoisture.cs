using System;
using Enviro;
using UnityEngine;

namespace ExtremeWeather
{
    /// <summary>Where clouds are: the cloud layer's altitude band, the effective coverage (read from Enviro's
    /// volumetric clouds when present, otherwise estimated from the weather level), and a 3D moisture field
    /// inside the layer that drifts with the wind.</summary>
    internal static class CloudMoisture
    {
        /// <summary>
        /// Starts at -1 so the first Refresh always runs, whatever the frame count is.
        /// </summary>
        private static int _frame = -1;
        private static float _bottom = 1500f, _top = 3500f;
        private static float _coverage = -1f, _density = 0.3f;
        private static bool _fromEnviro = false, _volumetric = true;
        private static Vector2 _drift;
        private static float _time;

        private static float _logTimer;
        private static float _loggedCoverage = 99f;
        private static float _loggedDensity = 99f;
        private static bool _loggedVolumetric = true;

        /// <summary>The effective cloud coverage, -1 (clear) .. +1 (overcast).</summary>
        public static float Coverage { get { return _coverage; } }
        /// <summary>Fraction of the sky covered by cloud, 0..1, separated out of Coverage.</summary>
        public static float SkyShare { get; private set; }
        /// <summary>0..1 storm strength derived from the same coverage.</summary>
        public static float Storm { get { return Mathf.Clamp01(_coverage); } }
        public static bool Volumetric { get { return _volumetric; } }

        public static void Refresh(float dt)
        {
            // Runs at most once per frame, so several callers in one frame cannot add dt to the
            // drift and time more than once.
            if (Time.frameCount == _frame) return;
            _frame = Time.frameCount;

            Sky.CloudLayer(out _bottom, out _top);

            // Cleared before the try so that a throw partway through the Enviro read falls back to
            // the estimate below.
            _fromEnviro = false;
            try
            {
                EnviroVolumetricCloudsModule vc = EnviroManager.instance != null ? EnviroManager.instance.VolumetricClouds : null;
                if (vc != null && vc.settingsLayer1 != null)
                {
                    _fromEnviro = true;
                    _coverage = Mathf.Clamp(vc.settingsLayer1.coverage, -1f, 1f);
                    _density = Mathf.Clamp(vc.settingsLayer1.density, 0f, 2f);
                    // A missing quality settings object counts as allowing volumetric clouds; only
                    // the module's own flag can switch them off then.
                    _volumetric = vc.active && (vc.settingsQuality == null || vc.settingsQuality.volumetricClouds);
                }
            }
            catch (Exception) { _fromEnviro = false; }

            if (!_fromEnviro)
            {
                // The built-in estimate from the weather level: clear .. overcast .. storm.
                float w = Sky.Weather;
                // Piecewise map from weather level to coverage: 0 → -1, 1 → -0.45, 2 → 0, 3 and
                // above → 0.6. For example, w = 1.5 gives -0.225.
                _coverage = w <= 0f ? -1f
                    : (w <= 1f ? Mathf.Lerp(-1f, -0.45f, w)
                    : (w <= 2f ? Mathf.Lerp(-0.45f, 0f, w - 1f) : Mathf.Lerp(0f, 0.6f, Mathf.Clamp01(w - 2f))));
                _density = 0.3f;
                _volumetric = true;
            }

            // Maps coverage -1..0 onto 0..1. Positive storm coverage gives no more sky; it shows
            // up through Storm instead.
            SkyShare = World.SmoothStep(-1f, 0f, _coverage);

            // Advect the pattern with the real wind.
            if (dt > 0f && dt < 1f)
            {
                _time += dt;
                // If the wind cannot be read, the drift stays where it is for this frame.
                try
                {
                    Vector3 wv = World.Scene.WindManager.WindVelocity;
                    _drift += new Vector2(wv.x, wv.z) * dt;
                }
                catch (Exception) { }
            }

            _logTimer -= dt;
            // Logs at most once every 10 s, and only on a real change. The 99 starting values make
            // the first refresh log.
            if (_logTimer <= 0f && (Mathf.Abs(_coverage - _loggedCoverage) > 0.15f
                || Mathf.Abs(_density - _loggedDensity) > 0.1f || _volumetric != _loggedVolumetric))
            {
                _logTimer = 10f;
                _loggedCoverage = _coverage; _loggedDensity = _density; _loggedVolumetric = _volumetric;
                Plugin.Log.LogInfo("Cloud moisture: " + (_fromEnviro ? "Enviro" : "estimated")
                    + " cloud coverage " + _coverage.ToString("F2") + " "
                    + "(" + SkyShare.ToString("P0") + " of the sky), density " + _density.ToString("F2")
                    + ", layer " + _bottom.ToString("F0") + "–" + _top.ToString("F0") + " m, "
                    + "volumetric clouds " + (_volumetric ? "on" : "off") + ".");
            }
        }

        /// <summary>Cloud moisture 0..1 at an absolute world point: a horizontal noise pattern that slides
        /// with the wind, multiplied by a vertical profile inside the layer.</summary>
        public static float At(Vector3 absolute)
        {
            if (!_volumetric || SkyShare <= 0.001f) return 0f;
            float v = Vertical(absolute.y);
            if (v <= 0f) return 0f;

            // Horizontal mask: solid when overcast, cloud-shaped otherwise.
            float xs = absolute.x - _drift.x, zs = absolute.z - _drift.y;
            float mask = 1f;
            // At 99.5% share or more the mask stays 1, a solid deck, and the noise is skipped.
            if (SkyShare < 0.995f)
            {
                // Two scales, 2300 m and 650 m. The time term slowly reshapes the cells apart from
                // the wind drift, and the altitude term shears the smaller scale with height.
                float large = 0.65f * Mathf.PerlinNoise(xs / 2300f + 31.7f, zs / 2300f + 11.3f + _time * 0.0006f)
                            + 0.35f * Mathf.PerlinNoise(xs / 650f + 5.1f + absolute.y / 900f, zs / 650f + 77.9f);
                // Stretches contrast about 0.5: 0.6 becomes 0.74, 0.7 becomes 0.98.
                large = Mathf.Clamp01((large - 0.5f) * 2.4f + 0.5f);
                // A noise value must pass 1 - share to be cloud. Share 0.3 gives a threshold of
                // 0.7, so only the brightest noise becomes cloud, with a soft edge from 0.66 to
                // 0.78.
                float thr = 1f - SkyShare;
                mask = World.SmoothStep(thr - 0.04f, thr + 0.08f, large);
                if (mask <= 0f) return 0f;
            }

            // A 0.7..1.3 fine-grain variation on top of the mask.
            float small = 0.7f + 0.6f * Mathf.PerlinNoise(xs / 250f + 3.3f, zs / 250f + 9.9f + absolute.y / 300f);
            // Density 0 gives 0.55 and density 0.5 or more gives 1, times up to 1.4 in a full
            // storm. Density 0.25 with Storm 0.5 gives 0.775 × 1.2 = 0.93.
            float thick = Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(_density / 0.5f)) * (1f + 0.4f * Storm);
            return Mathf.Clamp01(mask * v * thick * small);
        }

        /// <summary>Vertical structure inside the layer: a soft bottom and a fading top; the clouds fill
        /// more of the layer's height as coverage and storm strength grow.</summary>
        private static float Vertical(float altitude)
        {
            float th = _top - _bottom;
            // Clouds fill at least 45% of the layer height, and all of it at Storm 1. With a
            // 1500..3500 m layer the top sits between 2400 m and 3500 m.
            float frac = Mathf.Lerp(0.45f, 1f, Mathf.Max(World.SmoothStep(0.5f, 1f, SkyShare) * 0.75f, Storm));
            float top = _bottom + th * frac;
            // The top fade is a fifth of the filled height, kept to 60..400 m. A 900 m fill gives
            // a 180 m fade.
            float band = Mathf.Clamp((top - _bottom) * 0.2f, 60f, 400f);
            // The base fades in from 15 m below the layer bottom to 70 m above it.
            return World.SmoothStep(_bottom - 15f, _bottom + 70f, altitude)
                 * (1f - World.SmoothStep(top - band, top, altitude));
        }

        /// <summary>How much the cloud layer blocks the overhead sun at an altitude (0..1).</summary>
        public static float SunBlocked(float altitude)
        {
            if (!_volumetric) return 0f;
            if (altitude >= _top) return 0f;            // above the cloud: plenty of sun
            // Blocks nothing below 60% share. Below the base blocking is 0.85, inside the layer
            // 0.6.
            return World.SmoothStep(0.6f, 1f, SkyShare)
                 * (altitude < _bottom ? 0.85f : 0.6f); // cloud deck above: blocked overhead
        }

        public static string Describe(Vector3 absolute)
        {
            if (!_volumetric) return "Volumetric clouds are off (cloud quality), nothing to fly through";
            if (SkyShare <= 0.001f) return "No clouds";
            float altitude = absolute.y;
            string cover = SkyShare.ToString("P0") + " cover";
            // Uses the same 15 m margin as the base fade in Vertical, so this branch and At agree.
            if (altitude < _bottom - 15f) return "Below the cloud base (" + _bottom.ToString("N0") + " m, " + cover + ")";
            float m = At(absolute);
            if (m > 0.02f) return "Inside a cloud (" + m.ToString("P0") + " moisture, " + cover + ")";
            // Only reached at or above the base margin, so a zero profile here means above the top
            // fade.
            if (Vertical(altitude) <= 0f) return "Above the clouds (" + cover + ")";
            return "Clear air between clouds (" + cover + ")";
        }
    }
}
