using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace LordeZa.Launcher {
    /// <summary>
    /// Optional reachability probe before pointing the embedded browser at the
    /// site. Returns a clear, player-friendly error instead of an engine crash
    /// or a blank page.
    /// </summary>
    public static class SeaNetworkCheck {
        /// <summary>done(ok, error). error present when ok=false.</summary>
        public static IEnumerator Probe(string url, int timeoutSeconds, System.Action<bool, string> done) {
            UnityWebRequest req;
            try {
                req = UnityWebRequest.Get(url);
                // Clamps the timeout to at least 3 seconds, so 0 or negative config values still
                // give a real probe instead of no timeout.
                req.timeout = Mathf.Max(3, timeoutSeconds);
                req.redirectLimit = 8;
            } catch (System.Exception ex) {
                done?.Invoke(false, "Geçersiz adres: " + ex.Message);
                yield break;
            }

            // The request is disposed only after this completes, so stopping the coroutine here
            // leaves it undisposed.
            yield return req.SendWebRequest();

            string error = null;
            bool ok;
            switch (req.result) {
                case UnityWebRequest.Result.Success:
                    ok = true;
                    break;
                // Only connection and data-processing failures count as unreachable; any HTTP
                // status answer proves the host responded.
                case UnityWebRequest.Result.ProtocolError:
                    // 4xx/5xx still means the server is reachable — let the
                    // browser show the real page.
                    ok = true;
                    break;
                default:
                    ok = false;
                    error = FriendlyError(req);
                    break;
            }

            req.Dispose();
            done?.Invoke(ok, error);
        }

        /// <summary>
        /// The request is not inspected; every failure maps to the same message.
        /// </summary>
        private static string FriendlyError(UnityWebRequest req) {
            return "LordeZa sunucularına ulaşılamıyor. " +
                   "Lütfen internet bağlantınızı kontrol edin veya daha sonra tekrar deneyin.";
        }
    }
}
