/*
 * Supplies the shared rendering pieces for weather effects: transparent materials on the first
 * particle or surface shader the running pipeline provides, procedural textures built on first
 * access and cached in static fields, and particle systems preset to a still, stopped state.
 * Colours for lit effects are computed at call time from the global direct-light and ambient
 * shader colours and multiplied by StormTint, so each result reflects the light only as of that
 * call. SetColor, ScrollTexture and CameraFade write whatever colour, texture or fade properties
 * the chosen shader exposes, and all of them accept the null material that Transparent returns
 * when no shader resolves.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ExtremeWeather
{
    internal static class Fx
    {
        /// <summary>A soft round point texture for particles.</summary>
        private static Texture2D _softDot;
        /// <summary>A bigger, softer, noisy round puff.</summary>
        private static Texture2D _puff;
        /// <summary>Wavy horizontal strands.</summary>
        private static Texture2D _streaks;
        /// <summary>Tileable billowy noise for clouds.</summary>
        private static Texture2D _cloudNoise;
        /// <summary>A rounded puff silhouette with a noise-broken edge.</summary>
        private static Texture2D _cloudPuff;
        /// <summary>A single soft vertical rain shaft.</summary>
        private static Texture2D _rainShaft;
        /// <summary>Tileable rain streaks.</summary>
        private static Texture2D _rain;

        /// <summary>Tint multiplied into every lit colour.</summary>
        public static Color StormTint = Color.white;

        /// <summary>Lit particle colours: scaled by the scene's direct light level and multiplied by
        /// StormTint.</summary>
        public static Color Lit(Color c, float alpha)
        {
            // The light level is read on every call; with l = 0.5 and a white StormTint, each
            // channel is halved while alpha passes through unscaled.
            float l = LightLevel();
            return new Color(
                c.r * l * StormTint.r,
                c.g * l * StormTint.g,
                c.b * l * StormTint.b, alpha);
        }

        /// <summary>
        /// Order is preference: FindShader takes the first name Shader.Find resolves, so URP
        /// shaders win and the legacy and sprite shaders are fallbacks.
        /// </summary>
        private static readonly string[] ParticleShaders = new[]
        {
            "Universal Render Pipeline/Particles/Unlit",
            "Universal Render Pipeline/Particles/Simple Lit",
            "Legacy Shaders/Particles/Alpha Blended",
            "Sprites/Default",
        };

        /// <summary>
        /// Used instead of the particle list when Transparent is called with surface set.
        /// </summary>
        private static readonly string[] SurfaceShaders = new[]
        {
            "Universal Render Pipeline/Unlit",
            "Universal Render Pipeline/Particles/Unlit",
            "Sprites/Default",
        };

        /// <summary>
        /// Returns null only when none of the names resolves.
        /// </summary>
        private static Shader FindShader(string[] names)
        {
            foreach (string n in names)
            {
                Shader s = Shader.Find(n);
                if (s != null) return s;
            }
            return null;
        }

        /// <summary>
        /// Static and never reset, so the shader report in Transparent is logged once per session.
        /// </summary>
        private static bool _loggedShaders;

        /// <summary>Light level 0.12..1 from the game's global direct light colour.</summary>
        public static float LightLevel()
        {
            try
            {
                // Example: a sun colour of (0.5, 0.4, 0.3, 1) gives lum 0.5 and level 0.12 + 0.44
                // = 0.56; pure white gives 1; black with alpha 1 gives the floor 0.12. A failed
                // read falls through to 1.
                Color sun = Shader.GetGlobalColor("_DirectLightColor");
                float lum = Mathf.Max(sun.r, Mathf.Max(sun.g, sun.b));
                // An unset global (all zero, alpha 0) is not a dark day: treat it as full light.
                if (lum <= 0f && sun.a <= 0f) return 1f;
                // Floor 0.12 so night clouds read as dark masses, not transparent air.
                return Mathf.Clamp(0.12f + 0.88f * Mathf.Clamp01(lum), 0.12f, 1f);
            }
            catch (Exception) { }
            return 1f;
        }

        /// <summary>A cloud grey tinted 30% toward the hue of the scene's ambient colour, slightly cool,
        /// then lit.</summary>
        public static Color CloudShade(float grey, float alpha)
        {
            // Dividing by the largest channel keeps only the ambient hue, so a dim ambient does
            // not darken clouds; e.g. ambient (0.2, 0.4, 0.8) normalises to (0.25, 0.5, 1) and,
            // 30% of the way from white, gives (0.775, 0.85, 1). Ambient below 0.01 leaves white.
            Color ambient = Color.white;
            try
            {
                Color a = Shader.GetGlobalColor("_AmbientColor");
                float lum = Mathf.Max(a.r, Mathf.Max(a.g, a.b));
                if (lum > 0.01f) ambient = Color.Lerp(Color.white, new Color(a.r / lum, a.g / lum, a.b / lum), 0.3f);
            }
            catch (Exception) { }
            // The 0.97, 0.99 and 1.05 factors push the grey slightly toward blue; alpha is passed
            // through Lit unchanged.
            return Lit(new Color(grey * 0.97f * ambient.r, grey * 0.99f * ambient.g, grey * 1.05f * ambient.b), alpha);
        }

        /// <summary>Enable camera-distance fading on a particle material between near and far.</summary>
        public static void CameraFade(Material m, float near, float far)
        {
            // Both the separate fade floats and the packed vector are set, so either form the
            // shader reads is covered.
            if (m == null) return;
            m.EnableKeyword("_FADING_ON");
            m.SetFloat("_CameraFadingEnabled", 1f);
            m.SetFloat("_CameraNearFadeDistance", near);
            m.SetFloat("_CameraFarFadeDistance", far);
            // The vector holds the near distance and the reciprocal of the fade span, floored at
            // 0.01 so far <= near does not divide by zero; near 10, far 50 gives (10, 0.025).
            m.SetVector("_CameraFadeParams", new Vector4(near, 1f / Mathf.Max(far - near, 0.01f), 0f, 0f));
        }

        /// <summary>A transparent (alpha-blended or additive) material on the first available particle
        /// shader, or surface shader when `surface` is set.</summary>
        public static Material Transparent(Texture texture, Color color, bool surface = false, bool additive = false)
        {
            // The surface flag only picks the shader list; every other setting below is the same
            // for both kinds.
            Shader s = FindShader(surface ? SurfaceShaders : ParticleShaders);
            // Reports what both lists resolve to, whichever one was requested, so the log shows
            // the full shader situation at the first material.
            if (!_loggedShaders)
            {
                _loggedShaders = true;
                Plugin.Log.LogInfo("Effect shaders: particles '"
                    + (FindShader(ParticleShaders)?.name ?? "none")
                    + "', surfaces '" + (FindShader(SurfaceShaders)?.name ?? "none") + "'.");
            }
            // With no shader available the caller receives null rather than a material.
            if (s == null) return null;
            var m = new Material(s) { name = "ExtremeWeather " + (surface ? "Surface" : "Particles") };
            m.SetFloat("_Surface", 1f);                       // transparent
            m.SetFloat("_Blend", additive ? 2f : 0f);
            // The numbers are UnityEngine.Rendering.BlendMode codes (One = 1, SrcAlpha = 5,
            // OneMinusSrcAlpha = 10): additive gives One/One, otherwise standard alpha blending;
            // the alpha channel always uses One/OneMinusSrcAlpha.
            m.SetFloat("_SrcBlend", additive ? 1f : 5f);      // One / SrcAlpha
            m.SetFloat("_DstBlend", additive ? 1f : 10f);     // One / OneMinusSrcAlpha
            m.SetFloat("_SrcBlendAlpha", 1f);
            m.SetFloat("_DstBlendAlpha", 10f);
            // No depth writes, so overlapping transparent layers do not hide one another; _Cull 0
            // is Off.
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_Cull", 0f);                          // double-sided
            m.SetFloat("_SoftParticlesEnabled", 0f);
            // The keyword, RenderType tag and Transparent queue (3000) together make the material
            // draw as transparent after opaque geometry.
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.DisableKeyword("_ALPHATEST_ON");
            m.SetOverrideTag("RenderType", "Transparent");
            m.renderQueue = (int)RenderQueue.Transparent;
            // The texture goes to URP's _BaseMap and the legacy _MainTex, only where the shader
            // has that property.
            if (texture != null)
            {
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", texture);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", texture);
            }
            SetColor(m, color);
            return m;
        }

        /// <summary>
        /// Writes the colour to every tint property present, so callers can retint a material
        /// without knowing which shader it got.
        /// </summary>
        public static void SetColor(Material m, Color color)
        {
            if (m == null) return;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", color);
        }

        /// <summary>
        /// On the Repeat-wrapped textures (Streaks, CloudNoise, RainStreaks) a growing offset
        /// scrolls endlessly without a visible edge.
        /// </summary>
        public static void ScrollTexture(Material m, Vector2 offset)
        {
            if (m == null) return;
            if (m.HasProperty("_BaseMap")) m.SetTextureOffset("_BaseMap", offset);
            if (m.HasProperty("_MainTex")) m.SetTextureOffset("_MainTex", offset);
        }

        // ---------------------------------------------------------------------- textures

        public static Texture2D SoftDot
        {
            get
            {
                // 32 px with falloff 2.2 and no noise gives a small, tight dot. Unity's == null is
                // also true for a destroyed texture, so a destroyed one is rebuilt on the next
                // access.
                if (_softDot == null) _softDot = Radial(32, 2.2f, 0f);
                return _softDot;
            }
        }

        public static Texture2D Puff
        {
            get
            {
                // Larger and softer than SoftDot (falloff 1.4) with 45% noise breaking the disc.
                if (_puff == null) _puff = Radial(64, 1.4f, 0.45f);
                return _puff;
            }
        }

        public static Texture2D Streaks
        {
            get
            {
                if (_streaks == null)
                {
                    // No mip maps, and Repeat wrapping so the strands tile when scrolled.
                    var t = new Texture2D(128, 64, TextureFormat.RGBA32, false)
                    { name = "ExtremeWeather Streaks", wrapMode = TextureWrapMode.Repeat };
                    var px = new Color32[128 * 64];
                    for (int y = 0; y < 64; y++)
                        for (int x = 0; x < 128; x++)
                        {
                            float u = x / 128f, v = y / 64f;
                            // Horizontal wobble + strand noise across the texture.
                            float strand = 0.5f + 0.25f * Mathf.Sin((u * 7f + v * 1.5f) * Mathf.PI * 2f)
                                        + 0.15f * Mathf.Sin((u * 19f - v * 2f) * Mathf.PI * 2f)
                                        + 0.1f * Mathf.Sin((u * 41f + v * 3f) * Mathf.PI * 2f);
                            float intensity = Mathf.Clamp01(strand);
                            // Intensity 0 gives grey 200 at alpha 89, intensity 1 gives 255 at
                            // 255, so the strands never go fully transparent.
                            byte b = (byte)(200f + 55f * intensity);
                            byte alpha = (byte)(255f * (0.35f + 0.65f * intensity));
                            px[y * 128 + x] = new Color32(b, b, b, alpha);
                        }
                    t.SetPixels32(px);
                    // The second argument makes the texture non-readable after upload, dropping
                    // the CPU copy, so its pixels cannot be changed afterwards.
                    t.Apply(false, true);
                    _streaks = t;
                }
                return _streaks;
            }
        }

        public static Texture2D CloudNoise
        {
            get
            {
                if (_cloudNoise == null)
                {
                    var t = new Texture2D(128, 128, TextureFormat.RGBA32, true)
                    { name = "ExtremeWeather Cloud Noise", wrapMode = TextureWrapMode.Repeat };
                    var px = new Color32[128 * 128];
                    for (int y = 0; y < 128; y++)
                        for (int x = 0; x < 128; x++)
                        {
                            // Tileable fBm: four octaves of tileable Perlin noise.
                            float n = 0f, amp = 0.5f, total = 0f;
                            for (int oct = 0; oct < 4; oct++)
                            {
                                // Octaves at 4, 8, 16 and 32 cycles with weights 0.5, 0.25, 0.125
                                // and 0.0625; dividing by their sum (0.9375) brings n back to a
                                // single noise range, and oct * 17.3 shifts each octave to a
                                // different noise region.
                                float freq = 4f * (1 << oct);
                                n += amp * TileablePerlin(x / 128f, y / 128f, freq, oct * 17.3f);
                                total += amp;
                                amp *= 0.5f;
                            }
                            n /= total;
                            // Two-tone cloud field: dense white bulges over a shadowed grey floor.
                            float opac = Mathf.Clamp01(0.45f + (n - 0.5f) * 1.8f);
                            byte shade = (byte)(165f + 90f * Mathf.Clamp01(n * 1.2f - 0.1f));
                            byte alpha = (byte)(255f * Mathf.Lerp(0.35f, 1f, opac));
                            px[y * 128 + x] = new Color32(shade, shade, shade, alpha);
                        }
                    t.SetPixels32(px);
                    // Mip maps are generated here because the texture was created with them, then
                    // the CPU copy is released.
                    t.Apply(true, true);
                    _cloudNoise = t;
                }
                return _cloudNoise;
            }
        }

        /// <summary><see cref="CloudPuff"/> - a rounded billboard silhouette whose edge is broken by baked
        /// noise, so no sprite reads as a perfect disc.</summary>
        public static Texture2D CloudPuff
        {
            get
            {
                if (_cloudPuff == null)
                {
                    var t = new Texture2D(128, 128, TextureFormat.RGBA32, true)
                    { name = "ExtremeWeather Cloud Puff", wrapMode = TextureWrapMode.Clamp };
                    var px = new Color32[128 * 128];
                    // half = 63.5 maps pixel centres to -1..1, so r is 1 at the edge midpoints and
                    // about 1.41 in the corners, which stay transparent.
                    float half = 127f / 2f;
                    for (int y = 0; y < 128; y++)
                        for (int x = 0; x < 128; x++)
                        {
                            float nx = (x - half) / half, ny = (y - half) / half;
                            float r = Mathf.Sqrt(nx * nx + ny * ny);
                            // Multi-octave break so the rim is RAGGED, not a single wobbly circle.
                            float ragged = 0f, amp = 0.5f, total = 0f;
                            for (int oct = 0; oct < 4; oct++)
                            {
                                float f = 3f * (1 << oct);
                                ragged += amp * Mathf.PerlinNoise(x / 128f * f + 11.3f, y / 128f * f + 5.7f + oct * 3.1f);
                                total += amp;
                                amp *= 0.5f;
                            }
                            ragged /= total;
                            // Alpha is nonzero only where ragged * 1.25 + 0.45 exceeds 1.15 r;
                            // with ragged 0.5 the rim reaches r ≈ 0.93 and full opacity holds to r
                            // ≈ 0.54. Squaring narrows the soft rim.
                            float body = Mathf.Clamp01((ragged * 1.25f + 0.45f - r * 1.15f) * 2.2f);
                            body *= body;
                            // Darker toward the bottom rows, with a little noise variation.
                            float shade = Mathf.Lerp(0.78f, 1f, y / 128f)
                                        * Mathf.Lerp(0.9f, 1.05f, ragged);
                            byte v = (byte)(255f * Mathf.Clamp01(shade));
                            px[y * 128 + x] = new Color32(v, v, v, (byte)(255f * body));
                        }
                    t.SetPixels32(px);
                    t.Apply(true, true);
                    _cloudPuff = t;
                }
                return _cloudPuff;
            }
        }

        /// <summary>A single soft vertical rain shaft: strongest in the middle column, faded at the top
        /// and bottom, with noisy holes.</summary>
        public static Texture2D RainShaft
        {
            get
            {
                if (_rainShaft == null)
                {
                    var t = new Texture2D(64, 128, TextureFormat.RGBA32, true)
                    { name = "ExtremeWeather Rain Shaft", wrapMode = TextureWrapMode.Clamp };
                    var px = new Color32[64 * 128];
                    for (int y = 0; y < 128; y++)
                    {
                        for (int x = 0; x < 64; x++)
                        {
                            // u runs -1..1 across the 64 columns and v 0..1 up the 128 rows.
                            float u = x / 63f * 2f - 1f;
                            float v = y / 127f;
                            // The noise-driven multiplier of 1.1 to 1.5 varies the shaft's
                            // half-width with height, between about 91% and 67% of the half
                            // texture.
                            float band = Mathf.Clamp01(1f - Mathf.Abs(u)
                                        * (1.1f + 0.4f * Mathf.PerlinNoise(v * 4f, 2.2f)));
                            float profile = band * band;
                            // Fade in at the bottom and out at the top.
                            float ends = World.SmoothStep(0f, 0.15f, v) * (1f - World.SmoothStep(0.8f, 1f, v));
                            // Noise scaled by 0.5 per column but only 3 per texture height, so the
                            // holes are stretched vertically; they dim by at most 40%.
                            float holes = 0.6f + 0.4f * Mathf.PerlinNoise(x * 0.5f, v * 3f);
                            float vis = profile * ends * holes;
                            // Colour is a fixed near-white; only alpha carries the shape.
                            px[y * 64 + x] = new Color32(225, 228, 232, (byte)(255f * Mathf.Clamp01(vis)));
                        }
                    }
                    t.SetPixels32(px);
                    t.Apply(true, true);
                    _rainShaft = t;
                }
                return _rainShaft;
            }
        }

        public static Texture2D RainStreaks
        {
            get
            {
                if (_rain == null)
                {
                    var t = new Texture2D(128, 128, TextureFormat.RGBA32, true)
                    { name = "ExtremeWeather Rain", wrapMode = TextureWrapMode.Repeat };
                    var px = new Color32[128 * 128];
                    for (int y = 0; y < 128; y++)
                        for (int x = 0; x < 128; x++)
                        {
                            // Thin streaks: tileable noise stretched along one axis, plus a broad variation.
                            float h = TileablePerlin(x / 128f, y / 128f, 32f, 2f, 3.3f);
                            float v = TileablePerlin(x / 128f, y / 128f, 3f, 9.1f);
                            // Example: h = 0.5 and v = 0.5 give 0.35 * 0.6 + 0.2 = 0.41, alpha
                            // 104.
                            float streak = Mathf.Clamp01(0.35f + (h - 0.5f) * 2.2f) * 0.6f + 0.4f * v;
                            px[y * 128 + x] = new Color32(230, 232, 236, (byte)(255f * Mathf.Clamp01(streak)));
                        }
                    t.SetPixels32(px);
                    t.Apply(true, true);
                    _rain = t;
                }
                return _rain;
            }
        }

        /// <summary>Perlin noise that is continuous across the texture edges (so no seams).</summary>
        private static float TileablePerlin(float u, float v, float freq, float seed)
        {
            // Same frequency on both axes.
            return TileablePerlin(u, v, freq, freq, seed);
        }

        /// <summary>Anisotropic variant with a separate frequency per axis.</summary>
        private static float TileablePerlin(float u, float v, float fx, float fy, float seed)
        {
            // Each corner sample is shifted by one full period; at u = 1 the x - fx term equals
            // the u = 0 sample, so opposite edges take identical values. The blend pulls values
            // toward the average, lowering contrast in the middle of the tile.
            float x = u * fx, y = v * fy;
            float p00 = Mathf.PerlinNoise(x + seed, y + seed);
            float p10 = Mathf.PerlinNoise(x - fx + seed, y + seed);
            float p01 = Mathf.PerlinNoise(x + seed, y - fy + seed);
            float p11 = Mathf.PerlinNoise(x - fx + seed, y - fy + seed);
            return Mathf.Lerp(Mathf.Lerp(p00, p10, u), Mathf.Lerp(p01, p11, u), v);
        }

        /// <summary>Radial gradient texture with optional noise. falloff higher = tighter core.</summary>
        private static Texture2D Radial(int size, float falloff, float noise)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { name = "ExtremeWeather Radial", wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[size * size];
            // Alpha is (1 - r)^falloff, zero from r = 1 outward; r = 0.5 with falloff 2.2 gives
            // about 0.22. Colour is white so the material tint sets it.
            float half = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - half) / half, dy = (y - half) / half;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Pow(Mathf.Clamp01(1f - r), falloff);
                    if (noise > 0f)
                    {
                        float n = Mathf.PerlinNoise(x * 0.18f + 3.1f, y * 0.18f + 7.7f);
                        // With noise 0.45 a sample of n = 0.5 scales alpha by 0.91; high n can
                        // raise alpha, which the clamp below caps at 255.
                        a *= Mathf.Lerp(1f, n * 1.6f, noise);
                    }
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(a)));
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        // ---------------------------------------------------------------------- particles

        /// <summary>Create a particle system under a parent, with the given material and everything else
        /// zeroed.</summary>
        public static ParticleSystem NewParticles(string name, Transform parent, Material material, int maxParticles, bool localSpace = false)
        {
            var go = new GameObject(name);
            // worldPositionStays false puts the new object at the parent's local origin with the
            // parent's orientation.
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Start stopped and cleared; the caller decides when to Play().
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // Floored at 1 so a zero or negative request still gives a valid system.
            main.maxParticles = Mathf.Max(1, maxParticles);
            main.simulationSpace = localSpace ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            // With Hierarchy scaling the parent's scale also scales the particles.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            var shape = ps.shape;
            // With the shape off, zero start speed and zero gravity, particles appear at the
            // system origin and stay put unless the caller adds motion.
            shape.enabled = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = material;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            // This cap is relative to screen size; raising it keeps large billboards from being
            // shrunk close to the camera.
            r.maxParticleSize = 4f;
            r.minParticleSize = 0f;
            // No sorting among particles, which is cheaper.
            r.sortMode = ParticleSystemSortMode.None;
            return ps;
        }

        /// <summary>A colour-over-lifetime that fades in, holds, and fades out, so particles dissolve
        /// instead of popping in and out.</summary>
        public static void FadeInOut(ParticleSystem ps, float alpha, float fadeIn = 0.15f, float fadeOut = 0.3f)
        {
            // With alpha 0.8 and the defaults, opacity rises from 0 to 0.8 over the first 15% of
            // life, holds until 70%, and falls to 0 at the end; the keys assume fadeIn does not
            // exceed 1 - fadeOut. White colour keys leave the start colour's hue untouched.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(alpha, fadeIn),
                    new GradientAlphaKey(alpha, 1f - fadeOut), new GradientAlphaKey(0f, 1f),
                });
            col.color = new ParticleSystem.MinMaxGradient(grad);
        }

        /// <summary>Destroy a GameObject (and everything beneath) safely.</summary>
        public static void Destroy(UnityEngine.Object o)
        {
            // Unity's null check also skips objects already destroyed; Destroy runs at the end of
            // the frame, and destroying a GameObject removes its children with it.
            if (o != null) UnityEngine.Object.Destroy(o);
        }
    }
}
