// Rule tests for the weather-life parts, the shared Valdaren helpers and the World words: each rule
// with its cases, on the start's flight.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Assets.Scripts.Flight;
using Assets.Scripts.Multiplayer;
using BepInEx;
using BepInEx.Configuration;
using Enviro;
using ExtremeWeather.Example;
using FishNet.Connection;
using HarmonyLib;
using UnityEngine;
using Valdaren.Shared;
using Xunit;

namespace ExtremeWeather.Tests;

public class LifeRuleTests
{
    // Sets the clock and runs frames.
    private static void At(Host h, float hour, float seconds = 0.02f)
    {
        h.Environment.TimeOfDay = hour;
        h.Wait(seconds);
    }

    [Fact]
    public void LightningCountsFlashesFromEachSourceAndNamesThem()
    {
        var h = Flight.Fresh();
        string Lightning(float weather)
        {
            h.Environment.WeatherValue = weather;
            h.Frame();
            return Flight.Row("Lightning");
        }
        Plugin.TornadoStormyWeather.Value = false;
        Plugin.HurricaneWeather.Value = false;
        Assert.Equal("No storms around", Lightning(2f));                    // building storms, but daylight
        h.Environment.TimeOfDay = 0f;
        Assert.StartsWith("Distant storms, ~1.8 flashes/min", Lightning(2f)); // 6 × 0.3 in the dark
        Assert.StartsWith("Storm around you, ~6 flashes/min", Lightning(3f)); // local takes over from distant
        h.Environment.TimeOfDay = 12f;
        Assert.True(h.Press("Start Tornado"));
        Assert.StartsWith("Tornado storm, ~4.8 flashes/min", Lightning(0.5f));
        Assert.True(h.Press("Start Hurricane"));                           // forms 30 km away, 60 km radius
        Assert.StartsWith("Tornado storm, ~10.8 flashes/min", Lightning(0.5f));
        Assert.StartsWith("Storm around you + tornado, ~16.8 flashes/min", Lightning(3f));
        Assert.True(h.Press("Stop Tornado"));
        Assert.StartsWith("Hurricane, ~6 flashes/min", Lightning(0.5f));
        Assert.StartsWith("Storm around you + hurricane, ~12 flashes/min", Lightning(3f));
        Plugin.HurricaneRadiusKm.Value = 15f;                               // 30 km is beyond 1.6 radii
        Assert.Equal("No storms around", Lightning(0.5f));
        Plugin.DistantLightning.Value = false;
        Assert.Equal("Off", Lightning(3f));
    }

    [Fact]
    public void CloudMoistureKnowsInsideBelowAndAboveTheLayerFromEnviroCoverage()
    {
        var h = Flight.Fresh();
        string At(float weather, float altitude)
        {
            h.Environment.WeatherValue = weather;
            h.Craft.GlobalPosition = new Vector3(0f, altitude, 0f);
            h.Frame();
            return Flight.Row("Cloud at your craft");
        }
        Assert.Equal("No clouds", At(0f, 2000f));
        // Enviro's coverage: weather 2 gives 0, an overcast deck from 1500 m.
        Assert.StartsWith("Below the cloud base (1,500 m, 100", At(2f, 1000f));
        Assert.Equal(0f, CloudMoisture.At(World.PlayerPosition));
        Assert.StartsWith("Inside a cloud (", At(2f, 2500f));
        Assert.InRange(CloudMoisture.At(World.PlayerPosition), 0.5f, 1f);
        Assert.StartsWith("Above the clouds (100", At(2f, 3400f));
        Assert.Equal(0f, CloudMoisture.At(World.PlayerPosition));
        // Enviro's -0.5 at weather 1 is half the sky; the estimate without Enviro's clouds says 57%.
        Assert.Contains(" 50 % cover", At(1f, 1000f));
        EnviroManager.instance.VolumetricClouds = null;
        Assert.Contains(" 57 % cover", At(1f, 1000f));
        EnviroManager.instance.VolumetricClouds = new EnviroVolumetricCloudsModule { active = false };
        Assert.StartsWith("Volumetric clouds are off", At(2f, 2500f));
        Assert.Equal(0f, CloudMoisture.At(World.PlayerPosition));
    }

