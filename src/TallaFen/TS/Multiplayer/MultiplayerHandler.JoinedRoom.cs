/*
 * Turns server join messages into the client's room state. HandleJoinedRoom drops duplicate or
 * stale joins, then builds a new Room from the message. It fills in room properties, players, the
 * scoreboard, team scores, the timer and mode state, and fires OnCreatedRoom, OnJoinedRoom and
 * OnRoomPropertiesChanged in a fixed order. Join details that arrive before the room exists are
 * parked in _pendingJoinRoomDetails and applied at the end of HandleJoinedRoom; later ones go
 * straight to ApplyJoinRoomDetailsPayload. HandleServerLog routes server-sent log lines by level.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TallaFen.TS.Multiplayer {
  internal partial class MultiplayerHandler : MonoBehaviour {
    /// <summary>
    /// Builds the room from a joined-room message and publishes it through MultiplayerNetwork.room.
    /// Order matters: the room is assigned before bot registration, UI sync and the callbacks run,
    /// so all of them see the new players.
    /// </summary>
    private void HandleJoinedRoom(JObject msg) {
      // These resets run before either early return, so a duplicate or stale message still clears
      // the late-join queue and the recovery state.
      ResetLateJoinQueue(true);
      ClearJoinRecoveryState();
      string roomName = msg["roomName"]?.ToString();
      // A missing actorNumber falls back to 1.
      int actorNumber = msg["actorNumber"] != null ? msg["actorNumber"].Value<int>() : 1;
      // A repeat of the join for the room we are already in, with the name compared
      // case-insensitively, is dropped. This avoids rebuilding the player list and firing the join
      // callbacks twice.
      if ((MultiplayerNetwork.inRoom && MultiplayerNetwork.room != null && string.Equals(MultiplayerNetwork.room.Name, roomName, StringComparison.OrdinalIgnoreCase))) {
        Debug.Log((object)("[PhotonJoin] gn_joined_room duplicate ignored room='" + roomName + "'"));
        return;
      }
      var staleJoinGm = TallaFen.TS.Gameplay.GameManager.instance;
      // A join counts as stale when nothing is pending on the client: no join transition, no
      // loading screen, no requested room name and not in a room. The check is skipped when no
      // GameManager exists.
      if (staleJoinGm != null && !staleJoinGm.IsRoomJoinTransitionActive() && !staleJoinGm.IsMapLoadingScreenActive() && string.IsNullOrEmpty(staleJoinGm.RequestedRoomName) && !MultiplayerNetwork.inRoom)
      {
        var activeScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        // Only on the main menu is the join treated as cancelled. The server is asked to leave the
        // room and the message is discarded.
        if (string.Equals(activeScene.name, "MainMenu", StringComparison.OrdinalIgnoreCase))
        {
          Debug.LogWarning((object)("[PhotonJoin] Stale gn_joined_room ignored room='" + roomName + "' — join уже отменён"));
          MultiplayerNetwork._server?.SendLeaveRoomBestEffort();
          return;
        }
      }
      // Diagnostics only: any exception while formatting is swallowed so logging can never abort
      // the join.
      try
      {
        var gmJoin = TallaFen.TS.Gameplay.GameManager.instance;
        string propsLog = "";
        JObject roomProps = msg["roomProperties"] as JObject;
        if (roomProps != null)
        {
          string logGm = roomProps["gm"]?.ToString() ?? "";
          // mid falls back to mapIndex when the room uses the older key.
          string logMid = roomProps["mid"]?.ToString() ?? roomProps["mapIndex"]?.ToString() ?? "";
          string logMatchId = roomProps["match_id"]?.ToString() ?? "";
          List<string> keys = new List<string>();
          foreach (JProperty prop in roomProps.Properties())
            keys.Add(prop.Name);
          propsLog = " gm=" + logGm + " mid=" + logMid + " match_id=" + logMatchId + " props=[" + string.Join(",", keys) + "]";
        }
        Debug.Log((object)("[PhotonJoin] ✅ gn_joined_room room='" + roomName + "' actor=" + actorNumber + " inRoom(before)=" + MultiplayerNetwork.inRoom + " loadingUi=" + (gmJoin?.IsMapLoadingScreenActive().ToString() ?? "null") + " joinTransition=" + (gmJoin?.IsRoomJoinTransitionActive().ToString() ?? "null") + " mapLoadInProgress=" + (gmJoin?.IsMapSceneLoadInProgress().ToString() ?? "null") + propsLog));
      }
      catch { }
      // The actor number is stored before the player list is read.
      MultiplayerNetwork.SetActorNumber(actorNumber);

      // Defaults apply when fields are missing: 20 players, open and visible.
      Room newRoom = new Room {
        Name = roomName,
        MaxPlayers = msg["maxPlayers"] != null ? msg["maxPlayers"].Value<int>() : 20,
        IsOpen = msg["isOpen"] != null ? msg["isOpen"].Value<bool>() : true,
        IsVisible = msg["isVisible"] != null ? msg["isVisible"].Value<bool>() : true
      };

      JObject roomProperties = msg["roomProperties"] as JObject;
      if (roomProperties != null) {
        // Values are copied as Json.NET converts them. Unlike player properties below, integer
        // values are not narrowed from long to int here.
        foreach (KeyValuePair<string, JToken> allProperty in roomProperties)
          newRoom.CustomProperties[(object)allProperty.Key] = ((JToken)allProperty.Value).ToObject<object>();
      }

      JArray playerList = msg["playerList"] as JArray;
      if (playerList != null) {
        foreach (JToken jtoken in playerList) {
          int id = jtoken["id"] != null ? jtoken["id"].Value<int>() : 0;
          string userId = jtoken["userId"]?.ToString() ?? "";
          string nick = jtoken["nickname"]?.ToString() ?? "";
          bool isMaster = jtoken["isMasterClient"] != null && jtoken["isMasterClient"].Value<bool>();
          JToken teamTok = jtoken["team"];
          JObject propsObj = jtoken["properties"] as JObject;
          // Placeholder names: id 7 with no userId gives "Player_7", and userId "abc" gives
          // "Player_abc".
          if (string.IsNullOrEmpty(nick))
            nick = string.IsNullOrEmpty(userId) ? "Player_" + id : "Player_" + userId;

          MultiplayerPlayer player;
          // The local player object is reused so existing references to it stay valid. Every other
          // entry gets a fresh object that replaces any earlier one in allPlayers.
          if (id == MultiplayerNetwork.player.ID) {
            player = MultiplayerNetwork.player;
            player.IsMasterClient = isMaster;
            string localTag = SessionManager.PlayerName;
            // A placeholder or userId-like nickname for the local player is replaced by the
            // session's player name when one is set.
            if (!string.IsNullOrEmpty(localTag) && (string.IsNullOrEmpty(nick) || nick == userId || nick.StartsWith("Player_", StringComparison.OrdinalIgnoreCase)))
              nick = localTag;
            if (!string.IsNullOrEmpty(nick))
              player.NickName = nick;
          }
          else {
            player = new MultiplayerPlayer(id, nick, false);
            player.IsMasterClient = isMaster;
            MultiplayerNetwork.allPlayers[id] = player;
          }
          player.UserId = userId;
          // team may be numeric or a name. "red" maps to 1, "blue" to 2, and any other string or a
          // missing token to 0. The key is always written.
          byte teamNum = 0;
          if (teamTok != null) {
            if (teamTok.Type == JTokenType.Integer)
              teamNum = (byte)teamTok.Value<int>();
            else {
              string ts = teamTok.ToString();
              if (string.Equals(ts, "red", StringComparison.OrdinalIgnoreCase)) teamNum = (byte)1;
              else if (string.Equals(ts, "blue", StringComparison.OrdinalIgnoreCase)) teamNum = (byte)2;
              else teamNum = (byte)0;
            }
          }
          player.CustomProperties[(object)"team"] = (object)teamNum;
          int parsedUserId;
          // userId is stored as a number only when it parses to a positive int and no value is
          // already present. For example, "42" stores 42, while "abc" or "0" store nothing.
          if (int.TryParse(userId, out parsedUserId) && parsedUserId > 0 && !player.CustomProperties.ContainsKey((object)"userId"))
            player.CustomProperties[(object)"userId"] = (object)parsedUserId;
          // Entries in properties are applied after team and userId, so a server-sent "team" or
          // "userId" property overwrites the values set above.
          if (propsObj != null) {
            foreach (KeyValuePair<string, JToken> kv in propsObj) {
              object val = kv.Value.ToObject<object>();
              // Integers deserialize as long. Those that fit are stored as int, so 5L becomes 5,
              // while 3000000000 stays a long.
              if (val is long lvLong && lvLong >= int.MinValue && lvLong <= int.MaxValue)
                val = (object)(int)lvLong;
              player.CustomProperties[(object)kv.Key] = val;
            }
          }
          // Players are keyed by id. If ids repeat, the last entry wins, and an entry without an
          // id lands under 0.
          newRoom.Players[id] = player;
        }
      }
      else if (msg["compact"]?.Value<bool>() == true && MultiplayerNetwork.player != null)
        newRoom.Players[MultiplayerNetwork.player.ID] = MultiplayerNetwork.player;

      MultiplayerNetwork.room = newRoom;
      RegisterBotPlayersFromJoin(msg, newRoom);
      MultiplayerLog.Verbose($"[MultiplayerHandler] ✅ PLAYERLIST SYNCED: {newRoom.Players.Count} players in room");
      foreach (KeyValuePair<int, MultiplayerPlayer> kv in newRoom.Players)
        MultiplayerLog.Verbose($"  └─ Player ID={kv.Key}, Nick={kv.Value.NickName}, IsMaster={kv.Value.IsMasterClient}");

      // assignedTeam is null when the server sent none.
      MultiplayerNetwork.assignedTeam = msg["assignedTeam"]?.ToString();
      if (MultiplayerNetwork.assignedTeam != null)
        MultiplayerLog.Verbose("[MultiplayerHandler] Server assigned team: " + MultiplayerNetwork.assignedTeam);
      // isCreator is read here, but OnCreatedRoom fires only after the scores and timer are
      // applied, and always before OnJoinedRoom.
      bool fireOnCreatedRoom = msg["isCreator"] != null && msg["isCreator"].Value<bool>();

      JArray scoreboard = msg["scoreboard"] as JArray;
      if (scoreboard != null) {
        // Each entry is matched by id against the room's players. Entries with no matching player
        // are ignored, and missing counters count as 0.
        foreach (JToken jtoken in scoreboard) {
          int id = jtoken["id"] != null ? jtoken["id"].Value<int>() : 0;
          int kills = jtoken["kills"] != null ? jtoken["kills"].Value<int>() : 0;
          int deaths = jtoken["deaths"] != null ? jtoken["deaths"].Value<int>() : 0;
          int assists = jtoken["assists"] != null ? jtoken["assists"].Value<int>() : 0;
          int score = jtoken["score"] != null ? jtoken["score"].Value<int>() : 0;
          foreach (KeyValuePair<int, MultiplayerPlayer> kv in newRoom.Players) {
            if (kv.Key == id) {
              kv.Value.SetKills(kills);
              kv.Value.SetDeaths(deaths);
              kv.Value.SetScore(score);
              kv.Value.SetCustomProperties(new Hashtable { { "assists", (object)assists } });
              break;
            }
          }
        }
        MultiplayerLog.Verbose($"[MultiplayerHandler] Restored scoreboard from server ({scoreboard.Count} entries)");
      }

      // TDM scores are applied only when both teams' values are present.
      if (TallaFen.TS.Gameplay.GameManager.instance != null && msg["teamRedScore"] != null && msg["teamBlueScore"] != null) {
        int joinTdmRed = msg["teamRedScore"].Value<int>();
        int joinTdmBlue = msg["teamBlueScore"].Value<int>();
        TallaFen.TS.Gameplay.GameManager.instance.SyncTdmTeamScoresFromServer(joinTdmRed, joinTdmBlue);
        MultiplayerLog.Verbose($"[MultiplayerHandler] TDM team scores from join: red={joinTdmRed} blue={joinTdmBlue}");
      }
      TallaFen.TS.Gameplay.GameManager.instance?.ApplyJoinRoomTimerFromServer(msg);

      // Callback order is OnCreatedRoom, then UI player-list sync, then OnJoinedRoom. A UI failure
      // is logged and does not stop the join.
      if (fireOnCreatedRoom)
        FireCallback(cb => cb.OnCreatedRoom());
      try {
        var ui = TallaFen.TS.UI.InGameUI.instance;
        if (ui != null) {
          ui.OnPlayerListSynced();
          MultiplayerLog.Verbose("[MultiplayerHandler] ✅ Сигналил InGameUI.OnPlayerListSynced()");
        }
      }
      catch (Exception ex) {
        Debug.LogError((object)("[MultiplayerHandler] ⚠️  Ошибка при вызове OnPlayerListSynced: " + ex.Message));
      }

      // Сбрасываем загруженное значение пинга при входе в комнату.
      if (PlayerStatusManager.Instance != null)
        PlayerStatusManager.Instance.ResetGamePingOnRoomJoin();

      FireCallback(cb => cb.OnJoinedRoom());
      // Bomb-mode state wins over stalker-mode state when both are sent.
      JObject joinBm = msg["bm"] as JObject;
      if (joinBm != null && TallaFen.TS.Gameplay.GameManager.instance != null) {
        TallaFen.TS.Gameplay.GameManager.instance.ApplyBombModeStateFromServer(joinBm);
        MultiplayerLog.Verbose($"[MultiplayerHandler] BM state from gn_joined_room: phase={joinBm["phase"]} msLeft={joinBm["msLeft"]} matchReady={joinBm["matchReady"]}");
      } else {
        JObject joinSg = msg["sg"] as JObject;
        if (joinSg != null && TallaFen.TS.Gameplay.GameManager.instance != null) {
          TallaFen.TS.Gameplay.GameManager.instance.ApplyStalkerModeStateFromServer(joinSg);
          MultiplayerLog.Verbose($"[MultiplayerHandler] SG state from gn_joined_room: phase={joinSg["phase"]} msLeft={joinSg["msLeft"]}");
        } else {
          // With neither block present, a non-compact join in bomb mode asks the server for the
          // state; compact joins skip the request.
          bool joinCompact = msg["compact"] != null && msg["compact"].Value<bool>();
          if (!joinCompact && TallaFen.TS.Gameplay.GameManager.instance != null && TallaFen.TS.Gameplay.GameManager.instance.IsBombGameMode())
            TallaFen.TS.Gameplay.GameManager.instance.RequestBombModeStateFromServer();
        }
      }
      // The weapon drop manager is ensured in bomb mode whether or not mode state arrived.
      if (TallaFen.TS.Gameplay.GameManager.instance != null && TallaFen.TS.Gameplay.GameManager.instance.IsBombGameMode())
        TallaFen.TS.Gameplay.GameManager.instance.EnsureWeaponDropManagerPublic();
      // The pending details are cleared before applying, so they are consumed once and are layered
      // over the players built above.
      if (_pendingJoinRoomDetails != null) {
        var pending = _pendingJoinRoomDetails;
        _pendingJoinRoomDetails = null;
        ApplyJoinRoomDetailsPayload(pending, newRoom);
      }
      // Initial room properties reach listeners as one copied Hashtable through the same callback
      // used for later changes. Nothing fires when there are no properties.
      if (newRoom.CustomProperties.Count > 0) {
        var initProps = new Hashtable();
        foreach (System.Collections.DictionaryEntry de in newRoom.CustomProperties)
          initProps[de.Key] = de.Value;
        FireCallback(cb => cb.OnRoomPropertiesChanged(initProps));
      }
      // Logging only; failures are swallowed.
      try
      {
        string gmInit = newRoom.CustomProperties.ContainsKey("gm") ? newRoom.CustomProperties["gm"]?.ToString() ?? "" : "";
        string midInit = newRoom.CustomProperties.ContainsKey("mid") ? newRoom.CustomProperties["mid"]?.ToString() ?? "" : (newRoom.CustomProperties.ContainsKey("mapIndex") ? newRoom.CustomProperties["mapIndex"]?.ToString() ?? "" : "");
        Debug.Log((object)string.Format("[PhotonJoin] ✅ Joined room '{0}' actor={1} players={2} gm={3} mid={4} inRoom(now)={5}", (object)roomName, (object)actorNumber, (object)newRoom.PlayerCount, (object)gmInit, (object)midInit, (object)MultiplayerNetwork.inRoom));
      }
      catch { }
      MultiplayerLog.Verbose("[MultiplayerHandler] Joined room '" + roomName + "' actor=" + actorNumber + " players=" + newRoom.PlayerCount);
    }

    /// <summary>
    /// Details that arrive before the room exists are parked; only the latest message is kept.
    /// HandleJoinedRoom applies them later.
    /// </summary>
    private void HandleJoinRoomDetails(JObject msg) {
      if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.room == null) {
        _pendingJoinRoomDetails = msg;
        return;
      }
      ApplyJoinRoomDetailsPayload(msg, MultiplayerNetwork.room);
    }

    /// <summary>
    /// Merges a details payload into an existing room. Players are added or replaced but never
    /// removed, so players missing from the list stay in the room. Unlike the join path, this fires
    /// no join or property callbacks.
    /// </summary>
    private void ApplyJoinRoomDetailsPayload(JObject msg, Room room) {
      if (msg == null || room == null)
        return;
      JArray playerList = msg["playerList"] as JArray;
      if (playerList != null) {
        foreach (JToken jtoken in playerList) {
          int id = jtoken["id"] != null ? jtoken["id"].Value<int>() : 0;
          string userId = jtoken["userId"]?.ToString() ?? "";
          string nick = jtoken["nickname"]?.ToString() ?? "";
          bool isMaster = jtoken["isMasterClient"] != null && jtoken["isMasterClient"].Value<bool>();
          JToken teamTok = jtoken["team"];
          JObject propsObj = jtoken["properties"] as JObject;
          if (string.IsNullOrEmpty(nick))
            nick = string.IsNullOrEmpty(userId) ? "Player_" + id : "Player_" + userId;
          if (id == MultiplayerNetwork.player.ID)
          {
            // The local name falls back to the stored "PlayerName" value. Placeholder detection
            // here compares to userId case-insensitively.
            string localTag = SessionManager.PlayerName;
            if (string.IsNullOrEmpty(localTag))
              localTag = SessionManager.GetStoredString("PlayerName", "");
            if (!string.IsNullOrEmpty(localTag) && (nick.StartsWith("Player_", StringComparison.OrdinalIgnoreCase) || string.Equals(nick, userId, StringComparison.OrdinalIgnoreCase)))
              nick = localTag;
          }
          MultiplayerPlayer player;
          if (id == MultiplayerNetwork.player.ID)
          {
            player = MultiplayerNetwork.player;
            player.IsMasterClient = isMaster;
            if (!string.IsNullOrEmpty(nick))
              player.NickName = nick;
          }
          else
          {
            // Remote players are replaced with fresh objects, which drops any properties set on
            // the previous instance.
            player = new MultiplayerPlayer(id, nick, false);
            player.IsMasterClient = isMaster;
            MultiplayerNetwork.allPlayers[id] = player;
          }
          // Same mapping as the join path: an integer token is cast, "red" maps to 1, "blue" to 2,
          // and anything else to 0.
          byte teamNum = 0;
          if (teamTok != null)
          {
            if (teamTok.Type == JTokenType.Integer)
              teamNum = (byte)teamTok.Value<int>();
            else
            {
              string ts = teamTok.ToString();
              if (string.Equals(ts, "red", StringComparison.OrdinalIgnoreCase)) teamNum = 1;
              else if (string.Equals(ts, "blue", StringComparison.OrdinalIgnoreCase)) teamNum = 2;
            }
          }
          player.CustomProperties[(object)"team"] = (object)teamNum;
          player.UserId = userId;
          int parsedDetailUserId;
          if (int.TryParse(userId, out parsedDetailUserId) && parsedDetailUserId > 0 && !player.CustomProperties.ContainsKey((object)"userId"))
            player.CustomProperties[(object)"userId"] = (object)parsedDetailUserId;
          if (propsObj != null)
          {
            foreach (KeyValuePair<string, JToken> kv in propsObj)
            {
              object val = kv.Value.ToObject<object>();
              if (val is long lvLong && lvLong >= int.MinValue && lvLong <= int.MaxValue)
                val = (object)(int)lvLong;
              player.CustomProperties[(object)kv.Key] = val;
            }
          }
          // Missing ids land under key 0, and the last duplicate wins.
          room.Players[id] = player;
        }
      }

      // Bots are registered after humans, with the same ordering as on join.
      RegisterBotPlayersFromJoin(msg, room);

      // Scores are matched by player id, and unmatched entries are ignored.
      JArray scoreboard = msg["scoreboard"] as JArray;
      if (scoreboard != null)
      {
        foreach (JToken jtoken in scoreboard)
        {
          int id = jtoken["id"] != null ? jtoken["id"].Value<int>() : 0;
          int kills = jtoken["kills"] != null ? jtoken["kills"].Value<int>() : 0;
          int deaths = jtoken["deaths"] != null ? jtoken["deaths"].Value<int>() : 0;
          int assists = jtoken["assists"] != null ? jtoken["assists"].Value<int>() : 0;
          int score = jtoken["score"] != null ? jtoken["score"].Value<int>() : 0;
          foreach (KeyValuePair<int, MultiplayerPlayer> kv in room.Players)
          {
            if (kv.Key == id)
            {
              kv.Value.SetKills(kills);
              kv.Value.SetDeaths(deaths);
              kv.Value.SetScore(score);
              kv.Value.SetCustomProperties(new Hashtable { { "assists", (object)assists } });
              break;
            }
          }
        }
      }

      try
      {
        var ui = TallaFen.TS.UI.InGameUI.instance;
        if (ui != null)
          ui.OnPlayerListSynced();
      }
      catch (Exception ex)
      {
        Debug.LogError((object)("[MultiplayerHandler] OnPlayerListSynced after details: " + ex.Message));
      }

      // Unlike the join path, there is no server request when mode state is absent.
      JObject joinBm = msg["bm"] as JObject;
      if (joinBm != null && TallaFen.TS.Gameplay.GameManager.instance != null)
        TallaFen.TS.Gameplay.GameManager.instance.ApplyBombModeStateFromServer(joinBm);
      else
      {
        JObject joinSg = msg["sg"] as JObject;
        if (joinSg != null && TallaFen.TS.Gameplay.GameManager.instance != null)
          TallaFen.TS.Gameplay.GameManager.instance.ApplyStalkerModeStateFromServer(joinSg);
      }
      Debug.Log((object)string.Format("[PhotonJoin] ✅ gn_join_room_details applied players={0}", (object)room.PlayerCount));
    }

    /// <summary>
    /// Writes server-sent log lines locally. An empty message is dropped, and a missing level
    /// counts as "info".
    /// </summary>
    private void HandleServerLog(JObject msg) {
      string level = msg["level"]?.ToString() ?? "info";
      string message = msg["message"]?.ToString() ?? "";
      if (string.IsNullOrEmpty(message))
        return;
      // error and warn go to both the Unity console and MultiplayerLog, whatever the settings. Any
      // other level falls through to the info path.
      switch (level.ToLower()) {
        case "error":
          Debug.LogError((object)("[SERVER] " + message));
          MultiplayerLog.Error("[SERVER] " + message);
          return;
        case "warn":
          Debug.LogWarning((object)("[SERVER] " + message));
          MultiplayerLog.Warning("[SERVER] " + message);
          return;
      }
      // Info-level and unknown levels are logged only when console forwarding is enabled and
      // MultiplayerLog is at info level.
      if (LogServerInfoToConsole && MultiplayerLog.IsInfo)
        MultiplayerLog.Info("[SERVER] " + message);
    }
  }
}
