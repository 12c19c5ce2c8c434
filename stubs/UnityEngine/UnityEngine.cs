// Stand-in for the Unity engine (assembly UnityEngine), not the engine: only the members that the
// plugin, the loader and game stand-ins and the example call, and the state behind them. Time moves
// only when Time.Step runs a frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        // The engine's null rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a._destroyed;
            bool bNull = (object)b == null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object other) { return this == other as Object; }

        public override int GetHashCode() { return base.GetHashCode(); }

        // Destroys at once: a GameObject together with its components; a behaviour gets OnDestroy.
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                foreach (Component component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
            }
            MonoBehaviour behaviour = obj as MonoBehaviour;
            if (behaviour != null)
            {
                MonoBehaviour.live.Remove(behaviour);
                behaviour.Send("OnDestroy");
            }
            obj._destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject()
        {
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        // A new behaviour gets Awake at once and Update on every frame after.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                MonoBehaviour.live.Add(behaviour);
                behaviour.Send("Awake");
            }
            return component;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
            {
                if (component != null && type.IsInstanceOfType(component))
                {
                    return component;
                }
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        // Awake, Update and OnDestroy are found by name, public or not, as the engine finds them.
        internal void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
            {
                method.Invoke(this, null);
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }

        // One frame: the clock moves on, then every live behaviour gets Update.
        public static void Step(float deltaTime)
        {
            time += deltaTime;
            foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToArray())
            {
                behaviour.Send("Update");
            }
        }
    }
}
