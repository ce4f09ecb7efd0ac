// Stand-in of the game's servers: the Stalker ("SG") rooms of the UDP game server. The master's gn_start_game opens
// the lobby; with two players or more the server runs the phases that StalkerManager reads (waiting, warmup,
// warmup_countdown, stage2, stage3_prep, stage3, stage4_prep, stage4) on its timers with gn_sg_state, gn_sg_timer and
// gn_sg_respawn, deals stage 3's colour rounds and stage 4's phantom tiles (gn_sg_tile_round), gives the finish places
// (gn_sg_finish), and ends the match after stage 4. The Stalker and Mad Santa rooms' messages and clocks start here.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    internal sealed partial class GameUdp
    {
        /// <summary>The client's lobby line asks for 2+ players.</summary>
        private const int SgMinPlayers = 2;
        private const int SgWarmupSeconds = 4;
        private const int SgCountdownSeconds = 3;
        /// <summary>Stage 2 ends here at the latest, or once every player has crossed its finish.</summary>
        private const int SgStage2Seconds = 60;
        /// <summary>StalkerManager.Stage3PrepSec and Stage4PrepSec.</summary>
        private const int SgPrepSeconds = 2;
        /// <summary>A colour round: the tiles shown, then checked, then a pause (StalkerManager's 9 + 1 + 1 = 11 s).</summary>
        private const int SgTileDisplaySeconds = 9;
        private const int SgTileActiveSeconds = 1;
        private const int SgTileCycleSeconds = SgTileDisplaySeconds + SgTileActiveSeconds + 1;
        /// <summary>StalkerManager.Stage3StageDurationSec: stage 3's length on the server.</summary>
        private const int SgStage3Seconds = 120;
        private const int SgStage4Seconds = 10;
        /// <summary>The client's tile palette (StalkerTilePalette) and stage 4's track: 5 rows of 10 tiles, half of each row phantoms.</summary>
        private const int SgPalette = 8;
        private const int SgTrackRows = 5;
        private const int SgTrackRowTiles = 10;

        private readonly Dictionary<Room, StalkerState> _stalker = new Dictionary<Room, StalkerState>();

        private sealed class StalkerState
        {
            public string Phase = "waiting";
            /// <summary>When the phase ends; MaxValue while waiting for players.</summary>
            public DateTime EndsAt = DateTime.MaxValue;
            public DateTime NextTimerAt;
            public DateTime NextRoundAt = DateTime.MaxValue;
            public int Players = -1;
            /// <summary>Stage 3's tile count as the clients report it (the client's default is 20).</summary>
            public int TileCount = 20;
            /// <summary>The players who crossed the running stage's finish, in order.</summary>
            public readonly List<int> Finished = new List<int>();
            public readonly List<int> Phantoms = new List<int>();
            public readonly List<int> Triggered = new List<int>();
        }

        private static bool IsMode(Room room, string mode) => string.Equals(room.Properties["gm"]?.ToString(), mode, StringComparison.OrdinalIgnoreCase);

        /// <summary>The Stalker and Mad Santa rooms' own messages; true when handled here.</summary>
        private bool HandleModeMessage(Client client, Room room, Player sender, string type, JObject m)
        {
            if (IsMode(room, "SG") && (type == "gn_start_game" || type.StartsWith("gn_sg_", StringComparison.Ordinal)))
            {
                HandleStalkerMessage(room, sender, type, m);
                return true;
            }
            if (IsMode(room, "new2027") && (type == "gn_start_game" || type.StartsWith("gn_new2027_", StringComparison.Ordinal)))
            {
                HandleSantaMessage(room, sender, type, m);
                return true;
            }
            return false;
        }

        /// <summary>The Stalker and Mad Santa rooms' clocks; their state goes with the room once it closes.</summary>
        private void TickModes()
        {
            DateTime now = DateTime.UtcNow;
            foreach (Room room in _stalker.Keys.Where(r => r.Players.Count == 0).ToList())
                _stalker.Remove(room);
            foreach (Room room in _santa.Keys.Where(r => r.Players.Count == 0).ToList())
                _santa.Remove(room);
            foreach (var (room, sg) in _stalker.ToList())
                TickStalker(room, sg, now);
            foreach (var (room, santa) in _santa.ToList())
                TickSanta(room, santa, now);
        }

        private void HandleStalkerMessage(Room room, Player sender, string type, JObject m)
        {
            if (type == "gn_start_game")
            {
                _stalker[room] = new StalkerState();
                return;
            }
            if (!_stalker.TryGetValue(room, out StalkerState sg))
                return;
            switch (type)
            {
                case "gn_sg_tile_count":
                    sg.TileCount = Math.Max(1, m["count"]?.Value<int>() ?? sg.TileCount);
                    return;
                case "gn_sg_finish":
                {
                    int stage = m["finishStage"]?.Value<int>() ?? 0;
                    if (sg.Phase != "stage" + stage || sg.Finished.Contains(sender.UserId))
                        return;
                    sg.Finished.Add(sender.UserId);
                    Broadcast(room, new JObject
                    {
                        ["type"] = "gn_sg_finish", ["userId"] = sender.UserId.ToString(), ["place"] = sg.Finished.Count, ["finishStage"] = stage,
                    }, null);
                    if (room.Players.All(p => sg.Finished.Contains(p.UserId)))
                        NextStalkerPhase(room, sg);
                    return;
                }
                case "gn_sg_phantom_step":
                {
                    // The tile gave way under the player: every client shows it triggered.
                    int tile = m["tileIndex"]?.Value<int>() ?? -1;
                    if (sg.Phase == "stage4" && sg.Phantoms.Contains(tile) && !sg.Triggered.Contains(tile))
                    {
                        sg.Triggered.Add(tile);
                        Broadcast(room, PhantomRound(sg), null);
                    }
                    return;
                }
            }
            // gn_sg_hazard_death: the client respawns itself after the warmup's and stages 2 and 4's delay; in stage 3
            // the next colour round brings the dead back.
        }

        /// <summary>Called with the rooms' clock: the player count, the phases' ends, stage 3's rounds and the timer.</summary>
        private void TickStalker(Room room, StalkerState sg, DateTime now)
        {
            if (sg.Players != room.Players.Count)
            {
                sg.Players = room.Players.Count;
                bool enough = sg.Players >= SgMinPlayers;
                if (sg.Phase == "waiting" && enough)
                    SetStalkerPhase(room, sg, "warmup", SgWarmupSeconds);
                else if ((sg.Phase == "warmup" || sg.Phase == "warmup_countdown") && !enough)
                    SetStalkerPhase(room, sg, "waiting", 0);
                else
                    SendStalkerState(room, sg, "gn_sg_state", false);
            }
            if (now >= sg.EndsAt)
            {
                NextStalkerPhase(room, sg);
                return;
            }
            if (now >= sg.NextRoundAt)
            {
                sg.NextRoundAt = now.AddSeconds(SgTileCycleSeconds);
                Broadcast(room, ColourRound(sg), null);
            }
            if (sg.EndsAt != DateTime.MaxValue && now >= sg.NextTimerAt)
            {
                sg.NextTimerAt = now.AddSeconds(1);
                SendStalkerState(room, sg, "gn_sg_timer", false);
            }
        }

        private void NextStalkerPhase(Room room, StalkerState sg)
        {
            switch (sg.Phase)
            {
                case "warmup":
                    SetStalkerPhase(room, sg, "warmup_countdown", SgCountdownSeconds);
                    return;
                case "warmup_countdown":
                    SetStalkerPhase(room, sg, "stage2", SgStage2Seconds, "stage2_start");
                    return;
                case "stage2":
                    SetStalkerPhase(room, sg, "stage3_prep", SgPrepSeconds, "stage3_prep");
                    return;
                case "stage3_prep":
                    SetStalkerPhase(room, sg, "stage3", SgStage3Seconds, "stage3_start");
                    sg.NextRoundAt = DateTime.UtcNow;
                    return;
                case "stage3":
                    sg.NextRoundAt = DateTime.MaxValue;
                    SetStalkerPhase(room, sg, "stage4_prep", SgPrepSeconds, "stage4_prep");
                    return;
                case "stage4_prep":
                {
                    // Half the tiles of each row of the track give way.
                    sg.Phantoms.Clear();
                    sg.Triggered.Clear();
                    for (int row = 0; row < SgTrackRows; row++)
                    {
                        sg.Phantoms.AddRange(Enumerable.Range(row * SgTrackRowTiles, SgTrackRowTiles)
                            .OrderBy(_ => Random.Shared.Next()).Take(SgTrackRowTiles / 2));
                    }
                    SetStalkerPhase(room, sg, "stage4", SgStage4Seconds, "stage4_start");
                    Broadcast(room, PhantomRound(sg), null);
                    return;
                }
                case "stage4":
                    _stalker.Remove(room);
                    EndMatch(room);
                    return;
            }
        }

        /// <summary>A new phase: its state to the room, then the respawn the client runs at its start (when it has one).</summary>
        private void SetStalkerPhase(Room room, StalkerState sg, string phase, int seconds, string respawn = null)
        {
            sg.Phase = phase;
            sg.EndsAt = seconds > 0 ? DateTime.UtcNow.AddSeconds(seconds) : DateTime.MaxValue;
            sg.NextTimerAt = DateTime.UtcNow.AddSeconds(1);
            sg.Finished.Clear();
            SendStalkerState(room, sg, "gn_sg_state", phase == "stage2");
            if (respawn != null)
                Broadcast(room, new JObject { ["type"] = "gn_sg_respawn", ["reason"] = respawn }, null);
        }

        /// <summary>The phase with its time left; roundStart (the start of stage 2) resets the clients' stage counters.</summary>
        private void SendStalkerState(Room room, StalkerState sg, string type, bool roundStart)
        {
            long msLeft = sg.EndsAt == DateTime.MaxValue ? -1 : Math.Max(0, (long)(sg.EndsAt - DateTime.UtcNow).TotalMilliseconds);
            // The doors open one pair more with each stage; the lobby keeps them shut.
            int doorStage = sg.Phase.StartsWith("stage", StringComparison.Ordinal) ? sg.Phase[5] - '1' : 0;
            Broadcast(room, new JObject
            {
                ["type"] = type, ["phase"] = sg.Phase, ["msLeft"] = msLeft,
                ["phaseEndsAt"] = msLeft < 0 ? 0 : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + msLeft,
                ["doorStage"] = doorStage, ["playersInRoom"] = room.Players.Count, ["matchReady"] = room.Players.Count >= SgMinPlayers,
                ["roundStart"] = roundStart, ["tilesPerStage"] = sg.TileCount,
            }, null);
        }

        /// <summary>
        /// A stage 3 round: one tile of the safe colour, the others of the other colours in turn (the client wants 1 to 3
        /// safe tiles and several danger colours). The client reads safeTileIndex as the safe colour too.
        /// </summary>
        private static JObject ColourRound(StalkerState sg)
        {
            int safe = Random.Shared.Next(SgPalette), safeTile = Random.Shared.Next(sg.TileCount), offset = Random.Shared.Next(SgPalette - 1);
            var colours = new JArray(Enumerable.Range(0, sg.TileCount)
                .Select(i => i == safeTile ? safe : (safe + 1 + (i + offset) % (SgPalette - 1)) % SgPalette));
            return new JObject
            {
                ["type"] = "gn_sg_tile_round", ["tilePhase"] = "stage3", ["colorIndex"] = safe, ["safeTileIndex"] = safe,
                ["tileColors"] = colours, ["stage3TileCount"] = sg.TileCount, ["displaySec"] = SgTileDisplaySeconds,
                ["activeSec"] = SgTileActiveSeconds, ["roundCycleSec"] = SgTileCycleSeconds,
            };
        }

        private static JObject PhantomRound(StalkerState sg) => new JObject
        {
            ["type"] = "gn_sg_tile_round", ["tilePhase"] = "stage4", ["tileMode"] = "phantom", ["phantomTiles"] = new JArray(sg.Phantoms),
            ["revealedTiles"] = new JArray(sg.Triggered), ["triggeredTiles"] = new JArray(sg.Triggered),
        };
    }
}
