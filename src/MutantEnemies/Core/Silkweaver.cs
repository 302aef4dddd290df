/*
 * Procedurally builds silk meshes (a radial web, and a cocoon shell wrapped in twisted bands) and
 * wavy line-rendered strands. It also moves a flying silk bolt along a straight path and sweeps it
 * for hits, and runs networked webs that the host plants. Plant runs only on the host and spawns a
 * network prefab whose instantiation data (id string, owner view id, birth time) each client
 * checks in OnPhotonInstantiate before Bind builds the mesh. Once armed, a web is scanned by the
 * host every 0.09 s for its owner and for players on it, and touch or tear events are broadcast by
 * RPC. A static Live list shared by all webs drives spacing, per-owner limits and nearest-web
 * lookups.
 */
using System.Collections.Generic;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Random = UnityEngine.Random;
namespace Lorrato.MutantEnemies.Core
{
    internal static class SilkArt
    {
        /// <summary>
        /// Collects vertices and triangle indices from several tubes and caps into one mesh.
        /// Indices passed to Join and Cap are absolute positions in Vertices, so callers must know
        /// where each ring starts.
        /// </summary>
        private sealed class Surface
        {
            internal readonly List<Vector3> Vertices = new List<Vector3>();
            private readonly List<int> _triangles = new List<int>();
            /// <summary>
            /// Sweeps a five-sided tube along the polyline. Each point gets a frame from a
            /// central-difference tangent: side is perpendicular to the tangent and world up, and
            /// upper is perpendicular to both. Five ring vertices are placed around the point, and
            /// every ring after the first is stitched to the one before it. A single point gives a
            /// ring with no triangles.
            /// </summary>
            internal void Thread(Vector3[] points, float radius)
            {
                int start = Vertices.Count;
                for (int p = 0; p < points.Length; p++)
                {
                    // The indices are clamped at both ends, so the first point uses points[1] -
                    // points[0] and the last uses a one-sided difference too.
                    Vector3 tangent = points[Mathf.Min(p + 1, points.Length - 1)] - points[Mathf.Max(0, p - 1)];
                    // Repeated consecutive points give a near-zero tangent, so world right is used
                    // instead.
                    if (tangent.sqrMagnitude < 0.000001f) tangent = Vector3.right;
                    Vector3 side = Vector3.Cross(tangent, Vector3.up).normalized;
                    // A vertical tangent has a zero cross product with up, so side falls back to
                    // world right.
                    if (side.sqrMagnitude < .01f) side = Vector3.right;
                    Vector3 upper = Vector3.Cross(side, tangent).normalized;
                    for (int side_index = 0; side_index < 5; side_index++)
                    {
                        float angle = side_index / 5f * Mathf.PI * 2f;
                        Vertices.Add(points[p] + radius * (side * Mathf.Cos(angle) + upper * Mathf.Sin(angle)));
                    }
                    // Ring p begins at start + p*5, so p = 2 stitches vertices start+5..9 to
                    // start+10..14.
                    if (p > 0) Join(start + (p - 1) * 5, start + p * 5, 5);
                }
            }
            /// <summary>
            /// Two triangles per side connect ring a to ring b, and the modulo wraps the last side
            /// back to index 0.
            /// </summary>
            internal void Join(int a, int b, int sides)
            {
                for (int side = 0; side < sides; side++)
                {
                    int next = (side + 1) % sides;
                    _triangles.Add(a + side); _triangles.Add(b + side); _triangles.Add(b + next);
                    _triangles.Add(a + side); _triangles.Add(b + next); _triangles.Add(a + next);
                }
            }
            /// <summary>
            /// Adds a tip vertex and fans one triangle from it to each ring edge. invert swaps the
            /// winding so the bottom cap and the top cap face outward in opposite directions.
            /// </summary>
            internal void Cap(int ring, int sides, Vector3 tip, bool invert)
            {
                int topIndex = Vertices.Count; Vertices.Add(tip);
                for (int side = 0; side < sides; side++)
                {
                    int next = (side + 1) % sides;
                    _triangles.Add(topIndex); _triangles.Add(ring + (invert ? side : next)); _triangles.Add(ring + (invert ? next : side));
                }
            }
            /// <summary>
            /// Each call creates a new Mesh from the accumulated data. The caller owns it and must
            /// destroy it.
            /// </summary>
            internal Mesh Mesh(string name)
            {
                Mesh mesh = new Mesh { name = name }; mesh.SetVertices(Vertices); mesh.SetTriangles(_triangles, 0);
                mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
            }
        }
        /// <summary>
        /// Materials are created lazily and cached. _trace is the line material shared by every
        /// strand.
        /// </summary>
        private static Material _fibre, _shell, _trace;
        /// <summary>
        /// Unity's overloaded null check also treats a destroyed material as missing, so it is
        /// rebuilt on demand.
        /// </summary>
        private static Material Fibre => _fibre != null ? _fibre : _fibre = Material("Ivory silk", new Color(.91f, .87f, .75f), .22f);
        private static Material Shell => _shell != null ? _shell : _shell = Material("Layered cocoon silk", new Color(.64f, .59f, .49f), .12f);
        /// <summary>
        /// Shared cocoon meshes are built once and flagged HideAndDontSave, so every cocoon reuses
        /// them.
        /// </summary>
        private static Mesh _husk, _bindings;
        /// <summary>
        /// Creates materials and cocoon meshes ahead of use. It does nothing if neither standard
        /// shader exists, and the same objects are then created lazily on first use.
        /// </summary>
        internal static void Prewarm()
        {
            if (Shader.Find("Standard") == null && Shader.Find("Semiwork/Standard") == null) return;
            _ = Fibre; _ = Shell; EnsureCocoonMeshes();
            // The pattern match skips creation when neither Sprites/Default nor Unlit/Color is
            // found.
            if (_trace == null && (Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color")) is Shader trace)
                _trace = new Material(trace) { name = "Silk filaments", hideFlags = HideFlags.HideAndDontSave };
        }
        /// <summary>
        /// Emission is the base colour scaled by the factor. Fibre's 0.22 gives roughly (0.20,
        /// 0.19, 0.165).
        /// </summary>
        private static Material Material(string name, Color color, float emission)
        {
            Material material = new Material(Shader.Find("Standard") ?? Shader.Find("Semiwork/Standard"))
            { name = name, color = color, hideFlags = HideFlags.HideAndDontSave };
            material.SetFloat("_Glossiness", .34f); material.SetColor("_EmissionColor", color * emission); material.EnableKeyword("_EMISSION");
            return material;
        }
        /// <summary>
        /// Builds 11 spokes from a point 0.065 above the owner, then 4 closed rings across them.
        /// Vertices are stored in the owner's local space, so the mesh follows the owner transform.
        /// The mesh is output so the caller can destroy it later.
        /// </summary>
        internal static Transform Web(Transform owner, float radius, out Mesh generated)
        {
            const int threads = 11; const int rings = 4;
            Vector3[] root = new Vector3[threads]; Surface surface = new Surface();
            Vector3 center = owner.position + Vector3.up * .065f;
            for (int thread = 0; thread < threads; thread++)
            {
                // Spokes are spaced 2π/11 (about 0.571 rad) apart, plus a sine jitter of at most
                // ±0.095 rad that depends only on the thread index, with no Random.
                float angle = thread * Mathf.PI * 2f / threads + Mathf.Sin(thread * 8.11f) * .095f;
                Vector3 direction = owner.rotation * new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                // Spoke length ranges from 0.77 to 0.99 of radius (0.88 ± 0.11).
                float length = radius * (.88f + Mathf.Cos(thread * 4.245f) * .11f);
                Vector3 point = World.Reach(center, direction, length, owner);
                // The endpoint is snapped to 0.05 above the floor only when that floor lies within
                // 0.38 of the centre height.
                if (DeathlightRoute.Floor(point, owner, out Vector3 floor) && Mathf.Abs(floor.y - center.y) < .38f)
                    point.y = floor.y + .05f;
                root[thread] = owner.InverseTransformPoint(point);
                Vector3 localCenter = owner.InverseTransformPoint(center);
                // Each spoke is a three-point polyline: the centre, a midpoint sagging 0.018 down,
                // and the endpoint.
                surface.Thread(new[] { localCenter, Vector3.Lerp(localCenter, root[thread], .52f) - Vector3.up * .018f, root[thread] }, .019f);
            }
            for (int ring = 1; ring <= rings; ring++)
            {
                Vector3[] curve = new Vector3[threads * 2 + 1];
                for (int thread = 0; thread < threads; thread++)
                    curve[thread * 2] = root[thread] * (.19f * ring + Mathf.Sin(thread * 2.76f + ring) * .026f) + Vector3.up * .038f;
                for (int thread = 0; thread < threads; thread++)
                {
                    // The precedence is ((thread+1)%threads)*2, so the last spoke pairs with
                    // curve[0]. The in-between point is pulled 6% toward the centre and 0.013
                    // lower, which scallops each span.
                    Vector3 median = (curve[thread * 2] + curve[(thread + 1) % threads * 2]) * .5f;
                    curve[thread * 2 + 1] = new Vector3(median.x * .94f, median.y - .013f, median.z * .94f);
                }
                // Repeating the first point closes the loop. Ring thickness grows from 0.013 to
                // 0.016.
                curve[curve.Length - 1] = curve[0]; surface.Thread(curve, .012f + ring * .001f);
            }
            generated = surface.Mesh("Silkweaver radial web");
            return Part(owner, "Hand-spun radial web", generated, Fibre);
        }
        /// <summary>
        /// Builds the husk and three helical bands at most once each.
        /// </summary>
        private static void EnsureCocoonMeshes()
        {
            if (_husk == null) { _husk = Husk(); _husk.hideFlags = HideFlags.HideAndDontSave; }
            if (_bindings != null) return;
            Surface surface = new Surface();
            for (int band = 0; band < 3; band++)
            {
                Vector3[] curve = new Vector3[77];
                for (int i = 0; i < curve.Length; i++)
                {
                    float t = i / (curve.Length - 1f);
                    float y = Mathf.Lerp(-.9f, .92f, t) + .044f * Mathf.Sin(t * 13.6f + band * 1.6f);
                    // The bands start 2.09 rad (about 120°) apart, and band 1 winds the opposite
                    // way. t·18.75 gives close to three turns over the length.
                    float angle = band * 2.09f + (band == 1 ? -1 : 1) * (t * 18.75f + .4f * Mathf.Sin(t * 11f));
                    // Scale 1.03 puts the bands just outside the husk, which is built at 0.98.
                    curve[i] = HuskPoint(y, angle, 1.03f);
                }
                surface.Thread(curve, band == 1 ? .053f : .073f);
            }
            _bindings = surface.Mesh("Twisted ivory bands"); _bindings.hideFlags = HideFlags.HideAndDontSave;
        }
        /// <summary>
        /// The child holds shared meshes, so destroying it leaves _husk and _bindings intact.
        /// </summary>
        internal static Transform Cocoon(Transform owner)
        {
            Transform result = new GameObject("Silkweaver cocoon model").transform; result.SetParent(owner, false);
            EnsureCocoonMeshes();
            Part(result, "Layered cocoon shell", _husk, Shell); Part(result, "Overlapping white ties", _bindings, Fibre);
            return result;
        }
        /// <summary>
        /// The profile radius is (1 − y²)^0.54, floored at 0.022 near the poles, times a
        /// sine/cosine wobble of up to about ±11%. For example, y = 0.9 gives 0.19^0.54 ≈ 0.41.
        /// </summary>
        private static Vector3 HuskPoint(float y, float angle, float scale)
        {
            float flat = Mathf.Pow(Mathf.Max(.022f, 1f - y * y), .54f);
            float irregular = 1f + Mathf.Sin(angle * 3f + y * 7f) * .075f + Mathf.Cos(angle * 5f - y * 11f) * .039f;
            return new Vector3(Mathf.Cos(angle) * flat * irregular * scale, y, Mathf.Sin(angle) * flat * irregular * scale);
        }
        private static Mesh Husk()
        {
            // There are 13 rings of 13 vertices from y = −1 to 1, and ring i starts at i·13. Tips
            // at ±1.01 cap both ends.
            const int sides = 13, rings = 12; Surface surface = new Surface();
            for (int ring = 0; ring <= rings; ring++)
            { float y = Mathf.Lerp(-1, 1, ring / (float)rings); for (int side = 0; side < sides; side++) surface.Vertices.Add(HuskPoint(y, Mathf.PI * 2 * side / sides, .98f)); if (ring > 0) surface.Join((ring - 1) * sides, ring * sides, sides); }
            surface.Cap(0, sides, Vector3.down * 1.01f, true); surface.Cap(rings * sides, sides, Vector3.up * 1.01f, false);
            return surface.Mesh("Low-poly silk shell");
        }
        /// <summary>
        /// The LineRenderer has 13 positions and tapers to 64% width at its end. It creates _trace
        /// itself if Prewarm did not.
        /// </summary>
        internal static LineRenderer Strand(Transform owner, string name, float width)
        {
            Transform holder = new GameObject(name).transform; holder.SetParent(owner, false);
            LineRenderer line = holder.gameObject.AddComponent<LineRenderer>();
            if (_trace == null) _trace = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color")) { name = "Silk filaments", hideFlags = HideFlags.HideAndDontSave };
            line.sharedMaterial = _trace; line.positionCount = 13; line.startWidth = width; line.endWidth = width * .64f; line.numCapVertices = 2;
            line.startColor = new Color(.94f, .88f, .75f, .95f); line.endColor = new Color(1, .98f, .91f, .85f); line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return line;
        }
        /// <summary>
        /// Points are spaced evenly from → to and offset by a sin(πt) envelope, so the ends stay
        /// fixed. At t = 0.5 the strand sags by the full slack, with a sideways wave that shifts as
        /// age grows.
        /// </summary>
        internal static void Draw(LineRenderer line, Vector3 from, Vector3 to, float age, float slack)
        {
            Vector3 side = Vector3.Cross(Vector3.up, (to - from).normalized); if (side.sqrMagnitude < .01f) side = Vector3.right;
            for (int p = 0; p < line.positionCount; p++)
            {
                float t = p / (line.positionCount - 1f), arc = Mathf.Sin(t * Mathf.PI);
                line.SetPosition(p, Vector3.Lerp(from, to, t) + arc * slack * (side * Mathf.Sin(t * 8.4f - age * 15f) * .5f - Vector3.up));
            }
        }
        /// <summary>
        /// The mesh and material are shared rather than copied, and shadows are turned off.
        /// </summary>
        internal static Transform Part(Transform owner, string name, Mesh mesh, Material material)
        {
            Transform result = new GameObject(name).transform; result.SetParent(owner, false); result.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer renderer = result.gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; return result;
        }
    }

    /// <summary>
    /// Moves a cocoon along a fixed ray at 17 units/s for at most 15.5 units, trailing two strands.
    /// Callers use Pose for visuals, Trace for hits and Remove to destroy it.
    /// </summary>
    internal sealed class SilkBolt
    {
        internal const float Range = 15.5f, Speed = 17f;
        private readonly Transform _root, _bundle; private readonly LineRenderer _upper, _lower;
        private readonly Vector3 _origin, _direction; private readonly double _start; private float _scanned;
        internal int Id { get; }
        /// <summary>
        /// The bolt reaches full range after 15.5 / 17 ≈ 0.912 s, and lingers 0.13 s more.
        /// </summary>
        internal double Expires => _start + .9117647f + .13;
        internal SilkBolt(Transform owner, int id, Vector3 origin, Vector3 direction, double start)
        {
            Id = id; _origin = origin; _direction = direction; _start = start;
            // Parenting keeps world position because origin and direction are in world space.
            _root = new GameObject("Silkweaver airborne silk").transform; _root.SetParent(owner, true);
            _bundle = SilkArt.Cocoon(_root); _bundle.localScale = new Vector3(.13f, .19f, .13f);
            _upper = SilkArt.Strand(_root, "Main silk filament", .085f); _lower = SilkArt.Strand(_root, "Loose silk filament", .034f);
            Pose(start);
        }
        /// <summary>
        /// For example, 0.5 s gives 8.5 units, and anything past about 0.912 s stays at 15.5.
        /// </summary>
        private float Distance(double now) => Mathf.Clamp((float)(now - _start) * Speed, 0, Range);
        internal void Pose(double now)
        {
            float distance = Distance(now); float age = (float)(now - _start);
            Vector3 point = _origin + _direction * distance;
            // The cocoon's up axis follows the flight direction while it spins 700° per second.
            _bundle.SetPositionAndRotation(point, Quaternion.FromToRotation(Vector3.up, _direction) * Quaternion.Euler(0, age * 700, 0));
            // The strands trail 2.25 and 2.95 units behind the cocoon, clamped at the origin early
            // in flight.
            SilkArt.Draw(_upper, _origin + _direction * Mathf.Max(0, distance - 2.25f), point, age, .09f);
            SilkArt.Draw(_lower, _origin + _direction * Mathf.Max(0, distance - 2.95f), point, age + .3f, .17f);
        }
        /// <summary>
        /// Sweeps only the stretch covered since the previous call, starting 0.065 units back so
        /// segments overlap. Once the bolt stops advancing, it returns false without testing.
        /// </summary>
        internal bool Trace(double now, Transform owner, out ClownContact hit)
        {
            hit = default; float distance = Distance(now); if (distance <= _scanned) return false;
            Vector3 from = _origin + _direction * Mathf.Max(0, _scanned - .065f); _scanned = distance;
            return ClownPhysics.Trace(from, _origin + _direction * distance, .135f, owner, false, out hit);
        }
        /// <summary>
        /// Destroying the root also removes the cocoon and strand children.
        /// </summary>
        internal void Remove() => Object.Destroy(_root.gameObject);
    }
    internal static class SilkFixtures
    {
        private static Transform _holder;
        /// <summary>
        /// The template lives under an inactive DontDestroyOnLoad holder, so its components' Awake
        /// does not run and it never joins Live. If REPOLib registration returns null, the template
        /// is destroyed.
        /// </summary>
        internal static PrefabRef Register<T>(string id) where T : MonoBehaviour
        {
            if (_holder == null) { GameObject holder = new GameObject("Silkweaver prefab templates"); holder.SetActive(false); Object.DontDestroyOnLoad(holder); _holder = holder.transform; }
            GameObject template = new GameObject(id); template.transform.SetParent(_holder, false);
            template.AddComponent<PhotonView>();
            template.AddComponent<T>();
            PrefabRef prefab = NetworkPrefabs.RegisterNetworkPrefab(id, template);
            if (prefab == null) Object.Destroy(template);
            return prefab;
        }
    }
    public sealed class SilkWeb : MonoBehaviour, IPunInstantiateMagicCallback
    {
        /// <summary>
        /// Limit caps intact webs per owner. Radius sets both the mesh spread and the OnWeb reach.
        /// </summary>
        internal const string PrefabId = "lorrato.silkweaver.web.v2"; internal const int Limit = 4; internal const float Radius = 1.62f;
        internal const float ArmSeconds = .72f;
        /// <summary>
        /// Live holds every awakened instance, and OnDestroy removes it. All queries skip unbound
        /// entries.
        /// </summary>
        private static PrefabRef _prefab; private static readonly List<SilkWeb> Live = new List<SilkWeb>();
        /// <summary>
        /// _cooldown is host-side and holds the next allowed touch time per player.
        /// </summary>
        private readonly Dictionary<int, double> _cooldown = new Dictionary<int, double>();
        /// <summary>
        /// _received holds the last accepted touch stamp per player, so repeated or older touches
        /// are dropped.
        /// </summary>
        private readonly Dictionary<int, double> _received = new Dictionary<int, double>();
        private PhotonView _view; private Lorrato.MutantEnemies.Mutations.Silkweaver _owner; private int _ownerId; private Transform _model;
        /// <summary>
        /// _tornAt stays at positive infinity while the web is intact.
        /// </summary>
        private Mesh _mesh; private double _born, _tornAt = double.PositiveInfinity, _scanAt; private bool _bound, _armedPose;
        /// <summary>
        /// A web is armed once it is bound, intact and at least 0.72 s old.
        /// </summary>
        internal bool Active => _bound && double.IsPositiveInfinity(_tornAt) && World.Now >= _born + ArmSeconds;
        internal static void Install() { if (_prefab == null) _prefab = SilkFixtures.Register<SilkWeb>(PrefabId); }
        /// <summary>
        /// Rejects any point within 4.6 units (21.16 = 4.6²) of an intact web, whatever its owner
        /// and whether it is armed yet.
        /// </summary>
        internal static bool CanPlant(Vector3 point)
        {
            foreach (SilkWeb web in Live)
                if (web != null && web._bound && double.IsPositiveInfinity(web._tornAt) && (web.transform.position - point).sqrMagnitude < 21.16f)
                    return false;
            return true;
        }
        internal static SilkWeb Plant(Lorrato.MutantEnemies.Mutations.Silkweaver owner, Vector3 point, Quaternion facing)
        {
            if (!World.Host || !CanPlant(point)) return null;
            Install(); if (_prefab == null) return null;
            // Counts this owner's intact webs and finds the oldest one. The oldest is removed only
            // after a new spawn succeeds while the owner already has 4.
            int current = 0; SilkWeb oldest = null;
            foreach (SilkWeb web in Live)
                if (web != null && web._bound && double.IsPositiveInfinity(web._tornAt) && web.Owner == owner)
                { current++; if (oldest == null || web._born < oldest._born) oldest = web; }
            // The owner must carry a PhotonView, and its id travels in the instantiation data with
            // the birth time.
            int ownerView = owner.GetComponent<PhotonView>().ViewID; double born = World.Now;
            SilkWeb spawned = NetworkPrefabs.SpawnNetworkPrefab(_prefab, point, facing, 0,
                new object[] { PrefabId, ownerView, born })?.GetComponent<SilkWeb>();
            // Outside multiplayer, the spawned web is bound here directly and the owner reference
            // is set.
            if (spawned != null && !SemiFunc.IsMultiplayer()) { spawned._owner = owner; spawned.Bind(ownerView, born); }
            if (spawned != null && current >= Limit && oldest != null) RobeActors.Remove(oldest.gameObject);
            return spawned;
        }
        /// <summary>
        /// Returns the closest armed web of this owner strictly inside limit. With touching, a web
        /// also has to pass OnWeb for the given point.
        /// </summary>
        internal static SilkWeb Nearest(Lorrato.MutantEnemies.Mutations.Silkweaver owner, Vector3 at, float limit, bool touching = false)
        {
            SilkWeb result = null; float best = limit * limit;
            foreach (SilkWeb web in Live)
                if (web != null && web.Active && web.Owner == owner)
                {
                    float distance = (web.transform.position - at).sqrMagnitude;
                    if (distance < best && (!touching || web.OnWeb(at))) { best = distance; result = web; }
                }
            return result;
        }
        private Lorrato.MutantEnemies.Mutations.Silkweaver Owner
        {
            // On clients the owner is resolved lazily from the view id and then cached.
            get { if (_owner == null && _ownerId > 0) _owner = PhotonView.Find(_ownerId)?.GetComponent<Lorrato.MutantEnemies.Mutations.Silkweaver>(); return _owner; }
        }
        /// <summary>
        /// Registration happens before binding, and unbound webs stay invisible and are never
        /// scanned.
        /// </summary>
        private void Awake() { _view = GetComponent<PhotonView>(); Live.Add(this); }
        public void OnPhotonInstantiate(PhotonMessageInfo info)
        {
            // Any failed check leaves the web unbound: a non-room view, a sender other than the
            // master, malformed data, a non-positive owner id, or a birth time ValidTime rejects.
            if (!_view.IsRoomView || !SemiFunc.MasterOnlyRPC(info) || !(_view.InstantiationData is object[] data)
                || data.Length != 3 || data[0] as string != PrefabId || !(data[1] is int ownerId) || ownerId <= 0
                || !(data[2] is double born) || !RobeActors.ValidTime(born, World.Now + 1)) return;
            Bind(ownerId, born);
        }
        private void Bind(int id, double born)
        {
            _ownerId = id; _born = born; _bound = true;
            _model = SilkArt.Web(transform, Radius, out Mesh mesh); _mesh = mesh;
            // The model starts at quarter scale, and Update grows it.
            _model.localScale = Vector3.one * .25f;
        }
        private bool OnWeb(Vector3 feet)
        {
            Vector3 difference = feet - transform.position;
            // Feet must be between 0.36 below and 0.64 above the web centre.
            if (difference.y < -.36f || difference.y > .64f) return false;
            difference.y = 0;
            // The horizontal distance must be at most 1.62 (2.6244 = 1.62²), with an unblocked
            // line from the web to the feet.
            return difference.sqrMagnitude <= 2.6244f && !World.Blocked(transform.position + Vector3.up * .23f, feet + Vector3.up * .19f, null);
        }

        private void Update()
        {
            if (!_bound) return;
            // The model is hidden 0.42 s after tearing, and the host removes the object.
            double now = World.Now; if (now >= _tornAt + .42)
            {
                if (_model != null) _model.gameObject.SetActive(false); if (World.Host) RobeActors.Remove(gameObject); return;
            }
            // Once fully grown and still intact, the pose is left alone. A tear starts updating it
            // again.
            if (_model != null && (!_armedPose || !double.IsPositiveInfinity(_tornAt)))
            {
                // SmoothStep runs from 0.23 to 1 over 0.72 s, so at 0.36 s the scale is 0.23 +
                // 0.77·0.5 = 0.615.
                float grow = Mathf.SmoothStep(.23f, 1f, Mathf.Clamp01((float)(now - _born) / ArmSeconds));
                // Before a tear, now − infinity clamps to 0. Over 0.4 s the tear narrows the width
                // to 0, triples the height and lifts the model 0.29.
                float tear = Mathf.Clamp01((float)(now - _tornAt) / .4f);
                _model.localScale = new Vector3(grow * (1 - tear), 1 + tear * 2, grow * (1 - tear));
                _model.localPosition = Vector3.up * (tear * .29f);
                _armedPose = grow >= 1f;
            }
            // Scans run only on the host, only while armed and in a level, and at most every 0.09
            // s.
            if (!Active || !World.Host || now < _scanAt || !RobeHaunt.InLevel) return;
            _scanAt = now + .09; Lorrato.MutantEnemies.Mutations.Silkweaver owner = Owner;
            if (owner != null && owner.Active && OnWeb(owner.Foot)) owner.RideWeb(now);
            foreach (PlayerAvatar player in World.Players)
            {
                if (!World.Alive(player) || !OnWeb(Feet(player))) continue;
                int id = World.Id(player);
                // Each player can trigger at most one touch every 1.45 s per web.
                if (_cooldown.TryGetValue(id, out double next) && now < next) continue;
                _cooldown[id] = now + 1.45;
                owner?.HeardWeb(player);
                // The host's time is sent as the stamp so every client checks the same moment.
                if (SemiFunc.IsMultiplayer())
                    _view.RPC(nameof(WebTouchRPC), RpcTarget.All, id, now);
                else WebTouchRPC(id, now);
            }
        }

        private static Vector3 Feet(PlayerAvatar player)
        {
            // A tumbling player's feet are taken from the physics point, 0.23 below it.
            if (!Native.Get(Native.PlayerTumbling, player, false)) return player.transform.position;
            return ClownPhysics.PlayerPoint(player) - Vector3.up * .23f;
        }
        /// <summary>
        /// Tears an armed web from the host side and reports whether it did.
        /// </summary>
        internal bool Sacrifice()
        {
            if (!World.Host || !Active) return false;
            double now = World.Now;
            if (SemiFunc.IsMultiplayer())
                _view.RPC(nameof(WebTearRPC), RpcTarget.All, now);
            else WebTearRPC(now);
            return true;
        }

        [PunRPC] public void WebTouchRPC(int id, double stamp, PhotonMessageInfo info = default)
        {
            // A touch is dropped if the web is unbound, the sender is not the master in
            // multiplayer, ValidTime rejects the stamp, it is older than 1.7 s, it predates arming
            // (with 0.03 s tolerance), it falls at or after the tear, or it is not newer than the
            // last one accepted for that player.
            if (!_bound || SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info) || !RobeActors.ValidTime(stamp, World.Now + .7)
                || World.Now - stamp > 1.7 || stamp < _born + ArmSeconds - .03f || stamp >= _tornAt
                || _received.TryGetValue(id, out double seen) && stamp <= seen) return;
            PlayerAvatar player = World.Player(id); if (!World.Alive(player)) return;
            _received[id] = stamp;
            // The status lasts until 2.05 s after the stamp.
            SilkStatus.Apply(player, stamp + 2.05, true);
            NativeSounds.Play(NativeSounds.Variant("silkweaver.web-touch",
                () => NativeSounds.EnemyPart<EnemyAnimal>()?.enemyAnimalAnim.moveShortSound, 1.44f, .36f), transform.position);
        }
        [PunRPC] public void WebTearRPC(double stamp, PhotonMessageInfo info = default)
        {
            if (!_bound || !double.IsPositiveInfinity(_tornAt) || SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)
                || !RobeActors.ValidTime(stamp, World.Now + .7) || stamp < _born + ArmSeconds - .03f) return;
            // The tear time is set only once, since the guard above rejects a web that is already
            // torn.
            _tornAt = stamp;
            // A tear arriving more than 0.65 s late marks the web torn but skips status and sound.
            if (World.Now - stamp > .65) return;
            Vector3 center = transform.position;
            foreach (PlayerAvatar player in World.Players)
                if (World.Alive(player) && World.IsLocal(player) && (Feet(player) - center).sqrMagnitude <= 7.0225005f
                    && !World.Blocked(center + Vector3.up * .21f, ClownPhysics.PlayerPoint(player), null))
                    SilkStatus.Apply(player, stamp + 2.75, true);
            NativeSounds.Play(NativeSounds.Variant("silkweaver.web-tear", () => NativeSounds.EnemyPart<EnemyAnimal>()?.enemyAnimalAnim.attackStopSound, 1.35f, 1f), center);
        }
        /// <summary>
        /// Destroys only the per-web mesh. The shared cocoon meshes and materials remain.
        /// </summary>
        private void OnDestroy() { Live.Remove(this); if (_mesh != null) Object.Destroy(_mesh); }
    }
}
