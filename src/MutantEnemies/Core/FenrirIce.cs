/*
 * Keeps a grid of ice tiles laid on static walkable floors, wears and melts them, and mirrors
 * every change to other clients. FreezeAt and the RPC add tiles through SetTile, which shapes each
 * tile to its floor face with raycasts and counts it against a Floor record that turns on
 * modifiable contacts for that collider. On the host, FixedUpdate runs ActorPasses every 0.04 s,
 * and each time an actor steps off a tile that tile loses one strength. Changes collect in
 * _changes, and LateUpdate sends them in batches. Tile changes and body exemptions set
 * _contactsDirty, and FixedUpdate then publishes a new snapshot to IceContacts.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    [DisallowMultipleComponent]
    public sealed class FenrirIce : MonoBehaviour
    {
        /// <summary>
        /// Horizontal cell width; Key divides x and z by it, so cell centers sit at whole multiples
        /// of 0.84.
        /// </summary>
        internal const float Size = 0.84f;
        /// <summary>
        /// Vertical cell size, so floors about 0.5 apart in height get different key y values.
        /// </summary>
        private const float HeightStep = .5f;
        private const int BatchLimit = 96;
        /// <summary>
        /// Strength of a new tile; the third departure from a fresh tile takes it through 2 and 1
        /// to 0, which breaks it.
        /// </summary>
        internal const int Fresh = 3;
        /// <summary>
        /// Any strength at or below Broken removes the tile; Melted also removes it but tells the
        /// visuals it melted rather than broke.
        /// </summary>
        private const int Broken = 0, Melted = -1;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component.
        /// </summary>
        internal static FenrirIce Instance { get; private set; }

        /// <summary>
        /// Gates wear so it only runs once the level has been generated and the game is in its main
        /// state.
        /// </summary>
        internal static bool Running => LevelGenerator.Instance != null && LevelGenerator.Instance.Generated && GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main;
        private readonly Dictionary<Vector3Int, IceTile> _tiles = [];
        /// <summary>
        /// Keyed by the surface's FloorId, which IceContacts matches against collider instance ids
        /// in contact pairs.
        /// </summary>
        private readonly Dictionary<int, Floor> _floors = [];
        /// <summary>
        /// Rigidbody instance ids exempt from wear, steering slowdown and contact friction changes.
        /// </summary>
        private readonly HashSet<int> _fenrirBodies = [];
        // An actor cannot stand inside two different ice cubes: one visit, not per-cube dictionaries.
        private readonly Dictionary<int, (Vector3Int Key, IceTile Tile)> _visits = [];
        /// <summary>
        /// Scratch collections reused on every pass so the fixed-step loop does not allocate.
        /// </summary>
        private readonly HashSet<int> _seenActors = [];
        private readonly List<int> _staleActors = [];
        private readonly List<Vector3Int> _hotTiles = [];
        /// <summary>
        /// Pending network updates by cell; a later change to the same cell overwrites the earlier
        /// one, so only the latest strength is sent.
        /// </summary>
        private readonly Dictionary<Vector3Int, (Vector3 Point, int Strength)> _changes = [];
        private readonly IceContacts _contacts = new();
        /// <summary>
        /// Shared hit buffer for EnemyFoot; any hits past 16 are dropped.
        /// </summary>
        private static readonly RaycastHit[] FootHits = new RaycastHit[16];
        private FenrirIceVisuals _visuals;
        private PhotonView _view;
        private int _groundMask;
        private bool _contactsDirty;
        private bool _contactsSubscribed;
        /// <summary>
        /// Fixed-time deadline for the next wear pass and real-time deadline for the next network
        /// flush.
        /// </summary>
        private float _nextWear, _nextSync;

        internal IReadOnlyDictionary<Vector3Int, IceTile> Tiles => _tiles;

        private void Awake()
        {
            Instance = this;
            _view = GetComponent<PhotonView>();
            // Rebuilds Photon's list of RPC receivers so FenrirIceChangesRPC on this component can
            // be found.
            _view?.RefreshRpcMonoBehaviourCache();
            _groundMask = Layers.Default;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            _contacts.Dispose();
            _contactsSubscribed = false;
            // Puts hasModifiableContacts back to its saved value on every collider that still has
            // tiles.
            foreach (Floor floor in _floors.Values) floor.Restore();
            _visuals?.Dispose();
        }

        /// <summary>
        /// Hooks the physics contact callbacks only while at least one tile exists and unhooks them
        /// when the last one goes.
        /// </summary>
        private void SyncContactSubscription()
        {
            bool any = _tiles.Count > 0;
            if (any && !_contactsSubscribed)
            {
                _contacts.Subscribe();
                _contactsSubscribed = true;
                return;
            }
            if (!any && _contactsSubscribed)
            {
                _contacts.Dispose();
                _contactsSubscribed = false;
            }
        }

        internal void SetFenrirBody(int bodyId, bool exempt)
        {
            // Only an actual add or remove marks the contact snapshot dirty.
            bool changed = exempt ? _fenrirBodies.Add(bodyId) : _fenrirBodies.Remove(bodyId);
            _contactsDirty |= changed;
        }
        internal bool IsFenrir(Rigidbody body) => body != null && _fenrirBodies.Contains(body.GetInstanceID());

        /// <summary>Highest walkable static floor under a grounded enemy.</summary>
        internal static bool EnemyFoot(Enemy enemy, out Vector3 point)
        {
            point = default;
            // Returns false unless the enemy is active and its ground sensor reports feet on
            // ground.
            if (enemy == null || !enemy.isActiveAndEnabled || !Native.Get(Native.EnemyFeetOnGround, Native.Read<EnemyGrounded>(Native.EnemyGroundSensor, enemy), false)) return false;
            EnemyRigidbody body = Native.Read<EnemyRigidbody>(Native.EnemyBody, enemy);
            Rigidbody rig = Native.Read<Rigidbody>(Native.RigBody, body);
            if (rig == null) return false;
            // The ray starts 0.5 above the body and is 3 long, so it reaches floors up to 2.5
            // below it.
            Vector3 origin = rig.position + Vector3.up * .5f;
            bool found = false;
            for (int i = Physics.RaycastNonAlloc(origin, Vector3.down, FootHits, 3f, Layers.Default, QueryTriggerInteraction.Ignore),
                j = 0; j < i; j++)
            {
                RaycastHit hit = FootHits[j];
                // Skips colliders on rigidbodies and any face with normal y below 0.68, which is
                // steeper than about 47 degrees.
                if (hit.collider == null || hit.collider.attachedRigidbody != null || hit.normal.y < .68f) continue;
                // RaycastNonAlloc results come in no set order, so the highest qualifying hit is
                // kept.
                if (!found || hit.point.y > point.y) { point = hit.point; found = true; }
            }
            return found;
        }
        /// <summary>Floor point under a grounded controller.</summary>
        internal static bool PlayerFoot(PlayerController controller, out Vector3 point)
        {
            point = default;
            // Any missing part, a kinematic body, not being grounded, standing on an object or
            // tumbling counts as not on the floor.
            if (controller.rb == null || controller.rb.isKinematic || controller.CollisionController == null
                || !controller.CollisionController.Grounded || controller.CollisionGrounded == null
                || Native.Get(Native.PlayerOnObject, controller.CollisionGrounded, false)
                || controller.playerAvatarScript == null || Native.Get(Native.PlayerTumbling, controller.playerAvatarScript, false)) return false;
            point = controller.rb.position;
            // Uses the bottom of the collider bounds as the foot height when a collider exists.
            if (controller.col != null) point.y = controller.col.bounds.min.y;
            return true;
        }

        /// <summary>Nearest cell to a point.</summary>
        internal static Vector3Int Key(Vector3 p)
            => new(Cell(p.x, Size), Cell(p.y, HeightStep), Cell(p.z, Size));
        /// <summary>
        /// Rounds to the nearest cell: with Size 0.84, x = 0.41 gives floor(0.988) = 0 and x = 0.43
        /// gives floor(1.012) = 1.
        /// </summary>
        private static int Cell(float position, float size) => (int)Math.Floor(position / size + .5f);
        internal bool HasIce(Vector3 point) => TileUnder(point, out _);
        /// <summary>
        /// Tries the rounded layer, then the one below, then the one above, so a foot near a layer
        /// boundary still finds a tile that covers it within 0.27.
        /// </summary>
        private bool TileUnder(Vector3 point, out Vector3Int key)
        {
            key = Key(point);
            if (_tiles.TryGetValue(key, out IceTile tile) && tile.Surface.Contains(point, .27f)) return true;
            key.y--;
            if (_tiles.TryGetValue(key, out tile) && tile.Surface.Contains(point, .27f)) return true;
            key.y += 2;
            return _tiles.TryGetValue(key, out tile) && tile.Surface.Contains(point, .27f);
        }

        internal void FreezeAt(Vector3 foot)
        {
            // Does nothing unless a static walkable floor lies within 0.24 of the foot.
            if (!TryFloor(foot, out RaycastHit ground)) return;
            Vector3Int center = Key(ground.point);
            // Prefer the floor at the cell center when it is the same collider and no wall lies between.
            Vector3 intended = new(center.x * Size, ground.point.y, center.z * Size);
            if (TryFloor(intended, out RaycastHit seed) && seed.collider == ground.collider
                && !Physics.Linecast(ground.point + Vector3.up * .13f, seed.point + Vector3.up * .13f, _groundMask, QueryTriggerInteraction.Ignore))
                ground = seed;
            Vector3Int key = Key(ground.point);
            // The key is recomputed from the point that was kept, and an existing tile is never
            // replaced.
            if (_tiles.ContainsKey(key)) return;
            SetTile(key, ground.point, Fresh, ground);
            // A change is queued only if SetTile actually created the tile, because a shape that
            // is too thin is dropped.
            if (_tiles.TryGetValue(key, out IceTile tile)) _changes[key] = (tile.Surface.Center, Fresh);
        }

        /// <summary>
        /// Casts from 0.24 above the point down 0.48, so it accepts only static floors within 0.24
        /// of the point's height with normal y of at least 0.68.
        /// </summary>
        private bool TryFloor(Vector3 point, out RaycastHit hit)
            => Physics.Raycast(point + Vector3.up * .24f, Vector3.down, out hit, .48f, _groundMask,
                QueryTriggerInteraction.Ignore) && hit.normal.y >= .68f && hit.collider.attachedRigidbody == null;

        /// <summary>
        /// Extends the tile from the hit point to each side of its cell, with the cell center plus
        /// or minus 0.42; for point.x = cellX + 0.1, the left reach is 0.52 and the right reach is
        /// 0.32.
        /// </summary>
        private IceSurface Shape(Vector3Int key, RaycastHit ground)
        {
            const float margin = .42f; // Half a cell.
            float cellX = key.x * Size, cellZ = key.z * Size;
            Vector3 point = ground.point;
            return new(ground,
                point.x - Edge(ground, Vector3.left, point.x - cellX + margin),
                point.x + Edge(ground, Vector3.right, cellX + margin - point.x),
                point.z - Edge(ground, Vector3.back, point.z - cellZ + margin),
                point.z + Edge(ground, Vector3.forward, cellZ + margin - point.z));
        }
        /// <summary>
        /// Returns how far the tile may reach in one direction while it stays on floor at the same
        /// height, or 0.
        /// </summary>
        private float Edge(RaycastHit ground, Vector3 direction, float length)
        {
            if (length <= .001f) return 0;
            // Gives the direction a y that keeps it parallel to the floor face, so that the normal
            // dot direction is zero on a slope.
            direction.y = -Vector3.Dot(ground.normal, direction) / ground.normal.y; // Stay on this face.
            // Walls shorten the edge.
            Vector3 edge = direction * length;
            if (Physics.Raycast(ground.point + Vector3.up * .11f, edge.normalized, out RaycastHit wall,
                edge.magnitude, _groundMask, QueryTriggerInteraction.Ignore))
                length *= Mathf.Clamp01((wall.distance - .025f) / edge.magnitude);
            // Up to four probes at 1, 0.65, 0.4225 and about 0.275 of the length; the first one
            // with floor within 0.13 of its height wins.
            for (int i = 0; i < 4; i++)
            {
                Vector3 probe = ground.point + direction * length;
                if (TryFloor(probe, out RaycastHit edgeHit) && Mathf.Abs(edgeHit.point.y - probe.y) < .13f) return length;
                length *= .65f;
            }
            return 0;
        }

        /// <summary>
        /// Strength at or below Broken removes the tile; a positive strength updates an existing
        /// tile or creates one. Only paths that reach the end mark the visuals dirty.
        /// </summary>
        private void SetTile(Vector3Int key, Vector3 position, int strength, RaycastHit? ground = null)
        {
            if (_tiles.TryGetValue(key, out IceTile tile))
            {
                if (strength <= Broken)
                {
                    IceSurface gone = tile.Surface;
                    _tiles.Remove(key);
                    // The record always exists here, because every added tile has created or
                    // counted its floor.
                    Floor floor = _floors[gone.FloorId];
                    // The collider's contact flag goes back to its old value when its last tile is
                    // removed.
                    if (--floor.Count == 0) { floor.Restore(); _floors.Remove(gone.FloorId); }
                    _contactsDirty = true;
                    SyncContactSubscription();
                    _visuals?.Break(gone, strength == Melted);
                }
                else tile.Strength = strength;
            }
            else
            {
                // Breaking a cell that has no tile, such as a repeated or late RPC, is ignored.
                if (strength <= Broken) return;
                if (ground == null)
                {
                    // Without a given hit, as on the RPC path, the floor is found again at the
                    // sent point.
                    if (!TryFloor(position, out RaycastHit found)) return;
                    ground = found;
                }
                IceSurface shape = Shape(key, ground.Value);
                // Drops tiles narrower than 0.06 on either axis.
                if (shape.Right - shape.Left < .06f || shape.Front - shape.Back < .06f) return;
                _tiles.Add(key, new(shape, strength));
                if (!_floors.TryGetValue(shape.FloorId, out Floor floor))
                {
                    floor = new(ground.Value.collider);
                    _floors.Add(shape.FloorId, floor);
                }
                floor.Count++;
                _contactsDirty = true;
                SyncContactSubscription();
            }
            _visuals ??= new(transform);
            _visuals.Dirty(key);
        }

        private void Weaken(Vector3Int key, IceTile tile, int strength)
        {
            SetTile(key, tile.Surface.Center, strength);
            // Queues the surface center, which clients pass back through Key to find the same
            // cell.
            _changes[key] = (tile.Surface.Center, strength);
        }

        /// <summary>
        /// Wears a tile when an actor leaves it. Staying on the same tile object does nothing;
        /// moving off it, or losing ground, removes the visit and lowers the old tile by one.
        /// </summary>
        private void Track(int id, Vector3? position)
        {
            _seenActors.Add(id);
            Vector3Int key = default;
            bool under = position.HasValue && TileUnder(position.Value, out key);
            if (_visits.TryGetValue(id, out (Vector3Int Key, IceTile Tile) old))
            {
                // _tiles[key] is present here because under being true means TileUnder found a
                // tile at this key.
                if (under && key == old.Key && ReferenceEquals(_tiles[key], old.Tile)) return;
                _visits.Remove(id);
                // State identity protects truly alien ice; a newer cube keeps newer length.
                if (_tiles.TryGetValue(old.Key, out IceTile tile) && ReferenceEquals(tile, old.Tile))
                    Weaken(old.Key, tile, tile.Strength - 1);
            }
            if (under && _tiles.TryGetValue(key, out IceTile entered))
                _visits[id] = (key, entered);
        }

        private void ActorPasses()
        {
            _seenActors.Clear();
            foreach (PlayerAvatar player in World.Players)
            {
                if (!World.Alive(player)) continue;
                // Host-local avatar truth mirrors the controller path: physics owns its height.
                PlayerController controller = PlayerController.instance;
                // The local avatar uses the controller's physics foot; remote avatars use the
                // networked grounded flag and the transform position.
                if (World.IsLocal(player) && controller != null && controller.playerAvatarScript == player) Track(player.GetInstanceID(),
                    PlayerFoot(controller, out Vector3 point) ? point : default(Vector3?));
                else Track(player.GetInstanceID(), Native.Get(Native.AvatarGrounded, player, false) // Host truth; never local IsGrounded.
                    ? player.transform.position : null);
            }
            if (EnemyDirector.instance != null) foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
            {
                if (parent == null || !Native.Get(Native.ParentSpawned, parent, false)) continue;
                Enemy enemy = Native.Read<Enemy>(Native.ParentEnemy, parent);
                Rigidbody ownBody = enemy == null ? null : Native.Read<Rigidbody>(Native.RigBody,
                    Native.Read<EnemyRigidbody>(Native.EnemyBody, enemy));
                // Fenrir bodies are not tracked, so any visit they had is dropped below as stale
                // without wear.
                if (enemy == null || IsFenrir(ownBody)) continue;
                Track(enemy.GetInstanceID(),
                    EnemyFoot(enemy, out Vector3 point) ? point : default(Vector3?));
            }
            // Actors not seen in this pass, such as dead or despawned ones, lose their visit with
            // no wear; removal happens after the scan so the dictionary is not changed while it is
            // enumerated.
            _staleActors.Clear();
            foreach (int id in _visits.Keys) if (!_seenActors.Contains(id)) _staleActors.Add(id);
            foreach (int id in _staleActors) _visits.Remove(id);
        }

        private void FixedUpdate()
        {
            // Wear runs only on the host, at most every 0.04 s of fixed time.
            if (_tiles.Count > 0 && Running && World.Host && Time.fixedTime >= _nextWear)
            { _nextWear = Time.fixedTime + .04f; ActorPasses(); }
            // Publishing runs on every client, so contact friction follows each client's own
            // tiles.
            if (_contactsDirty)
            {
                _contactsDirty = false;
                _contacts.Publish(_tiles, _floors.Keys, _fenrirBodies);
            }
        }

        private void LateUpdate()
        {
            // Flushes every 0.08 s; clients that are not the host just discard their queued
            // changes.
            if (_changes.Count > 0 && Time.time >= _nextSync)
            {
                _nextSync = Time.time + .08f;
                if (World.Host && SemiFunc.IsMultiplayer() && _view != null)
                {
                    List<Vector3> points = new(BatchLimit);
                    List<int> strengths = new(BatchLimit);
                    foreach ((Vector3 point, int strength) in _changes.Values)
                    {
                        points.Add(point);
                        strengths.Add(strength);
                        // SendChanges empties both lists, so 200 changes go out as 96, 96 and 8.
                        if (points.Count == BatchLimit) SendChanges(points, strengths);
                    }
                    if (points.Count > 0) SendChanges(points, strengths);
                }
                _changes.Clear();
            }
            // Rebuilds after all of this frame's SetTile calls, so each dirty cell is drawn from
            // its final state.
            _visuals?.Rebuild(_tiles); // Every client, including hosts, after dirty state is complete.
        }
        private void SendChanges(List<Vector3> points, List<int> strengths)
        {
            _view.RPC(nameof(FenrirIceChangesRPC), RpcTarget.Others, points.ToArray(), strengths.ToArray());
            points.Clear();
            strengths.Clear();
        }

        /// <summary>
        /// Rejects the call on the host, from anyone but the master, or with null, mismatched or
        /// oversized arrays, then applies each entry that has a finite point and a strength from
        /// Melted to Fresh.
        /// </summary>
        [PunRPC]
        public void FenrirIceChangesRPC(Vector3[] points, int[] strengths, PhotonMessageInfo info = default)
        {
            if (World.Host || !SemiFunc.MasterOnlyRPC(info) || points == null || strengths == null
                || points.Length != strengths.Length || points.Length > BatchLimit) return;
            for (int i = 0; i < points.Length; i++)
                if (World.Finite(points[i]) && strengths[i] is >= Melted and <= Fresh)
                    SetTile(Key(points[i]), points[i], strengths[i]);
        }

        /// <summary>
        /// Melts tiles within range: every tile for a zero direction, otherwise a forward cone
        /// whose radius is width plus 0.22 per unit along it. For a unit direction with width 0.5,
        /// a tile 4 ahead may be off-axis by up to 1.38. A blocked line of sight spares the tile.
        /// </summary>
        internal void Melt(Vector3 origin, Vector3 direction, float range, float width)
        {
            if (_tiles.Count == 0) return;
            _hotTiles.Clear();
            foreach (KeyValuePair<Vector3Int, IceTile> entry in _tiles)
            {
                Vector3 center = entry.Value.Surface.Center + Vector3.up * .08f, delta = center - origin;
                if (delta.sqrMagnitude > range * range) continue;
                if (direction.sqrMagnitude > 0)
                {
                    float along = Vector3.Dot(delta, direction);
                    if (along < 0 || (delta - direction * along).sqrMagnitude > Mathf.Pow(width + .22f * along, 2)) continue;
                }
                if (!Physics.Linecast(origin, center, _groundMask, QueryTriggerInteraction.Ignore)) _hotTiles.Add(entry.Key);
            }
            // Keys are gathered first because Weaken removes tiles from the dictionary being
            // scanned.
            foreach (Vector3Int key in _hotTiles) Weaken(key, _tiles[key], Melted);
        }

        /// <summary>
        /// Enables modifiable contacts on one floor collider, saves the old flag, and counts the
        /// tiles that rely on it.
        /// </summary>
        private sealed class Floor
        {
            internal readonly Collider Collider;
            internal readonly bool Previous;
            internal int Count;
            internal Floor(Collider collider)
            {
                Collider = collider;
                Previous = collider.hasModifiableContacts;
                collider.hasModifiableContacts = true;
            }
            internal void Restore()
            {
                // Skips a collider that has already been destroyed.
                if (Collider != null) Collider.hasModifiableContacts = Previous;
            }
        }
    }
}
