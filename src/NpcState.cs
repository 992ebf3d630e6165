/*
 * Describes one value in GameRoomState.npcs: name, nameTr and nameEn strings, a type string, an
 * owning guild tag, repair and boarding flags, current and target positions, combat stats and a
 * skin id.
 */
using Colyseus.Schema;
using UnityEngine.Scripting;

public class NpcState : Schema {
  [Type(0, "string")]
  public string id;

  [Type(1, "string")]
  public string name;

  [Type(2, "string")]
  public string nameTr;

  [Type(3, "string")]
  public string nameEn;

  [Type(4, "string")]
  public string type;

  [Type(5, "string")]
  public string ownerGuildTag;

  [Type(6, "boolean")]
  public bool isRepairing;

  [Type(7, "boolean")]
  public bool isBoardable;

  [Type(8, "float32")]
  public float x;

  [Type(9, "float32")]
  public float y;

  /// <summary>
  /// targetX and targetY arrive as their own fields, separate from x and y, so both points are
  /// available after each decode.
  /// </summary>
  [Type(10, "float32")]
  public float targetX;

  [Type(11, "float32")]
  public float targetY;

  [Type(12, "float32")]
  public float rotation;

  [Type(13, "float32")]
  public float speed;

  [Type(14, "int32")]
  public int hp;

  [Type(15, "int32")]
  public int maxHp;

  /// <summary>
  /// damage and range are uint16, which limits each to 0 through 65535.
  /// </summary>
  [Type(16, "uint16")]
  public ushort damage;

  [Type(17, "uint16")]
  public ushort range;

  [Type(18, "boolean")]
  public bool isDead;

  [Type(19, "boolean")]
  public bool isMoving;

  [Type(20, "string")]
  public string shipSkinId;

  [Preserve]
  public NpcState() {
  }
}
