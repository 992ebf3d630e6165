/*
 * After the first scene loads, creates a SeaColyseusClient GameObject that survives scene changes,
 * attaches the SeaColyseusClient component, and logs the platform and Unity version.
 */
using UnityEngine;

namespace LordeZa.Net
{
    /// <summary>Runtime boot — creates the persistent client GameObject.</summary>
    public static class SeaGameBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var go = new GameObject("SeaColyseusClient");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<SeaColyseusClient>();

            UnityEngine.Debug.Log(string.Format(
                "SEA_NATIVE_BOOT platform={0} unity={1}",
                Application.platform,
                Application.unityVersion));
        }
    }
}
