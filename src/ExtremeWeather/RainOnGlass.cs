/*
 * Simulates and draws water drops on a craft's glass, driven once per frame by LateUpdate. Each
 * frame eases a wetness level from rain and cloud, rescans the craft for glass renderers every two
 * seconds, and turns each one into a Surface of triangles with neighbour links. It then refreshes
 * each surface's frame, spawns drops by area, moves, merges and dries them, and builds one dynamic
 * mesh per surface to draw. Drops sit in a fixed array that is compacted by moving the last drop
 * into each hole, and trail stretches sit in a ring buffer; both store surface indices, so Scan
 * remaps them whenever the surface list changes. Two one-time self-checks decide whether the
 * per-surface merge and the in-place mesh upload are used, or their plain forms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Assets.Scripts;
using Assets.Scripts.Craft;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace ExtremeWeather
{
    // Rain and cloud mist on the craft's glass. Each glass mesh is turned
    // into triangles with their neighbours, so drops can sit on the panes
    // and slide across them. A drop stays put until gravity and airflow
    // along the glass beat its grip, then runs, leaving a fading trail and
    // small beads behind; touching drops merge, and everything dries out
    // once the weather clears.
    internal class RainOnGlass
    {
        /// <summary>
        /// Rain drops land from falling rain, Spray drops come from airflow above 35 m/s and live
        /// only 3 to 7 s, and Residue beads are shed by runners; Residue never moves or merges, it
        /// only dries and expires.
        /// </summary>
        private enum Kind : byte { Rain, Spray, Residue }

        // One glass mesh's triangles with what the update needs
        // precomputed; the natural coordinates are for walking across the pane.
        private sealed class Surface
        {
            /// <summary>
            /// Part of a surface's identity: Scan reuses a surface only when both this renderer and
            /// the signature match.
            /// </summary>
            public MeshRenderer Renderer;
            public Transform T;
            public string Name;
            /// <summary>
            /// Hash of renderer, mesh, vertex count, chosen submeshes with their index counts, and
            /// scale to a thousandth; any change there makes Scan build the surface again.
            /// </summary>
            public long Signature;
            public int Layer;
            public int Count;
            /// <summary>
            /// Per triangle: A is its first corner, E0 and E1 the edges from it to the other two, N
            /// its unit normal. The renderer's lossy scale is baked in, so these are in metres and
            /// only rotation and position are left for Matrix.
            /// </summary>
            public Vector3[] A, E0, E1, N;
            /// <summary>
            /// D00, D01 and D11 are the edges' dot products and Inv the reciprocal of their
            /// determinant (0 for a degenerate triangle), which lets Walk find barycentric weights
            /// cheaply. Cum is the running area total used to pick a triangle by area.
            /// </summary>
            public float[] D00, D01, D11, Inv, Cum;    // precomputed for walking and area
            /// <summary>
            /// Indexed as triangle * 3 + e, where edge e runs from corner e to corner (e + 1) % 3;
            /// Walk relies on that order.
            /// </summary>
            public int[] Adj;                           // neighbour across edge i, or -1
            public float Area;
            public Bounds Bounds;                       // all triangles
            public Mesh Mesh;
            public Matrix4x4 Matrix;                    // local to world, this frame
            public Quaternion Rot, InvRot;
            public Vector3 Down, Air, CamLocal;         // gravity, airflow, camera; local
            public float CamDist;
            public bool Live;

            /// <summary>
            /// Starts at 256 quads and is doubled by Quad as needed, up to MaxQuads * 4 vertices.
            /// </summary>
            public Vert[] Verts = new Vert[1024];
            /// <summary>
            /// A Capacity below the array length makes Upload set up the vertex and index buffers
            /// again.
            /// </summary>
            public int Quads, Capacity;                 // quads this frame; vertex capacity of the last upload
        }

        // A drop is a point on the pane and where it is heading along it.
        private struct Drop
        {
            /// <summary>
            /// S indexes _surfaces and Tri a triangle of that surface; P, Vel and Dir are in the
            /// surface's local frame, and Vel is in metres per second along the glass.
            /// </summary>
            public int S;
            public int Tri;
            public Vector3 P;
            public Vector3 Vel;
            public Vector3 Dir;
            /// <summary>
            /// The start point and time of the trail stretch not yet written as a Segment.
            /// </summary>
            public Vector3 SegP; public float SegT;     // current trail stretch
            public float R;
            /// <summary>
            /// Seconds; a drop fades out over the 1.5 s after Age passes Life and is removed after
            /// that.
            /// </summary>
            public float Age, Life;
            /// <summary>
            /// Shed is distance run since the last bead, Seed drives the wander and the shape
            /// picks, and Grip scales this drop's hold by 0.7 to 1.4.
            /// </summary>
            public float Shed, Seed, Grip;
            public Kind Kind;
            /// <summary>
            /// Merged makes the drop draw as a blob, whatever its size.
            /// </summary>
            public bool Running, Merged;
        }

        // A trail stretch with the time each end was laid down, so it can
        // fade as it dries.
        private struct Segment
        {
            /// <summary>
            /// S becomes -1 and W 0 when a rescan drops the surface; a W of 0 marks the stretch as
            /// dead for drawing and expiry.
            /// </summary>
            public int S;
            public Vector3 A, B, N;
            public float W;                             // width
            public float TA, TB;
        }

        /// <summary>
        /// The field order must match Layout, as Upload hands this array to the vertex buffer
        /// unchanged.
        /// </summary>
        private struct Vert
        {
            public Vector3 P;
            public Color32 C;
            public Vector2 UV;
        }

        /// <summary>
        /// Live drops fill indices 0 to _count - 1; removal moves the last drop into the hole, so
        /// order is not kept and indices shift.
        /// </summary>
        private readonly Drop[] _drops = new Drop[MaxDrops];
        private int _count;

        /// <summary>
        /// Ring buffer: _segHead is the next slot written and the _segCount live stretches end just
        /// before it, oldest at (_segHead - _segCount + MaxSegments) % MaxSegments.
        /// </summary>
        private readonly Segment[] _segs = new Segment[MaxSegments];
        private int _segHead, _segCount;

        private const int MaxDrops = 1400;
        private const int MaxSegments = 1600;
        /// <summary>
        /// Budget shared by all surfaces built in one scan.
        /// </summary>
        private const int MaxTriangles = 60000;
        private const float Lift = 0.004f;              // above the pane
        private const float SegLift = 0.0035f;          // the trail below the drop it follows

        private const float ScanInterval = 2f;

        /// <summary>
        /// Scaled by the square root of airspeed and divided by drop radius in Simulate, so small
        /// drops are pushed harder.
        /// </summary>
        private const float KAir = 0.000075f;
        private const float GripScale = 2.5f;
        private const float MinPixels = 1.4f;          // below this the drop is drawn bigger so it still shows

        // The atlas is cut in 8 cells along u, one shape per cell.
        private const int CellRound = 0;
        private const int CellBlobA = 1;
        private const int CellBlobB = 2;
        private const int CellRunner = 3;
        private const int CellStreak = 4;
        private const int CellGlint = 5;
        private const int CellSheen = 6;

        /// <summary>
        /// 7200 quads are 28800 vertices, well inside 16-bit indices.
        /// </summary>
        private const int MaxQuads = 7200;
        /// <summary>
        /// Bounds are set by hand and the indices are built correctly, so Upload skips
        /// recalculation, validation and notification.
        /// </summary>
        private const MeshUpdateFlags Quiet = MeshUpdateFlags.DontRecalculateBounds
                                            | MeshUpdateFlags.DontResetBoneBounds
                                            | MeshUpdateFlags.DontValidateIndices
                                            | MeshUpdateFlags.DontNotifyMeshUsers;

        private static ushort[] _quadIndices;
        /// <summary>
        /// Static, so SelfCheck runs once however many instances exist.
        /// </summary>
        private static bool _checked;

        private Material _material;
        private Texture2D _atlas;

        private readonly List<Surface> _surfaces = new List<Surface>();
        private readonly List<MeshRenderer> _renderers = new List<MeshRenderer>();
        private readonly List<Material> _mats = new List<Material>();
        /// <summary>
        /// Glass kind per material instance id, filled by GlassKind.
        /// </summary>
        private readonly Dictionary<int, int> _materialKinds = new Dictionary<int, int>();
        /// <summary>
        /// Mesh names already reported as unreadable, so each is logged once.
        /// </summary>
        private readonly HashSet<string> _unreadableLogged = new HashSet<string>();
        private AircraftScript _craft;
        /// <summary>
        /// Combined hash of the last scan; Scan rebuilds only when it changes.
        /// </summary>
        private long _signature;
        private float _scanTimer;
        private float _coverTimer;

        private float _wet;                             // what the pane shows, eased
        private float _rain, _cloud;
        /// <summary>
        /// Fractional drop counts carried from frame to frame, so low rates still spawn.
        /// </summary>
        private float _spawnCarry, _mistCarry;
        private float _totalArea;
        /// <summary>
        /// Sum of every dt since the last Clear or creation; trail times are on this clock.
        /// </summary>
        private float _now;
        private bool _covered, _scanned, _loggedNoGlass;
        private int _triangles, _sweepStart, _mergeStart;   // where the sweep and merge start through the drops
        /// <summary>
        /// Render queue range of the glass materials found; kept at 3000 until a scan finds glass.
        /// </summary>
        private int _queueMin = 3000, _queueMax = 3000;

        // How loud rain on the glass should sound in the cockpit, and how
        // much of that is cloud mist rather than rain.
        public static float SoundLevel { get; private set; }
        public static float MistShare { get; private set; }

        // Lighting for the drops, refreshed each frame.
        private Vector3 _sunDir = Vector3.up;
        private Color _skyC, _groundC, _cabinC, _trailC, _sunC, _sheenC;
        private float _sunVis;

        /// <summary>
        /// Straight up and down, evaluated against the ambient probe by UpdateLook.
        /// </summary>
        private readonly Vector3[] _shDirs = new Vector3[] { Vector3.up, Vector3.down };
        private readonly Color[] _shOut = new Color[2];

        // What the drops were drawn with, so the glints and sheens match.
        private readonly float[] _drawR = new float[MaxDrops];
        private readonly float[] _drawA = new float[MaxDrops];
        private readonly bool[] _drawOutside = new bool[MaxDrops];
        private readonly Vector3[] _drawUp = new Vector3[MaxDrops];
        private readonly Vector3[] _drawView = new Vector3[MaxDrops];
        private readonly float[] _drawDist = new float[MaxDrops];

        // Drops grouped by the surface they are on, for the merge test.
        private readonly int[] _bySurface = new int[MaxDrops];
        private int[] _surfaceStart = new int[8];

        // Timing: how long the whole update takes per frame, per stage, and
        // how the drops stand, logged every so often.
        private const int StFrames = 0, StSpawn = 1, StMove = 2, StSweep = 3, StMerge = 4,
                          StLook = 5, StBuild = 6, StUpload = 7, StScan = 8;
        /// <summary>
        /// In the order of the St constants, which index _stageMs.
        /// </summary>
        private static readonly string[] StageNames = { "frames", "spawn", "move", "sweep", "merge",
                                                        "look", "build", "upload", "scan" };
        private readonly double[] _stageMs = new double[StageNames.Length];
        private readonly Stopwatch _clock = new Stopwatch();
        /// <summary>
        /// Stopwatch ticks at the last call to Lap.
        /// </summary>
        private long _lap;
        /// <summary>
        /// Seconds of simulated time between two log lines.
        /// </summary>
        private const float StatsInterval = 120f;
        private float _statsTime;
        private int _statsFrames, _statsRain, _statsCloud, _statsCockpit, _statsHits;
        private long _statsDrops, _statsRunning, _statsBeads, _statsSegs, _statsQuads;
        private double _statsMs, _statsMaxMs, _statsScanMaxMs;

        // Whether the per-surface merge and sweep agree with the whole-list
        // ones bit for bit; checked once.
        private static bool _pairsOk = true;

        // Whether the in-place mesh upload matches the plain one bit for bit; checked once.
        private static bool _uploadOk = true;
        /// <summary>
        /// Set before the upload check runs, so a throwing check is not tried again.
        /// </summary>
        private static bool _uploadChecked;

        /// <summary>
        /// Static and reused, so the plain upload allocates only when they must grow.
        /// </summary>
        private static readonly List<Vector3> PlainV = new List<Vector3>();
        private static readonly List<Vector2> PlainUV = new List<Vector2>();
        private static readonly List<Color32> PlainC = new List<Color32>();
        private static readonly List<int> PlainI = new List<int>();

        /// <summary>
        /// The checks run in order: switched off, no craft, scanned and no glass, under cover, in
        /// cloud, raining, and then dry or drying. The words come from thresholds: above 0.75 is
        /// hard, above 0.45 steadily, else lightly; for example a wetness of 0.5 reads "steadily".
        /// </summary>
        public string Status()
        {
            if (!Plugin.RainOnGlass.Value) { return "Off"; }
            if (_craft == null) { return "Not in a craft"; }
            float rain = Sky.RainStrength;
            if (_scanned && _surfaces.Count == 0)
            {
                return rain > 0f ? "Raining (this craft has no glass)" : "Dry (this craft has no glass)";
            }
            string drops = _count > 0
                ? $", {_count} drops on {_surfaces.Count} glass part{(_surfaces.Count == 1 ? "" : "s")}"
                : "";
            if (_covered) { return "Under cover" + drops; }
            string how = _wet > 0.75f ? "hard" : _wet > 0.45f ? "steadily" : "lightly";
            if (_cloud > 0.02f) { return "In a cloud: wet as if raining " + how + drops; }
            if (rain > 0f && _wet > 0f)
            {
                return "Raining " + (rain > 0.75f ? "hard" : rain > 0.45f ? "steadily" : "lightly") + " on the glass" + drops;
            }
            if (_count <= 0) { return "Dry"; }
            return "Drying" + drops;
        }

        public void LateUpdate(float dt)
        {
            // Reset first, so every early return below leaves the cockpit silent.
            SoundLevel = 0f;
            MistShare = 0f;
            _clock.Restart();
            _lap = 0;
            if (!Plugin.RainOnGlass.Value)
            {
                Clear();
                return;
            }
            AircraftScript craft = null;
            bool designer = false;
            // Any exception while looking up the craft leaves it null, which clears everything
            // below.
            try
            {
                craft = World.Scene?.LocalPlayer?.Aircraft;
                designer = (object)World.Scene?.Designer != null && World.Scene.Designer.Active;
            }
            catch (Exception) { }
            if (craft == null || designer)
            {
                Clear();
                return;
            }
            // A new craft invalidates every surface index held by drops and trails, so all are
            // cleared before the new craft is kept.
            if (craft != _craft)
            {
                Clear();
                _craft = craft;
            }
            _now += dt;

            Vector3 position = World.PlayerPosition;
            Vector3 local = World.ToLocal(position);
            // Rain strength is scaled by a factor from RainOnLens for the local position; cloud
            // moisture counts only when its setting is on.
            float rain = Sky.RainStrength * RainOnLens.BelowCloudBase(local);
            float cloud = Plugin.CloudMoistureOn.Value ? CloudMoisture.At(position) : 0f;
            if (rain > 0f || cloud > 0f)
            {
                // Cover is tested at most twice a second while there is any weather; under cover
                // both inputs become 0, so the glass dries.
                _coverTimer -= dt;
                if (_coverTimer <= 0f)
                {
                    _coverTimer = 0.5f;
                    _covered = RainOnLens.Covered(local);
                }
                if (_covered)
                {
                    rain = 0f;
                    cloud = 0f;
                }
            }
            else
            {
                _covered = false;
            }
            float mist = Mathf.Clamp01(cloud * Plugin.CloudMoistureAmount.Value);
            // Rain and mist combine like independent chances: rain 0.5 and mist 0.4 give 1 - 0.5 *
            // 0.6 = 0.7, never above 1.
            float target = 1f - (1f - Mathf.Clamp01(rain)) * (1f - mist);
            // Wetness and rain move at most dt/3 per frame, so a full change takes 3 s; cloud
            // takes 1.2 s.
            _wet = Mathf.MoveTowards(_wet, target, dt / 3f);
            _rain = Mathf.MoveTowards(_rain, rain, dt / 3f);
            _cloud = Mathf.MoveTowards(_cloud, cloud, dt / 1.2f);
            // With nothing left to show and nothing falling, no scan, simulation or drawing
            // happens.
            if (_count == 0 && _segCount == 0 && _wet <= 0.001f && _rain <= 0.001f && _cloud <= 0.001f) { return; }

            SelfCheck();
            _scanTimer -= dt;
            // Every 2 s, or at once after a Clear, which resets _scanned.
            if (_scanTimer <= 0f || !_scanned)
            {
                _scanTimer = ScanInterval;
                Lap(-1);
                Scan(craft);
                double ms = Lap(StScan);
                if (ms > _statsScanMaxMs) { _statsScanMaxMs = ms; }
            }
            // No glass means no surface indices are valid, so drops and trails are all dropped.
            if (_surfaces.Count == 0)
            {
                _count = 0;
                _segCount = 0;
                return;
            }
            // Retried every frame until a material is made; nothing is drawn before that.
            if (_material == null && !CreateMaterials()) { return; }

            Camera cam = World.MainCamera;
            bool cockpit = Sky.View == ViewKind.Cockpit;
            Vector3 air = Sky.Airflow(out Vector3 craftVelocity);
            float airspeed = air.magnitude;
            // Mist is heard only with airflow: cloud 1 at 30 m/s gives 0.22 * 0.5 = 0.11, and with
            // no rain SoundLevel is 0.11 and MistShare is 1.
            if (cockpit && !_covered)
            {
                float fromRain = Mathf.Clamp01(_rain);
                float fromMist = 0.22f * _cloud * Mathf.Clamp01(airspeed / 60f);
                SoundLevel = Mathf.Max(fromRain, fromMist);
                MistShare = fromMist / Mathf.Max(fromRain + fromMist, 0.0001f);
            }
            Lap(-1);
            UpdateFrames(cam, air);
            Lap(StFrames);
            // With a zero step, as when paused, drops neither spawn nor move but are still drawn.
            if (dt > 0f)
            {
                Spawn(dt, cam, cockpit, air, craftVelocity);
                Lap(StSpawn);
                Simulate(dt, airspeed);
            }
            UpdateLook(position.y);
            Lap(StLook);
            Draw(cam, cockpit, airspeed);
            Stats(dt, rain > 0f, cloud > 0f, cockpit);
        }

        /// <summary>
        /// Both counts are tried, the full array and a smaller one; a throw or any mismatch leaves
        /// _pairsOk false, and Sweep and MergeResting then scan the whole drop list.
        /// </summary>
        private static void SelfCheck()
        {
            if (_checked) { return; }
            _checked = true;
            try
            {
                _pairsOk = CheckPairs(MaxDrops) && CheckPairs(240);
            }
            catch (Exception e)
            {
                _pairsOk = false;
                Plugin.Log.LogWarning($"Rain on glass: self-check threw {e.GetType().Name}; using the plain code paths.");
                return;
            }
            if (!_pairsOk) { Plugin.Log.LogWarning("Rain on glass: self-check failed (per-surface sweep and merge); using the plain way."); }
        }

        // The same update with the indices worked out on the CPU: the
        // arrays are reused so there is almost nothing to collect.
        private static void UploadPlain(Surface s, Mesh mesh, Bounds b)
        {
            // Two triangles per quad, (k, k+1, k+2) and (k, k+2, k+3), the same pattern as
            // QuadIndices.
            PlainV.Clear(); PlainUV.Clear(); PlainC.Clear(); PlainI.Clear();
            for (int i = 0; i < s.Quads * 4; i++)
            {
                PlainV.Add(s.Verts[i].P); PlainUV.Add(s.Verts[i].UV); PlainC.Add(s.Verts[i].C);
            }
            for (int k = 0; k < s.Quads * 4; k += 4)
            {
                PlainI.Add(k); PlainI.Add(k + 1); PlainI.Add(k + 2);
                PlainI.Add(k); PlainI.Add(k + 2); PlainI.Add(k + 3);
            }
            // Clearing the mesh throws away the buffer set-up, so a Capacity of 0 makes the next
            // Upload set it up again.
            s.Capacity = 0;                              // the plain path owns the buffer now
            mesh.Clear();
            // At most MaxQuads * 4 = 28800 vertices reach here, so 16-bit indices are chosen in
            // practice.
            mesh.indexFormat = PlainV.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(PlainV);
            mesh.SetUVs(0, PlainUV);
            mesh.SetColors(PlainC);
            mesh.SetTriangles(PlainI, 0, false);
            mesh.bounds = b;
        }

        // Compares the in-place upload with the plain one; it allocates, so
        // it runs only once.
        private static void CheckUpload(Surface s, Bounds b)
        {
            // UploadPlain runs first and zeroes Capacity, so the Upload that follows sets up
            // s.Mesh from scratch, the same path a fresh mesh takes.
            _uploadChecked = true;
            Mesh test = null;
            try
            {
                test = new Mesh();
                UploadPlain(s, test, b);
                Upload(s, b);
                int n = s.Quads * 4;
                Mesh m = s.Mesh;
                var v1 = new List<Vector3>(); var v2 = new List<Vector3>();
                var c1 = new List<Color32>(); var c2 = new List<Color32>();
                var u1 = new List<Vector2>(); var u2 = new List<Vector2>();
                m.GetVertices(v1); test.GetVertices(v2);
                m.GetColors(c1); test.GetColors(c2);
                m.GetUVs(0, u1); test.GetUVs(0, u2);
                int[] i1 = m.GetIndices(0), i2 = test.GetIndices(0);
                // The real mesh's vertex buffer is sized to capacity and may hold more than n
                // vertices, so only its first n are compared; the plain mesh holds exactly n.
                bool ok = v1.Count >= n && v2.Count == n
                          && c1.Count >= n && c2.Count == n && u1.Count >= n && u2.Count == n
                          && i1.Length == i2.Length && m.bounds.Equals(test.bounds)
                          && m.GetTopology(0) == MeshTopology.Triangles;
                for (int i = 0; ok && i < n; i++)
                {
                    ok = v1[i].Equals(v2[i]) && c1[i].r == c2[i].r && c1[i].g == c2[i].g
                         && c1[i].b == c2[i].b && c1[i].a == c2[i].a && u1[i].Equals(u2[i]);
                }
                for (int i = 0; ok && i < i1.Length; i++) { ok = i1[i] == i2[i]; }
                _uploadOk = ok;
                if (!ok) { Plugin.Log.LogWarning($"Rain on glass: self-check failed (mesh upload, {s.Quads} quads); using the plain way."); }
            }
            catch (Exception e)
            {
                _uploadOk = false;
                Plugin.Log.LogWarning($"Rain on glass: mesh upload self-check threw {e.GetType().Name}; using the plain way.");
            }
            finally { Fx.Destroy(test); }
        }

        // The drops filed by the surface they are on: a counting sort into
        // a start offset per surface.
        private void SortBySurface(int surfaces)
        {
            // Counting sort: counts go in slot S + 1, prefix sums turn them into starts, filling
            // advances each start to the next surface's start, and the final shift restores them.
            // Drops on surfaces [1, 0, 1] give starts [0, 1, 3] and _bySurface [1, 0, 2]. Each
            // surface's drops stay in ascending index order, which keeps the per-surface loops
            // visiting them in the same order as the whole-list ones.
            if (_surfaceStart.Length < surfaces + 1) { _surfaceStart = new int[surfaces + 1]; }
            Array.Clear(_surfaceStart, 0, surfaces + 1);
            for (int i = 0; i < _count; i++) { _surfaceStart[_drops[i].S + 1]++; }
            for (int s = 0; s < surfaces; s++) { _surfaceStart[s + 1] += _surfaceStart[s]; }
            for (int i = 0; i < _count; i++) { _bySurface[_surfaceStart[_drops[i].S]++] = i; }
            for (int s = surfaces; s > 0; s--) { _surfaceStart[s] = _surfaceStart[s - 1]; }
            _surfaceStart[0] = 0;
        }

        // Running drops swallow the drops they touch on the same surface.
        // The start moves on each frame and the number of tests is capped.
        private void Sweep(bool quick)
        {
            int tests = 0;
            // The start moves one drop per frame, so the capped loop does not always favour the
            // same drops.
            if (_count > 0) { _sweepStart = (_sweepStart + 1) % _count; }
            for (int n = 0; n < _count && tests < 80000; n++)
            {
                int i = (n + _sweepStart) % _count;
                ref Drop m = ref _drops[i];
                if (!m.Running || m.R <= 0f) { continue; }
                int lo = quick ? _surfaceStart[m.S] : 0;
                int hi = quick ? _surfaceStart[m.S + 1] : _count;
                // The quick path charges the whole count per running drop, just as the plain path
                // does by counting every j, so the 80000 cap stops both at the same drop.
                if (quick) { tests += _count; }
                for (int j = lo; j < hi; j++)
                {
                    int i2 = quick ? _bySurface[j] : j;
                    if (!quick) { tests++; }
                    if (i2 == i) { continue; }
                    ref Drop o = ref _drops[i2];
                    // Running and resting drops alike are swallowed; only beads and already
                    // emptied drops are skipped.
                    if (o.R <= 0f || o.S != m.S || o.Kind == Kind.Residue) { continue; }
                    float reach = (m.R + o.R) * 0.9f;
                    if ((m.P - o.P).sqrMagnitude < reach * reach)
                    {
                        // The swallower keeps the summed area, not volume: 3 mm and 4 mm make 5
                        // mm, capped at 7 mm. Its radius grows during the inner loop, so later
                        // tests reach further, which is why visiting order matters.
                        m.R = Mathf.Min(Mathf.Sqrt(m.R * m.R + o.R * o.R), 0.007f);
                        if (m.Kind == Kind.Spray)
                        {
                            // Spray swallowing spray turns into rain; spray swallowing anything
                            // else takes that kind.
                            m.Kind = o.Kind == Kind.Spray ? Kind.Rain : o.Kind;
                        }
                        o.R = 0f;
                    }
                }
            }
        }

        // Runs the per-surface sweep and merge against the whole-list ones on
        // random drops and tells whether they end up the same bit for bit.
        private static bool CheckPairs(int count)
        {
            // A fixed seed per count makes the check repeat exactly. Every 23rd drop starts empty
            // and about one in seven runs, so both skip paths are exercised; four rounds each on
            // two identical copies must leave the same starts and the same compared fields.
            var random = new System.Random(count * 31 + 7);
            var whole = new RainOnGlass();
            var quick = new RainOnGlass();
            int surfaces = 4;
            for (int i = 0; i < count; i++)
            {
                int kind = random.Next(10);
                whole._drops[i] = new Drop
                {
                    S = random.Next(surfaces),
                    Tri = random.Next(50),
                    P = new Vector3((float)random.NextDouble() * 0.06f, (float)random.NextDouble() * 0.06f,
                                    (float)random.NextDouble() * Lift),
                    R = i % 23 == 0 ? 0f : (0.0003f + (float)random.NextDouble() * 0.006f),
                    Life = (float)random.NextDouble() * 100f,
                    Kind = kind < 2 ? Kind.Residue : kind < 4 ? Kind.Spray : Kind.Rain,
                    Running = random.Next(7) == 0,
                };
            }
            whole._count = quick._count = count;
            Array.Copy(whole._drops, quick._drops, count);
            whole._sweepStart = quick._sweepStart = random.Next(count);
            whole._mergeStart = quick._mergeStart = random.Next(count);
            for (int i = 0; i < 4; i++)
            {
                whole.Sweep(false);
                whole.MergeResting(false);
                quick.SortBySurface(surfaces);
                quick.Sweep(true);
                quick.MergeResting(true);
            }
            if (whole._sweepStart != quick._sweepStart || whole._mergeStart != quick._mergeStart) { return false; }
            for (int i = 0; i < count; i++)
            {
                ref Drop a = ref whole._drops[i];
                ref Drop b = ref quick._drops[i];
                if (a.S != b.S || a.Tri != b.Tri || !a.P.Equals(b.P) || a.R != b.R
                    || a.Life != b.Life || a.Kind != b.Kind || a.Merged != b.Merged) { return false; }
            }
            return true;
        }

        // Resting drops that touch join into one of the same volume, at the
        // bigger one's place. The start moves on by the drops visited, and
        // the number of tests is capped.
        private void MergeResting(bool quick)
        {
            // The cap counts tests like Sweep does, so both modes stop at the same visited drop.
            if (_count <= 1) { return; }
            int tests = 0;
            int visited = 0;
            for (; visited < _count && tests < 30000; visited++)
            {
                int i = (_mergeStart + visited) % _count;
                ref Drop m = ref _drops[i];
                if (m.R <= 0f || m.Running || m.Kind == Kind.Residue) { continue; }
                int lo = quick ? _surfaceStart[m.S] : 0;
                int hi = quick ? _surfaceStart[m.S + 1] : _count;
                if (quick) { tests += _count; }
                for (int j = lo; j < hi; j++)
                {
                    int i2 = quick ? _bySurface[j] : j;
                    if (!quick) { tests++; }
                    if (i2 == i) { continue; }
                    ref Drop o = ref _drops[i2];
                    if (o.R <= 0f || o.Running || o.S != m.S || o.Kind == Kind.Residue) { continue; }
                    float reach = (m.R + o.R) * 0.92f;
                    if ((m.P - o.P).sqrMagnitude >= reach * reach) { continue; }
                    // The merged drop sits where the bigger of the two was.
                    if (o.R > m.R) { m.P = o.P; m.Tri = o.Tri; }
                    // Volume is kept: two 2 mm drops make one of about 2.52 mm, capped at 7 mm.
                    m.R = Mathf.Min(Mathf.Pow(m.R * m.R * m.R + o.R * o.R * o.R, 1f / 3f), 0.007f);
                    m.Merged = true;
                    // Spray takes the other's kind, and rain always wins.
                    if (m.Kind == Kind.Spray || o.Kind == Kind.Rain) { m.Kind = o.Kind; }
                    m.Life = Mathf.Max(m.Life, o.Life);
                    o.R = 0f;
                }
            }
            // The next frame resumes at the first drop not visited; when all were visited the
            // start comes back to where it was.
            _mergeStart = (_mergeStart + visited) % _count;
        }

        // The time since the last lap, added to the stage given.
        private double Lap(int stage)
        {
            // Ticks since the last lap, in milliseconds; a negative stage only moves the lap
            // point, to leave out time between stages.
            long now = _clock.ElapsedTicks;
            double ms = (now - _lap) * 1000.0 / Stopwatch.Frequency;
            _lap = now;
            if (stage >= 0) { _stageMs[stage] += ms; }
            return ms;
        }

        private void Stats(float dt, bool rain, bool cloud, bool cockpit)
        {
            // Time since LateUpdate restarted the clock, which is the whole frame's work.
            double ms = _clock.Elapsed.TotalMilliseconds;
            _statsFrames++;
            _statsMs += ms;
            if (ms > _statsMaxMs) { _statsMaxMs = ms; }
            if (rain) { _statsRain++; }
            if (cloud) { _statsCloud++; }
            if (cockpit) { _statsCockpit++; }
            _statsDrops += _count;
            _statsSegs += _segCount;
            for (int i = 0; i < _count; i++)
            {
                if (_drops[i].Running) { _statsRunning++; }
                else if (_drops[i].Kind == Kind.Residue) { _statsBeads++; }
            }
            foreach (var surface in _surfaces) { _statsQuads += surface.Quads; }
            _statsTime += dt;
            // Counts are summed each frame and logged as per-frame averages once 120 s of dt have
            // passed, then all are reset.
            if (_statsTime < StatsInterval) { return; }

            // Guarded to at least 1; the hits rate divides by elapsed time, which is at least 120
            // s here.
            float frames = Mathf.Max(1, _statsFrames);
            string weather = _statsRain == 0 && _statsCloud == 0 ? "drying"
                : _statsCloud == 0 ? "rain" : _statsRain == 0 ? "cloud"
                : $"rain {(_statsRain / frames):P0} and cloud {(_statsCloud / frames):P0} of the time";
            var stages = new System.Text.StringBuilder();
            for (int i = 0; i < _stageMs.Length; i++)
            {
                stages.Append(i == 0 ? "" : ", ").Append(StageNames[i]).Append(' ')
                      .Append((_stageMs[i] / frames).ToString("F2"));
            }
            Plugin.Log.LogInfo($"Rain on glass: last {_statsTime:F0} s ({weather}, " +
                $"{(_statsCockpit / frames):P0} in the cockpit): {(_statsDrops / frames):F0} drops on average " +
                $"({(_statsRunning / frames):F0} running, {(_statsBeads / frames):F0} beads), " +
                $"{(_statsSegs / frames):F0} trail pieces, {(_statsQuads / frames):F0} quads " +
                $"on {_surfaces.Count} glass surface(s), {(_statsHits / _statsTime):F0} hits/s; " +
                $"CPU {(_statsMs / frames):F2} ms/frame (max {_statsMaxMs:F1} ms): {stages} ms/frame (slowest scan {_statsScanMaxMs:F1} ms).");
            _statsTime = 0f;
            _statsFrames = 0;
            _statsRain = _statsCloud = _statsCockpit = _statsHits = 0;
            _statsDrops = _statsRunning = _statsBeads = _statsSegs = _statsQuads = 0;
            _statsMaxMs = _statsScanMaxMs = _statsMs = 0;
            Array.Clear(_stageMs, 0, _stageMs.Length);
        }

        // Glass materials are picked out by name: 0 is not glass, 1 glass
        // without depth write, 2 glass that writes depth. Cached per material.
        private int GlassKind(Material m)
        {
            // Null is not glass. A name holding "Part Material Transparent" is glass, kind 2 if it
            // also holds "ZWrite", else kind 1.
            if (m == null) { return 0; }
            int key = m.GetInstanceID();
            if (_materialKinds.TryGetValue(key, out int kind)) { return kind; }
            string name = m.name ?? "";
            kind = name.IndexOf("Part Material Transparent", System.StringComparison.Ordinal) < 0 ? 0
                 : name.IndexOf("ZWrite", System.StringComparison.Ordinal) < 0 ? 1
                 : 2;
            // The cache is dropped whole when it passes 4096 entries and refilled as materials are
            // met again.
            if (_materialKinds.Count > 4096) { _materialKinds.Clear(); }        // player-made materials come and go
            _materialKinds[key] = kind;
            return kind;
        }

        private void Scan(AircraftScript craft)
        {
            // First pass collects, per enabled renderer with glass, its glass submeshes and
            // signature; the second pass rebuilds surfaces only when the combined signature
            // changed.
            var built = new List<(MeshRenderer, Mesh, List<int>, long)>();
            // Multiplying by 1000003 before each renderer's hash makes the combined value depend
            // on renderer order too.
            long signature = 17;
            int queueMin = int.MaxValue, queueMax = int.MinValue;
            var bodies = craft.Bodies;
            if (bodies != null)
            {
                foreach (var body in bodies)
                {
                    if (body == null) { continue; }
                    _renderers.Clear();
                    body.GetComponentsInChildren(false, _renderers);
                    foreach (var r in _renderers)
                    {
                        if (r == null || !r.enabled) { continue; }
                        r.GetSharedMaterials(_mats);
                        var mats = _mats;
                        bool any = false, window = false, coloured = false;
                        for (int i = 0; i < mats.Count; i++)
                        {
                            int kind = GlassKind(mats[i]);
                            any |= kind > 0;
                            window |= kind == 2;
                            coloured |= kind == 1;
                        }
                        if (!any) { continue; }
                        var mf = r.GetComponent<MeshFilter>();
                        Mesh mesh = mf != null ? mf.sharedMesh : null;
                        if (mesh == null) { continue; }
                        // Where a renderer has both kinds of glass, only the depth-writing kind is used.
                        int wanted = window && coloured ? 2 : 0;

                        var subs = new List<int>();
                        long sig = r.GetInstanceID() * 31L + mesh.GetInstanceID();
                        sig = sig * 31L + mesh.vertexCount;
                        // Only submeshes that have a material slot are looked at.
                        for (int i = 0; i < Mathf.Min(mats.Count, mesh.subMeshCount); i++)
                        {
                            int kind = GlassKind(mats[i]);
                            if (kind == 0 || (wanted != 0 && kind != wanted)) { continue; }
                            if (mesh.GetTopology(i) != MeshTopology.Triangles) { continue; }   // lines and points are no pane
                            subs.Add(i);
                            sig = sig * 31L + i * 7 + mesh.GetIndexCount(i);
                            // The range over every glass material kept here sets where Draw places
                            // the drops in the render queue.
                            queueMin = Mathf.Min(queueMin, mats[i].renderQueue);
                            queueMax = Mathf.Max(queueMax, mats[i].renderQueue);
                        }
                        if (subs.Count == 0) { continue; }
                        var scale = r.transform.lossyScale;
                        // Scale is hashed to a thousandth, so smaller changes do not trigger a
                        // rebuild.
                        sig = sig * 31L + Mathf.RoundToInt(scale.x * 1000f);
                        sig = sig * 31L + Mathf.RoundToInt(scale.y * 1000f);
                        sig = sig * 31L + Mathf.RoundToInt(scale.z * 1000f);
                        built.Add((r, mesh, subs, sig));
                        signature = signature * 1000003L + sig;
                    }
                }
            }
            _renderers.Clear();
            _mats.Clear();

            bool first = !_scanned;
            _scanned = true;
            // The first scan always rebuilds, even when the hash matches the stored one.
            if (signature == _signature && !first) { return; }
            _signature = signature;
            // With no glass found, the last known queue range is kept.
            if (queueMin != int.MaxValue) { _queueMin = queueMin; _queueMax = queueMax; }

            // Panes that did not change are kept, drops and all.
            var old = new List<Surface>(_surfaces);
            // remap[old index] is the new index of a kept surface, or -1 for one gone.
            var remap = new int[old.Count];
            for (int i = 0; i < remap.Length; i++) { remap[i] = -1; }
            _surfaces.Clear();
            int total = 0;
            foreach (var b in built)
            {
                (MeshRenderer r, Mesh mesh, List<int> subs, long sig) = b;
                // A kept surface is taken as is and not charged against the budget check; a new
                // one is built only while triangles remain, and with only what remains.
                int keep = old.FindIndex(o => o != null && o.Signature == sig && o.Renderer == r);
                Surface s;
                if (keep >= 0) { s = old[keep]; old[keep] = null; remap[keep] = _surfaces.Count; }
                else
                {
                    if (total >= MaxTriangles) { continue; }
                    s = Build(r, mesh, subs, sig, MaxTriangles - total);
                    if (s == null) { continue; }
                }
                total += s.Count;
                _surfaces.Add(s);
            }
            // Whatever was not reused belongs to a renderer that is gone.
            foreach (var o in old) { if (o != null) { Fx.Destroy(o.Mesh); } }

            // Walking down means the drop moved into a hole has already been handled.
            for (int i = _count - 1; i >= 0; i--)
            {
                int s = _drops[i].S;
                int to = s >= 0 && s < remap.Length ? remap[s] : -1;
                if (to < 0) { _drops[i] = _drops[--_count]; } else { _drops[i].S = to; }
            }
            // Every slot is remapped, live or not, so a stale slot can never point at a new
            // surface.
            for (int i = 0; i < MaxSegments; i++)
            {
                int s = _segs[i].S;
                int to = s >= 0 && s < remap.Length ? remap[s] : -1;
                _segs[i].S = to;
                if (to < 0) { _segs[i].W = 0f; }        // not part of any track any more
            }

            // UpdateFrames recomputes the area each frame over live surfaces only.
            _triangles = total;
            _totalArea = 0f;
            foreach (var s in _surfaces) { _totalArea += s.Area; }

            if (_surfaces.Count == 0)
            {
                if (!_loggedNoGlass)
                {
                    _loggedNoGlass = true;
                    Plugin.Log.LogInfo($"Rain on glass: no glass found on '{craft.name}'; no drops will show on it.");
                }
            }
            else
            {
                _loggedNoGlass = false;
                var names = new List<string>();
                foreach (var s in _surfaces) { names.Add(s.Name); }
                Plugin.Log.LogInfo($"Rain on glass: {_surfaces.Count} glass surface(s) on '{craft.name}' " +
                    $"({_triangles} triangles, {_totalArea:F1} m², glass render queue {_queueMin}–{_queueMax}): {string.Join(", ", names)}.");
            }
        }

        private Surface Build(MeshRenderer r, Mesh mesh, List<int> subs, long sig, int budget)
        {
            // Vertex data cannot be read from a non-readable mesh, so it gets no drops.
            if (!mesh.isReadable)
            {
                if (_unreadableLogged.Add(mesh.name))
                {
                    Plugin.Log.LogWarning($"Rain on glass: glass mesh '{mesh.name}' on '{r.name}' can't be read; no drops on it.");
                }
                return null;
            }
            var verts = mesh.vertices;
            var norms = mesh.normals;
            bool hasNorms = norms != null && norms.Length == verts.Length;
            // Positions are scaled into metres here; normals need the inverse scale to keep
            // pointing the right way.
            var lossy = r.transform.lossyScale;
            var invScale = new Vector3(SafeInv(lossy.x), SafeInv(lossy.y), SafeInv(lossy.z));

            var a = new List<Vector3>();
            var e0 = new List<Vector3>();
            var e1 = new List<Vector3>();
            var n = new List<Vector3>();
            var tri = new List<int>();
            var weld = new Dictionary<Vector3Int, int>();   // shared corners found by position
            Bounds bounds = default;
            bool any = false;

            foreach (var subIndex in subs)
            {
                var indices = mesh.GetTriangles(subIndex);
                for (int t = 0; t + 2 < indices.Length; t += 3)
                {
                    // Once the budget is reached, each remaining submesh stops at its first
                    // triangle.
                    if (a.Count >= budget) { break; }
                    int i0 = indices[t], i1 = indices[t + 1], i2 = indices[t + 2];
                    if (i0 >= verts.Length || i1 >= verts.Length || i2 >= verts.Length) { continue; }
                    var p0 = Vector3.Scale(verts[i0], lossy);
                    var p1 = Vector3.Scale(verts[i1], lossy);
                    var p2 = Vector3.Scale(verts[i2], lossy);
                    var cross = Vector3.Cross(p1 - p0, p2 - p0);
                    float length = cross.magnitude;
                    // The cross product's length is twice the area, so triangles under 1e-7 m² are
                    // left out.
                    if (length < 2e-7f) { continue; }                       // sliver with no plane worth standing on
                    var normal = cross / length;
                    if (hasNorms)
                    {
                        // The mesh normals only tell which side faces out.
                        var avg = Vector3.Scale(norms[i0] + norms[i1] + norms[i2], invScale);
                        if (Vector3.Dot(avg, normal) < 0f) { normal = -normal; }
                    }
                    a.Add(p0); e0.Add(p1 - p0); e1.Add(p2 - p0); n.Add(normal);
                    // Corners get ids by welded position, so triangles sharing an edge find each
                    // other even where the mesh splits vertices for UVs or normals.
                    tri.Add(Weld(weld, p0)); tri.Add(Weld(weld, p1)); tri.Add(Weld(weld, p2));
                    if (!any) { bounds = new Bounds(p0, Vector3.zero); any = true; }
                    bounds.Encapsulate(p0); bounds.Encapsulate(p1); bounds.Encapsulate(p2);
                }
            }

            int count = a.Count;
            if (count == 0) { return null; }
            var s = new Surface
            {
                Renderer = r, T = r.transform, Name = r.name,
                Signature = sig, Layer = r.gameObject.layer,
                Count = count,
                A = a.ToArray(), E0 = e0.ToArray(), E1 = e1.ToArray(), N = n.ToArray(),
                D00 = new float[count], D01 = new float[count], D11 = new float[count],
                Inv = new float[count], Cum = new float[count], Adj = new int[count * 3],
                Bounds = bounds,
            };
            float area = 0f;
            for (int i = 0; i < count; i++)
            {
                var e0v = s.E0[i]; var e1v = s.E1[i];
                float d00 = Vector3.Dot(e0v, e0v), d01 = Vector3.Dot(e0v, e1v), d11 = Vector3.Dot(e1v, e1v);
                float det = d00 * d11 - d01 * d01;
                s.D00[i] = d00; s.D01[i] = d01; s.D11[i] = d11;
                // A degenerate triangle gets 0, which gives Walk weights that never leave it.
                s.Inv[i] = Mathf.Abs(det) > 1e-14f ? 1f / det : 0f;
                area += 0.5f * Vector3.Cross(e0v, e1v).magnitude;
                // Running total: areas 0.2 and 0.3 give Cum [0.2, 0.5], so a random value up to
                // the area picks a triangle by its area.
                s.Cum[i] = area;
            }
            s.Area = area;
            // A shared edge found by its two welded ends, whichever way it
            // is wound; where more than two triangles share it, the one
            // facing most the same way is taken.
            for (int i = 0; i < s.Adj.Length; i++) { s.Adj[i] = -1; }
            var first = new Dictionary<long, int>();
            var shared = new Dictionary<long, List<int>>();
            for (int t = 0; t < count; t++)
            {
                for (int e = 0; e < 3; e++)
                {
                    int va = tri[t * 3 + e], vb = tri[t * 3 + (e + 1) % 3];
                    if (va == vb) { continue; }
                    // The two ids are packed low-first into one long, so both windings of an edge
                    // give the same key.
                    long key = va < vb ? ((long)va << 32) | (uint)vb : ((long)vb << 32) | (uint)va;
                    int edge = t * 3 + e;
                    // The first edge waits in first; a second makes a group, and any further ones
                    // join it.
                    if (shared.TryGetValue(key, out var group)) { group.Add(edge); }
                    else if (first.TryGetValue(key, out int earlier)) { shared[key] = new List<int> { earlier, edge }; }
                    else { first[key] = edge; }
                }
            }
            foreach (var group in shared.Values)
            {
                foreach (var own in group)
                {
                    int best = -1;
                    // Starting at -0.2 means a neighbour whose normal is about 101.5 degrees or
                    // more away is never linked, so a sharp fold counts as a pane edge. Edges met
                    // only once stay -1.
                    float bestDot = -0.2f;
                    foreach (var other in group)
                    {
                        if (other / 3 == own / 3) { continue; }
                        float d = Vector3.Dot(s.N[own / 3], s.N[other / 3]);
                        if (d > bestDot) { bestDot = d; best = other / 3; }
                    }
                    s.Adj[own] = best;
                }
            }
            return s;
        }

        /// <summary>
        /// A near-zero scale gives 0 instead of a huge factor.
        /// </summary>
        private static float SafeInv(float x) => Mathf.Abs(x) > 1e-6f ? 1f / x : 0f;

        private static int Weld(Dictionary<Vector3Int, int> weld, Vector3 p)
        {
            // Rounds to a 0.5 mm grid (2000 per metre); ids are handed out in order of first
            // sight. Two points either side of a grid line get different ids.
            var key = new Vector3Int(Mathf.RoundToInt(p.x * 2000f), Mathf.RoundToInt(p.y * 2000f), Mathf.RoundToInt(p.z * 2000f));
            if (!weld.TryGetValue(key, out int id))
            {
                id = weld.Count;
                weld[key] = id;
            }
            return id;
        }

        // Each surface's matrix today, its gravity and airflow directions
        // in it, and its distance from the camera: all cheap, and all
        // needed by the walking, spawning and drawing.
        private void UpdateFrames(Camera cam, Vector3 air)
        {
            // Sea level stays null if the query throws, and the under-water test is then skipped.
            float? seaLevel = null;
            try { seaLevel = GameWorld.Instance.FloatingOriginSeaLevel; }
            catch (Exception) { }
            var camPos = cam != null ? cam.transform.position : Vector3.zero;
            _totalArea = 0f;
            foreach (var s in _surfaces)
            {
                s.Live = s.Renderer != null && s.Renderer.enabled && s.Renderer.gameObject.activeInHierarchy;
                if (!s.Live) { continue; }
                s.T.GetPositionAndRotation(out var pos, out var rot);
                s.Rot = rot; s.InvRot = Quaternion.Inverse(rot);
                // Unit scale, since the lossy scale is already baked into the triangles.
                s.Matrix = Matrix4x4.TRS(pos, rot, Vector3.one);
                s.Down = s.InvRot * Vector3.down;
                // Holds the negated airflow vector, rotated into the surface frame like the
                // gravity direction above.
                s.Air = s.InvRot * -air;
                s.CamLocal = s.InvRot * (camPos - pos);
                s.CamDist = cam != null ? Mathf.Sqrt(s.Bounds.SqrDistance(s.CamLocal)) : 0f;
                // A surface whose middle is below sea level is under water.
                if (seaLevel.HasValue && s.Matrix.MultiplyPoint3x4(s.Bounds.center).y < seaLevel.Value) { s.Live = false; }
                // Only live glass counts, so hidden or submerged panes take no share of new drops.
                if (s.Live) { _totalArea += s.Area; }
            }
        }

        // Fresh drops where water lands: the rate is per square metre, so a
        // surface's share follows its area.
        private void Spawn(float dt, Camera cam, bool cockpit, Vector3 air, Vector3 craftVelocity)
        {
            float speed = air.magnitude;

            // Carries are dropped, so a dry spell does not release a burst later.
            if (_totalArea <= 0f || _wet <= 0.001f)
            {
                _spawnCarry = 0f;
                _mistCarry = 0f;
                return;
            }
            var camPos = cam != null ? cam.transform.position : Vector3.zero;
            bool nearCamera = cockpit && cam != null;
            if (_wet > 0.001f)
            {
                var wind = Vector3.zero;
                try { wind = World.Scene.WindManager.WindVelocity; }
                catch (Exception) { }
                // The way rain comes at the craft: falling, carried by the
                // wind, and met by the craft's own motion.
                var run = new Vector3(0f, -9f, 0f) + wind - craftVelocity;
                float runSpeed = run.magnitude;
                var runDir = runSpeed > 0.1f ? run / runSpeed : Vector3.down;
                // The faster the rain comes at the glass, the more of it lands.
                float fromRain = _wet * Plugin.RainDropAmount.Value * (8f + 0.9f * Mathf.Min(runSpeed, 200f));
                // Capped at 200 so one long frame cannot trigger a flood of tries; TrySpawn may
                // still reject any of them.
                _spawnCarry = Mathf.Min(_spawnCarry + fromRain * _totalArea * dt, 200f);
                while (_spawnCarry >= 1f)
                {
                    _spawnCarry -= 1f;
                    TrySpawn(runDir, nearCamera, camPos, Kind.Rain);
                }

                // Fine spray builds up from above 35 m/s of airflow.
                if (speed > 35f)
                {
                    // At 65 m/s the factor is 0.5, so 7.5 spray tries per square metre per second
                    // at full wetness and amount, carried up to 60.
                    _mistCarry = Mathf.Min(_mistCarry
                        + _wet * Plugin.RainDropAmount.Value * 15f * Mathf.Clamp01((speed - 35f) / 60f) * _totalArea * dt, 60f);
                    while (_mistCarry >= 1f)
                    {
                        _mistCarry -= 1f;
                        TrySpawn(runDir, nearCamera, camPos, Kind.Spray);
                    }
                }
                else
                {
                    _mistCarry = 0f;
                }
            }
            else
            {
                _spawnCarry = 0f;
                _mistCarry = 0f;
            }
        }

        private void TrySpawn(Vector3 relDir, bool nearCamera, Vector3 camPos, Kind kind)
        {
            // Picked by area so the rate per square metre is the same
            // whatever the pane is made of.
            float pick = Random.value * _totalArea;
            Surface s = null;
            int si = -1;
            for (int i = 0; i < _surfaces.Count; i++)
            {
                var c = _surfaces[i];
                if (!c.Live) { continue; }
                si = i; s = c;
                if (pick <= c.Area) { break; }
                pick -= c.Area;
            }
            if (s == null) { return; }

            // A miss returns the complement of the first larger total: with Cum [0.2, 0.5], 0.3
            // gives triangle 1. The clamp catches a value past the last total.
            int tri = Array.BinarySearch(s.Cum, Random.value * s.Area);
            if (tri < 0) { tri = ~tri; }
            tri = Mathf.Clamp(tri, 0, s.Count - 1);

            // Uniform over the triangle's area.
            float u = Mathf.Sqrt(Random.value), v = Random.value;
            var local = s.A[tri] + s.E0[tri] * (u * (1f - v)) + s.E1[tri] * (u * v);

            // Glass facing into the rain gets most of it.
            float spawnChance = Mathf.Max(Mathf.Clamp01(-Vector3.Dot(s.Rot * s.N[tri], relDir)), 0.03f);
            if (nearCamera)
            {
                // Close to the camera a drop covers much of the view, so
                // fewer are made there.
                float dist = Vector3.Distance(s.Matrix.MultiplyPoint3x4(local), camPos);
                // Within 3.5 m the chance falls with the square of distance: at 1 m it is about
                // 0.08 of its value.
                float onScreen = Mathf.Clamp01(dist / 3.5f);
                spawnChance *= onScreen * onScreen;
            }
            if (Random.value > spawnChance) { return; }

            float radius;
            if (kind == Kind.Spray) { radius = Random.Range(0.0005f, 0.0009f); }
            else
            {
                // Squaring the random value skews toward small drops; 8% of rain drops are big, 4
                // to 5.5 mm.
                radius = Mathf.Lerp(0.0012f, 0.0036f, Mathf.Pow(Random.value, 2f));
                if (Random.value < 0.08f) { radius = Random.Range(0.004f, 0.0055f); }
            }

            // A drop landing on another joins it at once.
            for (int i = 0; i < _count; i++)
            {
                ref var o = ref _drops[i];
                if (o.S != si || o.R <= 0f || o.Kind == Kind.Residue) { continue; }
                float reach = (o.R + radius) * 1.1f;
                if ((o.P - local).sqrMagnitude >= reach * reach) { continue; }
                o.R = Mathf.Min(Mathf.Pow(o.R * o.R * o.R + radius * radius * radius, 1f / 3f), 0.007f);
                if (o.Kind == Kind.Spray) { o.Kind = kind; }     // rain on spray is rain
                o.Merged |= o.R > 0.0012f;
                o.Life = Mathf.Max(o.Life, o.Age + 20f);
                _statsHits++;
                return;
            }

            int slot = _count;
            if (_count >= MaxDrops)
            {
                // Full: recycle a resting one so falling rain keeps coming.
                // Only a few probes, and it gives up if all are running, so
                // it cannot spin.
                slot = -1;
                // The chosen slot is overwritten whatever its kind, as long as it is not running.
                for (int t = 0; t < 4; t++)
                {
                    int k = Random.Range(0, MaxDrops);
                    if (!_drops[k].Running) { slot = k; break; }
                }
                if (slot < 0) { return; }
            }
            else { _count++; }

            _statsHits++;
            _drops[slot] = new Drop
            {
                S = si,
                Tri = tri,
                P = local,
                SegP = local,
                Vel = Vector3.zero, Dir = Vector3.zero,
                R = radius,
                Age = 0f,
                Life = kind == Kind.Spray ? Random.Range(3f, 7f) : Random.Range(50f, 120f),
                Seed = Random.Range(0f, 100f),
                Grip = Random.Range(0.7f, 1.4f),
                Running = false,
                Kind = kind,
            };
        }

        // Moves, thins and dries the drops, lays their trails and merges
        // those that touch. They dry only once the weather has cleared, faster
        // in a stronger airflow.
        private void Simulate(float dt, float airspeed)
        {
            // Drops dry only once wetness falls below 0.05; until then only running shrinks them.
            bool dry = _wet < 0.05f;
            // Radius lost per second: at 100 m/s, 3e-5 + 1.2e-4 = 1.5e-4 m/s, so a 2 mm drop dries
            // in about 13 s.
            float wear = 3e-5f + 1.2e-6f * airspeed;
            float grip = Plugin.DropGrip.Value;
            // Top running speed, from 0.12 m/s at rest to 0.57 m/s at 220 m/s airflow.
            float runCap = 0.12f + 0.45f * Mathf.Clamp01(airspeed / 220f);
            // How hard the airflow pushes a drop, growing with the root of the airspeed.
            float kAir = KAir * Mathf.Sqrt(Mathf.Max(airspeed, 0f));

            // The count is taken first, so beads shed this frame are not moved until the next one.
            int n = _count;
            for (int i = 0; i < n; i++)
            {
                ref var d = ref _drops[i];
                var s = _surfaces[d.S];
                // Drops on a hidden or submerged surface are emptied and removed below.
                if (!s.Live) { d.R = 0f; continue; }
                d.Age += dt;
                if (d.Kind == Kind.Residue) { if (dry) { d.R -= dt * wear; } if (d.R < 0.0002f) { d.R = 0f; } continue; }
                var normal = s.N[d.Tri];
                // Gravity and airflow, each along the glass.
                var gravity = s.Down * 9.81f;
                gravity -= normal * Vector3.Dot(gravity, normal);
                var windAlong = s.Air - normal * Vector3.Dot(s.Air, normal);
                // Radii under 0.4 mm are treated as 0.4 mm, which bounds the airflow push.
                float r = Mathf.Max(d.R, 0.0004f);
                var accel = gravity + windAlong * (kAir / r);   // the airflow pushes small drops harder
                float mag = accel.magnitude;
                // What the drop's grip holds against; bigger drops hold less.
                float yield = GripScale * 9.81f * grip * d.Grip * (0.003f / r) * (0.003f / r);
                float pull = mag / Mathf.Max(yield, 1e-4f);
                bool wasRunning = d.Running;
                // A drop starts at a pull above 1 but keeps running down to 0.6, so it does not
                // flicker between states.
                if (d.Running ? pull > 0.6f : pull > 1f)
                {
                    d.Running = true;
                    if (!wasRunning) { d.SegP = d.P; d.SegT = _now; }   // a new track begins where this drop starts
                    // Target speed grows with the excess over the running threshold: the 5 mm drop
                    // gets (9.81 - 5.30) * 0.015, about 0.068 m/s.
                    float run = Mathf.Min((mag - yield * 0.6f) * 0.015f, runCap);
                    var heading = accel / mag;
                    // A slow wander in heading, less for fast runners, so a
                    // run does not draw a straight line.
                    float angle = (Mathf.PerlinNoise(d.Seed, d.Age * 0.6f) - 0.5f)
                                   * 1.2f * (1f - Mathf.Clamp01(run / 0.4f)) * Mathf.Rad2Deg;
                    heading = Quaternion.AngleAxis(angle, normal) * heading;
                    d.Vel = Vector3.MoveTowards(d.Vel, heading * run, dt * (0.15f + run * 3f));
                }
                else
                {
                    d.Running = false;
                    if (wasRunning) { EndTrail(ref d); }   // it may start running again later; that is a new trail
                    // Between a pull of 0.45 and 1, a resting drop creeps up to 0.015 m/s without
                    // counting as running.
                    float drift = pull > 0.45f && mag > 1e-4f ? 0.015f * World.SmoothStep(0.45f, 1f, pull) : 0f;
                    var target = drift > 0f ? accel * (drift / mag) : Vector3.zero;
                    d.Vel = Vector3.MoveTowards(d.Vel, target, dt * (0.3f + d.Vel.magnitude * 3f));
                }

                float v = d.Vel.magnitude;
                if (v > 1e-5f)
                {
                    var prev = d.P;
                    int triBefore = d.Tri;
                    d.P += d.Vel * dt;
                    // Walk keeps the drop on the glass and follows it onto the neighbouring
                    // triangle.
                    if (!Walk(s, ref d))
                    {
                        // Off the pane: a slow or resting drop stays where it
                        // was, a fast runner is blown off.
                        if (v < 0.1f || !d.Running)
                        {
                            d.P = prev; d.Tri = triBefore; d.Vel = Vector3.zero;
                            if (d.Running) { EndTrail(ref d); }
                            d.Running = false;
                        }
                        else
                        {
                            d.P = prev; d.Tri = triBefore;
                            EndTrail(ref d);
                            d.R = 0f;
                            continue;
                        }
                    }
                    var currentNormal = s.N[d.Tri];
                    var along = d.Vel - currentNormal * Vector3.Dot(d.Vel, currentNormal);
                    if (along.sqrMagnitude > 1e-10f)
                    {
                        // Dir eases toward the travel direction at about 6 per second and is kept
                        // flat on the current triangle.
                        var heading = d.Dir.sqrMagnitude > 1e-6f ? d.Dir : along.normalized;
                        heading = Vector3.Lerp(heading, along.normalized, Mathf.Clamp01(dt * 6f));
                        heading -= currentNormal * Vector3.Dot(heading, currentNormal);
                        d.Dir = heading.sqrMagnitude > 1e-8f ? heading.normalized : along.normalized;
                    }
                    if (d.Running)
                    {
                        // A run thins the drop; clamped so a long run thins to
                        // a bead rather than to nothing.
                        d.R = Mathf.Max(0.0006f, d.R - dt * v * 0.0009f);
                        // A new trail piece every four radii, kept between 6 and 20 mm.
                        float step = Mathf.Clamp(d.R * 4f, 0.006f, 0.02f);
                        if ((d.P - d.SegP).sqrMagnitude >= step * step)
                        {
                            AddSegment(d.S, d.SegP, d.P, currentNormal,
                                d.R * (d.Kind == Kind.Spray ? 0.5f : 0.9f), d.SegT, _now);
                            d.SegP = d.P; d.SegT = _now;
                        }
                        d.Shed += v * dt;
                        // One bead every 15 mm of running.
                        if (d.Shed > 0.015f)
                        {
                            d.Shed = 0f;
                            Bead(d.S, d.Tri, d.P, d.R);
                        }
                    }
                }

                if (dry) { d.R -= dt * wear; if (d.R < 0.00022f) { d.R = 0f; } }
            }

            // Per surface where the self-check found it the same as the whole list.
            Lap(StMove);
            // Sorting comes after all moves and beads, since both loops below use the current
            // count and surfaces.
            SortBySurface(_surfaces.Count);
            Sweep(_pairsOk);
            Lap(StSweep);
            MergeResting(_pairsOk);
            Lap(StMerge);

            // Emptied drops and those past their fade-out go, walking down so each moved-in drop
            // was already checked.
            for (int i = _count - 1; i >= 0; i--)
            {
                ref var d = ref _drops[i];
                if (d.R <= 0f || d.Age > d.Life + 1.5f) { _drops[i] = _drops[--_count]; }
            }
            // Track stretches are dropped from the oldest once they have dried.
            while (_segCount > 0)
            {
                ref var oldest = ref _segs[(_segHead - _segCount + MaxSegments) % MaxSegments];
                if (oldest.W > 0f && _now - oldest.TB < 15f) { break; }
                _segCount--;
            }
            Lap(StMove);
        }

        // Follows the drop over triangle edges; false where it leaves the
        // pane or has not settled within a few steps.
        private static bool Walk(Surface s, ref Drop d)
        {
            // At most four edge crossings per step; more than that counts as leaving the pane.
            for (int step = 0; step < 4; step++)
            {
                int tri = d.Tri;
                var t = d.P - s.A[tri];
                float a = Vector3.Dot(t, s.E0[tri]);
                float b = Vector3.Dot(t, s.E1[tri]);
                // Barycentric weights: v for the corner at the end of E0, w for the end of E1, u
                // for A. Edge 0 lies opposite the E1 corner, so a negative w crosses it, and
                // likewise u for edge 1 and v for edge 2, matching Build's edge order.
                float v = (s.D11[tri] * a - s.D01[tri] * b) * s.Inv[tri];
                float w = (s.D00[tri] * b - s.D01[tri] * a) * s.Inv[tri];
                float u = 1f - v - w;
                int across = -1;
                // A slight tolerance keeps a drop on an edge from bouncing across it.
                float worst = -0.0001f;
                if (w < worst) { worst = w; across = 0; }
                if (u < worst) { worst = u; across = 1; }
                if (v < worst) { worst = v; across = 2; }
                if (across < 0)
                {
                    var n1 = s.N[tri];
                    // The position is pressed back onto the triangle's plane.
                    d.P -= n1 * Vector3.Dot(d.P - s.A[tri], n1);
                    return true;
                }
                int next = s.Adj[tri * 3 + across];
                if (next < 0) { return false; }            // a real edge of the pane
                d.Tri = next;
                var n = s.N[next];
                // Crossing onto a folded neighbour, position and velocity are turned onto its
                // plane and the speed kept; Dir is only flattened.
                d.P -= n * Vector3.Dot(d.P - s.A[next], n);
                float speed = d.Vel.magnitude;
                d.Vel -= n * Vector3.Dot(d.Vel, n);
                float m = d.Vel.magnitude;
                if (m > 1e-6f) { d.Vel *= speed / m; }
                d.Dir -= n * Vector3.Dot(d.Dir, n);
            }
            return false;
        }

        // Closes the current trail stretch at the drop; the next one starts here.
        private void EndTrail(ref Drop d)
        {
            // Only stretches longer than 1 mm are kept.
            if ((d.P - d.SegP).sqrMagnitude > 1e-6f)
            {
                var s = _surfaces[d.S];
                AddSegment(d.S, d.SegP, d.P, s.N[d.Tri],
                    d.R * (d.Kind == Kind.Spray ? 0.5f : 0.9f), d.SegT, _now);
            }
            d.SegP = d.P; d.SegT = _now;
        }

        private void AddSegment(int surface, Vector3 a, Vector3 b, Vector3 n, float width, float ta, float tb)
        {
            // When full, the head runs over the oldest slot and the count stays at its cap.
            _segs[_segHead] = new Segment { S = surface, A = a, B = b, N = n, W = width, TA = ta, TB = tb };
            _segHead = (_segHead + 1) % MaxSegments;
            if (_segCount < MaxSegments) { _segCount++; }
        }

        // A running drop leaves a small bead behind.
        private void Bead(int surface, int tri, Vector3 p, float parentRadius)
        {
            // The last 60 slots are kept free for rain and spray.
            if (_count >= MaxDrops - 60) { return; }
            // Age starts past the 0.08 s fade-in, so a bead shows at once; it goes after Life +
            // 1.4 s, 1.7 to 3.4 s after being shed.
            _drops[_count++] = new Drop
            {
                S = surface, Tri = tri, P = p, SegP = p,
                R = Mathf.Clamp(parentRadius * 0.2f, 0.0003f, 0.0008f),
                Life = Random.Range(0.3f, 2f), Seed = Random.Range(0f, 100f),
                Grip = 1f, Kind = Kind.Residue, Age = 0.1f,
            };
        }

        private bool CreateMaterials()
        {
            // If no material can be made, the atlas is given up too, and LateUpdate tries again
            // next frame.
            _atlas = GlassTextures.Atlas();
            _material = Fx.Transparent(_atlas, Color.white, false, false);
            if (_material == null)
            {
                Plugin.Log.LogWarning("Rain on glass: no usable transparent shader found.");
                Fx.Destroy(_atlas);
                _atlas = null;
                return false;
            }
            _material.name = "ExtremeWeather Rain On Glass";
            return true;
        }

        // What the drops are drawn with: sky and ground colours from the
        // scene's ambient light and fog, plus the sun.
        private void UpdateLook(float altitude)
        {
            // Scene light is floored at 0.16, so drops never go fully black.
            float scene = Mathf.Max(0.16f, Fx.LightLevel());
            var skyTint = new Color(0.8f, 0.86f, 0.94f);
            var groundTint = new Color(0.55f, 0.52f, 0.47f);
            float groundFactor = 0.38f;
            try
            {
                // The ambient probe's light from above and from below.
                RenderSettings.ambientProbe.Evaluate(_shDirs, _shOut);
                var above = _shOut[0];
                var below = _shOut[1];
                float aboveMax = Max3(above), belowMax = Max3(below);
                if (aboveMax > 0.001f)
                {
                    // Tints are pulled 60% toward the probe's own colours, scaled to a brightest
                    // channel of 1; the ground strength follows the below-to-above ratio, clamped
                    // to 0.18 to 0.7.
                    skyTint = Color.Lerp(skyTint, above / aboveMax, 0.6f);
                    if (belowMax > 0.0005f) { groundTint = Color.Lerp(groundTint, below / belowMax, 0.6f); groundFactor = Mathf.Clamp(belowMax / aboveMax, 0.18f, 0.7f); }
                }
                var fog = Shader.GetGlobalColor("_EnviroFogColor");
                float fogMax = Max3(fog);
                if (fogMax > 0.01f) { skyTint = Color.Lerp(skyTint, fog / fogMax, 0.3f); }
            }
            catch (Exception) { }
            skyTint = Hue(skyTint, 0.25f);
            groundTint = Hue(groundTint, 0.2f);

            _skyC = skyTint * (scene * 0.96f);
            _groundC = groundTint * (scene * groundFactor);
            // In cloud the ground colour moves toward the sky, up to 70%.
            _groundC = Color.Lerp(_groundC, _skyC * 0.8f, _cloud * 0.7f);
            _cabinC = _groundC * 0.3f + new Color(0.02f, 0.02f, 0.022f);
            _trailC = Color.Lerp(_groundC, _skyC, 0.6f);
            _sheenC = Color.Lerp(_skyC, new Color(scene, scene, scene), 0.5f);

            // The direction is to the sun, the light's forward the way it shines.
            _sunVis = 0f;
            try
            {
                var light = World.Scene?.Environment?.Light;
                if (light != null && light.isActiveAndEnabled && light.intensity > 0.05f)
                {
                    _sunDir = -light.transform.forward;
                    // The sun counts from just below the horizon, faded in by height up to 0.08,
                    // and is dimmed by cloud, by the sun being blocked at this altitude, and by
                    // scene light.
                    if (_sunDir.y > -0.03f)
                    {
                        var sun = light.color;
                        float m = Mathf.Max(Max3(sun), 0.01f);
                        _sunC = Color.Lerp(sun / m, Color.white, 0.4f);
                        _sunVis = Mathf.Clamp01(light.intensity)
                                  * World.SmoothStep(-0.03f, 0.08f, _sunDir.y)
                                  * (1f - 0.9f * _cloud)
                                  * (1f - CloudMoisture.SunBlocked(altitude))
                                  * Mathf.Clamp01(scene * 1.2f);
                    }
                }
            }
            catch (Exception) { _sunVis = 0f; }
        }

        private static float Max3(Color c) => Mathf.Max(c.r, Mathf.Max(c.g, c.b));

        // A colour scaled so its brightest channel is 1, keeping its
        // proportions, then partly greyed.
        private static Color Hue(Color c, float desaturate)
        {
            // Example: (0.5, 0.25, 0) scales to (1, 0.5, 0), grey 0.5, and a desaturation of 0.25
            // gives (0.875, 0.5, 0.125).
            float max = Mathf.Max(Max3(c), 0.0001f);
            c /= max;
            float grey = (c.r + c.g + c.b) / 3f;
            return Color.Lerp(c, new Color(grey, grey, grey), desaturate);
        }

        // Trails first, then each drop's body, then glints and sheens on
        // top, all into one mesh per surface.
        private void Draw(Camera cam, bool cockpit, float airspeed)
        {
            // In the cockpit the drops go just before the glass, from outside just after it.
            _material.renderQueue = cockpit ? Mathf.Max(2501, _queueMin - 1)
                                    : Mathf.Min(4999, _queueMax + 2);

            float scale = Plugin.DropSize.Value;
            float pixelsPerMetre = 900f;
            if (cam != null)
            {
                float vfov = Mathf.Clamp(cam.fieldOfView, 5f, 170f) * Mathf.Deg2Rad;
                // Screen pixels per metre at 1 m: 1080 pixels high at 60 degrees gives about 935.
                pixelsPerMetre = cam.pixelHeight / (2f * Mathf.Tan(vfov * 0.5f));
            }
            // Trails last longer the wetter the pane, and less in a strong airflow.
            float streakSecs = Mathf.Lerp(1.6f, 4.5f, _wet) / (1f + airspeed / 150f);
            foreach (var s in _surfaces) { s.Quads = 0; }
            for (int k = 0; k < _segCount; k++)
            {
                // Oldest first, so newer trail pieces draw over older ones.
                ref var g = ref _segs[(_segHead - _segCount + k + MaxSegments) % MaxSegments];
                if (g.W <= 0f || g.S < 0 || g.S >= _surfaces.Count) { continue; }
                var s = _surfaces[g.S];
                if (!s.Live) { continue; }
                float fadeA = TrailFade(_now - g.TA, streakSecs);
                float fadeB = TrailFade(_now - g.TB, streakSecs);
                if (fadeA + fadeB < 0.02f) { continue; }
                var along = g.B - g.A;
                float len = along.magnitude;
                if (len < 1e-5f) { continue; }
                along /= len;
                float dist = Mathf.Max(0.05f, (s.CamLocal - g.B).magnitude);
                float wApparent = g.W * scale;
                float pix = wApparent * pixelsPerMetre / dist;
                // A trail thinner than a pixel is drawn wider and fainter.
                float areaScale = 1f;
                if (pix < 0.8f)
                {
                    // A piece 0.2 pixels wide is drawn 4 times wider at a quarter of the alpha;
                    // growth stops at 5 times.
                    float grow = Mathf.Min(0.8f / Mathf.Max(pix, 0.02f), 5f);
                    wApparent *= grow;
                    areaScale = 1f / grow;
                }
                float fade = Mathf.Max(fadeA, fadeB) * areaScale;
                if (fade < 0.02f) { continue; }
                // Perpendicular to the trail within the glass, scaled to the drawn width.
                var across = Vector3.Cross(g.N, along) * wApparent;
                var lift = g.N * SegLift;
                Quad(s, g.A + lift, g.B + lift, across, CellStreak, Tint(_trailC, fadeA * 0.85f * areaScale), Tint(_trailC, fadeB * 0.85f * areaScale));
            }
            for (int k = 0; k < _count; k++)
            {
                // Cleared for every drop, so the glint pass sees 0 for any drop skipped below.
                _drawR[k] = 0f;
                ref var d = ref _drops[k];
                var s = _surfaces[d.S];
                if (!s.Live) { continue; }
                var normal = s.N[d.Tri];
                var view = s.CamLocal - d.P;
                float rawDist = view.magnitude;
                // Drops more than 80 m from the camera are not drawn.
                if (rawDist > 80f) { continue; }
                float dist = Mathf.Max(rawDist, 0.05f);
                // Whether the camera is on the side the glass faces.
                bool atCamera = Vector3.Dot(view, normal) > 0f;

                // Up along the glass; a pane lying flat takes any direction in it.
                var up = -(s.Down - normal * Vector3.Dot(s.Down, normal));
                up = up.sqrMagnitude > 0.0001f ? up.normalized : AnyTangent(normal);

                // Fades in over 0.08 s after landing and out over the 1.5 s after Life.
                float alive = Mathf.Clamp01(d.Age / 0.08f);
                float dyingAway = 1f - Mathf.Clamp01((d.Age - d.Life) / 1.5f);
                float aSeen = alive * dyingAway * (d.Kind == Kind.Residue ? 0.8f : d.Kind == Kind.Spray ? 0.75f : 1f);
                if (atCamera) { aSeen *= 0.85f; }

                // A fresh rain drop starts a little bigger, as it splashes.
                float fresh = d.Kind == Kind.Rain ? 1f + 0.5f * (1f - Mathf.Clamp01(d.Age / 0.12f)) : 1f;
                float seen = d.R * fresh * scale;
                float apparent = seen * pixelsPerMetre / dist;
                float sizeBoost = 1f;
                if (apparent < MinPixels)
                {
                    // Drawn bigger and fainter, up to a capped factor.
                    sizeBoost = Mathf.Min(MinPixels / Mathf.Max(apparent, 0.01f), 6f);
                    // A drop 0.7 pixels across is drawn twice as big at 2^-1.15, about 0.45, of
                    // its alpha; growth stops at 6 times.
                    aSeen *= Mathf.Pow(sizeBoost, -1.15f);
                }
                if (aSeen < 0.015f) { continue; }     // finished, or too faint to matter

                seen *= sizeBoost;
                _drawR[k] = seen;
                _drawA[k] = aSeen;
                _drawOutside[k] = atCamera;
                _drawUp[k] = up;

                float speed = d.Vel.magnitude;
                var heading = d.Dir.sqrMagnitude > 0.25f ? d.Dir : -up;
                var centre = d.P + normal * Lift;   // just off the pane
                if (d.Running && d.Kind != Kind.Residue)
                {
                    // The stretch since the last trail piece, so the trail reaches the drop.
                    var tail = d.P - d.SegP;
                    float tailLen = tail.magnitude;
                    if (tailLen > d.R * 0.5f)
                    {
                        var spread = Vector3.Cross(normal, tail / tailLen) * (d.R * 0.9f * scale * sizeBoost);
                        var edge = Tint(_trailC, 0.85f * Mathf.Min(1f, aSeen * sizeBoost));
                        Quad(s, d.SegP + normal * SegLift, d.P + normal * SegLift, spread, CellStreak, edge, edge);
                    }
                }

                int cell;
                Vector3 face;
                float back, front, wide;
                if (d.Running && speed > 0.015f && d.Kind != Kind.Residue)
                {
                    // A runner, stretched along its heading with speed.
                    cell = CellRunner;
                    face = heading;
                    float width = seen / GlassTextures.RunnerHeadR;
                    // Length is 0.85 to 1.2 times twice the width, the top reached at 0.3 m/s.
                    float length = 2f * width * (0.85f + 0.35f * Mathf.Clamp01(speed / 0.3f));
                    wide = width;
                    back = length * GlassTextures.RunnerHeadV;
                    front = length * (1f - GlassTextures.RunnerHeadV);
                }
                else if (d.Merged || d.R > 0.0024f)
                {
                    // A larger blob, its shape and mirroring picked by its seed.
                    cell = Frac(d.Seed * 0.5f) < 0.5f ? CellBlobA : CellBlobB;
                    face = up;
                    float width = seen / 0.75f;
                    wide = width * (0.9f + 0.25f * Frac(d.Seed * 3.7f));
                    if (Frac(d.Seed * 1.9f) < 0.5f) { wide = -wide; }
                    back = front = width * (0.92f + 0.16f * Frac(d.Seed * 7.3f));
                }
                else
                {
                    cell = CellRound;
                    face = up;
                    wide = seen / GlassTextures.RoundR;
                    back = front = wide;
                }

                var side = Vector3.Cross(normal, face) * wide;
                var from = centre - face * back;
                var to = centre + face * front;
                var camDir = -view / dist;
                _drawView[k] = camDir;
                _drawDist[k] = dist;
                // Share of the view that is sky: looking along the pane gives 0.5, looking up
                // raises it, kept within 0.15 to 0.9.
                float skyShare = Mathf.Clamp(0.5f + 0.9f * Vector3.Dot(camDir, -s.Down), 0.15f, 0.9f);
                float extent = Mathf.Max(Mathf.Max(back, front), Mathf.Abs(wide));
                // Each corner is coloured by its height along up, giving the body a top-to-bottom
                // shade.
                var c0 = BodyColour(from - side - centre, up, extent, atCamera, skyShare, aSeen);
                var c1 = BodyColour(to - side - centre, up, extent, atCamera, skyShare, aSeen);
                var c2 = BodyColour(to + side - centre, up, extent, atCamera, skyShare, aSeen);
                var c3 = BodyColour(from + side - centre, up, extent, atCamera, skyShare, aSeen);
                Quad(s, from, to, side, cell, c0, c1, c2, c3);
            }
            // Glints and sheens go on top of all the drop bodies.
            for (int k = 0; k < _count; k++)
            {
                float seen = _drawR[k];
                if (seen <= 0f) { continue; }
                ref var d = ref _drops[k];
                // Beads and drops under 0.6 mm get no highlights.
                if (d.Kind == Kind.Residue || d.R < 0.0006f) { continue; }
                var s = _surfaces[d.S];
                var normal = s.N[d.Tri];
                float dist = _drawDist[k];
                var toCamera = -_drawView[k];
                var up = _drawUp[k];
                var highlight = d.P + normal * 0.0043f;
                float aSeen = _drawA[k];
                // One screen pixel at the drop's distance, in metres; a glint is never under 1.2
                // pixels across.
                float pixel = dist / pixelsPerMetre;
                if (_sunVis > 0.01f)
                {
                    var sunLocal = s.InvRot * _sunDir;
                    float sun = 0f;
                    Vector3 sunShift = Vector3.zero;
                    if (_drawOutside[k])
                    {
                        // Reflected off the front of the drop.
                        var halfway = (sunLocal + toCamera).normalized;
                        float ratio = Vector3.Dot(halfway, normal);
                        if (ratio > 0.34f)
                        {
                            sun = _sunVis * 0.95f * World.SmoothStep(0.34f, 0.55f, ratio);
                            sunShift = (halfway - normal * ratio) * (seen * 0.9f / 0.94f);
                        }
                    }
                    else
                    {
                        // Seen through the drop, looking towards the sun.
                        float ratio = Vector3.Dot(-toCamera, sunLocal);
                        if (ratio > 0f)
                        {
                            // The sixth power gives a tight bright spot looking straight at the
                            // sun, the square a wider glow.
                            sun = _sunVis * (Mathf.Pow(ratio, 6f) * 0.9f + ratio * ratio * 0.2f);
                            var flat = sunLocal - normal * Vector3.Dot(sunLocal, normal);
                            sunShift = (flat.sqrMagnitude > 1e-6f ? flat.normalized : up) * (seen * 0.35f);
                        }
                    }
                    float glintAlpha = sun * Mathf.Min(1f, aSeen * 1.6f);
                    if (glintAlpha > 0.03f)
                    {
                        float half = Mathf.Max(seen * 0.5f, pixel * 1.2f);
                        var across = Vector3.Cross(normal, up) * half;
                        Quad(s, highlight + sunShift - up * half, highlight + sunShift + up * half, across, CellGlint, Tint(_sunC, glintAlpha), Tint(_sunC, glintAlpha));
                    }
                }
                // A broad soft highlight in the upper part of the drop.
                if (d.R >= 0.0011f)
                {
                    float sheen = Mathf.Max(seen * 0.34f, pixel);
                    var across = Vector3.Cross(normal, up);
                    var p = highlight + up * (seen * 0.42f) - across * (seen * 0.16f);
                    var c = Tint(_sheenC, 0.55f * aSeen);
                    Quad(s, p - up * sheen, p + up * sheen, across * sheen, CellSheen, c, c);
                }
            }
            Lap(StBuild);

            Fx.SetColor(_material, Color.white);
            foreach (var s in _surfaces)
            {
                if (!s.Live || s.Quads == 0) { continue; }
                if (s.Mesh == null)
                {
                    s.Mesh = new Mesh { name = "ExtremeWeather Raindrops " + s.Name };
                    s.Mesh.MarkDynamic();
                }
                var mesh = s.Mesh;
                var b = s.Bounds;
                // Expanded 0.5 m so drops off the glass are not culled.
                b.Expand(0.5f);       // drops stand off the glass
                // The first surface with quads to draw runs the one-time upload check.
                if (!_uploadChecked) { CheckUpload(s, b); }
                if (_uploadOk) { Upload(s, b); } else { UploadPlain(s, mesh, b); }
                // Each surface's mesh is drawn in its renderer's layer with the surface's own
                // matrix, without shadows or light probes.
                Graphics.DrawMesh(mesh, s.Matrix, _material, s.Layer, null, 0, null,
                    ShadowCastingMode.Off, false, null, LightProbeUsage.Off);
            }
            Lap(StUpload);
        }

        // The quads go straight into the mesh's vertex buffer; the index
        // buffer is only set up again when the vertex array has grown.
        private static void Upload(Surface s, Bounds b)
        {
            Mesh mesh = s.Mesh;
            // Only when Quad has grown the vertex array: the buffers are sized to it, and the
            // shared quad indices are copied in for that many quads.
            if (s.Capacity < s.Verts.Length)
            {
                s.Capacity = s.Verts.Length;
                int indexCount = s.Capacity / 4 * 6;
                mesh.SetVertexBufferParams(s.Capacity, Layout);
                mesh.SetIndexBufferParams(indexCount, IndexFormat.UInt16);
                mesh.SetIndexBufferData(QuadIndices(), 0, 0, indexCount, Quiet);
                mesh.subMeshCount = 1;
            }
            // Only this frame's quads are copied, and the submesh below limits drawing to them, so
            // stale vertices past them are never drawn.
            mesh.SetVertexBufferData(s.Verts, 0, 0, s.Quads * 4, 0, Quiet);
            mesh.SetSubMesh(0, new SubMeshDescriptor(0, s.Quads * 6, MeshTopology.Triangles)
            {
                bounds = b,
                firstVertex = 0,
                vertexCount = s.Quads * 4,
            }, Quiet);
            mesh.bounds = b;
        }

        // The vertex layout matching Vert.
        private static readonly VertexAttributeDescriptor[] Layout =
        {
            new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0),
            new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4, 0),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, 0),
        };

        private static ushort[] QuadIndices()
        {
            // Built once and shared; the largest vertex index is 28799, which fits a ushort.
            if (_quadIndices != null) { return _quadIndices; }
            var tri = new ushort[MaxQuads * 6];
            for (int i = 0; i < MaxQuads; i++)
            {
                int v = i * 4;
                tri[i * 6] = (ushort)v; tri[i * 6 + 1] = (ushort)(v + 1); tri[i * 6 + 2] = (ushort)(v + 2);
                tri[i * 6 + 3] = (ushort)v; tri[i * 6 + 4] = (ushort)(v + 2); tri[i * 6 + 5] = (ushort)(v + 3);
            }
            return _quadIndices = tri;
        }

        // Fades out over tau seconds, quicker at first.
        private static float TrailFade(float age, float tau)
        {
            // Falls as the 1.5 power of the time left: at half of tau it is 0.5^1.5, about 0.35.
            float a = Mathf.Clamp01(1f - age / Mathf.Max(tau, 0.1f));
            return a * Mathf.Sqrt(a);
        }

        // A drop's colour at a point of it: from the side the glass faces,
        // cabin below and sky above; from the other side, sky and ground
        // split by how much sky the view takes in.
        private Color32 BodyColour(Vector3 offset, Vector3 up, float halfSize, bool outside, float skyShare, float alpha)
        {
            // 0 at the bottom and 1 at the top of the drop, with 20% slack so corners do not reach
            // the ends.
            float t = Mathf.Clamp01(0.5f + 0.5f * Vector3.Dot(offset, up) / Mathf.Max(halfSize * 1.2f, 1e-6f));
            var c = outside ? Color.Lerp(_cabinC, _skyC * 0.9f, World.SmoothStep(0.25f, 0.75f, t))
                            : Color.Lerp(_skyC, _groundC, World.SmoothStep(skyShare - 0.3f, skyShare + 0.3f, t));
            return Tint(c, alpha);
        }

        /// <summary>
        /// Channels are clamped to 0..1, then scaled to bytes and truncated.
        /// </summary>
        private static Color32 Tint(Color c, float alpha)
            => new Color32((byte)(255f * Mathf.Clamp01(c.r)), (byte)(255f * Mathf.Clamp01(c.g)),
                           (byte)(255f * Mathf.Clamp01(c.b)), (byte)(255f * Mathf.Clamp01(alpha)));

        private static float Frac(float x) => x - Mathf.Floor(x);

        /// <summary>
        /// Any unit direction in the plane; up is swapped for right when the normal is nearly
        /// vertical.
        /// </summary>
        private static Vector3 AnyTangent(Vector3 n)
            => Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;

        /// <summary>
        /// The from corners take the first colour and the to corners the second.
        /// </summary>
        private static void Quad(Surface s, Vector3 from, Vector3 to, Vector3 side, int cell, Color32 cFrom, Color32 cTo)
            => Quad(s, from, to, side, cell, cFrom, cTo, cTo, cFrom);

        // Corners in order: from-side, to-side, to+side, from+side.
        private static void Quad(Surface s, Vector3 from, Vector3 to, Vector3 side, int cell,
                                 Color32 c0, Color32 c1, Color32 c2, Color32 c3)
        {
            // Each cell's u range and the v range are inset by 1/32, so texels from a neighbouring
            // cell are not sampled.
            float u0 = (cell + 0.5f / 16) / GlassTextures.Cells, u1 = (cell + 1 - 0.5f / 16) / GlassTextures.Cells;
            int b = s.Quads * 4;
            // The array doubles, at most to MaxQuads * 4 vertices; past MaxQuads a quad is
            // silently left out.
            if (b + 4 > s.Verts.Length)
            {
                if (s.Quads >= MaxQuads) { return; }
                Array.Resize(ref s.Verts, Mathf.Min(s.Verts.Length * 2, MaxQuads * 4));
            }
            s.Quads++;
            var v = s.Verts;
            v[b].P = from - side; v[b + 1].P = to - side; v[b + 2].P = to + side; v[b + 3].P = from + side;
            v[b].UV = new Vector2(u0, 0.5f / 16); v[b + 1].UV = new Vector2(u0, 1 - 0.5f / 16);
            v[b + 2].UV = new Vector2(u1, 1 - 0.5f / 16); v[b + 3].UV = new Vector2(u1, 0.5f / 16);
            v[b].C = c0; v[b + 1].C = c1; v[b + 2].C = c2; v[b + 3].C = c3;
        }

        private void Clear()
        {
            // Material, atlas and the material cache are kept; a cleared _scanned forces a scan on
            // the next run, while _now runs on.
            foreach (var s in _surfaces) { Fx.Destroy(s.Mesh); }
            _surfaces.Clear();
            _count = 0; _segCount = 0; _segHead = 0;
            _craft = null; _signature = 0; _scanned = false; _scanTimer = 0f;
            _wet = 0f; _rain = 0f; _cloud = 0f; _spawnCarry = 0f; _mistCarry = 0f;
            _covered = false; _totalArea = 0f; _triangles = 0;
            _loggedNoGlass = false;
        }

        public void Shutdown()
        {
            // Sound goes silent before everything is cleared, and the material and atlas are
            // released too.
            SoundLevel = 0f; MistShare = 0f;
            Clear();
            _materialKinds.Clear();
            Fx.Destroy(_material);
            Fx.Destroy(_atlas);
            _material = null;
            _atlas = null;
        }
    }
}
