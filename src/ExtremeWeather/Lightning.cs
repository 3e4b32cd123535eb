using System; using System.Collections.Generic; using UnityEngine;
using UnityEngine.Rendering;
using EnviroLightningModule = Enviro.EnviroLightningModule;
using EnviroManager = Enviro.EnviroManager;
using EnviroManagerBase = Enviro.EnviroManagerBase;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Time = UnityEngine.Time;
namespace ExtremeWeather {
    // Distant and local lightning. The player sees flashes (a soft glow blob behind the cloud
    // plus a short jagged bolt from cloud base down to the ground, and a faint sky flash) and
    // each strike is reported through Struck so thunder can follow.
    internal class Lightning {
        private class Flash {
            public GameObject Glow, Bolt;
            public Material GlowMat, BoltMat;
            public Mesh BoltMesh;
            public Vector3[] Verts; public Vector2[] Uvs; public Color32[] Colors;
            public bool Active;
            public bool HasBolt;
            public Vector3 Center;            // absolute; where the glow blob sits, inside the cloud
            public float Size;
            public float Strength;
            public float Age, Duration;       // seconds
            public int Pulses;
            public readonly float[] PulseAt = new float[4], PulseLen = new float[4], PulsePeak = new float[4];
            public readonly List<Vector3> SegA = new List<Vector3>(), SegB = new List<Vector3>();
            public readonly List<float> SegWidth = new List<float>();
        }
        // Enough for a nearby storm plus the two distant blink sources at once; a flash is a
        // fraction of a second long so the pool rarely fills.
        private const int PoolSize = 6;
        /// <summary>
        /// Sized for the largest bolt BuildBolt makes: the main stroke's 64 segments (6 levels)
        /// plus up to three forks of 16 segments each (4 levels), 64 + 48 = 112.
        /// </summary>
        private const int MaxSegments = 112;
        // Pale blue-white of a lightning flash, for the glow and the screen flash.
        private static readonly Color FlashColor = new Color(0.82f, 0.86f, 1f);
        private readonly Flash[] _pool = new Flash[PoolSize];
        private Mesh _quad;
        private Texture2D _glowTex, _boltTex;
        private CameraOverlay _screen;
        private Material _screenMat;
        private Mesh _screenMesh;
        private float _screenFlash;
        private bool _loggedEnviro;
        private string _last = "";
        private float _lastTime = -1f;          // -1 = this session has had none

        // The scene light, brightened during a close flash and put back afterwards.
        private Light _light;                   // cached only because the walk is not free
        private float _lightBase, _lightWritten;
        private bool _lightTouched;

        private float _rate;                    // flashes/min across all active sources, for /watch
        private string _source = "";

        // Fired on every strike with (ground point, glow centre in the cloud, whether a bolt was drawn).
        internal static Action<Vector3, Vector3, bool> Struck;

        // /watch and F8 dumps: what is lit right now and how many per minute.
        public string Status() {
            if (!Plugin.DistantLightning.Value) return "Off";
            string now = _rate <= 0.001f ? "No storms around" : $"{_source}, ~{_rate:0.#} flashes/min";
            if (_lastTime >= 0 && Time.time - _lastTime < 120f) now += $"; last {_last}, {Time.time - _lastTime:F0} s ago";
            return now;
        }

