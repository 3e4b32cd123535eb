/*
 * Checks one fresh load: the log reports the patch count, sound count and version line, the config
 * file swaps the old morning-fog key for the new one, and the fog chance reads 0.3.
 */
using System.IO;
using Xunit;

namespace ExtremeWeather.Tests;

public class LoadTests
{
    [Fact]
    public void LoadBindsSettingsMovesTheOldFogChancePatchesAndLoadsSounds()
    {
        Flight.Fresh();
        Assert.Contains(Flight.LoadLog, l => l.Contains("Patched 3 game methods."));
        Assert.Contains(Flight.LoadLog, l => l.Contains("Weather sounds: 13 loaded."));
        Assert.Contains(Flight.LoadLog, l => l.Contains("Extreme Weather 0.5.6 loaded."));
        // Precision 3 compares the float to three decimal places.
        Assert.Equal(0.3f, Flight.LoadedFogChance, 3);
        string config = File.ReadAllText(Flight.ConfigFile);
        Assert.DoesNotContain("MorningFogChance =", config);
        Assert.Contains("FoggyMorningChance = ", config);
        // A range clamps what is set.
        Plugin.SnowAmount.Value = 5f;
        // The set value of 5 lands at 1.
        Assert.Equal(1f, Plugin.SnowAmount.Value);
    }
}
