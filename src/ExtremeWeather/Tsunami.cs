using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using WaveHarmonic.Crest;
using WaveHarmonic.Crest.Internal;

namespace ExtremeWeather;

// The tsunami: a single travelling mound of water with a shallow draw-back ahead of it. Where
// Crest's water is active, it is an animated-waves input fed by a displacement texture, so the
// ocean itself rises and floating things ride it. Otherwise, or once other players are connected,
// a plain mesh stands in for it. The local player's own craft can also be pushed along by it.
/// <summary>Where a tsunami comes from: Auto is the open sea, then the compass points clockwise
/// from north, 45 degrees apart.</summary>
internal enum TsunamiOrigin { Auto, North, NorthEast, East, SouthEast, South, SouthWest, West, NorthWest }

internal class Tsunami
{
    // The input shader, identified by name: first looked up directly, then among all loaded shaders.
    private const string CrestShaderName = "Crest/Inputs/Animated Waves/Add From Texture";

    // Once the player is this far behind the crest, the wave has passed and starts to fade out.
    private const float PassDistance = 8000f;
    // Seconds the wave takes to fade away once it is dissipating.
    private const float FadeTime = 10f;

    private float _height; // metres
    private float _speed;  // m/s
    private float _crestLength; // metres across the crest line; tapers to nothing at its ends
    private float _travelled;
    private float _fadeIn; // ramps the wave in over its first couple of kilometres of travel, rather than it switching on at full size
    private float _front = 260f, _back = 750f; // shape widths in front of / behind the crest line
    private float _endTime = -1f;

    private GameObject _root;
    private Material _material;
    private Texture2D _texture;
    private Mesh _mesh;
    private AnimatedWavesLodInput _input;
    private MeshRenderer _inputRenderer;
    private Assets.Scripts.Craft.AircraftScript _pushCraft;
    private Rigidbody[] _pushBodies;
    private float _pushBodiesTime;

    // How far the wave's area reaches behind / in front of the crest line.
    private float _behind => _back * 4f;
    private float _ahead => _front * 5f;

    public Vector3 Position { get; private set; }
    public Vector3 Direction { get; private set; }
    public bool UsingCrest { get; private set; }
    public bool VisualOnly { get; private set; }
    public bool Finished { get; private set; }

    internal static Tsunami Spawn()
    {
        var tsunami = new Tsunami { };
        var player = World.PlayerPosition;
        var distance = Plugin.TsunamiStartKm.Value * 1000f;

        // An Auto wave comes from the direction with the most open water.
        Vector3 direction;
        var origin = Plugin.TsunamiFrom.Value;
        if (origin == TsunamiOrigin.Auto)
        {
            direction = World.MostWaterDirection(player, distance, -World.PlayerHeading());
        }
        else
        {
            // The other choices are compass points, 45 degrees apart.
            var heading = ((int)origin - 1) * 45f;
            direction = new Vector3(Mathf.Sin(heading * Mathf.Deg2Rad), 0, Mathf.Cos(heading * Mathf.Deg2Rad));
        }
        // direction points from the player out to the start point, so the wave travels back along
        // it towards the player.
        tsunami.Direction = -direction;
        tsunami.Position = new Vector3(player.x, World.SeaLevel, player.z) + direction * distance;

        tsunami._height = Plugin.TsunamiHeight.Value;
        tsunami._speed = Plugin.TsunamiSpeed.Value;
        tsunami._crestLength = Plugin.TsunamiWidthKm.Value * 1000f;

        // A wave taller than 50 m gets a proportionally longer shape.
        var scale = Mathf.Max(1f, tsunami._height / 50f);
        tsunami._front = 260f * scale;
        tsunami._back = 750 * scale;
        tsunami.Build();
        Plugin.Log.LogInfo($"Tsunami launched from the {tsunami.FromCompass} ({Plugin.TsunamiFrom.Value}) {World.Describe(tsunami.Position)}, travelling {World.Compass(Mathf.Atan2(tsunami.Direction.x, tsunami.Direction.z) * Mathf.Rad2Deg)}, "
            + $"{tsunami._height:F0} m at {tsunami._speed:F0} m/s, mode: {(tsunami.UsingCrest ? "Crest displacement input" : "fallback mesh")}.");
        return tsunami;
    }

    // sech², clamped so cosh can't overflow far from the crest.
    private static float Sech2(float x)
    {
        // At ±20, sech² is already about 1.7e-17, so the clamp changes nothing visible.
        var cosh = (float)Math.Cosh(Mathf.Clamp(x, -20f, 20f));
        return 1f / (cosh * cosh);
    }

