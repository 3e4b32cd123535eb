using System;
using System.Linq;
using System.Reflection;
using Enviro;
using HarmonyLib;
using UnityEngine;

namespace ExtremeWeather;

/// <summary>Fog and the storm's look. Callers ask each frame; the strongest request wins.</summary>
internal static class Atmosphere
{
    private static float _fogRequest = 0f;       // 0..1, this frame's requests
    private static float _fog = 0f;              // 0..1, what the view is blending to
    private static float _tintAmountRequest = 0f;
    private static float _tint = 0f;
    private static EnviroWeatherType _heavyFog = null;
    private static bool _searchedHeavyFog = false;
    private static bool _loggedFog = false;
    // The weather type whose fog is blended, and its own fog values from before the first blend.
    private static EnviroWeatherType _fogType = null;
    private static EnviroFogOverride _stockFog = null;

    /// <summary>Fog up to 1, blended in gradually, so cloud otherwise invisible shows as such a wall.</summary>
    public static void RequestFog(float amount)
    {
        // Max, not a sum: two callers asking 0.6 each still give 0.6.
        _fogRequest = Mathf.Max(_fogRequest, Mathf.Clamp01(amount));
    }

    /// <summary>A colour applied to the whole scene: terrain, sea, sky, lighting. The strongest request
    /// also chooses the colour; lesser requests should stay far enough down to be irrelevant.</summary>
    public static void RequestTint(Color tint, float amount)
    {
        amount = Mathf.Clamp01(amount);
        // Strictly greater, so on a tie the first request of the frame keeps its colour.
        if (amount > _tintAmountRequest)
        {
            _tintAmountRequest = amount;
            _tintRequest = tint;
        }
    }

    // The colour the strongest request asked for, and the colour currently blended toward.
    private static Color _tintRequest = Color.white;
    private static Color _tintColor = Color.white;

    public static void Step(float dt)
    {
        // Fog moves 0.08 per second, 0 to 1 in 12.5 s; tint moves 0.15 per second, about 6.7 s.
        _fog = Mathf.MoveTowards(_fog, _fogRequest, dt * 0.08f);       // about 1 per 12 s
        _tint = Mathf.MoveTowards(_tint, _tintAmountRequest, dt * 0.15f);
        // With no request this frame the last colour is kept, so the tint fades out in its own
        // colour instead of snapping to white.
        if (_tintAmountRequest > 0f) _tintColor = _tintRequest;
        // Requests are cleared after every Step; callers must ask again each frame or the target
        // drops to 0.
        _fogRequest = 0f;
        _tintAmountRequest = 0f;

        // For example, at a tint of 0.5 toward (0.86, 0.9, 1) this gives (0.93, 0.95, 1).
        Fx.StormTint = Color.Lerp(Color.white, _tintColor, _tint);
    }

    /// <summary>Back to normal: fog melts, colours return.</summary>
    public static void Reset()
    {
        _fog = _fogRequest = 0f;
        InsideFog = 0f;
        RestoreFog();
        _tint = _tintAmountRequest = 0f;
        Fx.StormTint = Color.white;
        // Restored before the reference is dropped, so the sun gets its base values back.
        RestoreLight();
        _light = null;
        _heavyFog = null;
        _searchedHeavyFog = false;
    }

    // Applied right after the game's environment update, so the fog goes on top of each frame's values.
    [HarmonyPatch]
    private static class EnvironmentUpdatePatch
    {
        private static bool _loggedFogError;

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method("Assets.Scripts.Environment.VolumetricEnvironment:Update", new[] { typeof(float), typeof(float) });
        }

