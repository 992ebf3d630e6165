using System.Text.RegularExpressions;
using UnityEngine;

namespace LordeZa.Net {
  /// <summary>
  /// Position slots 1–12 of the guild island towers.
  /// </summary>
  public static class GuildIslandTowerSlots {
    public const int MaxSlots = 12;

    private static readonly Vector2[] DefaultOffsets = {
      new Vector2(-403f, 98f),
      new Vector2(-460f, -55f),
      new Vector2(-401f, -209f),
      new Vector2(-221f, -308f),
      new Vector2(0f, -323f),
      new Vector2(219f, -282f),
      new Vector2(360f, -155f),
      new Vector2(400f, 14f),
      new Vector2(358f, 153f),
      new Vector2(219f, 222f),
      new Vector2(58f, 306f),
      new Vector2(-140f, 276f),
    };

    public static Vector2 GetSlotOffset(int slotIndex) {
      // Out-of-range indices clamp to slot 1 or 12 instead of throwing.
      var i = Mathf.Clamp(slotIndex, 1, MaxSlots) - 1;
      return DefaultOffsets[i];
    }

    /// <summary>
    /// Pivot at the foot of the tower art: the middle of the first opaque row near the
    /// bottom that is wide enough to be the base rather than a thin tip.
    /// Returned 0–1 from the image's bottom-left.
    /// </summary>
    public static Vector2 ComputeTowerFootPivot(Texture2D tex) {
      if (tex == null) return new Vector2(0.5f, 0f);
      int w = tex.width, h = tex.height;
      // Unity's GetPixels32 needs a readable texture.
      Color32[] p = tex.GetPixels32();
      int minX = w, maxX = -1, minY = -1, maxY = -1;
      // GetPixels32 lists rows from the bottom, so y = 0 is the bottom row and minY is the lowest
      // opaque row.
      for (int y = 0; y < h; y++) {
        for (int x = 0; x < w; x++) {
          // Pixels with alpha below 200 count as empty, so soft edges and shadows don't widen the
          // extent.
          if (p[y * w + x].a < 200) continue;
          if (x < minX) minX = x;
          if (x > maxX) maxX = x;
          if (minY < 0 || y < minY) minY = y;
          if (y > maxY) maxY = y;
        }
      }
      if (maxX < 0 || minY < 0) return new Vector2(0.5f, 0f);

      // First row within the bottom 30% of the opaque extent (at least 4 rows) whose
      // opaque span reaches a fifth of the art's width (at least 6 pixels).
      int minSpan = Mathf.Max(6, (maxX - minX) / 5);
      // Example: opaque rows 10 to 109 give 100 rows, ceil(30) = 30, so rows 10 to 40 are
      // searched.
      int searchMaxY = Mathf.Min(maxY, minY + Mathf.Max(4,
          Mathf.CeilToInt((maxY - minY + 1) * 0.3f)));
      // If no row in that band is wide enough, this falls back to the lowest opaque row and the
      // middle of the whole opaque extent.
      int bestY = minY, bestMidX = (minX + maxX) / 2;
      for (int y = minY; y <= searchMaxY; y++) {
        int rowMinX = w, rowMaxX = -1;
        for (int x = minX; x <= maxX; x++) {
          if (p[y * w + x].a < 200) continue;
          if (x < rowMinX) rowMinX = x;
          if (x > rowMaxX) rowMaxX = x;
        }
        int width = rowMaxX - rowMinX + 1;
        if (width >= minSpan) {
          bestY = y;
          bestMidX = (rowMinX + rowMaxX) / 2;
          break;
        }
      }
      return new Vector2((float)bestMidX / w, (float)bestY / h);
    }

    /// <summary>Slot for <c>guild_tower_{gid}_{slot}</c> or for <c>guild_miner_{gid}_{k}</c> (k=0–5).</summary>
    public static bool TryParseSlotIndex(string npcOrTowerId, out int slotIndex) {
      slotIndex = 0;
      var id = npcOrTowerId ?? "";
      var towerMatch = Regex.Match(id, @"^guild_tower_\d+_(\d+)$");
      // A number too large for int fails here and falls through to the miner pattern, which also
      // fails.
      if (towerMatch.Success && int.TryParse(towerMatch.Groups[1].Value, out slotIndex)) {
        // An out-of-range tower slot returns false but leaves the parsed number in slotIndex.
        return slotIndex >= 1 && slotIndex <= MaxSlots;
      }
      var minerMatch = Regex.Match(id, @"^guild_miner_\d+_(\d+)$");
      if (!minerMatch.Success || !int.TryParse(minerMatch.Groups[1].Value, out int k)) {
        return false;
      }
      // Miner k maps to the slot at position k, so miners occupy only these six slots.
      int[] minerSlots = { 1, 2, 3, 5, 7, 9 };
      if (k < 0 || k >= minerSlots.Length) return false;
      slotIndex = minerSlots[k];
      return true;
    }
  }
}
