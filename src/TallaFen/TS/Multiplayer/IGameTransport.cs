using System;
using Newtonsoft.Json.Linq;

namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// The connection the room layer (MultiplayerNetwork) sends and receives its JSON messages on.
    /// </summary>
    public interface IGameTransport
    {
        bool IsReadyToSend { get; }
        bool IsUdpGameMode { get; }
        void AddReceiveHandler(Action<string, JObject> handler);
        void RemoveReceiveHandler(Action<string, JObject> handler);
        void AddConnectionReadyHandler(Action<bool, string> handler);
        void SendServerMessage(JObject message, Action<bool> isComplited);
        void SendLeaveRoomBestEffort();
    }
}
