// One stand-in flight for every test, from the start's Host: the plugin's state is static and
// Harmony patches once per process, so the tests share it and run one at a time.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Assets.Scripts.Flight.Cameras;
using BepInEx.Configuration;
using ExtremeWeather.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExtremeWeather.Tests;

internal static class Flight
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "extreme-weather-tests-" + System.Environment.ProcessId);
    public static string ConfigFile => Path.Combine(ConfigDir, Plugin.Guid + ".cfg");
    /// <summary>The log of the plugin's load, and its fog chance right after it.</summary>
    public static List<string> LoadLog;
    public static float LoadedFogChance;
    private static Host _host;

    /// <summary>The flight anew: default settings, host alone, outside view, noon, a clean log.</summary>
    public static Host Fresh()
    {
        if (_host == null)
        {
            Directory.CreateDirectory(ConfigDir);
            // A config from an older version, with the fog chance under its old name.
            File.WriteAllText(ConfigFile, "[Weather Life]\nMorningFogChance = 0.3\n");
            _host = new Host(ConfigDir);
            LoadLog = BepInEx.Logging.Logger.Lines.ToList();
            LoadedFogChance = Plugin.FoggyMorningChance.Value;
        }
        foreach (var field in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            if (field.GetValue(null) is ConfigEntryBase entry) entry.BoxedValue = entry.DefaultValue;
        _host.Plugin.enabled = true;
        _host.Network.NetworkManager.IsServerStarted = true;
        _host.Network.RemotePlayers.Clear();
        _host.Fly();
        UnityEngine.Random.InitState(1);
        _host.Frame();
        BepInEx.Logging.Logger.Lines.Clear();
        return _host;
    }

    /// <summary>The value of the status row with that label, or null.</summary>
    public static string Row(string label) =>
        Plugin.ValdarenMenuStatus().Where(r => r.label == label).Select(r => r.value).FirstOrDefault();

    public static bool HasRow(string label) => Plugin.ValdarenMenuStatus().Any(r => r.label == label);

    public static bool Logged(string text) => BepInEx.Logging.Logger.Lines.Any(l => l.Contains(text));
}