    // The height profile along the direction of travel (positive is ahead of the crest): the crest
    // itself, and ahead of it a shallow trough where the sea draws back before the wave arrives.
    public float Profile(float s)
    {
        if (s >= 0f)
        {
            // The draw-back is centred 2.4 × _front ahead of the crest, is 1.3 × _front wide and
            // is 12% of the height deep: 624 m ahead for the default 260 m front. It also trims
            // the crest itself to about 0.996 at s = 0.
            var trough = (s - 2.4f * _front) / (1.3f * _front);
            return Sech2(s / _front) - 0.12f * Mathf.Exp(-trough * trough);
        }
        // Behind the crest the slope uses the wider _back, so the rear is almost three times
        // longer than the front.
        return Sech2(s / _back);
    }

    // The forward push of the water, peaking just ahead of the crest.
    private float Forward(float s) { return 0.35f * Sech2((s + _front * 0.3f) / (_front * 0.9f)); }

    // Fades the wave out towards the ends of the crest line.
    private float Taper(float across) { return 1f - World.SmoothStep(0.36f, 0.5f, Mathf.Abs(across) / _crestLength); }

    // The wave's current height in metres, including the fade-in and the fade-out once it is dissipating.
    private float Strength
    {
        get
        {
            // A negative _endTime means the wave is not dissipating. Once it is set, the strength
            // falls linearly to zero over FadeTime.
            var fadeOut = _endTime < 0f ? 1f : Mathf.Clamp01(1f - (Time.time - _endTime) / FadeTime);
            return _height * _fadeIn * fadeOut;
        }
    }

    public float SurfaceAt(Vector3 position, out float profile)
    {
        var offset = position - Position;
        var along = Vector3.Dot(offset, Direction);
        var across = Vector3.Dot(offset, Vector3.Cross(Vector3.up, Direction));
        // Outside the area the profile is zero without being evaluated. Across the crest, Taper
        // reaches zero at half the crest length, which is the quad's side.
        profile = along > _ahead || along < -_behind ? 0f : Profile(along) * Taper(across);
        return World.SeaLevel + profile * Strength;
    }

