using HarmonyLib;
using System.Collections.Generic;
using System;
using Assets.Scripts.Craft;
using Assets.Scripts.Craft.Parts.Modifiers;
using UnityEngine;
using Assets.Scripts.Flight.Simulation.CustomWheelCollider;
using Assets.Scripts.Craft.Parts.Modifiers.Wheel;
using NWH.WheelController3D;

namespace ExtremeWeather
{
    /// <summary>
    /// Blizzards make the wheels slip: the per-wheel friction grip is scaled down by the given
    /// traction factor, and recovers once it returns to full.
    /// </summary>
    internal static class Traction
    {
        /// <summary>A wheel we adjust: its controller plus the grip the game expects it to have.</summary>
        private sealed class GameWheel
        {
            /// <summary>The wheel controller on the craft.</summary>
            public WheelController Controller;
            /// <summary>The longitudinal grip the craft handed it.</summary>
            public float BaseLong;
            /// <summary>The lateral grip the craft handed it.</summary>
            public float BaseLat;
            /// <summary>What we last wrote, so we can tell a setup change apart from our own write.</summary>
            public float WrittenLong;
            /// <summary>As <see cref="WrittenLong"/>, for the lateral axis.</summary>
            public float WrittenLat;
        }

        /// <summary>A legacy wheel (rover and old-craft wheels) and the friction it was handed.</summary>
        private sealed class OldWheel
        {
            /// <summary>The wheel collider.</summary>
            public ResizableWheelCollider Collider;
            /// <summary>The normal friction the craft handed it.</summary>
            public float BaseNormal;
            /// <summary>The offroad friction the craft handed it.</summary>
            public float BaseOffroad;
            /// <summary>What we last wrote.</summary>
            public float WrittenNormal;
            /// <summary>As <see cref="WrittenNormal"/>, for offroad.</summary>
            public float WrittenOffroad;
        }

        private const float RescanSeconds = 2f;

        private static readonly Dictionary<int, GameWheel> _wheels = new Dictionary<int, GameWheel>();
        private static readonly Dictionary<int, OldWheel> _oldWheels = new Dictionary<int, OldWheel>();
        private static readonly List<BaseWheelScript> _found = new List<BaseWheelScript>();
        private static readonly List<ResizableWheelScript> _foundOld = new List<ResizableWheelScript>();
        private static AccessTools.FieldRef<ResizableWheelScript, ResizableWheelCollider> _resizableCollider;
        private static bool _resizableLookedUp;

        private static AircraftScript _craft;
        private static float _nextScan;
        private static bool _loggedError;

        /// <summary>The current traction factor.</summary>
        public static float Factor { get; private set; } = 1f;

        /// <summary>How many wheels are carrying our changes.</summary>
        public static int WheelCount => _wheels.Count + _oldWheels.Count;

