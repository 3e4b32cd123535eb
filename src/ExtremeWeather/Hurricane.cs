using UnityEngine;

namespace ExtremeWeather;

/// <summary>
/// A hurricane: a spiral storm that forms over the water near the player and pushes everything within it.
///
/// It seeds at sea level in the most open water around the player, heads roughly toward the player and drifts
/// slowly, curving back toward the player whenever it has wandered too far away. While it runs it drives the wind
/// field (eye, radius, maximum wind), requests storm weather and fog by the player's distance from the eye, and
/// shows spiral cloud bands, rain shafts and an eye wall ("HurricaneVisuals"). When stopped it fades out and
/// reports "Finished" after a while.
/// </summary>
internal class Hurricane
{
    /// <summary>Current storm centre (world space), used by the HUD and by wind/field code.</summary>
    public Vector3 Center { get; private set; }

    /// <summary>Weather severity requested while the weather is shared with other players.</summary>
    private const float SharedStormWeather = 2.6f;

    /// <summary>
    /// Atan2(x, z) and sin/cos in Update share this convention: 0 points to +z, 90 to +x.
    /// </summary>
    private float _heading; // compass degrees (0 = north)
    /// <summary>
    /// -1 means running. Time.time is never negative, so any Stop makes this true.
    /// </summary>
    public bool Stopping => _stopTime >= 0f;
    public bool Finished => Stopping && Time.time - _stopTime > 15f;
    public static Hurricane Spawn()
    {
        var h = new Hurricane();
        // Open water near the player, searched around the player's heading; dropped at sea level.
        var player = World.PlayerPosition;
        var r = Plugin.HurricaneSpawnKm.Value * 1000f;
        var dir = World.MostWaterDirection(player, r, World.PlayerHeading());
        var at = player + dir * r;
        at.y = World.SeaLevel;
        h.Center = at;
        var toward = player - at;
        // It uses the same compass convention as the Sin/Cos step in Update.
        h._heading = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg + Random.Range(-12f, 12f); // roughly toward the player
        h.Build();
        Plugin.Log.LogInfo($"Hurricane spawned {World.Describe(at)} (over water: {!World.IsLand(at.x, at.z)}), heading {World.Compass(h._heading)}.");
        return h;
    }

    /// <summary>Start the run-down: the wind field switches off at once and the visuals fade out; "Finished" reads true 15 s later.</summary>
    public void Stop()
    {
        // A second Stop keeps the first stop time, so the 15 s countdown never restarts.
        if (_stopTime < 0f)
        {
            _stopTime = Time.time;
            WindField.HurricaneOn = false;
        }
    }

    public void Update(float dt)
    {
        if (!Stopping)
        {
            // The heading drifts 1° every 30 s, which bends the track slowly clockwise.
            _heading += dt / 30f;
            var rad = _heading * Mathf.Deg2Rad;
            Center += new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad)) * Plugin.HurricaneSpeed.Value * dt;
            Center = new Vector3(Center.x, World.SeaLevel, Center.z); // sea level, as at spawn ("Spawn")
            // Wander: if it's gone far from you, curve back toward you.
            var toPlayer = World.PlayerPosition - Center;
            toPlayer.y = 0f;
            // The return threshold is 1.2 × the radius setting. A 100 km radius, for example,
            // starts curving back beyond 120 km, at up to 3° per second.
            if (toPlayer.magnitude > Plugin.HurricaneRadiusKm.Value * 1000f * 1.2f)
            {
                _heading = Mathf.MoveTowardsAngle(_heading, Mathf.Atan2(toPlayer.x, toPlayer.z) * Mathf.Rad2Deg, 3f * dt);
            }

