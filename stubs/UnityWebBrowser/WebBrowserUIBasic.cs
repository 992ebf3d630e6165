// Stand-in for the UnityWebBrowser package's WebBrowserUIBasic: the component that owns a client and
// shows it in a RawImage (nothing is drawn here).
using UnityEngine;
using UnityEngine.UI;
using VoltstroStudios.UnityWebBrowser.Core;
using VoltstroStudios.UnityWebBrowser.Input;

namespace VoltstroStudios.UnityWebBrowser
{
    [RequireComponent(typeof(RawImage))]
    public class WebBrowserUIBasic : MonoBehaviour
    {
        public WebBrowserClient browserClient = new WebBrowserClient();
        public WebBrowserInputHandler inputHandler;
        public bool disableKeyboardInputs;

        private void Start()
        {
            browserClient.Init();
        }

        private void OnDestroy()
        {
            browserClient.Dispose();
        }
    }
}
