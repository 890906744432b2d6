/*
 * Stand-in for the parts of Unity that the mod and the game stand-in call: objects that compare
 * equal to null once destroyed, transforms, vectors, colors, time, input and random numbers. Not
 * Unity: the game stand-in's frame loop advances Time and sets the keys that are down.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661
    /// <summary>
    /// Every Object constructed joins a static live list, which FindObjectsOfType filters by type;
    /// Destroy marks an object destroyed and drops it from that list.
    /// </summary>
    public class Object
    {
        static readonly List<Object> Live = new List<Object>();
        bool destroyed;

        public Object() { Live.Add(this); }

        static bool Gone(Object o) => ReferenceEquals(o, null) || o.destroyed;
        // As in Unity, a destroyed object is == null.
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// This takes effect at once, whereas Unity destroys an object at the end of the current
        /// frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Gone(obj)) return;
            obj.destroyed = true;
            Live.Remove(obj);
        }

        // A fresh object of the original's type, set up as that type builds it.
        public static T Instantiate<T>(T original) where T : Object => (T)System.Activator.CreateInstance(original.GetType());

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();
    }
#pragma warning restore CS0660, CS0661

    public class Component : Object
    {
        /// <summary>
        /// Here each component gets its own new Transform, while in Unity all components on one
        /// GameObject share the same transform.
        /// </summary>
        public Transform transform { get; } = new Transform();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform
    {
        public Vector3 position;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0, 0);
        public float magnitude => (float)System.Math.Sqrt(x * x + y * y);
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? new Vector2(x / m, y / m) : zero; } }

        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public override string ToString() => $"({x:0.0}, {y:0.0})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int CeilToInt(float f) => (int)System.Math.Ceiling(f);
    }

    public static class Random
    {
        static readonly System.Random Rng = new System.Random();

        public static float value => (float)Rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);

        public static Vector2 insideUnitCircle
        {
            get { float a = Range(0f, 6.2832f), r = (float)System.Math.Sqrt(value); return new Vector2(r * (float)System.Math.Cos(a), r * (float)System.Math.Sin(a)); }
        }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime = 0.05f;
    }

    public enum KeyCode { F6 = 287, F7, F8, F9 }

    public static class Input
    {
        // the keys that went down this frame
        public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }
}