            WindField.HurricaneCenter = Center;
            WindField.HurricaneMaxWind = Plugin.HurricaneWind.Value;
            WindField.HurricaneEye = Plugin.HurricaneEyeKm.Value * 1000f;
            // The radius is never less than twice the eye. Build uses the same formula, and
            // ArmPoint relies on the radius exceeding 1.7 × the eye.
            WindField.HurricaneRadius = Mathf.Max(Plugin.HurricaneRadiusKm.Value, Plugin.HurricaneEyeKm.Value * 2f) * 1000f;
            WindField.HurricaneOn = true;
            if (Plugin.HurricaneWeather.Value)
            {
                // Shared weather uses a fixed severity, independent of this player's distance.
                WeatherControl.RequestHurricane(WeatherControl.SharingWithOthers ? SharedStormWeather : WeatherAtPlayer());
                Atmosphere.RequestFog(FogAtPlayer());
            }
            // Turbulence is requested on every running frame, even when HurricaneWeather is off.
            WeatherControl.RequestTurbulence();
        }

        // While stopping, only the visuals update, and the wind field is no longer refreshed.
        UpdateVisuals(dt);
    }

    private float PlayerDistance => World.Flat(World.PlayerPosition - Center);

    /// <summary>Rain/cloud severity (0..3) at the player: calmer inside the eye, full at the eye wall, then tapering outward.</summary>
    private float WeatherAtPlayer()
    {
        var d = PlayerDistance;
        var eye = Plugin.HurricaneEyeKm.Value * 1000f;
        var R = WindField.HurricaneRadius;
        // The 0.8 and 1.8 × eye bands are repeated in FogAtPlayer and Zone. Keep them in step.
        if (d < eye * 0.8f) return 0.9f; // the eye is calmer
        if (d < eye * 1.8f) return 3f; // the eye wall: full strength
        // With an eye of 20 km and R of 100 km: o = 60 km, so 36–60 km eases from 3 to 2.8, 60–100
        // km from 2.8 to 2.5, and it drops to 2.2 beyond.
        var o = Mathf.Max(R * 0.6f, eye * 2f); // hold near full strength out toward here before fading away
        if (d < o) return Mathf.Lerp(3f, 2.8f, (d - eye * 1.8f) / (o - eye * 1.8f));
        // o can equal R when R is exactly twice the eye. The Max keeps that from dividing by zero.
        if (d < R) return Mathf.Lerp(2.8f, 2.5f, (d - o) / Mathf.Max(R - o, 1f));
        return 2.2f;
    }

    /// <summary>Distance fog (0..1) at the player: none in the eye, most in the eye wall, then thinning toward the outer edge.</summary>
    private float FogAtPlayer()
    {
        var d = PlayerDistance;
        var eye = Plugin.HurricaneEyeKm.Value * 1000f;
        if (d < eye * 0.8f) return 0f;
        if (d < eye * 1.8f) return 0.3f; // the eye wall
        // The fraction runs from the centre, not the wall. With an eye of 20 km and R of 100 km,
        // 36 km already gives about 0.13, and beyond R it clamps at 0.05.
        return Mathf.Lerp(0.18f, 0.05f, d / Mathf.Max(WindField.HurricaneRadius, 1f));
    }

    public string Zone()
    {
        var d = PlayerDistance;
        var eye = Plugin.HurricaneEyeKm.Value * 1000f;
        if (d < eye * 0.8f) return "You are in the eye";
        if (d < eye * 1.8f) return "You are in the eye wall";
        if (d < WindField.HurricaneRadius) return "You are in the rain bands";
        return "You are outside the storm";
    }

    public string Status() =>
        Stopping ? "Weakening" : $"Centre {World.Describe(Center)}, moving {World.Compass(_heading)}";

    // --- Visuals -----------------------------------------------------------------------------
    private HurricaneVisuals? _fx;

    /// <summary>Visual fade, 0..1: ramps up to 1 while running and back down to 0 once stopping ("Stop").</summary>
    private float _visibility;
    private float _stopTime = -1f;

    private void Build()
    {
        if (!Plugin.HurricaneClouds.Value)
        {
            return;
        }

        try
        {
            var cloudBase = 1500f;
            try
            {
                cloudBase = World.Scene.Environment.CloudBottomHeight;
            }
            catch (System.Exception)
            {
                // keep the default cloud base
            }
            _fx = new HurricaneVisuals(Plugin.HurricaneEyeKm.Value * 1000f, Mathf.Max(Plugin.HurricaneRadiusKm.Value, Plugin.HurricaneEyeKm.Value * 2f) * 1000f,
                cloudBase - World.SeaLevel);
            var cam = World.MainCamera;
            if (cam != null)
            {
                Plugin.Log.LogInfo($"Camera far clip: {cam.farClipPlane:F0} m (storm structure beyond it isn't drawn).");
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Hurricane visuals failed: {ex}");
            // If building fails, the storm runs on without visuals.
            _fx?.Destroy();
            _fx = null;
        }
    }

    private void UpdateVisuals(float dt)
    {
        // The fade takes 12 s from full to zero, which finishes before Finished reads true at 15
        // s.
        _visibility = Mathf.MoveTowards(_visibility, Stopping ? 0f : 1f, dt / 12f);
        if (_fx == null)
        {
            return;
        }

        try
        {
            _fx.Update(Center, _visibility, PlayerDistance, Stopping, dt);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Hurricane visuals update failed: {ex}");
            // After one failure, the visuals are dropped for the rest of this storm.
            _fx.Destroy(); _fx = null;
        }
    }

    public void Destroy()
    {
        // This does not set the stop time, so Stopping and Finished stay as they were.
        WindField.HurricaneOn = false;
        _fx?.Destroy();
        _fx = null;
    }
}

