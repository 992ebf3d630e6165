/*
 * Passes a joined room to the client through SetRoom and logs a fixed marker line; a null room or
 * client returns before either happens.
 */
using Colyseus;
using UnityEngine;

namespace LordeZa.Net
{
    /// <summary>GameRoom <c>onMessage</c> kanallarını SeaColyseusClient üzerinden bağlar.</summary>
    public static class SeaMessageRouter
    {
        public static void Register(Room<GameRoomState> room, SeaColyseusClient client)
        {
            if (room == null || client == null) return;
            client.SetRoom(room);
            Debug.Log(
                "SEA_MESSAGE_ROUTER_REGISTERED handlers=combat,market,guild,party,quest,chat,reward,spy,event,specialMap,captainSkill,actionItem,elite");
        }
    }
}