        private static void Postfix()
        {
            try { ApplyFog(); }
            catch (Exception e)
            {
                // Only the first failure is logged; ApplyFog is still tried every frame.
                if (_loggedFogError) return;
                _loggedFogError = true;
                Plugin.Log.LogWarning("Fog failed (further errors hidden): " + e.Message);
            }
        }
    }

    // Fog set directly by callers; the stronger of it and the requested fog applies.
    public static float InsideFog;

    private static void ApplyFog()
    {
        float strength = Mathf.Max(_fog, Mathf.Clamp01(InsideFog));
        // Below 0.001 only the stock values are written back, so clear weather leaves stock fog as it was.
        if (strength <= 0.001f) { RestoreFog(); return; }
        var manager = EnviroManager.instance;
        var type = (manager as EnviroManagerBase)?.Weather?.targetWeatherType;
        if (type == null || type.fogOverride == null) return;

        // The fog override is live part of the stock weather type, not a fresh template, so its values are
        // kept before the first blend and each frame blends from them. HeavyFog gives a
        // near-zero-visibility curve and fog colour; we only blend toward those values.
        if (type != _fogType)
        {
            RestoreFog();
            _fogType = type;
            _stockFog = new EnviroFogOverride();
            CopyFog(type.fogOverride, _stockFog);
        }
        CopyFog(_stockFog, type.fogOverride);
        if (!_searchedHeavyFog)
        {
            // Searched once until the next Reset; a missing preset is not looked for again before
            // then.
            _searchedHeavyFog = true;
            _heavyFog = (manager as EnviroManagerBase)?.Weather?.Settings?.weatherTypes?.FirstOrDefault(
                w => w && w.name == "HeavyFog");
            Plugin.Log.LogInfo(_heavyFog
                ? $"Fog: HeavyFog preset density {_heavyFog.fogOverride.fogDensity}, unity fog {_heavyFog.fogOverride.unityFogDensity}; current {type.fogOverride.fogDensity}."
                : "Fog: no HeavyFog weather preset found; using built-in values.");
        }
        var fog = type.fogOverride;
        var preset = _heavyFog ? _heavyFog.fogOverride : null;
        if (preset != null)
        {
            // Blend the scattering controls toward the preset instead of multiplying them.
            fog.fogDensity = Mathf.Lerp(fog.fogDensity, Mathf.Max(fog.fogDensity, preset.fogDensity), strength);
            // Falloff values are lerped straight to the preset, in either direction.
            fog.fogHeightFalloff = Mathf.Lerp(fog.fogHeightFalloff, preset.fogHeightFalloff, strength);
            fog.fogHeight = Mathf.Lerp(fog.fogHeight, Mathf.Max(fog.fogHeight, preset.fogHeight), strength);
            fog.fogHeightFalloff2 = Mathf.Lerp(fog.fogHeightFalloff2, preset.fogHeightFalloff2, strength);
            fog.fogHeight2 = Mathf.Lerp(fog.fogHeight2, Mathf.Max(fog.fogHeight2, preset.fogHeight2), strength);
            fog.extinction = Mathf.Lerp(fog.extinction, Mathf.Max(fog.extinction, preset.extinction), strength);
            fog.scattering = Mathf.Lerp(fog.scattering, Mathf.Max(fog.scattering, preset.scattering), strength);
            fog.fogColorBlend = Mathf.Lerp(fog.fogColorBlend, preset.fogColorBlend, strength);
            fog.unityFogDensity = Mathf.Lerp(fog.unityFogDensity, Mathf.Max(fog.unityFogDensity, preset.unityFogDensity), strength);
            // Distances use Min instead, since thicker fog means a nearer start and end.
            fog.unityFogStartDistance = Mathf.Lerp(fog.unityFogStartDistance, Mathf.Min(fog.unityFogStartDistance, preset.unityFogStartDistance), strength);
            fog.unityFogEndDistance = Mathf.Lerp(fog.unityFogEndDistance, Mathf.Min(fog.unityFogEndDistance, preset.unityFogEndDistance), strength);
        }
        else
        {
            // Fallback: at strength 1, both densities become five times their stock values and
            // the end distance is at most 1500 m.
            fog.fogDensity *= 1f + 4f * strength;
            fog.unityFogDensity *= 1f + 4f * strength;
            fog.unityFogEndDistance = Mathf.Lerp(fog.unityFogEndDistance, Mathf.Min(fog.unityFogEndDistance, 1500f), strength);
        }
        if (!_loggedFog)
        {
            _loggedFog = true;
            Plugin.Log.LogInfo($"Fog applied: density {fog.fogDensity:0.####}, unity fog {fog.unityFogDensity:0.####}, end {fog.unityFogEndDistance:F0} m.");
        }
    }

    /// <summary>Writes the kept stock fog back into its weather type and lets it go.</summary>
    private static void RestoreFog()
    {
        if (_stockFog != null && _fogType && _fogType.fogOverride != null) CopyFog(_stockFog, _fogType.fogOverride);
        _fogType = null;
        _stockFog = null;
    }

    private static void CopyFog(EnviroFogOverride from, EnviroFogOverride to)
    {
        foreach (var field in typeof(EnviroFogOverride).GetFields()) field.SetValue(to, field.GetValue(from));
    }

    #region Light

    private static Light _light = null;
    private static Color _lightBase = Color.white;
    private static Color _lightWritten = Color.white;
    private static float _intensityBase = 1f;
    private static float _intensityWritten = 1f;
    private static bool _lightTouched = false;

    /// <summary>Darkens and cools the sun toward the blend colour while the tint is partway on. The
    /// base is remembered so a value we didn't write (another mod's, or Enviro's settling) becomes
    /// the new base instead of being overwritten and then restored.</summary>
    public static void ApplyLight()
    {
        try
        {
            // Once the tint has faded, the light is handed back instead of being written.
            if (_tint <= 0.001f) { RestoreLight(); return; }
            if (_light == null)
            {
                // A fresh lookup clears _lightTouched, so the first frame on this light takes its
                // current values as base.
                _light = World.Scene?.Environment?.Light;
                _lightTouched = false;
                if (_light == null) return;
            }
            if (!_lightTouched || _light.color != _lightWritten) _lightBase = _light.color;
            if (!_lightTouched || !Mathf.Approximately(_light.intensity, _intensityWritten)) _intensityBase = _light.intensity;
            var c = _lightBase * Color.Lerp(Color.white, _tintColor, _tint);
            // Alpha always stays the base's, whatever alpha the tint colour has.
            c.a = _lightBase.a;
            _light.color = c;
            // For example, base intensity 1.2 at tint 0.5 gives 1.2 × 0.85 = 1.02; full tint
            // leaves 70%.
            _light.intensity = _intensityBase * Mathf.Lerp(1f, 0.7f, _tint);
            // Stored from the light itself, the same values the next frame compares against.
            _lightWritten = _light.color;
            _intensityWritten = _light.intensity;
            _lightTouched = true;
        }
        catch (Exception) { _light = null; }
    }

    /// <summary>Back to the value found before we first touched it, if we still own it.</summary>
    private static void RestoreLight()
    {
        if (!_lightTouched) return;
        try
        {
            if (_light != null)
            {
                // Each property is restored only if it still holds what we wrote; someone else's
                // change is left alone.
                if (_light.color == _lightWritten) _light.color = _lightBase;
                if (Mathf.Approximately(_light.intensity, _intensityWritten)) _light.intensity = _intensityBase;
            }
        }
        catch (Exception) { }
        // Cleared even if restoring threw, so the next ApplyLight reads fresh base values.
        _lightTouched = false;
    }

    #endregion
}
