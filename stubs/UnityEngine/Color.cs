// Stand-in for UnityEngine.Color, Color32, ColorUtility, Gradient (+ keys, GradientMode), AnimationCurve and
// Keyframe (the engine is not available here): real colour math, gradients and curves that really interpolate.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color yellow => new Color(1f, 0.921568632f, 0.0156862754f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public float maxColorComponent => MathF.Max(MathF.Max(r, g), b);
        public static Color Lerp(Color x, Color y, float t) { t = Mathf.Clamp01(t); return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t); }
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static bool operator ==(Color x, Color y) => ((Vector4)x - (Vector4)y).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        static byte ToByte(float f) => (byte)MathF.Round(Mathf.Clamp01(f) * 255f);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) { Color32 k = c; return $"{k.r:X2}{k.g:X2}{k.b:X2}"; }
    }

    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        // Copies in and out, so a caller editing the returned array changes nothing until it assigns it back.
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])_colorKeys.Clone(); set => _colorKeys = Sorted(value, k => k.time); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_alphaKeys.Clone(); set => _alphaKeys = Sorted(value, k => k.time); }
        public GradientMode mode { get; set; }
        static T[] Sorted<T>(T[] keys, Func<T, float> time) { var c = (T[])keys.Clone(); Array.Sort(c, (p, q) => time(p).CompareTo(time(q))); return c; }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = _colorKeys.Length;
            // PerceptualBlend takes the same plain linear blend as Blend here, unlike Unity, which
            // blends the colours of such a gradient in a perceptual space.
            if (n > 0)
            {
                int i = 0; while (i < n && _colorKeys[i].time < time) i++;
                if (i == 0) c = _colorKeys[0].color;
                else if (i == n) c = _colorKeys[n - 1].color;
                else if (mode == GradientMode.Fixed) c = _colorKeys[i].color;
                else { var p = _colorKeys[i - 1]; var q = _colorKeys[i]; c = Color.Lerp(p.color, q.color, (time - p.time) / MathF.Max(q.time - p.time, 1e-6f)); }
            }
            float alpha = 1f;
            int m = _alphaKeys.Length;
            if (m > 0)
            {
                int i = 0; while (i < m && _alphaKeys[i].time < time) i++;
                if (i == 0) alpha = _alphaKeys[0].alpha;
                else if (i == m) alpha = _alphaKeys[m - 1].alpha;
                else if (mode == GradientMode.Fixed) alpha = _alphaKeys[i].alpha;
                else { var p = _alphaKeys[i - 1]; var q = _alphaKeys[i]; alpha = Mathf.Lerp(p.alpha, q.alpha, (time - p.time) / MathF.Max(q.time - p.time, 1e-6f)); }
            }
            c.a = alpha;
            return c;
        }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    // Evaluates linearly between keys (no tangents), clamped at the ends.
    public class AnimationCurve
    {
        /// <summary>
        /// Keys is a bare array field here, so editing its elements changes the curve at once, and
        /// the constructor sorts the caller's own array in place. Unity's keys property hands out
        /// copies instead.
        /// </summary>
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; Array.Sort(this.keys, (p, q) => p.time.CompareTo(q.time)); }
        public float Evaluate(float time)
        {
            int n = keys.Length;
            if (n == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < n; i++)
                if (time <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, (time - keys[i - 1].time) / MathF.Max(keys[i].time - keys[i - 1].time, 1e-6f));
            return keys[n - 1].value;
        }
    }
}
