// Rule tests for the events: terrain snow and its melt, wheel grip, the tsunami, the hurricane's zones
// and the tornado's damage, on the start's flight with the event classes driven directly.
using System;
using System.Linq;
using System.Reflection;
using Assets.Scripts.Multiplayer;
using ExtremeWeather.Example;
using JBooth.MicroSplat;
using UnityEngine;
using WaveHarmonic.Crest;
using Xunit;

namespace ExtremeWeather.Tests;

public class EventRuleTests
{
    // The terrain's snow window and the global one, as "x y z w".
    private static string Window(Vector4 v) => $"{v.x:F0} {v.y:F0} {v.z:F2} {v.w:F0}";

    private static object Asked(Type type, string field) =>
        type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    [Fact]
    public void SnowCreepsDownToTheLineOnTheTerrainAndItsKeywordedGlobalThenMeltsBackToTheTerrainsOwn()
    {
        var h = Flight.Fresh();
        var m = h.TerrainMaterial;
        Plugin.SnowLine.Value = 500f;
        Plugin.SnowAmount.Value = 0.8f;
        Plugin.SnowFlurries.Value = false;
        var snow = new Snow();
        snow.Start();
        // A quarter of the 8 build-up minutes: the amount eases from the terrain's 0.2 towards 0.8
        // (smoothstep 0.156), the window moves a quarter of the way from (2500, 200, 0.6) to the
        // line less the 40 m fade band (460, 40, 0.5).
        snow.Update(120f);
        Assert.Equal(0.294f, m.GetFloat("_SnowAmount"), 3);
        Assert.Equal("1990 160 0.58 0", Window(m.GetVector("_SnowHeightAngleRange")));
        Assert.Equal(1990f, snow.CurrentSnowLine, 1);
        // The keywords ask for the global level only; the global window is left alone.
        Assert.Equal(0.125f, Shader.GetGlobalFloat("_Global_SnowLevel"), 3);
        Assert.Equal("2500 200 0.60 0", Window(Shader.GetGlobalVector("_Global_SnowMinMaxHeight")));
        snow.Update(360f);
        Assert.Equal("460 40 0.50 0", Window(m.GetVector("_SnowHeightAngleRange")));

        snow.Stop();
        snow.Update(120f); // half of the 4 melt minutes
        Assert.Equal(0.5f, snow.Progress, 3);
        Assert.Equal("1480 120 0.55 0", Window(m.GetVector("_SnowHeightAngleRange")));
        snow.Update(120f);
        Assert.Equal(0.2f, m.GetFloat("_SnowAmount"), 3);
        Assert.Equal("2500 200 0.60 0", Window(m.GetVector("_SnowHeightAngleRange")));
        Assert.Equal(0f, Shader.GetGlobalFloat("_Global_SnowLevel"));
        Assert.False(snow.Active);
    }

    [Fact]
    public void BlizzardSnowBuildsTwiceAsFastAndShutdownRestoresAllOrOnlyTheGlobalsOnUnload()
    {
        var h = Flight.Fresh();
        var m = h.TerrainMaterial;
        var keywords = h.Scene.GetComponentInChildren<MicroSplatTerrain>().keywordSO.keywords;
        keywords.Remove("_USEGLOBALSNOWLEVEL");
        keywords.Add("_USEGLOBALSNOWHEIGHT");
        Shader.SetGlobalVector("_Global_SnowMinMaxHeight", new Vector4(3000f, 200f, 0.6f, 0f));
        var snow = new Snow();
        snow.Start();
        snow.Stop();
        snow.BlizzardFalling = true;
        snow.Update(120f);
        // 2 × 120 s of the 8 minutes, not melting although it no longer snows.
        Assert.Equal(0.5f, snow.Progress, 3);
        // The global window now draws the snow (down to sea level less 40 m) and names the line.
        Assert.Equal("1480 120 0.55 0", Window(Shader.GetGlobalVector("_Global_SnowMinMaxHeight")));
        Assert.Equal(1480f, snow.CurrentSnowLine, 1);
        Assert.Equal(0f, Shader.GetGlobalFloat("_Global_SnowLevel"));
        snow.Shutdown(false);
        Assert.Equal(0.2f, m.GetFloat("_SnowAmount"), 3);
        Assert.Equal("2500 200 0.60 0", Window(m.GetVector("_SnowHeightAngleRange")));
        Assert.Equal("3000 200 0.60 0", Window(Shader.GetGlobalVector("_Global_SnowMinMaxHeight")));

        // Unloading: the process-wide globals go back, the terrain going away keeps its snow.
        snow.Start();
        snow.Update(240f);
        snow.Shutdown(true);
        Assert.Equal("3000 200 0.60 0", Window(Shader.GetGlobalVector("_Global_SnowMinMaxHeight")));
        Assert.Equal("1230 120 0.55 0", Window(m.GetVector("_SnowHeightAngleRange")));
        Assert.Equal(0f, snow.Progress);
    }