/// <summary>
/// How this storm shows up: three particle layers that follow the storm centre and slowly turn — broad band clouds
/// along logarithmic spiral arms, vertical rain shafts along the same arms, and a tall eye wall ringing the eye.
/// Each layer is filled at once, then topped up a few particles per frame while the storm runs.
/// </summary>
internal class HurricaneVisuals
{
    /// <summary>How many spiral arms the band has.</summary>
    private const int Arms = 4;
    /// <summary>Logarithmic spiral coefficient: how tightly each arm coils.</summary>
    private const float SpiralB = 0.3f;
    /// <summary>Highest point the eye wall's puffs reach.</summary>
    private const float WallTop = 10000f;

    private readonly float _eye; // metres
    private readonly float _radius; // metres
    private readonly float _cloudBase; // metres above sea level
    private readonly GameObject _root;
    private readonly Transform _spin;
    // One material per layer; "Fx.SetColor" sets each layer's colour and alpha every frame.
    private readonly Material? _scudMat, _rainMat, _wallMat;
    private readonly ParticleSystem? _scud, _rain, _wall;
    private readonly int _scudTarget;
    private readonly int _rainTarget;
    private readonly int _wallTarget;
    private readonly System.Action<ParticleSystem.EmitParams, ParticleSystem> _emitScud;
    private readonly System.Action<ParticleSystem.EmitParams, ParticleSystem> _emitRain;
    private readonly System.Action<ParticleSystem.EmitParams, ParticleSystem> _emitWall;
    private readonly System.Collections.Generic.List<Object> _owned = new();

    public HurricaneVisuals(float eye, float radius, float cloudBase)
    {
        _eye = eye;
        _radius = radius;
        _cloudBase = Mathf.Clamp(cloudBase, 700f, 2500f);
        // The delegates are made once, so the per-frame top-ups don't allocate a new delegate on
        // each call.
        _emitScud = EmitScud;
        _emitRain = EmitRain;
        _emitWall = EmitWall;
        _root = new GameObject("ExtremeWeather Hurricane");
        _owned.Add(_root);
        _spin = new GameObject("Structure").transform;
        _spin.SetParent(_root.transform, worldPositionStays: false);

        _scudMat = Own(Fx.Transparent(Fx.CloudPuff, Color.white, false, false));
        _rainMat = Own(Fx.Transparent(Fx.RainShaft, Color.white, false, false));
        _wallMat = Own(Fx.Transparent(Fx.CloudPuff, Color.white, false, false));
        // Only this material is checked. On this early return the systems stay null and the
        // targets stay 0, and Update returns before touching the materials.
        if (_scudMat == null)
        {
            Plugin.Log.LogWarning("No particle shader found; hurricane has no cloud visuals.");
            return;
        }

        Fx.CameraFade(_scudMat, 150f, 1200f);
        Fx.CameraFade(_rainMat, 100f, 900f);
        Fx.CameraFade(_wallMat, 300f, 2000f);

        const int ScudCount = 900;
        _scudTarget = ScudCount;
        _rainTarget = 320;
        _wallTarget = 460;
        _scud = MakeSystem("Band Clouds", _scudMat, _scudTarget, 80f, 140f, false);
        _rain = MakeSystem("Rain Shafts", _rainMat, _rainTarget, 50f, 90f, true);
        _wall = MakeSystem("Eye Wall", _wallMat, _wallTarget, 90f, 150f, false);
        Emit(_scud, _scudTarget, _emitScud);
        Emit(_rain, _rainTarget, _emitRain);
        Emit(_wall, _wallTarget, _emitWall);
    }

