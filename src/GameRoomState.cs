/*
 * Defines the root schema of the room. It holds scalar map metadata and seven string-keyed
 * MapSchema collections: ships, npcs, monsters, glitters, projectiles, towers and parties. The
 * decoder adds, updates and removes their entries as server patches arrive.
 */
using Colyseus.Schema;
using UnityEngine.Scripting;

public class GameRoomState : Schema {
  [Type(0, "uint8")]
  public byte mapId;

  [Type(1, "string")]
  public string mapName;

  [Type(2, "uint16")]
  public ushort mapWidth;

  [Type(3, "uint16")]
  public ushort mapHeight;

  /// <summary>
  /// On the wire the tick is a uint32, so it can't exceed 4294967295.
  /// </summary>
  [Type(4, "uint32")]
  public uint tick;

  [Type(5, "map", typeof(MapSchema<ShipState>))]
  public MapSchema<ShipState> ships;

  [Type(6, "map", typeof(MapSchema<NpcState>))]
  public MapSchema<NpcState> npcs;

  [Type(7, "map", typeof(MapSchema<MonsterState>))]
  public MapSchema<MonsterState> monsters;

  [Type(8, "map", typeof(MapSchema<GlitterState>))]
  public MapSchema<GlitterState> glitters;

  [Type(9, "map", typeof(MapSchema<ProjectileState>))]
  public MapSchema<ProjectileState> projectiles;

  [Type(10, "map", typeof(MapSchema<TowerState>))]
  public MapSchema<TowerState> towers;

  [Type(11, "map", typeof(MapSchema<PartyState>))]
  public MapSchema<PartyState> parties;

  [Preserve]
  public GameRoomState() {
  }
}
