// A stand-in for the engine assembly (UnityEngine), not the engine. It holds only what the
// updater's built-in configuration, the README's example and the updater itself name, with the
// retired API still present (as [Obsolete(..., false)]) beside its replacement.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name;
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public T GetComponent<T>() where T : Component
        {
            return (T)components.Find(c => c is T);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            return (T)Add(new T());
        }

        [Obsolete("GameObject.AddComponent with string argument has been deprecated. Use GameObject.AddComponent<T>() instead. (UnityUpgradable)", false)]
        public Component AddComponent(string className)
        {
            return Add((Component)Activator.CreateInstance(Type.GetType("UnityEngine." + className)));
        }

        [Obsolete("Property rigidbody has been deprecated. Use GetComponent<Rigidbody>() instead. (UnityUpgradable)", false)]
        public Rigidbody rigidbody => GetComponent<Rigidbody>();

        [Obsolete("GameObject.SampleAnimation(AnimationClip, float) has been deprecated. Use AnimationClip.SampleAnimation instead. (UnityUpgradable)", false)]
        public void SampleAnimation(Object clip, float time)
        {
            ((AnimationClip)clip).SampleAnimation(this, time);
        }

        private Component Add(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        /// <summary>
        /// A public writable field in this stub, unlike Unity, where Component.gameObject is a
        /// read-only property.
        /// </summary>
        public GameObject gameObject;

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        [Obsolete("Property rigidbody has been deprecated. Use GetComponent<Rigidbody>() instead. (UnityUpgradable)", false)]
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// A float in this stub, unlike Unity, where a Rigidbody's linear velocity is a Vector3.
        /// </summary>
        public float linearVelocity { get; set; }

        [Obsolete("velocity has been renamed to linearVelocity. (UnityUpgradable) -> linearVelocity", false)]
        public float velocity
        {
            get => linearVelocity;
            set => linearVelocity = value;
        }
    }

    public class AnimationClip : Object
    {
        public float sampledTime;

        public void SampleAnimation(GameObject go, float time)
        {
            // Only records the time in this stub, unlike Unity, which samples the clip's animated
            // properties onto the given object.
            sampledTime = time;
        }
    }

    public static class Input
    {
        public static bool GetKey(string name)
        {
            // True only for the name "space", whatever is held, unlike Unity, which reports the
            // current keyboard state.
            return name == "space";
        }
    }

    [Obsolete("LegacyInput has been replaced by Input. (UnityUpgradable) -> UnityEngine.Input", false)]
    public static class LegacyInput
    {
        public static bool GetKey(string name)
        {
            return false;
        }
    }

    /// <summary>
    /// The stamp the updater writes on an assembly it updated.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class UnityAPICompatibilityVersionAttribute : Attribute
    {
        public UnityAPICompatibilityVersionAttribute(string version, string[] configurationAssembliesHashes)
        {
        }
    }
}

namespace UnityEngine.Scripting.APIUpdating
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
    public class MovedFromAttribute : Attribute
    {
        public MovedFromAttribute(bool autoUpdateAPI, string sourceNamespace = null, string sourceAssembly = null, string sourceClassName = null)
        {
        }
    }
}
