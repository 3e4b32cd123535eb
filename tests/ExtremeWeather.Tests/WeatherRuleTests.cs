// The rules the weather rests on: the wind fields' shapes, taking over and handing back the game's
// weather (alone and with other players), and fog and storm light over the game's environment.
using System.Linq;
using Assets.Scripts.Environment.Wind;
using Assets.Scripts.Multiplayer;
using UnityEngine;
using Xunit;

namespace ExtremeWeather.Tests;

public class WeatherRuleTests
{
    // Mean counter-clockwise swirl on a ring around the origin, 100 m above the sea.
    private static float Swirl(System.Func<Vector3, Vector3> wind, float r)
    {
        float sum = 0f;
        for (int i = 0; i < 72; i++)
        {
            float a = i * 5f * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
            Vector3 w = wind(new Vector3(r * c, 100f, r * s));
            sum += -s * w.x + c * w.z;
        }
        return sum / 72f;
    }

    [Fact]
    public void WindFieldsSwirlPeakAndDieOutWhereStatedAndBlizzardGustsStayInTheirBand()
    {
        WindField.HurricaneCenter = Vector3.zero;
        (WindField.HurricaneMaxWind, WindField.HurricaneEye, WindField.HurricaneRadius) = (55f, 6000f, 60000f);
        // A calm eye, the peak on the eye wall, half of it at four eyes out, nothing past the radius.
        Assert.InRange(Swirl(WindField.Hurricane, 1000f), 0f, 3f);
        Assert.InRange(Swirl(WindField.Hurricane, 3000f), 10f, 18f);
        Assert.InRange(Swirl(WindField.Hurricane, 6000f), 51f, 59f);
        Assert.InRange(Swirl(WindField.Hurricane, 24000f), 25f, 30f);
        Assert.InRange(Swirl(WindField.Hurricane, 59000f), 0f, 0.5f);
        Assert.Equal(Vector3.zero, WindField.Hurricane(new Vector3(0f, 0f, 60100f)));

        WindField.TornadoBase = Vector3.zero;
        (WindField.TornadoMaxWind, WindField.TornadoCore, WindField.TornadoReach, WindField.TornadoTop) = (80f, 200f, 1500f, 1500f);
        // 0.85..1.15 is the tornado's flicker.
        Assert.InRange(Swirl(WindField.Tornado, 200f), 68f, 92f);
        Assert.InRange(Swirl(WindField.Tornado, 100f), 34f, 46f);
        Assert.InRange(Swirl(WindField.Tornado, 800f), 23f, 33f);
        Assert.True(WindField.Tornado(new Vector3(200f, 50f, 0f)).x < -20f, "inflow near the ground");
        Assert.Equal(Vector3.zero, WindField.Tornado(new Vector3(1501f, 100f, 0f)));
        Assert.Equal(Vector3.zero, WindField.Tornado(new Vector3(200f, 3600f, 0f)));

        (WindField.BlizzardSpeed, WindField.BlizzardDir, WindField.BlizzardSeed) = (20f, new Vector3(0.6f, 0f, 0.8f), 3f);
        var gusts = Enumerable.Range(0, 1600).Select(i => WindField.Blizzard(new Vector3(i / 40 * 97f, 100f, i % 40 * 83f))).ToList();
        var speeds = gusts.Select(g => new Vector2(g.x, g.z).magnitude).ToList();
        // "Roughly 0.55-1.45 times the set speed": the jitter on top of the gusts takes about 1% past it.
        Assert.True(speeds.Count(s => s < 11f || s > 29f) < 40);
        Assert.InRange(speeds.Average(), 19f, 21f);
        Assert.All(gusts, g => Assert.True(Vector3.Dot(new Vector3(g.x, 0f, g.z).normalized, WindField.BlizzardDir) > Mathf.Cos(0.25f)));

        WindField.TornadoOn = WindField.HurricaneOn = WindField.BlizzardOn = true;
        var at = new Vector3(3000f, 100f, 0f);
        Assert.Equal(WindField.Tornado(at) + WindField.Hurricane(at) + WindField.Blizzard(at), WindField.Evaluate(at));
        WindField.Clear();
        Assert.False(WindField.Active);
        Assert.Equal(Vector3.zero, WindField.Evaluate(at));
    }