        public void LateUpdate(float dt) {
            if (!Plugin.DistantLightning.Value) { HideAll(); _rate = 0; return; }
            LogEnviroOnce();
            Sources(out float local, out float distant, out float tornado, out float hurricane);
            _rate = local + distant + tornado + hurricane;
            // Spawns at most one strike per frame, with chance rate/60 × dt. For example, 6
            // flashes/min at dt = 0.02 s gives a 0.002 chance each frame. This only holds while
            // rate × dt stays well under 60.
            if (_rate > 0 && dt > 0 && Random.value < _rate / 60f * dt) {
                // Weighted pick: each source's rate is subtracted in turn until w goes negative.
                // With local 4 and distant 2, a draw of w = 5 gives 5 − 4 = 1, then 1 − 2 < 0, so
                // the strike is distant.
                float w = Random.value * _rate;
                if ((w -= local) < 0) SpawnAround(2500f, 28000f);
                else if ((w -= distant) < 0) SpawnAround(25000f, 55000f);
                else if ((w -= tornado) < 0) SpawnTornado();
                else SpawnHurricane();
            }
            // Reset every frame because Draw only raises it with Max; without the reset, the flash
            // would never fade.
            _screenFlash = 0;
            Camera cam = World.MainCamera;
            bool any = false;
            foreach (Flash f in _pool) {
                if (f == null || !f.Active) continue;
                f.Age += dt;
                // Without a camera no flash can be placed, so every active flash is dropped rather
                // than kept aging unseen.
                if (f.Age > f.Duration || cam == null) { Deactivate(f); continue; }
                any = true;
                Draw(f, cam);
            }
            DrawScreenFlash(any);
            ApplyLight();
        }

        // Flashes per minute from each source: local once the weather itself is a thunderstorm,
        // distant while storms build and it is dark enough for a flash to read, plus the
        // tornado's storm and a nearby hurricane.
        private void Sources(out float local, out float distant, out float tornado, out float hurricane) {
            float frequency = Plugin.LightningFrequency.Value;
            float weather = Sky.Weather;
            // 0 below weather 2.35 and 1 above 2.9. The distant rate is multiplied by (1 −
            // localFrac), so distant flashes hand over to local ones instead of adding to them.
            float localFrac = World.SmoothStep(2.35f, 2.9f, weather);
            local = frequency * localFrac;
            distant = frequency * 0.3f * World.SmoothStep(1.3f, 2f, weather) * (1f - localFrac) * Sky.Darkness;
            tornado = WindField.TornadoOn ? frequency * 0.8f : 0;   // a tornado is always a thunderstorm
            hurricane = 0;
            if (WindField.HurricaneOn && World.InFlight)
                hurricane = World.Flat(World.PlayerPosition - WindField.HurricaneCenter) < WindField.HurricaneRadius * 1.6f ? frequency : 0;
            _source = local > 0.01f ? "Storm around you"
                    : tornado > 0 ? "Tornado storm"
                    : hurricane > 0 ? "Hurricane"
                    : distant > 0.01f ? "Distant storms" : "";
            if (local > 0.01f && (tornado > 0 || hurricane > 0))
                _source += tornado > 0 ? " + tornado" : " + hurricane";
        }

        // A strike somewhere in the ring around the player, under the current cloud layer.
        private void SpawnAround(float minDistance, float maxDistance) {
            if (!World.InFlight) return;
            float heading = Random.Range(0f, 2 * Mathf.PI);
            // The square root skews distance toward the outer edge, where the ring has more area.
            // A draw of 0.25 lands halfway: 15250 m for 2500–28000.
            float distance = Mathf.Lerp(minDistance, maxDistance, Mathf.Sqrt(Random.value));
            Vector3 ground = World.PlayerPosition + new Vector3(Mathf.Sin(heading), 0, Mathf.Cos(heading)) * distance;
            Sky.CloudLayer(out float bottom, out float top);
            Strike(ground, bottom, top, Random.value < 0.5f);
        }

        private void SpawnTornado() {
            Vector2 offset = Random.insideUnitCircle * 3000f;   // over the funnel itself
            Vector3 ground = WindField.TornadoBase + new Vector3(offset.x, 0, offset.y);
            // The storm base is at least 600 m above the funnel base even while the tornado's top
            // is still low or zero.
            float built = WindField.TornadoBase.y + Mathf.Max(WindField.TornadoTop, 600f);
            Strike(ground, built, built + 2500f, Random.value < 0.6f);   // storm base is the built top
        }

