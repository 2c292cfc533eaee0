/*
 * Stand-in for the Unity engine: a plain replacement for the few UnityEngine members that src/ calls,
 * so that the library runs outside Unity. It is not the real engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public class Object {
        public string name;

        /// <summary>
        /// Returns a copy of the original; a GameObject is copied with its components.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object {
            return (T) original.Copy();
        }

        internal virtual Object Copy() {
            return (Object) MemberwiseClone();
        }
    }

    public class GameObject : Object {
        private List<Component> components = new List<Component>();

        public GameObject(string name) {
            this.name = name;
        }

        public T GetComponent<T>() {
            return components.OfType<T>().FirstOrDefault();
        }

        public T AddComponent<T>() where T : Component, new() {
            var component = new T() { gameObject = this, name = name };
            components.Add(component);
            return component;
        }

        internal override Object Copy() {
            var copy = (GameObject) base.Copy();
            copy.name = name + "(Clone)";
            copy.components = components.Select((component) => {
                var componentCopy = (Component) component.Copy();
                componentCopy.gameObject = copy;
                componentCopy.name = copy.name;
                return componentCopy;
            }).ToList();
            return copy;
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
    }

    public static class Debug {
        public static void LogWarning(object message) {
            Console.WriteLine("Warning: " + message);
        }
    }
}