    [Fact]
    public void TractionScalesBothWheelKindsOfTheOwnCraftAndHandsBackOnlyItsOwnWrites()
    {
        var h = Flight.Fresh();
        h.Wheel.LateralFrictionGrip = 1.2f;
        h.OldWheel._frictionOffroad = 0.8f;
        string Grip() => $"{h.Wheel.LongitudinalFrictionGrip:F2} {h.Wheel.LateralFrictionGrip:F2} "
            + $"{h.OldWheel._frictionNormal:F2} {h.OldWheel._frictionOffroad:F2}";
        Traction.Apply(0.5f);
        Assert.Equal("0.50 0.60 0.50 0.40", Grip());
        // The game sets a grip mid-storm: that is the new base, and our own writes are not compounded.
        h.Wheel.LongitudinalFrictionGrip = 2f;
        Traction.Apply(0.5f);
        Assert.Equal("1.00 0.60 0.50 0.40", Grip());
        // Restore hands back the base where the value is still ours, and leaves the game's own.
        h.OldWheel._frictionNormal = 0.9f;
        Traction.Restore();
        Assert.Equal("2.00 1.20 0.90 0.80", Grip());
        // Forget writes nothing.
        Traction.Apply(0.5f);
        Traction.Forget();
        Assert.Equal("1.00 0.60 0.45 0.40", Grip());
        Assert.Equal(0, Traction.WheelCount);
        h.Craft.RemoteAircraft = true;
        Traction.Apply(0.5f);
        Assert.Equal("1.00 0.60 0.45 0.40", Grip());
    }

    [Fact]
    public void TsunamiComesFromTheSetPointOrTheSeaOnCrestOrTheFallbackOrAsAVisualOnly()
    {
        var h = Flight.Fresh();
        Plugin.TsunamiFrom.Value = TsunamiOrigin.East;
        var wave = Tsunami.Spawn();
        Assert.Equal("east", wave.FromCompass);
        Assert.Equal(20000f, wave.Position.x - h.Craft.GlobalPosition.x, 0);
        Assert.True(wave.UsingCrest);
        wave.Destroy();

        // The sea lies west: an automatic wave starts out at sea and runs inland.
        Plugin.TsunamiFrom.Value = TsunamiOrigin.Auto;
        WaterRenderer.Instance.enabled = false;
        wave = Tsunami.Spawn();
        Assert.True(wave.Direction.x > 0.5f && !World.IsLand(wave.Position.x, wave.Position.z));
        Assert.False(wave.UsingCrest || wave.VisualOnly);
        wave.Destroy();

        WaterRenderer.Instance.enabled = true;
        h.Network.RemotePlayers.Add(new NetworkPlayer());
        h.Frame();
        wave = Tsunami.Spawn();
        Assert.True(wave.VisualOnly && !wave.UsingCrest);
        wave.Destroy();
    }

