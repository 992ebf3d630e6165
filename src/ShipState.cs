/*
 * Describes one value in GameRoomState.ships, the largest of these schemas. It carries identity
 * and progression counters, uint32 currencies, position and target with speed values, slow and
 * buff end times, hp with a hull bonus, status flags, cosmetic and guild strings, boarding data
 * and a nested EquipmentSummary.
 */
using Colyseus.Schema;
using UnityEngine.Scripting;

public class ShipState : Schema {
  [Type(0, "string")]
  public string sessionId;

  [Type(1, "string")]
  public string name;

  [Type(2, "uint32")]
  public uint playerDbId;

  /// <summary>
  /// level is uint8, which caps it at 255. exp below is float64, so it can hold fractional and very
  /// large values.
  /// </summary>
  [Type(3, "uint8")]
  public byte level;

  [Type(4, "float64")]
  public double exp;

  [Type(5, "uint8")]
  public byte eliteLevel;

  [Type(6, "uint32")]
  public uint elitePoints;

  [Type(7, "uint32")]
  public uint battlePoints;

  [Type(8, "uint32")]
  public uint dp;

  [Type(9, "uint32")]
  public uint gold;

  [Type(10, "uint32")]
  public uint pearls;

  [Type(11, "uint32")]
  public uint crystals;

  [Type(12, "float32")]
  public float x;

  [Type(13, "float32")]
  public float y;

  [Type(14, "float32")]
  public float targetX;

  [Type(15, "float32")]
  public float targetY;

  [Type(16, "float32")]
  public float rotation;

  [Type(17, "float32")]
  public float speed;

  /// <summary>
  /// speed, baseSpeed and slowFactor are three separate fields, and each is decoded from the server
  /// independently.
  /// </summary>
  [Type(18, "float32")]
  public float baseSpeed;

  [Type(19, "float32")]
  public float slowFactor;

  /// <summary>
  /// slowEndsAt and speedtonesBuffEndsAt are uint32 and share the same unsigned encoding.
  /// </summary>
  [Type(20, "uint32")]
  public uint slowEndsAt;

  [Type(21, "uint32")]
  public uint speedtonesBuffEndsAt;

  [Type(22, "int32")]
  public int hp;

  [Type(23, "int32")]
  public int maxHp;

  /// <summary>
  /// hullBonusHp is a signed int32 like hp and maxHp, so it can decode as negative.
  /// </summary>
  [Type(24, "int32")]
  public int hullBonusHp;

  [Type(25, "boolean")]
  public bool isMoving;

  [Type(26, "boolean")]
  public bool isRepairing;

  [Type(27, "boolean")]
  public bool isDead;

  [Type(28, "boolean")]
  public bool isDisconnected;

  [Type(29, "boolean")]
  public bool isBot;

  [Type(30, "uint8")]
  public byte repairLevel;

  [Type(31, "string")]
  public string shipTemplate;

  [Type(32, "string")]
  public string eliteShipSkin;

  [Type(33, "string")]
  public string selectedRank;

  [Type(34, "string")]
  public string selectedBadge;

  [Type(35, "string")]
  public string guildTag;

  [Type(36, "boolean")]
  public bool hasLookout;

  [Type(37, "uint16")]
  public ushort activeShipTemplateId;

  [Type(38, "boolean")]
  public bool isEliteClassShip;

  [Type(39, "uint8")]
  public byte commanderLevel;

  [Type(40, "uint8")]
  public byte boardingCrewCount;

  [Type(41, "boolean")]
  public bool hasBoardingEquipment;

  /// <summary>
  /// A ref field holds a nested schema instance. In C# it stays null until the decoder assigns an
  /// EquipmentSummary to it.
  /// </summary>
  [Type(42, "ref", typeof(EquipmentSummary))]
  public EquipmentSummary equipment;

  /// <summary>
  /// Preserve keeps this constructor from being stripped, because the decoder creates instances of
  /// the type itself.
  /// </summary>
  [Preserve]
  public ShipState() {
  }
}
