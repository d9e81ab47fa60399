using UnityEngine;

namespace SimpleHQ.Core
{
    // A MonoBehaviour whose only role is to give static code a Component to
    // StartCoroutine() on. Created on first use and kept across scene loads.
    internal sealed class CoroutineRunner : MonoBehaviour
    {
        private static CoroutineRunner _instance;

        internal static CoroutineRunner Instance
        {
            get
            {
                // Unity's == null is also true for a destroyed object, so a destroyed runner is
                // replaced.
                if (_instance == null)
                {
                    var go = new GameObject("SimpleHQ.CoroutineRunner");
                    // The object stays out of the hierarchy and is never saved or unloaded with a
                    // scene.
                    go.hideFlags = HideFlags.HideAndDontSave;
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<CoroutineRunner>();
                }
                return _instance;
            }
        }
    }
}