        private void SpawnHurricane() {
            float eye = WindField.HurricaneEye, radius = WindField.HurricaneRadius;
            // half in the eyewall, half out in the rain bands; none inside the eye itself
            bool eyewall = Random.value < 0.5f;
            float distance = eyewall ? Random.Range(eye * 1.1f, eye * 2.0f) : Random.Range(radius * 0.3f, radius * 0.9f);
            float heading = Random.Range(0f, 2 * Mathf.PI);
            Vector3 ground = WindField.HurricaneCenter + new Vector3(Mathf.Cos(heading), 0, Mathf.Sin(heading)) * distance;
            Sky.CloudLayer(out float bottom, out float top);
            Strike(ground, bottom, top, Random.value < 0.4f);
        }

        // /lightning test: a forced bolt 5-7 km ahead, so the bolt always shows.
        public string TestStrike() {
            if (!World.InFlight) return "Start a flight first.";
            Camera cam = World.MainCamera;
            Vector3 ahead = cam != null ? cam.transform.forward : World.PlayerHeading();
            ahead.y = 0;
            // Looking almost straight up or down leaves no usable horizontal heading, so this
            // falls back to world forward.
            ahead = ahead.sqrMagnitude > 1e-4f ? ahead.normalized : Vector3.forward;
            Vector3 ground = World.PlayerPosition + ahead * Random.Range(5000f, 7000f);
            Sky.CloudLayer(out float bottom, out float top);
            Strike(ground, bottom, top, true, true);
            return "Lightning " + World.Describe(ground) + ".";
        }

        // ground: the strike's point below the cloud; cloudBottom/Top: the cloud slab above that point.
        private void Strike(Vector3 ground, float cloudBottom, float cloudTop, bool bolt, bool force = false) {
            Flash f = FreeFlash();
            // With the pool full the strike is dropped entirely: no Struck event, and _last stays
            // unchanged.
            if (f == null) return;
            float distance = World.Flat(ground - World.PlayerPosition);
            f.HasBolt = bolt && (force || distance < 14000f);   // bolts only within 14 km unless forced
            // A bolt's glow sits 150 m above the cloud base, where the bolt starts. A flash
            // without a bolt sits somewhere between 200 m above the base and 300 m above the
            // slab's middle.
            float inCloud = f.HasBolt ? cloudBottom + 150f : Random.Range(cloudBottom + 200f, (cloudBottom + cloudTop) * 0.5f + 300f);
            f.Center = new Vector3(ground.x, inCloud, ground.z);
            // The glow blob stands in for a cloud lit from inside; a touch smaller when a bolt
            // drawn under it carries part of the brightness.
            f.Size = Random.Range(2500f, 6500f) * (f.HasBolt ? 0.7f : 1f);
            f.Strength = Random.Range(0.6f, 1f);
            f.Age = 0;
            // Must stay at most 4, the length of the PulseAt, PulseLen and PulsePeak arrays. The
            // integer Random.Range excludes its upper bound.
            f.Pulses = Random.Range(2, 5);   // 2 - 4 pulses
            float at = 0;
            for (int i = 0; i < f.Pulses; i++) {
                f.PulseAt[i] = at;
                f.PulseLen[i] = Random.Range(0.05f, 0.14f);
                // The first pulse is scaled by 0.7, so it is never the brightest possible.
                f.PulsePeak[i] = Random.Range(0.5f, 1f) * (i == 0 ? 0.7f : 1f);
                at += f.PulseLen[i] + Random.Range(0.04f, 0.22f);
            }
            // The extra 0.4 s lets the last pulse decay out. For example, 3 pulses of 0.1 s with
            // 0.1 s gaps leave at = 0.6, so the duration is 1.0 s.
            f.Duration = at + 0.4f;
            // A pooled Flash is reused, so without this it would redraw the previous strike's
            // segments.
            f.SegA.Clear(); f.SegB.Clear(); f.SegWidth.Clear();
            if (f.HasBolt) BuildBolt(f, new Vector3(ground.x, cloudBottom, ground.z));
            f.Active = true;
            f.Glow.SetActive(true);
            if (f.Bolt != null) f.Bolt.SetActive(f.HasBolt);
            _lastTime = Time.time;
            _last = World.Describe(ground);
            // The flash is already active here; a throwing Struck handler is only logged, so the
            // strike still shows.
            try {
                // Listeners get the point on the terrain or sea surface, not the point at the
                // given ground height.
                Vector3 g = new Vector3(ground.x, World.GroundOrSea(ground.x, ground.z), ground.z);
                Struck?.Invoke(g, f.Center, f.HasBolt);
            } catch (Exception e) { Plugin.Log.LogWarning("Thunder scheduling failed: " + e.Message); }
        }

