/*
 * Describes one value in PartyState.members: sessionId and username, hp and maxHp, isDead and
 * isLeader flags, and a uint32 joinedAt.
 */
using Colyseus.Schema;
using UnityEngine.Scripting;

public class PartyMemberState : Schema {
  [Type(0, "string")]
  public string sessionId;

  [Type(1, "string")]
  public string username;

  [Type(2, "int32")]
  public int hp;

  [Type(3, "int32")]
  public int maxHp;

  [Type(4, "boolean")]
  public bool isDead;

  [Type(5, "boolean")]
  public bool isLeader;

  [Type(6, "uint32")]
  public uint joinedAt;

  [Preserve]
  public PartyMemberState() {
  }
}
