// A stand-in for the Unity engine: only the members that the mod's modules and the example call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public static class Random
    {
        private static readonly System.Random generator = new System.Random();

        public static float Range(float min, float max)
        {
            return min + (float)generator.NextDouble() * (max - min);
        }
    }

    public class Transform
    {
        public Vector3 position;
        /// <summary>
        /// Here up is a plain field that nothing rotates; in Unity it follows the transform's
        /// rotation.
        /// </summary>
        public Vector3 up = new Vector3(0f, 1f, 0f);
    }

    public class GameObject
    {
        public Transform transform = new Transform();
        private readonly List<Component> components = new List<Component>();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.Find(c => c is T) as T;
        }
    }

    public class Component
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
    }

    public class Material
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }

        public Color GetColor(string name)
        {
            colors.TryGetValue(name, out var value);
            return value;
        }
    }

    public class Renderer : Component
    {
        public Material material = new Material();
    }

    public class AudioClip
    {
        public string name;
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear
    }

    public class AudioSource : Component
    {
        public AudioClip clip;
        public float volume;
        public float panStereo;
        public AudioRolloffMode rolloffMode;
        public bool loop;
        public float spatialBlend;
        public bool isPlaying { get; private set; }

        public void Play()
        {
            // Here Play sets isPlaying even with no clip, and only Stop clears it. Unity's
            // isPlaying reports whether a clip is actually playing.
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }
}
