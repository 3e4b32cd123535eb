// Stand-in for the Enviro sky system (namespace Enviro): the manager, its weather, lightning and volumetric cloud
// modules and the weather types' fog overrides; plain data the host fills, with each type's stock fog kept.
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Enviro
{
    public class EnviroManagerBase : MonoBehaviour
    {
        public float solarTime;   // the sun's height 0..1: about 0.5 with the sun on the horizon, higher by day
        public EnviroWeatherModule Weather;
        public EnviroLightningModule Lightning;
        public EnviroVolumetricCloudsModule VolumetricClouds;
    }

    public class EnviroManager : EnviroManagerBase
    {
        public static EnviroManager instance;
    }

    public class EnviroWeatherModule
    {
        public EnviroWeatherType targetWeatherType;
        public EnviroWeatherSettings Settings = new EnviroWeatherSettings();
    }

    public class EnviroWeatherSettings
    {
        public List<EnviroWeatherType> weatherTypes = new List<EnviroWeatherType>();
    }

    // A weather preset (its name is the preset's, e.g. "HeavyFog").
    public class EnviroWeatherType : Object
    {
        public EnviroFogOverride fogOverride = new EnviroFogOverride();
        private EnviroFogOverride _stockFog;

        // Writes this frame's fog from the stock values, kept from the first call, before anyone blends onto them.
        internal void SetStockFog()
        {
            _stockFog ??= (EnviroFogOverride)fogOverride.MemberwiseCopy();
            foreach (var field in typeof(EnviroFogOverride).GetFields()) field.SetValue(fogOverride, field.GetValue(_stockFog));
        }
    }

    public class EnviroFogOverride
    {
        public float fogDensity, fogHeightFalloff, fogHeight, fogHeightFalloff2, fogHeight2, extinction, scattering,
            fogColorBlend, unityFogDensity, unityFogStartDistance, unityFogEndDistance;

        internal object MemberwiseCopy() => MemberwiseClone();
    }

    public class EnviroLightningModule
    {
        public EnviroLightningSettings Settings = new EnviroLightningSettings();
    }

    public class EnviroLightningSettings
    {
        public GameObject prefab;
    }

    public class EnviroVolumetricCloudsModule
    {
        public bool active = true;
        public EnviroVolumetricCloudLayerSettings settingsLayer1 = new EnviroVolumetricCloudLayerSettings();
        public EnviroVolumetricCloudsQualitySettings settingsQuality = new EnviroVolumetricCloudsQualitySettings();
    }

    public class EnviroVolumetricCloudLayerSettings
    {
        public float coverage, density;
    }

    public class EnviroVolumetricCloudsQualitySettings
    {
        public bool volumetricClouds = true;
    }
}
