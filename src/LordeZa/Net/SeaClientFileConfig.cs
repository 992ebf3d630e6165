/*
 * Plain serializable holder for the client's server host, port, secure flag and asset base path.
 */
using System;

namespace LordeZa.Net
{
    [Serializable]
    internal sealed class SeaClientFileConfig
    {
        public string serverHost = "";
        public string serverPort = "";
        public bool   useSecure  = false;
        public string assetBase  = "";
    }
}
