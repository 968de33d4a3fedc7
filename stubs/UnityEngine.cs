// Plain stand-in for the game engine's UnityEngine assembly, there so the plug-in runs here.
// It holds only what the plug-in, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var go in GameObject.Live)
            {
                if (go is T self) return self;
                foreach (var c in go.Components)
                    if (c is T found) return found;
            }
            return null;
        }

        // Takes a GameObject, with its components, out of the live scene.
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) GameObject.Live.Remove(go);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public string name;

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Creates the component and calls its Awake, as the engine does.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in Components)
                if (c is T found) return found;
            return null;
        }

        internal static void Call(Component c, string method)
        {
            var m = c.GetType().GetMethod(method,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            m?.Invoke(c, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public struct Vector3
    {
        public float x, y, z;
    }

    public static class Time
    {
        public static float time { get; private set; }

        // Stand-in only: runs one frame, advancing the clock and calling Update on each live
        // MonoBehaviour that has one.
        public static void RunFrame(float seconds)
        {
            time += seconds;
            foreach (var go in GameObject.Live.ToArray())
                foreach (var c in go.Components.ToArray())
                    if (c is MonoBehaviour) GameObject.Call(c, "Update");
        }
    }
}
