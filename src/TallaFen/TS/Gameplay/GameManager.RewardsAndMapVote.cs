using System;
using ExitGames.Client.Photon;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Random = UnityEngine.Random;

namespace TallaFen.TS.Gameplay
{

    public partial class GameManager : MultiplayerBehaviour
    {
        /// <summary>
        /// Finishes in its first step, so a caller that yields on it resumes at once. CurrentRoomId
        /// takes the live network room's name when a room exists, and the roomName argument
        /// otherwise.
        /// </summary>
        public IEnumerator RegisterRoomInDatabase(string roomName, string mapName, string gameType)
        {
            CurrentRoomId = MultiplayerNetwork.room != null ? MultiplayerNetwork.room.Name : roomName;
            yield break;
        }

        /// <summary>
        /// Returns a new list copy, so the caller may modify it without touching
        /// _pendingMatchRewards. The pending list keeps its entries.
        /// </summary>
        public List<MatchRewardEntry> ConsumePendingMatchRewards()
        {
            return new List<MatchRewardEntry>(_pendingMatchRewards);
        }

        /// <summary>
        /// Returns the stored award reference itself, which may be null. Nothing is cleared, so
        /// repeated calls return the same object.
        /// </summary>
        public MatchXpAward ConsumePendingMatchXpAward()
        {
            return _pendingLocalXpAward;
        }

        public bool IsMatchXpEnabled()
        {
            return _matchXpEnabled;
        }

        /// <summary>
        /// Pushes the award only when all four checks pass: the panel exists, an award exists,
        /// match XP is enabled, and earnedXp is positive. For example, an award with earnedXp 0
        /// leaves the panel untouched.
        /// </summary>
        private void ApplyPendingXpToEndGamePanel()
        {
            var panel = InGameUI.instance != null ? InGameUI.instance.endGameResultsPanel : null;
            if (panel == null || _pendingLocalXpAward == null)
            {
                return;
            }

            if (!_matchXpEnabled)
            {
                return;
            }

            if (_pendingLocalXpAward.earnedXp <= 0)
            {
                return;
            }

            panel.SetMatchXpAward(_pendingLocalXpAward);
        }

