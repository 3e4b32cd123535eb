/*
 * Builds and animates the visuals for one tornado as a small Unity GameObject hierarchy. The
 * constructor creates a root with a core transform for the funnel mesh and a mesocyclone transform
 * that carries the shelf and wall-cloud discs, then creates the particle systems under the root.
 * Every material and mesh it makes goes into _owned, and Destroy releases that list. Update must
 * be called each frame: it moves and rescales the hierarchy, spins its parts, recolours the
 * materials, rewrites the funnel mesh's per-vertex alpha for the current camera, and tops up the
 * funnel and rim puffs at fractional per-second rates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ExtremeWeather
{
    /// One tornado: a translucent funnel core mesh wrapped in rising puffs, a ring of cloud
    /// puffs around the wall cloud, a dust cloud and flying debris at the ground, and two
    /// cloud discs at the top of the funnel: a wide shelf cloud and a lowered wall cloud.
    internal class TornadoVisuals
    {
        /// <summary>
        /// Degrees per second that Update turns the core mesh about its local Y axis; the funnel
        /// puffs orbit in the same negative direction.
        /// </summary>
        private const float FunnelSpin = -25f;
        private const float FunnelOrbit = -0.35f;

        private readonly float _core;
        /// <summary>
        /// How far the wall cloud sags below the cloud base. For example, top 1000 gives 250, top
        /// 400 gives 100 and is raised to 120, and top 2000 gives 500 and is cut to 450.
        /// </summary>
        private readonly float _drop;
        private readonly GameObject _root;
        /// <summary>
        /// Holds the funnel mesh, which is built one unit tall. Update sets this transform's Y
        /// scale to the funnel height so the mesh stretches, while its radius stays in world units.
        /// </summary>
        private readonly Transform _coreSpin;
        /// <summary>
        /// Update places this at height top, so the two cloud discs under it always sit at the
        /// cloud base.
        /// </summary>
        private readonly Transform _meso;
        private readonly Transform _shelfSpin;
        private readonly Transform _wallSpin;
        private Mesh _coreMesh;
        /// <summary>
        /// Reused vertex colour buffer. _coreFade and _coreDirs line up with it index for index and
        /// keep each vertex's height fade and outward XZ direction.
        /// </summary>
        private Color32[] _coreColors;
        private float[] _coreFade;
        private Vector2[] _coreDirs;
        private Material _coreMat, _shelfMat, _wallMat, _puffMat, _rimMat, _dustMat, _debrisMat;
        private ParticleSystem _funnel, _rim, _dust, _debris;
        /// <summary>
        /// These keep the fractional part of per-second emission counts between frames, so low
        /// rates still emit over time.
        /// </summary>
        private float _funnelAccumulator;
        private float _rimAccumulator;
        private float _top;
        /// <summary>
        /// Objects released by Destroy; the root is added first.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();

        public TornadoVisuals(float core, float top)
        {
            _core = core;
            _top = top;
            // This value is fixed from the height given at construction and does not follow later
            // changes to top.
            _drop = Mathf.Clamp(top * 0.25f, 120f, 450f);
            _root = new GameObject("ExtremeWeather Tornado");
            _owned.Add(_root);

            _coreSpin = Child("Core", _root.transform);
            _meso = Child("Mesocyclone", _root.transform);
            _shelfSpin = Child("Shelf", _meso);
            _wallSpin = Child("Wall Cloud", _meso);

            // Own records only non-null results, so a failed material is simply left out of the
            // list.
            _coreMat = Own(Fx.Transparent(Fx.Streaks, Color.white, false, false));
            _shelfMat = Own(Fx.Transparent(Fx.CloudNoise, Color.white, false, false));
            _wallMat = Own(Fx.Transparent(Fx.CloudNoise, Color.white, false, false));
            _puffMat = Own(Fx.Transparent(Fx.Puff, Color.white, false, false));
            _rimMat = Own(Fx.Transparent(Fx.CloudPuff, Color.white, false, false));
            _dustMat = Own(Fx.Transparent(Fx.Puff, Color.white, false, false));
            _debrisMat = Own(Fx.Transparent(Fx.SoftDot, Color.white, false, false));

            // Only the core material is checked. Returning here leaves the root and the empty
            // transforms, which Update still moves and turns.
            if (_coreMat == null)
            {
                Plugin.Log.LogWarning("No particle shader found; tornado has no visuals.");
                return;
            }

            // Higher queues draw later, so the shelf disc draws first, then the wall cloud, and
            // the funnel core draws over both.
            _shelfMat.renderQueue = 2980;
            _wallMat.renderQueue = 2981;
            _coreMat.renderQueue = 2990;

            BuildCore();
            // For example, core 100 gives a shelf radius of max(3500, 1800) = 3500, and core 300
            // gives 5400. The shelf height lambda lowers it by up to 0.3 * _drop near the centre
            // and brings it back to the cloud base between wallRadius and half the shelf radius.
            float shelfRadius = Mathf.Max(3500f, core * 18f);
            float wallRadius = core * 6f;
            AddMesh(_shelfSpin, Disk(shelfRadius, 0.55f,
                r => -_drop * 0.3f * (1f - World.SmoothStep(wallRadius, shelfRadius * 0.5f, r)), 6f, 1.5f), _shelfMat);
            // The wall disc sinks by the full _drop inside half of wallRadius and rises back to
            // the base by its rim at 1.5 * wallRadius.
            AddMesh(_wallSpin, Disk(wallRadius * 1.5f, 0.66f,
                r => -_drop * (1f - World.SmoothStep(wallRadius * 0.5f, wallRadius * 1.5f, r)), 4f, 1f), _wallMat);

            BuildFunnelParticles();
            BuildRim();
            BuildDust();
            BuildDebris();
        }

        /// <summary>
        /// Returns its argument unchanged, so a creation call can be wrapped in place.
        /// </summary>
        private T Own<T>(T o) where T : UnityEngine.Object
        {
            if (o != null) _owned.Add(o);
            return o;
        }

        /// <summary>
        /// Passing false to SetParent keeps the new child at identity, relative to its parent.
        /// </summary>
        private static Transform Child(string name, Transform parent)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            return t;
        }

        /// <summary>
        /// The mesh is registered for release. Shadows are turned off for these translucent cloud
        /// surfaces.
        /// </summary>
        private void AddMesh(Transform parent, Mesh mesh, Material material)
        {
            Own(mesh);
            var go = new GameObject(mesh.name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        // Funnel radius at height fraction t: narrow at the ground, flaring toward the cloud base.
        private float FunnelRadius(float t) =>
            Mathf.Lerp(_core * 0.3f, _core * 2.2f, Mathf.Pow(Mathf.Clamp01(t), 2.5f));

        /// <summary>
        /// Builds a tube one unit tall with 29 rings of 41 vertices. The last vertex in each ring
        /// sits on the first, so the seam can take u = 4 while the first vertex takes u = 0. The
        /// tube's radius is three quarters of the funnel radius, so it lies inside the puff shell.
        /// </summary>
        private void BuildCore()
        {
            const int rings = 28;
            const int segments = 40;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var dirs = new List<Vector2>();
            var fade = new List<float>();
            var tris = new List<int>();
            for (int y = 0; y <= rings; y++)
            {
                float t = y / (float)rings;
                float radius = FunnelRadius(t) * 0.75f;
                // The sideways lean along local X is zero at the ground, peaks near t = 0.42 and
                // turns negative near the top: at t = 1 it is about -0.235 * core. EmitFunnel uses
                // the same formula so the puffs follow the mesh.
                float bend = _core * 0.4f * Mathf.Sin(t * Mathf.PI * 1.2f);
                // The edge value fades the tube in over the lowest 6 percent of its height and out
                // over the top 20 percent.
                float edge = World.SmoothStep(0f, 0.06f, t) * (1f - World.SmoothStep(0.8f, 1f, t));
                for (int s = 0; s <= segments; s++)
                {
                    float angle = s / (float)segments * Mathf.PI * 2f;
                    float cos = Mathf.Cos(angle);
                    float sin = Mathf.Sin(angle);
                    verts.Add(new Vector3(cos * radius + bend, t, sin * radius));
                    uvs.Add(new Vector2(s / (float)segments * 4f, t * 3f));
                    dirs.Add(new Vector2(cos, sin));
                    fade.Add(edge);
                }
            }
            for (int y = 0; y < rings; y++)
            {
                for (int s = 0; s < segments; s++)
                {
                    // a is the vertex at ring y and segment s, and b is the same segment one ring
                    // up. Each quad becomes two triangles. With 40 segments, y = 1 and s = 0 give
                    // a = 41 and b = 82.
                    int a = y * (segments + 1) + s;
                    int b = a + segments + 1;
                    tris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            }
            _coreMesh = new Mesh { name = "Funnel Core" };
            // The colours are rewritten every frame by UpdateCoreAlpha.
            _coreMesh.MarkDynamic();
            _coreMesh.SetVertices(verts);
            _coreMesh.SetUVs(0, uvs);
            _coreMesh.SetTriangles(tris, 0);
            // The buffer starts as all-zero colours, so the core stays invisible until the first
            // alpha update.
            _coreColors = new Color32[verts.Count];
            _coreMesh.colors32 = _coreColors;
            _coreMesh.RecalculateNormals();
            // Bounds are set by hand in unscaled local units: Y spans 0 to 1, and the XZ width of
            // 6 * core covers the widest point, about 1.65 * core radius plus 0.4 * core of lean.
            _coreMesh.bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(_core * 6f, 1f, _core * 6f));
            _coreDirs = dirs.ToArray();
            _coreFade = fade.ToArray();
            AddMesh(_coreSpin, _coreMesh, _coreMat);
        }

        /// <summary>
        /// The camera position is moved into the core's spinning local space and flattened to XZ.
        /// Vertices whose outward direction runs along the view line get full alpha, and those at
        /// the silhouette fade out. For example, facing 0.5 gives 0.5^0.8 ≈ 0.57, so alpha is about
        /// 0.49, times the fade and visibility. A camera straight above or below the axis makes
        /// every vertex count as facing.
        /// </summary>
        private void UpdateCoreAlpha(float visibility)
        {
            Camera cam = World.MainCamera;
            if (cam == null || _coreMesh == null) return;
            Vector3 v = _coreSpin.InverseTransformPoint(cam.transform.position);
            var view = new Vector2(v.x, v.z);
            bool overAxis = view.sqrMagnitude < 1e-6f;
            view = overAxis ? Vector2.right : view.normalized;
            for (int i = 0; i < _coreColors.Length; i++)
            {
                float facing = overAxis ? 1f : Mathf.Abs(Vector2.Dot(_coreDirs[i], view));
                float alpha = 0.85f * Mathf.Pow(facing, 0.8f) * _coreFade[i] * visibility;
                _coreColors[i] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(alpha)));
            }
            _coreMesh.colors32 = _coreColors;
        }

        /// <summary>
        /// Builds a flat disc of 19 rings by 73 vertices. Ring 0 has radius zero, so its vertices
        /// all meet at the centre. Alpha stays full out to solidFraction of the radius and falls to
        /// zero at the rim. The height callback gets the ring radius in world units. Shifting u by
        /// f * twist makes the texture spiral outward.
        /// </summary>
        private static Mesh Disk(float radius, float solidFraction, Func<float, float> height, float uTurns, float twist)
        {
            const int rings = 18;
            const int segments = 72;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var colors = new List<Color32>();
            var tris = new List<int>();
            for (int ring = 0; ring <= rings; ring++)
            {
                float f = ring / (float)rings;
                float r = radius * f;
                float alpha = 1f - World.SmoothStep(solidFraction, 1f, f);
                for (int s = 0; s <= segments; s++)
                {
                    float angle = s / (float)segments * Mathf.PI * 2f;
                    verts.Add(new Vector3(Mathf.Cos(angle) * r, height(r), Mathf.Sin(angle) * r));
                    uvs.Add(new Vector2(s / (float)segments * uTurns + f * twist, f * 3f));
                    colors.Add(new Color32(255, 255, 255, (byte)(255f * alpha)));
                }
            }
            for (int ring = 0; ring < rings; ring++)
            {
                for (int s = 0; s < segments; s++)
                {
                    int a = ring * (segments + 1) + s;
                    int b = a + segments + 1;
                    tris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            }
            var mesh = new Mesh { name = "Storm Base" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void Orbit(ParticleSystem particles, float angular)
        {
            // Clears linear velocity so that the only motion this module adds is an orbit about
            // the system's local Y axis at the given rate.
            var vol = particles.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            vol.x = new ParticleSystem.MinMaxCurve(0f);
            vol.y = new ParticleSystem.MinMaxCurve(0f);
            vol.z = new ParticleSystem.MinMaxCurve(0f);
            vol.orbitalX = new ParticleSystem.MinMaxCurve(0f);
            vol.orbitalY = new ParticleSystem.MinMaxCurve(angular);
            vol.orbitalZ = new ParticleSystem.MinMaxCurve(0f);
        }

        private static void Spin(ParticleSystem particles, float min, float max)
        {
            var rol = particles.rotationOverLifetime;
            rol.enabled = true;
            // Each particle gets a random spin rate between min and max.
            rol.z = new ParticleSystem.MinMaxCurve(min, max);
        }

        /// <summary>
        /// Automatic emission is off, so funnel puffs come only from EmitFunnel. 900 are emitted at
        /// once so the funnel starts full, and Update adds more while the tornado runs. Each puff
        /// grows from 0.75 to 1.15 of its start size over its life.
        /// </summary>
        private void BuildFunnelParticles()
        {
            _funnel = Fx.NewParticles("Funnel Puffs", _root.transform, _puffMat, 1800, true);
            var main = _funnel.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(10f, 14f);
            var emission = _funnel.emission;
            emission.rateOverTime = 0f;
            Orbit(_funnel, FunnelOrbit);
            Spin(_funnel, -0.9f, -0.3f);
            var sol = _funnel.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.75f), new Keyframe(1f, 1.15f)));
            Fx.FadeInOut(_funnel, 0.8f, 0.15f, 0.3f);
            _funnel.Play();
            EmitFunnel(900);
        }

        private void EmitFunnel(int count)
        {
            var args = new ParticleSystem.EmitParams();
            for (int i = 0; i < count; i++)
            {
                // Raising a random value to the power 0.7 pushes heights upward: 0.5 becomes about
                // 0.62. This puts more puffs in the wider upper funnel.
                float t = Mathf.Pow(Random.value, 0.7f);
                float radius = FunnelRadius(t);
                float angle = Random.Range(0f, Mathf.PI * 2f);
                // Puffs are placed between 50 and 95 percent of the funnel radius at their height,
                // so they straddle the core mesh.
                float r = radius * Random.Range(0.5f, 0.95f);
                float bend = _core * 0.4f * Mathf.Sin(t * Mathf.PI * 1.2f);
                // This system sits under _root, not the scaled core, so the height uses _top in
                // world units. The bend is turned with the core, so new puffs wrap the mesh.
                args.position = new Vector3(Mathf.Cos(angle) * r, t * _top,
                    Mathf.Sin(angle) * r) + _coreSpin.localRotation * new Vector3(bend, 0f, 0f);
                args.velocity = new Vector3(0f, Random.Range(3f, 10f), 0f);
                // Size follows the local funnel width, with a floor of 35. With core 100, a ground
                // puff is near 1.6 * 30 = 48, and a top puff is near 352. With core 50, ground
                // puffs fall to the 35 floor.
                args.startSize = Mathf.Max(1.6f * radius, 35f) * Random.Range(0.8f, 1.2f);
                args.rotation = Random.Range(0f, 360f);
                // Warmer, dust-tinted puffs near the ground.
                float bottom = 1f - World.SmoothStep(0.02f, 0.12f, t);
                Color c = Color.Lerp(Color.white, new Color(1.05f, 0.95f, 0.85f), bottom * 0.6f);
                // The brightness jitter also scales alpha, so alpha is set back to 1 afterwards.
                c *= Random.Range(0.85f, 1.1f);
                c.a = 1f;
                args.startColor = c;
                _funnel.Emit(args, 1);
            }
        }

        /// <summary>
        /// Rim puffs live 30 to 45 seconds and orbit slowly. 200 are emitted at once, and Update
        /// adds about six per second.
        /// </summary>
        private void BuildRim()
        {
            _rim = Fx.NewParticles("Wall Cloud Rim", _root.transform, _rimMat, 300, true);
            var main = _rim.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(30f, 45f);
            var emission = _rim.emission;
            emission.rateOverTime = 0f;
            Orbit(_rim, -0.06f);
            Spin(_rim, -0.1f, 0.1f);
            Fx.FadeInOut(_rim, 0.75f, 0.2f, 0.3f);
            var rimRenderer = _rim.GetComponent<ParticleSystemRenderer>();
            // Raises the renderer's screen-relative size cap so the large rim puffs are not shrunk
            // when seen up close.
            rimRenderer.maxParticleSize = 10f;
            _rim.Play();
            EmitRim(200);
        }

        private void EmitRim(int count)
        {
            var args = new ParticleSystem.EmitParams();
            // This equals wallRadius in the constructor, so the ring of puffs surrounds the
            // lowered wall cloud.
            float rimRadius = _core * 6f;
            for (int i = 0; i < count; i++)
            {
                float angle = Random.Range(0f, Mathf.PI * 2f);
                float radius = rimRadius * Random.Range(0.6f, 1.5f);
                // For example, core 100 and top 1000 give a drop of 250. Puffs then sit 737.5 to
                // 925 high, between 360 and 900 from the axis, reaching just below the wall
                // cloud's lowest point.
                args.position = new Vector3(Mathf.Cos(angle) * radius, _top - _drop * Random.Range(0.3f, 1.05f),
                    Mathf.Sin(angle) * radius);
                args.startSize = _core * Random.Range(1.5f, 3.2f);
                args.rotation = Random.Range(0f, 360f);
                float shade = Random.Range(0.85f, 1.05f);
                args.startColor = new Color(shade, shade, shade);
                _rim.Emit(args, 1);
            }
        }

        /// <summary>
        /// Emits from a flat circle. A radiusThickness of 0.4 keeps spawns in the outer 40 percent
        /// of the radius.
        /// </summary>
        private static void Ring(ParticleSystem particles, float radius)
        {
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            shape.radiusThickness = 0.4f;
            shape.rotation = new Vector3(90f, 0f, 0f); // lie along the world X/Z plane
        }

        // Debris cloud: dust thrown up around the base, rising and swirling.
        private void BuildDust()
        {
            // Emission rate is left for Update to set each frame. Speed is held near 14 by the
            // limit-velocity module, and each particle grows to three times its start size as it
            // fades.
            _dust = Fx.NewParticles("Debris Cloud", _root.transform, _dustMat, 700, true);
            var main = _dust.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(7f, 12f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(8f, 22f);
            main.startSize = new ParticleSystem.MinMaxCurve(_core * 0.15f, _core * 0.35f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.5f, 0.43f, 0.34f), new Color(0.58f, 0.52f, 0.44f));
            Ring(_dust, _core * 0.5f);
            var dvol = _dust.velocityOverLifetime;
            dvol.enabled = true;
            dvol.space = ParticleSystemSimulationSpace.Local;
            dvol.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            dvol.y = new ParticleSystem.MinMaxCurve(3f, 16f);
            dvol.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            dvol.orbitalX = new ParticleSystem.MinMaxCurve(0f);
            dvol.orbitalY = new ParticleSystem.MinMaxCurve(-0.4f);
            dvol.orbitalZ = new ParticleSystem.MinMaxCurve(0f);
            var dlim = _dust.limitVelocityOverLifetime;
            dlim.enabled = true;
            dlim.limit = 14f;
            dlim.dampen = 0.08f;
            Spin(_dust, -0.6f, 0.6f);
            var dsol = _dust.sizeOverLifetime;
            dsol.enabled = true;
            dsol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.4f), new Keyframe(1f, 3f)));
            Fx.FadeInOut(_dust, 0.6f, 0.1f, 0.45f);
            _dust.Play();
        }

        // Debris: small dark fragments flung up and around the funnel, falling back under gravity.
        private void BuildDebris()
        {
            // Fragments are launched upward at 10 to 45 on top of their start speed and orbit
            // quickly. A gravity modifier of 0.6 pulls them back down. The renderer limits them to
            // a small size on screen.
            _debris = Fx.NewParticles("Debris", _root.transform, _debrisMat, 1400, true);
            var main = _debris.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(12f, 35f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.4f, 2.5f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.16f, 0.13f, 0.1f), new Color(0.3f, 0.26f, 0.2f));
            main.gravityModifier = 0.6f;
            Ring(_debris, _core * 0.6f);
            var vol = _debris.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            vol.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vol.y = new ParticleSystem.MinMaxCurve(10f, 45f);
            vol.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            vol.orbitalX = new ParticleSystem.MinMaxCurve(0f);
            vol.orbitalY = new ParticleSystem.MinMaxCurve(-0.8f);
            vol.orbitalZ = new ParticleSystem.MinMaxCurve(0f);
            Fx.FadeInOut(_debris, 1f, 0.05f, 0.2f);
            var debrisRenderer = _debris.GetComponent<ParticleSystemRenderer>();
            debrisRenderer.maxParticleSize = 0.2f;
            _debris.Play();
        }

        public void Update(Vector3 baseAbsolute, float top, float visibility, bool stopping, bool overLand, float dt)
        {
            // Hierarchy updates run before the material check, so a tornado without visuals still
            // tracks its position and height.
            if (_root == null) return;

            // Stored for EmitFunnel and EmitRim. The new height also stretches the core mesh
            // through the Y scale below.
            _top = top;
            _root.transform.position = World.ToLocal(baseAbsolute);
            _coreSpin.localScale = new Vector3(1f, top, 1f);
            _coreSpin.Rotate(0f, FunnelSpin * dt, 0f, Space.Self);
            _meso.localPosition = new Vector3(0f, top, 0f);
            _shelfSpin.Rotate(0f, -1.5f * dt, 0f, Space.Self);
            _wallSpin.Rotate(0f, -4f * dt, 0f, Space.Self);

            if (_coreMat == null) return;

            // The core material's alpha stays at 1. Visibility is applied to the core per vertex
            // in UpdateCoreAlpha.
            Fx.SetColor(_coreMat, Fx.CloudShade(0.4f, 1f));
            Fx.ScrollTexture(_coreMat, new Vector2(Time.time * 0.08f, -Time.time * 0.05f));
            Fx.SetColor(_shelfMat, Fx.CloudShade(0.36f, 0.9f * visibility));
            Fx.SetColor(_wallMat, Fx.CloudShade(0.28f, 0.95f * visibility));
            Fx.SetColor(_puffMat, Fx.CloudShade(0.44f, visibility));
            Fx.SetColor(_rimMat, Fx.CloudShade(0.36f, visibility));
            Fx.SetColor(_dustMat, Fx.Lit(Color.white, visibility));
            Fx.SetColor(_debrisMat, Fx.Lit(Color.white, visibility));
            UpdateCoreAlpha(visibility);

            if (!stopping)
            {
                // About 110 funnel puffs per second. For example, with dt = 0.016 the accumulator
                // reaches 1.76, so one puff is emitted and 0.76 carries over. On the next frame it
                // reaches 2.52, so two are emitted.
                _funnelAccumulator += dt * 110f;
                int n = Mathf.FloorToInt(_funnelAccumulator);
                if (n > 0)
                {
                    _funnelAccumulator -= n;
                    EmitFunnel(n);
                }
                // Six rim puffs per second, or about one every ten frames at 60 frames per second.
                _rimAccumulator += dt * 6f;
                n = Mathf.FloorToInt(_rimAccumulator);
                if (n > 0)
                {
                    _rimAccumulator -= n;
                    EmitRim(n);
                }
            }

            if (_dust != null)
            {
                var emission = _dust.emission;
                // When stopping, these rates drop to zero, and no funnel or rim puffs are added
                // either. Particles already alive finish their lifetimes. Dust and debris are
                // emitted faster over land than elsewhere.
                emission.rateOverTime = stopping ? 0f : overLand ? 50f : 20f;
            }
            if (_debris != null)
            {
                var emission = _debris.emission;
                emission.rateOverTime = stopping ? 0f : overLand ? 170f : 30f;
            }
        }

        public void Destroy()
        {
            // Releases everything this instance created, the root included. Clearing the list
            // means a second call does nothing.
            foreach (UnityEngine.Object o in _owned)
                Fx.Destroy(o);
            _owned.Clear();
        }
    }
}