        // Main stroke plus a few shorter forks; each is a midpoint-displaced polyline converted
        // to thin camera-facing ribbons.
        private static void BuildBolt(Flash f, Vector3 top) {
            Vector2 offset = Random.insideUnitCircle * 1200f;
            float bottom = World.GroundOrSea(top.x + offset.x, top.z + offset.y);
            // Keeps a stroke of at least 100 m where terrain reaches up to or past the cloud base.
            if (bottom > top.y - 100f) bottom = top.y - 100f;   // ground at or above the cloud base
            Vector3 end = new Vector3(top.x + offset.x, bottom, top.z + offset.y);
            // 6 levels turn 1 segment into 64 (65 points). The > 20 check below is therefore
            // always met for the main stroke.
            List<Vector3> main = Jagged(top, end, 6, 0.2f);
            for (int i = 0; i + 1 < main.Count; i++) AddSegment(f, main[i], main[i + 1], 1f);
            int forks = Random.Range(2, 4);
            float span = top.y - bottom;
            for (int fork = 0; fork < forks && main.Count > 20; fork++) {
                // For 65 points this picks a start index from 6 to 37; the Min calls keep both
                // indices inside the list.
                int from = Random.Range(6, main.Count / 2 + 6);
                Vector3 a = main[Mathf.Min(from, main.Count - 2)];
                Vector3 along = (main[Mathf.Min(from + 4, main.Count - 1)] - a).normalized;
                Vector2 side = Random.insideUnitCircle.normalized * Random.Range(0.4f, 0.9f);
                along = (along + new Vector3(side.x, 0, side.y)).normalized;
                // Forks never point flatter than y = −0.3 (before renormalising), so they always
                // head down.
                if (along.y > -0.3f) along.y = -0.3f;
                Vector3 b = a + along.normalized * span * Random.Range(0.25f, 0.45f);
                List<Vector3> line = Jagged(a, b, 4, 0.22f);
                for (int i = 0; i + 1 < line.Count; i++) AddSegment(f, line[i], line[i + 1], 0.55f);
            }
        }

        private static void AddSegment(Flash f, Vector3 a, Vector3 b, float width) {
            // The bolt mesh has a fixed capacity of MaxSegments quads; segments beyond it are
            // silently dropped.
            if (f.SegA.Count >= MaxSegments) return;
            f.SegA.Add(a); f.SegB.Add(b); f.SegWidth.Add(width);
        }

        // Displace the midpoint sideways and a touch vertically at each level, scaled by the
        // segment's length so short legs jitter little and long legs rough.
        private static List<Vector3> Jagged(Vector3 a, Vector3 b, int levels, float roughness) {
            List<Vector3> pts = new List<Vector3> { a, b };
            for (int l = 0; l < levels; l++) {
                // Each level turns n points into 2n − 1.
                List<Vector3> next = new List<Vector3>(pts.Count * 2);
                for (int i = 0; i + 1 < pts.Count; i++) {
                    Vector3 p0 = pts[i], p1 = pts[i + 1];
                    float len = (p1 - p0).magnitude;
                    Vector3 mid = (p0 + p1) * 0.5f;
                    Vector2 side = Random.insideUnitCircle * len * roughness;
                    mid += new Vector3(side.x, Random.Range(-0.08f, 0.08f) * len, side.y);
                    next.Add(p0); next.Add(mid);
                }
                next.Add(pts[pts.Count - 1]);
                pts = next;
            }
            return pts;
        }

