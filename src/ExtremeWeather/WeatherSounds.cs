/*
 * Plays the mod's weather audio from four looping sources and a small pool of one-shot thunder
 * voices, all parented under one root object that survives scene loads. Load has to finish first:
 * until then _loading keeps output disabled, and any clip that fails is recorded in _missing
 * without stopping the rest. OnStrike queues a delayed thunder event. Tick runs Step each frame,
 * which fades the shared _master and _muffle levels, counts down pending thunder in game time and
 * sets loop targets through SetTargets. Step then pushes volume, cutoff, pitch and position to
 * every source, so loops and voices are faded and muffled together.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Assets.Scripts;
using Assets.Scripts.Audio;
using Assets.Scripts.Craft;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Cameras;
using Valdaren.Shared;
using UnityEngine;
using UnityEngine.Networking;

namespace ExtremeWeather
{
	/// <summary>
	/// Sounds for the weather the mod makes: wind in blizzards, around tornadoes and in hurricanes, rain on the glass, and thunder.
	/// Looping sounds fade in and out as the weather comes and goes and follow how strong it is where the listener is. Thunder
	/// arrives after the sound's travel time and gets duller with distance. The clips are OGG files loaded from a folder.
	///
	/// Loops play on the listener, mostly without spatialisation; thunder voices sit a short way off in the direction of the strike.
	/// Everything is muffled in the cockpit, fades out underwater and in the designer, and pauses with the game.
	/// </summary>
	internal class WeatherSounds
	{
		/// <summary>
		/// The order must match the Loop enum: _loops is indexed by (int)Loop, Load finds a clip's
		/// loop by its index here, and Status labels loops in the same order.
		/// </summary>
		private static readonly string[] LoopFiles = { "blizzard_wind", "tornado_wind", "hurricane_wind", "rain_on_glass" };
		/// <summary>
		/// PlayThunder compares the chosen tier to these arrays by reference, so the tier gain
		/// still follows distance when a clip from another tier is picked.
		/// </summary>
		private static readonly string[] NearThunder = { "thunder_near_1", "thunder_near_2", "thunder_near_3" };
		private static readonly string[] MidThunder = { "thunder_mid_1", "thunder_mid_2", "thunder_mid_3", "thunder_mid_4" };
		private static readonly string[] FarThunder = { "thunder_far_1", "thunder_far_2" };

		/// <summary>
		/// Base gains scale each loop's target before it is clamped to 0..1.
		/// </summary>
		private const float RainBaseGain = 0.37f;
		private const float BlizzardBaseGain = 0.85f;
		private const float TornadoBaseGain = 1f;
		private const float HurricaneBaseGain = 0.9f;
		/// <summary>
		/// At full muffle, cockpit-muffled sources play at 45% volume, and the low-pass cutoff
		/// falls toward CockpitCutoff.
		/// </summary>
		private const float CockpitGain = 0.45f;
		private const float CockpitCutoff = 1100f;
		/// <summary>
		/// Sets thunder delay as distance / 343; a strike 3430 m away is heard 10 s later.
		/// </summary>
		private const float SpeedOfSound = 343f;
		private const float MaxThunderDistance = 30000f;
		private const int VoiceCount = 4;
		/// <summary>
		/// Caps queued thunder; when full, OnStrike drops the oldest entry.
		/// </summary>
		private const int MaxPending = 10;
		/// <summary>
		/// Loops and voices sit 25 m from the listener along their direction, well inside
		/// minDistance, so rolloff never attenuates them and position only gives direction.
		/// </summary>
		private const float VoiceOffset = 25f;

		private GameObject _root;
		private readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
		private readonly List<string> _missing = new List<string>();

		private readonly LoopState[] _loops = new LoopState[LoopFiles.Length];
		private enum Loop { Blizzard, Tornado, Hurricane, Rain }

		/// <summary>
		/// _master ranges 0..1.5 and fades at 1/0.4 per second; _muffle ranges 0..1 and blends
		/// toward cockpit sound at 1/0.25 per second.
		/// </summary>
		private float _master;
		private float _muffle;
		private bool _loading = true;
		private bool _paused;

		/// <summary>
		/// Scene-space listener position, refreshed at the start of each Step; strike and wind math
		/// convert it with World.ToAbsolute.
		/// </summary>
		private Vector3 _listener;

		/// <summary>
		/// Every source starts at volume 0 with its filter open at 22000 Hz, so nothing is heard
		/// until Step raises the levels.
		/// </summary>
		public WeatherSounds()
		{
			_root = new GameObject("ExtremeWeather Sounds");
			Object.DontDestroyOnLoad(_root);

			for (int i = 0; i < _loops.Length; i++)
			{
				GameObject go = new GameObject("WeatherLoop_" + ((Loop)i));
				go.transform.SetParent(_root.transform, false);
				AudioSource source = go.AddComponent<AudioSource>();
				source.playOnAwake = false;
				source.loop = true;
				source.spatialBlend = 0f; // Mono on the listener
				source.dopplerLevel = 0f;
				source.priority = 48;
				source.bypassReverbZones = true;
				source.rolloffMode = AudioRolloffMode.Linear;
				source.minDistance = 500f;
				source.maxDistance = 1000f;
				source.spread = 120f;
				source.volume = 0f;
				AudioLowPassFilter lowPass = go.AddComponent<AudioLowPassFilter>();
				lowPass.cutoffFrequency = 22000f;
				_loops[i] = new LoopState { Source = source, LowPass = lowPass };
			}

			// Rain hits the windshield, no cockpit muffling needed.
			_loops[(int)Loop.Rain].Muffled = false;
			// Smoothing is the time constant, in seconds, of the exponential easing in Step: rain
			// reacts in about 0.35 s, tornado and hurricane in 3 s, and blizzard keeps the default
			// 1.5 s.
			_loops[(int)Loop.Rain].Smoothing = 0.35f;
			_loops[(int)Loop.Tornado].Smoothing = 3.0f;
			_loops[(int)Loop.Hurricane].Smoothing = 3.0f;

			for (int i = 0; i < VoiceCount; i++)
			{
				GameObject go = new GameObject("WeatherThunder" + i);
				go.transform.SetParent(_root.transform, false);
				AudioSource source = go.AddComponent<AudioSource>();
				source.playOnAwake = false;
				source.loop = false;
				source.dopplerLevel = 0f;
				source.priority = 40;
				source.rolloffMode = AudioRolloffMode.Linear;
				source.minDistance = 500f;
				source.maxDistance = 1000f;
				source.spatialBlend = 0.55f; // Partly positional, not fully 3D.
				source.spread = 90f;
				source.bypassReverbZones = true;
				AudioLowPassFilter lowPass = go.AddComponent<AudioLowPassFilter>();
				lowPass.cutoffFrequency = 22000f;
				// _voices is declared further down, but field initializers run before the
				// constructor body, so the list already exists here.
				_voices.Add(new Voice { Source = source, LowPass = lowPass });
			}
		}

		
		/// <summary>
		/// Fetches each file in turn with one yield per request, so a full load spans several
		/// frames; a failure at the request, decode or assignment stage is logged, and that file is
		/// skipped.
		/// </summary>
		public IEnumerator Load(string dir)
		{
			List<string> all = new List<string>(LoopFiles);
			all.AddRange(NearThunder);
			all.AddRange(MidThunder);
			all.AddRange(FarThunder);
			foreach (string name in all)
			{
				string path = Path.Combine(dir, name + ".ogg");
				UnityWebRequest request = OggClips.Begin(path, out string error);
				if (request == null)
				{
					_missing.Add(name);
					Plugin.Log.LogError(error);
					continue;
				}
				yield return request.SendWebRequest();
				AudioClip clip = OggClips.End(request, path, name, out error);
				if (clip == null)
				{
					_missing.Add(name);
					Plugin.Log.LogError(error);
					continue;
				}

				try
				{
					_clips[name] = clip;
					// Thunder names are not in LoopFiles, so they are only stored in _clips; loop
					// clips are also attached to their source.
					int loopIndex = System.Array.IndexOf(LoopFiles, name);
					if (loopIndex >= 0 && _loops[loopIndex].Source != null)
					{
						_loops[loopIndex].Source.clip = clip;
					}
				}
				catch (System.Exception e)
				{
					_missing.Add(name);
					Plugin.Log.LogError("Couldn't use " + path + ": " + e.Message);
				}
			}

			// Cleared even when every file failed; Step then skips loops with no clip, and
			// PickClip finds nothing to play.
			_loading = false;
			Plugin.Log.LogInfo(string.Format("Weather sounds: {0} loaded{1}.", _clips.Count,
				_missing.Count > 0 ? string.Format(", {0} missing ({1})", _missing.Count, string.Join(", ", _missing)) : ""));
		}

		
		/// <summary>
		/// ground and flash are absolute world positions. Only the distance, delay and direction
		/// are kept; playback happens later in Step when the delay runs out.
		/// </summary>
		public void OnStrike(Vector3 ground, Vector3 flash, bool bolt)
		{
			if (!Plugin.WeatherSoundsOn.Value || !Plugin.ThunderOn.Value || !World.InFlight)
			{
				return;
			}
			Vector3 listener = World.ToAbsolute(_listener);
			float distance = Vector3.Distance(listener, flash);
			if (bolt)
			{
				// A bolt is heard from its nearest point, which may be where it meets the ground.
				distance = Mathf.Min(distance, Vector3.Distance(listener, ground));
			}
			if (distance > MaxThunderDistance)
			{
				return;
			}
			// Entries are appended, so index 0 is the oldest one.
			if (_pending.Count >= MaxPending)
			{
				_pending.RemoveAt(0);
			}
			Vector3 direction = (bolt ? ground : flash) - listener;
			_pending.Add(new Pending
			{
				Delay = distance / SpeedOfSound,
				Distance = distance,
				Direction = direction.sqrMagnitude > 1f ? direction.normalized : Vector3.forward,
				Bolt = bolt
			});
		}

		private void PlayThunder(Pending p)
		{
			float distance = p.Distance;
			// The near tier applies only to bolts under 4000 m; otherwise mid below 9000 m and far
			// beyond that.
			string[] set = distance < 4000f && p.Bolt ? NearThunder : distance < 9000f ? MidThunder : FarThunder;
			string name = PickClip(set) ?? PickClip(MidThunder) ?? PickClip(FarThunder) ?? PickClip(NearThunder);
			if (name == null)
			{
				return;
			}
			AudioClip clip = _clips[name];

			// Full volume up to 2000 m, then (2000/d)^0.8: at 8000 m that is about 0.33, times
			// 0.85 for the mid tier, giving about 0.28. The World.SmoothStep term fades it to zero
			// between 20 and 30 km.
			float volume = Mathf.Clamp01(Mathf.Pow(2000f / Mathf.Max(distance, 1f), 0.8f)) * (1f - World.SmoothStep(20000f, MaxThunderDistance, distance));
			float relative = set == NearThunder ? 1f : set == MidThunder ? 0.85f : 0.75f;
			float t = Mathf.Clamp01(Mathf.InverseLerp(1000f, 25000f, distance));
			// The cutoff falls exponentially from 22000 Hz at 1 km or less to 600 Hz at 25 km or
			// more; the 0.7 power makes the drop start quickly.
			float cutoff = 22000f * Mathf.Pow(600f / 22000f, Mathf.Pow(t, 0.7f));
			float gain = volume * relative;
			if (gain < 0.01f)
			{
				return;
			}

			Voice voice = null;
			// Takes the first idle voice; if all are busy, it steals the one started earliest.
			foreach (Voice v in _voices)
			{
				if (v.Source == null)
				{
					continue;
				}
				if (!v.Active)
				{
					voice = v;
					break;
				}
				if (voice == null || v.Started < voice.Started)
				{
					voice = v;
				}
			}
			if (voice == null)
			{
				return;
			}

			voice.Source.Stop();
			voice.Source.clip = clip;
			// Random pitch varies each clap, and the far tier is lowered a further 5%.
			voice.Source.pitch = UnityEngine.Random.Range(0.92f, 1.04f) * (set == FarThunder ? 0.95f : 1f);
			voice.Direction = p.Direction;
			voice.Volume = gain;
			voice.Cutoff = cutoff;
			voice.Started = Time.unscaledTime;
			voice.Active = true;
			voice.PausedByUs = false;
			ApplyVoice(voice);
			voice.Source.Play();

			// PickClip avoids repeating _lastThunder, and Status reports the note for 20 s.
			_lastThunder = name;
			_lastThunderNote = string.Format("{0:0.0} km", distance / 1000f);
			_lastThunderTime = Time.unscaledTime;
		}

		/// <summary>
		/// Starts at a random index and visits each entry once, wrapping around. It returns the
		/// first loaded clip that differs from the last one played, falls back to the last one if
		/// that is the only clip loaded, and returns null if none are loaded.
		/// </summary>
		private string PickClip(string[] set)
		{
			int start = UnityEngine.Random.Range(0, set.Length);
			string fallback = null;
			for (int i = 0; i < set.Length; i++)
			{
				string name = set[(start + i) % set.Length];
				if (!_clips.ContainsKey(name))
				{
					continue;
				}
				if (name != _lastThunder)
				{
					return name;
				}
				fallback = name;
			}
			return fallback;
		}

		private void ApplyVoice(Voice v)
		{
			// ApplyVoice is re-run every frame, so thunder already playing follows changes in
			// master volume, muffling and listener position.
			float muffleGain = Mathf.Lerp(1f, CockpitGain, _muffle);
			v.Source.volume = Mathf.Clamp01(v.Volume * _master * muffleGain);
			v.LowPass.cutoffFrequency = Mathf.Clamp(Mathf.Min(v.Cutoff, CockpitCutoffNow()), 10f, 22000f);
			v.Source.transform.position = _listener + v.Direction * VoiceOffset;
		}

		private float CockpitCutoffNow()
		{
			// The square root makes muffling bite early: at _muffle 0.25 the cutoff is already
			// halfway, about 11550 Hz.
			return Mathf.Lerp(22000f, CockpitCutoff, Mathf.Pow(_muffle, 0.5f));
		}
		

		public void Tick(bool inFlight)
		{
			try
			{
				Step(inFlight);
			}
			catch (System.Exception e)
			{
				// Sound errors must not break the frame; report the first one only.
				if (!_loggedError)
				{
					_loggedError = true;
					Plugin.Log.LogError("Weather sounds failed (further errors hidden): " + e);
				}
			}
		}
		/// <summary>
		/// Shared by every Tick call, so only the first exception per instance reaches the log.
		/// </summary>
		private bool _loggedError;

		private void Step(bool inFlight)
		{
			// Unscaled time keeps fades running while the game is paused or slowed; the 0.1 s cap
			// stops a long frame from jumping a fade.
			float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);

			// Game state, read defensively.
			bool designer = false;
			bool underwater = false;
			bool pausedByGame = false;
			try
			{
				designer = AudioMixing.IsInDesigner;
				underwater = AudioMixing.IsUnderwater;
				pausedByGame = PauseManager.Paused;
			}
			catch (System.Exception)
			{
			}
			if (inFlight)
			{
				try
				{
					// If any link in the chain is null, the comparison yields true and the
					// caller's flag stands.
					inFlight = Game.Instance?.SceneManager?.InFlightScene != false;
				}
				catch (System.Exception)
				{
				}
			}
			bool enabled = Plugin.WeatherSoundsOn.Value && !_loading && inFlight && !designer;
			if (!inFlight)
			{
				// Leaving flight drops queued thunder so it can't play after returning.
				_pending.Clear();
			}
			_listener = ListenerPosition();

			float targetMaster = enabled && !pausedByGame && !underwater ? Mathf.Clamp(Plugin.WeatherSoundsVolume.Value, 0f, 1.5f) : 0f;
			_master = Mathf.MoveTowards(_master, targetMaster, dt / 0.4f);

			float cockpit = inFlight ? CockpitAmount() : 0f;
			_muffle = Mathf.MoveTowards(_muffle, cockpit, dt / 0.25f);

			// Sources are paused only after the master fade has reached silence, so a game pause
			// fades out before freezing playback.
			SetPaused(pausedByGame && _master <= 0.0005f);

			// Targets and thunder.
			if (enabled)
			{
				SetTargets();
				if (!pausedByGame)
				{
					float gameDt = Time.deltaTime; // Game time, so thunder waits while the game is paused.
					// Iterates backwards so RemoveAt doesn't skip entries; Pending is a struct, so
					// the decremented copy must be written back.
					for (int i = _pending.Count - 1; i >= 0; i--)
					{
						Pending p = _pending[i];
						p.Delay -= gameDt;
						if (p.Delay <= 0f)
						{
							_pending.RemoveAt(i);
							if (Plugin.ThunderOn.Value)
							{
								PlayThunder(p);
							}
						}
						else
						{
							_pending[i] = p;
						}
					}
				}
			}
			else
			{
				foreach (LoopState loop in _loops)
				{
					// Zero targets let loops ease out rather than cut off; queued thunder survives
					// unless sounds are switched off entirely.
					loop.Target = 0f;
				}
				if (!Plugin.WeatherSoundsOn.Value)
				{
					_pending.Clear();
				}
			}

			// Loops.
			float muffleGain = Mathf.Lerp(1f, CockpitGain, _muffle);
			float cockpitCutoff = CockpitCutoffNow();

			foreach (LoopState loop in _loops)
			{
				if (loop.Source == null || loop.Source.clip == null)
				{
					continue;
				}

				// Ease towards the target; held while paused.
				if (!_paused)
				{
					// Exponential easing that is independent of frame rate: with dt 0.016 and
					// Smoothing 1.5, a ≈ 0.0106, covering about 63% of the gap per Smoothing
					// interval. Tiny residues are snapped to zero so the source can be stopped.
					float a = 1f - Mathf.Exp(-dt / loop.Smoothing);
					loop.Volume = Mathf.Lerp(loop.Volume, loop.Target, a);
					if (loop.Target <= 0f && loop.Volume < 0.002f)
					{
						loop.Volume = 0f;
					}
				}

				float volume = loop.Volume * _master * (loop.Muffled ? muffleGain : 1f);
				loop.LowPass.cutoffFrequency = Mathf.Clamp(Mathf.Min(loop.Cutoff, loop.Muffled ? cockpitCutoff : 22000f), 10f, 22000f);
				loop.Source.pitch = loop.Pitch;
				loop.Source.spatialBlend = loop.Spatial;
				loop.Source.transform.position = _listener + loop.Direction * VoiceOffset;

				if (volume > 0.0005f)
				{
					if (!loop.Source.isPlaying && !loop.PausedByUs)
					{
						// Starts at a random offset, up to one second before the clip's end, so
						// repeated starts don't always sound the same; sources paused in SetPaused
						// are not restarted.
						loop.Source.time = UnityEngine.Random.Range(0f, Mathf.Max(0f, loop.Source.clip.length - 1f));
						loop.Source.Play();
					}
					loop.Source.volume = Mathf.Clamp01(volume);
				}
				else if (!_paused)
				{
					loop.Source.volume = 0f;
					if (loop.Source.isPlaying && loop.Volume <= 0f)
					{
						loop.Source.Stop();
					}
				}
			}

			// Thunder voices.
			foreach (Voice voice in _voices)
			{
				if (!voice.Active || voice.Source == null)
				{
					continue;
				}
				// A voice that finished on its own becomes free for PlayThunder; one paused here
				// stays active.
				if (!voice.Source.isPlaying && !voice.PausedByUs)
				{
					voice.Active = false;
					continue;
				}
				ApplyVoice(voice); // Every frame: follows the listener, the volume and the cockpit muffling.
			}
		}

		/// <summary>
		/// Recomputes each loop's target, cutoff, pitch, spatial blend and direction from the wind
		/// fields at the listener's absolute position; Step eases toward these values.
		/// </summary>
		private void SetTargets()
		{
			Vector3 listener = World.ToAbsolute(_listener);

			// Blizzard wind, a little quieter when flying slowly.
			LoopState blizzard = _loops[(int)Loop.Blizzard];
			float strength = Blizzard.AudibleStrength;
			float airspeed = 0f;
			try
			{
				AircraftScript aircraft = World.Scene?.LocalPlayer?.Aircraft;
				if (aircraft != null)
				{
					airspeed = (aircraft.Velocity - aircraft.WindVelocity).magnitude;
				}
			}
			catch (System.Exception)
			{
			}
			// Airspeed relative to the wind, from 0 to 70 m/s, raises the gain from 0.7 to 1; at
			// strength 1 and standstill the target is 0.7 × 0.85 = 0.595.
			float speedGain = Mathf.Lerp(0.7f, 1f, World.SmoothStep(0f, 70f, airspeed));
			blizzard.Target = WindField.BlizzardOn ? Mathf.Clamp01(strength * speedGain * BlizzardBaseGain) : 0f;
			blizzard.Cutoff = Mathf.Lerp(6000f, 22000f, strength);

			// Tornado, louder and brighter closer to its core.
			LoopState tornado = _loops[(int)Loop.Tornado];
			if (WindField.TornadoOn)
			{
				Vector3 toTornado = WindField.TornadoBase - listener;
				toTornado.y = 0f;
				float d = toTornado.magnitude;
				float core = Mathf.Max(WindField.TornadoCore, 50f);
				float inner = core * 1.5f;
				// Full loudness within 1.5 core radii, then (inner/d)^0.8: with core 200 m, inner
				// is 300 m, so at 1200 m closeness is about 0.33. It fades out between 6 and 9 km,
				// and above the tornado top it loses up to 60%.
				float closeness = d <= inner ? 1f : Mathf.Pow(inner / d, 0.8f);
				closeness *= 1f - World.SmoothStep(6000f, 9000f, d);
				closeness *= 1f - 0.6f * World.SmoothStep(WindField.TornadoTop, WindField.TornadoTop + 1500f, listener.y - WindField.TornadoBase.y);
				// From twice the core radius out to 6 km, the cutoff goes from 22 kHz to 700 Hz and the
				// pitch from 1 to 0.85.
				float t = Mathf.InverseLerp(core * 2f, 6000f, d);
				tornado.Target = Mathf.Clamp01(closeness * TornadoBaseGain);
				tornado.Cutoff = 22000f * Mathf.Pow(700f / 22000f, t);
				tornado.Pitch = Mathf.Lerp(1f, 0.85f, t);
				// Mono at the core, blending to 0.6 positional by three core radii, so the sound
				// surrounds the listener inside and points toward the funnel from outside.
				tornado.Spatial = Mathf.Lerp(0f, 0.6f, Mathf.InverseLerp(core, core * 3f, d));
				// At under 1 m the previous direction is kept.
				if (d > 1f)
				{
					tornado.Direction = toTornado / d;
				}
			}
			else
			{
				tornado.Target = 0f;
			}

			// Hurricane, following the wind strength, with some sound left in the calm eye.
			LoopState hurricane = _loops[(int)Loop.Hurricane];
			if (WindField.HurricaneOn)
			{
				float dc = World.Flat(listener - WindField.HurricaneCenter);
				// Wind at the listener relative to the configured maximum, raised to 0.8; the eye
				// keeps at least 0.18 and sounds dull at 1500 Hz, and nothing is heard beyond the
				// storm radius.
				float loudness = Mathf.Pow(Mathf.Clamp01(WindField.Hurricane(listener).magnitude / Mathf.Max(WindField.HurricaneMaxWind, 1f)), 0.8f);
				bool eye = dc < WindField.HurricaneEye;
				if (eye)
				{
					loudness = Mathf.Max(loudness, 0.18f);
				}
				if (dc > WindField.HurricaneRadius)
				{
					loudness = 0f;
				}
				hurricane.Target = Mathf.Clamp01(loudness * HurricaneBaseGain);
				hurricane.Cutoff = eye ? 1500f : Mathf.Lerp(2500f, 22000f, loudness);
			}
			else
			{
				hurricane.Target = 0f;
			}

			LoopState rain = _loops[(int)Loop.Rain];
			// Scaled by the user's rain-on-glass volume and RainBaseGain; a larger MistShare
			// raises the pitch up to 1.2.
			rain.Target = Mathf.Clamp01(RainOnGlass.SoundLevel * Plugin.RainOnGlassVolume.Value * RainBaseGain);
			rain.Pitch = Mathf.Lerp(1f, 1.2f, RainOnGlass.MistShare);
		}
		
		/// <summary>
		/// Uses the game's active audio listener, then the main camera, then the world origin.
		/// </summary>
		private static Vector3 ListenerPosition()
		{
			try
			{
				AudioListener listener = PitchbyDistance.ActiveAudioListener;
				// Unity reports null for destroyed objects.
				if (listener != null)
				{
					return listener.transform.position;
				}
			}
			catch (System.Exception)
			{
			}
			Camera cam = World.MainCamera;
			return cam != null ? cam.transform.position : Vector3.zero;
		}
		
		/// <summary>
		/// Prefers the camera controller's cockpit-audio amount and falls back to
		/// AudioMixing.IsInCockpit; any exception counts as outside.
		/// </summary>
		private static float CockpitAmount()
		{
			try
			{
				CameraController c = CameraManagerScript.Instance != null ? CameraManagerScript.Instance.Controller : null;
				if (c != null)
				{
					return Mathf.Clamp01(c.IsCockpitAudio);
				}
				return Mathf.Clamp01(AudioMixing.IsInCockpit);
			}
			catch (System.Exception)
			{
				return 0f;
			}
		}
		
		/// <summary>
		/// Acts only when the state changes. PausedByUs marks sources paused here, so only those
		/// are unpaused, and Step doesn't restart them meanwhile.
		/// </summary>
		private void SetPaused(bool paused)
		{
			if (paused == _paused)
			{
				return;
			}
			_paused = paused;
			foreach (LoopState loop in _loops)
			{
				if (loop.Source == null)
				{
					continue;
				}
				if (paused && loop.Source.isPlaying)
				{
					loop.Source.Pause();
					loop.PausedByUs = true;
				}
				else if (!paused && loop.PausedByUs)
				{
					loop.Source.UnPause();
					loop.PausedByUs = false;
				}
			}
			foreach (Voice voice in _voices)
			{
				if (voice.Source == null)
				{
					continue;
				}
				if (paused && voice.Source.isPlaying)
				{
					voice.Source.Pause();
					voice.PausedByUs = true;
				}
				else if (!paused && voice.PausedByUs)
				{
					voice.Source.UnPause();
					voice.PausedByUs = false;
				}
			}
		}

		#region Controls

		/// <summary>
		/// Silence everything now.
		/// </summary>
		public void StopAll()
		{
			// With _master at zero, the next Step fades back in from silence; _paused is cleared
			// because every source is stopped below.
			_master = 0f;
			_paused = false;
			_pending.Clear();
			foreach (LoopState loop in _loops)
			{
				if (loop.Source != null)
				{
					loop.Source.Stop();
				}
				loop.Volume = loop.Target = 0f;
				loop.PausedByUs = false;
			}
			foreach (Voice voice in _voices)
			{
				if (voice.Source != null)
				{
					voice.Source.Stop();
				}
				voice.Active = false;
				voice.PausedByUs = false;
			}
		}
		#endregion

		public void Destroy()
		{
			StopAll();
			// After this, sources report null as destroyed Unity objects, so the null checks in
			// Step and SetPaused skip them.
			Fx.Destroy(_root);
			_root = null;
		}

		/// <summary>
		/// Lists loops above 1% with their eased volume, the soonest pending thunder delay, or the
		/// last thunder heard within 20 s, and counts missing files.
		/// </summary>
		public string Status()
		{
			if (!Plugin.WeatherSoundsOn.Value)
			{
				return "Off";
			}
			if (_loading)
			{
				return "Loading";
			}
			List<string> parts = new List<string>();
			string[] names = { "blizzard wind", "tornado wind", "hurricane wind", "rain on glass" };
			for (int i = 0; i < _loops.Length; i++)
			{
				if (_loops[i].Volume > 0.01f)
				{
					parts.Add(string.Format("{0} {1:0}%", names[i], _loops[i].Volume * 100f));
				}
			}
			if (_pending.Count > 0)
			{
				float soonest = float.MaxValue;
				foreach (Pending p in _pending)
				{
					soonest = Mathf.Min(soonest, p.Delay);
				}
				parts.Add(string.Format("thunder in {0:0} s", soonest));
			}
			else if (_lastThunderTime >= 0f && Time.unscaledTime - _lastThunderTime < 20f)
			{
				parts.Add("thunder from " + _lastThunderNote);
			}
			string status = parts.Count > 0 ? string.Join(", ", parts) : "Quiet";
			if (_missing.Count > 0)
			{
				status += string.Format(" ({0} sound file(s) missing, see log)", _missing.Count);
			}
			return status;
		}

		/// <summary>
		/// Volume is the eased level and Target is its goal; Cutoff, Pitch, Spatial and Direction
		/// are copied to the source every Step.
		/// </summary>
		private sealed class LoopState
		{
			public AudioSource Source;
			public AudioLowPassFilter LowPass;
			public float Volume;
			public float Target;
			public float Cutoff = 22000f;
			public Vector3 Direction = Vector3.forward;
			public float Spatial;
			public float Pitch = 1f;
			public float Smoothing = 1.5f;
			public bool Muffled = true;
			public bool PausedByUs;
		}

		/// <summary>
		/// A value type, so code that changes Delay must store the copy back into the list.
		/// </summary>
		private struct Pending
		{
			public float Delay;
			public float Distance;
			public Vector3 Direction;
			public bool Bolt;
		}
		#region Thunder
		private sealed class Voice
		{
			public AudioSource Source;
			public AudioLowPassFilter LowPass;
			public Vector3 Direction;
			public float Volume;
			public float Cutoff;
			/// <summary>
			/// Unscaled start time; the oldest active voice is the one stolen when all are busy.
			/// </summary>
			public float Started;
			public bool Active;
			public bool PausedByUs;
		}

		private readonly List<Voice> _voices = new List<Voice>();
		private readonly List<Pending> _pending = new List<Pending>();
		private string _lastThunder = "";
		private string _lastThunderNote = "";
		/// <summary>
		/// A negative value means no thunder has played yet.
		/// </summary>
		private float _lastThunderTime = -1f;
		#endregion
	}
}
