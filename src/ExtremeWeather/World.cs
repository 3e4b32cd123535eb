using Assets.Scripts;
using Assets.Scripts.Flight;
using UnityEngine;
using Valdaren.Shared;

namespace ExtremeWeather
{
    /// <summary>
    /// The plugin's view of the flight: the scene, the local player, the floating origin, the
    /// ground and the sea, and words for where things are.
    ///
    /// Positions are absolute (map coordinates) unless a name says local. Unity's transforms are
    /// local: absolute = local + Offset.
    /// </summary>
    internal static class World
    {
        private static readonly string[] CompassPoints =
            { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };

        /// <summary>True when this machine runs the shared flight (solo, or the host).</summary>
        public static bool IsHost => Session.IsHost;

        public static FlightSceneScript Scene => FlightSceneScript.Instance;

        /// <summary>A flight scene is loaded and has a local player.</summary>
        public static bool InFlight
        {
            get { var scene = Scene; return scene != null && scene.LocalPlayer != null; }
        }

        /// <summary>The camera the player sees through.</summary>
        public static Camera MainCamera => Camera.main;

        /// <summary>The floating origin's shift: absolute = local + Offset.</summary>
        public static Vector3 Offset
        {
            get { var world = GameWorld.Instance; return world != null ? world.FloatingOriginOffset : Vector3.zero; }
        }

        public static Vector3 ToAbsolute(Vector3 local) => local + Offset;

        public static Vector3 ToLocal(Vector3 absolute) => absolute - Offset;

        /// <summary>The sea surface's absolute height.</summary>
        public static float SeaLevel
        {
            get { var world = GameWorld.Instance; return world != null ? world.FloatingOriginSeaLevel + Offset.y : 0f; }
        }

        /// <summary>Absolute position of the local player's craft, or of the camera without one.</summary>
        public static Vector3 PlayerPosition
        {
            get
            {
                var craft = Scene?.LocalPlayer?.Aircraft;
                if (craft != null) return craft.GlobalPosition;
                var cam = MainCamera;
                return cam != null ? ToAbsolute(cam.transform.position) : Vector3.zero;
            }
        }

        /// <summary>Unit horizontal vector the player faces: the craft's nose, else the camera's.</summary>
        public static Vector3 PlayerHeading()
        {
            var craft = Scene?.LocalPlayer?.Aircraft;
            var cam = MainCamera;
            Vector3 forward = craft != null ? craft.transform.forward : cam != null ? cam.transform.forward : Vector3.forward;
            forward.y = 0f;
            // Pointing straight up or down leaves no heading; north is used then.
            return forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
        }

        /// <summary>Horizontal length of a vector.</summary>
        public static float Flat(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);

        /// <summary>0 at from, 1 at to, smooth in between and clamped; from may be above to.</summary>
        public static float SmoothStep(float from, float to, float x)
        {
            if (from == to) return x < to ? 0f : 1f;
            float t = Mathf.Clamp01((x - from) / (to - from));
            return t * t * (3f - 2f * t);
        }

        /// <summary>Absolute height of the surface under a point: the terrain, or the sea over it.</summary>
        public static float GroundOrSea(float x, float z) => Mathf.Max(TerrainHeight(x, z), SeaLevel);

        /// <summary>True where the terrain stands above the sea.</summary>
        public static bool IsLand(float x, float z) => TerrainHeight(x, z) > SeaLevel;

        // Without a world loaded there is no terrain: everything is sea.
        private static float TerrainHeight(float x, float z)
        {
            var world = GameWorld.Instance;
            return world != null ? world.TerrainHeightAt(x, z) : float.NegativeInfinity;
        }

        /// <summary>
        /// The unit horizontal direction from a point along which most of the way out to distance
        /// is water, tried every 15 degrees; among equals the one nearest preferred.
        /// </summary>
        public static Vector3 MostWaterDirection(Vector3 from, float distance, Vector3 preferred)
        {
            const int Bearings = 24, Samples = 12;
            // The first bearing always replaces these.
            Vector3 best = Vector3.forward;
            int bestWater = -1;
            float bestDot = -2f;
            for (int i = 0; i < Bearings; i++)
            {
                float angle = i * (360f / Bearings) * Mathf.Deg2Rad;
                var dir = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                int water = 0;
                for (int s = 1; s <= Samples; s++)
                {
                    Vector3 p = from + dir * (distance * s / Samples);
                    if (!IsLand(p.x, p.z)) water++;
                }
                float dot = Vector3.Dot(dir, preferred);
                if (water > bestWater || (water == bestWater && dot > bestDot))
                {
                    best = dir; bestWater = water; bestDot = dot;
                }
            }
            return best;
        }

        /// <summary>Where a point lies from the player, e.g. "3.2 km north-east of you".</summary>
        public static string Describe(Vector3 absolute)
        {
            Vector3 d = absolute - PlayerPosition;
            float distance = Flat(d);
            if (distance < 300f) return "close by";
            string far = distance < 1000f ? $"{distance:F0} m"
                : distance < 10000f ? $"{distance / 1000f:F1} km" : $"{distance / 1000f:F0} km";
            return far + " " + Compass(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg) + " of you";
        }

        /// <summary>The compass point of a bearing in degrees clockwise from north (+z towards +x).</summary>
        public static string Compass(float degrees)
        {
            int i = Mathf.RoundToInt(Mathf.Repeat(degrees, 360f) / 45f) % CompassPoints.Length;
            return CompassPoints[i];
        }
    }
}