    [Fact]
    public void TsunamiRisesInItsProfileCarriesTheCraftOnlyUnderItsSurfaceAndPasses()
    {
        var h = Flight.Fresh();
        var home = h.Craft.GlobalPosition;
        Plugin.TsunamiFrom.Value = TsunamiOrigin.East;
        var wave = Tsunami.Spawn();
        wave.Update(25f); // 2 km at 80 m/s: full height
        float Surface(float along, float across = 0f) => wave.SurfaceAt(
            wave.Position + wave.Direction * along + Vector3.Cross(Vector3.up, wave.Direction) * across, out _);
        // 60 m at the crest, the sea drawn back ahead of it, a long back and a short face, nothing
        // at the ends of the 30 km crest.
        Assert.InRange(Surface(0f), 59f, 60f);
        Assert.True(Surface(750f) < -4f);
        Assert.True(Surface(-500f) > 40f && Surface(500f) < 5f);
        Assert.Equal(0f, Surface(0f, 15000f));

        Vector3 Carried(float along, float height)
        {
            h.Craft.GlobalPosition = wave.Position + wave.Direction * along + Vector3.up * height;
            h.Body.linearVelocity = Vector3.zero;
            wave.FixedUpdate(Host.FrameTime);
            return h.Body.linearVelocity;
        }
        // Under the crest: pushed along at the 12 m/s² cap; Crest's water lifts it, not the push.
        var v = Carried(0f, 30f);
        Assert.Equal(12f * Host.FrameTime, Vector3.Dot(v, wave.Direction), 3);
        Assert.Equal(0f, v.y);
        Assert.Equal(Vector3.zero, Carried(0f, 65f));
        Assert.Equal(Vector3.zero, Carried(750f, -10f));
        h.Network.RemotePlayers.Add(new NetworkPlayer());
        h.Frame();
        wave.Update(0f);
        Assert.True(wave.VisualOnly && !wave.UsingCrest);
        Assert.True(Carried(0f, 30f).y > 0f);

        h.Craft.GlobalPosition = home;
        wave.Update(18000f / 80f + 12.5f);
        Assert.Equal("Passed, 1.0 km beyond you", wave.Status());
        wave.Update(100f);
        Assert.Equal("Dissipating", wave.Status());
        wave.Destroy();
    }

    [Fact]
    public void HurricaneZonesWeatherAndFogFollowTheDistanceToTheEye()
    {
        var h = Flight.Fresh();
        var storm = Hurricane.Spawn();
        string At(float km)
        {
            h.Craft.GlobalPosition = storm.Center + new Vector3(km * 1000f, 0f, 0f);
            Atmosphere.Step(0f); // clears the last fog request
            storm.Update(0f);
            return $"{storm.Zone()}, {(float)Asked(typeof(WeatherControl), "_hurricaneRequest"):F2}, "
                + $"{(float)Asked(typeof(Atmosphere), "_fogRequest"):F2}";
        }
        // Eye 6 km, radius 60 km: the eye to 4.8 km, the eye wall to 10.8 km, full strength held out
        // to 36 km, then easing to the edge.
        Assert.Equal("You are in the eye, 0.90, 0.00", At(4.5f));
        Assert.Equal("You are in the eye wall, 3.00, 0.30", At(5f));
        Assert.Equal("You are in the rain bands, 3.00, 0.16", At(11f));
        Assert.Equal("You are in the rain bands, 2.65, 0.08", At(48f));
        Assert.Equal("You are outside the storm, 2.20, 0.05", At(62f));
        // Shared with other players: one steady storm for everyone.
        Plugin.ShareWeather.Value = true;
        h.Network.RemotePlayers.Add(new NetworkPlayer());
        h.Frame();
        Assert.Equal("You are in the eye, 2.60, 0.00", At(2f));
        storm.Destroy();
    }

    [Fact]
    public void TornadoDamagesTheOwnCraftsPartsOnlyInsideTheCoreAndOnlyWhenSetTo()
    {
        var h = Flight.Fresh();
        Plugin.TornadoSpeed.Value = 0f;
        h.Body.linearVelocity = Vector3.zero;
        var tornado = Tornado.Spawn();
        float Damage(float off, float up = 50f)
        {
            h.Craft.GlobalPosition = tornado.Base + new Vector3(off, up, 0f);
            float before = h.Parts.Sum(p => p.Health);
            for (int i = 0; i < 50; i++) { h.Frame(); tornado.Update(Host.FrameTime); }
            return before - h.Parts.Sum(p => p.Health);
        }
        // The 200 m core reaches 1.2 radii (240 m), hitting harder towards the centre.
        float centre = Damage(0f), edge = Damage(200f);
        Assert.True(centre > 3f * edge && edge > 0f);
        Assert.Equal(0f, Damage(250f));
        Assert.Equal(0f, Damage(0f, tornado.Top + 10f));
        h.Craft.RemoteAircraft = true;
        Assert.Equal(0f, Damage(0f));
        h.Craft.RemoteAircraft = false;
        Plugin.TornadoDamage.Value = false;
        Assert.Equal(0f, Damage(0f));
        tornado.Destroy();
    }
}
