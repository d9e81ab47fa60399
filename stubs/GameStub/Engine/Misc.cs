// Stand-in for the rest of UnityEngine that the game's classes carry (see README): Application (the
// data folder the host's part sets), Animator (stores its parameters), audio and the material as
// plain objects with the members used. No engine.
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
    }

    public class Animator : Component
    {
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) => _bools[name] = value;
        public bool GetBool(string name) => _bools.TryGetValue(name, out var v) && v;
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Component
    {
        public void PlayOneShot(AudioClip clip) { }
    }

    public class Material : Object { }
}
