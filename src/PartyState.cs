/*
 * Describes one value in GameRoomState.parties. It nests its members as a MapSchema of
 * PartyMemberState, keyed by string.
 */
using Colyseus.Schema;
using UnityEngine.Scripting;

public class PartyState : Schema {
  [Type(0, "string")]
  public string id;

  [Type(1, "string")]
  public string leaderId;

  [Type(2, "string")]
  public string lootMode;

  /// <summary>
  /// nextRoundRobinIndex is uint8, so it ranges from 0 to 255.
  /// </summary>
  [Type(3, "uint8")]
  public byte nextRoundRobinIndex;

  [Type(4, "uint32")]
  public uint createdAt;

  [Type(5, "map", typeof(MapSchema<PartyMemberState>))]
  public MapSchema<PartyMemberState> members;

  [Preserve]
  public PartyState() {
  }
}
