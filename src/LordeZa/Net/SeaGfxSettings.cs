/*
 * A serializable data struct for graphics options: frame cap, vsync, HUD scale and two
 * cannon-effect toggles.
 */
using System;
using UnityEngine;
namespace LordeZa.Net {
    [Serializable]
    public struct SeaGfxSettings {
        public bool fpsLimitEnabled;
        public int fpsLimit;
        public bool vSyncEnabled;
        public float hudUserScale;
        public bool singleCannonFxEnabled; public bool multiShotFxEnabled;
    }
}
