/*
 * Describes one value in GameRoomState.towers: position, display name, slot index, level,
 * behaviour id, repair flag, hp, damage, range and owning guild tag.
 */
using Colyseus.Schema;
using UnityEngine.Scripting;

public class TowerState : Schema {
  [Type(0, "string")]
  public string id;

  [Type(1, "float32")]
  public float x;

  [Type(2, "float32")]
  public float y;

  [Type(3, "string")]
  public string displayName;

  /// <summary>
  /// slotIndex, level and behaviourId are uint8, so each ranges from 0 to 255.
  /// </summary>
  [Type(4, "uint8")]
  public byte slotIndex;

  [Type(5, "uint8")]
  public byte level;

  [Type(6, "uint8")]
  public byte behaviourId;

  [Type(7, "boolean")]
  public bool isRepairing;

  [Type(8, "int32")]
  public int hp;

  [Type(9, "int32")]
  public int maxHp;

  [Type(10, "uint16")]
  public ushort damage;

  [Type(11, "uint16")]
  public ushort range;

  [Type(12, "string")]
  public string ownerGuildTag;

  [Preserve]
  public TowerState() {
  }
}
