/*
 * Describes one value in GameRoomState.monsters: position, rotation, speed, hp against maxHp, and
 * an isDead flag.
 */
using Colyseus.Schema;
using UnityEngine.Scripting;

public class MonsterState : Schema {
  [Type(0, "string")]
  public string id;

  [Type(1, "string")]
  public string name;

  [Type(2, "float32")]
  public float x;

  [Type(3, "float32")]
  public float y;

  [Type(4, "float32")]
  public float rotation;

  [Type(5, "float32")]
  public float speed;

  /// <summary>
  /// hp is a signed int32, so negative values decode as they are sent.
  /// </summary>
  [Type(6, "int32")]
  public int hp;

  [Type(7, "int32")]
  public int maxHp;

  [Type(8, "boolean")]
  public bool isDead;

  [Preserve]
  public MonsterState() {
  }
}
