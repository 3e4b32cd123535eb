using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ExtremeWeather
{
    /// <summary>
    /// Raindrops on the glass of the outside camera view: drops slide over the glass
    /// (gravity and airflow taken tangential to the lens, bigger drops let go sooner),
    /// merge when they touch, leave a trail behind, and evaporate when the rain stops.
    ///
    /// Drops live in the camera's normalized plane (x in ±aspect, y in ±1 at unit z);
    /// gravity and the airflow both rotate into that plane through the inverse camera
    /// transform. New drops only form while it is raining (or misty) over open air.
    /// </summary>
    internal class RainOnLens
    {
        const int MaxDrops = 320;
        readonly Drop[] _drops = new Drop[MaxDrops];
        int _count;
        CameraOverlay _overlay;
        Material _material;
        Texture2D _atlas;
        Vector3[] _verts;
        Vector2[] _uvs;
        Color32[] _colors;
        bool _meshReady;

        float _wet = 0f;          // 0..1, ramps with rain, decays when it stops
        float _spawnCarry = 0f;
        float _mistCarry = 0f;
        float _coverTimer = 0f;
        bool _covered = false;    // roof overhead — no new drops until you step out
        bool _misty = false;      // the wet signal comes from cloud mist, not rain
        ViewKind _glass = ViewKind.None;
        float _airspeed = 0f;
        static bool _loggedLayers = false;

        public string Status()
        {
            if (!Plugin.RainOnLens.Value) return "Off";
            float rain = Sky.RainStrength;
            string drops = _count > 0 ? $", {_count} drops" : "";
            if (_glass == ViewKind.None) return rain > 0f ? "Raining (not in an outside camera view)" : "Dry";
            if (_covered) return "Under cover" + drops;
            if (_misty) return "Cloud mist on the lens" + drops;
            if (rain > 0f) return $"Raining {(rain > .75f ? "hard" : rain > .45f ? "steadily" : "lightly")} on the lens" + drops;
            return _count > 0 ? "Drying" + drops : "Dry";
        }

        public void LateUpdate(float dt)
        {
            // Only the outside view has glass; switching views starts it dry.
            ViewKind glass = Plugin.RainOnLens.Value ? Sky.View : ViewKind.None;
            if (glass != ViewKind.Exterior) glass = ViewKind.None;
            // A change of view, or turning the effect off, clears every drop and resets wetness.
            if (glass != _glass) { _glass = glass; _count = 0; _wet = 0f; }
            if (glass == ViewKind.None || Sky.CameraUnderwater) { _count = 0; Hide(); return; }

            // Cloud mist can wet the lens more than the rain does; scaled down so it
            // reads as haze on the glass, not rain.
            float target = Sky.RainStrength * BelowCloudBase();
            _misty = false;
            if (Plugin.CloudMoistureOn.Value)
            {
                Camera cam = World.MainCamera;
                float misty = cam != null ? 0.35f * Plugin.CloudMoistureAmount.Value
                    * CloudMoisture.At(World.ToAbsolute(cam.transform.position)) : 0f;
                // Mist wins only when it is stronger than the rain.
                if (misty > target) { target = misty; _misty = misty > 0.01f; }
            }

            if (target > 0f)
            {
                _coverTimer -= dt;
                // The roof raycast runs at most every 0.5 s. Under cover the target drops to 0, so
                // the lens dries.
                if (_coverTimer <= 0f) { _coverTimer = 0.5f; _covered = Covered(); }
                if (_covered) target = 0f;
            }
            else _covered = false;

            // Wetness moves at most 1/3 per second: dry to fully wet takes 3 s.
            _wet = Mathf.MoveTowards(_wet, target, dt / 3f);

            if (_count == 0 && _wet <= 0.001f) { Hide(); return; }
            if (_material == null && !CreateMaterial()) return;

            if (_overlay == null) _overlay = new CameraOverlay("Rain On Lens", _material);
            // The drops are kept but not simulated until a camera is available again.
            if (!_overlay.Attach()) return;             // the camera is gone; drops wait for the next one
            if (!_meshReady) BuildMesh();

            Simulate(dt, true);
            WriteMesh(true);
            _overlay.Visible = true;
        }

        void Hide() { if (_overlay != null) _overlay.Visible = false; }

        /// <summary>How far below the cloud base a point is: 1 at/under the base
        /// height, 0 at 400 m above it. The floating origin offset is added back so
        /// the height compares with the cloud layer's.</summary>
        internal static float BelowCloudBase(Vector3 absolute)
        {
            Sky.CloudLayer(out float baseY, out _);
            float mapY = absolute.y + World.Offset.y;
            // 1 at or below the cloud base, easing to 0 at 400 m above it.
            return 1f - World.SmoothStep(baseY, baseY + 400f, mapY);
        }

        static float BelowCloudBase()
        {
            Camera c = World.MainCamera;
            return c != null ? BelowCloudBase(c.transform.position) : 1f;
        }

        /// <summary>Under cover — something solid on layers 20 or 23 more than 2.5 m
        /// above the position, found by a ray cast down from high above.</summary>
        internal static bool Covered(Vector3 position)
        {
            // Logged once per process, since the flag is static.
            if (!_loggedLayers)
            {
                _loggedLayers = true;
                Plugin.Log.LogInfo($"Rain: roof test uses layers 20 '{LayerMask.LayerToName(20)}' and 23 '{LayerMask.LayerToName(23)}'.");
            }
            // The ray starts 1000 m up and stops 3 m above the position, so the ground underfoot
            // is never hit; only something solid overhead counts as cover.
            return Physics.Raycast(position + Vector3.up * 1000f, Vector3.down, out RaycastHit hit, 997f,
                       (1 << 20) | (1 << 23), QueryTriggerInteraction.Ignore)
                   && hit.point.y > position.y + 2.5f;
        }

        static bool Covered()
        {
            Camera c = World.MainCamera;
            return c != null && Covered(c.transform.position);
        }

        void Simulate(float dt, bool lens)
        {
            Camera cam = _overlay.Camera;
            Transform t = cam.transform;
            // Drops use the overlay's own aspect so they stay on its mesh.
            float aspect = _overlay.Aspect;
            // This scale makes y = ±1 land on the top and bottom edges of the field of view.
            float tanHalf = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float amount = Plugin.RainDropAmount.Value;

            Vector3 vel = Sky.Airflow(out Vector3 motion);
            _airspeed = vel.magnitude;
            // The airflow direction and gravity, both in the camera's own frame.
            Vector3 wind = _airspeed > 0.5f ? t.InverseTransformDirection(vel / _airspeed) : Vector3.forward;
            Vector3 gravityDir = t.InverseTransformDirection(Vector3.down);
            // Example: 100 m/s gives 4. The cap of 25 is reached at 250 m/s.
            float drag = Mathf.Min(_airspeed / 50f * (_airspeed / 50f), 25f);   // quadratic in airspeed, capped
            // Full upward push once the flow's forward component in camera space reaches 0.5.
            float backwind = Mathf.Clamp01(wind.z * 2f);

            if (dt > 0f && _wet > 0.001f)
            {
                // Spawn rate grows with the apparent speed of the rain and with how
                // directly it hits the lens.
                float spawnRate;
                Vector3 windVel = Vector3.zero;
                try { windVel = World.Scene.WindManager.WindVelocity; }
                catch (Exception) { }
                // Rain falls at about 9 m/s; the wind is added and the camera's own motion taken
                // away.
                Vector3 apparent = new Vector3(0f, -9f, 0f) + windVel - motion;
                float apparentMag = apparent.magnitude;
                // 1 when the rain comes straight at the lens, 0 when it passes side-on or from
                // behind.
                float headOn = apparentMag > 0.1f ? Mathf.Clamp01(-Vector3.Dot(apparent / apparentMag, t.forward)) : 0f;
                // Example: wet 1, amount 1, still air gives 9 m/s apparent and 10 + 7.2 = 17.2.
                // Side-on (headOn 0) that is ×0.3, so 5.16 drops/s, and lens mode ×0.25 brings it
                // to about 1.3/s. The speed term is capped at 160 m/s.
                spawnRate = _wet * amount * (10f + 0.8f * Mathf.Min(apparentMag, 160f)) * (0.3f + 0.7f * headOn);
                if (lens) spawnRate *= .25f;
                // The carry keeps fractional drops across frames, so low rates still spawn now and
                // then.
                _spawnCarry += spawnRate * dt;
                while (_spawnCarry >= 1f) { _spawnCarry--; Spawn(aspect, lens, false); }

                // Fine mist droplets gathering at speed.
                if (!lens && _airspeed > 35f)
                {
                    _mistCarry += _wet * amount * 70f * Mathf.Clamp01((_airspeed - 35f) / 60f) * (0.3f + 0.7f * headOn) * dt;
                    while (_mistCarry >= 1f) { _mistCarry--; Spawn(aspect, lens, true); }
                }
            }
            else { _spawnCarry = 0f; _mistCarry = 0f; }

            // A zero step only clears the carries; nothing moves or ages.
            if (dt <= 0f) return;

            for (int i = 0; i < _count; i++)
            {
                ref var d = ref _drops[i];
                d.Age += dt;
                // The unit view direction through the drop's place on the plane.
                Vector3 dir = new Vector3(d.Pos.x * tanHalf, d.Pos.y * tanHalf, 1f).normalized;
                // Gravity along the glass at the drop's place on the lens.
                Vector2 gravityAlong = Along(gravityDir, dir, tanHalf, out float downShare);
                Vector2 accel = gravityAlong * downShare;
                // Airflow drag, plus an upward push when it blows into the lens.
                if (drag > .01f)
                {
                    Vector2 windAlong = Along(-wind, dir, tanHalf, out float windShare);
                    accel += (windAlong * windShare + new Vector2(0f, .35f * backwind)) * (drag * 1.6f);
                }
                float push = accel.magnitude;
                // A drop starts running once the push beats its hold on the glass (weaker
                // for bigger drops); once running it keeps going down to 70% of that.
                float critical = .75f * Mathf.Sqrt(.016f / Mathf.Max(d.R, .001f));
                if (lens) critical *= 1.3f;
                // Hysteresis: a drop starts moving above the threshold and keeps running down to
                // 70% of it, so it does not stutter at the boundary.
                bool running = d.Running ? push > critical * .7f : push > critical;
                if (running)
                {
                    d.Running = true;
                    // Measured from the 70% stop point, so the pull stays positive for as long as
                    // the drop runs. Bigger drops are pulled harder.
                    float pull = (push - critical * .7f) * .45f * Mathf.Sqrt(Mathf.Max(d.R, .001f) / .013f);
                    // When running, push is always above 0.7 × critical, which is positive, so
                    // this division is never by zero.
                    Vector2 pushDir = accel / push;
                    // The wobble fades as drag nears 1 and is gone at or above it.
                    float wobble = (Mathf.PerlinNoise(d.Seed, d.Age * 1.3f) - .5f) * 1.2f * (1f - Mathf.Clamp01(drag));
                    Vector2 target = Rotate(pushDir, wobble) * Mathf.Min(pull, 6f);
                    d.Vel = Vector2.MoveTowards(d.Vel, target, dt * (3f + pull * 6f));
                }
                else
                {
                    d.Vel = Vector2.MoveTowards(d.Vel, Vector2.zero, dt * 2f);
                    // A drop that has almost stopped no longer counts as running.
                    if (d.Vel.sqrMagnitude < 1e-6f) d.Running = false;
                }
                float speed = d.Vel.magnitude;
                if (speed > 1e-4f)
                {
                    d.Pos += d.Vel * dt;
                    d.Dir = Vector2.Lerp(d.Dir, d.Vel / speed, Mathf.Clamp01(dt * 12f)).normalized;
                    // A running drop loses water into its trail. The 0.0025 floor keeps it above
                    // zero, because R ≤ 0 means swallowed.
                    d.R = Mathf.Max(.0025f, d.R - dt * speed * .004f);
                    // Trail cap: 0.08 in still air, rising to 0.55 once drag reaches 3. It is cut
                    // to 40% on the lens and halved for mist.
                    float cap = Mathf.Lerp(.08f, .55f, Mathf.Clamp01(drag / 3f)) * (lens ? .4f : 1f) * (d.Mist ? .5f : 1f);
                    d.Trail = Mathf.Min(d.Trail + speed * dt, cap);
                }
                else d.Trail = Mathf.MoveTowards(d.Trail, 0f, dt * .25f);
            }

            // Merging — running drops swallow the drops they touch and grow
            for (int a = 0; a < _count; a++)
            {
                // Only running drops absorb others; R ≤ 0 marks a drop already swallowed.
                if (!_drops[a].Running || _drops[a].R <= 0f) continue;
                ref var da = ref _drops[a];
                for (int b = 0; b < _count; b++)
                {
                    if (b == a) continue;
                    ref var db = ref _drops[b];
                    if (db.R <= 0f) continue;
                    float touch = (da.R + db.R) * .8f;
                    if ((da.Pos - db.Pos).sqrMagnitude < touch * touch)
                    {
                        // Merging keeps the summed area: two drops of 0.01 become one of about
                        // 0.0141. The result is capped at 0.04.
                        da.R = Mathf.Min(Mathf.Sqrt(da.R * da.R + db.R * db.R), .04f);
                        da.Mist = false;
                        // A swallowed drop is only marked here and removed by the cull below, so
                        // indices stay valid while both loops run.
                        db.R = 0f;
                    }
                }
            }

            // Cull — swallowed drops, drops that ran off a screen edge and drops that finished evaporating
            for (int i = _count - 1; i >= 0; i--)
            {
                ref var d = ref _drops[i];
                // The 1.5 s past Life matches the fade-out length in WriteMesh. The 0.08 margin
                // lets a drop slide fully off an edge before it goes.
                if (d.R <= 0f || d.Age > d.Life + 1.5f || Mathf.Abs(d.Pos.x) > aspect + .08f || Mathf.Abs(d.Pos.y) > 1.08f)
                {
                    _drops[i] = _drops[_count - 1];
                    _count--;
                }
            }
        }

        /// <summary>Projects a direction onto the tangent plane at a unit direction and
        /// maps the result into the normalized camera plane (screen x right, y up),
        /// returned as a unit vector. share = length of the tangential part.</summary>
        static Vector2 Along(Vector3 w, Vector3 u, float tanHalf, out float share)
        {
            Vector3 tan = w - Vector3.Dot(w, u) * u;
            share = tan.magnitude;
            if (share < 1e-4f || u.z < .05f) return Vector2.zero;
            // This is the derivative of the projection (x/z, y/z), divided by tanHalf to put it in
            // plane units. The u.z test above keeps it from dividing by a near-zero depth at the
            // lens edge.
            Vector2 v = new Vector2(tan.x * u.z - u.x * tan.z, tan.y * u.z - u.y * tan.z) / (u.z * u.z * tanHalf);
            float m = v.magnitude;
            return m > 1e-5f ? v / m : Vector2.zero;
        }

        static Vector2 Rotate(Vector2 v, float radians)
        {
            float c = Mathf.Cos(radians), s = Mathf.Sin(radians);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        void Spawn(float aspect, bool lens, bool mist)
        {
            int slot = _count;
            if (_count >= MaxDrops)
            {
                // With the pool full, a random slot is reused. If that slot's drop is running,
                // this spawn is dropped.
                slot = Random.Range(0, MaxDrops);           // recycle, but never one mid-slide
                if (_drops[slot].Running) return;
            }
            else _count++;
            // Small droplets dominate the distribution — big ones are the rare exception.
            float r;
            if (mist) r = Random.Range(.0025f, .0045f);     // a fine film of cloud damp
            else
            {
                // The 2.2 power skews the size toward small. A draw of 0.5 gives about 0.218, so r
                // is about 0.009.
                r = Mathf.Lerp(.006f, .02f, Mathf.Pow(Random.value, 2.2f));
                if (Random.value < .07f) r = Random.Range(.022f, .032f);    // the odd big blob
            }
            if (lens) r *= .8f;
            // Mist lasts 1.5–4 s, lens drops 5–12 s, and the rest 8–22 s, each followed by the 1.5
            // s fade.
            _drops[slot] = new Drop
            {
                Pos = new Vector2(Random.Range(-aspect, aspect), Random.Range(-1f, 1f)),
                Vel = Vector2.zero,
                Dir = Vector2.down,
                R = r,
                Age = 0f,
                Life = mist ? Random.Range(1.5f, 4f) : lens ? Random.Range(5f, 12f) : Random.Range(8f, 22f),
                Trail = 0f,
                Seed = Random.Range(0f, 100f),
                Running = false,
                Mist = mist
            };
        }

        bool CreateMaterial()
        {
            _atlas = DropAtlas(1f);
            _material = Fx.Transparent(_atlas, Color.white, false, false);
            if (_material == null)
            {
                Plugin.Log.LogWarning("Rain on lens: no usable transparent shader found.");
                Fx.Destroy(_atlas); _atlas = null;
                return false;
            }
            _material.name = "ExtremeWeather Rain On Lens";
            // 3100 places the overlay after the default transparent queue (3000).
            _material.renderQueue = 3100;
            return true;
        }

        /// <summary>One quad per trail and one per droplet, each its own two triangles.</summary>
        void BuildMesh()
        {
            // Trail quads fill the first half and droplet quads the second, so every droplet comes
            // after every trail in the index buffer.
            int quads = 2 * MaxDrops;                       // trails, then droplets
            _verts = new Vector3[quads * 4];
            _uvs = new Vector2[quads * 4];
            _colors = new Color32[quads * 4];
            var tris = new int[quads * 6];
            for (int i = 0; i < quads; i++)
            {
                // The two triangles share corners v and v+2.
                int v = i * 4, t = i * 6;
                tris[t] = v; tris[t + 1] = v + 1; tris[t + 2] = v + 2;
                tris[t + 3] = v; tris[t + 4] = v + 2; tris[t + 5] = v + 3;
            }
            Mesh m = _overlay.Mesh;
            m.Clear();
            m.vertices = _verts;
            m.uv = _uvs;
            m.colors32 = _colors;
            m.triangles = tris;
            _meshReady = true;
        }

        void WriteMesh(bool lens)
        {
            // Plane units are scaled by the overlay's half-height and placed at its distance.
            float h = _overlay.HalfHeight;
            float z = _overlay.Distance;
            float dim = lens ? .6f : 1f;
            // Every slot is written, so quads left over from drops culled earlier are collapsed.
            for (int i = 0; i < MaxDrops; i++)
            {
                int v = i * 4;                              // trail quad
                int vd = (MaxDrops + i) * 4;                // this drop's droplet quad
                if (i >= _count)
                {
                    Collapse(v);
                    Collapse(vd);
                    continue;
                }
                ref var d = ref _drops[i];
                // A drop fades in over 0.08 s and fades out over 1.5 s after Life.
                float grow = Mathf.Clamp01(d.Age / .08f);
                float fade = 1f - Mathf.Clamp01((d.Age - d.Life) / 1.5f);
                float alpha = grow * fade * dim * (d.Mist ? .7f : 1f);
                Vector2 dir = d.Dir.sqrMagnitude > .01f ? d.Dir.normalized : Vector2.down;
                Vector2 perp = new Vector2(-dir.y, dir.x);

                // A trail shorter than half the radius would sit under the droplet, so it is
                // skipped.
                if (d.Trail > d.R * .5f)
                {
                    // Trail — running water stretched back along the path the drop ran.
                    Vector2 tail = d.Pos - dir * d.Trail;
                    float tw = d.R * .75f;
                    Quad(v, tail, d.Pos, perp * tw, h, z, .5f, 1f, (byte)(255f * alpha * .6f));
                }
                else Collapse(v);

                // Droplet — swells briefly as it forms, stretches as it runs.
                float swell = 1f + .5f * (1f - Mathf.Clamp01(d.Age / .12f));
                float speed = d.Vel.magnitude;
                // Stretch grows with speed up to 2.6×, reached at 3.2 units/s.
                float stretch = 1f + Mathf.Min(speed * .5f, 1.6f);
                float r = d.R * swell;
                // A still drop gets a fixed tilt of up to ±0.3 rad taken from its seed.
                Vector2 u = speed > .02f ? dir : Rotate(Vector2.up, (d.Seed % 1f - .5f) * .6f);
                // Keeping the axis pointing up keeps the texture's lower rim, with its crescent,
                // at the bottom of the screen.
                if (u.y < 0f) u = -u;
                Vector2 p = new Vector2(u.y, -u.x);
                float extent = r * (.2f + stretch * .8f);
                Quad(vd, d.Pos - u * extent, d.Pos + u * extent, p * r, h, z, 0f, .5f, (byte)(255f * alpha));
            }
            Mesh mesh = _overlay.Mesh;
            mesh.vertices = _verts;
            mesh.uv = _uvs;
            mesh.colors32 = _colors;
            // Dim by the scene's light level so the glass darkens at night.
            float light = Mathf.Max(.22f, Fx.LightLevel());
            // Tint partly toward the hue of Enviro's fog colour, when it is set.
            Color tint = Color.white;
            try
            {
                Color fc = Shader.GetGlobalColor("_EnviroFogColor");
                float fm = Mathf.Max(fc.r, Mathf.Max(fc.g, fc.b));
                // The fog colour is normalized by its brightest channel, so only its hue is kept.
                // For example, (0.4, 0.5, 0.8) becomes (0.5, 0.625, 1), blended in at 35%.
                if (fm > .01f) tint = Color.Lerp(Color.white, new Color(fc.r / fm, fc.g / fm, fc.b / fm), .35f);
            }
            catch (Exception) { }
            Fx.SetColor(_material, new Color(tint.r * light, tint.g * light, tint.b * light * 1.03f));
        }

        /// <summary>Quad between two points, `side` stretching out both ways —
        /// droplets and trails share the same vertex layout.</summary>
        void Quad(int v, Vector2 from, Vector2 to, Vector2 side, float h, float z, float u0, float u1, byte alpha)
        {
            _verts[v] = new Vector3((from.x - side.x) * h, (from.y - side.y) * h, z);
            _verts[v + 1] = new Vector3((to.x - side.x) * h, (to.y - side.y) * h, z);
            _verts[v + 2] = new Vector3((to.x + side.x) * h, (to.y + side.y) * h, z);
            _verts[v + 3] = new Vector3((from.x + side.x) * h, (from.y + side.y) * h, z);
            // The 0.02 inset stops filtering from sampling the other half of the atlas.
            _uvs[v] = new Vector2(u0 + .02f, 0f);
            _uvs[v + 1] = new Vector2(u0 + .02f, 1f);
            _uvs[v + 2] = new Vector2(u1 - .02f, 1f);
            _uvs[v + 3] = new Vector2(u1 - .02f, 0f);
            var c = new Color32(255, 255, 255, alpha);
            _colors[v] = c; _colors[v + 1] = c; _colors[v + 2] = c; _colors[v + 3] = c;
        }

        /// <summary>
        /// A zero-area quad with zero alpha draws nothing.
        /// </summary>
        void Collapse(int v) { _verts[v] = _verts[v + 1] = _verts[v + 2] = _verts[v + 3] = Vector3.zero; _colors[v] = _colors[v + 1] = _colors[v + 2] = _colors[v + 3] = default; }

        /// <summary>The drop atlas: left half = a droplet (shaded, with a dark crescent
        /// and two highlights), right half = running water (a dash fading in along its
        /// length, with a bright line beside its centre).</summary>
        internal static Texture2D DropAtlas(float opacity = 1f)
        {
            const int s = 64;
            var tex = new Texture2D(s * 2, s, TextureFormat.RGBA32, true)
            {
                name = "ExtremeWeather Raindrops",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear
            };
            var px = new Color32[s * s * 2];
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    // Droplet (left half)
                    float u = (x - (s / 2 - .5f)) / (s / 2f - 4f), v = (y - (s / 2 - .5f)) / (s / 2f - 4f);
                    float dr = Mathf.Sqrt(u * u + v * v);
                    float dropAlpha = 0f, dropShade = 0f;
                    if (dr < 1f)
                    {
                        float rim = World.SmoothStep(.62f, 1f, dr);
                        dropShade = Mathf.Lerp(.95f, .38f, (v + 1f) * .5f) * (1f - rim * .75f);
                        dropAlpha = (.3f + rim * .5f) * (1f - World.SmoothStep(.9f, 1f, dr));
                        // Crescent along the lower rim
                        float crescent = World.SmoothStep(.5f, .78f, dr) * (1f - World.SmoothStep(.78f, .92f, dr)) * Mathf.Clamp01(-v * 1.4f);
                        dropShade += .45f * crescent; dropAlpha += .2f * crescent;
                        // Two highlights
                        float bigHighlight = 1f - World.SmoothStep(0f, .24f, Vector2.Distance(new Vector2(u, v), new Vector2(-.34f, .42f)));
                        float smallHighlight = 1f - World.SmoothStep(0f, .12f, Vector2.Distance(new Vector2(u, v), new Vector2(.3f, -.45f)));
                        dropShade = Mathf.Lerp(dropShade, 1f, Mathf.Max(bigHighlight, smallHighlight * .6f));
                        dropAlpha = Mathf.Max(dropAlpha, Mathf.Max(bigHighlight * .95f, smallHighlight * .5f));
                    }
                    px[y * (s * 2) + x] = Pixel(dropShade, dropAlpha);

                    // Running water (right half): dash with soft edges, fading in along its length
                    float dx = (x - (s / 2 - .5f)) / (s / 2f - 6f), dy = y / (float)(s - 1);
                    float runAlpha = 0f, runShade = 0f;
                    if (Mathf.Abs(dx) < 1f)
                    {
                        float edge = World.SmoothStep(.55f, 1f, Mathf.Abs(dx));
                        float taper = World.SmoothStep(0f, .7f, dy);
                        runAlpha = (.22f + .38f * edge) * (1f - World.SmoothStep(.85f, 1f, Mathf.Abs(dx))) * taper;
                        runShade = Mathf.Lerp(.85f, .3f, edge);
                        float line = Mathf.Exp(-Mathf.Pow((dx + .35f) / .13f, 2f));
                        runShade = Mathf.Lerp(runShade, 1f, line * .7f);
                        runAlpha = Mathf.Max(runAlpha, line * .55f * taper);
                    }
                    px[y * (s * 2) + s + x] = Pixel(runShade, runAlpha);
                }
            }
            if (!Mathf.Approximately(opacity, 1f))
            {
                // Scales the whole atlas's opacity.
                for (int i = 0; i < px.Length; i++)
                {
                    float a = px[i].a / 255f;
                    // 1 − (1 − a)^opacity keeps 0 and 1 fixed: opacity 2 turns alpha 0.5 into
                    // 0.75.
                    px[i].a = (byte)(255f * Mathf.Clamp01(1f - Mathf.Pow(1f - a, opacity)));
                }
            }
            tex.SetPixels32(px);
            // This builds the mipmaps and drops the CPU copy, so the texture can't be read back
            // afterwards.
            tex.Apply(true, true);
            return tex;
        }

        static Color32 Pixel(float shade, float alpha)
        {
            byte s = (byte)(255f * Mathf.Clamp01(shade));
            return new Color32(s, s, (byte)Mathf.Min(255, s + 4), (byte)(255f * Mathf.Clamp01(alpha)));
        }

        public void Shutdown()
        {
            _overlay?.Destroy();
            _overlay = null;
            Fx.Destroy(_material); Fx.Destroy(_atlas);
            _material = null; _atlas = null; _meshReady = false;
            // After this, the next LateUpdate rebuilds the material, overlay and mesh.
            _count = 0; _wet = 0f; _glass = ViewKind.None;
        }

        struct Drop
        {
            public Vector2 Pos;     // normalized camera plane (x ±aspect, y ±1)
            public Vector2 Vel;     // normalized plane units per second
            public Vector2 Dir;     // current run direction (image space, y up)
            public float R;         // radius in normalized plane units
            public float Age;
            public float Life;
            public float Trail;     // length of the trail behind the run (normalized units)
            public float Seed;
            public bool Running;
            public bool Mist;       // cloud haze — smaller, dimmer, shorter-lived
        }
    }
}