    [Fact]
    public void WeatherGoesToTheStrongestRequestAndIsHandedBackWithRandomWeatherAndTurbulence()
    {
        var h = Flight.Fresh();
        var wind = WindQueryManager.Instance;
        // The blizzard (2.15) asks before the snow (1.9) each frame.
        h.Press("Start Blizzard");
        h.Press("Start Snow");
        h.Wait(8f);
        Assert.Equal(2.15f, h.Environment.WeatherValue);
        Assert.False(h.Environment.DynamicWeatherEnabled);
        Assert.True(wind.EnableTurbulence);
        Assert.Equal("Overcast", Flight.Row("Weather"));

        h.Press("Stop Blizzard");
        h.Wait(1.2f);
        Assert.False(wind.EnableTurbulence);
        Assert.Equal(1.9f, h.Environment.WeatherValue);

        h.Press("Stop Snow");
        h.Frame();
        Assert.Equal("Clearing to Few Clouds", Flight.Row("Weather"));
        // 1.9 back to 0.5 at 0.25 a second.
        h.Wait(5.7f);
        Assert.Equal(0.5f, h.Environment.WeatherValue);
        Assert.True(h.Environment.DynamicWeatherEnabled);
        Assert.Null(Flight.Row("Weather"));
        Assert.True(Flight.Logged("Weather handed back (0.50)."));
    }

    [Fact]
    public void OtherPlayersHoldTheWeatherBackUnlessSharedAndASharedHurricaneIsAFixedStorm()
    {
        var h = Flight.Fresh();
        h.Network.RemotePlayers.Add(new NetworkPlayer());
        h.Press("Start Tornado");
        h.Wait(1f);
        Assert.Equal(0.5f, h.Environment.WeatherValue);
        Assert.False(WindQueryManager.Instance.EnableTurbulence);
        Assert.StartsWith("Not changed: other players are connected", Flight.Row("Weather"));

        // Shared, the hurricane's fixed 2.6 beats the tornado's 2.85 and the 2.85 or so it would ask
        // for 30 km out.
        Plugin.ShareWeather.Value = true;
        h.Press("Start Hurricane");
        h.Wait(10f);
        Assert.Equal(2.6f, h.Environment.WeatherValue);
        Assert.True(WindQueryManager.Instance.EnableTurbulence);

        // Sharing switched off mid-storm puts everything back at once.
        Plugin.ShareWeather.Value = false;
        h.Frame();
        Assert.Equal(0.5f, h.Environment.WeatherValue);
        Assert.True(h.Environment.DynamicWeatherEnabled);
        Assert.False(WindQueryManager.Instance.EnableTurbulence);
    }

    [Fact]
    public void FogBlendsTheGamesFogTowardHeavyFogOrBuiltInValuesWithoutThePreset()
    {
        var h = Flight.Fresh();
        var fog = h.Weather.fogOverride;
        Atmosphere.InsideFog = 0.5f;
        h.Frame();
        // Halfway from the clear sky's 0.01 and 8000 m to the preset's 0.6 and 300 m.
        Assert.Equal(0.305f, fog.fogDensity, 4);
        Assert.Equal(4150f, fog.unityFogEndDistance, 1);

        Atmosphere.InsideFog = 0f;
        h = Flight.Fresh();
        fog = h.Weather.fogOverride;
        Enviro.EnviroManager.instance.Weather.Settings.weatherTypes.RemoveAll(w => w.name == "HeavyFog");
        Atmosphere.InsideFog = 0.5f;
        h.Frame();
        Assert.Equal(0.03f, fog.fogDensity, 4);
        Assert.Equal(4750f, fog.unityFogEndDistance, 1);
        Assert.True(Flight.Logged("no HeavyFog weather preset found"));
        Atmosphere.Reset();
    }

    [Fact]
    public void StormLightDimsTheSunAndUnloadingHandsWeatherAndLightBack()
    {
        var h = Flight.Fresh();
        var sun = h.Environment.Light;
        h.Press("Start Tornado");
        h.Wait(2f);
        // Two seconds of tint at 0.15 a second: 0.3 of the way to 70% light.
        Assert.Equal(0.91f, sun.intensity, 2);
        Assert.True(sun.color.b > sun.color.r);
        Assert.Equal(1f, h.Environment.WeatherValue, 2);

        h.Environment.OnLevelUnloaded();
        Assert.Equal(0.5f, h.Environment.WeatherValue);
        Assert.True(h.Environment.DynamicWeatherEnabled);
        h.Leave();
        Assert.Equal(1f, sun.intensity);
        Assert.Equal(Color.white, sun.color);
        Assert.Equal(Color.white, Fx.StormTint);
    }
}
