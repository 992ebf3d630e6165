/*
 * Declares a Colyseus schema type that the client's decoder fills from server state. Each Type
 * attribute gives the field's index and its wire type. ShipState holds one instance of it through
 * its ref field.
 */
using Colyseus.Schema;
using UnityEngine.Scripting;

public class EquipmentSummary : Schema {
  /// <summary>
  /// The indexes and wire types must match the server's schema. Renumbering a field or changing its
  /// type here breaks decoding.
  /// </summary>
  [Type(0, "uint8")]
  public byte cannonCount;

  [Type(1, "float32")]
  public float cannonDamage;

  [Type(2, "float32")]
  public float damageBonusPct;

  [Type(3, "float32")]
  public float accuracy;

  /// <summary>
  /// The uint16 fields accept values from 0 to 65535. The uint8 counts accept values from 0 to 255.
  /// </summary>
  [Type(4, "uint16")]
  public ushort reloadMs;

  [Type(5, "uint16")]
  public ushort baseRange;

  [Type(6, "uint16")]
  public ushort cannonBonusRange;

  [Type(7, "uint16")]
  public ushort range;

  [Type(8, "uint16")]
  public ushort cannonRange30;

  [Type(9, "uint16")]
  public ushort cannonRange50;

  [Type(10, "uint8")]
  public byte cannon50Count;

  [Type(11, "float32")]
  public float speedBonus;

  [Type(12, "uint8")]
  public byte deckCount;

  [Type(13, "uint8")]
  public byte harpoonDamage;

  [Type(14, "uint8")]
  public byte harpoonRifleCount;

  [Type(15, "uint16")]
  public ushort harpoonReloadMs;

  [Type(16, "uint16")]
  public ushort harpoonRange;

  [Type(17, "uint8")]
  public byte lookoutCount;

  [Type(18, "float32")]
  public float shipHarpoonDamageBonusPct;

  [Type(19, "float32")]
  public float shipCannonDamageBonusPct;

  /// <summary>
  /// Preserve stops Unity's code stripping from removing this parameterless constructor, which the
  /// schema decoder needs to create instances.
  /// </summary>
  [Preserve]
  public EquipmentSummary() {
  }
}
