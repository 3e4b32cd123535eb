using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ExtremeWeather
{
    /// <summary>How much of the low ground fills with fog on a foggy morning.</summary>
    internal enum FogAmount { Light, Normal, Heavy }

    // Valley fog on foggy mornings: banks of white puffs pooled in the low ground around the
    // player from first light, lit like the clouds, burning off as the sun climbs after sunrise.
    // The game's own fog is left alone.
    internal class MorningFog
    {
        private struct Bank
        {
            public Vector3 Center;   // absolute, on the surface
            public float Depth;      // how far the ground lies below its surroundings, metres
        }

        // The morning, in hours around sunrise: fog pools from DawnLead before it, holds for
        // HoldAfter after it, and is gone BurnOff hours later.
        private const float DawnLead = 1.5f, HoldAfter = 0.5f, BurnOff = 2f;
        private const float Radius = 6000f, Step = 500f, Ring = 800f;
        private const int MaxBanks = 120;
        // Per amount (Light, Normal, Heavy): how far a valley lies below its surroundings, how high
        // above the sea coastal lowland reaches, and how many of the 8 ring points round an inlet are land.
        private static readonly (float depth, float lowland, int inlet)[] Levels = { (60f, 0f, 6), (25f, 30f, 4), (8f, 80f, 3) };

        private GameObject _root;
        private Material _litMat, _shadeMat;
        private ParticleSystem _lit, _shade;
        private readonly List<Bank> _banks = new List<Bank>();
        private Vector3 _anchor;             // absolute point the banks were placed around
        private bool _placed;
        private bool _rolled, _foggy;
        private float _density;
        private float _hour = float.NaN, _sunrise = 6f;

        private float Dawn => _sunrise - DawnLead;
        private float End => _sunrise + HoldAfter + BurnOff;

        public void LateUpdate(float dt)
        {
            if (!Plugin.MorningFog.Value) { Clear(); return; }
            _hour = Sky.Hour;
            _sunrise = Sky.SunriseHour;
            if (float.IsNaN(_hour)) { Clear(); return; }

            float dawn = Dawn, end = End;
            // Night before dawn: the next morning gets a roll of its own.
            if (_hour < dawn) { _rolled = false; Clear(); return; }
            if (_hour >= end) { Clear(); return; }
            if (!_rolled)
            {
                _rolled = true;
                float chance = Plugin.FoggyMorningChance.Value;
                _foggy = Random.value < chance;
                Plugin.Log.LogInfo("Morning fog: " + (_foggy ? "a foggy morning" : "not a foggy morning")
                    + " (" + chance.ToString("P0") + " chance).");
            }
            if (!_foggy) { Clear(); return; }

            // Builds in over the first half hour of dawn, thins away after the hold.
            float target = World.SmoothStep(dawn, dawn + 0.5f, _hour)
                * (1f - World.SmoothStep(_sunrise + HoldAfter, end, _hour));
            _density = Mathf.MoveTowards(_density, target, dt / 20f);
            if (_density <= 0f && target <= 0f) { Clear(); return; }

            Vector3 player = World.PlayerPosition;
            // Follows the player: new banks once the old ones are well behind.
            if (!_placed || World.Flat(player - _anchor) > Radius * 0.5f) Place(player);
            if (_root == null) return;
            _root.transform.position = World.ToLocal(_anchor);
            Shade();
        }

        // Finds the low ground round the player and fills it with puffs.
        private void Place(Vector3 player)
        {
            Clear();
            _placed = true;
            _anchor = player;
            _banks.AddRange(FindBanks(player, Plugin.MorningFogAmount.Value));
            if (_banks.Count == 0) return;

            _litMat = Fx.Transparent(Fx.CloudPuff, Color.white);
            _shadeMat = Fx.Transparent(Fx.CloudPuff, Color.white);
            if (_litMat == null || _shadeMat == null) return;
            _root = new GameObject("ExtremeWeather Morning Fog");
            float strength = Plugin.MorningFogStrength.Value;
            int perBank = Mathf.RoundToInt(Mathf.Lerp(6f, 18f, strength));
            _lit = Fx.NewParticles("Fog Sunlit", _root.transform, _litMat, MaxBanks * 18, true);
            _shade = Fx.NewParticles("Fog Shade", _root.transform, _shadeMat, MaxBanks * 18, true);
            var p = new ParticleSystem.EmitParams();
            foreach (var bank in _banks)
            {
                // Deeper hollows and stronger settings make thicker banks.
                float thickness = Mathf.Lerp(15f, 60f, strength) + Mathf.Min(bank.Depth, 150f) * 0.3f * strength;
                for (int i = 0; i < perBank; i++)
                {
                    Vector2 spread = Random.insideUnitCircle * Step * 0.6f;
                    p.position = bank.Center - _anchor + new Vector3(spread.x, Random.Range(0.2f, 0.8f) * thickness, spread.y);
                    p.startSize = Random.Range(0.8f, 1.3f) * Mathf.Lerp(120f, 280f, strength);
                    p.startLifetime = 1e6f;
                    p.rotation = Random.Range(0f, 360f);
                    // The rising sun lights the east side of each bank.
                    (spread.x > 0f ? _lit : _shade).Emit(p, 1);
                }
            }
            _lit.Play(); _shade.Play();
        }

        /// <summary>
        /// Low ground round a point: lower than its surroundings, low land by the sea, or water
        /// with land round it. The amount sets how low and how sheltered a spot must be.
        /// </summary>
        private static List<Bank> FindBanks(Vector3 center, FogAmount amount)
        {
            // Light: deep valleys and sheltered inlets only; Heavy: nearly all low ground.
            var (minDepth, lowland, inlet) = Levels[(int)amount];
            float sea = World.SeaLevel;
            var found = new List<Bank>();
            int n = Mathf.FloorToInt(Radius / Step);
            for (int ix = -n; ix <= n; ix++)
            for (int iz = -n; iz <= n; iz++)
            {
                float x = center.x + ix * Step, z = center.z + iz * Step;
                if (ix * ix + iz * iz > n * n) continue;
                float h = World.GroundOrSea(x, z);
                bool land = World.IsLand(x, z);
                float around = 0f;
                int landAround = 0;
                for (int k = 0; k < 8; k++)
                {
                    float a = k * Mathf.PI / 4f;
                    float rx = x + Mathf.Sin(a) * Ring, rz = z + Mathf.Cos(a) * Ring;
                    around += World.GroundOrSea(rx, rz);
                    if (World.IsLand(rx, rz)) landAround++;
                }
                float depth = around / 8f - h;
                bool valley = land && depth > minDepth;
                bool coastal = land && h - sea < lowland && landAround < 8;
                bool bay = !land && landAround >= inlet;
                if (valley || coastal || bay)
                    found.Add(new Bank { Center = new Vector3(x, h, z), Depth = Mathf.Max(depth, 0f) });
            }
            // The deepest first, so a cap keeps the most sheltered.
            found.Sort((a, b) => b.Depth.CompareTo(a.Depth));
            if (found.Count > MaxBanks) found.RemoveRange(MaxBanks, found.Count - MaxBanks);
            return found;
        }

        // Dark before dawn, blue-grey at first light, golden on the sunlit side at sunrise, white by day.
        private void Shade()
        {
            float light = 1f - Sky.Darkness;
            float alpha = _density * Mathf.Lerp(0.35f, 0.8f, Plugin.MorningFogStrength.Value);
            Color c = Fx.CloudShade(Mathf.Lerp(0.2f, 1f, light), alpha);
            c *= Color.Lerp(new Color(0.72f, 0.8f, 0.95f), Color.white, World.SmoothStep(0.4f, 0.9f, light));
            float golden = 1f - World.SmoothStep(0.4f, 1.5f, Mathf.Abs(_hour - _sunrise));
            Color lit = Color.Lerp(c, new Color(c.r * 1.1f, c.g * 0.85f, c.b * 0.55f), golden);
            float b = Plugin.MorningFogBrightness.Value;
            Fx.SetColor(_litMat, new Color(lit.r * b, lit.g * b, lit.b * b, alpha));
            Fx.SetColor(_shadeMat, new Color(c.r * b, c.g * b, c.b * b, alpha));
        }

        private void Clear()
        {
            Fx.Destroy(_root);
            Fx.Destroy(_litMat);
            Fx.Destroy(_shadeMat);
            _root = null; _lit = null; _shade = null; _litMat = null; _shadeMat = null;
            _banks.Clear();
            _placed = false;
            _density = 0f;
        }

        public void Shutdown()
        {
            Clear();
            _rolled = false;
            _foggy = false;
        }

        public string Status()
        {
            if (!Plugin.MorningFog.Value) return "Off";
            if (float.IsNaN(_hour)) return "No time of day";
            float dawn = Dawn, end = End;
            if (!_rolled || _hour < dawn) return "Waiting for dawn (" + Sky.Clock(dawn) + ")";
            if (!_foggy) return "Not a foggy morning";
            if (_hour >= end) return "Burnt off";
            if (_banks.Count == 0) return "Foggy morning, but no low ground around you";
            if (_hour > _sunrise + HoldAfter) return $"Burning off ({_density:P0}), gone by {Sky.Clock(end)}";
            return $"Foggy: {_banks.Count} banks in the low ground, clearing by {Sky.Clock(end)}";
        }
    }
}
