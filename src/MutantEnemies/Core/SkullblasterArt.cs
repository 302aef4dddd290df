/*
 * Builds and caches the Skullblaster's meshes, materials and procedural textures on first access,
 * preloads borrowed game laser sounds, and keeps a per-scene pool of inactive beam-effect objects.
 * The skull parts come from an embedded MTL/OBJ pair that is parsed into one mesh per OBJ object.
 * All of those meshes share one lit material whose albedo and emission atlases hold one 32-pixel
 * tile per MTL colour. WarmScene is the scene-time entry point: it runs Prewarm and WarmAudio,
 * rebuilds the beam pool when the scene changes, and draws four tiny short-lived renderers at most
 * once so their shaders are ready before the first beam. RentBeam and ReturnBeam move beam objects
 * between the stack and active use, and a returned beam that no longer matches the holder's scene
 * is destroyed instead of pooled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// Shared meshes, materials, textures, sounds and pooled beam effects for the
/// Skullblaster enemy. The skull model is read from an embedded OBJ/MTL pair.
/// </summary>
internal static class SkullblasterArt
{
    internal static readonly Color Cyan = new(0.24f, 0.88f, 1f, 1f);
    internal static readonly Color PaleCyan = new(0.76f, 0.98f, 1f, 1f);

    /// <summary>
    /// Acts as the loaded flag for the OBJ data: EnsureObjLoaded returns early once this is set,
    /// and it is only assigned after every required mesh has been parsed.
    /// </summary>
    static Material? _skullMaterial;
    static Material? _tentacleMat;
    /// <summary>
    /// Maps each OBJ object name to its mesh. It is cleared at the start of each load attempt, so a
    /// load that threw is rebuilt from scratch on the next access.
    /// </summary>
    private static readonly Dictionary<string, Mesh> ObjMeshes = new();
    static Mesh? _cylinder;
    static Mesh? _streamCylinder;
    static Mesh? _sphere;
    static Mesh? _ring;
    static Texture2D? _plasmaFlowTex;
    static Texture2D? _glowDotTex;
    static Texture2D? _beamRibbonTex;
    static Material? _coreMat, _streamMat, _ribbonCoreMat, _ribbonGlowMat, _sheathMat, _auraMat, _eyeMat, _lineMat, _vfxMeshMat, _particleMat;
    /// <summary>
    /// Sets how many inactive beams are created each time a pool is built, and also the stack's
    /// initial capacity. Renting more beams than are pooled creates extra ones on demand.
    /// </summary>
    private const int PrewarmBeamCount = 2;
    static Transform? _poolHolder;
    private static readonly Stack<SkullblasterBeamEffect> BeamPool = new(PrewarmBeamCount);
    /// <summary>
    /// Scene handle the current pool holder belongs to, or -1 before any pool exists;
    /// EnsureBeamPool compares it against the requested scene.
    /// </summary>
    private static int _poolSceneHandle = -1;
    /// <summary>
    /// Once set, later WarmScene calls skip the shader warmup, even in new scenes.
    /// </summary>
    static bool _shadersWarmed;

    // ---- materials and compatibility-safe meshes ---------------------------------
    // They initialize on demand.
    internal static IReadOnlyDictionary<string, Mesh> Parts { get { EnsureObjLoaded(); return ObjMeshes; } }

    /// <summary>
    /// Reading this forces the OBJ/MTL load, which either sets _skullMaterial or throws, so the
    /// null-forgiving return holds whenever the getter returns.
    /// </summary>
    internal static Material SkullMaterial { get { EnsureObjLoaded(); return _skullMaterial!; } }
    internal static Material TentacleArmorMaterial => _tentacleMat ??= BuildTentacleMaterial();
    /// <summary>
    /// The two cylinders differ in segment count and V tiling: 18 segments with V running 0 to 1,
    /// versus 20 segments with V running 0 to 2.5, so a stream texture repeats 2.5 times along a
    /// unit beam.
    /// </summary>
    internal static Mesh CylinderMesh => _cylinder ??= BuildCylinder(18, 1f);
    internal static Mesh StreamCylinderMesh => _streamCylinder ??= BuildCylinder(20, 2.5f);
    /// <summary>
    /// Two subdivision passes turn the 8-face octahedron into 8 × 4 × 4 = 128 triangles.
    /// </summary>
    internal static Mesh SphereMesh => _sphere ??= BuildOctaSphere(2);
    /// <summary>
    /// RingMesh and ShockRingMesh resolve to the same OBJ mesh, and RingMesh also caches it in
    /// _ring. Every Parts-based getter triggers the OBJ load.
    /// </summary>
    internal static Mesh RingMesh => _ring ??= Parts["ShockRing"];
    internal static Mesh HelixMesh => Parts["BeamHelix"];
    internal static Mesh ShockRingMesh => Parts["ShockRing"];
    internal static Mesh BurstCrownMesh => Parts["BurstCrown"];
    /// <summary>
    /// The laser materials differ only in name, tint, texture and the trailing additive flag, which
    /// selects the shader chain and blend setup in MakeLaserMaterial.
    /// </summary>
    internal static Material CoreMaterial => _coreMat ??= MakeLaserMaterial("Skullblaster white core", Color.white);
    internal static Material StreamMaterial => _streamMat ??= MakeLaserMaterial(
        "Skullblaster plasma stream",
        new Color(0.55f, 0.94f, 1f, 0.72f),
        PlasmaFlowTexture);

    internal static Material RibbonCoreMaterial => _ribbonCoreMat ??= MakeLaserMaterial(
        "Skullblaster ribbon core",
        new Color(0.7f, 0.95f, 1f, 0.72f),
        BeamRibbonTexture,
        true);
    internal static Material RibbonGlowMaterial => _ribbonGlowMat ??= MakeLaserMaterial(
        "Skullblaster ribbon glow",
        new Color(0.06f, 0.7f, 1f, 0.34f),
        BeamRibbonTexture,
        true);
    internal static Material SheathMaterial => _sheathMat ??= MakeLaserMaterial(
        "Skullblaster cyan sheath",
        new Color(0.1f, 0.78f, 1f, 0.34f),
        BeamRibbonTexture);
    internal static Material AuraMaterial => _auraMat ??= MakeLaserMaterial(
        "Skullblaster outer aura",
        new Color(0.06f, 0.58f, 0.98f, 0.16f),
        BeamRibbonTexture);
    // Mid-tone cyan keeps the eyes and runes visibly bright without turning
    // the whole enemy into a flat neon volume.
    internal static Material EyeMaterial => _eyeMat ??= MakeLaserMaterial("Skullblaster cyan eye", new Color(0.28f, 0.9f, 1f, 0.92f));
    internal static Material LineMaterial => _lineMat ??= MakeLaserMaterial("Skullblaster aim line", new Color(0.2f, 0.9f, 1f, 0.92f));
    internal static Material VfxMeshMaterial => _vfxMeshMat ??= MakeLaserMaterial("Skullblaster cyan helix", new Color(0.16f, 0.85f, 1f, 0.88f));
    internal static Material ParticleMaterial => _particleMat ??= MakeLaserMaterial("Skullblaster spark particle", new Color(0.35f, 0.92f, 1f, 0.9f), GlowDotTexture, true);

    /// <summary>
    /// Each texture is generated on the CPU once, then uploaded and made non-readable by its
    /// builder.
    /// </summary>
    internal static Texture2D PlasmaFlowTexture => _plasmaFlowTex ??= BuildPlasmaFlowTexture();
    internal static Texture2D GlowDotTexture => _glowDotTex ??= BuildGlowDotTexture();
    internal static Texture2D BeamRibbonTexture => _beamRibbonTex ??= BuildBeamRibbonTexture();

    /// <summary>
    /// Touches each lazy property so that the meshes, materials and textures behind them exist
    /// before gameplay. Textures are built indirectly through the materials that use them. After a
    /// successful first call, repeated calls only read cached fields.
    /// </summary>
    internal static void Prewarm()
    {
        // The skull model needs a lit shader; skip it when none is available.
        if (Shader.Find("Standard") != null || Shader.Find("Semiwork/Standard") != null || Shader.Find("Sprites/Default") != null)
            EnsureObjLoaded();
        // The discards exist only to run each getter's ??= initialisation.
        _ = CylinderMesh;
        _ = StreamCylinderMesh;
        _ = SphereMesh;
        _ = RingMesh;
        _ = TentacleArmorMaterial;
        _ = CoreMaterial;
        _ = StreamMaterial;
        _ = RibbonCoreMaterial;
        _ = RibbonGlowMaterial;
        _ = SheathMaterial;
        _ = AuraMaterial;
        _ = EyeMaterial;
        _ = LineMaterial;
        _ = VfxMeshMaterial;
        _ = ParticleMaterial;
    }
    /// <summary>
    /// Each Preload call pairs a key with a resolver that reads a sound field from an existing
    /// enemy component, plus two tuning values that are passed through unchanged.
    /// </summary>
    internal static void WarmAudio()
    {
        // Borrow the game's own laser sounds and warm the beam loop, falling
        // back to the charge cue when no loop is available.
        Sound? cue = NativeSounds.Preload(
            "skullblaster.charge",
            () => NativeSounds.EnemyPart<EnemyCeilingEye>()?.eyeAnim?.sfxLaserBuildup,
            1.24f,
            0.95f);
        NativeSounds.Preload(
            "skullblaster.fire",
            () => NativeSounds.EnemyPart<EnemyBeamer>()?.laser?.soundLaserStart,
            1.16f,
            1.00f);
        Sound? loop = NativeSounds.Preload(
            "skullblaster.beam.loop",
            () => NativeSounds.EnemyPart<EnemyBeamer>()?.laser?.soundLaserLoop,
            1.14f,
            0.85f);
        NativeSounds.Preload(
            "skullblaster.beam.impact",
            () => NativeSounds.EnemyPart<EnemyBeamer>()?.laser?.soundLaserHitStart,
            1.08f,
            0.88f);
        NativeSounds.Preload(
            "skullblaster.beam.end",
            () => NativeSounds.EnemyPart<EnemyBeamer>()?.laser?.soundLaserEnd,
            1.12f,
            0.82f);
        // Only the charge and loop results are kept. The loop falls back to the charge cue, and
        // WarmOnce receives null if both are missing.
        if (loop == null) loop = cue;
        NativeSoundLoop.WarmOnce(loop);
    }

    /// <summary>
    /// Scene-time warm path: prepare the beam pool and audio, then submit the
    /// shared materials once through tiny hidden renderers so their shaders
    /// are compiled before the first beam.
    /// </summary>
    internal static void WarmScene(Scene scene, Vector3 nearPoint)
    {
        // Prewarm runs first, so the meshes and materials read below already exist when the warmup
        // renderers are spawned.
        Prewarm();
        WarmAudio();
        // An invalid scene, such as default(Scene), is replaced by the active scene before both
        // the pool and the warmup objects are placed.
        if (!scene.IsValid()) scene = SceneManager.GetActiveScene();

        // The warmup renderers are hidden and millimetre-small in front of the camera.
        EnsureBeamPool(scene);

        // The flag is set before spawning, so warmup runs at most once. A Null graphics device
        // returns before the flag is set, which means a later call with a real device can still
        // warm.
        if (_shadersWarmed || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        _shadersWarmed = true;

        Camera? cam = Camera.main;
        // Places the renderers 1.5 units ahead of the main camera so they fall in view; without a
        // main camera, the caller's nearPoint is used.
        Vector3 p = cam != null ? cam.transform.position + cam.transform.forward * 1.5f : nearPoint;
        // Only these four materials are submitted: the lit skull material plus the stream, ribbon
        // and sheath laser materials.
        SpawnShaderWarmup(scene, p, "skull", Parts["UpperCranium"], SkullMaterial);
        SpawnShaderWarmup(scene, p, "stream", CylinderMesh, StreamMaterial);
        SpawnShaderWarmup(scene, p, "ribbon", CylinderMesh, RibbonCoreMaterial);
        SpawnShaderWarmup(scene, p, "sheath", CylinderMesh, SheathMaterial);
    }

    /// <summary>
    /// Creates one tiny renderer in the target scene and schedules its destruction after 0.2
    /// seconds. At a scale of 0.0004, a unit-radius cylinder becomes 0.0008 units wide.
    /// </summary>
    private static void SpawnShaderWarmup(Scene scene, Vector3 pos, string tag, Mesh mesh, Material mat)
    {
        GameObject go = new GameObject("Skullblaster shader prewarm " + tag); // Short-lived render-state warmup.
        // A new GameObject lands in the active scene; moving it places the warmup in the requested
        // scene instead.
        if (scene.IsValid() && go.scene != scene) SceneManager.MoveGameObjectToScene(go, scene);
        go.transform.position = pos;
        go.transform.localScale = Vector3.one * 0.0004f;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        // GPU-only warmup: no shadow, light-probe, or reflection-probe work. The
        // object is destroyed shortly afterwards.
        Renderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.lightProbeUsage = LightProbeUsage.Off;
        r.reflectionProbeUsage = ReflectionProbeUsage.Off;
        r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        UnityEngine.Object.Destroy(go, 0.2f);
    }

    /// <summary>
    /// Keeps one pool holder per scene handle. If the holder is alive and the scene matches,
    /// nothing happens. Otherwise the stack is emptied, the old holder is destroyed along with any
    /// beams still parented to it, and PrewarmBeamCount fresh inactive beams are created under a
    /// new holder.
    /// </summary>
    private static void EnsureBeamPool(Scene scene)
    {
        if (!scene.IsValid()) scene = SceneManager.GetActiveScene();
        // Unity's overloaded null check treats a holder destroyed by scene unload as null, which
        // forces a rebuild.
        if (_poolHolder != null && _poolSceneHandle == scene.handle) return;
        // Clearing the stack drops references to the old holder's beams, which are destroyed along
        // with that holder on the next line.
        BeamPool.Clear();
        if (_poolHolder != null) UnityEngine.Object.Destroy(_poolHolder.gameObject);
        GameObject obj = new GameObject("Skullblaster pooled beams"); // One persistent pool per gameplay scene.
        if (scene.IsValid() && obj.scene != scene) SceneManager.MoveGameObjectToScene(obj, scene);
        _poolHolder = obj.transform;
        _poolSceneHandle = scene.handle;
        for (int i = 0; i < PrewarmBeamCount; i++) BeamPool.Push(CreateBeam(_poolHolder));
    }

    private static SkullblasterBeamEffect CreateBeam(Transform parent)
    {
        GameObject go = new GameObject("Skullblaster beam effect"); // Pooled VFX object.
        go.SetActive(false); // Keep Awake/OnEnable from running until the beam is rented.
        go.transform.SetParent(parent, false);
        return go.AddComponent<SkullblasterBeamEffect>();
    }

    /// <summary>
    /// Pops pooled beams until it finds one that still exists, then re-parents it under the holder
    /// and activates it. When the stack runs out, a new beam is created, so the pool grows rather
    /// than returning nothing.
    /// </summary>
    internal static SkullblasterBeamEffect? RentBeam(Scene scene)
    {
        Prewarm();
        if (!scene.IsValid()) scene = SceneManager.GetActiveScene();
        EnsureBeamPool(scene);
        while (BeamPool.Count > 0)
        {
            SkullblasterBeamEffect? beam = BeamPool.Pop();
            // Unity's == null also catches beams whose objects were destroyed while pooled; those
            // entries are simply dropped.
            if (beam == null) continue;
            beam.transform.SetParent(_poolHolder, false);
            beam.gameObject.SetActive(true);
            return beam;
        }
        // _poolHolder is non-null here because EnsureBeamPool has just run for this scene.
        SkullblasterBeamEffect created = CreateBeam(_poolHolder!);
        created.gameObject.SetActive(true);
        return created;
    }

    /// <summary>
    /// Null or already-destroyed beams are ignored. Every other beam is reset first, then either
    /// pushed back inactive under the holder or destroyed.
    /// </summary>
    internal static void ReturnBeam(SkullblasterBeamEffect? beam)
    {
        if (beam == null || beam.gameObject == null) return;
        beam.ResetForPool();
        // A beam rented in scene A and returned after the holder was rebuilt for scene B fails
        // this scene check, so it is deactivated and destroyed rather than pooled.
        if (_poolHolder == null || beam.gameObject.scene != _poolHolder.gameObject.scene)
        {
            beam.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(beam.gameObject);
            return;
        }
        beam.gameObject.SetActive(false);
        beam.transform.SetParent(_poolHolder, false);
        BeamPool.Push(beam);
    }

    /// <summary>
    /// Reads the backing fields directly, so it reports false until Prewarm or the individual
    /// getters have built them, and reading it never triggers a load. It checks five of the eight
    /// required part names and four of the laser materials.
    /// </summary>
    internal static bool AssetsHealthy =>
        _skullMaterial != null &&
        ObjMeshes.ContainsKey("UpperCranium") &&
        ObjMeshes.ContainsKey("LowerMandible") &&
        ObjMeshes.ContainsKey("BeamHelix") &&
        ObjMeshes.ContainsKey("ShockRing") &&
        ObjMeshes.ContainsKey("BurstCrown") &&
        _cylinder != null && _streamCylinder != null && _sphere != null &&
        _coreMat != null && _streamMat != null && _sheathMat != null && _lineMat != null;

    /// <summary>
    /// Appends the extension to the fixed resource prefix. A missing resource throws rather than
    /// yielding empty text.
    /// </summary>
    private static string ReadEmbedded(string ext)
    {
        using Stream stream = typeof(SkullblasterArt).Assembly.GetManifestResourceStream($"Lorrato.MutantEnemies.skullblaster.{ext}")
            ?? throw new InvalidOperationException($"Skullblaster model missing: {ext}");
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }
    /// <summary>
    /// Invariant culture makes decimal points parse the same under comma-decimal locales; malformed
    /// numbers throw FormatException.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses the MTL into material indices and colours, then the OBJ into per-object meshes, then
    /// checks that all eight required parts exist, and finally builds the lit material and its
    /// atlases. Any throw leaves _skullMaterial null, so the next accessor retries the full parse.
    /// </summary>
    private static void EnsureObjLoaded()
    {
        if (_skullMaterial != null) return;
        ObjMeshes.Clear();
        // Material names map to tile positions in Kd order. colors and emissionColors are parallel
        // lists that share the same indices.
        Dictionary<string, int> materialIndex = new();
        List<Color> colors = new();
        List<Color> emissionColors = new();
        string currentMaterial = "";
        foreach (string raw in ReadEmbedded("mtl").Split('\n'))
        {
            string[] t = raw.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A newmtl name applies to the Kd lines that follow it; a Kd line before any newmtl is
            // recorded under the empty name.
            if (t.Length == 2 && t[0] == "newmtl") currentMaterial = t[1];
            if (t.Length == 4 && t[0] == "Kd")
            {
                // If a material has several Kd lines, its index points to the latest one, and each
                // earlier colour still occupies its own tile.
                materialIndex[currentMaterial] = colors.Count;
                colors.Add(new(F(t[1]), F(t[2]), F(t[3])));
                // Cyan materials glow; everything else has no emission.
                emissionColors.Add(currentMaterial switch
                {
                    "CyanCore" => new(0.65f, 0.98f, 1f),
                    "CyanCrack" => new(0.16f, 0.72f, 0.92f),
                    _ => Color.black
                });
            }
        }

        // OBJ indices are global, so source positions, texture coordinates and
        // normals are kept for the whole file while each object gets its own
        // unrolled vertex lists.
        List<Vector3> positions = new(), sourceNormals = new();
        List<Vector2> texCoords = new();
        List<Vector3> verts = new(), normals = new();
        List<Vector2> uvs = new();
        List<int> tris = new();
        // name stays null until the first "o" line. Save skips unnamed data without clearing it,
        // so faces before that line become part of the first named object.
        string? name = null;
        // Turns the accumulated corners into a mesh under the current name, then clears only the
        // per-object lists; the source position, UV and normal lists keep growing. A repeated
        // object name replaces the earlier mesh. UploadMeshData(false) keeps the CPU copy
        // readable.
        void Save()
        {
            if (verts.Count == 0 || string.IsNullOrEmpty(name)) return;
            Mesh mesh = new Mesh { name = "Skullblaster " + name, hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(verts); mesh.SetNormals(normals); mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0); mesh.RecalculateBounds(); mesh.UploadMeshData(false);
            ObjMeshes[name!] = mesh;
            verts.Clear(); normals.Clear(); uvs.Clear(); tris.Clear();
        }
        // Holds the tile index from the latest usemtl line; faces before any usemtl use tile 0.
        int current = 0;
        foreach (string raw in ReadEmbedded("obj").Split('\n'))
        {
            string[] t = raw.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) continue;
            switch (t[0])
            {
                // Starting a new object first flushes the previous one into a mesh.
                case "o": Save(); name = t[1]; break;
                case "v": positions.Add(new(F(t[1]), F(t[2]), F(t[3]))); break;
                case "vt": texCoords.Add(new(F(t[1]), F(t[2]))); break;
                case "vn": sourceNormals.Add(new(F(t[1]), F(t[2]), F(t[3]))); break;
                // An unknown material name throws KeyNotFoundException.
                case "usemtl": current = materialIndex[t[1]]; break;
                case "f":
                    // A face line must have exactly three corners after the "f" token.
                    if (t.Length != 4)
                        throw new InvalidOperationException("Skullblaster model must be triangulated.");
                    for (int corner = 1; corner <= 3; corner++)
                    {
                        // OBJ indices are 1-based, hence the subtraction of one on each lookup.
                        string[] index = t[corner].Split('/');
                        verts.Add(positions[int.Parse(index[0], CultureInfo.InvariantCulture) - 1]);
                        // For example, with 6 MTL colours and current = 2, the fallback UV is
                        // (2.5/6, 0.5) ≈ (0.417, 0.5), the centre of the third tile.
                        bool hasTextureCoordinate = index.Length >= 2 && !string.IsNullOrEmpty(index[1]);
                        // Without a texture coordinate, sample the centre of the
                        // current material's atlas tile.
                        uvs.Add(hasTextureCoordinate
                            ? texCoords[int.Parse(index[1], CultureInfo.InvariantCulture) - 1]
                            : new((current + 0.5f) / colors.Count, 0.5f));
                        // Each corner must carry a normal index in its third slash field; without
                        // it, the lookup throws.
                        normals.Add(sourceNormals[int.Parse(index[2], CultureInfo.InvariantCulture) - 1]);
                        // Vertices are unrolled per corner, so the index list is just 0, 1, 2, 3,
                        // … and no vertex is shared between faces.
                        tris.Add(tris.Count);
                    }
                    break;
            }
        }
        // Flushes the final object, which has no following "o" line to trigger Save.
        Save();
        foreach (string required in new[] {
            "UpperCranium", "EyeRunes", "LowerMandible", "ThroatReactor",
            "TailFin", "BeamHelix", "ShockRing", "BurstCrown" })
        {
            if (!ObjMeshes.ContainsKey(required))
                throw new InvalidOperationException($"Skullblaster model incomplete: {required}");
        }
        // Builds an atlas of width count × 32 and height 32, with one tile per material in MTL
        // order. Per-pixel noise comes from an integer hash of the tile index and pixel
        // coordinates, so the output is deterministic. For example, 6 materials give a 192 × 32
        // atlas. Point filtering and clamping keep sampling crisp inside each tile.
        Texture2D GritAtlasTex(List<Color> values, string name, bool emissionMap)
        {
            const int e = 32;
            int w = values.Count * e;
            Texture2D t = new(w, e, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            Color[] pixels = new Color[w * e];
            for (int material = 0; material < values.Count; material++)
            {
                Color baseColor = values[material];
                // The last two MTL entries are treated as the cyan tiles, so the emission map only
                // lines up when the cyan materials are listed last.
                bool cyanTile = material >= values.Count - 2;
                for (int v = 0; v < e; v++) for (int u = 0; u < e; u++)
                {
                    int h = material * 73856093 ^ u * 19349663 ^ v * 83492791;
                    h = unchecked((h ^ (h >>> 13)) * 1540483477);
                    // The low 8 bits of the mixed hash map n onto the range [-0.5, 0.5].
                    float n = (((uint)(h ^ (h >>> 15))) & 255) / 255f - 0.5f;
                    if (emissionMap)
                    {
                        // Only the last two (cyan) tiles emit, with a light grain
                        // that keeps the runes legible.
                        float grain = cyanTile ? .85f + .25f * n : 0f;
                        pixels[v * w + material * e + u] = baseColor * grain;
                    }
                    else
                    {
                        // Per-material grain plus a row pattern on the spine
                        // tiles gives the bone a hard, chipped surface.
                        float albedoGrain = material switch
                        {
                            3 => .03f,
                            4 or 5 => .14f,
                            _ => .09f
                        };
                        // Tiles 4 and 5 get stripes: every fourth row is 4% brighter and the other
                        // rows 2% darker. Other tiles darken by 7% on pixels where n is above
                        // 0.34.
                        float row = material is 4 or 5 ? (v % 4 == 0 ? .04f : -.02f) : (n > .34f ? -.07f : 0f);
                        // For example, tile 4 at v = 0 with n = 0.2 gives g = 1 + 0.2 × 0.14 +
                        // 0.04 = 1.068, and each channel is then clamped to at most 1.
                        float g = 1f + n * albedoGrain + row;
                        pixels[v * w + material * e + u] = new(
                            Mathf.Clamp01(baseColor.r * g),
                            Mathf.Clamp01(baseColor.g * g),
                            Mathf.Clamp01(baseColor.b * g), 1f);
                    }
                }
            }
            // Apply with makeNoLongerReadable set frees the CPU copy after the upload.
            t.SetPixels(pixels); t.Apply(false, true); return t;
        }

        // A gritty albedo atlas from the material colours gives the lit shader
        // a hard bone surface; the cyan tiles drive the emission map.
        Shader shader = Shader.Find("Standard") ?? Shader.Find("Semiwork/Standard") ?? Shader.Find("Sprites/Default")
            ?? throw new InvalidOperationException("Skullblaster lit shader unavailable.");
        // The HasProperty checks below let the material work with a fallback shader that lacks
        // gloss, metallic or emission slots.
        _skullMaterial = new Material(shader) { name = "Skullblaster painted bone, steel and cyan runes", mainTexture = GritAtlasTex(colors, "Skullblaster painted bone atlas", false), enableInstancing = true, hideFlags = HideFlags.HideAndDontSave };
        if (_skullMaterial.HasProperty("_Glossiness")) _skullMaterial.SetFloat("_Glossiness", .08f);
        if (_skullMaterial.HasProperty("_Metallic")) _skullMaterial.SetFloat("_Metallic", .04f);
        // The emission colour scales the map: a CyanCore texel with grain 0.85 emits about (0.30,
        // 0.46, 0.47) after the 0.55 factor.
        if (_skullMaterial.HasProperty("_EmissionMap"))
        {
            _skullMaterial.SetTexture("_EmissionMap", GritAtlasTex(emissionColors, "Skullblaster emission atlas", true));
            _skullMaterial.EnableKeyword("_EMISSION");
            _skullMaterial.SetColor("_EmissionColor", Color.white * .55f);
        }
    }

    /// <summary>
    /// Uses the same shader chain as the skull and produces a dark, untextured tinted material with
    /// a faint emission; it is built on first TentacleArmorMaterial access.
    /// </summary>
    private static Material BuildTentacleMaterial()
    {
        Shader shader = Shader.Find("Standard") ?? Shader.Find("Semiwork/Standard") ?? Shader.Find("Sprites/Default")
            ?? throw new InvalidOperationException("Skullblaster tentacle shader unavailable.");
        Material mat = new(shader)
        {
            name = "Skullblaster dark skeletal spine sheath",
            color = new Color(.11f, .13f, .16f, 1f),
            enableInstancing = true,
            hideFlags = HideFlags.HideAndDontSave
        };
        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", .25f);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", .35f);
        // Keep the recessed cable channels visible in a fogged corridor without
        // turning every spine into a second neon source.
        if (mat.HasProperty("_EmissionColor"))
        {
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", new Color(.02f, .1f, .14f));
        }
        return mat;
    }

    /// <summary>
    /// Instantiates one named OBJ part as a child renderer with the shared skull material; an
    /// unknown part name throws KeyNotFoundException.
    /// </summary>
    internal static Transform Piece(string partName, Transform parent)
    {
        EnsureObjLoaded();
        GameObject obj = new GameObject("Skullblaster " + partName);
        obj.transform.SetParent(parent, false);
        obj.AddComponent<MeshFilter>().sharedMesh = ObjMeshes[partName];
        MeshRenderer mr = obj.AddComponent<MeshRenderer>();
        mr.sharedMaterial = _skullMaterial;
        bool skipShadow = partName is "EyeRunes" or "BeamHelix" or "ShockRing"
            or "BurstCrown";
        // Glow-only parts (runes, helix, ring and crown) neither cast nor receive shadows, while
        // solid parts do both.
        mr.shadowCastingMode = skipShadow ? ShadowCastingMode.Off : ShadowCastingMode.On;
        mr.receiveShadows = !skipShadow;
        mr.lightProbeUsage = LightProbeUsage.Off;
        mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
        mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        return obj.transform;
    }

    /// <summary>
    /// The additive flag chooses which shader is tried first. Blend settings are forced only when
    /// the additive chain actually resolves to Particles/Standard Unlit; with any fallback shader,
    /// the flag has no further effect.
    /// </summary>
    private static Material MakeLaserMaterial(string name, Color color, Texture2D? tex = null, bool additive = false)
    {
        // Particles/Standard Unlit exposes Unity's blend properties.
        // Use those same properties explicitly for an additive cyan beam.
        Shader shader = additive
            ? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard")
            : Shader.Find("Sprites/Default") ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
        if (shader == null) throw new InvalidOperationException("Skullblaster laser shader unavailable.");
        Material mat = new Material(shader) { name = name, color = color, mainTexture = tex, hideFlags = HideFlags.HideAndDontSave };
        if (shader.name == "Particles/Standard Unlit" && additive)
        {
            // SrcAlpha/One adds colour scaled by alpha without darkening what lies behind. Depth
            // writes are off, and queue 3000 draws the beam with transparent geometry after opaque
            // objects.
            mat.SetFloat("_Mode", 1f); // Additive
            mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)BlendMode.One);
            mat.SetInt("_ZWrite", 0);
            mat.DisableKeyword("_ALPHATEST_ON"); mat.DisableKeyword("_ALPHABLEND_ON"); mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.renderQueue = 3000;
        }
        return mat;
    }

    /// <summary>
    /// Both axes map to one full 2π period using only integer frequencies, so with Repeat wrapping
    /// the pattern tiles seamlessly around and along the cylinder.
    /// </summary>
    private static Texture2D BuildPlasmaFlowTexture()
    {
        const int TextureHeight = 128, TextureWidth = 64;
        Color32[] p = new Color32[TextureWidth * TextureHeight];
        for (int z = 0; z < TextureHeight; z++)
        {
            float zt = (z / (float)TextureHeight) * Mathf.PI * 2f;
            for (int x = 0; x < TextureWidth; x++)
            {
                float xt = (x / (float)TextureWidth) * Mathf.PI * 2f;
                float wave = .55f + .25f * Mathf.Sin(zt * 3f + Mathf.Sin(xt * 4f) * 1.2f)
                           + .20f * Mathf.Cos(zt * 7f - xt * 6f);
                float ridge = Mathf.Clamp01(.35f + .65f * Mathf.Pow(Mathf.Abs(Mathf.Sin(xt * 5f + zt * 2f)), 1.6f));
                float intensity = Mathf.Clamp01(wave * .65f + ridge * .55f);
                // Alpha is floored at 40, so no texel is fully clear. The value named g fills the
                // red channel and b fills the green, with blue fixed at 255.
                byte a = (byte)Mathf.Clamp(Mathf.RoundToInt(intensity * 255f), 40, 255);
                byte g = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(90f, 255f, ridge)), 0, 255);
                byte b = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(210f, 255f, intensity)), 0, 255);
                p[z * TextureWidth + x] = new(g, b, 255, a);
            }
        }
        Texture2D t = new(TextureWidth, TextureHeight, TextureFormat.RGBA32, false) { name = "Skullblaster plasma stream texture", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
        t.SetPixels32(p); t.Apply(false, true); return t;
    }

    /// <summary>
    /// d is the distance from the texture centre in [-1, 1] space, and alpha is (1 − d)², reaching
    /// zero at the inscribed circle and beyond it. For example, halfway out, d = 0.5 gives alpha ≈
    /// 64.
    /// </summary>
    private static Texture2D BuildGlowDotTexture()
    {
        const int SideLength = 32;
        Color32[] p = new Color32[SideLength * SideLength];
        for (int z = 0; z < SideLength; z++)
        {
            float zt = (z + .5f) / SideLength * 2f - 1f;
            for (int x = 0; x < SideLength; x++)
            {
                float xt = (x + .5f) / SideLength * 2f - 1f;
                float d = Mathf.Sqrt(xt * xt + zt * zt);
                float fade = Mathf.Clamp01(1f - d);
                byte a = (byte)Mathf.RoundToInt(fade * fade * 255f);
                p[z * SideLength + x] = new(200, 248, 255, a);
            }
        }
        Texture2D t = new(SideLength, SideLength, TextureFormat.RGBA32, false) { name = "Skullblaster spark dot", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
        t.SetPixels32(p); t.Apply(false, true); return t;
    }

    private static Texture2D BuildBeamRibbonTexture()
    {
        const int ProfileSize = 64, TimeSize = 128;
        Color32[] pixels = new Color32[ProfileSize * TimeSize];
        for (int profile = 0; profile < ProfileSize; profile++)
        {
            // ribbon is about 0 on the centre rows and approaches 1 at the edges. At ribbon = 0.5,
            // soft = e^-1.3 ≈ 0.27, feather clamps to 1, and inner = e^-4.5 ≈ 0.011, so green
            // falls to about 32 there.
            float ribbon = Mathf.Abs((profile + .5f) / ProfileSize * 2f - 1f);
            float soft = Mathf.Exp(-5.2f * ribbon * ribbon);
            float feather = Mathf.Clamp01((1f - ribbon) * 3.5f);
            float envelope = soft * feather;
            float inner = Mathf.Exp(-18f * ribbon * ribbon);
            for (int time = 0; time < TimeSize; time++)
            {
                float t = time / (float)TimeSize * Mathf.PI * 2f;
                // braid varies between 0.56 and 1.0, animating alpha along U while the envelope
                // shapes the profile.
                float braid = .78f + .22f * Mathf.Sin(t * 4f + ribbon * 5f) * Mathf.Cos(t * 7f - ribbon * 3f);
                float alpha = Mathf.Clamp01(envelope * braid);
                byte g = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(30f, 255f, inner)), 0, 255);
                byte b = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(210f, 255f, inner)), 0, 255);
                byte a = (byte)Mathf.Clamp(Mathf.RoundToInt(alpha * 255f), 0, 255);
                // Rows are indexed by profile and columns by time, matching a texture that is
                // TimeSize wide and ProfileSize tall.
                pixels[profile * TimeSize + time] = new(g, b, 255, a);
            }
        }

        // U is time/flow, V is across the ribbon, with a feathered bright core.
        Texture2D result = new(TimeSize, ProfileSize, TextureFormat.RGBA32, false)
        {
            name = "Skullblaster feathered beam ribbon",
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.HideAndDontSave
        };
        result.SetPixels32(pixels);
        result.Apply(false, true);
        return result;
    }

    // ---- artist adapter seam -------------------------------------------------
    // The programmatic rig can be replaced at this boundary without changing
    // enemy state or attack logic.
    internal static SkullblasterModelRig AttachSkullModel(Transform visuals, Transform upperCraniumBone, Transform lowerMandibleBone, IList<Transform> eyes)
    {
        // Builds the shared assets before the rig is constructed.
        Prewarm();
        return new SkullblasterModelRig(visuals, upperCraniumBone, lowerMandibleBone, eyes);
    }

    // An open unit cylinder for beam cores/streams/ribbons with white vertex
    // colours. Model space is z in [0, 1], so beam VFX point down local +Z.
    // U wraps twice around the circumference; V runs from 0 to vTile along
    // the length.
    private static Mesh BuildCylinder(int segments, float vTile)
    {
        // Two rings of segments + 1 vertices each duplicate the seam vertex so U can reach its end
        // value without wrapping. For example, 18 segments give 38 vertices and 108 indices.
        Vector3[] vertices = new Vector3[(segments + 1) * 2];
        Vector2[] uvs = new Vector2[(segments + 1) * 2];
        Color32[] colors = new Color32[(segments + 1) * 2];
        int[] tris = new int[segments * 6];
        Color32 white = new(255, 255, 255, 255);
        for (int i = 0; i <= segments; i++)
        {
            float u = i / (float)segments;
            float a = u * Mathf.PI * 2f;
            float x = Mathf.Cos(a), y = Mathf.Sin(a);
            vertices[i] = new(x, y, 0f);
            vertices[segments + 1 + i] = new(x, y, 1f);
            uvs[i] = new(u * 2f, 0f);
            uvs[segments + 1 + i] = new(u * 2f, vTile);
            colors[i] = colors[segments + 1 + i] = white;
        }
        for (int i = 0; i < segments; i++)
        {
            int n = i + 1, o = i * 6;
            // Each side quad is split into two triangles: (i, n, top i) and (n, top n, top i).
            tris[o] = i; tris[o + 1] = n; tris[o + 2] = segments + 1 + i;
            tris[o + 3] = n; tris[o + 4] = segments + 1 + n; tris[o + 5] = segments + 1 + i;
        }
        Mesh mesh = new Mesh { name = "Skullblaster beam cylinder", hideFlags = HideFlags.HideAndDontSave, vertices = vertices, uv = uvs, colors32 = colors, triangles = tris };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // A subdivided octahedron: no cubemap seam, no polar pinch
    // and enough facets for a glowing origin core.
    private static Mesh BuildOctaSphere(int subdivisions)
    {
        // Starts from six axis vertices and eight faces. Each pass splits every triangle into
        // four, using edge midpoints pushed back onto the unit sphere.
        List<Vector3> verts = new() { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
        List<int> faces = new() { 0,4,3, 0,3,5, 0,5,2, 0,2,4, 1,3,4, 1,5,3, 1,2,5, 1,4,2 };
        for (int pass = 0; pass < subdivisions; pass++)
        {
            // The midpoint cache is rebuilt each pass and keyed by the ordered index pair, so a
            // shared edge gets one midpoint and neighbouring triangles stay welded.
            Dictionary<long, int> midpointCache = new();
            int Mid(int a, int b)
            {
                // The ordering makes (5, 2) and (2, 5) produce the same key, (2 << 32) | 5.
                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (midpointCache.TryGetValue(key, out int found)) return found;
                int index = verts.Count;
                verts.Add(((verts[a] + verts[b]) * .5f).normalized);
                midpointCache[key] = index;
                return index;
            }
            List<int> next = new(faces.Count * 4);
            for (int i = 0; i < faces.Count; i += 3)
            {
                int a = faces[i], b = faces[i + 1], c = faces[i + 2];
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                next.AddRange(new[] { a,ab,ca, b,bc,ab, c,ca,bc, ab,bc,ca });
            }
            faces = next;
        }
        // Two passes give 6 + 12 + 48 = 66 vertices, all coloured white.
        Color32[] colors = new Color32[verts.Count]; Color32 white = new(255, 255, 255, 255);
        for (int i = 0; i < colors.Length; i++) colors[i] = white;
        Mesh mesh = new Mesh { name = "Skullblaster core sphere", hideFlags = HideFlags.HideAndDontSave };
        mesh.SetVertices(verts); mesh.colors32 = colors; mesh.SetTriangles(faces, 0);
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }
}
