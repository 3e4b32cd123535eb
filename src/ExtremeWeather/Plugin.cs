/*
 * Sets up dynamic weather events for flight: every setting is bound at startup, game methods are
 * patched through Harmony, and the weather sounds load in a coroutine. Each frame, Update checks
 * whether the flight scene has changed. On the host it then steps the blizzard before the snow,
 * followed by the tornado, hurricane and tsunami, and applies the weather and atmosphere.
 * FixedUpdate steps the tsunami's physics, and LateUpdate adds light, glass, lens and fog after
 * the game's own weather. Menu buttons pass through Act, which checks the flight and host state
 * and stores a status message that StatusRows shows for 30 s. ShutdownAll is the common teardown
 * used on scene changes, on clients, on quit and on destroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Valdaren.Shared;
using HarmonyLib;
using UnityEngine;
using Assets.Scripts.Craft;
using Assets.Scripts.Flight;

namespace ExtremeWeather
{
    /// <summary>
    /// Extreme Weather: dynamic weather events for flight.
    ///
    /// The events run on the host only (single player counts as host):
    ///
    /// - Snow: gradual snowfall that builds up over a configurable time down to
    ///   a configurable altitude, with falling snowflakes and snow fog, then
    ///   melts back after the snow stops.
    /// - Blizzard: blowing snow, whiteout, strong gusty wind and less grip on
    ///   your own craft's wheels.
    /// - Tornado and Hurricane: rotating wind vortices that travel across the map.
    /// - Tsunami: a wave that crosses the map towards you.
    ///
    /// Rain on glass, distant lightning with thunder and morning valley fog are
    /// added alongside.
    /// </summary>
    [BepInPlugin(Guid, "Extreme Weather", "0.5.6")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInEx plugin id and the Harmony instance id in Awake, so the
        /// patches made here are registered under it.
        /// </summary>
        public const string Guid = "jalteria.sp2.extremeweather";
        public const string ValdarenMenuTab = "Extreme Weather";
        /// <summary>
        /// Assigned in Awake and null before it, which is why the cleanup handlers use Log?. and
        /// the nested patch class reaches it statically.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// These entries are static so other classes can read the live values, and all of them are
        /// null until Awake binds them. BepInEx keeps numeric values inside their
        /// AcceptableValueRange, so code reading them can rely on those bounds.
        /// </summary>
        internal static ConfigEntry<float> SnowAmount;
        internal static ConfigEntry<float> SnowLine;
        internal static ConfigEntry<float> SnowBuildUpMinutes;
        internal static ConfigEntry<float> SnowMeltMinutes;
        internal static ConfigEntry<bool> SnowFlurries;
        internal static ConfigEntry<bool> SnowOvercast;
        internal static ConfigEntry<float> SnowFog;
        internal static ConfigEntry<int> SnowFlurryParticles;
        internal static ConfigEntry<float> BlizzardIntensity;
        internal static ConfigEntry<float> BlizzardTraction;
        internal static ConfigEntry<float> BlizzardWind;
        internal static ConfigEntry<float> BlizzardWhiteout;
        internal static ConfigEntry<int> BlizzardSnowflakes;
        internal static ConfigEntry<bool> WeatherSoundsOn;
        internal static ConfigEntry<bool> ThunderOn;
        internal static ConfigEntry<float> WeatherSoundsVolume;
        internal static ConfigEntry<float> RainOnGlassVolume;
        internal static ConfigEntry<float> TornadoWind;
        internal static ConfigEntry<float> TornadoCoreRadius;
        internal static ConfigEntry<float> TornadoReachKm;
        internal static ConfigEntry<float> TornadoSpeed;
        internal static ConfigEntry<float> TornadoSpawnKm;
        internal static ConfigEntry<bool> TornadoDamage;
        internal static ConfigEntry<bool> TornadoStormyWeather;
        internal static ConfigEntry<bool> TornadoStormLight;
        internal static ConfigEntry<float> HurricaneWind;
        internal static ConfigEntry<float> HurricaneRadiusKm;
        internal static ConfigEntry<float> HurricaneEyeKm;
        internal static ConfigEntry<float> HurricaneSpawnKm;
        internal static ConfigEntry<float> HurricaneSpeed;
        internal static ConfigEntry<bool> HurricaneWeather;
        internal static ConfigEntry<bool> HurricaneClouds;
        internal static ConfigEntry<float> TsunamiHeight;
        internal static ConfigEntry<float> TsunamiSpeed;
        internal static ConfigEntry<float> TsunamiStartKm;
        internal static ConfigEntry<float> TsunamiWidthKm;
        internal static ConfigEntry<bool> TsunamiPush;
        internal static ConfigEntry<TsunamiOrigin> TsunamiFrom;
        internal static ConfigEntry<bool> RainOnGlass;
        internal static ConfigEntry<bool> RainOnLens;
        internal static ConfigEntry<bool> CloudMoistureOn;
        internal static ConfigEntry<bool> DistantLightning;
        internal static ConfigEntry<bool> MorningFog;
        internal static ConfigEntry<float> RainDropAmount;
        internal static ConfigEntry<float> DropGrip;
        internal static ConfigEntry<float> DropSize;
        internal static ConfigEntry<float> CloudMoistureAmount;
        internal static ConfigEntry<float> LightningFrequency;
        internal static ConfigEntry<float> MorningFogStrength;
        internal static ConfigEntry<float> MorningFogBrightness;
        internal static ConfigEntry<float> FoggyMorningChance;
        internal static ConfigEntry<bool> ShareWeather;
        internal static ConfigEntry<FogAmount> MorningFogAmount;

        /// <summary>
        /// Set in Awake. The static menu lambdas reach the instance only through this field, so a
        /// button pressed before Awake does nothing.
        /// </summary>
        private static Plugin _instance;
        /// <summary>
        /// The last FlightSceneScript seen, compared by reference each frame to detect entering,
        /// leaving or switching flights.
        /// </summary>
        private FlightSceneScript _scene;
        private WeatherSounds _sounds;
        /// <summary>
        /// Snow and weather life are created once and reused across flights, so they are shut down
        /// rather than replaced; the other events are null whenever they are not running.
        /// </summary>
        private readonly Snow _snow = new Snow();
        private readonly WeatherLife _life = new WeatherLife();
        /// <summary>
        /// A stopping event stays in its field until it reports Finished, at which point Update
        /// destroys it and clears the field.
        /// </summary>
        private Blizzard _blizzard;
        private Tornado _tornado;
        private Hurricane _hurricane;
        private Tsunami _tsunami;
        /// <summary>
        /// The last menu message and the unscaled time it was set; StatusRows shows it only for 30
        /// s after that time.
        /// </summary>
        private string _status = "";
        private float _statusTime;
        /// <summary>
        /// These are the defaults of FoggyMorningChance and of its old name, and MigrateFogChance
        /// uses them to tell a changed value from an untouched one.
        /// </summary>
        private const float FoggyMorningDefault = 0.75f;
        private const float OldMorningFogDefault = 0.5f;

        void Awake()
        {
            // Logging is wired up first so that everything after this point, including the shared
            // library's log source, can report problems.
            Log = Logger;
            SharedLog.Source = Log;
            _instance = this;

            // A value outside its range is brought back inside it, so here Amount always stays
            // between 0.1 and 1.
            SnowAmount = Config.Bind("Snow", "Amount", 1.0f, new ConfigDescription(
                "How white the ground gets once the snow has built up fully.",
                new AcceptableValueRange<float>(0.1f, 1f),
                new object[] { "valdaren:label=Snow Amount", "valdaren:percent", "valdaren:step=0.05" }));
            // This is measured above sea level; the status row subtracts World.SeaLevel from the
            // snow line for the same reason.
            SnowLine = Config.Bind("Snow", "LowestAltitude", 0f, new ConfigDescription(
                "How low the snow reaches (metres above sea level). 0 = down to the beaches.",
                new AcceptableValueRange<float>(0f, 2000f),
                new object[] { "valdaren:label=Snow Down To", "valdaren:unit= m", "valdaren:step=50" }));
            // The build-up and melt times are both in minutes, which keeps them separate from the
            // per-frame seconds that Update passes on.
            SnowBuildUpMinutes = Config.Bind("Snow", "BuildUpMinutes", 8f, new ConfigDescription(
                "Minutes for the snow line to creep from the peaks down to the lowest altitude.",
                new AcceptableValueRange<float>(1f, 60f),
                new object[] { "valdaren:label=Build-up Time", "valdaren:unit= min", "valdaren:step=1" }));
            SnowMeltMinutes = Config.Bind("Snow", "MeltMinutes", 4f, new ConfigDescription(
                "Minutes for the snow to melt back to normal after it stops.",
                new AcceptableValueRange<float>(0.5f, 30f),
                new object[] { "valdaren:label=Melt Time", "valdaren:unit= min", "valdaren:step=0.5" }));
            SnowFlurries = Config.Bind("Snow", "Flurries", true, new ConfigDescription(
                "Falling snowflakes around the camera while it snows.", null,
                new object[] { "valdaren:label=Falling Snow" }));
            SnowFlurryParticles = Config.Bind("Snow", "SnowflakeCount", 12000, new ConfigDescription(
                "Maximum number of falling snowflakes around the camera (lower = faster).",
                new AcceptableValueRange<int>(1000, 40000),
                new object[] { "valdaren:label=Snowflakes" }));
            SnowFog = Config.Bind("Snow", "Fog", 0.4f, new ConfigDescription(
                "How much the falling snow cuts visibility (0 = none, 1 = as thick as the game's heavy fog).",
                new AcceptableValueRange<float>(0f, 1f),
                new object[] { "valdaren:label=Snow Fog", "valdaren:percent", "valdaren:step=0.05" }));
            SnowOvercast = Config.Bind("Snow", "OvercastWhileSnowing", true, new ConfigDescription(
                "Turn the sky overcast while it snows.", null,
                new object[] { "valdaren:label=Overcast While Snowing" }));

            BlizzardIntensity = Config.Bind("Blizzard", "Intensity", 1.0f, new ConfigDescription(
                "How hard a blizzard blows snow: snow density, whiteout and the wind's sound.",
                new AcceptableValueRange<float>(0.2f, 1f),
                new object[] { "valdaren:label=Blizzard Intensity", "valdaren:percent", "valdaren:step=0.05" }));
            // While a blizzard exists, Update passes its TractionFactor to Traction.Apply every
            // host frame; without one it passes 1.
            BlizzardTraction = Config.Bind("Blizzard", "Traction", 0.7f, new ConfigDescription(
                "Grip left on your own craft's wheels in a blizzard (100% = normal). 60–75% slides a bit but you can still land, brake and drive. Other players' crafts are never touched.",
                new AcceptableValueRange<float>(0.4f, 1f),
                new object[] { "valdaren:label=Traction", "valdaren:percent", "valdaren:step=0.05" }));
            BlizzardWind = Config.Bind("Blizzard", "WindSpeed", 18f, new ConfigDescription(
                "Mean wind in a blizzard (m/s); gusts swing roughly 0.55–1.45 times this.",
                new AcceptableValueRange<float>(5f, 35f),
                new object[] { "valdaren:label=Wind Strength", "valdaren:unit= m/s", "valdaren:step=1" }));
            BlizzardSnowflakes = Config.Bind("Blizzard", "SnowflakeCount", 30000, new ConfigDescription(
                "Maximum number of blowing snowflakes around the camera in a blizzard (lower = faster).",
                new AcceptableValueRange<int>(5000, 60000),
                new object[] { "valdaren:label=Blizzard Snowflakes" }));
            BlizzardWhiteout = Config.Bind("Blizzard", "Whiteout", 0.9f, new ConfigDescription(
                "How much a blizzard cuts visibility near the ground (1 = as thick as the game's heavy fog). Less higher up.",
                new AcceptableValueRange<float>(0f, 1f),
                new object[] { "valdaren:label=Whiteout", "valdaren:percent", "valdaren:step=0.05" }));

            TornadoWind = Config.Bind("Tornado", "WindSpeed", 85f, new ConfigDescription(
                "Peak wind at the edge of the core (m/s). 50 ≈ EF1, 85 ≈ EF3, 120+ ≈ EF5.",
                new AcceptableValueRange<float>(20f, 140f),
                new object[] { "valdaren:label=Tornado Wind", "valdaren:unit= m/s", "valdaren:step=5" }));
            TornadoCoreRadius = Config.Bind("Tornado", "CoreRadius", 200f, new ConfigDescription(
                "Radius of the violent core (metres).",
                new AcceptableValueRange<float>(80f, 400f),
                new object[] { "valdaren:label=Core Radius", "valdaren:unit= m", "valdaren:step=10" }));
            TornadoReachKm = Config.Bind("Tornado", "ReachKm", 1.5f, new ConfigDescription(
                "Distance at which its winds die out.",
                new AcceptableValueRange<float>(0.5f, 4f),
                new object[] { "valdaren:label=Wind Reach", "valdaren:unit= km", "valdaren:step=0.1" }));
            TornadoSpeed = Config.Bind("Tornado", "TravelSpeed", 12f, new ConfigDescription(
                "How fast it wanders across the ground (m/s).",
                new AcceptableValueRange<float>(0f, 40f),
                new object[] { "valdaren:label=Travel Speed", "valdaren:unit= m/s", "valdaren:step=1" }));
            TornadoSpawnKm = Config.Bind("Tornado", "SpawnDistanceKm", 3f, new ConfigDescription(
                "How far ahead of you it touches down (land preferred).",
                new AcceptableValueRange<float>(0.5f, 10f),
                new object[] { "valdaren:label=Spawn Distance", "valdaren:unit= km", "valdaren:step=0.5" }));
            TornadoDamage = Config.Bind("Tornado", "Damage", true, new ConfigDescription(
                "Your craft takes small, repeated damage while inside the core.", null,
                new object[] { "valdaren:label=Core Damage" }));
            TornadoStormyWeather = Config.Bind("Tornado", "StormyWeather", true, new ConfigDescription(
                "Switch the weather to a dark heavy storm while a tornado is on.", null,
                new object[] { "valdaren:label=Stormy Sky" }));
            TornadoStormLight = Config.Bind("Tornado", "DimStormLight", true, new ConfigDescription(
                "Dimmer, grey storm light when you are near the tornado.", null,
                new object[] { "valdaren:label=Dim Storm Light" }));

            HurricaneWind = Config.Bind("Hurricane", "WindSpeed", 55f, new ConfigDescription(
                "Peak sustained wind in the eye wall (m/s). 33 = Category 1, 50 = Cat 3, 70 = Cat 5.",
                new AcceptableValueRange<float>(20f, 90f),
                new object[] { "valdaren:label=Hurricane Wind", "valdaren:unit= m/s", "valdaren:step=1" }));
            HurricaneRadiusKm = Config.Bind("Hurricane", "RadiusKm", 60f, new ConfigDescription(
                "Size of the storm (radius).",
                new AcceptableValueRange<float>(15f, 150f),
                new object[] { "valdaren:label=Storm Radius", "valdaren:unit= km", "valdaren:step=5" }));
            HurricaneEyeKm = Config.Bind("Hurricane", "EyeRadiusKm", 6f, new ConfigDescription(
                "Radius of the calm eye (the strongest winds are just outside it).",
                new AcceptableValueRange<float>(2f, 20f),
                new object[] { "valdaren:label=Eye Radius", "valdaren:unit= km", "valdaren:step=0.5" }));
            HurricaneSpawnKm = Config.Bind("Hurricane", "SpawnDistanceKm", 30f, new ConfigDescription(
                "How far from you the centre forms (over open water).",
                new AcceptableValueRange<float>(5f, 100f),
                new object[] { "valdaren:label=Spawn Distance", "valdaren:unit= km", "valdaren:step=1" }));
            HurricaneSpeed = Config.Bind("Hurricane", "TravelSpeed", 10f, new ConfigDescription(
                "How fast the storm drifts (m/s). It heads roughly towards where you were when it formed.",
                new AcceptableValueRange<float>(0f, 40f),
                new object[] { "valdaren:label=Travel Speed", "valdaren:unit= m/s", "valdaren:step=1" }));
            HurricaneWeather = Config.Bind("Hurricane", "StormWeather", true, new ConfigDescription(
                "Rain and storm weather that follows your distance from the eye.", null,
                new object[] { "valdaren:label=Storm Weather" }));
            HurricaneClouds = Config.Bind("Hurricane", "StormClouds", true, new ConfigDescription(
                "The eye wall and spiral rain bands (applies to the next hurricane).", null,
                new object[] { "valdaren:label=Eye Wall & Rain Bands" }));

            TsunamiHeight = Config.Bind("Tsunami", "Height", 60f, new ConfigDescription(
                "Height of the wave above sea level. Taller waves are also wider.",
                new AcceptableValueRange<float>(5f, 200f),
                new object[] { "valdaren:label=Wave Height", "valdaren:unit= m", "valdaren:step=5" }));
            TsunamiSpeed = Config.Bind("Tsunami", "Speed", 80f, new ConfigDescription(
                "How fast the wave travels (m/s).",
                new AcceptableValueRange<float>(20f, 250f),
                new object[] { "valdaren:label=Wave Speed", "valdaren:unit= m/s", "valdaren:step=5" }));
            TsunamiStartKm = Config.Bind("Tsunami", "StartDistanceKm", 20f, new ConfigDescription(
                "How far offshore the wave starts.",
                new AcceptableValueRange<float>(5f, 60f),
                new object[] { "valdaren:label=Start Distance", "valdaren:unit= km", "valdaren:step=1" }));
            TsunamiWidthKm = Config.Bind("Tsunami", "CrestLengthKm", 30f, new ConfigDescription(
                "Length of the wave crest (side to side).",
                new AcceptableValueRange<float>(5f, 80f),
                new object[] { "valdaren:label=Crest Length", "valdaren:unit= km", "valdaren:step=1" }));
            // The Auto choice also changes the SendTsunami message, which then adds "(open sea)".
            TsunamiFrom = Config.Bind("Tsunami", "From", TsunamiOrigin.Auto, new ConfigDescription(
                "Compass direction the wave comes from, heading towards you. Auto = from the open sea.",
                null, new object[] { "valdaren:label=Comes From" }));
            TsunamiPush = Config.Bind("Tsunami", "CarryCraft", true, new ConfigDescription(
                "The wave carries your craft along while you are under its surface.", null,
                new object[] { "valdaren:label=Carry Craft" }));

            RainOnGlass = Config.Bind("Weather Life", "RainOnWindshield", true, new ConfigDescription(
                "Raindrops on your craft's glass (canopy, windows), seen from inside and outside: small drops cling, big ones run slowly in rivulets.", null,
                new object[] { "valdaren:label=Rain on Glass" }));
            RainOnLens = Config.Bind("Weather Life", "RainOnCameraLens", false, new ConfigDescription(
                "A few subtle raindrops on the lens in outside camera views (chase, orbit…).", null,
                new object[] { "valdaren:label=Rain on Camera Lens" }));
            RainDropAmount = Config.Bind("Weather Life", "RaindropAmount", 1f, new ConfigDescription(
                "How many raindrops hit the glass.",
                new AcceptableValueRange<float>(0.25f, 2f),
                new object[] { "valdaren:label=Raindrop Amount", "valdaren:percent", "valdaren:step=0.05" }));
            DropGrip = Config.Bind("Weather Life", "DropGrip", 1f, new ConfigDescription(
                "How hard raindrops cling to the glass: higher = they stay put longer and run more slowly; lower = they run off sooner.",
                new AcceptableValueRange<float>(0.25f, 3f),
                new object[] { "valdaren:label=Drop Grip", "valdaren:percent", "valdaren:step=0.05" }));
            DropSize = Config.Bind("Weather Life", "DropSize", 1f, new ConfigDescription(
                "How big the raindrops on the glass look.",
                new AcceptableValueRange<float>(0.5f, 2f),
                new object[] { "valdaren:label=Drop Size", "valdaren:percent", "valdaren:step=0.05" }));
            CloudMoistureOn = Config.Bind("Weather Life", "CloudMoisture", true, new ConfigDescription(
                "Flying through a cloud wets the glass even without rain: the same drops as rain, as if it rained as hard as the cloud is wet, then they dry off after the cloud (faster at speed). Needs Rain on Glass.", null,
                new object[] { "valdaren:label=Cloud Moisture" }));
            CloudMoistureAmount = Config.Bind("Weather Life", "CloudMoistureAmount", 1f, new ConfigDescription(
                "How much water a cloud puts on the glass, as a rain strength: 1 = rain as hard as the cloud is wet, lower = lighter, higher = heavier.",
                new AcceptableValueRange<float>(0.25f, 2f),
                new object[] { "valdaren:label=Cloud Moisture Amount", "valdaren:percent", "valdaren:step=0.05" }));
            DistantLightning = Config.Bind("Weather Life", "DistantLightning", true, new ConfigDescription(
                "Lightning flashes in storm clouds around you and on the horizon (brightest at night), followed by thunder (Sounds section).", null,
                new object[] { "valdaren:label=Distant Lightning" }));
            LightningFrequency = Config.Bind("Weather Life", "FlashesPerMinute", 6f, new ConfigDescription(
                "Lightning flashes per minute in a full storm (fewer in lighter weather).",
                new AcceptableValueRange<float>(1f, 30f),
                new object[] { "valdaren:label=Lightning Frequency", "valdaren:unit=/min", "valdaren:step=1" }));
            MorningFog = Config.Bind("Weather Life", "MorningFog", true, new ConfigDescription(
                "Fog pooling in the valleys, basins, river corridors, coastal lowlands and sheltered bays around you at dawn, burning off as the sun climbs. The game's overall fog is not changed.", null,
                new object[] { "valdaren:label=Morning Fog" }));
            MorningFogStrength = Config.Bind("Weather Life", "MorningFogStrength", 0.7f, new ConfigDescription(
                "How dense and deep the valley fog banks are (and how big their puffs).",
                new AcceptableValueRange<float>(0.1f, 1f),
                new object[] { "valdaren:label=Fog Strength", "valdaren:percent", "valdaren:step=0.05" }));
            MorningFogBrightness = Config.Bind("Weather Life", "MorningFogBrightness", 1f, new ConfigDescription(
                "How bright the morning fog looks. The fog is white and shows the light on it, like the game's clouds (dark before dawn, dim blue-grey at first light, golden on the sunlit side at sunrise, white in full day); this scales that. Lower it if it looks too bright.",
                new AcceptableValueRange<float>(0.2f, 1.5f),
                new object[] { "valdaren:label=Fog Brightness", "valdaren:percent", "valdaren:step=0.05" }));
            MorningFogAmount = Config.Bind("Weather Life", "MorningFogAmount", FogAmount.Normal, new ConfigDescription(
                "How much of the low ground fills with fog on a foggy morning. Light: only the deeper valleys and sheltered inlets. Normal: most valleys, river corridors, bays and coastal lowlands. Heavy: nearly all low ground, deeper.",
                null,
                new object[] { "valdaren:label=Fog Amount" }));
            // This must be bound before MigrateFogChance runs, because the migration reads and may
            // overwrite its Value.
            FoggyMorningChance = Config.Bind("Weather Life", "FoggyMorningChance", FoggyMorningDefault, new ConfigDescription(
                "Chance that a given morning is foggy (rolled when dawn starts).",
                new AcceptableValueRange<float>(0f, 1f),
                new object[] { "valdaren:label=Fog Chance", "valdaren:percent", "valdaren:step=0.05" }));
            // The setting used to be called MorningFogChance. An old value that was changed from its
            // default of 0.5 is copied across (if the new setting is still at its default); an old 0.5
            // is simply dropped.
            MigrateFogChance();

            WeatherSoundsOn = Config.Bind("Sounds", "WeatherSounds", true, new ConfigDescription(
                "Wind of blizzards, tornadoes and hurricanes, thunder after lightning, and rain on the glass. Local only; muffled in the cockpit.", null,
                new object[] { "valdaren:label=Weather Sounds" }));
            WeatherSoundsVolume = Config.Bind("Sounds", "Volume", 1f, new ConfigDescription(
                "Overall volume of the weather sounds.",
                new AcceptableValueRange<float>(0f, 1.5f),
                new object[] { "valdaren:label=Volume", "valdaren:percent", "valdaren:step=0.05" }));
            ThunderOn = Config.Bind("Sounds", "Thunder", true, new ConfigDescription(
                "Thunder after each lightning flash, delayed by its distance (sound travels about 1 km in 3 s).", null,
                new object[] { "valdaren:label=Thunder" }));
            RainOnGlassVolume = Config.Bind("Sounds", "RainOnGlassVolume", 1f, new ConfigDescription(
                "Volume of the rain pattering on the glass in cockpit view (100% is already well below the recording).",
                new AcceptableValueRange<float>(0f, 2f),
                new object[] { "valdaren:label=Rain On Glass Volume", "valdaren:percent", "valdaren:step=0.05" }));

            // Besides whatever reads it elsewhere, the host status rows read this to explain what
            // connected players get.
            ShareWeather = Config.Bind("Multiplayer", "ShareWeatherWithPlayers", false, new ConfigDescription(
                "The game sends the host's weather and turbulence to every player, wherever they are. So while other people are connected to your game, the events leave the weather and turbulence alone (you still get the tornado, eye wall, rain bands, snow, wave and wind yourself). Turn this on to let them change everyone's weather and turbulence too; a hurricane then gives everyone a steady storm. Single player, or hosting with nobody connected, always changes the weather.",
                null, new object[] { "valdaren:label=Share Weather With Players" }));

            // The patched-method count logged below comes from this Harmony instance, so it
            // reflects what was actually patched under Guid.
            var harmony = new Harmony(Guid);
            Patching.PatchAll(harmony, typeof(Plugin).Assembly);
            // Log how many game methods are patched.
            Log.LogInfo($"Patched {harmony.GetPatchedMethods().Count()} game methods.");
            // Lightning.Struck is pointed at the sounds, so each strike reaches OnStrike. The
            // sounds load from a data/sounds folder next to the plugin file, and a null directory
            // falls back to a relative path.
            _sounds = new WeatherSounds();
            // OnDestroy clears this static hook so strikes stop calling into sounds that have been
            // destroyed.
            Lightning.Struck = _sounds.OnStrike;
            StartCoroutine(_sounds.Load(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Info.Location) ?? "", "data", "sounds")));
            Log.LogInfo("Extreme Weather 0.5.6 loaded.");
        }

        /// <summary>
        /// The raw config file is scanned for the old key, and the old entry is bound only if the
        /// file holds it, so Bind picks up the stored value. It then removes that entry and saves.
        /// The old value is copied only when it differs from 0.5 and the new setting is still 0.75.
        /// For example, old 0.3 with new 0.75 gives 0.3, and old 0.5 is dropped. Old 0.3 leaves the
        /// new setting alone if it is already 0.6. Any exception becomes a warning.
        /// </summary>
        void MigrateFogChance()
        {
            try
            {
                string path = Config.ConfigFilePath;
                // With no config file there is nothing to migrate, so the method returns without
                // binding the old key.
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;
                string text = System.IO.File.ReadAllText(path);
                // The pattern matches a line that starts, after optional whitespace, with
                // MorningFogChance followed by optional whitespace and '='.
                if (!System.Text.RegularExpressions.Regex.IsMatch(text, @"^\s*MorningFogChance\s*=", System.Text.RegularExpressions.RegexOptions.Multiline)) return;

                // Drop the old entry from the file; remember its value first so it can be migrated.
                var oldDef = new ConfigDefinition("Weather Life", "MorningFogChance");
                var old = Config.Bind(oldDef, OldMorningFogDefault, new ConfigDescription("Old name of FoggyMorningChance."));
                // The value is clamped to 0..1 before comparing, so an out-of-range number in the
                // file still migrates as a valid chance.
                float oldValue = Mathf.Clamp01(old.Value);
                // Removing the definition means the Save below writes the file without the old
                // key.
                Config.Remove(oldDef);

                // A tolerance of 0.001 is used on both sides, so float round-off in the stored
                // text does not count as a user change.
                if (Mathf.Abs(oldValue - OldMorningFogDefault) > 0.001f && Mathf.Abs(FoggyMorningChance.Value - FoggyMorningDefault) < 0.001f)
                {
                    FoggyMorningChance.Value = oldValue;
                    Log.LogInfo($"Moved your fog chance ({oldValue:P0}) from the old MorningFogChance setting to FoggyMorningChance.");
                }
                // The file is saved whether or not the value was copied, so the old key is always
                // gone from it afterwards.
                Config.Save();
            }
            catch (Exception e)
            {
                Log.LogWarning("Couldn't tidy the old MorningFogChance setting: " + e.Message);
            }
        }

        void Update()
        {
            try
            {
                // A reference comparison catches entering a flight, leaving one (scene becomes
                // null) and switching flights. Each change shuts every event down as an unload,
                // and the handler is subscribed to the new scene, which removes itself when that
                // scene unloads.
                var scene = FlightSceneScript.Instance;
                if (scene != _scene)
                {
                    ShutdownAll(true);
                    _life.Shutdown();
                    _scene = scene;
                    if (scene != null) scene.FlightSceneUnloading += OnFlightSceneUnloading;
                }
                // Nothing runs until the scene has a local player, which also skips WeatherControl
                // and Atmosphere for that frame.
                if (scene == null || scene.LocalPlayer == null) return;

                float dt = Time.deltaTime;

                // Follow the host: weather and turbulence are shared, so everyone sees the same.
                if (!World.IsHost)
                {
                    // On a client, any running event is torn down with sceneUnloading false, so
                    // traction and weather are restored rather than forgotten. The early return
                    // keeps clients from stepping events or applying weather.
                    if (_tornado != null || _hurricane != null || _tsunami != null || _blizzard != null || _snow.Active)
                        ShutdownAll(false);
                    return;
                }

                // The blizzard is stepped first, so that this frame's Stopping and Finished state
                // decides BlizzardFalling and the traction factor below.
                if (_blizzard != null)
                {
                    _blizzard.Update(dt);
                    if (_blizzard.Finished) { _blizzard.Destroy(); _blizzard = null; }
                }

                // This is true only while a blizzard exists and is not stopping, and it lets snow
                // build under a blizzard; the status row shows that as "Building up (blizzard)".
                _snow.BlizzardFalling = _blizzard != null && !_blizzard.Stopping;
                // Traction is applied every host frame, with factor 1 when no blizzard exists.
                Traction.Apply(_blizzard != null ? _blizzard.TractionFactor : 1f);
                _snow.Update(dt);

                // The tornado, hurricane and tsunami share one pattern: step the event, then
                // destroy it and null the field once it is Finished, so the matching Start can
                // create a fresh one.
                if (_tornado != null)
                {
                    _tornado.Update(dt);
                    if (_tornado.Finished) { _tornado.Destroy(); _tornado = null; }
                }
                if (_hurricane != null)
                {
                    _hurricane.Update(dt);
                    if (_hurricane.Finished) { _hurricane.Destroy(); _hurricane = null; }
                }
                if (_tsunami != null)
                {
                    _tsunami.Update(dt);
                    if (_tsunami.Finished) { _tsunami.Destroy(); _tsunami = null; }
                }

                // This runs after every event has been stepped for the frame, followed by the
                // atmosphere step.
                WeatherControl.Apply(dt);
                Atmosphere.Step(dt);
            }
            catch (Exception e)
            {
                // An exception skips the rest of this frame's steps and is logged again on each
                // frame in which it recurs.
                Log.LogError($"Update failed: {e}");
            }
        }

        /// <summary>
        /// The tsunami's physics step runs on the fixed timestep. Update's early returns do not
        /// apply here, so flight and host are checked again.
        /// </summary>
        void FixedUpdate()
        {
            try
            {
                if (_tsunami != null && World.InFlight && World.IsHost) _tsunami.FixedUpdate(Time.fixedDeltaTime);
            }
            catch (Exception e)
            {
                Log.LogError($"FixedUpdate failed: {e}");
            }
        }

        // Glass, lens and morning fog go in after the game's weather has been applied, so they aren't
        // overwritten with its defaults. Only the host applies the atmosphere light.
        void LateUpdate()
        {
            bool inFlight = World.InFlight;
            if (inFlight)
            {
                // The weather-life hooks run for clients as well; only the atmosphere light is
                // limited to the host.
                _life.BeforeLight();
                try { if (World.IsHost) Atmosphere.ApplyLight(); }
                catch (Exception e) { Log.LogError($"LateUpdate failed: {e}"); }
                _life.LateUpdate();
            }

            // Thunder is delayed and may fire on the menu as well as in flight.
            _sounds?.Tick(inFlight);
        }

        /// <summary>
        /// The handler unsubscribes from the scene that raised the event, so it is never attached
        /// twice to one scene. Update later notices the scene change and calls ShutdownAll(true)
        /// again, by which time the event fields are already null.
        /// </summary>
        void OnFlightSceneUnloading(object sender, EventArgs e)
        {
            try
            {
                if (sender is FlightSceneScript scene) scene.FlightSceneUnloading -= OnFlightSceneUnloading;
                ShutdownAll(true);
                _life.Shutdown();
                // Sounds are stopped only here and in OnDisable; ShutdownAll itself leaves the
                // sounds alone.
                _sounds?.StopAll();
            }
            catch (Exception ex)
            {
                Log.LogError($"Scene unload cleanup failed: {ex}");
            }
        }

        void OnApplicationQuit()
        {
            // Quitting counts as an unload, so Traction.Forget runs instead of Traction.Restore.
            ShutdownAll(true);
            _life.Shutdown();
        }

        /// <summary>
        /// Only traction and sounds are reset here; the events and weather stay as they are.
        /// </summary>
        void OnDisable()
        {
            try { Traction.Restore(); _sounds?.StopAll(); }
            catch (Exception e) { Log?.LogWarning("Disable cleanup: " + e.Message); }
        }

        /// <summary>
        /// This tears down with sceneUnloading false, which restores traction, then clears the
        /// static lightning hook before destroying the sounds.
        /// </summary>
        void OnDestroy()
        {
            try
            {
                ShutdownAll(false);
                Lightning.Struck = null;
                _sounds?.Destroy();
            }
            catch (Exception e) { Log?.LogWarning("Unload cleanup: " + e.Message); }
        }

        /// <summary>
        /// wasActive is captured before anything is torn down, so the closing log line appears only
        /// when something was actually running. The event fields are cleared outside the try, so
        /// they are dropped even if a Destroy throws. sceneUnloading chooses Traction.Forget over
        /// Traction.Restore and is passed on to the snow shutdown. Traction and snow each have
        /// their own try, so one failure does not stop the later steps. WeatherControl.Restore and
        /// Atmosphere.Reset always run.
        /// </summary>
        internal void ShutdownAll(bool sceneUnloading)
        {
            bool wasActive = _tornado != null || _hurricane != null || _tsunami != null || _blizzard != null || _snow.Active || WeatherControl.Overriding;

            try { _blizzard?.Destroy(); _tornado?.Destroy(); _hurricane?.Destroy(); _tsunami?.Destroy(); }
            catch (Exception e) { Log.LogWarning("Cleanup: " + e.Message); }
            _blizzard = null; _tornado = null; _hurricane = null; _tsunami = null;
            WindField.Clear();

            try
            {
                if (sceneUnloading) Traction.Forget(); else Traction.Restore();
            }
            catch (Exception e) { Log.LogWarning("Traction cleanup: " + e.Message); }

            try { _snow.Shutdown(sceneUnloading); }
            catch (Exception e) { Log.LogWarning("Snow cleanup: " + e.Message); }

            WeatherControl.Restore();
            Atmosphere.Reset();

            if (wasActive) Log.LogInfo("All weather events stopped (" + (sceneUnloading ? "flight unloading" : "stopped") + ").");
        }

        // ----- ValdarenMenu -----

        public static System.Collections.Generic.IEnumerable<(string label, Action action)> ValdarenMenuActions
        {
            // The getter builds a new array on every read. Every button except Lightning Flash
            // goes through Act; the flash checks only that a flight is running, so clients can use
            // it too.
            get => new (string, Action)[]
            {
                ("Start Snow",        () => _instance?.Act(i => i.StartSnow())),
                ("Stop Snow",         () => _instance?.Act(i => i.StopSnow())),
                ("Send Tsunami",      () => _instance?.Act(i => i.SendTsunami())),
                ("Start Tornado",     () => _instance?.Act(i => i.StartTornado())),
                ("Stop Tornado",      () => _instance?.Act(i => i.StopTornado())),
                ("Stop Tsunami",      () => _instance?.Act(i => i.StopTsunami())),
                ("Start Hurricane",   () => _instance?.Act(i => i.StartHurricane())),
                ("Stop Hurricane",    () => _instance?.Act(i => i.StopHurricane())),
                ("Stop All",          () => _instance?.Act(i => i.StopAll())),
                ("Start Blizzard",    () => _instance?.Act(i => i.StartBlizzard())),
                ("Stop Blizzard",     () => _instance?.Act(i => i.StopBlizzard())),
                ("Lightning Flash",   () => _instance?.TestLightning()),
            };
        }

        void TestLightning()
        {
            // The flash's own result string becomes the status message, and outside a flight a
            // hint is shown instead.
            try { Say(World.InFlight ? _life.TestFlash() : "Start a flight first."); }
            catch (Exception e) { Log.LogError($"Lightning test failed: {e}"); Say("That didn't work (see the BepInEx log)."); }
        }

        /// <summary>
        /// The checks run in order: flight first, then host, then the action, whose returned string
        /// becomes the status message. Any exception is logged and replaced by a short message.
        /// </summary>
        void Act(Func<Plugin, string> action)
        {
            try
            {
                if (!World.InFlight) Say("Start a flight first.");
                else if (!World.IsHost) Say("Only the host can change the weather.");
                else Say(action(this));
            }
            catch (Exception e)
            {
                Log.LogError($"Menu action failed: {e}");
                Say("That didn't work (see the BepInEx log).");
            }
        }

        /// <summary>
        /// A null message is stored as empty, which StatusRows then skips. Unscaled time keeps the
        /// 30 s display window unaffected by the game's time scale.
        /// </summary>
        void Say(string message)
        {
            _status = message ?? "";
            _statusTime = Time.unscaledTime;
        }

        string StartSnow()
        {
            _snow.Start();
            // Problem is read after Start, so any problem reported by this start shows up in the
            // message.
            return _snow.Problem == null ? "It's starting to snow." : $"Snowing, but: {_snow.Problem}.";
        }

        string StopSnow()
        {
            // Active but not Snowing means the snow has stopped and is melting, which gets its own
            // reply.
            if (!_snow.Snowing) return _snow.Active ? "The snow is already melting." : "It isn't snowing.";
            _snow.Stop();
            return "Snow stopped; it will melt.";
        }

        string StartBlizzard()
        {
            // A blizzard that is still stopping does not block a new one: it is destroyed at once
            // and replaced. Tornado, hurricane and tsunami (using Dissipating) follow the same
            // rule.
            if (_blizzard != null && !_blizzard.Stopping) return "A blizzard is already blowing.";
            _blizzard?.Destroy();
            _blizzard = Blizzard.Spawn();
            return "A blizzard is coming in.";
        }

        string StopBlizzard()
        {
            if (_blizzard == null || _blizzard.Stopping) return "There is no blizzard.";
            _blizzard.Stop();
            return "The blizzard is easing off; the snow will melt.";
        }

        string StartTornado()
        {
            if (_tornado != null && !_tornado.Stopping) return "A tornado is already on.";
            _tornado?.Destroy();
            _tornado = Tornado.Spawn();
            // The tornado's Base position is described through World.Describe for the message.
            return $"Tornado touched down {World.Describe(_tornado.Base)}.";
        }

        string StopTornado()
        {
            if (_tornado == null || _tornado.Stopping) return "There is no tornado.";
            _tornado.Stop();
            return "Tornado is dissipating.";
        }

        string StartHurricane()
        {
            if (_hurricane != null && !_hurricane.Stopping) return "A hurricane is already on.";
            _hurricane?.Destroy();
            _hurricane = Hurricane.Spawn();
            return $"Hurricane formed {World.Describe(_hurricane.Center)}.";
        }

        string StopHurricane()
        {
            if (_hurricane == null || _hurricane.Stopping) return "There is no hurricane.";
            _hurricane.Stop();
            return "Hurricane is weakening.";
        }

        string SendTsunami()
        {
            if (_tsunami != null && !_tsunami.Dissipating) return "A tsunami is already on its way.";
            _tsunami?.Destroy();
            _tsunami = Tsunami.Spawn();
            // The suffix is chosen in order. For example, with Auto and a crest wave the message
            // is "Tsunami coming from the <compass> (open sea).". Without the crest the
            // visual-only note wins over the fallback note.
            return $"Tsunami coming from the {_tsunami.FromCompass}" +
                (TsunamiFrom.Value == TsunamiOrigin.Auto ? " (open sea)" : "") +
                (_tsunami.UsingCrest ? "." : _tsunami.VisualOnly ? " (visual wave only: other players are connected)." : " (fallback wave, see log).");
        }

        string StopTsunami()
        {
            if (_tsunami == null || _tsunami.Dissipating) return "There is no tsunami.";
            _tsunami.Dissipate();
            return "Tsunami is dissipating.";
        }

        string StopAll()
        {
            // Each event is asked to wind down on its own rather than being torn down, so it stays
            // visible in the status rows until it reports Finished. The snow's Stop is called even
            // when it is not snowing.
            _snow.Stop();
            _blizzard?.Stop();
            _tornado?.Stop();
            _hurricane?.Stop();
            _tsunami?.Dissipate();
            return "Stopping everything.";
        }

        public static Func<IEnumerable<(string label, string value)>> ValdarenMenuStatus => () =>
        {
            // ToList runs the lazy iterator inside this try, so exceptions from StatusRows become
            // a status row instead of surfacing later during enumeration. With no instance the
            // list is empty.
            try { return _instance?.StatusRows().ToList() ?? new List<(string, string)>(); }
            catch (Exception e) { return new List<(string, string)> { ("Status unavailable", e.Message) }; }
        };

        IEnumerable<(string label, string value)> StatusRows()
        {
            if (!World.InFlight)
            {
                yield return ("Start a flight to use Extreme Weather.", "");
                yield break;
            }
            // Clients get only the notice, the weather-life rows, the sounds and a recent message,
            // with none of the event rows.
            if (!World.IsHost)
            {
                yield return ("The host controls the weather; these buttons only work for the host.", "");
                foreach (var row in _life.Status()) yield return row;
                if (_sounds != null) yield return ("Weather sounds", _sounds.Status());
                if (!string.IsNullOrEmpty(_status) && Time.unscaledTime - _statusTime < 30f)
                    yield return (_status, "");
                yield break;
            }

            yield return ("Wind at you", WindAtPlayer());

            if (Session.OthersPresent)
                yield return ("Other players", ShareWeather.Value
                    ? "Connected: the events change everyone's weather; tsunami is visual only"
                    : "Connected: the shared weather is left alone; tsunami is visual only");

            bool any = false;
            if (_snow.Active)
            {
                any = true;
                float alt = _snow.CurrentSnowLine - World.SeaLevel;
                string lineText = float.IsNaN(alt) ? "" : $", snow line {Mathf.Max(0f, alt):N0} m";
                // Snowing wins over a blizzard build-up, and anything else counts as melting.
                string mode = _snow.Snowing ? "Snowing" : _snow.BlizzardFalling ? "Building up (blizzard)" : "Melting";
                yield return ("Snow", $"{mode} ({_snow.Progress:P0}){lineText}");
            }
            if (_blizzard != null)
            {
                any = true;
                yield return ("Blizzard", _blizzard.Status());
                // The wheel-grip row appears only when traction actually holds wheels on the local
                // craft.
                if (Traction.WheelCount > 0)
                    yield return ("Wheel grip", $"{Traction.Factor:P0} on {Traction.WheelCount} wheel(s) of your craft");
            }
            // The ground-snow problem row does not set any, so it does not stop "None" from
            // appearing.
            if (_snow.Problem != null && _snow.Active) yield return ("Ground snow", _snow.Problem);
            if (_tornado != null) { any = true; yield return ("Tornado", _tornado.Status()); }
            if (_hurricane != null)
            {
                any = true;
                yield return ("Hurricane", _hurricane.Status());
                if (!_hurricane.Stopping)
                {
                    // Where you are relative to the eye wall, which is what you feel.
                    yield return (_hurricane.Zone(), "");
                }
            }
            if (_tsunami != null) { any = true; yield return ("Tsunami", _tsunami.Status()); }
            // "None" appears only when no snow, blizzard, tornado, hurricane or tsunami is
            // present.
            if (!any) yield return ("Active events", "None");

            var weather = WeatherControl.Describe();
            if (weather != null) yield return ("Weather", weather);

            foreach (var row in _life.Status()) yield return row;
            if (_sounds != null) yield return ("Weather sounds", _sounds.Status());

            // The last menu message is shown only for 30 unscaled seconds after Say stored it.
            if (!string.IsNullOrEmpty(_status) && Time.unscaledTime - _statusTime < 30f)
                yield return (_status, "");
        }

        static string WindAtPlayer()
        {
            // The craft's wind velocity, or else the ambient wind plus our
            // extra field at the player's position.
            Vector3 wind;
            var aircraft = World.Scene.LocalPlayer.Aircraft;
            // A craft's own wind velocity is used as it is; only without a craft is the extra
            // field added to the ambient wind.
            if (aircraft != null) wind = aircraft.WindVelocity;
            else wind = World.Scene.WindManager.WindVelocity + WindField.Evaluate(World.PlayerPosition);

            // Speed and direction use only the horizontal part, and vertical wind gets its own
            // phrase when it exceeds 1 m/s.
            var horizontal = new Vector3(wind.x, 0f, wind.z);
            // Negating both components turns the velocity into the direction the wind comes from,
            // and Atan2(x, z) measures that angle from +z towards +x. For example, wind blowing
            // along +z gives Atan2(0, -5) = 180°. Below 0.5 m/s no direction is given.
            string dir = horizontal.magnitude > 0.5f
                ? " from " + World.Compass(Mathf.Atan2(-wind.x, -wind.z) * Mathf.Rad2Deg)
                : "";
            string up = Mathf.Abs(wind.y) > 1f ? $", {(wind.y > 0 ? "up" : "down")} {Mathf.Abs(wind.y):F0} m/s" : "";
            // 1.94384 converts m/s to knots, so 10 m/s reads "10 m/s (19 kt)".
            return $"{horizontal.magnitude:F0} m/s ({horizontal.magnitude * 1.94384f:F0} kt){dir}{up}";
        }

        [HarmonyPatch]
        private static class LevelUnloadPatch
        {
            /// <summary>
            /// The method is looked up by "Type:Method" name, so the game type does not have to be
            /// referenced directly.
            /// </summary>
            static MethodBase TargetMethod() => AccessTools.Method(
                "Assets.Scripts.Environment.VolumetricEnvironment:OnLevelUnloaded");

            // Restore before the volumetric weather object is reset/destroyed.
            static void Prefix()
            {
                // As a Harmony prefix this runs before the game's own unload code, and it restores
                // the weather only while an override is active.
                try { if (WeatherControl.Overriding) WeatherControl.Restore(); }
                catch (Exception e) { Plugin.Log.LogWarning("Weather restore on unload failed: " + e.Message); }
            }
        }
    }
}
