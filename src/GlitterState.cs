/*
 * Describes one value in GameRoomState.glitters: a position, a contentType string with an amount,
 * and an expiresAt value stored as uint32.
 */
using Colyseus.Schema;
using UnityEngine.Scripting;

public class GlitterState : Schema {
  [Type(0, "string")]
  public string id;

  [Type(1, "float32")]
  public float x;

  [Type(2, "float32")]
  public float y;

  [Type(3, "string")]
  public string contentType;

  [Type(4, "uint32")]
  public uint amount;

  [Type(5, "uint32")]
  public uint expiresAt;

  [Preserve]
  public GlitterState() {
  }
}
