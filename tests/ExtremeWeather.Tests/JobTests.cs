// One test for each job the plugin offers, run as the start runs it: menu buttons by label, host
// state set as the game sets it, frames, then what the job changes.
using System.Linq;
using System.Reflection;
using Assets.Scripts.Environment.Wind;
using Assets.Scripts.Multiplayer;
using Enviro;
using UnityEngine;
using Xunit;

namespace ExtremeWeather.Tests;

/// <summary>
/// Event reads a non-public instance field of Plugin by name through reflection and casts it to T.
/// If the field is renamed, GetField returns null and the call throws a NullReferenceException, so
/// the tornado and hurricane tests fail with it. Results are read by row label through Flight.Row,
/// which gives null for an absent row; the Weather check after Stop All relies on that.
/// </summary>
public class JobTests
{
    // The plugin's running event of that field.
    private static T Event<T>(Example.Host h, string field) =>
        (T)typeof(Plugin).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(h.Plugin);

    [Fact]
    public void SnowBuildsUpOnTheTerrainAndMeltsBackAfterStop()
    {
        var h = Flight.Fresh();
        // With a one-minute build-up and a half-minute melt, the 70 s wait below is past full
        // cover. The 5 s and 40 s waits after Stop land first inside the 30 s melt and then past
        // it.
        Plugin.SnowBuildUpMinutes.Value = 1f;
        Plugin.SnowMeltMinutes.Value = 0.5f;
        Assert.True(h.Press("Start Snow"));
        h.Wait(70f);
        Assert.StartsWith("Snowing (100 %), snow line 0 m", Flight.Row("Snow"));
        Assert.Equal(1f, h.TerrainMaterial.GetFloat("_SnowAmount"), 2);
        Assert.Equal(1f, Shader.GetGlobalFloat("_Global_SnowLevel"), 2);
        Assert.True(h.TerrainMaterial.GetVector("_SnowHeightAngleRange").x < 100f);
        Assert.True(h.Environment.WeatherValue > 1.5f);               // overcast while snowing
        Assert.True(h.Press("Stop Snow"));
        h.Wait(5f);
        Assert.StartsWith("Melting (", Flight.Row("Snow"));
        h.Wait(40f);
        Assert.False(Flight.HasRow("Snow"));
        // After the melt the terrain is expected to rest at a snow amount of 0.2 and a height
        // range of 2500, while the global snow level returns to exactly 0.
        Assert.Equal(0.2f, h.TerrainMaterial.GetFloat("_SnowAmount"), 3);
        Assert.Equal(2500f, h.TerrainMaterial.GetVector("_SnowHeightAngleRange").x, 1);
        Assert.Equal(0f, Shader.GetGlobalFloat("_Global_SnowLevel"));
    }

    [Fact]
    public void BlizzardBlowsCutsGripOnBothWheelKindsAndEasesOff()
    {
        var h = Flight.Fresh();
        Assert.True(h.Press("Start Blizzard"));
        h.Wait(30f);
        Assert.StartsWith("Raging, ", Flight.Row("Blizzard"));
        // Grip is cut to 70 % on both wheel kinds, the newer wheel's LateralFrictionGrip and the
        // older wheel's _frictionNormal, which is why the row counts 2 wheels.
        Assert.Equal("70 % on 2 wheel(s) of your craft", Flight.Row("Wheel grip"));
        Assert.Equal(0.7f, h.Wheel.LateralFrictionGrip, 3);
        Assert.Equal(0.7f, h.OldWheel._frictionNormal, 3);
        // Gusts keep the flat wind near an 18 m/s mean: the bounds are 18 × 0.55 = 9.9 and 18 ×
        // 1.45 = 26.1 m/s.
        Assert.InRange(World.Flat(WindField.Evaluate(World.PlayerPosition)), 18f * 0.55f, 18f * 1.45f);
        Assert.True(World.Flat(h.Craft.WindVelocity) > 9f);             // the craft feels it through the game's wind
        Assert.True(h.Weather.fogOverride.fogDensity > 0.05f);        // whiteout toward HeavyFog
        Assert.True(h.Press("Stop Blizzard"));
        h.Wait(60f);
        Assert.Equal("None", Flight.Row("Active events"));
        Assert.Equal(1f, h.Wheel.LateralFrictionGrip, 3);
        Assert.Equal(1f, h.OldWheel._frictionNormal, 3);
        // After the 60 s ease-off the field must be exactly zero, not just small.
        Assert.Equal(Vector3.zero, WindField.Evaluate(World.PlayerPosition));
    }

