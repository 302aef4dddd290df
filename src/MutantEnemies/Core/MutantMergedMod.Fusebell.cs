/*
 * Turns private members of EnemyTricycle into callable delegates and field handles, and draws a
 * thrown bell-shaped charge that lands, counts down, may be ignited by a chain, and then bursts.
 * Place must run first: it sets the floor point, throw origin and fuse deadline, builds the body,
 * and builds the ground-lane mesh. Arm then records the ignition cause and replaces the deadline.
 * Fire switches Update into a short fade that ends with the object destroying itself. Every
 * instance shares the same meshes and materials, which EnsureAssets creates on first use.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>
    /// Each member is looked up by name once, when the type is first initialised. A lookup that
    /// finds nothing leaves its member null instead of throwing.
    /// </summary>
    internal static class FusebellNative
    {
        internal static readonly Action<EnemyTricycle, EnemyTricycle.State> ChangeState
            = Bind<Action<EnemyTricycle, EnemyTricycle.State>>("SetState");

        internal static readonly Action<EnemyTricycle, Quaternion, float> Turn
            = Bind<Action<EnemyTricycle, Quaternion, float>>("FollowTargetRotateTowards");

        internal static readonly Action<EnemyTricycle> Ring
            = Bind<Action<EnemyTricycle>>("DoBellRing");

        internal static readonly FieldInfo Target = AccessTools.Field(typeof(EnemyTricycle), "playerTarget");
        internal static readonly FieldInfo AttackTime = AccessTools.Field(typeof(EnemyTricycle), "attackTimer");
        internal static readonly FieldInfo AttackLimit = AccessTools.Field(typeof(EnemyTricycle), "attackTimerMax");
        internal static readonly FieldInfo LastSeen = AccessTools.Field(typeof(EnemyTricycle), "lastSeenPlayerTimer");

        /// <summary>
        /// True only when all seven lookups succeeded. Callers should check it before invoking any
        /// delegate or reading any field, because each one may be null.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                return ChangeState != null && Turn != null && Ring != null
                    && Target != null && AttackTime != null && AttackLimit != null && LastSeen != null;
            }
        }

        /// <summary>
        /// Returns null when no method with that name is found, so a missing method shows up
        /// through Ready and not as an exception.
        /// </summary>
        private static T Bind<T>(string name) where T : Delegate
        {
            MethodInfo method = AccessTools.Method(typeof(EnemyTricycle), name);
            return method == null ? null : AccessTools.MethodDelegate<T>(method);
        }
    }

    internal sealed class FusebellChargeVisual : MonoBehaviour
    {
        private static readonly Color WarningColor = new Color(1f, 0.23f, 0.08f);
        private static readonly Color ChainColor = new Color(1f, 0.78f, 0.19f);
        private static readonly Color SlowColor = new Color(0.24f, 0.8f, 0.78f);
        private static readonly int Tint = Shader.PropertyToID("_Color");
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Shared by every instance and flagged HideAndDontSave. OnDestroy never destroys them, so
        /// they are built only once.
        /// </summary>
        private static Mesh _shoe, _cup, _band, _socket, _glass, _bolt;
        private static Material _iron, _bronze, _copper, _lamp, _lineMaterial;

        private Mesh _crossMesh;
        private MeshRenderer _cross, _indicator;
        private Transform _body, _lid;
        private LineRenderer _transmission;
        private Vector3 _floor, _throwOrigin, _transmissionSource;
        /// <summary>
        /// _burstAt stays at -1 until Fire runs. Burst tests for a value of zero or more.
        /// </summary>
        private double _plantedAt, _due, _burstAt = -1d, _ignitedAt;
        private Color _idle;
        private readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();

        internal FusebellIgnition? Ignition { get; private set; }
        internal Vector3 Floor { get { return _floor; } }
        internal bool Burst { get { return _burstAt >= 0d; } }
        internal double Due { get { return _due; } }

        /// <summary>
        /// points is laid out as in FusebellCross.Trace: index 0 is the centre and 1 to 4 are the
        /// arm ends. With stamp 10 and fuse 2, the charge is due at 12. The body faces arm 1. If
        /// that arm collapsed to under about 0.1 m, the body uses a direction perpendicular to arm
        /// 2 instead. When no lane material can be made, the method returns early, the lane mesh
        /// stays null and RebuildCross does nothing.
        /// </summary>
        internal void Place(Vector3[] points, Vector3 from, double stamp, float fuse, bool relay)
        {
            _floor = points[0];
            _throwOrigin = from;
            _plantedAt = stamp;
            _due = stamp + fuse;
            _idle = relay ? SlowColor : new Color(1f, 0.53f, 0.12f);
            transform.position = _floor;
            Vector3 heading = FusebellCross.Flat(points[1] - _floor);
            if (heading.sqrMagnitude < 0.01f)
            {
                heading = Vector3.Cross(FusebellCross.Flat(points[2] - _floor), Vector3.up);
            }

            _body = BuildBody(transform, heading);
            _lid = _body.Find("Bell");
            _indicator = _lid?.Find("Indicator")?.GetComponent<MeshRenderer>();
            EnsureAssets();
            if (_lineMaterial == null)
            {
                return;
            }

            GameObject crossObject = new GameObject("Cross preview");
            crossObject.transform.SetParent(transform, false);
            _crossMesh = new Mesh { name = "Fusebell ground lanes" };
            crossObject.AddComponent<MeshFilter>().sharedMesh = _crossMesh;
            _cross = crossObject.AddComponent<MeshRenderer>();
            _cross.sharedMaterial = _lineMaterial;
            _cross.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _cross.receiveShadows = false;
            RebuildCross(points);
        }

        /// <summary>
        /// The new deadline replaces the fuse deadline set by Place. Only a Chain ignition with a
        /// usable lane material gets the spark line. The line starts 0.12 m above sparkFrom and is
        /// animated in Update.
        /// </summary>
        internal void Arm(Vector3[] lanes, FusebellIgnition cause, double at, float delay, Vector3 sparkFrom)
        {
            Ignition = cause;
            _ignitedAt = at;
            _due = at + delay;
            RebuildCross(lanes);
            if (cause != FusebellIgnition.Chain || _lineMaterial == null)
            {
                return;
            }

            _transmissionSource = sparkFrom + Vector3.up * 0.12f;
            GameObject lineObject = new GameObject("Chain spark");
            lineObject.transform.SetParent(transform, false);
            _transmission = lineObject.AddComponent<LineRenderer>();
            _transmission.sharedMaterial = _lineMaterial;
            _transmission.useWorldSpace = true;
            _transmission.positionCount = 2;
            _transmission.widthMultiplier = 0.095f;
            _transmission.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Setting _burstAt makes Update take its fade branch from the next frame on. Particle
        /// bursts are placed 78% of the way along each arm that is at least 1 m long, and are
        /// skipped when reduced particles are on.
        /// </summary>
        internal void Fire(Vector3[] lanes, double at)
        {
            _burstAt = at;
            if (_body != null)
            {
                _body.gameObject.SetActive(false);
            }

            if (_transmission != null)
            {
                _transmission.enabled = false;
            }

            RebuildCross(lanes);
            MergedEnemyMod.ReworkVisual.HarmlessExplosion(_floor + Vector3.up * 0.2f, true);
            if (!MergedEnemyMod.MutationArt.ReducedParticles)
            {
                for (int i = 1; i < lanes.Length; i++)
                {
                    if ((lanes[i] - _floor).sqrMagnitude >= 1f)
                    {
                        MergedEnemyMod.ReworkVisual.Burst(Vector3.Lerp(_floor, lanes[i], 0.78f) + Vector3.up * 0.1f,
                            WarningColor, 0.55f);
                    }
                }
            }
        }

        /// <summary>
        /// Everything is driven by World.Now, not by frame time, so the animation follows the same
        /// clock used for the stamps passed to Place and Arm.
        /// </summary>
        private void Update()
        {
            double now = World.Now;
            if (Burst)
            {
                // Fade branch: 0.24 s after the burst, the lanes are 48% of the way from the chain
                // colour to the warning colour at alpha 0.5. At 0.48 s the object is destroyed.
                float burst = (float)(now - _burstAt);
                if (burst >= 0.48f)
                {
                    Destroy(gameObject);
                }
                else
                {
                    SetCrossColor(Color.Lerp(ChainColor, WarningColor, burst * 2f), 1f - (burst / 0.48f));
                }

                return;
            }

            // A charge that is never fired removes itself 1.5 s after its deadline.
            if (now > _due + 1.5d)
            {
                Destroy(gameObject);
                return;
            }

            // plant goes from 0 to 1 over 0.44 s. The body moves from the throw origin to the
            // floor along a sine arc that peaks 1.04 m up at plant 0.5.
            float plant = Mathf.Clamp01((float)(now - _plantedAt) / 0.44f);
            float remaining = Mathf.Max(0f, (float)(_due - now));
            // Once ignited, the indicator pulses four times as fast: 28 instead of 7 radians per
            // second.
            float pulse = 0.5f + 0.5f * Mathf.Sin((float)(now - _plantedAt) * (Ignition.HasValue ? 28f : 7f));
            Color colour = Ignition == FusebellIgnition.Chain
                ? ChainColor
                : Ignition.HasValue ? WarningColor : _idle;
            if (_body != null)
            {
                _body.position = Vector3.Lerp(_throwOrigin, _floor, plant) + Vector3.up * (Mathf.Sin(plant * Mathf.PI) * 1.04f);
                if (_lid != null)
                {
                    _lid.localRotation = Quaternion.Euler(
                        Mathf.Sin((float)(now - _plantedAt) * 31f) * (Ignition.HasValue ? 5f : 1.1f), 0f, 0f);
                }
            }

            if (_indicator != null)
            {
                _indicator.GetPropertyBlock(_properties);
                _properties.SetColor(Tint, colour);
                _properties.SetColor(Emission, colour * Mathf.Lerp(0.55f, Ignition.HasValue ? 2.8f : 1.35f, pulse));
                _indicator.SetPropertyBlock(_properties);
            }

            // The lanes stay invisible while the charge is in the air. Once ignited, their alpha
            // pulses between 0.62 and 0.94. While idle it is 0.1 + 0.1/(remaining+1), so 3 s
            // before the deadline it is 0.125 and it rises to 0.2 at the deadline.
            SetCrossColor(colour, plant < 1f ? 0f : Ignition.HasValue ? 0.62f + pulse * 0.32f : 0.1f + 0.1f / (remaining + 1f));

            if (_transmission != null)
            {
                // Over 0.42 s the head of the line runs from the spark source to the charge. The
                // tail starts following after age 0.55, so the streak shrinks as it arrives and is
                // hidden at age 1.
                float age = Mathf.Clamp01((float)(now - _ignitedAt) / 0.42f);
                Vector3 end = _floor + Vector3.up * 0.18f;
                Color row = ChainColor;
                row.a = 1f - age * 0.75f;
                _transmission.startColor = _transmission.endColor = row;
                _transmission.SetPosition(0, Vector3.Lerp(_transmissionSource, end, Mathf.Max(0f, age - 0.55f)));
                _transmission.SetPosition(1, Vector3.Lerp(_transmissionSource, end, age));
                _transmission.enabled = age < 1f;
            }
        }

        /// <summary>
        /// Uses a property block so the shared lane material is never changed. alpha goes into the
        /// tint's alpha channel.
        /// </summary>
        private void SetCrossColor(Color color, float alpha)
        {
            if (_cross == null)
            {
                return;
            }

            _cross.GetPropertyBlock(_properties);
            color.a = Mathf.Clamp01(alpha);
            _properties.SetColor(Tint, color);
            _cross.SetPropertyBlock(_properties);
        }

        /// <summary>
        /// Each arm gets four quads: a faint fill across the full lane width, two bright edge
        /// strips covering the outer 14% of each half-width, and a crossbar 84–89% along the arm.
        /// Vertices are offsets from the charge's position, lifted 0.047 m to avoid z-fighting with
        /// the floor. Arms shorter than about 0.16 m flat are skipped. The list capacities match
        /// the worst case: 4 arms × 4 quads = 64 vertices and 96 indices.
        /// </summary>
        private void RebuildCross(Vector3[] cross)
        {
            if (_crossMesh == null)
            {
                return;
            }

            List<Vector3> vertices = new List<Vector3>(8 * 8);
            List<Color> colors = new List<Color>(8 * 8);
            List<int> triangles = new List<int>(8 * 12);

            // Builds a rectangle from `from` to `to`, widened by ±edge, as two triangles. Its
            // per-strip opacity is stored in the vertex alpha.
            void Quad(Vector3 from, Vector3 to, Vector3 edge, float alpha)
            {
                int start = vertices.Count;
                vertices.Add(from - edge); vertices.Add(from + edge); vertices.Add(to + edge); vertices.Add(to - edge);
                Color vertex = new Color(1f, 1f, 1f, alpha);
                for (int index = 0; index < 4; index++)
                {
                    colors.Add(vertex);
                }

                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
                triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
            }

            for (int index = 1; index < cross.Length; index++)
            {
                Vector3 vector = cross[index] - _floor;
                Vector3 heading = FusebellCross.Flat(vector);
                if (heading.sqrMagnitude < 0.025f)
                {
                    continue;
                }

                Vector3 edge = Vector3.Cross(heading.normalized, Vector3.up) * FusebellCross.HalfWidth;
                Vector3 lift = Vector3.up * 0.047f;
                Quad(lift, lift + vector, edge, 0.27f);
                Quad(lift + edge * 0.93f, lift + vector + edge * 0.93f, edge * 0.07f, 0.99f);
                Quad(lift - edge * 0.93f, lift + vector - edge * 0.93f, edge * 0.07f, 0.99f);
                Quad(lift + vector * 0.84f, lift + vector * 0.89f, edge * 0.87f, 0.78f);
            }

            _crossMesh.Clear();
            _crossMesh.SetVertices(vertices);
            _crossMesh.SetColors(colors);
            _crossMesh.SetTriangles(triangles, 0);
            _crossMesh.RecalculateBounds();
        }

        /// <summary>
        /// If the shared assets could not be made, an empty root is returned. The lookups for Bell
        /// and Indicator in Place then give null, and Update checks for that.
        /// </summary>
        private static Transform BuildBody(Transform parent, Vector3 forward)
        {
            EnsureAssets();
            GameObject root = new GameObject("Mechanical charge");
            Transform body = root.transform;
            body.SetParent(parent, false);
            if (forward.sqrMagnitude > 0.01f)
            {
                body.rotation = Quaternion.LookRotation(forward);
            }

            if (_shoe == null || _iron == null)
            {
                return body;
            }

            Piece("Steel cradle", body, _shoe, _iron, Vector3.zero);
            GameObject bellObject = new GameObject("Bell");
            Transform bell = bellObject.transform;
            bell.SetParent(body, false);
            Piece("Bronze bell", bell, _cup, _bronze, Vector3.zero);
            Piece("Copper collar", bell, _band, _copper, Vector3.zero);
            Piece("Indicator housing", bell, _socket, _iron, new Vector3(0f, 0.376f, 0f));
            Piece("Indicator", bell, _glass, _lamp, new Vector3(0f, 0.421f, 0f));
            // Four rivets at 90° steps, 0.271 m from the axis and 0.09 m up.
            for (int index = 0; index < 4; index++)
            {
                float angle = index * Mathf.PI / 2f;
                Piece("Cradle rivet", body, _bolt, _copper,
                    new Vector3(Mathf.Sin(angle) * 0.271f, 0.09f, Mathf.Cos(angle) * 0.271f));
            }

            return body;
        }

        private static void Piece(string name, Transform parent, Mesh mesh, Material material,
            Vector3 position)
        {
            GameObject piece = new GameObject(name);
            piece.transform.SetParent(parent, false);
            piece.transform.localPosition = position;
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            piece.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Lets callers build the shared assets before the first charge is placed.
        /// </summary>
        internal static void Prewarm()
        {
            EnsureAssets();
        }

        /// <summary>
        /// The lane material and the body assets are built separately, and _shoe marks whether the
        /// body set exists. If the Standard shader is missing or unsupported, everything stays null
        /// and the next call tries again.
        /// </summary>
        private static void EnsureAssets()
        {
            if (_lineMaterial == null)
            {
                Shader unlit = Shader.Find("Sprites/Default");
                if (unlit != null && unlit.isSupported)
                {
                    _lineMaterial = new Material(unlit) { name = "Fusebell lane dye", hideFlags = HideFlags.HideAndDontSave };
                }
            }

            if (_shoe != null)
            {
                return;
            }

            Shader standard = Shader.Find("Standard");
            if (standard == null || !standard.isSupported)
            {
                return;
            }

            _iron = Make("Blackened steel", new Color(0.155f, 0.17f, 0.185f), 0.67f, 0.26f);
            _bronze = Make("Old bronze", new Color(0.56f, 0.30f, 0.121f), 0.68f, 0.41f);
            _copper = Make("Copper edging", new Color(0.84f, 0.49f, 0.247f), 0.71f, 0.57f);
            _lamp = Make("Pressure indicator", new Color(0.94f, 0.6f, 0.24f), 0.05f, 0.65f);
            _lamp.EnableKeyword("_EMISSION");

            _shoe = Lathe("Steel cradle", 10, new Vector2(.00f, .010f), new Vector2(.290f, .010f), new Vector2(.340f, .048f), new Vector2(.340f, .079f), new Vector2(.307f, .117f), new Vector2(.220f, .126f), new Vector2(.000f, .126f));
            _cup = Lathe("Bronze bell", 18, new Vector2(.000f, .104f), new Vector2(.235f, .104f), new Vector2(.250f, .140f), new Vector2(.213f, .190f), new Vector2(.180f, .251f), new Vector2(.162f, .322f), new Vector2(.131f, .365f), new Vector2(.073f, .401f), new Vector2(.000f, .401f));
            _band = Lathe("Copper trim", 18, new Vector2(.230f, .121f), new Vector2(.254f, .130f), new Vector2(.254f, .160f), new Vector2(.233f, .171f), new Vector2(.230f, .159f), new Vector2(.230f, .121f));
            _socket = Lathe("Steel indicator housing", 8, new Vector2(.000f, .000f), new Vector2(.092f, .000f), new Vector2(.101f, .017f), new Vector2(.101f, .031f), new Vector2(.082f, .050f), new Vector2(.000f, .050f));
            _glass = Lathe("Indicator glass", 10, new Vector2(.062f, .000f), new Vector2(.064f, .029f), new Vector2(.049f, .058f), new Vector2(.018f, .069f), new Vector2(.000f, .069f));
            _bolt = Lathe("Cradle rivet", 6, new Vector2(.035f, .000f), new Vector2(.035f, .027f), new Vector2(.024f, .037f), new Vector2(.000f, .037f));
        }

        private static Material Make(string name, Color color, float metallic, float smoothness)
        {
            Material material = new Material(Shader.Find("Standard")) { name = name, color = color, hideFlags = HideFlags.HideAndDontSave };
            material.SetFloat("_Metallic", metallic);
            material.SetFloat("_Glossiness", smoothness);
            return material;
        }

        /// <summary>
        /// Spins a profile of (radius, height) points around the Y axis. Vertices are stored ring
        /// by ring. Each ring is joined to the next by two triangles per segment, and the modulo
        /// wraps the last segment back to the first. A profile point with radius 0 collapses its
        /// ring to a point, which closes the end. With 6 segments and 4 profile points the mesh has
        /// 24 vertices and 108 indices.
        /// </summary>
        private static Mesh Lathe(string name, int segments, params Vector2[] profile)
        {
            Vector3[] vertices = new Vector3[segments * profile.Length];
            List<int> triangles = new List<int>((profile.Length - 1) * segments * 6);
            for (int ring = 0; ring < profile.Length; ring++)
            {
                for (int segment = 0; segment < segments; segment++)
                {
                    float angle = segment * Mathf.PI * 2f / segments;
                    int point = ring * segments + segment;
                    vertices[point] = new Vector3(Mathf.Cos(angle) * profile[ring].x,
                        profile[ring].y, Mathf.Sin(angle) * profile[ring].x);
                    if (ring == profile.Length - 1)
                    {
                        continue;
                    }

                    int next = ring * segments + (segment + 1) % segments;
                    triangles.Add(point); triangles.Add(point + segments); triangles.Add(next);
                    triangles.Add(next); triangles.Add(point + segments); triangles.Add(next + segments);
                }
            }

            Mesh mesh = new Mesh { name = name, vertices = vertices, triangles = triangles.ToArray(), hideFlags = HideFlags.HideAndDontSave };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Only the per-instance lane mesh is destroyed here. The static shared assets are kept.
        /// </summary>
        private void OnDestroy()
        {
            if (_crossMesh != null)
            {
                Destroy(_crossMesh);
            }
        }
    }
}