    private T Own<T>(T o) where T : Object
    {
        if (o != null)
        {
            _owned.Add(o);
        }

        return o;
    }

    private ParticleSystem MakeSystem(string name, Material material, int max, float minLife, float maxLife, bool vertical)
    {
        // 50 particles of headroom above the target.
        var ps = Fx.NewParticles(name, _spin, material, max + 50, localSpace: true);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(minLife, maxLife);
        main.startSize3D = vertical;
        var emission = ps.emission;
        emission.rateOverTime = 0f; // burst mode: only our emissions count
        Fx.FadeInOut(ps, 1f, 0.2f, 0.25f);
        var renderer = ps.GetComponent<ParticleSystemRenderer>();
        // This size is a fraction of the viewport, so 20 leaves big puffs uncapped.
        renderer.maxParticleSize = 20f;
        if (vertical)
        {
            renderer.renderMode = ParticleSystemRenderMode.VerticalBillboard;
        }

        ps.Play();
        return ps;
    }

    private static void Emit(ParticleSystem? ps, int count, System.Action<ParticleSystem.EmitParams, ParticleSystem> emitOne)
    {
        if (ps == null)
        {
            return;
        }

        // EmitParams is a struct passed by value. Each emission starts from this default copy, so
        // settings never carry over between particles.
        var p = new ParticleSystem.EmitParams();
        for (var i = 0; i < count; i++)
        {
            emitOne(p, ps);
        }
    }

    /// <summary>A random point on one of the spiral arms: its radius, the horizontal direction across the arm, and
    /// the 0..1 fraction of the way from the arms' start out to the storm's radius. The arms are logarithmic spirals
    /// starting just outside the eye wall and widening outward like real hurricane bands.</summary>
    private Vector3 ArmPoint(out float r, out Vector3 side, out float f)
    {
        var lo = _eye * 1.7f; // all arms coil from just outside the eye wall
        // One of four starting angles: 0°, 90°, 180° or 270°.
        var a0 = Random.Range(0, Arms) * Mathf.PI * 2f / Arms;
        r = Random.Range(lo, _radius);
        // The angle is ln(r / lo) / 0.3. One full turn is reached at r ≈ 6.6 × lo.
        var coil = Mathf.Log(r / lo) / SpiralB; // how far round this arm's coil has turned at radius r
        var ang = a0 - coil;
        var point = new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
        // Tangent along the arm: dp/dr = (b*cos t + sin t, b*sin t - cos t).
        var tangent = new Vector3(SpiralB * Mathf.Cos(ang) + Mathf.Sin(ang), 0f, SpiralB * Mathf.Sin(ang) - Mathf.Cos(ang)).normalized;
        side = Vector3.Cross(Vector3.up, tangent); // horizontal, perpendicular to the arm
        // 0 at the arms' start, 1 at the storm's radius.
        f = (r - lo) / Mathf.Max(_radius - lo, 1f);
        return point;
    }

    /// <summary>Width of a band across its arm, wider farther out.</summary>
    private float BandWidth(float f) => Mathf.Lerp(3000f, 9000f, f);

    private void EmitScud(ParticleSystem.EmitParams p, ParticleSystem ps)
    {
        var point = ArmPoint(out _, out var side, out var f); // (local to the root, which follows the centre)
        point += side * (Random.Range(-0.5f, 0.5f) * BandWidth(f));
        point.y = _cloudBase + Random.Range(-350f, 150f);
        p.position = point;
        p.startSize = Random.Range(1800f, 3800f);
        p.rotation = Random.Range(0f, 360f);
        var shade = Random.Range(0.85f, 1.05f);
        p.startColor = new Color(shade, shade, shade, Random.Range(0.6f, 0.95f));
        ps.Emit(p, 1);
    }

