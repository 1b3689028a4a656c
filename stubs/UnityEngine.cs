// Stand-in for the Unity engine, which can't be had here: only the members that the plugin and the
// game's stand-in call, plus Engine, the engine's part of a frame (Start once on each new behaviour,
// then Update on the live ones, then deferred destruction).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // Destruction is deferred to the end of the frame, as in the engine. Only whole game objects
        // are destroyed in this stand-in.
        public static void Destroy(Object obj) { ((GameObject)obj).destroyed = true; }

        // A copy of a component's game object, with copies of all its components, put into the scene.
        public static T Instantiate<T>(T original) where T : Component
        {
            var source = original.gameObject;
            var copy = new GameObject(source.name + "(Clone)", false);
            copy.components.Clear();
            foreach (var c in source.components)
                copy.Attach(c.Copy());
            Engine.Enter(copy);
            return (T)copy.components[source.components.IndexOf(original)];
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool inScene, destroyed;

        public GameObject(string name) : this(name, true) { }

        // An object made outside the scene is an asset such as a prefab: it neither wakes, starts nor
        // updates.
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            Attach(new Transform());
            if (inScene) Engine.Enter(this);
        }

        public Transform transform { get { return GetComponent<Transform>(); } }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            Attach(c);
            if (inScene) Engine.Call(c, "Awake");
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        // Objects have no children in this stand-in, so only the object itself is searched.
        public T GetComponentInChildren<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponent<T>(); }

        // A field-by-field copy; a copied behaviour has not started yet.
        internal virtual Component Copy() { return (Component)MemberwiseClone(); }
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        internal override Component Copy()
        {
            var copy = (MonoBehaviour)base.Copy();
            copy.started = false;
            return copy;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();

        // The upper bound is exclusive.
        public static int Range(int minInclusive, int maxExclusive) { return rng.Next(minInclusive, maxExclusive); }

        // A uniformly random point inside the circle of radius 1.
        public static Vector2 insideUnitCircle
        {
            get
            {
                double r = Math.Sqrt(rng.NextDouble()), angle = 2 * Math.PI * rng.NextDouble();
                return new Vector2((float)(r * Math.Cos(angle)), (float)(r * Math.Sin(angle)));
            }
        }
    }

    public enum KeyCode { F8, F9 }

    public static class Input
    {
        internal static KeyCode[] down = new KeyCode[0];

        // True only during the frame in which the key went down.
        public static bool GetKeyDown(KeyCode key) { return Array.IndexOf(down, key) >= 0; }
    }

    public static class Engine
    {
        static readonly List<GameObject> scene = new List<GameObject>();

        // Puts an object into the scene and wakes its behaviours.
        internal static void Enter(GameObject obj)
        {
            obj.inScene = true;
            scene.Add(obj);
            foreach (var c in obj.components.ToArray()) Call(c, "Awake");
        }

        // Calls a behaviour's own message method, public or not, if it has one.
        internal static void Call(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            var m = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null && m.GetParameters().Length == 0) m.Invoke(c, null);
        }

        // One frame with the given keys down. Behaviours made during the frame start in the next one.
        public static void RunFrame(params KeyCode[] keysDown)
        {
            Input.down = keysDown;
            var live = scene.SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
            foreach (var b in live)
            {
                if (b.started || b.gameObject.destroyed) continue;
                b.started = true;
                Call(b, "Start");
            }
            foreach (var b in live)
                if (b.started && !b.gameObject.destroyed) Call(b, "Update");
            scene.RemoveAll(o => o.destroyed);
            Input.down = new KeyCode[0];
        }

        // Empties the scene, as when a new game is loaded.
        public static void Clear() { scene.Clear(); }

        public static bool InScene(GameObject obj) { return scene.Contains(obj); }
    }
}