    private void Build()
    {
        _root = new GameObject("ExtremeWeather Tsunami");
        _root.transform.SetPositionAndRotation(World.ToLocal(Position), Quaternion.LookRotation(Direction, Vector3.up));
        if (Valdaren.Shared.Session.OthersPresent)
        {
            Plugin.Log.LogInfo("Other players are connected: the tsunami is a visual wave only (it doesn't move boats or floating objects).");
            VisualOnly = true;
            BuildFallback();
            return;
        }
        try
        {
            UsingCrest = TryBuildCrest();
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"Crest tsunami input failed ({exception.Message}); using the fallback wave mesh.");
            // This removes the input, its object, the material and the quad if they were already
            // made before the exception.
            var inputObject = _inputRenderer != null ? _inputRenderer.gameObject : null;
            CleanupCrest();
            Fx.Destroy(inputObject);
            Fx.Destroy(_material);
            Fx.Destroy(_mesh);
            _inputRenderer = null;
            UsingCrest = false;
        }
        if (!UsingCrest) BuildFallback();
    }

    private static Shader FindCrestShader()
    {
        var shader = Shader.Find(CrestShaderName);
        if (shader != null) return shader;
        try
        {
            return Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s != null && s.name == CrestShaderName);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private bool TryBuildCrest()
    {
        var water = ManagerBehaviour<WaterRenderer>.Instance;
        if (water == null || !water.isActiveAndEnabled)
        {
            Plugin.Log.LogWarning("No active Crest water; tsunami uses the fallback mesh.");
            return false;
        }
        var shader = FindCrestShader();
        if (shader == null)
        {
            Plugin.Log.LogWarning($"Shader '{CrestShaderName}' not loaded; tsunami uses the fallback mesh.");
            return false;
        }
        try
        {
            var waves = water.AnimatedWavesLod;
            Plugin.Log.LogInfo($"Crest: animated waves enabled {waves.Enabled}, query source {waves.QuerySource}, collision layers {waves.CollisionLayers}.");
        }
        catch (Exception exception)
        {
            Plugin.Log.LogInfo($"Crest state probe failed: {exception.Message}");
        }

        _texture = DisplacementTexture();
        _material = new Material(shader) { name = "ExtremeWeather Tsunami Input" };
        _material.SetTexture("_Crest_Texture", _texture);
        // Zero until the first Update sets it to Strength, so the input adds nothing before then.
        _material.SetFloat("_Crest_Strength", 0f);
        _material.SetFloat("_Crest_HeightsOnly", 0f);
        _material.DisableKeyword("d_HeightsOnly");
        _material.SetInt("_Crest_BlendSource", 1);
        _material.SetInt("_Crest_BlendTarget", 1);
        _material.SetInt("_Crest_BlendOperation", 0);

        _mesh = Quad();
        var inputObject = new GameObject("Crest Input");
        inputObject.transform.SetParent(_root.transform, false);
        inputObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
        var renderer = inputObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _material;
        // The quad is kept out of normal camera rendering. It serves only as geometry for the
        // Crest input.
        renderer.forceRenderingOff = true;
        _inputRenderer = renderer;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        _input = inputObject.AddComponent<AnimatedWavesLodInput>();
        var data = new AnimatedWavesRendererLodInputData();
        // These private Crest fields are reached by name. If one is renamed, AccessTools.Field
        // returns null and SetValue throws, which Build catches before switching to the fallback
        // mesh.
        AccessTools.Field(typeof(LodInputData), "_Input").SetValue(data, _input);
        data.Renderer = renderer;
        data.DisableRenderer = true;
        AccessTools.Field(typeof(LodInput), "_Mode").SetValue(_input, LodInputMode.Renderer);
        AccessTools.Field(typeof(LodInput), "_Data").SetValue(_input, data);
        _input.Blend = LodInputBlend.Additive;
        _input.DisplacementPass = DisplacementPass.LodIndependent;
        _input.FilterByWavelength = false;
        _input.FollowHorizontalWaveMotion = true;
        // Headroom for Crest. The texture's height is at most about 1 and its push at most 0.35,
        // and the strength Update feeds in never exceeds _height, so 1.2 and 0.5 times _height
        // cover both.
        _input.MaximumDisplacementVertical = _height * 1.2f;
        _input.MaximumDisplacementHorizontal = _height * 0.5f;
        _input.Weight = 1f;
        return true;
    }

    // Rows run along the direction of travel, columns across the crest line. Green carries the
    // height; red and blue carry the forward push of the water in world x and z.
    private Texture2D DisplacementTexture()
    {
        // Half or full floats both hold the negative values of the draw-back. The texture is
        // linear, so its values reach the shader without sRGB conversion.
        var format = SystemInfo.SupportsTextureFormat(TextureFormat.RGBAHalf) ? TextureFormat.RGBAHalf : TextureFormat.RGBAFloat;
        var texture = new Texture2D(64, 256, format, false, true) { name = "ExtremeWeather Tsunami Displacement" };
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        var pixels = new Color[64 * 256];
        for (var row = 0; row < 256; row++)
        {
            // Row 0 is the rear edge of the area and row 255 the front, the same way round as the
            // quad's v coordinate, so the texture lines up with the quad. With the default widths
            // that is 3000 m behind to 1300 m ahead, about 17 m per row.
            var along = Mathf.Lerp(-_behind, _ahead, row / 255f);
            var height = Profile(along);
            var push = Forward(along);
            // The first and last 8% of rows fade to zero, so the input has no step at the quad's
            // front and rear borders.
            var edge = World.SmoothStep(0f, 0.08f, row / 255f) * World.SmoothStep(1f, 0.92f, row / 255f);
            for (var column = 0; column < 64; column++)
            {
                // Columns cover -0.5 to 0.5 of the crest length, the same ratio Taper uses, so the
                // sideways fade ends at the quad's sides.
                var across = column / 63f - 0.5f;
                var fade = (1f - World.SmoothStep(0.36f, 0.5f, Mathf.Abs(across))) * edge;
                // The push is baked in world x and z from Direction at build time. Direction is
                // only set in Spawn, so the baked values stay in step with it.
                pixels[row * 64 + column] = new Color(Direction.x * push * fade, height * fade, Direction.z * push * fade, 0f);
            }
        }
        texture.SetPixels(pixels);
        texture.Apply(false, false);
        return texture;
    }

    private Mesh Quad()
    {
        var half = _crestLength / 2f;
        var mesh = new Mesh { name = "ExtremeWeather Tsunami Quad" };
        mesh.vertices = new[]
        {
            new Vector3(-half, 0f, -_behind), new Vector3(half, 0f, -_behind),
            new Vector3(-half, 0f, _ahead), new Vector3(half, 0f, _ahead),
        };
        mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // A plain mesh in the wave's shape, at unit height: Update scales it to the wave's strength.
    private void BuildFallback()
    {
        var half = _crestLength / 2f;
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        for (var row = 0; row <= 96; row++)
        {
            var along = Mathf.Lerp(-_behind, _ahead, row / 96f);
            for (var column = 0; column <= 48; column++)
            {
                var across = Mathf.Lerp(-half, half, column / 48f);
                var taper = 1f - World.SmoothStep(0.36f, 0.5f, Mathf.Abs(across) / _crestLength);
                var edge = World.SmoothStep(0f, 0.08f, row / 96f) * World.SmoothStep(1f, 0.92f, row / 96f);
                var height = Profile(along) * taper * edge;
                vertices.Add(new Vector3(across, height - 0.02f, along + Forward(along) * taper * edge * 0.5f));
            }
        }
        for (var row = 0; row < 96; row++)
        {
            for (var column = 0; column < 48; column++)
            {
                // Each row holds 49 vertices, so next is the same column one row on.
                var index = row * 49 + column;
                var next = index + 48 + 1;
                triangles.AddRange(new[] { index, next, index + 1, index + 1, next, next + 1 });
            }
        }
        _mesh = new Mesh { name = "ExtremeWeather Tsunami Fallback", indexFormat = IndexFormat.UInt32 };
        _mesh.SetVertices(vertices);
        _mesh.SetTriangles(triangles, 0);
        _mesh.RecalculateNormals();
        _mesh.RecalculateBounds();

        var shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader != null)
        {
            _material = new Material(shader) { name = "ExtremeWeather Tsunami Water" };
            _material.SetColor("_BaseColor", new Color(0.06f, 0.22f, 0.27f, 1f));
            _material.SetFloat("_Smoothness", 0.85f);
            _material.SetFloat("_Metallic", 0f);
            // _Cull 0 draws both faces.
            _material.SetFloat("_Cull", 0f);
        }
        else
        {
            _material = Fx.Transparent(null, new Color(0.08f, 0.25f, 0.3f, 0.9f), true, false);
        }

        var wave = new GameObject("Fallback Wave");
        wave.transform.SetParent(_root.transform, false);
        wave.AddComponent<MeshFilter>().sharedMesh = _mesh;
        var renderer = wave.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.allowOcclusionWhenDynamic = false;
    }

    public void Update(float dt)
    {
        if (Finished) return;
        _travelled += _speed * dt;
        Position += Direction * _speed * dt;
        // The height is pinned to the current sea level every frame, whatever it was at spawn.
        Position = new Vector3(Position.x, World.SeaLevel, Position.z);
        // Full size after 2000 m of travel, which is 40 s for a 50 m/s wave.
        _fadeIn = Mathf.Clamp01(_travelled / 2000f);

        if (_endTime < 0f)
        {
            // Passed the player by a good way, or been running far longer than it could take to arrive.
            if (Vector3.Dot(World.PlayerPosition - Position, Direction) < -PassDistance
                || _travelled > Plugin.TsunamiStartKm.Value * 1000f * 3f + PassDistance)
            {
                _endTime = Time.time;
                Plugin.Log.LogInfo("Tsunami has passed; dissipating.");
            }
        }
        else if (Time.time - _endTime > FadeTime)
        {
            // Only Finished is set here. The objects remain until Destroy is called.
            Finished = true;
            return;
        }

        // This covers a player joining while the wave is already running.
        if (UsingCrest && Valdaren.Shared.Session.OthersPresent) SwitchToVisualOnly();

        if (_root != null)
        {
            _root.transform.SetPositionAndRotation(World.ToLocal(Position), Quaternion.LookRotation(Direction, Vector3.up));
            if (UsingCrest)
            {
                if (_material != null) _material.SetFloat("_Crest_Strength", Strength);
            }
            else
            {
                // The fallback mesh is built at unit height, so the y scale is the height in
                // metres. The 0.01 floor keeps the scale from reaching zero.
                _root.transform.localScale = new Vector3(1f, Mathf.Max(Strength, 0.01f), 1f);
            }
        }
    }

    // Carries the local player's own craft along with the wave while it is in the water under it.
    public void FixedUpdate(float dt)
    {
        if (Finished || !Plugin.TsunamiPush.Value) return;
        try
        {
            var craft = World.Scene?.LocalPlayer?.Aircraft;
            if (craft == null || craft.RemoteAircraft) return;
            var position = craft.GlobalPosition;
            var depth = SurfaceAt(position, out var profile) - position.y;
            // There is no push in the draw-back (negative profile) or at the wave's fringes. There
            // is also none when the craft is more than 2 m above the surface, or while the wave is
            // under 1 m tall.
            if (profile < 0.05f || depth < -2f || Strength < 1f) return;

            // The body list is fetched again for a new craft or every 2 s. That picks up parts
            // added or lost without searching the hierarchy every physics step.
            if (_pushCraft != craft || _pushBodies == null || Time.time - _pushBodiesTime > 2f)
            {
                _pushCraft = craft;
                _pushBodiesTime = Time.time;
                _pushBodies = craft.GetComponentsInChildren<Rigidbody>();
            }

            // For example, a 100 m/s wave aims to carry a craft at the crest (profile near 1)
            // along Direction at 45 m/s.
            var targetSpeed = _speed * 0.45f * profile;
            foreach (var body in _pushBodies)
            {
                if (body == null || body.isKinematic) continue;
                var speed = Vector3.Dot(body.linearVelocity, Direction);
                // Gain is 0.8 per second on the speed shortfall, capped at 12 m/s² either way, so
                // a craft already faster than the target is slowed. From rest towards 45 m/s: 36,
                // capped to 12.
                var push = Mathf.Clamp((targetSpeed - speed) * 0.8f, -12f, 12f);
                var acceleration = Direction * push;
                // Without Crest the water doesn't lift the craft itself.
                if (!UsingCrest) acceleration += Vector3.up * Mathf.Clamp((depth + 1f) * 1.5f, 0f, 14f);
                // Acceleration mode ignores mass, so every part gets the same push and light and
                // heavy parts move together.
                body.AddForce(acceleration, ForceMode.Acceleration);
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"Tsunami push failed: {exception.Message}");
        }
    }

    public string FromCompass => World.Compass(Mathf.Atan2(-Direction.x, -Direction.z) * Mathf.Rad2Deg);

    public void Dissipate()
    {
        // Only the first call sets the time, so repeated calls don't restart the fade.
        if (_endTime < 0f) _endTime = Time.time;
    }

    public bool Dissipating => _endTime >= 0f;

    public string Status()
    {
        if (_endTime >= 0f) return "Dissipating";
        var ahead = Vector3.Dot(World.PlayerPosition - Position, Direction);
        if (ahead > 0f)
        {
            // The Max keeps a zero speed from dividing by zero. For example, 125 s prints as 2:05.
            var seconds = Mathf.RoundToInt(ahead / Mathf.Max(_speed, 1f));
            return $"From the {FromCompass}, {ahead / 1000f:F1} km away, {Strength:F0} m, here in {seconds / 60}:{seconds % 60:00}";
        }
        return $"Passed, {-ahead / 1000f:F1} km beyond you";
    }

    private void SwitchToVisualOnly()
    {
        Plugin.Log.LogInfo("Another player joined: the tsunami is now a visual wave only (it no longer moves boats or floating objects).");
        try
        {
            // The object is taken before cleanup so that the filter and renderer are destroyed
            // with it.
            var inputObject = _inputRenderer != null ? _inputRenderer.gameObject : null;
            CleanupCrest();
            Fx.Destroy(inputObject);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"Tsunami Crest cleanup: {exception.Message}");
        }
        _inputRenderer = null;
        Fx.Destroy(_material);
        Fx.Destroy(_texture);
        Fx.Destroy(_mesh);
        _material = null;
        _texture = null;
        _mesh = null;
        UsingCrest = false;
        VisualOnly = true;
        // The fallback is built under the same root, which keeps its position and rotation.
        if (_root != null) BuildFallback();
    }

    private void CleanupCrest()
    {
        if (_inputRenderer != null) _inputRenderer.enabled = false;
        if (_input != null)
        {
            _input.enabled = false;
            Fx.Destroy(_input);
            _input = null;
        }
    }

    public void Destroy()
    {
        try
        {
            CleanupCrest();
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"Tsunami cleanup: {exception.Message}");
        }
        Fx.Destroy(_root);
        Fx.Destroy(_material);
        Fx.Destroy(_texture);
        Fx.Destroy(_mesh);
        _root = null;
        Finished = true;
    }
}
