/*
 * Lets a Silkweaver mutation take over an EnemyAnimal and supplies the helpers it uses. Harmony
 * prefixes skip the animal's own state methods when the weaver's ReplacesBrain is true, and they
 * route its vision, grab and investigate senses to the weaver instead. SilkNative drives the
 * animal's private state and target fields by reflection. SilkSites chooses reachable nav-mesh
 * spots for webs. SilkStatus applies a slowdown to the local player. SingularityArt builds meshes
 * and one shared material, once, from embedded OBJ and MTL resources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using REPOLib.Modules;

namespace Lorrato.MutantEnemies.Core
{
    [HarmonyPatch]
    internal static class SilkAnimalStates
    {
        /// <summary>
        /// A prefix that returns false skips the patched state method entirely.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "StateIdle", "StateRoam", "StateInvestigate", "StatePlayerNotice",
                "StateGoToPlayer", "StateWreakHavoc" }) yield return AccessTools.Method(typeof(EnemyAnimal), name);
        }
        /// <summary>
        /// This returns true, so the native state runs, whenever there is no Silkweaver or it does
        /// not replace the brain.
        /// </summary>
        static bool Prefix(EnemyAnimal __instance) =>
            !(__instance.GetComponent<Lorrato.MutantEnemies.Mutations.Silkweaver>() is Lorrato.MutantEnemies.Mutations.Silkweaver weaver && weaver.ReplacesBrain);
    }

    [HarmonyPatch]
    internal static class SilkAnimalSenses
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "OnVision", "OnGrabbed", "OnInvestigate" })
                yield return AccessTools.Method(typeof(EnemyAnimal), name);
        }
        /// <summary>
        /// The original method's name is passed on so that Sense can tell which sense fired.
        /// </summary>
        static bool Prefix(EnemyAnimal __instance, MethodBase __originalMethod)
        {
            if (!(__instance.GetComponent<Lorrato.MutantEnemies.Mutations.Silkweaver>() is Lorrato.MutantEnemies.Mutations.Silkweaver weaver) || !weaver.ReplacesBrain) return true;
            weaver.ReceiveSense(__originalMethod.Name);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyAnimal), "OnSpawn")]
    internal static class SilkAnimalRespawn
    {
        static void Postfix(EnemyAnimal __instance) =>
            __instance.GetComponent<Lorrato.MutantEnemies.Mutations.Silkweaver>()?.ResetLife();
    }

    internal static class SilkNative
    {
        /// <summary>
        /// Built once as a delegate to the private UpdateState method, so changing state avoids a
        /// reflection call each time.
        /// </summary>
        private static readonly Action<EnemyAnimal, EnemyAnimal.State> SetState = AccessTools.MethodDelegate<Action<EnemyAnimal, EnemyAnimal.State>>(
            AccessTools.Method(typeof(EnemyAnimal), "UpdateState"));
        private static readonly FieldInfo Vision = AccessTools.Field(typeof(Enemy), "Vision");
        private static readonly FieldInfo VisionPlayer = AccessTools.Field(typeof(EnemyVision), "onVisionTriggeredPlayer");
        private static readonly FieldInfo Grabber = AccessTools.Field(typeof(EnemyRigidbody), "onGrabbedPlayerAvatar");
        private static readonly FieldInfo Investigate = AccessTools.Field(typeof(Enemy), "StateInvestigate");
        private static readonly FieldInfo NoisePoint = AccessTools.Field(typeof(EnemyStateInvestigate), "onInvestigateTriggeredPosition");
        private static readonly AccessTools.FieldRef<EnemyAnimal, PlayerAvatar> Target =
            AccessTools.FieldRefAccess<EnemyAnimal, PlayerAvatar>("playerTarget");
        internal static readonly AccessTools.FieldRef<EnemyStateStunned, float> StunTime =
            AccessTools.FieldRefAccess<EnemyStateStunned, float>("stunTimer");

        internal static void At(EnemyAnimal controller, EnemyAnimal.State state) => SetState(controller, state);
        internal static void Focus(EnemyAnimal controller, PlayerAvatar player) => Target(controller) = player;
        /// <summary>
        /// Runs only on the host. The name must be one of the three sense methods patched above;
        /// any name other than OnVision or OnGrabbed is treated as investigate.
        /// </summary>
        internal static void Sense(Lorrato.MutantEnemies.Mutations.Silkweaver owner, string original)
        {
            if (!World.Host) return;
            Enemy enemy = owner.GetComponent<Enemy>();
            if (original == "OnVision") owner.Notice(Native.Read<PlayerAvatar>(VisionPlayer,
                Native.Read<EnemyVision>(Vision, enemy)));
            else if (original == "OnGrabbed") owner.Notice(Native.Read<PlayerAvatar>(Grabber,
                Native.Read<EnemyRigidbody>(Native.EnemyBody, enemy)));
            else
            {
                EnemyStateInvestigate state = Native.Read<EnemyStateInvestigate>(Investigate, enemy);
                // Hear is only called when the stored noise point is a boxed Vector3.
                if (state != null && NoisePoint.GetValue(state) is Vector3 noise) owner.Hear(noise);
            }
        }
    }

    internal sealed class SilkSites
    {
        private readonly NavMeshQueryFilter _filter;
        private readonly Transform _owner;
        private readonly NavMeshPath _path = new NavMeshPath();

        internal SilkSites(NavMeshAgent agent, Transform owner)
        {
            _owner = owner;
            // The filter copies the agent's type and area mask, so every query here matches where
            // this agent can walk.
            _filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
        }

        /// <summary>
        /// Succeeds only if the target snaps to the nav mesh within 2.2 m and within 1.6 m of
        /// height, the start snaps within 1.7 m, and a complete path joins them.
        /// </summary>
        internal bool Route(Vector3 from, Vector3 wanted, out Vector3 floor)
        {
            floor = default;
            if (!NavMesh.SamplePosition(wanted, out NavMeshHit site, 2.2f, _filter) ||
                Mathf.Abs(wanted.y - site.position.y) > 1.6f ||
                !NavMesh.SamplePosition(from, out NavMeshHit self, 1.7f, _filter) ||
                !NavMesh.CalculatePath(self.position, site.position, _filter, _path) ||
                _path.status != NavMeshPathStatus.PathComplete) return false;
            floor = site.position;
            return true;
        }

        /// <summary>
        /// Distance costs 0.23 per metre away from 7 m, and facing the heading adds up to 1. A
        /// point 7 m straight ahead scores 4.4, plus 3 for a link into another room, plus 0.8 for
        /// more than two links.
        /// </summary>
        internal bool Site(Vector3 foot, Vector3 heading, out Vector3 site)
        {
            site = default;
            float score = 0f;
            foreach (LevelPoint point in LevelGenerator.Instance.LevelPathPoints)
            {
                if (point == null) continue;
                Vector3 at = point.transform.position, delta = at - foot;
                float d = delta.magnitude;
                if (d < 3.4f || d > 13f || Mathf.Abs(delta.y) > 2.3f) continue;
                float value = 3.4f - Mathf.Abs(d - 7f) * 0.23f + Mathf.Max(0f, Vector3.Dot(heading, delta.normalized));
                foreach (LevelPoint peer in point.ConnectedPoints)
                    if (peer != null && peer.Room != point.Room) { value += 3f; break; }
                if (point.ConnectedPoints.Count > 2) value += 0.8f;
                // The cheap score check comes first, so nav-mesh queries only run for points that
                // would beat the current best.
                if (value <= score || !SilkWeb.CanPlant(at) || !Route(foot, at, out Vector3 route) ||
                    !SafeGround(route, out route)) continue;
                score = value; site = route;
            }
            // With no scored point, this tries 2.3 m along the heading and then the foot position
            // itself.
            return score > 0f || (Route(foot, foot + heading * 2.3f, out Vector3 wall) && SafeGround(wall, out site)) ||
                   SafeGround(foot, out site);
        }

        internal bool SafeGround(Vector3 at, out Vector3 site)
        {
            // The site must be plantable, more than 1.35 m from any living player (1.8225 is 1.35
            // squared), and at least 3.8 m from every start-room level point (14.44 is 3.8
            // squared).
            if (!DeathlightRoute.Floor(at, _owner, out site) || !SilkWeb.CanPlant(site)) return false;
            foreach (PlayerAvatar player in World.Players)
                if (World.Alive(player) && (player.transform.position - site).sqrMagnitude < 1.8225001f) return false;
            foreach (LevelPoint point in SemiFunc.LevelPointsGetInStartRoom())
                if (point != null && (point.transform.position - site).sqrMagnitude < 14.44f) return false;
            return true;
        }
    }

    // Web drag stays owner-local and native: multiplayer simulation remains authoritative.
    [DefaultExecutionOrder(900)]
    internal sealed class SilkStatus : MonoBehaviour
    {
        private PlayerAvatar _player;
        private double _webUntil, _boltUntil;
        private static readonly AccessTools.FieldRef<PlayerController, float> CurrentSpeed =
            AccessTools.FieldRefAccess<PlayerController, float>("overrideSpeedMultiplier");

        /// <summary>
        /// The web slow (0.48) wins over the bolt slow (0.62) while both timers run.
        /// </summary>
        internal float SlowAt(double now) => now < _webUntil ? 0.48f : now < _boltUntil ? 0.62f : 1f;

        internal static void Apply(PlayerAvatar player, double until, bool groundWeb)
        {
            if (!World.IsLocal(player) || !World.Alive(player) || World.Now >= until) return;
            SilkStatus status = player.GetComponent<SilkStatus>() ?? player.gameObject.AddComponent<SilkStatus>();
            status._player = player;
            // Math.Max makes a shorter effect unable to cut short a longer one already running.
            if (groundWeb) status._webUntil = Math.Max(status._webUntil, until);
            else status._boltUntil = Math.Max(status._boltUntil, until);
            // Called at once so the slow starts this frame, not at the next physics step.
            status.FixedUpdate();
        }

        private void FixedUpdate()
        {
            if (_player == null || !World.Alive(_player) || !World.IsLocal(_player)) return;
            PlayerController controller = PlayerController.instance;
            if (controller == null) return;
            float slow = SlowAt(World.Now);
            // A speed override that is already lower is left alone. Each 0.13 s override is
            // renewed every physics step until the timers expire.
            if (slow < 1f && CurrentSpeed(controller) >= slow) controller.OverrideSpeed(slow, 0.13f, -1f);
        }
    }

    internal static class SingularityArt
    {
        /// <summary>
        /// The keys are OBJ object names; Piece and Parts look meshes up by these names.
        /// </summary>
        private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        private static Material _material;
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        internal static IReadOnlyDictionary<string, Mesh> Parts
        {
            get { Load(); return Meshes; }
        }

        private static string Read(string extension)
        {
            // A missing resource throws instead of yielding an empty model.
            using (Stream resource = typeof(SingularityArt).Assembly.GetManifestResourceStream(
                       "Lorrato.MutantEnemies.singularity." + extension) ??
                   throw new InvalidOperationException("Singularity model missing: " + extension))
            using (StreamReader reader = new StreamReader(resource)) return reader.ReadToEnd();
        }

        internal static void Prewarm()
        {
            // The check guards Prewarm because Load throws when the Standard shader is missing.
            if (Shader.Find("Standard") != null) Load();
        }

        private static void Load()
        {
            // _material is assigned last, so a failed load leaves it null; the next call clears
            // Meshes and retries.
            if (_material != null) return;
            Meshes.Clear();
            Dictionary<string, int> slots = new Dictionary<string, int>();
            List<Color> atlas = new List<Color>(), emission = new List<Color>();
            string pending = "";
            foreach (string line in Read("mtl").Split('\n'))
            {
                string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Each Kd line with three values adds one atlas pixel for the last newmtl name; a
                // duplicate name throws in slots.Add.
                if (words.Length == 2 && words[0] == "newmtl") pending = words[1];
                if (words.Length != 4 || words[0] != "Kd") continue;
                slots.Add(pending, atlas.Count);
                atlas.Add(new Color(F(words[1]), F(words[2]), F(words[3])));
                emission.Add(pending == "Violet" ? new Color(0.28f, 0.055f, 0.45f) :
                             pending == "Edge" ? new Color(0.18f, 0.1f, 0.24f) : Color.black);
            }
            Texture Texture(List<Color> values)
            {
                // The texture is one pixel per material, with point filtering so each colour is
                // sampled exactly; Apply then makes it non-readable.
                Texture2D texture = new Texture2D(values.Count, 1, TextureFormat.RGBA32, false);
                texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
                texture.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
                texture.SetPixels(values.ToArray()); texture.Apply(false, true); return texture;
            }

            List<Vector3> positions = new List<Vector3>(), normals = new List<Vector3>();
            List<Vector3> vertices = new List<Vector3>(), vn = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>(); List<int> indices = new List<int>();
            string name = ""; int slot = 0;
            void Save()
            {
                if (vertices.Count == 0) return;
                Mesh mesh = new Mesh { name = "Singularity " + name, hideFlags = HideFlags.HideAndDontSave };
                mesh.SetVertices(vertices); mesh.SetNormals(vn); mesh.SetUVs(0, uv);
                mesh.SetTriangles(indices, 0); mesh.RecalculateBounds(); Meshes.Add(name, mesh);
                vertices.Clear(); vn.Clear(); uv.Clear(); indices.Clear();
            }
            foreach (string line in Read("obj").Split('\n'))
            {
                string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                switch (words[0])
                {
                    // An "o" line saves the previous object's buffers before the new name is used.
                    case "o": Save(); name = words[1]; break;
                    case "v": positions.Add(new Vector3(F(words[1]), F(words[2]), F(words[3]))); break;
                    case "vn": normals.Add(new Vector3(F(words[1]), F(words[2]), F(words[3]))); break;
                    // An unknown material name throws KeyNotFoundException.
                    case "usemtl": slot = slots[words[1]]; break;
                    // OBJ indices are 1-based and vertices are not shared, so every face corner
                    // gets its own vertex and index.
                    case "f":
                        if (words.Length != 4) throw new InvalidOperationException("Singularity model must be triangulated.");
                        for (int i = 1; i < 4; i++)
                        {
                            string[] part = words[i].Split('/');
                            vertices.Add(positions[int.Parse(part[0], CultureInfo.InvariantCulture) - 1]);
                            vn.Add(normals[int.Parse(part[2], CultureInfo.InvariantCulture) - 1]);
                            // The UV points at the centre of the slot's pixel: with 4 slots, slot
                            // 2 gives u = 2.5 / 4 = 0.625.
                            uv.Add(new Vector2((slot + 0.5f) / atlas.Count, 0.5f));
                            indices.Add(indices.Count);
                        }
                        break;
                }
            }
            Save();
            // All four parts must exist, since Piece looks them up by name.
            foreach (string key in new[] { "Core", "Arc", "Shard", "Boundary" })
                if (!Meshes.ContainsKey(key)) throw new InvalidOperationException("Singularity model incomplete: " + key);

            _material = new Material(Shader.Find("Standard") ??
                throw new InvalidOperationException("Native lit shader unavailable.")) {
                name = "Singularity basalt and violet seams", mainTexture = Texture(atlas),
                enableInstancing = true, hideFlags = HideFlags.HideAndDontSave };
            _material.SetFloat("_Glossiness", 0.12f);
            _material.SetFloat("_Metallic", 0.05f);
            _material.SetTexture("_EmissionMap", Texture(emission)); _material.EnableKeyword("_EMISSION");
            // The base emission strength is 0.3; Glow replaces it per renderer.
            _material.SetColor("_EmissionColor", Color.white * 0.30f);
        }

        private static float F(string value) => float.Parse(value, CultureInfo.InvariantCulture);
        internal static Transform Piece(string name, Transform parent)
        {
            Load();
            GameObject part = new GameObject("Singularity model " + name);
            part.transform.SetParent(parent, false); part.AddComponent<MeshFilter>().sharedMesh = Meshes[name];
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            // Arc and Boundary parts cast no shadows; every other part does.
            renderer.shadowCastingMode = name == "Arc" || name == "Boundary" ?
                UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
            return part.transform;
        }

        internal static void Glow(Transform part, float amount)
        {
            // One block is shared and rewritten on each call; the amount is clamped to the range 0
            // to 2.
            Block.SetColor("_EmissionColor", Color.white * Mathf.Clamp(amount, 0f, 2f));
            part.GetComponent<Renderer>().SetPropertyBlock(Block);
        }
    }
}