    [Fact]
    public void TornadoTouchesDownAheadOnLandAndDamagesTheCraftInItsCore()
    {
        var h = Flight.Fresh();
        Assert.True(h.Press("Start Tornado"));
        // The touch-down message row must be there right after the press, before any frame runs.
        Assert.True(Flight.HasRow("Tornado touched down 3.0 km north of you."));
        var tornado = Event<Tornado>(h, "_tornado");
        Assert.True(World.IsLand(tornado.Base.x, tornado.Base.z));
        // Zeroing the velocity keeps the craft where it is put for the 3 s wait, 30 m above the
        // tornado's base, in its core.
        h.Body.linearVelocity = Vector3.zero;
        h.Craft.GlobalPosition = tornado.Base + Vector3.up * 30f;
        h.Wait(3f);
        Assert.True(h.Parts.All(p => p.Health < 100f));
        // At 200 m east of the base, outside the core, a single frame must already give the craft
        // more than 40 m/s of flat wind.
        h.Craft.GlobalPosition = tornado.Base + new Vector3(200f, 30f, 0f);
        h.Frame();
        Assert.True(World.Flat(h.Craft.WindVelocity) > 40f);
        Assert.True(h.Press("Stop Tornado"));
        h.Wait(30f);
        Assert.False(Flight.HasRow("Tornado"));
        // TornadoOn must be off once the 30 s wind-down is over, not only the row.
        Assert.False(WindField.TornadoOn);
    }