        // Sum of pulses, each a 15 ms rise then an exponential decay, capped at 1.2.
        private static float Intensity(Flash f, float t) {
            float sum = 0;
            for (int i = 0; i < f.Pulses; i++) {
                float x = t - f.PulseAt[i];
                if (x < 0) continue;
                // The decay time constant is 0.45 of the pulse length. For a 0.1 s pulse that is
                // 0.045 s, so 0.1 s after the rise it is down to about 0.11 of its peak.
                sum += f.PulsePeak[i] * (x < 0.015f ? x / 0.015f : Mathf.Exp(-(x - 0.015f) / (f.PulseLen[i] * 0.45f)));
            }
            // Overlapping pulses can sum past 1; the cap keeps the glow alpha and bolt brightness
            // bounded.
            return Mathf.Min(sum, 1.2f);
        }

        private void Draw(Flash f, Camera cam) {
            Vector3 camPos = cam.transform.position;
            // Flash positions are absolute, so the camera is converted to the same frame before
            // taking differences.
            Vector3 camAbsolute = World.ToAbsolute(camPos);
            Vector3 toCenter = f.Center - camAbsolute;
            float distance = Mathf.Max(toCenter.magnitude, 1f);
            float limit = Mathf.Min(cam.farClipPlane * 0.85f, Sky.FogSafeDistance());
            // The glow's position and size are both scaled by frac, so its on-screen size does not
            // change. With a limit of 20000 m and a centre 40000 m away, it is drawn at 20000 m at
            // half size.
            float frac = distance > limit ? limit / distance : 1f;   // pulled in within the far plane and fog
            float intensity = Intensity(f, f.Age);
            float atmosphere = Mathf.Lerp(0.3f, 1f, Sky.Darkness);   // haze and clouds soften a bright day
            // For example, 18000 m gives 0.5, and anything past 20000 m stays at 0.45.
            float dim = Mathf.Clamp(9000f / distance, 0.45f, 1f);    // farther flashes dimmer, down to 0.45
            float br = intensity * f.Strength * atmosphere * dim;

            Transform t = f.Glow.transform;
            t.position = camPos + toCenter * frac;
            t.rotation = Quaternion.LookRotation(toCenter / distance, Vector3.up);
            t.localScale = Vector3.one * (f.Size * frac);
            Fx.SetColor(f.GlowMat, new Color(FlashColor.r, FlashColor.g, FlashColor.b, Mathf.Clamp01(br * 0.85f)));

            if (f.HasBolt && f.BoltMesh != null) {
                // The bolt saturates sooner than the glow. Intensity 0.5 gives 0.6, and anything
                // at or below about 0.07 gives 0.
                float bolt = Mathf.Clamp01(intensity * 1.4f - 0.1f) * Mathf.Lerp(0.6f, 1f, atmosphere);
                int segmentCount = f.SegA.Count;
                for (int i = 0; i < MaxSegments; i++) {
                    int v = i * 4;
                    // Unused quads and dark frames collapse to one point, so they have zero area.
                    // All MaxSegments quads are rewritten every frame.
                    if (i >= segmentCount || bolt <= 0.002f) { f.Verts[v] = f.Verts[v + 1] = f.Verts[v + 2] = f.Verts[v + 3] = camPos; continue; }
                    // Camera-relative, widened perpendicular to both the stroke and the view ray.
                    Vector3 a = camPos + (f.SegA[i] - camAbsolute) * frac, b = camPos + (f.SegB[i] - camAbsolute) * frac;
                    // Crossing the stroke with the ray to the camera gives a width direction that
                    // faces the viewer.
                    Vector3 perpendicular = Vector3.Cross(b - a, camPos - a);
                    float length = perpendicular.magnitude;
                    // The stroke points straight at the camera; it is collapsed instead of
                    // dividing by a near-zero length.
                    if (length < 1e-4f) { f.Verts[v] = f.Verts[v + 1] = f.Verts[v + 2] = f.Verts[v + 3] = a; continue; }
                    // Width grows 0.0024 m per metre of range, at least 2 m, to hold a similar
                    // on-screen thickness. At 5000 m a main segment is 12 m wide and a fork about
                    // 6.6 m.
                    float width = Mathf.Max(2f, (a - camPos).magnitude * 0.0024f) * f.SegWidth[i];
                    perpendicular *= width * 0.5f / length;
                    f.Verts[v] = a - perpendicular; f.Verts[v + 1] = b - perpendicular;
                    f.Verts[v + 2] = b + perpendicular; f.Verts[v + 3] = a + perpendicular;
                    // Main strokes get 255; forks get Lerp(0.55, 1, 0.55) ≈ 0.80, i.e. 203.
                    byte channel = (byte)(255 * Mathf.Lerp(0.55f, 1f, f.SegWidth[i]));
                    Color32 c = new Color32(channel, channel, 255, channel);
                    f.Colors[v] = f.Colors[v + 1] = f.Colors[v + 2] = f.Colors[v + 3] = c;
                }
                f.BoltMesh.vertices = f.Verts; f.BoltMesh.colors32 = f.Colors;
                // Vertices move every frame, so stale bounds could get the bolt culled.
                f.BoltMesh.RecalculateBounds();
                Fx.SetColor(f.BoltMat, new Color(0.92f, 0.94f, 1f, bolt));
            }

            // Only strikes within a few km light up the whole screen.
            float near = 1f - World.SmoothStep(2500f, 7000f, distance);
            if (near > 0) _screenFlash = Mathf.Max(_screenFlash, intensity * f.Strength * near);
        }

