// Stand-in for UnityEngine.Random and UnityEngine.LayerMask (the engine is not available here).
// Random is backed by System.Random; LayerMask resolves names against a small fixed layer table that holds
// the engine's built-in layers and the layer names the mod asks for.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random _rng = new System.Random();
        public static float value => (float)_rng.NextDouble();
        // Floats: min and max both inclusive; ints: max exclusive.
        public static float Range(float min, float max) => min + (max - min) * (float)(_rng.Next(0, 16777217) / 16777216.0);
        public static int Range(int min, int max) => max > min ? _rng.Next(min, max) : min;
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), a = Range(0f, 2f * MathF.PI), r = MathF.Sqrt(1f - z * z);
                return new Vector3(r * MathF.Cos(a), r * MathF.Sin(a), z);
            }
        }
        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);
        public static Vector2 insideUnitCircle { get { float a = Range(0f, 2f * MathF.PI), r = MathF.Sqrt(value); return new Vector2(r * MathF.Cos(a), r * MathF.Sin(a)); } }
    }

    public struct LayerMask
    {
        static readonly string[] Names = new string[32];
        static readonly Dictionary<string, int> Layers = new Dictionary<string, int>();
        static LayerMask()
        {
            // Built-in layers at their usual indices; the game's layers the mod names, after them.
            var table = new (int, string)[] {
                (0, "Default"), (1, "TransparentFX"), (2, "Ignore Raycast"), (4, "Water"), (5, "UI"),
                (8, "Player"), (9, "PlayerOnlyCollision"), (10, "PhysGrabObject"), (11, "PhysGrabObjectCart"),
                (12, "PhysGrabObjectHinge"), (13, "StaticGrabObject"), (14, "Enemy"), (15, "IgnorePhysGrab"),
                (16, "RoomVolume"), (17, "CollisionCheck") };
            foreach (var (i, n) in table) { Names[i] = n; Layers[n] = i; }
        }

        int _mask;
        public static int NameToLayer(string layerName) => layerName != null && Layers.TryGetValue(layerName, out int i) ? i : -1;
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int i = NameToLayer(n); if (i >= 0) mask |= 1 << i; }
            return mask;
        }
        public static implicit operator int(LayerMask m) => m._mask;
        public static implicit operator LayerMask(int i) => new LayerMask { _mask = i };
    }
}
