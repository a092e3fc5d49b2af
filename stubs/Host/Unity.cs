/*
 * Stand-in for the Unity engine, HDRP's DecalProjector and Netcode's NetworkBehaviour: only the
 * members the plugin, the example host and the tests call. Objects live in one scene list; a
 * destroyed object compares equal to null, as in Unity. The host's frame loop sets Time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the few Unity, HDRP and Netcode members in use, with every GameObject kept in one
    /// static scene list.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || (a is null || a.destroyed) && (b is null || b.destroyed);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => this == other as Object;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Unlike Unity, which destroys at the end of the frame, this marks the object at once and
        /// unlinks it from the scene list or from its GameObject.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                GameObject.scene.Remove(go);
                foreach (var c in go.components) c.destroyed = true;
            }
            else if (obj is Component component)
                component.gameObject.components.Remove(component);
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.scene.Where(g => g.activeSelf).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            scene.Add(this);
            transform = AddComponent<Transform>();
        }

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Runs the new component's Awake, private or public, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            // Awake runs here even on an inactive GameObject, unlike in Unity, and Start never
            // runs on its own; callers invoke it.
            var component = new T { gameObject = this };
            components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour { }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => default;
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => default;
        public static float Distance(Vector3 a, Vector3 b) =>
            MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public record struct Vector4(float x, float y, float z, float w)
    {
        public static Vector4 zero => default;
    }

    public static class Time
    {
        /// <summary>
        /// Settable here; in Unity, Time.time and timeSinceLevelLoad are read-only.
        /// </summary>
        public static float time { get; set; }
        public static float timeSinceLevelLoad { get; set; }
    }

    public class Shader : Object
    {
        readonly (string name, ShaderPropertyType type)[] properties;
        public Shader(params (string name, ShaderPropertyType type)[] properties) => this.properties = properties;
        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int index) => properties[index].name;
        public ShaderPropertyType GetPropertyType(int index) => properties[index].type;
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        public Material(Shader shader) => this.shader = shader;
        public Shader shader { get; }
        public Vector2 mainTextureOffset { get; set; }

        public bool HasProperty(string name)
        {
            for (int i = 0; i < shader.GetPropertyCount(); i++)
                if (shader.GetPropertyName(i) == name) return true;
            return false;
        }
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.GetValueOrDefault(name);
        public void SetVector(string name, Vector4 value) => vectors[name] = value;
        public Vector4 GetVector(string name) => vectors.GetValueOrDefault(name);
    }

    public class AudioClip : Object { }

    /// <summary>Records each clip that really played, so a muted one shows by its absence.</summary>
    public class AudioSource : Behaviour
    {
        public readonly List<AudioClip> played = new List<AudioClip>();
        public AudioClip clip { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale) => played.Add(clip);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play() => played.Add(clip);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class DecalProjector : MonoBehaviour
    {
        public Material material { get; set; }
        public float fadeFactor { get; set; } = 1f;
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable() { }
    }
}

namespace Unity.Netcode
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public bool IsOwner { get; set; }
    }
}
