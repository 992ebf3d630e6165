/*
 * Four entity kinds with explicit integer values from zero to three.
 */
using UnityEngine;
namespace LordeZa.Net {
    public enum SeaEntityKind {
        Monster = 0,
        Tower = 1,
        NpcShip = 2,
        PlayerShip = 3
    }
}