    [Fact]
    public void SkyClockAndSunriseFromTheSolarCrossing()
    {
        var h = Flight.Fresh();
        Assert.Equal("6:30", Sky.Clock(6.5f));
        Assert.Equal("23:59", Sky.Clock(23.9999f));
        Assert.Equal("1:15", Sky.Clock(25.26f));       // minutes cut, not rounded
        Assert.Equal("23:30", Sky.Clock(-0.5f));
        float Read(float hour, float solar)
        {
            h.Environment.TimeOfDay = hour;
            EnviroManager.instance.solarTime = solar;
            return Sky.SunriseHour;
        }
        Read(7f, 0.45f);
        Read(7.05f, -1f);                           // no solar time: the last reading stays
        Assert.Equal(7.1f, Read(7.1f, 0.52f), 4);   // upward across 0.5 with a steady clock
        Read(7.2f, 0.45f);
        h.Leave();
        h.Fly();
        Assert.Equal(7.1f, Read(7.3f, 0.55f), 4);   // a new flight: no reading from the last one
        Read(8f, 0.45f);
        Assert.Equal(7.1f, Read(8.5f, 0.55f), 4);   // the clock jumped half an hour: not a sunrise
        Read(9f, 0.6f);
        Assert.Equal(7.1f, Read(9.1f, 0.55f), 4);   // already past 0.5
        Assert.Equal(7.1f, Read(9.2f, 0.4f), 4);    // downward
        Read(1.4f, 0.45f);
        Assert.Equal(7.1f, Read(1.5f, 0.55f), 4);   // before 2:00
        Read(12.9f, 0.45f);
        Assert.Equal(7.1f, Read(13f, 0.55f), 4);    // afternoon
        // Back to the start's sunrise at 6:00, through its own frames.
        At(h, 5.9f);
        At(h, 6f);
        Assert.Equal(6f, Sky.SunriseHour, 3);
    }

    [Fact]
    public void SessionFindsHostOthersAndHumans()
    {
        var h = Flight.Fresh();
        var clients = h.Network.NetworkManager.ServerManager.Clients;
        try
        {
            Assert.True(Session.IsHost);
            Assert.True(Session.HostAlone);
            h.Network.NetworkManager.IsServerStarted = false;
            Assert.True(Session.IsHost);                            // decided once per frame
            h.Frame();
            Assert.False(Session.IsHost);
            Assert.True(Session.OthersPresent);
            h.Network.NetworkManager.IsServerStarted = true;
            h.Network.RemotePlayers.Add(new NetworkPlayer { IsNPC = true });
            clients[0] = new NetworkConnection { IsLocalClient = true };
            h.Frame();
            Assert.True(Session.IsHost);
            Assert.False(Session.OthersPresent);                    // NPC traffic and our own connection
            h.Network.RemotePlayers.Add(new NetworkPlayer());
            h.Frame();
            Assert.True(Session.OthersPresent);
            h.Network.RemotePlayers.Clear();
            clients[1] = new NetworkConnection();
            h.Frame();
            Assert.True(Session.OthersPresent);                     // a client connection that isn't ours
            Assert.False(Session.HostAlone);

            Assert.Equal(1, Session.HumanPlayers(null));
            h.Scene.AllPlayers.Add(new FlightScenePlayer { NetworkPlayer = new NetworkPlayer { IsNPC = true } });
            Assert.Equal(1, Session.HumanPlayers(h.Scene));
            h.Scene.AllPlayers.Add(new FlightScenePlayer { NetworkPlayer = new NetworkPlayer() });
            Assert.Equal(2, Session.HumanPlayers(h.Scene));
        }
        finally { clients.Clear(); }
    }

