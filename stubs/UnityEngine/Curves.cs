// Stand-in for Unity's Color, Color32, Gradient, AnimationCurve and Keyframe: real colour math and curve evaluation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    public static Color white => new(1f, 1f, 1f, 1f);
    public float maxColorComponent => Math.Max(Math.Max(r, g), b);

    public static Color Lerp(Color a, Color b, float t) => Vector4.Lerp(a, b, t);
    public static Color operator *(Color a, float b) => new(a.r * b, a.g * b, a.b * b, a.a * b);
    public static implicit operator Vector4(Color c) => new(c.r, c.g, c.b, c.a);
    public static implicit operator Color(Vector4 v) => new(v.x, v.y, v.z, v.w);
    public override bool Equals(object other) => other is Color c && ((Vector4)this).Equals((Vector4)c);
    public override int GetHashCode() => ((Vector4)this).GetHashCode();
    public override string ToString() => $"RGBA({Fmt.F(r, "F3")}, {Fmt.F(g, "F3")}, {Fmt.F(b, "F3")}, {Fmt.F(a, "F3")})";
}

public struct Color32
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    private static byte B(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);
    public static implicit operator Color32(Color c) => new(B(c.r), B(c.g), B(c.b), B(c.a));
    public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
}

public enum GradientMode { Fixed = 1 }

public struct GradientColorKey
{
    public Color color;
    public float time;
    public GradientColorKey(Color col, float time) { color = col; this.time = time; }
}

public struct GradientAlphaKey
{
    public float alpha, time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}

public class Gradient
{
    private GradientColorKey[] m_ColorKeys = { new(Color.white, 0f), new(Color.white, 1f) };
    private GradientAlphaKey[] m_AlphaKeys = { new(1f, 0f), new(1f, 1f) };

    public GradientMode mode { get; set; }
    public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_ColorKeys.Clone(); set => m_ColorKeys = value.OrderBy(k => k.time).ToArray(); }
    public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_AlphaKeys.Clone(); set => m_AlphaKeys = value.OrderBy(k => k.time).ToArray(); }
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        this.colorKeys = colorKeys;
        this.alphaKeys = alphaKeys;
    }

    public Color Evaluate(float time)
    {
        Color c = Eval(m_ColorKeys.Select(k => (k.time, (Vector4)k.color)).ToArray(), time, Color.white);
        c.a = Eval(m_AlphaKeys.Select(k => (k.time, new Vector4(k.alpha, 0f, 0f, 0f))).ToArray(), time, new Vector4(1f, 1f, 1f, 1f)).x;
        return c;
    }
    /// <summary>
    /// Any mode value other than Fixed blends. The default 0 is Unity's GradientMode.Blend, which
    /// this enum does not name.
    /// </summary>
    private Vector4 Eval((float t, Vector4 v)[] keys, float time, Vector4 none)
    {
        if (keys.Length == 0) return none;
        if (time <= keys[0].t) return keys[0].v;
        for (int i = 1; i < keys.Length; i++)
            if (time <= keys[i].t)
                return mode == GradientMode.Fixed ? keys[i].v
                    : Vector4.Lerp(keys[i - 1].v, keys[i].v, keys[i].t > keys[i - 1].t ? (time - keys[i - 1].t) / (keys[i].t - keys[i - 1].t) : 1f);
        return keys[^1].v;
    }
}

/// <summary>
/// Unlike Unity's Keyframe, this one has no weights or weighted mode, so every curve evaluates as
/// unweighted Hermite.
/// </summary>
public struct Keyframe
{
    public Keyframe(float time, float value) { this.time = time; this.value = value; }
    public float time { get; set; }
    public float value { get; set; }
    public float inTangent { get; set; }
    public float outTangent { get; set; }
}

public class AnimationCurve
{
    private List<Keyframe> m_Keys = new();

    public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    public Keyframe[] keys { get => m_Keys.ToArray(); set => m_Keys = value.OrderBy(k => k.time).ToList(); }
    public int length => m_Keys.Count;

    // Hermite interpolation between keys; clamped outside them.
    public float Evaluate(float time)
    {
        int n = m_Keys.Count;
        if (n == 0) return 0f;
        if (time <= m_Keys[0].time) return m_Keys[0].value;
        for (int i = 1; i < n; i++)
        {
            Keyframe k0 = m_Keys[i - 1], k1 = m_Keys[i];
            if (time > k1.time) continue;
            float dt = k1.time - k0.time;
            if (dt <= 0f) return k1.value;
            float t = (time - k0.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * k0.value + (t3 - 2f * t2 + t) * dt * k0.outTangent
                   + (3f * t2 - 2f * t3) * k1.value + (t3 - t2) * dt * k1.inTangent;
        }
        return m_Keys[n - 1].value;
    }
}
