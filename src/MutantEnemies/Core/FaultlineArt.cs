/*
 * Builds the stone-wave art from an embedded OBJ/MTL model and pools the objects made from it.
 * Load turns each material colour into one texel of a palette texture and each named object into
 * its own mesh, then creates one shared Standard material. Every public entry point calls Load
 * first. Ground segments, wall segments and landing teeth are kept in per-scene stacks under a
 * holder object, which EnsureScenePool rebuilds and prewarms whenever a rent names a different
 * scene. Rent calls reuse or create an object and activate it, Return calls deactivate it and push
 * it back, and TopUp grows the segment pools a few objects per frame.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Lorrato.MutantEnemies.Core;

internal static class FaultlineArt
{
  /// <summary>
  /// Keyed by the object name from each OBJ "o" line; filled by Load.
  /// </summary>
  private static readonly Dictionary<string, Mesh> Meshes = new();
  /// <summary>
  /// Stacks start with capacity for the prewarm counts; entries whose objects were destroyed are
  /// skipped when popped.
  /// </summary>
  private static readonly Stack<FaultlinePooledSegment> GroundPool = new(PrewarmGroundSegments);
  private static readonly Stack<FaultlinePooledSegment> WallPool = new(PrewarmWallSegments);
  private static readonly Stack<FaultlinePooledTooth> ToothPool = new(PrewarmTeeth);
  private static readonly MaterialPropertyBlock Block = new();
  private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
  private static Material _material;
  private static Transform _poolHolder;
  /// <summary>
  /// Handle of the scene the pool holder lives in; -1 means no pool has been built yet.
  /// </summary>
  private static int _poolSceneHandle = -1;
  /// <summary>
  /// Segments made for the current pool, counting prewarmed ones and ones RentSegment builds on
  /// demand; TopUp compares these with the target counts.
  /// </summary>
  private static int _groundCreated;
  private static int _wallCreated;
  /// <summary>
  /// Frame of the last TopUp, so further calls in the same frame do nothing.
  /// </summary>
  private static int _topUpFrame = -1;
  private const int PrewarmGroundSegments = 112, PrewarmWallSegments = 56, PrewarmTeeth = 12,
    TargetGroundSegments = 240, TargetWallSegments = 96, TopUpPerFrame = 6;
  private static bool _shadersWarmed;

  /// <summary>
  /// Grows the pools toward the targets by at most six segments per frame, ground first and then
  /// walls, and does nothing before a pool holder exists. Example: right after prewarm, ground is
  /// at 112 of 240, so 21 frames add 126, and the 22nd frame adds the last 2 ground segments and
  /// then 4 walls.
  /// </summary>
  internal static void TopUp()
  {
    if (_poolHolder == null || Time.frameCount == _topUpFrame) return;
    _topUpFrame = Time.frameCount;
    for (var i = 0; i < TopUpPerFrame; i++)
    {
      if (_groundCreated < TargetGroundSegments) { GroundPool.Push(CreateSegment(false, _poolHolder)); _groundCreated++; }
      else if (_wallCreated < TargetWallSegments) { WallPool.Push(CreateSegment(true, _poolHolder)); _wallCreated++; }
      else break;
    }
  }

  /// <summary>
  /// Both accessors load the model on first use, so they return filled data unless Load throws.
  /// </summary>
  internal static IReadOnlyDictionary<string, Mesh> Parts { get { Load(); return Meshes; } }
  internal static Material Material { get { Load(); return _material; } }

  /// <summary>
  /// Invariant culture makes decimal points in the model files parse the same under any system
  /// locale.
  /// </summary>
  private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

  private static string Read(string ext)
  {
    // The resource name is a fixed prefix plus the extension, "mtl" or "obj". A missing resource
    // throws instead of yielding an empty model.
    using var stream = typeof(FaultlineArt).Assembly.GetManifestResourceStream("Lorrato.MutantEnemies.faultline." + ext) ?? throw new System.InvalidOperationException("Faultline model missing: " + ext);
    using var reader = new StreamReader(stream);
    return reader.ReadToEnd();
  }

  internal static void Install() => Load();

  private static void Load()
  {
    // The material is assigned last, so it marks a completed load. A load that threw earlier
    // leaves it null and the next call starts over, which is why Meshes is cleared first.
    if (_material) return;
    Meshes.Clear();
    var colours = new Dictionary<string, int>();
    var palette = new List<Color>();
    var emission = new List<Color>();
    var current = "";
    foreach (var raw in Read("mtl").Split('\n'))
    {
      // Only two kinds of line matter here: "newmtl" sets the current name, and a "Kd" line with
      // three numbers gives that name the next palette slot. A repeated name throws in
      // colours.Add.
      var t = raw.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
      if (t.Length == 2 && t[0] == "newmtl") current = t[1];
      if (t.Length == 4 && t[0] == "Kd")
      {
        colours.Add(current, palette.Count);
        palette.Add(new Color(F(t[1]), F(t[2]), F(t[3])));
        // Materials named Glow or Hot get an orange emission texel; every other material emits
        // nothing.
        emission.Add(current == "Glow" || current == "Hot" ? new Color(.9f, .35f, .08f) : Color.black);
      }
    }
    // parts and normals keep every v and vn line in file order, because OBJ face indices are
    // 1-based across the whole file, not per object.
    var parts = new List<Vector3>();
    var normals = new List<Vector3>();
    var verts = new List<Vector3>();
    var vn = new List<Vector3>();
    var uv = new List<Vector2>();
    var indices = new List<int>();
    var part = "";
    // Turns the triangles gathered since the last "o" line into a mesh named after that part.
    // Objects with no faces are skipped, and a repeated part name throws.
    void Save()
    {
      if (verts.Count == 0) return;
      var m = new Mesh { name = "Faultline " + part, hideFlags = HideFlags.HideAndDontSave };
      m.SetVertices(verts); m.SetNormals(vn); m.SetUVs(0, uv); m.SetTriangles(indices, 0);
      // UploadMeshData(false) keeps a readable CPU copy of the mesh data.
      m.RecalculateBounds(); m.UploadMeshData(false); Meshes.Add(part, m);
      verts.Clear(); vn.Clear(); uv.Clear(); indices.Clear();
    }
    var material = 0;
    foreach (var raw in Read("obj").Split('\n'))
    {
      var t = raw.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
      if (t.Length == 0) continue;
      switch (t[0])
      {
        case "o": Save(); part = t[1]; break;
        case "v": parts.Add(new Vector3(F(t[1]), F(t[2]), F(t[3]))); break;
        case "vn": normals.Add(new Vector3(F(t[1]), F(t[2]), F(t[3]))); break;
        // Later faces use this palette index until the next usemtl; an unknown material name
        // throws.
        case "usemtl": material = colours[t[1]]; break;
        case "f":
          if (t.Length != 4) throw new System.InvalidOperationException("Faultline model must contain triangles.");
          for (var j = 1; j < 4; j++)
          {
            // Corners are read as v/vt/vn, and the texture index is ignored. Each corner becomes
            // its own vertex, so no vertex is shared between triangles.
            var a = t[j].Split('/');
            verts.Add(parts[int.Parse(a[0]) - 1]);
            vn.Add(normals[int.Parse(a[2]) - 1]);
            // UV x points at the centre of the material's texel. With 5 colours, index 2 gives (2
            // + .5) / 5 = .5.
            uv.Add(new Vector2((material + .5f) / palette.Count, .5f));
            indices.Add(indices.Count);
          }
          break;
      }
    }
    // Flushes the last object, because no later "o" line would do it.
    Save();
    foreach (var required in new[] { "GroundCrest", "WallCrest", "Fissure", "LandingTooth" })
      if (!Meshes.ContainsKey(required)) throw new System.InvalidOperationException("Faultline model incomplete: " + required);
    _material = new Material(Shader.Find("Standard") ?? throw new System.InvalidOperationException("Native lit shader unavailable."))
    {
      name = "Faultline weathered stone and mineral seams",
      mainTexture = Texture(palette, "Faultline stone palette"),
      enableInstancing = true,
      hideFlags = HideFlags.HideAndDontSave,
    };
    _material.SetFloat("_Glossiness", .17f); _material.SetFloat("_Metallic", .05f);
    _material.SetTexture("_EmissionMap", Texture(emission, "Faultline mineral emission"));
    // The base emission is white at .2; Glow overrides it per renderer through the property block.
    _material.EnableKeyword("_EMISSION"); _material.SetColor(EmissionColorId, Color.white * .2f);
    // Stores one texel per material in a single row. Point filtering and clamping make each UV
    // centre read exactly its colour. Apply with makeNoLongerReadable drops the CPU copy.
    static Texture2D Texture(List<Color> values, string name)
    {
      var texture = new Texture2D(values.Count, 1, TextureFormat.RGBA32, false) { name = name };
      texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
      texture.hideFlags = HideFlags.HideAndDontSave;
      texture.SetPixels(values.ToArray()); texture.Apply(false, true);
      return texture;
    }
  }

  /// <summary>
  /// An invalid scene falls back to the active one. The pool is kept while its holder exists and
  /// the scene handle matches. Otherwise the stacks are emptied, the old holder and everything
  /// parked under it are destroyed, and a new holder is built in that scene. It is prewarmed with
  /// 112 ground segments, 56 wall segments and 12 teeth, and the created counts are reset.
  /// </summary>
  private static void EnsureScenePool(Scene scene)
  {
    if (!scene.IsValid()) scene = SceneManager.GetActiveScene();
    if (_poolHolder != null && _poolSceneHandle == scene.handle) return;
    GroundPool.Clear(); WallPool.Clear(); ToothPool.Clear();
    if (_poolHolder) Object.Destroy(_poolHolder.gameObject);
    var pool = new GameObject("Faultline pooled wave segments");
    if (scene.IsValid() && pool.scene != scene) SceneManager.MoveGameObjectToScene(pool, scene);
    _poolHolder = pool.transform; _poolSceneHandle = scene.handle;
    for (var i = 0; i < PrewarmGroundSegments; i++) GroundPool.Push(CreateSegment(false, _poolHolder));
    for (var i = 0; i < PrewarmWallSegments; i++) WallPool.Push(CreateSegment(true, _poolHolder));
    _groundCreated = PrewarmGroundSegments; _wallCreated = PrewarmWallSegments;
    for (var i = 0; i < PrewarmTeeth; i++) ToothPool.Push(CreateTooth(_poolHolder));
  }

  internal static void WarmScene(Scene scene, Vector3 nearPoint)
  {
    Load(); EnsureScenePool(scene);
    // Runs once per process and not at all when there is no graphics device.
    if (_shadersWarmed || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
    _shadersWarmed = true;
    var camera = Camera.main;
    // Placed 1.5 units ahead of the main camera so it is in view, or at nearPoint when there is no
    // main camera.
    var point = camera ? camera.transform.position + camera.transform.forward * 1.5f : nearPoint;
    var object_ = new GameObject("Faultline shader prewarm");
    if (scene.IsValid() && object_.scene != scene) SceneManager.MoveGameObjectToScene(object_, scene);
    object_.transform.position = point;
    // At .0004 scale the crest is only a speck. It is drawn with glow .35 and destroyed after .2
    // seconds.
    object_.transform.localScale = Vector3.one * .0004f;
    object_.AddComponent<MeshFilter>().sharedMesh = Meshes["GroundCrest"];
    var renderer = object_.AddComponent<MeshRenderer>();
    renderer.sharedMaterial = _material; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
    renderer.lightProbeUsage = LightProbeUsage.Off; renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
    Glow(renderer, .35f); Object.Destroy(object_, .2f);
  }

  /// <summary>
  /// Makes a child object that shows one named mesh with the shared material; a name missing from
  /// Meshes throws. Pieces cast no shadows and skip probes and motion vectors. Only the fissure
  /// also ignores shadows from other objects.
  /// </summary>
  private static MeshRenderer CreatePiece(string name, Transform parent, out Transform transform)
  {
    var gameObject = new GameObject("Faultline model " + name);
    transform = gameObject.transform;
    transform.SetParent(parent, false);
    gameObject.AddComponent<MeshFilter>().sharedMesh = Meshes[name];
    var renderer = gameObject.AddComponent<MeshRenderer>();
    renderer.sharedMaterial = _material;
    renderer.shadowCastingMode = ShadowCastingMode.Off;
    renderer.receiveShadows = name != "Fissure";
    renderer.lightProbeUsage = LightProbeUsage.Off;
    renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
    renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
    return renderer;
  }

  private static FaultlinePooledSegment CreateSegment(bool wall, Transform parent)
  {
    var root = new GameObject("Rupture stone wave segment");
    // The root is deactivated before its children are added, so the new segment stays hidden until
    // it is rented.
    root.SetActive(false);
    var rootTransform = root.transform;
    rootTransform.SetParent(parent, false);
    var crest = CreatePiece(wall ? "WallCrest" : "GroundCrest", rootTransform, out var crestTransform);
    var fissure = CreatePiece("Fissure", rootTransform, out var fissureTransform);
    return new FaultlinePooledSegment(wall, rootTransform, crestTransform, crest, fissureTransform, fissure);
  }

  private static FaultlinePooledTooth CreateTooth(Transform parent)
  {
    var renderer = CreatePiece("LandingTooth", parent, out var transform);
    transform.gameObject.SetActive(false);
    return new(transform, renderer);
  }

  /// <summary>
  /// Pops until it finds a live segment, moves it under parent with the given world pose and local
  /// scale, and activates it. When the stack is empty, a new segment is built directly under parent
  /// and counted toward the created totals, which leaves TopUp that much less to add.
  /// </summary>
  internal static FaultlinePooledSegment RentSegment(bool wall, Transform parent, Vector3 position, Quaternion rotation, Vector3 scale)
  {
    Load();
    EnsureScenePool(parent.gameObject.scene);
    var pool = wall ? WallPool : GroundPool;
    while (pool.Count > 0)
    {
      var segment = pool.Pop();
      if (segment.Root == null) continue;
      segment.Root.SetParent(parent, false);
      segment.Root.SetPositionAndRotation(position, rotation);
      segment.Root.localScale = scale;
      segment.Root.gameObject.SetActive(true);
      return segment;
    }
    var created = CreateSegment(wall, parent);
    if (wall) _wallCreated++; else _groundCreated++;
    created.Root.SetPositionAndRotation(position, rotation);
    created.Root.localScale = scale;
    created.Root.gameObject.SetActive(true);
    return created;
  }

  internal static void ReturnSegment(FaultlinePooledSegment segment, bool parentDestroying)
  {
    if (segment == null || segment.Root == null) return;
    // A segment goes back into the pool only when its parent is not being destroyed and it is
    // still in the pool's scene. Otherwise it is left where it is.
    if (parentDestroying || _poolHolder == null || segment.Root.gameObject.scene != _poolHolder.gameObject.scene) return;
    segment.Root.gameObject.SetActive(false);
    segment.Root.SetParent(_poolHolder, false);
    segment.ResetGlow();
    (segment.Wall ? WallPool : GroundPool).Push(segment);
  }

  /// <summary>
  /// Follows the same reuse rule as RentSegment, but teeth keep no created count and get no scale.
  /// </summary>
  internal static FaultlinePooledTooth RentTooth(Transform parent, Vector3 position, Quaternion rotation)
  {
    Load();
    EnsureScenePool(parent.gameObject.scene);
    while (ToothPool.Count > 0)
    {
      var tooth = ToothPool.Pop();
      if (tooth.Root == null) continue;
      tooth.Root.SetParent(parent, false); tooth.Root.SetPositionAndRotation(position, rotation); tooth.Root.gameObject.SetActive(true);
      return tooth;
    }
    var created = CreateTooth(parent);
    created.Root.SetPositionAndRotation(position, rotation); created.Root.gameObject.SetActive(true);
    return created;
  }

  internal static void ReturnTooth(FaultlinePooledTooth tooth, bool parentDestroying)
  {
    if (tooth == null || tooth.Root == null) return;
    if (parentDestroying || _poolHolder == null || tooth.Root.gameObject.scene != _poolHolder.gameObject.scene) return;
    tooth.Root.gameObject.SetActive(false); tooth.Root.SetParent(_poolHolder, false); ToothPool.Push(tooth);
  }

  /// <summary>
  /// Builds a standalone piece that no pool tracks.
  /// </summary>
  internal static Transform Piece(string name, Transform parent)
  {
    Load(); CreatePiece(name, parent, out var transform); return transform;
  }

  /// <summary>
  /// Emission is white scaled by heat, clamped at zero, so heat .35 gives (.35, .35, .35, .35). The
  /// one static block is reused for every call.
  /// </summary>
  internal static void Glow(MeshRenderer renderer, float heat)
  {
    Block.SetColor(EmissionColorId, Color.white * Mathf.Max(0f, heat)); renderer.SetPropertyBlock(Block);
  }

  internal static void Glow(Transform part, float heat)
  {
    // Does nothing when the transform has no MeshRenderer.
    var renderer = part.GetComponent<MeshRenderer>(); if (renderer) Glow(renderer, heat);
  }
}