    // Runs the plugin's private MigrateFogChance on a config file with that text, through a fresh
    // ConfigFile given to the plugin (its Config has no setter) with FoggyMorningChance bound on it.
    private static (float chance, string file) Migrate(string text)
    {
        var plugin = Flight.Fresh().Plugin;
        var config = typeof(BaseUnityPlugin).GetField("<Config>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
        var (oldConfig, oldChance) = (config.GetValue(plugin), Plugin.FoggyMorningChance);
        string path = Path.Combine(Flight.ConfigDir, "migrate.cfg");
        File.WriteAllText(path, text);
        try
        {
            var file = new ConfigFile(path);
            config.SetValue(plugin, file);
            Plugin.FoggyMorningChance = file.Bind("Weather Life", "FoggyMorningChance", 0.75f,
                new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
            typeof(Plugin).GetMethod("MigrateFogChance", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
            return (Plugin.FoggyMorningChance.Value, File.ReadAllText(path));
        }
        finally
        {
            config.SetValue(plugin, oldConfig);
            Plugin.FoggyMorningChance = oldChance;
            File.Delete(path);
        }
    }

    [Fact]
    public void MigrateFogChanceCopiesOnlyAChangedOldValueOverADefaultNewOne()
    {
        var (chance, file) = Migrate("[Weather Life]\nMorningFogChance = 0.3\n");
        Assert.Equal(0.3f, chance, 3);
        Assert.DoesNotContain("MorningFogChance =", file);
        Assert.True(Flight.Logged("Moved your fog chance"));
        (chance, file) = Migrate("[Weather Life]\nMorningFogChance = 0.5\n");
        Assert.Equal(0.75f, chance, 3);                              // the old default is dropped
        Assert.DoesNotContain("MorningFogChance =", file);
        (chance, file) = Migrate("[Weather Life]\nMorningFogChance = 0.3\nFoggyMorningChance = 0.6\n");
        Assert.Equal(0.6f, chance, 3);                               // a changed new value is kept
        Assert.DoesNotContain("MorningFogChance =", file);
        Assert.Contains("FoggyMorningChance = 0.6", file);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int Patched() => 1;

    [HarmonyPatch]
    internal static class OutgrownPatch
    {
        static MethodBase TargetMethod() => AccessTools.Method("Assets.Scripts.Gone:Nothing");
        static void Prefix() { }
    }

    [HarmonyPatch(typeof(LifeRuleTests), nameof(Patched))]
    internal static class WorkingPatch
    {
        static void Postfix(ref int __result) => __result = 2;
    }

    [Fact]
    public void PatchingSkipsAPatchWhoseMethodIsGoneAndAppliesTheOthers()
    {
        Flight.Fresh();
        var harmony = new Harmony("tests.liferules");
        try
        {
            var skipped = Patching.PatchAll(harmony, typeof(LifeRuleTests).Assembly);
            Assert.Equal(new[] { typeof(OutgrownPatch) }, skipped);
            Assert.Equal(2, Patched());
            Assert.True(Flight.Logged("Patch OutgrownPatch skipped (the game may have changed; that part stays off)"));
        }
        finally { harmony.UnpatchAll(harmony.Id); }
    }

    private static bool OggPage(byte[] data, int i) => data[i] == 'O' && data[i + 1] == 'g' && data[i + 2] == 'g' && data[i + 3] == 'S';

    // The length an Ogg Vorbis file states: its last page's granule position over the sample rate.
    private static float OggLength(byte[] data)
    {
        int last = data.Length - 4;
        while (!OggPage(data, last)) last--;
        int body = 27 + data[26];   // the first page: header, segment table, then the identification packet
        return BitConverter.ToInt64(data, last + 6) / (float)BitConverter.ToUInt32(data, body + 12);
    }

    [Fact]
    public void OggClipsReportMissingAndBrokenFilesAndLoadAGoodOne()
    {
        Flight.Fresh();
        string dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "data", "sounds");
        AudioClip Load(string path, out string why)
        {
            var request = OggClips.Begin(path, out why);
            if (request == null) return null;
            request.SendWebRequest();
            var clip = OggClips.End(request, path, "clip", out why);
            Assert.Null(request.downloadHandler);                       // End disposed of it
            return clip;
        }
        string missing = Path.Combine(dir, "missing.ogg");
        Assert.Null(OggClips.Begin(missing, out string why));
        Assert.Equal("Missing sound " + missing, why);

        string broken = Path.Combine(Flight.ConfigDir, "broken.ogg");
        File.WriteAllBytes(broken, File.ReadAllBytes(Path.Combine(dir, "thunder_far_1.ogg")).Take(300).ToArray());
        Assert.Null(Load(broken, out why));
        Assert.StartsWith("Couldn't load " + broken + ": Error decoding", why);

        string good = Path.Combine(dir, "thunder_near_2.ogg");
        byte[] data = File.ReadAllBytes(good);
        // The headers alone, up to the first page with a granule position: sound, but no audio.
        int audio = 4;
        while (!(OggPage(data, audio) && BitConverter.ToInt64(data, audio + 6) > 0)) audio++;
        File.WriteAllBytes(broken, data.Take(audio).ToArray());
        Assert.Null(Load(broken, out why));
        Assert.Equal("Couldn't load " + broken + ": no audio in the file", why);

        var clip = Load(good, out why);
        Assert.Null(why);
        Assert.Equal("clip", clip.name);
        Assert.Equal(OggLength(data), clip.length, 2);
    }

    [Fact]
    public void WorldStepsCompassWordsGroundAndSea()
    {
        Flight.Fresh();
        Assert.Equal(0.5f, World.SmoothStep(0f, 10f, 5f), 4);
        Assert.Equal(0.15625f, World.SmoothStep(0f, 10f, 2.5f), 4);
        Assert.Equal(0f, World.SmoothStep(0f, 10f, -3f));
        Assert.Equal(1f, World.SmoothStep(0f, 10f, 13f));
        Assert.Equal(0.84375f, World.SmoothStep(10f, 0f, 2.5f), 4);  // falling: 1 at 0, 0 at 10
        Assert.Equal(0f, World.SmoothStep(10f, 0f, 20f));
        Assert.Equal(1f, World.SmoothStep(10f, 0f, -5f));

        Assert.Equal("north-west", World.Compass(-45f));
        Assert.Equal("north", World.Compass(360f));
        Assert.Equal("north", World.Compass(725f));
        Assert.Equal("east", World.Compass(100f));
        Assert.Equal("north", World.Compass(337.6f));
        Assert.Equal("south-west", World.Compass(-135f - 720f));

        Vector3 me = World.PlayerPosition;
        Assert.Equal("close by", World.Describe(me + new Vector3(200f, 900f, 0f)));
        Assert.Equal("500 m north of you", World.Describe(me + new Vector3(0f, 0f, 500f)));
        Assert.Equal("3.5 km south-east of you", World.Describe(me + new Vector3(2500f, 0f, -2500f)));
        Assert.Equal("20 km west of you", World.Describe(me + new Vector3(-20000f, 0f, 0f)));

        Assert.False(World.IsLand(-10000f, 0f));                     // the sea to the west
        Assert.Equal(World.SeaLevel, World.GroundOrSea(-10000f, 0f));
        Assert.True(World.IsLand(6000f, 0f));                         // a hill to the east
        Assert.Equal(Host.Height(6000f, 0f), World.GroundOrSea(6000f, 0f));
        Assert.InRange(World.GroundOrSea(6000f, 0f), 500f, 900f);
        var world = Assets.Scripts.GameWorld.Instance;
        world.FloatingOriginSeaLevel = 1000f;                        // a sea over the hill
        try { Assert.False(World.IsLand(6000f, 0f)); Assert.Equal(1000f, World.GroundOrSea(6000f, 0f)); }
        finally { world.FloatingOriginSeaLevel = 0f; }

        // From the coast: every sample along the answer is sea, the preferred way among equals.
        var coast = new Vector3(-2800f, 0f, 0f);
        var seaward = World.MostWaterDirection(coast, 20000f, Vector3.forward);
        for (int s = 1; s <= 12; s++)
        {
            var p = coast + seaward * (20000f * s / 12f);
            Assert.False(World.IsLand(p.x, p.z));
        }
        Assert.Equal(-1f, World.MostWaterDirection(coast, 20000f, new Vector3(-1f, 0f, 0f)).x, 3);
        // From inland, the open sea and the bay lie north-west even with north preferred.
        var inland = World.MostWaterDirection(Vector3.zero, 20000f, Vector3.forward);
        Assert.Equal("north-west", World.Compass(Mathf.Atan2(inland.x, inland.z) * Mathf.Rad2Deg));
    }

    [Fact]
    public void MorningFogRollsOncePerMorningFillsLowGroundByAmountAndBurnsOff()
    {
        var h = Flight.Fresh();
        At(h, 5.9f);
        At(h, 6f);                                                   // sunrise at 6:00: dawn 4:30, gone by 8:30
        Plugin.FoggyMorningChance.Value = 0f;
        At(h, 3f);
        Assert.Equal("Waiting for dawn (4:30)", Flight.Row("Morning fog"));
        At(h, 5f);
        Assert.Equal("Not a foggy morning", Flight.Row("Morning fog"));
        Plugin.FoggyMorningChance.Value = 1f;
        At(h, 5.5f);
        Assert.Equal("Not a foggy morning", Flight.Row("Morning fog")); // rolled once this morning
        At(h, 3f);
        At(h, 5f);
        Assert.StartsWith("Foggy: ", Flight.Row("Morning fog"));
        Assert.True(Flight.Logged("Morning fog: a foggy morning"));

        // The amount: more of the same low ground fills from Light to Heavy.
        int Banks(FogAmount amount)
        {
            Plugin.MorningFogAmount.Value = amount;
            h.Craft.GlobalPosition = new Vector3(0f, 400f, 0f);
            At(h, 3f);
            At(h, 5f);
            string row = Flight.Row("Morning fog");
            Assert.EndsWith(" banks in the low ground, clearing by 8:30", row);
            return int.Parse(row.Split(' ')[1]);
        }
        int light = Banks(FogAmount.Light), normal = Banks(FogAmount.Normal), heavy = Banks(FogAmount.Heavy);
        Assert.Equal((27, 68, 118), (light, normal, heavy));        // on the start's terrain round (0, 0)

        // Burn-off: thinner after the hold past sunrise, gone 2.5 h after it.
        At(h, 5.5f, 25f);
        int Percent() => int.Parse(new string(Flight.Row("Morning fog").SkipWhile(ch => ch != '(').Skip(1).TakeWhile(char.IsDigit).ToArray()));
        At(h, 7f, 5f);
        Assert.StartsWith("Burning off (", Flight.Row("Morning fog"));
        Assert.EndsWith("gone by 8:30", Flight.Row("Morning fog"));
        int thinning = Percent();
        At(h, 8f, 5f);
        Assert.InRange(Percent(), thinning - 26, thinning - 24);      // thins toward 16 % at 5 % a second
        At(h, 8.6f);
        Assert.Equal("Burnt off", Flight.Row("Morning fog"));

        // A new flight forgets the morning's roll: the same morning is rolled again.
        Plugin.FoggyMorningChance.Value = 0f;
        At(h, 3f);
        At(h, 5f);
        Assert.Equal("Not a foggy morning", Flight.Row("Morning fog"));
        Plugin.FoggyMorningChance.Value = 1f;
        h.Fly();
        At(h, 5f);
        Assert.StartsWith("Foggy: ", Flight.Row("Morning fog"));
    }
}
