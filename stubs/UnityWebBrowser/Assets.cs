// Stand-in for the UnityWebBrowser package's engine and communication assets (no browser process, no pipes).
using UnityEngine;

namespace VoltstroStudios.UnityWebBrowser.Core.Engines
{
    /// <summary>Engine configuration asset ("Cef Engine Configuration").</summary>
    public class Engine : ScriptableObject
    {
    }
}

namespace VoltstroStudios.UnityWebBrowser.Communication
{
    /// <summary>How the client talks to the engine process.</summary>
    public class CommunicationLayer : ScriptableObject
    {
    }
}

namespace VoltstroStudios.UnityWebBrowser.Communication.Pipes
{
    public class PipesCommunicationLayer : VoltstroStudios.UnityWebBrowser.Communication.CommunicationLayer
    {
        public string inPipeName = "UnityWebBrowserIn";
        public string outPipeName = "UnityWebBrowserOut";
    }
}
