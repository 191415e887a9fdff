// Stand-in for Unity (UnityEngine): resources, the log, the application and device, input, text assets and bundles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        // Every live object, inactive ones and prefabs and assets included.
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var r = new List<Object>();
            foreach (var o in Object.Snapshot()) if (type.IsInstanceOfType(o)) r.Add(o);
            return r.ToArray();
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var r = new List<T>();
            foreach (var o in Object.Snapshot()) if (o is T t) r.Add(t);
            return r.ToArray();
        }
    }

    // Unity's log lines as the mod loader shows them on its console.
    public static class Debug
    {
        static void Write(string level, object message) => Console.WriteLine("[" + level.PadRight(7) + ": Unity Log] " + message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Error", exception.GetType().Name + ": " + exception.Message + "\n" + exception.StackTrace);
    }

    public static class Application
    {
        // The game's data folder: a temp folder here (the game's own asset files are absent).
        public static string dataPath { get; set; } = Path.Combine(Path.GetTempPath(), "unity-standin", "Game_Data");
    }

    public static class SystemInfo
    {
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
    }

    // No device: a key is "down" only when a test puts it in keysDown; the set is cleared after each frame.
    public static class Input
    {
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static bool GetKeyDown(string name) => Enum.TryParse(name, true, out KeyCode k) && keysDown.Contains(k);
    }

    public enum KeyCode { None = 0, Escape = 27, F10 = 291, JoystickButton6 = 336 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class TextAsset : Object
    {
        readonly string _text;
        public TextAsset() : this("") { }
        public TextAsset(string text) { _text = text; }
        public string text => _text;
    }

    public class AssetBundle : Object
    {
        // What the bundle holds, by asset name.
        public readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var o) ? o as T : null;
        // No bundle format is read here: a file that is there gives an empty bundle, none gives null.
        public static AssetBundle LoadFromFile(string path) => System.IO.File.Exists(path) ? new AssetBundle { name = System.IO.Path.GetFileName(path) } : null;
    }

    // The meshes and components of GameObject.CreatePrimitive, sized as Unity's: cube 1, sphere and cylinder
    // diameter 1, cylinder and capsule height 2, plane 10 x 10, quad 1 x 1; one shared default material.
    static class Primitives
    {
        static Material _material;
        internal static void Fill(GameObject g, PrimitiveType type)
        {
            var mesh = Build(type);
            mesh.name = type.ToString();
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (_material == null) _material = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            g.AddComponent<MeshRenderer>().sharedMaterial = _material;
            switch (type)
            {
                case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
                default: g.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
        }

        static Mesh Build(PrimitiveType type)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            // A quad of corners a, b, c, d; Unity faces a triangle (a, b, c) towards Cross(b - a, c - a).
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
            {
                int i = v.Count;
                v.AddRange(new[] { a, b, c, d });
                n.AddRange(new[] { normal, normal, normal, normal });
                uv.AddRange(new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) });
                t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            }
            // A surface of revolution about y: radius and height per ring, for sphere, capsule and cylinder sides.
            void Lathe(int rings, Func<int, (float r, float y, Vector3 nrm)> ring)
            {
                const int seg = 24;
                int i0 = v.Count;
                for (int j = 0; j <= rings; j++)
                {
                    var (r, y, nrm) = ring(j);
                    for (int k = 0; k <= seg; k++)
                    {
                        float a = k * Mathf.PI * 2f / seg, cs = Mathf.Cos(a), sn = Mathf.Sin(a);
                        v.Add(new Vector3(r * cs, y, r * sn));
                        n.Add(new Vector3(nrm.x * cs, nrm.y, nrm.x * sn));
                        uv.Add(new Vector2((float)k / seg, (float)j / rings));
                    }
                }
                for (int j = 0; j < rings; j++)
                    for (int k = 0; k < seg; k++)
                    {
                        int a = i0 + j * (seg + 1) + k, b = a + seg + 1;
                        t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                    }
            }
            float h = 0.5f;
            switch (type)
            {
                case PrimitiveType.Cube:
                    Quad(new Vector3(-h, -h, h), new Vector3(h, -h, h), new Vector3(h, h, h), new Vector3(-h, h, h), Vector3.forward);
                    Quad(new Vector3(h, -h, -h), new Vector3(-h, -h, -h), new Vector3(-h, h, -h), new Vector3(h, h, -h), Vector3.back);
                    Quad(new Vector3(h, -h, h), new Vector3(h, -h, -h), new Vector3(h, h, -h), new Vector3(h, h, h), Vector3.right);
                    Quad(new Vector3(-h, -h, -h), new Vector3(-h, -h, h), new Vector3(-h, h, h), new Vector3(-h, h, -h), Vector3.left);
                    Quad(new Vector3(-h, h, h), new Vector3(h, h, h), new Vector3(h, h, -h), new Vector3(-h, h, -h), Vector3.up);
                    Quad(new Vector3(-h, -h, -h), new Vector3(h, -h, -h), new Vector3(h, -h, h), new Vector3(-h, -h, h), Vector3.down);
                    break;
                case PrimitiveType.Quad:
                    Quad(new Vector3(h, -h, 0f), new Vector3(-h, -h, 0f), new Vector3(-h, h, 0f), new Vector3(h, h, 0f), Vector3.back);
                    break;
                case PrimitiveType.Plane:
                    for (int x = 0; x < 10; x++)
                        for (int z = 0; z < 10; z++)
                            Quad(new Vector3(x - 5f, 0f, z - 4f), new Vector3(x - 4f, 0f, z - 4f), new Vector3(x - 4f, 0f, z - 5f), new Vector3(x - 5f, 0f, z - 5f), Vector3.up);
                    break;
                case PrimitiveType.Cylinder:
                    Lathe(1, j => (h, j == 0 ? -1f : 1f, new Vector3(1f, 0f, 0f)));
                    Lathe(1, j => (j == 0 ? h : 0f, 1f, Vector3.up));
                    Lathe(1, j => (j == 0 ? 0f : h, -1f, Vector3.down));
                    break;
                default:
                    // Sphere: radius 0.5; capsule: the same with its halves pushed 0.5 up and down.
                    float off = type == PrimitiveType.Capsule ? h : 0f;
                    Lathe(17, j =>
                    {
                        int k = j <= 8 ? j : j - 1;
                        float a = -Mathf.PI / 2f + k * Mathf.PI / 16f;
                        return (h * Mathf.Cos(a), h * Mathf.Sin(a) + (j <= 8 ? -off : off), new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f));
                    });
                    break;
            }
            var m = new Mesh();
            m.vertices = v.ToArray();
            m.normals = n.ToArray();
            m.uv = uv.ToArray();
            m.triangles = t.ToArray();
            return m;
        }
    }
}
