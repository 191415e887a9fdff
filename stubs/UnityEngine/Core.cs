// Stand-in for Unity (UnityEngine): objects, the hierarchy and the engine's frame loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object { }
    public class GameObject : Object { }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class Transform : Component, IEnumerable { public IEnumerator GetEnumerator() { yield break; } }
    public static class Time { }
    // The engine's frame loop: the one entry point that the example and tests call to run frames.
    public static class EngineLoop { }
    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { }
    public static class Resources { }
    public static class Debug { }
    public static class Application { }
    public static class SystemInfo { }
    public static class QualitySettings { }
    public static class Input { }
    public enum KeyCode { }
    public enum PrimitiveType { }
    public class TextAsset : Object { }
    public class AssetBundle : Object { }
}