        /// <summary>
        /// Returns the first award whose userId equals the local user id. A local id of zero or
        /// less counts as unknown and yields null. Because of that, awards parsed with a missing
        /// userId (defaulted to 0) never match.
        /// </summary>
        private static MatchXpAward ResolveLocalMatchXpAward(List<MatchXpAward> awards)
        {
            if (awards == null || awards.Count == 0)
            {
                return null;
            }

            var localId = SessionManager.ResolveUserId();
            if (localId <= 0)
            {
                return null;
            }

            for (var i = 0; i < awards.Count; i++)
            {
                if (awards[i] != null && awards[i].userId == localId)
                {
                    return awards[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the "xpAwards" array. Non-object entries are skipped, and a missing or null data
        /// object gives an empty list. Numeric fields that are missing or unparsable become 0, and
        /// nickname becomes "".
        /// </summary>
        private static List<MatchXpAward> ParseMatchXpAwards(JObject data)
        {
            var output = new List<MatchXpAward>();
            var raw = data?["xpAwards"] as JArray;
            if (raw == null)
            {
                return output;
            }

            foreach (var token in raw)
            {
                if (!(token is JObject item))
                {
                    continue;
                }

                output.Add(new MatchXpAward
                {
                    userId = SafeJsonInt(item["userId"], 0),
                    nickname = item["nickname"]?.ToString() ?? "",
                    earnedXp = SafeJsonInt(item["earnedXp"], 0),
                    kills = SafeJsonInt(item["kills"], 0),
                    score = SafeJsonInt(item["score"], 0),
                    teamWon = item["teamWon"] != null && item["teamWon"].Type == JTokenType.Boolean &&
                              (bool)item["teamWon"],
                });
            }

            return output;
        }

        /// <summary>
        /// Only a non-empty pending list reaches the panel, and the panel receives its own copy, so
        /// an empty list never clears rewards already shown.
        /// </summary>
        private void ApplyPendingRewardsToEndGamePanel()
        {
            var panel = InGameUI.instance != null ? InGameUI.instance.endGameResultsPanel : null;
            if (panel == null)
            {
                return;
            }

            if (_pendingMatchRewards.Count > 0)
            {
                panel.SetMatchRewards(new List<MatchRewardEntry>(_pendingMatchRewards));
            }
        }

        /// <summary>
        /// Replays the cached vote state into the panel, so it can be called repeatedly, for
        /// example after the panel appears late. In matchmaking rooms the vote UI is never driven.
        /// </summary>
        public void ApplyMapVoteStateToPanel()
        {
            if (InGameUI.IsMatchmakingRoom())
            {
                return;
            }

            var panel = InGameUI.instance != null ? InGameUI.instance.endGameResultsPanel : null;
            if (panel == null)
            {
                return;
            }

            if (_cachedMapVoteActive && _cachedMapVoteOptions != null)
            {
                // The _mapVoteUiStarted flag makes OnMapVoteStarted run once per vote. Later calls
                // only refresh the seconds left and the counts.
                if (!_mapVoteUiStarted)
                {
                    panel.OnMapVoteStarted(_cachedMapVoteOptions, _cachedMapVoteIndices, _cachedMapVoteSecondsLeft,
                        _cachedMapVoteStartsAtMs, _cachedMapVoteEndsAtMs);
                    _mapVoteUiStarted = true;
                }

                panel.SetMapVoteSecondsLeft(_cachedMapVoteSecondsLeft);
                // An empty or missing counts map skips the update, so the panel keeps its last
                // counts instead of being reset to zero.
                if (_cachedMapVoteCountsByIndex != null && _cachedMapVoteCountsByIndex.Count > 0)
                {
                    panel.OnMapVoteUpdate(_cachedMapVoteCountsByIndex, _cachedLocalMapVoteIndex,
                        _cachedMapVoteVotingOpen);
                }
            }

            // The winner is shown only after the vote is inactive and a winner index of 0 or more
            // is cached. The EndGamePanel object must also be active in the hierarchy; otherwise
            // this call shows nothing.
            if (!_cachedMapVoteActive && _cachedMapVoteWinnerIndex >= 0)
            {
                var inGame = InGameUI.instance;
                var endGamePanel = inGame != null ? inGame.EndGamePanel : null;
                if (endGamePanel != null && endGamePanel.activeInHierarchy)
                {
                    panel.OnMapVoteEnded(_cachedMapVoteWinnerIndex, _cachedMapVoteWinner);
                }
            }
        }

        /// <summary>
        /// Reads the "rewards" array and skips non-object entries. Missing strings become "" except
        /// rarity, which defaults to "Common". A missing amount becomes 0.
        /// </summary>
        private static List<MatchRewardEntry> ParseMatchRewards(JObject data)
        {
            var output = new List<MatchRewardEntry>();
            var raw = data?["rewards"] as JArray;
            if (raw == null)
            {
                return output;
            }

            foreach (var token in raw)
            {
                if (!(token is JObject item))
                {
                    continue;
                }

                output.Add(new MatchRewardEntry
                {
                    userId = SafeJsonInt(item["userId"], 0),
                    nickname = item["nickname"]?.ToString() ?? "",
                    avatarUrl = item["avatarUrl"]?.ToString() ?? "",
                    rewardType = item["rewardType"]?.ToString() ?? "",
                    nameText = item["nameText"]?.ToString() ?? "",
                    skinName = item["skinName"]?.ToString() ?? "",
                    skinVariant = item["skinVariant"]?.ToString() ?? "",
                    rarity = item["rarity"]?.ToString() ?? "Common",
                    amount = SafeJsonInt(item["amount"], 0),
                });
            }

            return output;
        }

        /// <summary>
        /// Capped at 9 slots. With 6 maps it returns 6, and with 14 maps it returns 9. When there
        /// is no instance or MapList it returns 9 rather than 0.
        /// </summary>
        public static int GetMapVoteSlotCount()
        {
            if (instance?.MapList == null)
            {
                return 9;
            }

            return Mathf.Min(9, instance.MapList.Length);
        }

        public static int GetMapListLength()
        {
            // Returns 0 when either the instance or its MapList is missing.
            return instance?.MapList?.Length ?? 0;
        }

        /// <summary>
        /// Индекс карты в клиентском MapList.
        /// </summary>
        public static bool TryResolveMapListIndex(MapSettings map, out int index)
        {
            // Matches by object equality through Array.IndexOf, not by name, so a different
            // MapSettings object with the same MapName is not found. index stays -1 on failure.
            index = -1;
            if (map == null || instance?.MapList == null)
            {
                return false;
            }

            index = Array.IndexOf(instance.MapList, map);
            return index >= 0;
        }

        /// <summary>
        /// Case-insensitive ordinal comparison, and the first match wins, so a duplicate name later
        /// in the list is never returned. Null entries are skipped. It matches the same way as
        /// TryResolveMapIndexByName.
        /// </summary>
        public static bool TryResolveMapListIndexByName(string mapName, out int index)
        {
            index = -1;
            if (string.IsNullOrEmpty(mapName) || instance?.MapList == null)
            {
                return false;
            }

            for (var i = 0; i < instance.MapList.Length; i++)
            {
                if (instance.MapList[i] != null &&
                    string.Equals(instance.MapList[i].MapName, mapName, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fails both for out-of-range indices and for null slots. In each failure case map stays
        /// null.
        /// </summary>
        public static bool TryGetMapByListIndex(int mapIndex, out MapSettings map)
        {
            map = null;
            if (instance?.MapList == null || mapIndex < 0 || mapIndex >= instance.MapList.Length)
            {
                return false;
            }

            map = instance.MapList[mapIndex];
            return map != null;
        }

        /// <summary>
        /// Success is always paired with a non-empty name: an empty MapName is replaced by a label
        /// built from the index. The preview sprite may still be null.
        /// </summary>
        public static bool TryGetMapListEntry(int index, out string mapName, out Sprite preview)
        {
            mapName = null;
            preview = null;
            if (!TryGetMapByListIndex(index, out var map))
            {
                return false;
            }

            mapName = map.MapName;
            preview = map.MapLoadImage;
            if (string.IsNullOrEmpty(mapName))
            {
                mapName = $"Карта {index}";
            }

            return true;
        }

        /// <summary>
        /// Success assigns instance.CurrentMap as a side effect. Unlike TryGetMapListEntry, no
        /// fallback label is applied, so resolvedMapName can be null or empty on success.
        /// </summary>
        public static bool TryApplyMapListIndex(int mapIndex, out int resolvedIndex, out string resolvedMapName)
        {
            resolvedIndex = -1;
            resolvedMapName = null;
            if (!TryGetMapByListIndex(mapIndex, out var map))
            {
                return false;
            }

            resolvedIndex = mapIndex;
            resolvedMapName = map.MapName;
            if (instance != null)
            {
                instance.CurrentMap = map;
            }

            return true;
        }

        /// <summary>
        /// Tries, in order: the server's map name, then the server's index, then the raw server
        /// name with a null preview. For example, index 3 with a name found at slot 5 yields slot
        /// 5's display, and the index is ignored. An unknown name with an out-of-range index
        /// returns the raw name.
        /// </summary>
        public static bool TryResolveMapDisplayForServerVote(int serverMapIndex, string serverMapName,
            out string displayName, out Sprite preview)
        {
            displayName = null;
            preview = null;

            if (!string.IsNullOrEmpty(serverMapName) &&
                TryResolveMapIndexByName(serverMapName, out var resolvedByName) &&
                TryGetMapSlot(resolvedByName, out displayName, out preview))
            {
                return true;
            }

            if (serverMapIndex >= 0 && TryGetMapSlot(serverMapIndex, out displayName, out preview))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(serverMapName))
            {
                displayName = serverMapName;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Performs the same bounds and null checks as TryGetMapByListIndex, and applies the same
        /// index-based fallback label for an empty MapName.
        /// </summary>
        public static bool TryGetMapSlot(int index, out string mapName, out Sprite preview)
        {
            mapName = null;
            preview = null;
            if (instance?.MapList == null || index < 0 || index >= instance.MapList.Length)
            {
                return false;
            }

            var map = instance.MapList[index];
            if (map == null)
            {
                return false;
            }

            mapName = map.MapName;
            preview = map.MapLoadImage;
            if (string.IsNullOrEmpty(mapName))
            {
                mapName = $"Карта {index}";
            }

            return true;
        }

        /// <summary>
        /// Same lookup rules as TryResolveMapListIndexByName: case-insensitive, first match, null
        /// entries skipped.
        /// </summary>
        public static bool TryResolveMapIndexByName(string mapName, out int index)
        {
            index = -1;
            if (string.IsNullOrEmpty(mapName) || instance?.MapList == null)
            {
                return false;
            }

            for (var i = 0; i < instance.MapList.Length; i++)
            {
                if (instance.MapList[i] != null &&
                    string.Equals(instance.MapList[i].MapName, mapName, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Mirrors TryGetMapByListIndex: fails on out-of-range indices and on null slots.
        /// </summary>
        public static bool TryGetMapBySlotIndex(int mapIndex, out MapSettings map)
        {
            map = null;
            if (instance?.MapList == null || mapIndex < 0 || mapIndex >= instance.MapList.Length)
            {
                return false;
            }

            map = instance.MapList[mapIndex];
            return map != null;
        }

        /// <summary>
        /// "mapIndex" is preferred over "mid". A negative or unparsable value falls through to the
        /// next key instead of being returned. For example, mapIndex = -1 with mid = 4 yields 4,
        /// and missing keys yield -1.
        /// </summary>
        public static int ReadMapIndexFromRoomProps(Hashtable props)
        {
            if (props == null)
            {
                return -1;
            }

            if (props.ContainsKey("mapIndex"))
            {
                var idx = SafePropInt(props["mapIndex"], -1);
                if (idx >= 0)
                {
                    return idx;
                }
            }

            if (props.ContainsKey("mid"))
            {
                var idx = SafePropInt(props["mid"], -1);
                if (idx >= 0)
                {
                    return idx;
                }
            }

            return -1;
        }

        /// <summary>
        /// Like TryApplyMapListIndex, success sets instance.CurrentMap, and the returned name gets
        /// no fallback label.
        /// </summary>
        public static bool TryApplyMapSlotIndex(int mapIndex, out int resolvedIndex, out string resolvedMapName)
        {
            resolvedIndex = -1;
            resolvedMapName = null;
            if (!TryGetMapBySlotIndex(mapIndex, out var map))
            {
                return false;
            }

            resolvedIndex = mapIndex;
            resolvedMapName = map.MapName;
            if (instance != null)
            {
                instance.CurrentMap = map;
            }

            return true;
        }

        /// <summary>
        /// The index is tried first and the name hint second. Both paths go through
        /// TryApplyMapListIndex, so any success also changes instance.CurrentMap. A negative index
        /// skips straight to the name.
        /// </summary>
        public static bool TryResolveMapVoteTarget(int mapIndex, string mapNameHint, out int resolvedIndex,
            out string resolvedMapName)
        {
            resolvedIndex = -1;
            resolvedMapName = null;

            if (mapIndex >= 0 && TryApplyMapListIndex(mapIndex, out resolvedIndex, out resolvedMapName))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(mapNameHint) &&
                TryResolveMapListIndexByName(mapNameHint, out var byName) &&
                TryApplyMapListIndex(byName, out resolvedIndex, out resolvedMapName))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolution order is: the index from "mapIndex"/"mid", then the "map" name, then
        /// ResolveCurrentMapByName on the instance. The "map" value is read through ToString, so
        /// non-string values are compared by their text form.
        /// </summary>
        public static bool TryResolveMapSettingsFromRoomProps(Hashtable props, out MapSettings map)
        {
            map = null;
            if (props == null)
            {
                return false;
            }

            var mapHint = props.ContainsKey("map") ? props["map"]?.ToString() : null;
            var idx = ReadMapIndexFromRoomProps(props);
            MapSettings idxMap = null;
            if (idx >= 0 && TryGetMapByListIndex(idx, out var fromIndex))
            {
                idxMap = fromIndex;
            }

            if (idxMap != null)
            {
                // When both an index and a name are present but name different maps, the name
                // wins, provided it resolves in MapList. A warning is logged for the mismatch. If
                // the name does not resolve, the index's map is kept.
                if (!string.IsNullOrEmpty(mapHint) &&
                    !string.Equals(idxMap.MapName, mapHint, StringComparison.OrdinalIgnoreCase) &&
                    TryResolveMapListIndexByName(mapHint, out var byName) &&
                    TryGetMapByListIndex(byName, out var byNameMap))
                {
                    Debug.LogWarning(
                        $"[MapResolve] index={idx}→{idxMap.MapName} != map='{mapHint}' — берём по имени (index {byName})");
                    map = byNameMap;
                    return true;
                }

                map = idxMap;
                return true;
            }

            // This branch is reached only when no valid index map was found. It uses the name
            // alone.
            if (!string.IsNullOrEmpty(mapHint) &&
                TryResolveMapListIndexByName(mapHint, out var nameIdx) &&
                TryGetMapByListIndex(nameIdx, out var byNameOnly))
            {
                map = byNameOnly;
                return true;
            }

            // As a last resort, the result is whatever instance.CurrentMap holds after
            // ResolveCurrentMapByName runs. It is not necessarily a MapList entry.
            if (!string.IsNullOrEmpty(mapHint) && instance != null)
            {
                instance.ResolveCurrentMapByName(mapHint);
                map = instance.CurrentMap;
                return map != null;
            }

            return false;
        }

        /// <summary>
        /// mapIndex stays -1 when the resolved map is not found in MapList by equality, which can
        /// happen on the last-resort path. Success depends only on the map having a non-empty name.
        /// </summary>
        public static bool TryResolveMapFromRoomProps(Hashtable props, out int mapIndex, out string mapName)
        {
            mapIndex = -1;
            mapName = null;
            if (!TryResolveMapSettingsFromRoomProps(props, out var map))
            {
                return false;
            }

            mapName = map.MapName;
            TryResolveMapListIndex(map, out mapIndex);
            return !string.IsNullOrEmpty(mapName);
        }

        /// <summary>
        /// Output has the same length and order as the input. Unknown indices become "Map {idx}";
        /// for example [0, 42] with five maps gives [slot 0 name, "Map 42"].
        /// </summary>
        public static string[] ResolveMapNamesFromIndices(int[] indices)
        {
            if (indices == null || indices.Length == 0)
            {
                return Array.Empty<string>();
            }

            var names = new List<string>();
            foreach (var idx in indices)
            {
                if (TryGetMapSlot(idx, out var mapName, out _))
                {
                    names.Add(mapName);
                    continue;
                }

                names.Add($"Map {idx}");
            }

            return names.ToArray();
        }

        /// <summary>
        /// The name comes from "map", then "winnerMapName". The index comes from the first key
        /// present among "mapIndex", "winnerMapIndex" and "mid". The key is chosen by presence, not
        /// validity, so an unparsable "mapIndex" gives -1 without trying the others. A successful
        /// resolve also sets instance.CurrentMap.
        /// </summary>
        public static int ResolveMapIndexFromVoteEnd(JObject data)
        {
            if (data == null)
            {
                return -1;
            }

            var mapName = data["map"]?.ToString();
            if (string.IsNullOrEmpty(mapName))
            {
                mapName = data["winnerMapName"]?.ToString();
            }

            var mapIndex = -1;
            if (data["mapIndex"] != null)
            {
                mapIndex = SafeJsonInt(data["mapIndex"], -1);
            }
            else if (data["winnerMapIndex"] != null)
            {
                mapIndex = SafeJsonInt(data["winnerMapIndex"], -1);
            }
            else if (data["mid"] != null)
            {
                mapIndex = SafeJsonInt(data["mid"], -1);
            }

            if (TryResolveMapVoteTarget(mapIndex, mapName, out var applied, out _))
            {
                return applied;
            }

            if (!string.IsNullOrEmpty(mapName) && TryResolveMapIndexByName(mapName, out var resolvedIndex))
            {
                return resolvedIndex;
            }

            return -1;
        }

        /// <summary>
        /// Object options supply "mapName" or "name", and primitive options supply their string
        /// form, so a numeric option 3 becomes "3". Empty names are dropped, so the result can be
        /// shorter than the array and lose positional alignment with the index list.
        /// </summary>
        private static string[] ParseMapVoteOptions(JObject data)
        {
            var raw = data?["options"] as JArray;
            if (raw == null || raw.Count == 0)
            {
                return Array.Empty<string>();
            }

            var names = new List<string>();
            foreach (var token in raw)
            {
                if (token is JObject o)
                {
                    var name = o["mapName"]?.ToString() ?? o["name"]?.ToString();
                    if (!string.IsNullOrEmpty(name))
                    {
                        names.Add(name);
                    }
                }
                else
                {
                    var s = token?.ToString();
                    if (!string.IsNullOrEmpty(s))
                    {
                        names.Add(s);
                    }
                }
            }

            return names.ToArray();
        }

        /// <summary>
        /// Negative or unparsable entries are dropped, so the result may be shorter than
        /// "mapIndices".
        /// </summary>
        private static int[] ParseMapVoteIndices(JObject data)
        {
            var raw = data?["mapIndices"] as JArray;
            if (raw == null)
            {
                return Array.Empty<int>();
            }

            var indices = new List<int>();
            foreach (var token in raw)
            {
                var idx = SafeJsonInt(token, -1);
                if (idx >= 0)
                {
                    indices.Add(idx);
                }
            }

            return indices.ToArray();
        }

        /// <summary>
        /// options = [idx,…].
        /// </summary>
        private static int[] ParseMapVoteIndicesFromOptionsArray(JObject data)
        {
            // Used when "options" holds plain indices. Object options and non-numeric names
            // convert to -1 and are dropped, so a name-only options array yields an empty result.
            var raw = data?["options"] as JArray;
            if (raw == null)
            {
                return Array.Empty<int>();
            }

            var indices = new List<int>();
            foreach (var token in raw)
            {
                var idx = SafeJsonInt(token, -1);
                if (idx >= 0)
                {
                    indices.Add(idx);
                }
            }

            return indices.ToArray();
        }

        /// <summary>
        /// Rebuilds mapNames to exactly the length of mapIndices, pairing position i of each. When
        /// mapIndices is null or empty, mapNames is left as given. Each position tries the server
        /// display resolution first, then slot lookup, then "Map {idx}". For example, indices [2,
        /// 7] with names ["a"] resolve position 0 from "a" or 2, and position 1 from slot 7 or "Map
        /// 7".
        /// </summary>
        private static void AlignMapVoteOptionsWithIndices(ref string[] mapNames, ref int[] mapIndices)
        {
            if (mapIndices == null || mapIndices.Length == 0)
            {
                return;
            }

            var len = mapIndices.Length;
            var canonical = new List<string>(len);
            for (var i = 0; i < len; i++)
            {
                var serverName = mapNames != null && i < mapNames.Length ? mapNames[i] : null;
                var serverIdx = mapIndices[i];
                if (TryResolveMapDisplayForServerVote(serverIdx, serverName, out var display, out _))
                {
                    canonical.Add(display);
                    continue;
                }

                if (!string.IsNullOrEmpty(serverName))
                {
                    canonical.Add(serverName);
                    continue;
                }

                if (TryGetMapSlot(serverIdx, out var slotName, out _))
                {
                    canonical.Add(slotName);
                    continue;
                }

                canonical.Add($"Map {serverIdx}");
            }

            mapNames = canonical.ToArray();
        }

        /// <summary>
        /// Names not found in MapList are dropped, so the result can be shorter than "mapNames" and
        /// positions may shift.
        /// </summary>
        private static int[] ParseMapVoteIndicesFromNamesArray(JObject data)
        {
            var raw = data?["mapNames"] as JArray;
            if (raw == null)
            {
                return Array.Empty<int>();
            }

            var indices = new List<int>();
            foreach (var token in raw)
            {
                var mapName = token?.ToString();
                if (!string.IsNullOrEmpty(mapName) && TryResolveMapIndexByName(mapName, out var idx))
                {
                    indices.Add(idx);
                }
            }

            return indices.ToArray();
        }

        /// <summary>
        /// Returns null, not an empty array, when the array is missing or holds only empty strings.
        /// Callers can therefore tell "no names sent" apart from a real list.
        /// </summary>
        private static string[] ParseMapVoteNamesArray(JObject data)
        {
            var raw = data?["mapNames"] as JArray;
            if (raw == null || raw.Count == 0)
            {
                return null;
            }

            var names = new List<string>();
            foreach (var token in raw)
            {
                var s = token?.ToString();
                if (!string.IsNullOrEmpty(s))
                {
                    names.Add(s);
                }
            }

            return names.Count > 0 ? names.ToArray() : null;
        }

        /// <summary>
        /// Only integer keys of the "votes" object are kept. For example {"3":2,"x":1} gives {3:2}.
        /// Unparsable counts become 0.
        /// </summary>
        private static Dictionary<int, int> ParseMapVoteCountsByIndex(JObject data)
        {
            var counts = new Dictionary<int, int>();
            if (!(data?["votes"] is JObject votes))
            {
                return counts;
            }

            foreach (var pair in votes)
            {
                if (int.TryParse(pair.Key, out var idx))
                {
                    counts[idx] = SafeJsonInt(pair.Value, 0);
                }
            }

            return counts;
        }

        /// <summary>
        /// Numeric keys that map to a slot are replaced by that slot's display name, and all other
        /// keys are kept as given. For example {"3":2} with slot 3 named "Dust" gives {"Dust":2},
        /// and {"99":1} stays {"99":1}. Two keys resolving to the same name overwrite each other,
        /// and the later one wins.
        /// </summary>
        private static Dictionary<string, int> ParseMapVoteCounts(JObject data)
        {
            var counts = new Dictionary<string, int>();
            if (!(data?["votes"] is JObject votes))
            {
                return counts;
            }

            foreach (var pair in votes)
            {
                var value = SafeJsonInt(pair.Value, 0);
                if (int.TryParse(pair.Key, out var idx) && TryGetMapSlot(idx, out var mapName, out _))
                {
                    counts[mapName] = value;
                }
                else
                {
                    counts[pair.Key] = value;
                }
            }

            return counts;
        }

        /// <summary>
        /// Accepts the boxed numeric types a room property may carry. long, double and float are
        /// cast, so fractions truncate toward zero (2.9 becomes 2). Any other type falls back to
        /// parsing its string form.
        /// </summary>
        private static int SafePropInt(object value, int fallback)
        {
            if (value == null)
            {
                return fallback;
            }

            if (value is int i)
            {
                return i;
            }

            if (value is byte b)
            {
                return b;
            }

            if (value is short s)
            {
                return s;
            }

            if (value is long l)
            {
                return (int)l;
            }

            if (value is double d)
            {
                return (int)d;
            }

            if (value is float f)
            {
                return (int)f;
            }

            if (int.TryParse(value.ToString(), out var parsed))
            {
                return parsed;
            }

            return fallback;
        }

        /// <summary>
        /// JSON integers are cast directly. Other tokens go through int.TryParse on their text, so
        /// a float token such as 2.5 returns the fallback rather than 2. Null tokens and JSON null
        /// also give the fallback.
        /// </summary>
        private static int SafeJsonInt(JToken token, int fallback)
        {
            if (token == null)
            {
                return fallback;
            }

            if (token.Type == JTokenType.Null)
            {
                return fallback;
            }

            if (token.Type == JTokenType.Integer)
            {
                return (int)token;
            }

            if (int.TryParse(token.ToString(), out var value))
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// Follows the same order as SafeJsonInt but parses to long, so values beyond the int range
        /// survive.
        /// </summary>
        private static long SafeJsonLong(JToken token, long fallback)
        {
            if (token == null)
            {
                return fallback;
            }

            if (token.Type == JTokenType.Null)
            {
                return fallback;
            }

            if (token.Type == JTokenType.Integer)
            {
                return (long)token;
            }

            if (long.TryParse(token.ToString(), out var value))
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// Integer tokens are accepted as well as floats. String tokens parse with the invariant
        /// culture, so "1.5" reads the same on any system locale.
        /// </summary>
        private static float SafeJsonFloat(JToken token, float fallback)
        {
            if (token == null)
            {
                return fallback;
            }

            if (token.Type == JTokenType.Null)
            {
                return fallback;
            }

            if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
            {
                return (float)token;
            }

            if (float.TryParse(token.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// Tries, in order: a JSON boolean, then "true"/"false" text (case-insensitive), then an
        /// integer where any nonzero value is true. For example, "yes" returns the fallback.
        /// </summary>
        private static bool SafeJsonBool(JToken token, bool fallback)
        {
            if (token == null)
            {
                return fallback;
            }

            if (token.Type == JTokenType.Null)
            {
                return fallback;
            }

            if (token.Type == JTokenType.Boolean)
            {
                return (bool)token;
            }

            if (bool.TryParse(token.ToString(), out var parsed))
            {
                return parsed;
            }

            if (int.TryParse(token.ToString(), out var i))
            {
                return i != 0;
            }

            return fallback;
        }

        /// <summary>
        /// An empty string is treated like a missing value and returns the fallback.
        /// </summary>
        private static string SafeJsonString(JToken token, string fallback)
        {
            if (token == null)
            {
                return fallback;
            }

            if (token.Type == JTokenType.Null)
            {
                return fallback;
            }

            var value = token.ToString();
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>
        /// The "id" value may be a number or a numeric string, since its text form is parsed. On
        /// failure userId is left at 0.
        /// </summary>
        private static bool TryParseScoreboardUserId(JObject entry, out int userId)
        {
            userId = 0;
            if (entry == null || entry["id"] == null)
            {
                return false;
            }

            return int.TryParse(entry["id"].ToString(), out userId);
        }

        /// <summary>
        /// Looks at game types whose load name is exactly "SG" or, ignoring case, "Stalker". It
        /// returns the first available map index of the first such type that has any. Types without
        /// indices are passed over, and when none qualifies the result is 10.
        /// </summary>
        public static int ResolveStalkerMapVoteIndex()
        {
            if (instance != null && instance.GameTypeList != null)
            {
                foreach (var gt in instance.GameTypeList)
                {
                    if (gt == null)
                    {
                        continue;
                    }

                    var loadName = gt.GameTypeLoadName ?? "";
                    if (loadName != "SG" && !string.Equals(loadName, "Stalker", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (gt.availableMapIndices != null && gt.availableMapIndices.Length > 0)
                    {
                        return gt.availableMapIndices[0];
                    }
                }
            }

            return 10;
        }

        /// <summary>Список indices или строка "0,1,2" с JSON.</summary>
        private static int[] ParseSgTileColors(JToken token)
        {
            // Array input keeps its length: each element converts on its own, and unparsable
            // elements become 0.
            if (token is JArray arr && arr.Count > 0)
            {
                var list = new int[arr.Count];
                for (var i = 0; i < arr.Count; i++)
                {
                    list[i] = SafeJsonInt(arr[i], 0);
                }

                return list;
            }

            if (token != null && token.Type == JTokenType.String)
            {
                var raw = token.ToString();
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return Array.Empty<int>();
                }

                // Commas, semicolons and spaces all separate values, and empty pieces are removed.
                // For example "1, 2;x" gives the parts "1", "2" and "x", which convert to [1, 2,
                // 0].
                var parts = raw.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    return Array.Empty<int>();
                }

                var result = new int[parts.Length];
                for (var i = 0; i < parts.Length; i++)
                {
                    // Each string piece is passed to SafeJsonInt as a string token, so it takes
                    // the int.TryParse path.
                    result[i] = SafeJsonInt(parts[i], 0);
                }

                return result;
            }

            return Array.Empty<int>();
        }

        /// <summary>
        /// int values are used as is and long values are cast. Anything else must parse from its
        /// string form, so a double 3.5 (text "3.5") fails while "17" gives 17.
        /// </summary>
        private static bool TryParseUserIdProperty(object raw, out int userId)
        {
            userId = 0;
            if (raw == null)
            {
                return false;
            }

            if (raw is int i)
            {
                userId = i;
                return true;
            }

            if (raw is long l)
            {
                userId = (int)l;
                return true;
            }

            return int.TryParse(raw.ToString(), out userId);
        }
    }
}
