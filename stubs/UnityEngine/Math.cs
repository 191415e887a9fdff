// Stand-in for Unity (UnityEngine): value types and math, real arithmetic.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Quaternion { }
    public struct Color { }
    public struct Color32 { }
    public struct Matrix4x4 { }
    public struct Bounds { }
    public struct Rect { }
    public struct RectInt { }
    public struct Ray { }
    public struct Keyframe { }
    public struct GradientColorKey { }
    public struct GradientAlphaKey { }
    public struct BoneWeight { }
    public static class Mathf { }
    public static class Random { }
    public static class ColorUtility { }
    public class AnimationCurve { }
    public class Gradient { }
}
