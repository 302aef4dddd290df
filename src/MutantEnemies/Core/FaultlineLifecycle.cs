/*
 * Runs one ground-rupture wave as a scene object. Init stores the source and origin and, in mode
 * 1, rents a ring of teeth; Add registers path tiles; Fire starts the rupture, once. Each frame,
 * Update either tears the wave down or draws it through the source's NativeAction wrapper, and
 * after firing FixedUpdate checks each tile once for contact as the front reaches it. A tile's
 * local time is seconds since _fire minus its node Delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core {
	public sealed partial class FaultlineWave : MonoBehaviour {
		private Mutations.Faultline _source; private NativeSoundLoop _rumble; private FaultlinePooledDust _dust;
		/// <summary>
		/// Tiles are keyed by node id so duplicates can be rejected; _tileList holds the same tiles
		/// in insertion order for the per-frame loops.
		/// </summary>
		private readonly Dictionary<int, FaultlineTile> _tiles = new Dictionary<int, FaultlineTile>(256);
		private readonly List<FaultlineTile> _tileList = new List<FaultlineTile>(256);
		private readonly List<FaultlinePooledTooth> _teeth = new List<FaultlinePooledTooth>(12);
		private readonly HashSet<ValueTuple<int, int>> _players = new HashSet<ValueTuple<int, int>>();
		private readonly HashSet<ValueTuple<int, int>> _bodies = new HashSet<ValueTuple<int, int>>();
		private readonly Collider[] _hits = new Collider[96];
		/// <summary>
		/// _fire stays -1 until Fire, which is what Fired tests; _lastSound starts far in the past
		/// so the first fracture sound is never throttled.
		/// </summary>
		private double _fire = -1, _lastSound = -100; private Vector3 _forward; private double _born; private bool _released; private double _dustUntil = -1;
		/// <summary>
		/// Cached so NativeAction is not given a freshly created delegate every frame.
		/// </summary>
		private Action _drawFrame, _contactFrame;
		internal int Key { get; private set; }
		internal int Mode { get; private set; }
		internal Vector3 Origin { get; private set; }
		internal IReadOnlyDictionary<int, FaultlineTile> Tiles { get { return _tiles; } }
		internal bool Fired { get { return _fire >= 0; } }
		internal double FiredAt { get { return _fire; } }
		internal bool Finished { get { return Fired && World.Now - _fire > 6; } }
		/// <summary>
		/// Scans every pair in _bodies for this object's instance id as the second item.
		/// </summary>
		internal bool Pushed(PhysGrabObject body) { return _bodies.Any(h => h.Item2 == body.GetInstanceID()); }

		internal void Init(Mutations.Faultline source, int key, int mode, Vector3 origin, Vector3 forward, double stamp) {
			_source = source; Key = key; Mode = mode; Origin = origin; _forward = forward; _born = stamp; transform.position = Vector3.zero;
			// The clip is resolved lazily: the source controller's vacuum buildup sound, else a
			// slow walker part's.
			_rumble = new NativeSoundLoop("rupture.windup", () => NativeSounds.Variant("rupture.windup", () => _source != null && _source.Controller != null ? _source.Controller.animator.slowWalkerAttack.soundVacuumBuildup : NativeSounds.EnemyPart<EnemySlowWalker>()?.animator.slowWalkerAttack.soundVacuumBuildup, 1f, 1f));
			if (mode == 1) {
				// Twelve teeth at 30-degree steps, 1.8 units from the origin; spoke 3 has angle
				// pi/2, so it sits along +x, turned 90 degrees.
				for (int spoke = 0; spoke < 12; spoke++) {
					float angle = spoke * Mathf.PI / 6f;
					FaultlinePooledTooth tooth = FaultlineArt.RentTooth(transform, origin + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * 1.8f, Quaternion.Euler(0, spoke * 30, 0));
					_teeth.Add(tooth);
				}
			}
		}
		internal void Add(int id, FaultlineNode node) {
			// Ids outside 0..MaxNodes-1 and repeated ids are ignored.
			if (id < 0 || id >= FaultlinePaths.MaxNodes || _tiles.ContainsKey(id)) return;
			FaultlineTile tile = new FaultlineTile(node); _tiles.Add(id, tile); _tileList.Add(tile);
		}

		internal void Fire(double stamp) {
			if (Fired) return;
			// The dust is returned by Update once _dustUntil, two seconds on, passes.
			_fire = stamp; _rumble?.Stop(); _dust = FaultlineDust.RentAndPlay(Origin, transform); _dustUntil = World.Now + 2d;
			NativeSounds.Play(NativeSounds.Variant("rupture.impact", () => _source != null && _source.Controller != null ? _source.Controller.animator.slowWalkerAttack.soundImpact : NativeSounds.EnemyPart<EnemySlowWalker>()?.animator.slowWalkerAttack.soundImpact, 0.85f, 1f), Origin, 1f);
			if (GameDirector.instance != null) { GameDirector.instance.CameraShake.ShakeDistance(9f, 4f, 18f, Origin, 0.5f); GameDirector.instance.CameraImpact.ShakeDistance(7f, 4f, 14f, Origin, 0.1f); }
			// Only the host alerts enemies within 18 units.
			if (World.Host && EnemyDirector.instance != null) SemiFunc.EnemyInvestigate(Origin, 18f, false);
		}

		internal void ReleaseVisuals(bool parentDestroying) {
			// The _released flag turns later calls into no-ops, so Update's release followed by
			// OnDestroy's does not return pooled objects twice.
			if (_released) return; _released = true; _rumble?.Stop();
			if (_dust != null) { FaultlineDust.Return(_dust, parentDestroying); _dust = null; }
			for (int index = 0; index < _teeth.Count; index++) FaultlineArt.ReturnTooth(_teeth[index], parentDestroying);
			_teeth.Clear();
			for (int index = 0; index < _tileList.Count; index++) _tileList[index].Dispose(parentDestroying);
		}

		internal void DrawTiles(float age) {
			// Teeth grow from 0.08 to 0.43 tall over the first 0.85 seconds, with glow pulsing
			// between 0.2 and 0.7.
			for (int index = 0; index < _teeth.Count; index++) { FaultlinePooledTooth tooth = _teeth[index]; float height = 0.08f + Mathf.Clamp01(age / 0.85f) * 0.35f; tooth.Root.localScale = new Vector3(0.85f, height, 0.85f); FaultlineArt.Glow(tooth.Renderer, 0.2f + Mathf.Abs(Mathf.Sin(age * 8f)) * 0.5f); }
			for (int index = 0; index < _tileList.Count; index++) {
				FaultlineTile tile = _tileList[index];
				// With Delay 0.8 and fire at 10, t is -0.4 at time 10.4 and 0.51 at 11.31; before
				// firing it is -1.
				float t = Fired ? (float)(World.Now - _fire) - tile.Node.Delay : -1f;
				// The continue skips Build, so a segment returned here is never rebuilt.
				if (t > 0.5f) { tile.Dispose(false); continue; }
				// Before firing, only floor tiles near the start, far out, or (in mode 0) more
				// than 50 degrees off forward are shown; wall tiles never preview.
				bool preview = !tile.Node.Wall && (tile.Node.Delay < 0.5f || tile.Node.Delay > 1.22f || (Mode == 0 && Vector3.Angle(_forward, tile.Node.Direction) > 50f));
				// After firing, segments are built 0.45 seconds before the front arrives.
				if (tile.Root == null && ((!Fired && preview) || (Fired && t > -0.45f))) tile.Build(transform);
				tile.Draw(t, Fired, age);
			}
		}

		private void Update() {
			// Destroy then triggers OnDestroy, whose release is a no-op.
			if (_source == null || !_source.Active || World.Now - _born > 12 || Finished) { ReleaseVisuals(false); Destroy(gameObject); return; }
			if (_dust != null && World.Now >= _dustUntil) { FaultlineDust.Return(_dust, false); _dust = null; }
			_source.NativeAction("wave drawing", _drawFrame ?? (_drawFrame = DrawFrame));
		}
		private void DrawFrame() {
			float age = (float)(World.Now - _born);
			if (!Fired) _rumble?.Update(true, Origin, 0.75f, Mathf.Lerp(0.12f, 0.42f, Mathf.Clamp01(age / 0.8f)));
			DrawTiles(age);
		}
		private void FixedUpdate() {
			if (_source == null || !_source.Active || !Fired) return;
			_source.NativeAction("wave contacts", _contactFrame ?? (_contactFrame = ContactFrame));
		}

		private void ContactFrame() {
			// Passed limits each tile to one check, on the first physics step at or after arrival;
			// it only counts if that step lands within 0.35 seconds (0.55 off host) and Supported
			// holds. Host fracture sounds stay 0.18 seconds apart.
			for (int index = 0; index < _tileList.Count; index++) { FaultlineTile tile = _tileList[index]; float age = (float)(World.Now - _fire) - tile.Node.Delay; if (tile.Passed || age < 0) continue; tile.Passed = true; if (age <= (World.Host ? 0.35f : 0.55f) && Supported(tile.Node)) { Contact(tile.Node); if (World.Host && tile.Node.Wall && World.Now - _lastSound > 0.18) { _lastSound = World.Now; NativeSounds.Play(NativeSounds.Variant("rupture.wall.fracture", () => _source.Controller != null ? _source.Controller.animator.sfxFootstepBig : NativeSounds.EnemyPart<EnemySlowWalker>()?.animator.sfxFootstepBig, .72f, .65f), tile.Node.Point, 1f); _source.WallSound(tile.Node.Point); } } }
		}
		private bool Supported(FaultlineNode node) {
			RaycastHit floor;
			// Floor must lie between 0.6 above and 1.2 below the point and within 0.35 of its
			// stored height.
			if (!FaultlinePaths.Floor(node.Point, _source.OwnerRoot, out floor, 0.6f, 1.2f) || Mathf.Abs(floor.point.y - node.Point.y) > 0.35f) return false;
			if (!node.Wall) return FaultlinePaths.Clear(Origin + Vector3.up * 0.6f, node.Point + Vector3.up * 0.6f, _source.OwnerRoot);
			// Wall nodes need a wall between 0.35 in front and 0.7 behind the point, facing within
			// about 53 degrees (dot above 0.6) of the node normal.
			RaycastHit wall; return FaultlinePaths.Wall(node.Point + node.Normal * 0.35f + Vector3.up * 0.65f, node.Point - node.Normal * 0.7f + Vector3.up * 0.65f, _source.OwnerRoot, out wall) && wall.collider != null && Vector3.Dot(wall.normal, node.Normal) > 0.6f;
		}
		private void OnDestroy() { ReleaseVisuals(true); }
	}
	internal sealed class FaultlineTile {
		internal readonly FaultlineNode Node; internal FaultlinePooledSegment Segment; internal bool Passed; internal Transform Root { get { return Segment == null ? null : Segment.Root; } }
		internal FaultlineTile(FaultlineNode node) { Node = node; }
		/// <summary>
		/// Wall segments are raised 0.7 and face up with the wall normal as up; floor segments
		/// point along the ray; Width scales x.
		/// </summary>
		internal void Build(Transform parent) { Segment = FaultlineArt.RentSegment(Node.Wall, parent, Node.Point + (Node.Wall ? Vector3.up * 0.7f : Vector3.zero), Node.Wall ? Quaternion.LookRotation(Vector3.up, Node.Normal) : Quaternion.LookRotation(Node.Direction, Node.Normal), new Vector3(Node.Width, 1, 1)); }
		internal void Draw(float t, bool fired, float age) {
			if (Segment == null || Segment.Root == null) return;
			// Before firing, height shimmers between 0.018 and 0.036. In the last 0.5 s before
			// arrival it rises cubically from 0.02 to 0.16, then jumps to 1 and eases to 0.02
			// between t 0.07 and 0.37.
			float height = !fired ? 0.018f + Mathf.Abs(Mathf.Sin(age * 18f)) * 0.018f : t < 0 ? 0.02f + Mathf.Pow(Mathf.Clamp01((t + 0.5f) / 0.5f), 3f) * 0.14f : Mathf.Lerp(1f, 0.02f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.07f) / 0.3f)));
			Segment.Rock.localScale = new Vector3(1, height * (Node.Wall ? 1.6f : 1), 1);
			Segment.Rock.localPosition = Vector3.up * (-0.015f + Mathf.Sin(age * 33f) * 0.005f * (t < 0 ? 1 : 0));
			// After firing, glow peaks at 1.5 when t is 0.08 and reaches zero half a second either
			// side of that.
			float glow = fired ? Mathf.Clamp01(1f - Mathf.Abs(t - 0.08f) * 2f) * 1.5f : 0.18f + Mathf.Abs(Mathf.Sin(age * 6f)) * 0.18f;
			Segment.Glow(glow, glow + 0.15f);
			Segment.Vein.localScale = new Vector3(1, 1, Mathf.Lerp(0.6f, 1, Mathf.Clamp01(age / 0.6f)));
		}
		internal void Dispose(bool parentDestroying) { if (Segment == null) return; FaultlineArt.ReturnSegment(Segment, parentDestroying); Segment = null; }
	}
}
