// Stand-in for the rest of the Unity engine that the plug-in touches (UnityEngine): Screen,
// Application, Resources, ScriptableObject, Physics (no colliders, so no hits), the physics,
// audio and animation components (plain holders), Gradient and TextAnchor.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Application
    {
        /// <summary>Opens nothing: the URL is noted in StandIn.OpenedUrls.</summary>
        public static void OpenURL(string url) => StandIn.OpenedUrls.Add(url);
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> Registered = new();

        /// <summary>Only what the host registered with StandIn.AddResource.</summary>
        public static T Load<T>(string path) where T : Object => Registered.TryGetValue(path, out var o) && o is T t && t != null ? t : null;

        /// <summary>Every live object of that type, inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Scene.Find<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider == null ? null : collider.transform;
    }

    public static class Physics
    {
        /// <summary>The stand-in scene has no physics colliders, so a ray hits nothing.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            return false;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public class Rigidbody : Component { }
    public class Joint : Component { }
    public class AudioSource : Behaviour { }
    public class AudioClip : Object { }

    public class Animator : Behaviour
    {
        public AnimatorUpdateMode updateMode { get; set; }
        public string state { get; private set; }

        /// <summary>Nothing is animated: the state played is only kept.</summary>
        public void Play(string stateName, int layer, float normalizedTime) => state = stateName;

        public void Update(float deltaTime) { }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new(Color.white, 0f), new(Color.white, 1f) };

        /// <summary>The colour at that time, blended between the two keys around it.</summary>
        public Color Evaluate(float time)
        {
            var keys = colorKeys.OrderBy(k => k.time).ToArray();
            if (time <= keys[0].time) return keys[0].color;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return Color.Lerp(keys[i - 1].color, keys[i].color, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[^1].color;
        }
    }
}
