/*
 * Holds three analytic wind fields (tornado, hurricane and blizzard) as static parameters set
 * elsewhere, and sums the enabled ones at an absolute world position. A Harmony postfix on the
 * game's wind-velocity query adds that sum to every result while any field is on, so anything
 * using the query feels it. WeatherSounds reads the same state to set its loudness. Each field
 * fades with height and varies over Time.time through Perlin noise, so the value at a fixed point
 * keeps changing.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ExtremeWeather
{
	/// <summary>
	/// The mod's active wind fields (tornado, hurricane, blizzard wind), evaluated at any point.
	/// </summary>
	internal static class WindField
	{
		#region Tornado
		public static bool TornadoOn;
		/// <summary>
		/// Absolute world position; the tornado's heights are measured from its y.
		/// </summary>
		public static Vector3 TornadoBase;
		public static float TornadoMaxWind = 80f;
		public static float TornadoCore = 200f;
		public static float TornadoReach = 1500f;
		/// <summary>
		/// Height above TornadoBase up to which the tornado is at full strength.
		/// </summary>
		public static float TornadoTop = 1500f;
		#endregion

		#region Hurricane
		public static bool HurricaneOn;
		public static Vector3 HurricaneCenter;
		public static float HurricaneMaxWind = 55f;
		/// <summary>
		/// Eye radius in metres, floored at 500 m when evaluated; HurricaneRadius is the outer
		/// limit beyond which the wind is zero.
		/// </summary>
		public static float HurricaneEye = 6000f;
		public static float HurricaneRadius = 60000f;
		#endregion

		#region Blizzard
		public static bool BlizzardOn;
		public static Vector3 BlizzardDir = Vector3.forward;
		public static float BlizzardSpeed;
		/// <summary>
		/// Offsets the noise samples so different blizzards gust differently.
		/// </summary>
		public static float BlizzardSeed;
		#endregion

		private static bool _loggedError;
		
		public static bool Active
		{
			get
			{
				return TornadoOn || HurricaneOn || BlizzardOn;
			}
		}

		/// <summary>
		/// Only turns the fields off; their parameters are kept for the next time they are enabled.
		/// </summary>
		public static void Clear()
		{
			TornadoOn = false;
			HurricaneOn = false;
			BlizzardOn = false;
		}

		/// <summary>
		/// The mod's wind (m/s, x east, z north, y up) at an absolute-world point.
		/// </summary>
		public static Vector3 Evaluate(Vector3 p)
		{
			Vector3 total = Vector3.zero;
			if (TornadoOn)
			{
				total += Tornado(p);
			}
			if (HurricaneOn)
			{
				total += Hurricane(p);
			}
			if (BlizzardOn)
			{
				total += Blizzard(p);
			}
			return total;
		}

		/// <summary>
		/// Tornado wind at a point, x east, z north, y up.
		/// </summary>
		public static Vector3 Tornado(Vector3 p)
		{
			float tx = p.x - TornadoBase.x;
			float tz = p.z - TornadoBase.z;
			float sq = tx * tx + tz * tz;
			float reach = TornadoReach;
			if (sq > reach * reach)
			{
				return Vector3.zero;
			}
			float height = p.y - TornadoBase.y;
			float top = TornadoTop;
			if (height > top + 2000f)
			{
				return Vector3.zero;
			}
			float len = Mathf.Sqrt(sq);
			float coreR = Mathf.Max(TornadoCore, 10f);
			float maxWind = TornadoMaxWind;
			float heightFade = height <= top ? 1f : Mathf.Exp(-(height - top) / 400f);
			// Inside the core, speed rises linearly from zero; outside, it decays as
			// (core/len)^0.75. With core 200, max 80 and len 800 that gives about 28 m/s before
			// the fades.
			float tangent = len < coreR ? maxWind * len / coreR : maxWind * Mathf.Pow(coreR / len, 0.75f);
			float edgeFade = 1f - World.SmoothStep(reach * 0.55f, reach, len);
			tangent *= edgeFade * heightFade;
			// Noise varies the speed by ±15%.
			tangent *= 0.85f + 0.3f * Mathf.PerlinNoise(Time.time * 0.7f, len * 0.01f);
			// Inward flow of 40% of the tangent speed near the ground, gone by 500 m above the
			// base.
			float inflow = -tangent * 0.4f * (1f - World.SmoothStep(50f, 500f, height));
			// Updraft concentrated under the core, fading in from just below the base.
			float fromCore = len / (coreR * 1.3f);
			float up = maxWind * 0.5f * Mathf.Exp(-fromCore * fromCore) * heightFade * World.SmoothStep(-20f, 60f, height);
			if (len < 0.01f)
			{
				return new Vector3(0f, up, 0f);
			}
			float unx = tx / len;
			float unz = tz / len;
			// (-unz, unx) is the horizontal unit vector turned a quarter turn, so the rotation is
			// counterclockwise seen from above; inflow points toward the axis.
			return new Vector3(-unz * tangent + unx * inflow, up, unx * tangent + unz * inflow);
		}

		/// <summary>
		/// Hurricane wind at a point, x east, z north, y up.
		/// </summary>
		public static Vector3 Hurricane(Vector3 p)
		{
			float dx = p.x - HurricaneCenter.x;
			float dz = p.z - HurricaneCenter.z;
			float sq = dx * dx + dz * dz;
			float radius = HurricaneRadius;
			if (sq > radius * radius)
			{
				return Vector3.zero;
			}
			float len = Mathf.Sqrt(sq);
			float height = p.y - World.SeaLevel;
			float coreR = Mathf.Max(HurricaneEye, 500f);
			float maxWind = HurricaneMaxWind;
			// Inside the eye, speed grows with the square of the radius fraction; outside, it
			// decays as sqrt(eye/len). With eye 6000 and len 24000 that is half the maximum.
			float tangent = len < coreR ? maxWind * (len / coreR) * (len / coreR) : maxWind * Mathf.Sqrt(coreR / len);
			tangent *= 1f - World.SmoothStep(radius * 0.5f, radius, len);
			float heightFade = height < 3000f ? 1f : Mathf.Exp(-(height - 3000f) / 3000f);
			tangent *= heightFade;
			float ang = Mathf.Atan2(dz, dx);
			// Spiral bands of ±15% that follow angle and log-distance and slowly rotate; the noise
			// adds a further 0.8..1.2 factor.
			float spiral = 1f + 0.15f * Mathf.Sin(ang * 2f - Mathf.Log(Mathf.Max(len, 1f)) * 6f + Time.time * 0.05f);
			float noise = 0.8f + 0.4f * Mathf.PerlinNoise(p.x * 0.002f + Time.time * 0.35f, p.z * 0.002f - Time.time * 0.2f);
			tangent *= spiral * noise;
			float inflow = -tangent * 0.3f * (1f - World.SmoothStep(300f, 2000f, height));
			float fromWall = (len - coreR) / (0.35f * coreR);
			// Updraft peaks at 8 m/s on the eyewall and falls off as a Gaussian in distance from
			// it.
			float up = 8f * Mathf.Exp(-fromWall * fromWall) * heightFade;
			if (len < 0.01f)
			{
				return new Vector3(0f, up, 0f);
			}
			float unx = dx / len;
			float unz = dz / len;
			return new Vector3(-unz * tangent + unx * inflow, up, unx * tangent + unz * inflow);
		}

		/// <summary>
		/// Blizzard wind at a point, x east, z north, y up.
		/// </summary>
		public static Vector3 Blizzard(Vector3 p)
		{
			float speed = BlizzardSpeed;
			if (speed <= 0.01f)
			{
				return Vector3.zero;
			}
			float height = p.y - World.SeaLevel;
			float heightFade = height < 3000f ? 1f : Mathf.Exp(-(height - 3000f) / 2500f);
			float t = Time.time;
			Vector3 dir = BlizzardDir;
			// Noise is sampled in coordinates that travel with the wind, so gust patterns drift
			// downwind.
			float u = p.x - dir.x * speed * t;
			float v = p.z - dir.z * speed * t;
			float seed = BlizzardSeed;
			float gust = Mathf.PerlinNoise(u * 0.0035f + seed, v * 0.0035f + t * 0.03f) - 0.5f;
			float jitter = Mathf.PerlinNoise(u * 0.02f - seed, v * 0.02f + t * 0.25f) - 0.5f;
			// Perlin output lies roughly in 0..1, so veer swings the wind direction by up to about
			// ±0.25 rad.
			float veer = (Mathf.PerlinNoise(u * 0.002f + seed * 0.5f, v * 0.002f - t * 0.02f) - 0.5f) * 0.5f;
			// Gusts never drop the speed below 30% of BlizzardSpeed.
			float mag = speed * Mathf.Max(0.3f, 1f + gust * 1.3f + jitter * 0.5f) * heightFade;
			float cos = Mathf.Cos(veer);
			float sin = Mathf.Sin(veer);
			float hx = dir.x * cos - dir.z * sin;
			float hz = dir.x * sin + dir.z * cos;
			float up = jitter * 0.15f * mag;
			return new Vector3(hx * mag, up, hz * mag);
		}

		// Adds the fields to the game's wind query, so the craft feels them as the game's own wind.
		[HarmonyPatch]
		private static class WindQueryPatch
		{
			private static MethodBase TargetMethod()
			{
				// Looks the method up by name, so the patch applies only if the game still has
				// that signature.
				return AccessTools.Method("Assets.Scripts.Environment.Wind.WindQueryManager:GetWindVelocity", new[] { typeof(Vector3) });
			}

			/// <summary>
			/// __0 is the query position, converted to absolute world coordinates before
			/// evaluating; on an exception the game's result is left unchanged.
			/// </summary>
			private static void Postfix(Vector3 __0, ref Vector3 __result)
			{
				try
				{
					if (Active)
					{
						__result += Evaluate(World.ToAbsolute(__0));
					}
				}
				catch (System.Exception e)
				{
					LogOnce(e);
				}
			}
		}

		/// <summary>
		/// Shared by the wind code; only the first exception is logged.
		/// </summary>
		internal static void LogOnce(System.Exception e)
		{
			if (!_loggedError)
			{
				_loggedError = true;
				Plugin.Log.LogError("Wind field error (further errors hidden): " + e);
			}
		}
	}
}
