/*
 * Describes one value in GameRoomState.projectiles: current position, target point, target id and
 * type, owner id, damage, ammo type, speed, creation time, kind and attack profile id.
 */
using Colyseus.Schema;
using UnityEngine.Scripting;

public class ProjectileState : Schema {
  [Type(0, "string")]
  public string id;

  [Type(1, "float32")]
  public float x;

  [Type(2, "float32")]
  public float y;

  [Type(3, "float32")]
  public float targetX;

  [Type(4, "float32")]
  public float targetY;

  [Type(5, "string")]
  public string targetId;

  [Type(6, "string")]
  public string targetType;

  [Type(7, "string")]
  public string ownerId;

  [Type(8, "uint16")]
  public ushort damage;

  [Type(9, "uint16")]
  public ushort ammoTypeId;

  [Type(10, "float32")]
  public float speed;

  /// <summary>
  /// createdAt here is float64, while the other time fields in these schemas, such as joinedAt,
  /// expiresAt and slowEndsAt, are uint32.
  /// </summary>
  [Type(11, "float64")]
  public double createdAt;

  [Type(12, "string")]
  public string kind;

  [Type(13, "string")]
  public string attackProfileId;

  [Preserve]
  public ProjectileState() {
  }
}