    private void EmitRain(ParticleSystem.EmitParams p, ParticleSystem ps)
    {
        var point = ArmPoint(out _, out var side, out var f); // (local to the root, which follows the centre)
        point += side * (Random.Range(-0.35f, 0.35f) * BandWidth(f));
        var top = _cloudBase + 200f; // shafts reach from sea level up past the cloud base
        // A vertical billboard is centred on its position, so half the height puts the shaft's
        // foot at sea level.
        point.y = top * 0.5f;
        p.position = point;
        p.startSize3D = new Vector3(Random.Range(1200f, 2800f), top, 1f);
        p.rotation = 0f;
        p.startColor = new Color(1f, 1f, 1f, Random.Range(0.45f, 0.85f));
        ps.Emit(p, 1);
    }

    /// <summary>A puff of the eye wall: anywhere round the eye, from low down up to "WallTop", leaning a little outward with height.</summary>
    private void EmitWall(ParticleSystem.EmitParams p, ParticleSystem ps)
    {
        // f also sets the ring radius and the shade, so higher puffs lie farther out and look
        // brighter.
        float f = Random.value, height = Mathf.Lerp(300f, WallTop, f);
        // At f = 0, r is 0.95–1.35 × eye. At f = 1, it is 1.52–2.16 × eye.
        var r = _eye * Mathf.Lerp(1f, 1.6f, Mathf.Pow(f, 1.3f)) * Random.Range(0.95f, 1.35f);
        var angle = Random.Range(0f, Mathf.PI * 2f); // anywhere round the ring
        p.position = new Vector3(Mathf.Cos(angle) * r, height, Mathf.Sin(angle) * r);
        p.startSize = Random.Range(2500f, 4500f);
        p.rotation = Random.Range(0f, 360f);
        // Darker low down, brighter toward the top.
        var shade = Mathf.Lerp(0.75f, 1.1f, f) * Random.Range(0.92f, 1.05f);
        p.startColor = new Color(shade, shade, shade, 1f);
        ps.Emit(p, 1);
    }

    // Top a layer back up toward its target with a few emitted per frame.
    private static void TopUp(ParticleSystem? ps, int target, System.Action<ParticleSystem.EmitParams, ParticleSystem> emitOne)
    {
        if (ps == null)
        {
            return;
        }

        // At most 6 per frame. If the count is over target, need is negative and nothing is
        // emitted.
        var need = Mathf.Min(target - ps.particleCount, 6);
        if (need > 0)
        {
            Emit(ps, need, emitOne);
        }
    }

    public void Update(Vector3 centerAbsolute, float visibility, float playerDistance, bool stopping, float dt)
    {
        // Unity's == null also reads true once the root has been destroyed.
        if (_root == null)
        {
            return;
        }

        _root.transform.position = World.ToLocal(centerAbsolute);
        // A slow turn of the whole structure.
        _spin.Rotate(0f, -0.15f * dt, 0f, Space.Self);

        if (_scudMat == null)
        {
            return;
        }

        // The eye wall fades down as the player gets farther from the eye.
        var wallAlpha = Mathf.Lerp(1f, 0.15f, World.SmoothStep(_eye * 2.5f, _eye * 5f, playerDistance));
        Fx.SetColor(_scudMat, Fx.CloudShade(0.42f, 0.95f * visibility));
        Fx.SetColor(_rainMat, Fx.CloudShade(0.55f, 0.7f * visibility));
        Fx.SetColor(_wallMat, Fx.CloudShade(0.62f, wallAlpha * visibility));

        // Once stopping, nothing new is emitted. Existing particles live out their 50–150 s while
        // the colour fades.
        if (!stopping)
        {
            TopUp(_scud, _scudTarget, _emitScud);
            TopUp(_rain, _rainTarget, _emitRain);
            TopUp(_wall, _wallTarget, _emitWall);
        }
    }

    public void Destroy()
    {
        foreach (var o in _owned)
        {
            Fx.Destroy(o);
        }

        // Clearing the list makes a second Destroy do nothing.
        _owned.Clear();
    }
}
