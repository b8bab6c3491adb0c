// Stand-in for the Unity engine: the members src/ calls, plus Engine, the host's hook that runs frames.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

#pragma warning disable CS0660, CS0661
    public class Object
    {
        internal bool destroyed;
        public string name;
        public HideFlags hideFlags;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destruction takes effect at once here, and components get OnDisable but not OnDestroy;
        /// Unity defers Destroy to the end of the frame and calls OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Component c in go.components) { c.Call("OnDisable"); c.destroyed = true; }
                Engine.Objects.Remove(go);
            }
            obj.destroyed = true;
        }

        // The stand-in loads no scenes, so every object already lasts.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Objects.Where(g => g.activeSelf).SelectMany(g => g.components).OfType<T>().ToArray();
    }
#pragma warning restore CS0660, CS0661

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; } = new Transform();
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            Engine.Objects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            // Only Awake runs here; Unity also calls OnEnable at once and Start before the
            // component's first Update.
            c.Call("Awake");
            return c;
        }

        /// <summary>
        /// Only the flag changes here; Unity also calls OnDisable or OnEnable on the object's
        /// components.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component { }

    public class Camera : MonoBehaviour
    {
        public static Camera main;
    }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation = new Quaternion(0, 0, 0, 1);
        public Vector3 localScale = Vector3.one;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        // The rotation that turns the forward axis to the direction: a yaw about up, then a pitch.
        public static Quaternion LookRotation(Vector3 forward)
        {
            float yaw = System.MathF.Atan2(forward.x, forward.z) / 2;
            float pitch = -System.MathF.Atan2(forward.y, System.MathF.Sqrt(forward.x * forward.x + forward.z * forward.z)) / 2;
            float cy = System.MathF.Cos(yaw), sy = System.MathF.Sin(yaw), cp = System.MathF.Cos(pitch), sp = System.MathF.Sin(pitch);
            return new Quaternion(cy * sp, sy * cp, -sy * sp, cy * cp);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => System.Math.Abs(f);
    }

    public static class Time
    {
        public static float time;
    }

    // Set by the host: what the player presses and moves this frame.
    public static class Input
    {
        public static bool anyKey;
        public static Vector3 mousePosition;
        public static Vector2 mouseScrollDelta;
    }

    // Not Unity's: the host's hook that keeps the live objects and runs one frame.
    public static class Engine
    {
        public static readonly List<GameObject> Objects = new List<GameObject>();
        private static double clock;

        /// <summary>
        /// Each frame calls only Update; Unity also runs LateUpdate and the other frame callbacks.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.time = (float)(clock += deltaTime);
            foreach (GameObject go in Objects.ToArray())
                if (go.activeSelf && go != null)
                    foreach (Component c in go.components.ToArray()) c.Call("Update");
        }
    }
}
