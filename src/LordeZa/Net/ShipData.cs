namespace LordeZa.Net
{
    /// <summary>
    /// One ship of StreamingAssets/ships.json (or a ships_themed/*.json hull), read with
    /// Newtonsoft: body.polygon is the hull outline, [x, y] points in world units around the
    /// ship centre, y down.
    /// </summary>
    public class ShipData
    {
        public ShipBody body;
    }

    public class ShipBody
    {
        public float[][] polygon;
    }
}