        private void DrawScreenFlash(bool any) {
            if (!any || _screenFlash <= 0.003f) {
                if (_screen != null) _screen.Visible = false;
                return;
            }
            if (_screenMat == null) {
                // If no material can be made, this returns and tries again on the next flash.
                _screenMat = Fx.Transparent(Texture2D.whiteTexture, Color.clear, false, false);
                if (_screenMat == null) return;
                _screenMat.name = "ExtremeWeather Lightning Screen Flash";
                _screenMat.renderQueue = 3150;   // overlay geometry, after opaque scene and alpha passes
            }
            if (_screen == null) _screen = new CameraOverlay("Lightning Flash", _screenMat);
            if (!_screen.Attach()) return;
            Mesh mesh = _screen.Mesh;
            float height = _screen.HalfHeight * 1.1f, width = height * _screen.Aspect, depth = _screen.Distance;
            // The full quad is built only when the overlay hands out a different mesh. Otherwise
            // only the corners are refreshed, since half-height and aspect may change.
            if (_screenMesh != mesh) {
                _screenMesh = mesh;
                mesh.Clear();
                mesh.vertices = new[] { new Vector3(-width, -height, depth), new Vector3(-width, height, depth), new Vector3(width, height, depth), new Vector3(width, -height, depth) };
                mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
                mesh.colors32 = new Color32[4] { new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255) };
                mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            } else mesh.vertices = new[] { new Vector3(-width, -height, depth), new Vector3(-width, height, depth), new Vector3(width, height, depth), new Vector3(width, -height, depth) };
            // At full darkness a strength-1 flash gives alpha 0.22; in daylight it gives 0.08.
            float alpha = _screenFlash * Mathf.Lerp(0.08f, 0.22f, Sky.Darkness);
            Fx.SetColor(_screenMat, new Color(FlashColor.r, FlashColor.g, FlashColor.b, Mathf.Clamp01(alpha)));
            _screen.Visible = true;
        }

        // Undo only our own change: if something else has set the intensity since, leave it.
        public void RestoreLight() {
            if (!_lightTouched) return;
            _lightTouched = false;
            try {
                // Restores only if the intensity still equals what ApplyLight wrote. Approximately
                // allows for float rounding in the engine's stored value.
                if (_light != null && Mathf.Approximately(_light.intensity, _lightWritten))
                    _light.intensity = _lightBase;
            } catch (Exception) { _light = null; }   // stale cache after a scene transition
        }

        // Brighten the scene light along with the screen flash, so it is not a flat white rectangle.
        private void ApplyLight() {
            float add = _screenFlash * Mathf.Lerp(0.35f, 1f, Sky.Darkness);
            if (add <= 0.01f) return;
            try {
                // Looked up once and kept; any exception clears the cache so the next flash looks
                // it up again.
                if (_light == null) _light = World.Scene?.Environment?.Light;
                if (_light == null) return;
                _lightBase = _light.intensity;
                _light.intensity = _lightBase + add;
                _lightWritten = _light.intensity;
                _lightTouched = true;
            } catch (Exception) { _light = null; }
        }