        /// <summary>Applies the traction factor to the local craft's wheels.</summary>
        public static void Apply(float factor)
        {
            try
            {
                // A factor of 0 still leaves 20% grip. Values from 0.999 up count as full
                // traction.
                factor = Mathf.Clamp(factor, 0.2f, 1f);
                if (factor >= 0.999f)
                {
                    // Storm passed or never landed here: hand the grip back, once.
                    if (_craft != null || WheelCount > 0) Restore();
                    return;
                }

                AircraftScript craft = null;
                // A failed scene lookup is treated the same as having no craft.
                try { craft = World.Scene?.LocalPlayer?.Aircraft; }
                catch (Exception) { }
                // Only the local player's own craft is changed. Losing it, or a remote craft,
                // hands the grip back.
                if (craft == null || craft.RemoteAircraft)
                {
                    if (_craft != null || WheelCount > 0) Restore();
                    return;
                }

                // Hand the previous craft its grip before switching. A zero scan time forces an
                // immediate scan of the new craft.
                if (craft != _craft)
                {
                    Restore();
                    _craft = craft;
                    _nextScan = 0f;
                }

                if (Time.unscaledTime >= _nextScan)
                {
                    // Unscaled time keeps rescans every 2 s even while the game's time scale is
                    // slowed or paused.
                    _nextScan = Time.unscaledTime + RescanSeconds;
                    Scan(craft);
                }

                Factor = factor;
                foreach (GameWheel w in _wheels.Values)
                {
                    // Unity's == null is also true for destroyed components, so wheels removed
                    // since the last scan are skipped.
                    if (w.Controller == null) continue;
                    float long_ = w.Controller.LongitudinalFrictionGrip, lat = w.Controller.LateralFrictionGrip;
                    // Only trust the craft's value as the new base if the craft changed it, not us.
                    if (!Mathf.Approximately(long_, w.WrittenLong)) w.BaseLong = long_;
                    if (!Mathf.Approximately(lat, w.WrittenLat)) w.BaseLat = lat;
                    w.Controller.LongitudinalFrictionGrip = w.BaseLong * factor;
                    w.Controller.LateralFrictionGrip = w.BaseLat * factor;
                    // Read back rather than storing the product, so the next comparison uses
                    // whatever the controller actually kept.
                    w.WrittenLong = w.Controller.LongitudinalFrictionGrip;
                    w.WrittenLat = w.Controller.LateralFrictionGrip;
                }
                foreach (OldWheel w in _oldWheels.Values)
                {
                    if (w.Collider == null) continue;
                    float normal = w.Collider._frictionNormal, offroad = w.Collider._frictionOffroad;
                    if (!Mathf.Approximately(normal, w.WrittenNormal)) w.BaseNormal = normal;
                    if (!Mathf.Approximately(offroad, w.WrittenOffroad)) w.BaseOffroad = offroad;
                    // These are plain fields, so the product itself is both written and
                    // remembered.
                    w.Collider._frictionNormal = w.WrittenNormal = w.BaseNormal * factor;
                    w.Collider._frictionOffroad = w.WrittenOffroad = w.BaseOffroad * factor;
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is logged, so a fault repeating every call does not flood
                // the log.
                if (!_loggedError)
                {
                    _loggedError = true;
                    Plugin.Log.LogError($"Blizzard traction failed (further errors hidden): {ex}");
                }
                // Put the grip back on our way out: do not leave the craft slipping on a bad path.
                Restore();
            }
        }

        /// <summary>Re-reads the craft's wheel colliders, keeping our memory of the current ones.</summary>
        private static void Scan(AircraftScript craft)
        {
            // Keep the memory of controllers we have already seen; drop those that are gone.
            _found.Clear();
            craft.GetComponentsInChildren<BaseWheelScript>(true, _found);
            // Instance IDs of the controllers found in this pass. Anything missing is dropped by
            // Prune.
            HashSet<int> seen = new HashSet<int>();
            foreach (BaseWheelScript wheel in _found)
            {
                WheelController c = wheel != null ? wheel.WheelCollider : null;
                if (c == null) continue;
                int id = c.GetInstanceID();
                seen.Add(id);
                if (!_wheels.ContainsKey(id))
                {
                    // NaN never compares equal, so the first Apply treats the live value as the
                    // craft's own and adopts it as the base.
                    _wheels[id] = new GameWheel
                    {
                        Controller = c,
                        BaseLong = c.LongitudinalFrictionGrip,
                        BaseLat = c.LateralFrictionGrip,
                        WrittenLong = float.NaN,
                        WrittenLat = float.NaN,
                    };
                }
            }
            // Entries that are dropped are not restored. Only wheels still on the craft keep their
            // remembered base.
            Prune(_wheels, seen);

            // Resizable wheels keep their collider in a private field.
            seen.Clear();
            // The field lookup runs at most once. If it fails, the accessor stays null, no legacy
            // wheels are found, and the prune below empties that map.
            if (!_resizableLookedUp)
            {
                _resizableLookedUp = true;
                try { _resizableCollider = AccessTools.FieldRefAccess<ResizableWheelScript, ResizableWheelCollider>("_wc"); }
                catch (Exception ex) { Plugin.Log.LogWarning("Resizable wheels keep their grip in blizzards: " + ex.Message); }
            }
            if (_resizableCollider != null)
            {
                _foundOld.Clear();
                craft.GetComponentsInChildren<ResizableWheelScript>(true, _foundOld);
                foreach (ResizableWheelScript wheel in _foundOld)
                {
                    if (wheel == null) continue;
                    ResizableWheelCollider c = _resizableCollider(wheel);
                    if (c == null) continue;
                    int id = c.GetInstanceID();
                    seen.Add(id);
                    if (!_oldWheels.ContainsKey(id))
                    {
                        _oldWheels[id] = new OldWheel
                        {
                            Collider = c,
                            BaseNormal = c._frictionNormal,
                            BaseOffroad = c._frictionOffroad,
                            WrittenNormal = float.NaN,
                            WrittenOffroad = float.NaN,
                        };
                    }
                }
            }
            Prune(_oldWheels, seen);
        }

        /// <summary>Drops wheels that are no longer there, so a replaced craft relearns its new grip.</summary>
        private static void Prune<T>(Dictionary<int, T> map, HashSet<int> keep)
        {
            if (map.Count == 0) return;
            List<int> gone = new List<int>();
            // Collect the keys first: removing from a dictionary while enumerating it throws.
            foreach (int id in map.Keys) if (!keep.Contains(id)) gone.Add(id);
            foreach (int id in gone) map.Remove(id);
        }

        /// <summary>Puts back the grip each wheel was handed by the craft.</summary>
        /// <remarks><para>
        /// Each wheel is handed back on its own, so one that is gone cannot keep the rest.
        /// Only where nothing else has written the grip since we did: a change made by anything
        /// else during a storm stays.
        /// </para></remarks>
        public static void Restore()
        {
            foreach (GameWheel w in _wheels.Values)
            {
                try
                {
                    if (w.Controller == null) continue;
                    // Write the base back only while the value still matches our last write. An
                    // equal value is taken to be ours.
                    if (Mathf.Approximately(w.Controller.LongitudinalFrictionGrip, w.WrittenLong)) w.Controller.LongitudinalFrictionGrip = w.BaseLong;
                    if (Mathf.Approximately(w.Controller.LateralFrictionGrip, w.WrittenLat)) w.Controller.LateralFrictionGrip = w.BaseLat;
                }
                catch (Exception) { }
            }
            foreach (OldWheel w in _oldWheels.Values)
            {
                try
                {
                    if (w.Collider == null) continue;
                    if (Mathf.Approximately(w.Collider._frictionNormal, w.WrittenNormal)) w.Collider._frictionNormal = w.BaseNormal;
                    if (Mathf.Approximately(w.Collider._frictionOffroad, w.WrittenOffroad)) w.Collider._frictionOffroad = w.BaseOffroad;
                }
                catch (Exception) { }
            }
            // Count before clearing, since WheelCount reads the maps.
            if (WheelCount > 0) Plugin.Log.LogInfo($"Blizzard traction: grip restored on {WheelCount} wheel(s).");
            _wheels.Clear();
            _oldWheels.Clear();
            _craft = null;
            Factor = 1f;
        }

        /// <summary>Loses track of the wheels without writing anything, when the controllers may already be gone.</summary>
        public static void Forget()
        {
            // Unlike Restore, nothing is read from or written to the controllers, so this holds
            // when they are already destroyed.
            _wheels.Clear();
            _oldWheels.Clear();
            _craft = null;
            Factor = 1f;
        }
    }
}
