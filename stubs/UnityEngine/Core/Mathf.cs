// Stand-in for UnityEngine's Mathf: float maths with Unity's semantics (banker's Round, Sign(0) = 1, Repeat, DeltaAngle, ...).
using System;

namespace UnityEngine;

public static class Mathf
{
    public const float PI = (float)Math.PI;
    public const float NegativeInfinity = float.NegativeInfinity;
    public const float Deg2Rad = PI * 2f / 360f;
    public const float Rad2Deg = 1f / Deg2Rad;
    /// <summary>
    /// This is always the smallest denormal float here, while Unity uses the smallest normal float
    /// on platforms that flush denormals to zero.
    /// </summary>
    public static readonly float Epsilon = float.Epsilon;

    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Asin(float f) => (float)Math.Asin(f);
    public static float Acos(float f) => (float)Math.Acos(f);
    public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Abs(float f) => Math.Abs(f);
    public static int Abs(int v) => Math.Abs(v);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;

    // Math.Round rounds halves to even, as Unity's does.
    public static float Round(float f) => (float)Math.Round(f);
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static float Floor(float f) => (float)Math.Floor(f);
    public static int FloorToInt(float f) => (int)Math.Floor(f);
    public static float Ceil(float f) => (float)Math.Ceiling(f);
    public static float Sign(float f) => f >= 0f ? 1f : -1f;

    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;

    public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);

    public static float DeltaAngle(float current, float target)
    {
        float d = Repeat(target - current, 360f);
        if (d > 180f) d -= 360f;
        return d;
    }

    public static float GammaToLinearSpace(float c) =>
        c <= 0.04045f ? c / 12.92f : (float)Math.Pow((c + 0.055) / 1.055, 2.4);
}