        private Flash FreeFlash() {
            for (int i = 0; i < PoolSize; i++) {
                // Slots are filled lazily. Create throws if no transparent material can be made.
                if (_pool[i] == null) { _pool[i] = Create(); return _pool[i]; }
                if (!_pool[i].Active) return _pool[i];
            }
            return null;   // all blinking at once; the new flash is a fraction of a second away
        }

        private Flash Create() {
            if (_quad == null) _quad = QuadMesh();
            if (_glowTex == null) _glowTex = GlowTexture();
            if (_boltTex == null) _boltTex = BoltTexture();
            Flash f = new Flash();
            f.GlowMat = Fx.Transparent(_glowTex, Color.clear, false, false);
            f.BoltMat = Fx.Transparent(_boltTex, Color.clear, false, false);
            if (f.GlowMat == null || f.BoltMat == null) throw new InvalidOperationException("no transparent shader for lightning");
            f.GlowMat.name = "ExtremeWeather Lightning Glow";
            f.BoltMat.name = "ExtremeWeather Lightning Bolt";
            f.Glow = new GameObject("ExtremeWeather Lightning Glow");
            f.Glow.AddComponent<MeshFilter>().sharedMesh = _quad;
            Setup(f.Glow.AddComponent<MeshRenderer>(), f.GlowMat);
            f.Glow.SetActive(false);

            f.Bolt = new GameObject("ExtremeWeather Lightning Bolt");
            // Dynamic: the flash rewrites its vertex data every frame.
            f.BoltMesh = new Mesh { name = "ExtremeWeather Lightning Bolt" };
            f.BoltMesh.MarkDynamic();
            // Each segment is one quad: 4 vertices and 6 indices.
            f.Verts = new Vector3[MaxSegments * 4];
            f.Uvs = new Vector2[MaxSegments * 4];
            f.Colors = new Color32[MaxSegments * 4];
            int[] tris = new int[MaxSegments * 6];
            for (int i = 0; i < MaxSegments; i++) {
                int v = i * 4;
                // u runs across the stroke (a−p to a+p) and v along it, matching BoltTexture's
                // profile across its width.
                f.Uvs[v] = new Vector2(0, 0); f.Uvs[v + 1] = new Vector2(0, 1);
                f.Uvs[v + 2] = new Vector2(1, 1); f.Uvs[v + 3] = new Vector2(1, 0);
                tris[i * 6] = v; tris[i * 6 + 1] = v + 1; tris[i * 6 + 2] = v + 2;
                tris[i * 6 + 3] = v; tris[i * 6 + 4] = v + 2; tris[i * 6 + 5] = v + 3;
            }
            // Vertices are assigned before triangles; Unity rejects triangle indices beyond the
            // current vertex count.
            f.BoltMesh.vertices = f.Verts; f.BoltMesh.uv = f.Uvs; f.BoltMesh.colors32 = f.Colors; f.BoltMesh.triangles = tris;
            f.Bolt.AddComponent<MeshFilter>().sharedMesh = f.BoltMesh;
            Setup(f.Bolt.AddComponent<MeshRenderer>(), f.BoltMat);
            f.Bolt.SetActive(false);
            return f;
        }

