// Stand-in for the rest of UnityEngine that the game's classes carry (see README): Application (the
// data folder the host's part sets), Debug (to stderr), Animator (stores its parameters), audio,
// renderers, cameras, lights and assets as plain objects with the members used. No engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Application
    {
        private static string _persistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GameStubData");

        /// <summary>The data folder; the host's part sets it.</summary>
        public static string persistentDataPath
        {
            get => _persistentDataPath;
            set => _persistentDataPath = value;
        }

        public static string dataPath => persistentDataPath;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "Game";
        public static void Quit() { }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.Error.WriteLine("[Unity:Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Unity:Error] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Unity:Exception] " + exception);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message, Object context) => LogError(message);
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        private readonly Dictionary<string, int> _ints = new Dictionary<string, int>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly HashSet<string> _triggers = new HashSet<string>();

        public float speed = 1f;

        public void SetBool(string name, bool value) => _bools[name] = value;
        public bool GetBool(string name) => _bools.TryGetValue(name, out var v) && v;
        public void SetInteger(string name, int value) => _ints[name] = value;
        public int GetInteger(string name) => _ints.TryGetValue(name, out var v) ? v : 0;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetTrigger(string name) => _triggers.Add(name);
        public void ResetTrigger(string name) => _triggers.Remove(name);
        /// <summary>Stand-in only: whether SetTrigger was called and not reset.</summary>
        public bool StubTriggerSet(string name) => _triggers.Contains(name);
        public void Play(string stateName) { }
    }

    public class AudioClip : Object
    {
        public float length;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool mute;
        public bool playOnAwake;
        private bool _playing;

        /// <summary>Stand-in only: every clip played, in order.</summary>
        public readonly List<AudioClip> StubPlayed = new List<AudioClip>();

        public bool isPlaying => _playing;
        public void Play() { _playing = true; if (clip != null) StubPlayed.Add(clip); }
        public void Stop() => _playing = false;
        public void Pause() => _playing = false;
        public void PlayOneShot(AudioClip clip) { if (clip != null) StubPlayed.Add(clip); }
        public void PlayOneShot(AudioClip clip, float volumeScale) => PlayOneShot(clip);
    }

    public class Texture : Object { public int width; public int height; }
    public class Texture2D : Texture { }
    public class Sprite : Object { public Texture2D texture; }
    public class Material : Object { public Color color = Color.white; }
    public class Mesh : Object { }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
        public Material sharedMaterial;
        public Material[] materials = new Material[0];
        public Material[] sharedMaterials = new Material[0];
        public Bounds bounds => new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh mesh; public Mesh sharedMesh; }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectOfType<Camera>();
        public float fieldOfView = 60f;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f;
        public float range = 10f;
        public Color color = Color.white;
    }

    public class Canvas : Behaviour { }
}
