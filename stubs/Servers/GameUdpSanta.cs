// Stand-in of the game's servers: the Mad Santa ("new2027") rooms of the UDP game server. The master's gn_start_game
// opens the room's waiting phase; with two players or more a warmup runs, then the player longest in the room is Santa
// and the round plays on the room's match clock. Santa's death drops the cube (phase pickup), and the first hunter
// to pick it up is the next Santa, spawned where it lay. Every change goes to the room as gn_new2027_state.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    internal sealed partial class GameUdp
    {
        /// <summary>A Santa and a hunter.</summary>
        private const int SantaMinPlayers = 2;
        private const int SantaWarmupSeconds = 5;
        /// <summary>How near the cube a hunter must stand to pick it up (the client's 1.7 m).</summary>
        private const double CubeReach = 1.7;

        private readonly Dictionary<Room, SantaState> _santa = new Dictionary<Room, SantaState>();

        private sealed class SantaState
        {
            public string Phase = "waiting";
            public DateTime WarmupEndsAt;
            public int Players = -1;
            public int SantaUserId;
            /// <summary>Where the last Santa died: the cube lies there.</summary>
            public JObject Drop;
        }

        private void HandleSantaMessage(Room room, Player sender, string type, JObject m)
        {
            if (type == "gn_start_game")
            {
                _santa[room] = new SantaState();
                return;
            }
            if (!_santa.TryGetValue(room, out SantaState santa))
                return;
            var at = new JObject { ["x"] = m["px"], ["y"] = m["py"], ["z"] = m["pz"] };
            if (type == "gn_new2027_santa_death" && santa.Phase == "playing" && sender.UserId == santa.SantaUserId)
            {
                santa.Phase = "pickup";
                santa.Drop = at;
                SendSantaState(room, santa, false);
            }
            else if (type == "gn_new2027_cube_pickup" && santa.Phase == "pickup" && sender.UserId != santa.SantaUserId
                     && Distance(at, santa.Drop) <= CubeReach)
            {
                santa.Phase = "playing";
                santa.SantaUserId = sender.UserId;
                SendSantaState(room, santa, true);
            }
        }

        private static double Distance(JObject a, JObject b) => Math.Sqrt(new[] { "x", "y", "z" }
            .Sum(k => Math.Pow((a[k]?.Value<double>() ?? 0) - (b[k]?.Value<double>() ?? 0), 2)));

        /// <summary>Called with the rooms' clock: the player count starts or stops the warmup, whose end starts the round.</summary>
        private void TickSanta(Room room, SantaState santa, DateTime now)
        {
            if (santa.Players != room.Players.Count)
            {
                santa.Players = room.Players.Count;
                bool enough = santa.Players >= SantaMinPlayers;
                if (santa.Phase == "waiting" && enough)
                {
                    santa.Phase = "warmup";
                    santa.WarmupEndsAt = now.AddSeconds(SantaWarmupSeconds);
                }
                else if (santa.Phase == "warmup" && !enough)
                    santa.Phase = "waiting";
                else if (santa.Phase == "playing" && !room.Players.Any(p => p.UserId == santa.SantaUserId))
                    PickSanta(room, santa);
                SendSantaState(room, santa, false);
            }
            if (santa.Phase == "warmup" && now >= santa.WarmupEndsAt)
            {
                santa.Phase = "playing";
                PickSanta(room, santa);
                SendSantaState(room, santa, false);
                StartMatch(room);
            }
        }

        /// <summary>Santa is the player longest in the room.</summary>
        private static void PickSanta(Room room, SantaState santa)
        {
            santa.SantaUserId = room.Players[0].UserId;
        }

        /// <summary>The state; in pickup where the cube lies, and right after a claim the new Santa's spawn there.</summary>
        private void SendSantaState(Room room, SantaState santa, bool claimed)
        {
            var state = new JObject
            {
                ["type"] = "gn_new2027_state", ["phase"] = santa.Phase, ["santaUserId"] = santa.SantaUserId,
                ["playerCount"] = room.Players.Count,
                ["secondsLeft"] = Math.Max(0, (int)Math.Ceiling((santa.WarmupEndsAt - DateTime.UtcNow).TotalSeconds)),
            };
            if (santa.Phase == "pickup")
                state["dropPosition"] = santa.Drop.DeepClone();
            if (claimed)
            {
                state["claimantUserId"] = santa.SantaUserId;
                state["spawnPosition"] = santa.Drop.DeepClone();
            }
            Broadcast(room, state, null);
        }
    }
}