    [Fact]
    public void HurricaneFormsOverOpenWaterWithItsZoneAndWeakens()
    {
        var h = Flight.Fresh();
        Assert.True(h.Press("Start Hurricane"));
        // The hurricane is placed 30 km away and, unlike the tornado, over water, which is checked
        // through World.IsLand on its centre.
        Assert.True(Flight.HasRow("Hurricane formed 30 km north-west of you."));
        var hurricane = Event<Hurricane>(h, "_hurricane");
        Assert.False(World.IsLand(hurricane.Center.x, hurricane.Center.z));
        h.Wait(20f);
        Assert.StartsWith("Centre ", Flight.Row("Hurricane"));
        // At 30 km from the centre the player is still inside the rain bands, and the wind there
        // tops 5 m/s.
        Assert.True(Flight.HasRow("You are in the rain bands"));
        Assert.True(World.Flat(WindField.Evaluate(World.PlayerPosition)) > 5f);
        Assert.True(h.Environment.WeatherValue > 1f);
        // Exactly three particle systems with these names are expected while the storm runs.
        var clouds = Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None)
            .Where(p => p.name is "Band Clouds" or "Rain Shafts" or "Eye Wall").ToList();
        Assert.Equal(3, clouds.Count);
        // Placed round the centre, so they follow the storm and turn with it.
        Assert.All(clouds, p => Assert.Equal(ParticleSystemSimulationSpace.Local, p.main.simulationSpace));
        Assert.True(h.Press("Stop Hurricane"));
        // One frame after Stop the storm is Weakening and the rain-band row has already gone. The
        // Hurricane row itself is gone only after the 60 s wait.
        h.Frame();
        Assert.Equal("Weakening", Flight.Row("Hurricane"));
        Assert.False(Flight.HasRow("You are in the rain bands"));
        h.Wait(60f);
        Assert.False(Flight.HasRow("Hurricane"));
    }

    [Fact]
    public void TsunamiComesFromTheOpenSeaCarriesTheCraftAndPasses()
    {
        var h = Flight.Fresh();
        // The wave is set to start 5 km out. The craft is stopped first, so any northward speed it
        // gains below comes from the wave.
        Plugin.TsunamiStartKm.Value = 5f;
        h.Body.linearVelocity = Vector3.zero;
        h.Craft.GlobalPosition = new Vector3(-3500f, 0f, 0f);          // on the sea, open to the south
        Assert.True(h.Press("Send Tsunami"));
        Assert.True(Flight.HasRow("Tsunami coming from the south (open sea)."));
        h.Frame();
        // The row format is checked one frame after the press: distance with one decimal, height
        // in whole metres and arrival as m:ss.
        Assert.Matches(@"^From the south, \d+\.\d km away, \d+ m, here in \d:\d\d$", Flight.Row("Tsunami"));
        float fastest = 0f;
        // The loop waits one second at a time, at most 120 times, until the row reads Passed, and
        // keeps the craft's highest northward speed (positive z). A wave from the south must push
        // that above 10 m/s.
        for (int i = 0; i < 120 && !Flight.Row("Tsunami").StartsWith("Passed"); i++)
        {
            h.Wait(1f);
            fastest = Mathf.Max(fastest, h.Body.linearVelocity.z);
        }
        Assert.StartsWith("Passed, ", Flight.Row("Tsunami"));
        Assert.True(fastest > 10f, $"carried at {fastest} m/s");
        Assert.True(h.Press("Stop Tsunami"));
        h.Frame();
        // After Stop the wave is Dissipating rather than removed at once.
        Assert.Equal("Dissipating", Flight.Row("Tsunami"));
    }

    [Fact]
    public void StopAllWindsEveryEventDownAndHandsTheWeatherBack()
    {
        var h = Flight.Fresh();
        // All five events are started together so that Stop All has every kind to wind down.
        foreach (var button in new[] { "Start Snow", "Start Blizzard", "Start Tornado", "Start Hurricane", "Send Tsunami" })
            Assert.True(h.Press(button));
        h.Wait(10f);
        Assert.True(h.Press("Stop All"));
        Assert.True(Flight.HasRow("Stopping everything."));
        // After 300 s no events remain and the Weather row is gone (Row gives null). The weather
        // is back at 0.5 with random weather on.
        h.Wait(300f);
        Assert.Equal("None", Flight.Row("Active events"));
        Assert.Null(Flight.Row("Weather"));
        Assert.Equal(0.5f, h.Environment.WeatherValue);
        Assert.True(h.Environment.DynamicWeatherEnabled);
    }

    [Fact]
    public void LightningFlashStrikesAheadAndThunderFollowsAfterTheSoundsTravel()
    {
        var h = Flight.Fresh();
        Assert.True(h.Press("Lightning Flash"));
        h.Wait(1f);
        // The flash message is the last status row. Its second word is the distance in km, parsed
        // with the invariant culture so the decimal point reads the same in every locale.
        string flash = Plugin.ValdarenMenuStatus().Last().label;
        Assert.Matches(@"^Lightning \d+\.\d km north of you\.$", flash);
        float km = float.Parse(flash.Split(' ')[1], System.Globalization.CultureInfo.InvariantCulture);
        Assert.Contains("; last ", Flight.Row("Lightning"));
        var thunder = System.Text.RegularExpressions.Regex.Match(Flight.Row("Weather sounds"), @"thunder in (\d+) s");
        // Thunder is expected about 3 s per km. For a flash at 2.4 km, 2.4 × 3 = 7.2 truncates to
        // 7, so the countdown must be 4 to 8 s.
        Assert.InRange(int.Parse(thunder.Groups[1].Value), (int)(km * 3f) - 3, (int)(km * 3f) + 1);
        // Waiting the full 3 s per km plus 1 s lets the thunder start.
        h.Wait(km * 3f + 1f);
        Assert.Contains("thunder from ", Flight.Row("Weather sounds"));
        // With Distant Lightning off, the button answers with a message instead of a flash.
        Plugin.DistantLightning.Value = false;
        Assert.True(h.Press("Lightning Flash"));
        Assert.True(Flight.HasRow("Distant Lightning is switched off."));
    }

    [Fact]
    public void StatusRowsShowWindPlayersEventsAndTheLastMessageForThirtySeconds()
    {
        var h = Flight.Fresh();
        // With no event running, the first seven rows come in this order.
        Assert.Equal(new[] { "Wind at you", "Active events", "Rain on glass", "Cloud at your craft", "Lightning", "Morning fog", "Weather sounds" },
            Plugin.ValdarenMenuStatus().Select(r => r.label).Take(7));
        // A fresh flight starts with a light south-westerly at the player.
        Assert.Equal("4 m/s (7 kt) from south-west", Flight.Row("Wind at you"));
        Assert.True(h.Press("Start Tornado"));
        h.Wait(5f);
        Assert.Equal("Overcast", Flight.Row("Weather"));
        Assert.Matches(@"^\d\.\d km north of you, moving ", Flight.Row("Tornado"));
        Assert.True(Flight.HasRow("Tornado touched down 3.0 km north of you."));
        // The touch-down message is shown after 5 s but gone after 31 s in all, so messages stay
        // for at most thirty seconds.
        h.Wait(26f);
        Assert.False(Flight.HasRow("Tornado touched down 3.0 km north of you."));
        // One remote player in the list is enough for the Other players row to say that the
        // weather is left alone.
        h.Network.RemotePlayers.Add(new NetworkPlayer());
        h.Frame();
        Assert.Equal("Connected: the shared weather is left alone; tsunami is visual only", Flight.Row("Other players"));
        // After leaving, only the prompt row is shown, yet Press below still reports the button as
        // found.
        h.Leave();
        Assert.Equal("Start a flight to use Extreme Weather.", Plugin.ValdarenMenuStatus().Single().label);
        Assert.True(h.Press("Start Snow"));
        h.Fly();
        // With the server not started the player counts as a client. The host note leads the rows
        // and the wind row is dropped, while the Lightning row stays.
        h.Network.NetworkManager.IsServerStarted = false;
        h.Frame();
        var rows = Plugin.ValdarenMenuStatus().Select(r => r.label).ToList();
        Assert.Equal("The host controls the weather; these buttons only work for the host.", rows[0]);
        Assert.DoesNotContain("Wind at you", rows);
        Assert.Contains("Lightning", rows);
        // The button is still found, but the answer is a refusal shown as the last row.
        Assert.True(h.Press("Start Snow"));
        Assert.Equal("Only the host can change the weather.", Plugin.ValdarenMenuStatus().Last().label);
    }

    [Fact]
    public void WeatherIsTakenOverTowardTheStrongestRequestAndHandedBack()
    {
        var h = Flight.Fresh();
        var wind = WindQueryManager.Instance;
        Assert.True(h.Press("Start Tornado"));
        h.Wait(30f);
        // After 30 s the weather sits at the tornado's 2.85 with random weather off and turbulence
        // on. The log keeps the 0.50 and random-weather state that will be handed back.
        Assert.Equal(2.85f, h.Environment.WeatherValue, 2);
        Assert.False(h.Environment.DynamicWeatherEnabled);
        Assert.True(wind.EnableTurbulence);
        Assert.True(Flight.Logged("Taking over the weather (was 0.50, random weather on)."));
        Assert.True(h.Press("Start Hurricane"));                     // the hurricane asks for less here
        h.Wait(5f);
        // The value stays at 2.85 because the strongest request wins, not the newest.
        Assert.Equal(2.85f, h.Environment.WeatherValue, 2);
        Assert.True(h.Press("Stop All"));
        // After Stop All and 120 s the saved 0.50 and random weather are restored and turbulence
        // is off again.
        h.Wait(120f);
        Assert.Equal(0.5f, h.Environment.WeatherValue);
        Assert.True(h.Environment.DynamicWeatherEnabled);
        Assert.False(wind.EnableTurbulence);
        Assert.True(Flight.Logged("Weather handed back (0.50)."));
        // With another player connected the shared weather is left alone.
        h.Network.RemotePlayers.Add(new NetworkPlayer());
        Assert.True(h.Press("Start Tornado"));
        h.Wait(10f);
        Assert.Equal(0.5f, h.Environment.WeatherValue);
        // The Weather row explains why the tornado left the value at 0.5.
        Assert.StartsWith("Not changed: other players are connected", Flight.Row("Weather"));
    }

    [Fact]
    public void FogBlendsTowardHeavyFogStormLightDimsTheSunAndUnloadRestoresTheWeather()
    {
        var h = Flight.Fresh();
        // The sun starts at 1.2 so the dimming can be checked as a share: the range 0.84 to 0.96
        // means 20 to 30 % darker.
        h.Environment.Light.intensity = 1.2f;
        Assert.True(h.Press("Start Tornado"));
        Assert.True(h.Press("Start Blizzard"));
        h.Wait(5f);
        var fog = h.Weather.fogOverride;
        Assert.InRange(fog.fogDensity, 0.02f, 0.3f);                   // building from the stock 0.01 toward 0.6
        h.Wait(25f);
        // After 30 s in all the fog is past 0.3 but not beyond 0.6, and the fog end distance has
        // come in from 8000 to between 300 and 4000.
        Assert.InRange(fog.fogDensity, 0.3f, 0.6f);
        Assert.InRange(fog.unityFogEndDistance, 300f, 4000f);
        Assert.InRange(h.Environment.Light.intensity, 1.2f * 0.7f, 1.2f * 0.8f);
        Assert.True(h.Press("Stop All"));
        h.Wait(120f);
        Assert.Equal(0.01f, fog.fogDensity);                            // lifted back to the stock fog
        Assert.Equal(8000f, fog.unityFogEndDistance);
        // The environment is held in a local so it can still be checked after Leave, which must
        // hand back 0.5 and random weather.
        var environment = h.Environment;
        h.Leave();
        Assert.Equal(0.5f, environment.WeatherValue);
        Assert.True(environment.DynamicWeatherEnabled);
    }

    [Fact]
    public void RainOnGlassGathersInRainAndDriesAfter()
    {
        var h = Flight.Fresh();
        // The command's output is thrown away; only the switch to the cockpit view matters.
        h.Run("view cockpit", System.IO.TextWriter.Null);
        // A weather value of 2.8 is expected to read as raining hard on the glass.
        h.Environment.WeatherValue = 2.8f;
        h.Wait(10f);
        var raining = System.Text.RegularExpressions.Regex.Match(Flight.Row("Rain on glass"), @"^Raining hard on the glass, (\d+) drops on 1 glass part$");
        Assert.True(raining.Success);
        // The pane is about a metre from the cockpit camera, where few drops are made (4% at 0.7 m).
        Assert.InRange(int.Parse(raining.Groups[1].Value), 1, 150);
        // Weather 0 stops the rain: the glass reads Drying 5 s later and Dry after 300 s more.
        h.Environment.WeatherValue = 0f;
        h.Wait(5f);
        Assert.StartsWith("Drying, ", Flight.Row("Rain on glass"));
        h.Wait(300f);
        Assert.Equal("Dry", Flight.Row("Rain on glass"));
        // With the setting off, the row reads Off after one frame, whatever the glass held.
        Plugin.RainOnGlass.Value = false;
        h.Frame();
        Assert.Equal("Off", Flight.Row("Rain on glass"));
    }

    [Fact]
    public void RainOnTheLensOnlyInOutsideViewsWithTheSettingOn()
    {
        var h = Flight.Fresh();
        h.Environment.WeatherValue = 2.8f;
        h.Wait(2f);
        // Until RainOnLens is set, hard rain gives no lens row at all.
        Assert.False(Flight.HasRow("Rain on lens"));
        Plugin.RainOnLens.Value = true;
        h.Wait(10f);
        Assert.Matches(@"^Raining hard on the lens, ", Flight.Row("Rain on lens"));
        // In the cockpit view the lens row stays, but it says the rain is not shown there.
        h.Run("view cockpit", System.IO.TextWriter.Null);
        h.Frame();
        Assert.Equal("Raining (not in an outside camera view)", Flight.Row("Rain on lens"));
    }

    [Fact]
    public void CloudMoistureWetsTheGlassInsideACloudWithoutRain()
    {
        var h = Flight.Fresh();
        h.Environment.WeatherValue = 2f;
        // The craft is 2500 m up with the weather at 2, moving north at 30 m/s. It must be inside
        // a cloud and wet as if in rain without any rain falling.
        h.Craft.GlobalPosition = new Vector3(0f, 2500f, 0f);
        h.Body.linearVelocity = new Vector3(0f, 0f, 30f);
        h.Wait(20f);
        Assert.StartsWith("Inside a cloud (", Flight.Row("Cloud at your craft"));
        Assert.Matches(@"^In a cloud: wet as if raining \w+, \d+ drops on 1 glass part$", Flight.Row("Rain on glass"));
        // Switching cloud moisture off must remove the cloud row and the cloud wetting within 60
        // s.
        Plugin.CloudMoistureOn.Value = false;
        h.Wait(60f);
        Assert.False(Flight.HasRow("Cloud at your craft"));
        Assert.DoesNotContain("In a cloud", Flight.Row("Rain on glass"));
    }

    [Fact]
    public void DistantLightningFlashesFromStormsAroundAtNight()
    {
        var h = Flight.Fresh();
        // Midnight and weather 2 give storms around. The row gives the rate, about 1.8 flashes a
        // minute, and the last flash's distance, direction and age.
        h.Environment.TimeOfDay = 0f;
        h.Environment.WeatherValue = 2f;
        h.Wait(90f);
        Assert.Matches(@"^Distant storms, ~1\.8 flashes/min; last \d+ km \S+ of you, \d+ s ago$", Flight.Row("Lightning"));
        // At noon with weather 0.5, one frame is enough for the row to say no storms are around.
        h.Environment.TimeOfDay = 12f;
        h.Environment.WeatherValue = 0.5f;
        h.Frame();
        Assert.StartsWith("No storms around", Flight.Row("Lightning"));
    }

    [Fact]
    public void MorningFogPoolsInTheLowGroundAtDawnAndBurnsOff()
    {
        var h = Flight.Fresh();
        // A chance of 1 makes this dawn foggy every time, so the test does not hang on a random
        // roll.
        Plugin.FoggyMorningChance.Value = 1f;
        h.Environment.TimeOfDay = 5.4f;
        h.Wait(5f);
        Assert.Matches(@"^Foggy: \d+ banks in the low ground, clearing by \d:\d\d$", Flight.Row("Morning fog"));
        // At least one particle system in the scene must hold live particles while the fog lies.
        Assert.Contains(Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None), p => p.particleCount > 0);
        // At 9:00 the fog is Burnt off within 5 s; with MorningFog off the row reads Off after one
        // frame.
        h.Environment.TimeOfDay = 9f;
        h.Wait(5f);
        Assert.Equal("Burnt off", Flight.Row("Morning fog"));
        Plugin.MorningFog.Value = false;
        h.Frame();
        Assert.Equal("Off", Flight.Row("Morning fog"));
    }

    [Fact]
    public void WeatherSoundsPlayTheWindLoopsMuffledInTheCockpit()
    {
        var h = Flight.Fresh();
        Assert.True(h.Press("Start Blizzard"));
        h.Wait(30f);
        Assert.Matches(@"^blizzard wind \d+%$", Flight.Row("Weather sounds"));
        // Cutoff gives the highest low-pass cutoff among filters whose AudioSource is playing. Max
        // throws on an empty sequence, so the check fails here if no sound is playing.
        float Cutoff() => Object.FindObjectsByType<AudioLowPassFilter>(FindObjectsSortMode.None)
            .Where(f => f.GetComponent<AudioSource>().isPlaying).Max(f => f.cutoffFrequency);
        Assert.True(Cutoff() > 10000f);
        // Outside, the cutoff is above 10 kHz, nearly open; 5 s after moving to the cockpit it
        // must be under 2 kHz, muffled.
        h.Run("view cockpit", System.IO.TextWriter.Null);
        h.Wait(5f);
        Assert.True(Cutoff() < 2000f);
        Plugin.WeatherSoundsOn.Value = false;
        // The row reads Off right after the setting changes, with no frame run.
        Assert.Equal("Off", Flight.Row("Weather sounds"));
    }

    [Fact]
    public void LeavingDisablingOrLosingTheHostTearsTheEventsDown()
    {
        var h = Flight.Fresh();
        Assert.True(h.Press("Start Blizzard"));
        h.Wait(30f);
        // The wheel is kept from before Leave so that it can still be checked after its craft is
        // gone.
        var wheel = h.Wheel;
        h.Leave();
        h.Frame();
        Assert.Equal(0.7f, wheel.LateralFrictionGrip, 3);             // forgotten with its craft, not written back
        // Leaving must clear the wind field everywhere; it is checked at the origin.
        Assert.Equal(Vector3.zero, WindField.Evaluate(Vector3.zero));
        h.Fly();
        Assert.True(h.Press("Start Blizzard"));
        h.Wait(30f);
        // The disable command must write the full grip back on both wheel kinds at once, which
        // Leave above did not.
        h.Run("disable", System.IO.TextWriter.Null);
        Assert.Equal(1f, h.Wheel.LateralFrictionGrip, 3);
        Assert.Equal(1f, h.OldWheel._frictionNormal, 3);
        // Setting enabled back lets the same plugin take the tornado press.
        h.Plugin.enabled = true;
        Assert.True(h.Press("Start Tornado"));
        h.Wait(1f);
        // Losing the host role for a single frame and then regaining it must tear the events down.
        // None come back, and grip stays at 1.
        h.Network.NetworkManager.IsServerStarted = false;
        h.Frame();
        h.Network.NetworkManager.IsServerStarted = true;
        h.Frame();
        Assert.Equal("None", Flight.Row("Active events"));
        Assert.Equal(1f, h.Wheel.LateralFrictionGrip, 3);
    }
}