        // No shadows and no probes.
        private static void Setup(MeshRenderer r, Material m) {
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        private static void Deactivate(Flash f) {
            f.Active = false;
            if (f.Glow != null) f.Glow.SetActive(false);
            if (f.Bolt != null) f.Bolt.SetActive(false);
        }

        private void HideAll() {
            foreach (Flash f in _pool) if (f != null && f.Active) Deactivate(f);
            _screenFlash = 0;
            if (_screen != null) _screen.Visible = false;
        }

        // Logs once whether the game's Enviro has a lightning module of its own.
        private void LogEnviroOnce() {
            if (_loggedEnviro) return;
            _loggedEnviro = true;
            try {
                EnviroManager mgr = EnviroManager.instance;
                EnviroLightningModule m = mgr != null ? mgr.Lightning : null;
                Plugin.Log.LogInfo(m == null ? "Distant lightning: the game's Enviro has no lightning module; all flashes are ours."
                    : "Distant lightning: Enviro lightning module present (bolt prefab " + (m.Settings?.prefab != null ? "set" : "missing") + "); ours add the distant flashes.");
            } catch (Exception) { }
        }

        public void Shutdown() {
            RestoreLight();
            foreach (Flash f in _pool) if (f != null) { Fx.Destroy(f.Glow); Fx.Destroy(f.Bolt); Fx.Destroy(f.GlowMat); Fx.Destroy(f.BoltMat); Fx.Destroy(f.BoltMesh); }
            // Emptied slots make the next strike build fresh objects, since the old ones were
            // destroyed above.
            Array.Clear(_pool, 0, _pool.Length);
            _screen?.Destroy(); _screen = null; _screenMesh = null;
            Fx.Destroy(_screenMat); _screenMat = null;
            _screenFlash = 0; _light = null; _lightTouched = false;
            // −1 stops Status from reporting a last strike.
            _lastTime = -1; _rate = 0;
        }

        // Meshes and textures below (shared one-time assets, created on first use).
        private static Mesh QuadMesh() {
            Mesh m = new Mesh { name = "ExtremeWeather Lightning Quad" };
            m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(0.5f, -0.5f, 0) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            Color32 fill = new Color32(255, 255, 255, 255);
            m.colors32 = new[] { fill, fill, fill, fill };
            m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            m.RecalculateBounds();
            return m;
        }

        // White and soft with a little noise - a lit cloud interior, not a disc.
        private static Texture2D GlowTexture() {
            const int resolution = 64;
            Texture2D t = new Texture2D(resolution, resolution, TextureFormat.ARGB32, true) { name = "ExtremeWeather Lightning Glow" };
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[resolution * resolution];
            // 31.5 for 64 pixels, so dx and dy run from −1 to 1 across the texture.
            float centre = (resolution - 1) / 2f;
            for (int y = 0; y < resolution; y++)
                for (int x = 0; x < resolution; x++) {
                    float dx = (x - centre) / centre, dy = (y - centre) / centre, d2 = dx * dx + dy * dy;
                    float v = 0.55f * Mathf.Exp(-d2 * 10f) + 0.45f * Mathf.Exp(-d2 * 2.8f);
                    // Fades to zero by radius 1, so the square quad's edges and corners are fully
                    // transparent.
                    v *= 1f - World.SmoothStep(0.7f, 1f, Mathf.Sqrt(d2));
                    v *= Mathf.Lerp(0.7f, 1.15f, Mathf.PerlinNoise(x * 0.11f + 4.2f, y * 0.11f + 9.3f));
                    pixels[y * resolution + x] = new Color32(255, 255, 255, (byte)(255 * Mathf.Clamp01(v)));
                }
            t.SetPixels32(pixels);
            // Builds mipmaps and drops the CPU-side copy; the pixels are never read back.
            t.Apply(true, true);
            return t;
        }

        private static Texture2D BoltTexture() {
            const int width = 32, height = 4;
            Texture2D t = new Texture2D(width, height, TextureFormat.ARGB32, false) { name = "ExtremeWeather Lightning Bolt" };
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[width * height];
            for (int u = 0; u < width; u++) {
                // d runs from −1 at one edge of the strip to 1 at the other.
                float d = (u - (width - 1) / 2f) / ((width - 1) / 2f);
                float v = Mathf.Exp(-d * d / 0.06f) + 0.35f * Mathf.Exp(-d * d / 0.35f);   // hot core, wider dim fringe
                for (int row = 0; row < height; row++) pixels[row * width + u] = new Color32(255, 255, 255, (byte)(255 * Mathf.Clamp01(v)));
            }
            t.SetPixels32(pixels);
            t.Apply(false, true);
            return t;
        }
    }
}
