/*
 * Simulates one tornado from spawn to dissipation. Spawn places it ahead of the player, preferably
 * on land. Each Update moves its ground base, fits its top to the cloud base, and publishes
 * position, strength and size to the shared WindField so aircraft feel its winds. While active it
 * also requests stormy weather, a tint that fades with distance, and turbulence, and every half
 * second it damages parts of the local aircraft inside the core. Stop turns the wind field off at
 * once and starts a 12-second dissipation in which only the visuals fade; Destroy releases both
 * the wind field and the visuals.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Craft;
using Assets.Scripts.Craft.Parts;
using UnityEngine;

namespace ExtremeWeather
{
    // A tornado — a wandering column of air whose wind field the aircraft feel directly, with
    // stormy weather, a darker sky and turbulence around it, damage to aircraft inside the core,
    // and its funnel visuals (TornadoVisuals).
    internal class Tornado
    {
        public Vector3 Base { get; private set; }          // ground point, scene coordinates
        /// <summary>
        /// Funnel height above the base, refreshed from the cloud base; 1500 until the first
        /// UpdateTop.
        /// </summary>
        public float Top { get; private set; } = 1500f;

        /// <summary>
        /// Travel direction in degrees: 0 is along +z and 90 is along +x, matching the Sin/Cos pair
        /// used in Move.
        /// </summary>
        private float _heading;
        /// <summary>
        /// Per-tornado offset into the Perlin noise, so separate tornadoes drift differently.
        /// </summary>
        private float _noiseSeed;
        /// <summary>
        /// Time.time of the first Stop call; negative while the tornado is active.
        /// </summary>
        private float _stopTime = -1f;
        public bool Stopping => _stopTime >= 0f;

        private float _nextDamage;
        /// <summary>
        /// Cached part list for _damageCraft, rebuilt when the aircraft changes or the list is over
        /// 3 s old.
        /// </summary>
        private AircraftScript _damageCraft;
        private List<PartScript> _parts;
        private float _partsTime;

        private TornadoVisuals _fx;
        /// <summary>
        /// Fade from 0 to 1 passed to the visuals.
        /// </summary>
        private float _visibility;

        /// <summary>
        /// Beyond this horizontal distance from the player, Move turns the heading back toward
        /// them.
        /// </summary>
        private const float WanderRange = 8000f;

        public static Tornado Spawn()
        {
            var tornado = new Tornado();
            Vector3 playerPosition = World.PlayerPosition;
            Vector3 heading = World.PlayerHeading();

            // Prefer a point on land, trying bearings further and further from straight ahead;
            // without one, it goes directly ahead.
            float distance = Plugin.TornadoSpawnKm.Value * 1000f;
            float bearing = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg;
            Vector3 position = playerPosition + heading * distance;
            // Offsets alternate left and right, widening out to directly behind, and the first
            // land point wins. Example: heading north with 0° over sea and 25° over land puts the
            // tornado 25° east of north.
            foreach (float offset in new[] { 0f, 25f, -25f, 50f, -50f, 80f, -80f, 120f, -120f, 180f })
            {
                float angle = (bearing + offset) * Mathf.Deg2Rad;
                Vector3 candidate = playerPosition
                    + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance;
                if (World.IsLand(candidate.x, candidate.z))
                {
                    position = candidate;
                    bearing += offset;
                    break;
                }
            }
            // The base sits on the ground or on the sea surface.
            position.y = World.GroundOrSea(position.x, position.z);

            tornado.Base = position;
            tornado._heading = bearing + 180f + UnityEngine.Random.Range(-60f, 60f); // roughly toward the player
            tornado._noiseSeed = UnityEngine.Random.Range(0f, 1000f);
            tornado.UpdateTop();
            tornado.Build();

            Plugin.Log.LogInfo(string.Format("Tornado spawned at {0} ({1}), land: {2}.",
                position, World.Describe(position), World.IsLand(position.x, position.z)));
            return tornado;
        }

        /// <summary>
        /// Only the first call records the time; the wind field goes off at once while the visuals
        /// keep fading.
        /// </summary>
        public void Stop()
        {
            if (_stopTime < 0f)
            {
                _stopTime = Time.time;
                WindField.TornadoOn = false;
            }
        }
        /// <summary>
        /// Visuals fade out over 6 s, well inside the 12 s before Finished turns true.
        /// </summary>
        public bool Finished => Stopping && Time.time - _stopTime > 12f;

        public void Update(float dt)
        {
            if (!Stopping)
            {
                Move(dt);
                UpdateTop();

                WindField.TornadoBase = Base;
                WindField.TornadoMaxWind = Plugin.TornadoWind.Value;
                // Reach example: a 0.2 km setting with a 100 m core becomes 300 m.
                WindField.TornadoCore = Plugin.TornadoCoreRadius.Value;
                // Reach is at least three core radii.
                WindField.TornadoReach = Mathf.Max(Plugin.TornadoReachKm.Value * 1000f,
                    Plugin.TornadoCoreRadius.Value * 3f);
                WindField.TornadoTop = Top;
                WindField.TornadoOn = true;

                if (Plugin.TornadoStormyWeather.Value) WeatherControl.Request(2.85f);
                if (Plugin.TornadoStormLight.Value)
                {
                    // The tint weight is full within 5 km of the base and gone beyond 15 km.
                    float distanceKm = World.Flat(World.PlayerPosition - Base) / 1000f;
                    Atmosphere.RequestTint(new Color(0.9f, 0.9f, 0.93f),
                        1f - World.SmoothStep(5f, 15f, distanceKm));
                }
                WeatherControl.RequestTurbulence();
                // Damage ticks at most every 0.5 s of game time, whatever the frame rate.
                if (Plugin.TornadoDamage.Value && Time.time >= _nextDamage)
                {
                    _nextDamage = Time.time + 0.5f;
                    DamagePlayer();
                }
            }

            _visibility = Mathf.MoveTowards(_visibility, Stopping ? 0f : 1f, dt / 6f);
            UpdateVisuals(dt);
        }

        // Meandering: a slow wander heading, pulled back when far from the player, with the base
        // following the ground.
        private void Move(float dt)
        {
            float speed = Plugin.TornadoSpeed.Value;
            // Perlin noise minus 0.5 lies roughly within ±0.5, so the heading drifts up to about
            // 20° per second.
            float noise = Mathf.PerlinNoise(_noiseSeed, Time.time * 0.02f) - 0.5f; // slow direction drift
            _heading += noise * 40f * dt;

            // Keep roughly within wandering distance of the player.
            Vector3 offset = World.PlayerPosition - Base;
            offset.y = 0f;
            if (offset.magnitude > WanderRange)
            {
                float towardPlayer = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
                // Turns at most 10° per second toward the player.
                _heading = Mathf.MoveTowardsAngle(_heading, towardPlayer, 10f * dt);
            }

            float angle = _heading * Mathf.Deg2Rad;
            Vector3 next = Base + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * speed * dt;

            // The step is still taken this frame; the heading turns 90° per second for as long as
            // the next point would leave land.
            if (World.IsLand(Base.x, Base.z) && !World.IsLand(next.x, next.z))
                _heading += 90f * dt; // deflect around the coastline instead of crossing it

            float ground = World.GroundOrSea(next.x, next.z);
            // The height eases toward the ground rather than snapping: at dt 0.02 it closes 4% of
            // the gap.
            next.y = Mathf.Lerp(Base.y, ground, Mathf.Clamp01(dt * 2f));
            Base = next;
        }

        // The funnel's top follows the cloud base, kept between 600 m and 3 km above the ground.
        private void UpdateTop()
        {
            float deckHeight = 2000f;
            try
            {
                deckHeight = World.Scene.Environment.CloudBottomHeight;
            }
            catch (Exception) { }
            float deckAboveGround = deckHeight - Base.y;
            // Example: a 2000 m cloud base over ground at 200 m gives 1800 m; over 1800 m ground,
            // the 200 m result is raised to 600. 2000 m is assumed if the cloud height can't be
            // read.
            Top = Mathf.Clamp(deckAboveGround, 600f, 3000f);
        }

        private void DamagePlayer()
        {
            try
            {
                AircraftScript ship = World.Scene.LocalPlayer.Aircraft;
                // Remote aircraft are skipped, so only the locally simulated aircraft is damaged.
                if (ship == null || ship.RemoteAircraft) return;

                Vector3 position = ship.GlobalPosition;
                float distance = World.Flat(position - Base);
                float reach = Plugin.TornadoCoreRadius.Value * 1.2f;
                // Damage applies within 1.2 core radii horizontally and below the funnel top.
                if (distance > reach || position.y - Base.y > Top) return;

                // Half-second ticks, three random part hits each, scaled by part health and by how
                // deep the aircraft is in the core.
                if (_damageCraft != ship || _parts == null
                    || Time.time - _partsTime > 3f)
                {
                    // The part list is cached for up to 3 s, so the hierarchy is not searched on
                    // every tick.
                    _damageCraft = ship;
                    _partsTime = Time.time;
                    _parts = new List<PartScript>(ship.GetComponentsInChildren<PartScript>());
                }
                // Parts destroyed since caching are removed; with none left there is no damage.
                _parts.RemoveAll(p => p == null);
                if (_parts.Count == 0) return;

                // Example: wind 80 at the centre gives severity 1, so each hit takes 4% of max
                // health; halfway to the edge of reach it takes 2%.
                float severity = (1f - distance / reach) * Plugin.TornadoWind.Value / 80f;
                // Hits push along the local tornado wind direction.
                Vector3 direction = WindField.Tornado(position).normalized;
                for (int i = 0; i < 3; i++)
                {
                    PartScript part = _parts[UnityEngine.Random.Range(0, _parts.Count)];
                    // MaxHealth below 1 counts as 1, so weak parts still take damage.
                    float amount = Mathf.Max(part.MaxHealth, 1f) * 0.04f * severity;
                    if (amount > 0f)
                        part.OnDamaged(null, amount, part.transform.position, direction);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Tornado damage failed: " + e.Message);
            }
        }

        // ---- visuals & info ---------------------------------------------------------------

        public string Status()
        {
            if (Stopping) return "Dissipating";
            return World.Describe(Base) + ", moving " + World.Compass(_heading);
        }

        private void Build()
        {
            // If the visuals fail to build, the tornado runs without them.
            try { _fx = new TornadoVisuals(Plugin.TornadoCoreRadius.Value, Top); }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Tornado visuals failed: {0}", e)); _fx = null; }
        }
        private void UpdateVisuals(float dt)
        {
            if (_fx == null) return;
            // Any visuals error tears the visuals down for the rest of the tornado's life; the
            // simulation itself keeps running.
            try { _fx.Update(Base, Top, _visibility, Stopping, World.IsLand(Base.x, Base.z), dt); }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Tornado visuals update failed: {0}", e)); _fx.Destroy(); _fx = null; }
        }
        public void Destroy()
        {
            // Turns the wind field off even when Stop was never called.
            WindField.TornadoOn = false;
            _fx?.Destroy();
            _fx = null;
        }
    }
}
