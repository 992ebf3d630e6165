using UnityEngine;

namespace LordeZa.Net
{
    /// <summary>World ↔ scene conversion (50 world units per scene unit). scale 0.02.</summary>
    public static class SeaCoordinates
    {
        /// <summary>
        /// Value in scene units; 1 world unit is 0.02 scene units.
        /// </summary>
        public const float HALF_W = 20.5f;
        public const float HALF_H = 15f;
        public const float SCALE = 0.02f;

        /// <summary>Network world → Unity scene: scales world X/Y and flips Y.</summary>
        public static Vector3 WorldToScene(float worldX, float worldY)
        {
            return new Vector3(worldX * SCALE, -worldY * SCALE, 0f);
        }
    }
}
