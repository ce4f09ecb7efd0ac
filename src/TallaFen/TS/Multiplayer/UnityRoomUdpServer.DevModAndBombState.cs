/*
 * Handles developer and admin actions for a room server. A coroutine posts a user's session to an
 * external authorization endpoint and reports a clamped admin level. UpdateVerifiedAdminLevel
 * stores that level on the client, strips player mods above it and broadcasts it as player
 * properties. TryApplyAuthorizedDevModAction dispatches named actions (per-player mod flags,
 * friendly fire, and bomb phase, timer, plant, explode and defuse controls), validating any JSON
 * fields it reads with strict TryRead helpers before it changes Room or Player state. Times are
 * kept as Time.unscaledTime seconds and converted to Unix milliseconds in the state messages built
 * for clients.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace TallaFen.TS.Multiplayer
{
    public sealed partial class UnityRoomUdpServer : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that must be driven by Unity. It reports through completed as (allowed,
        /// level), and the level is 0 whenever allowed is false, so callers can store the level
        /// without checking the flag first.
        /// </summary>
        private IEnumerator RequestTrustedDevLevel(Client client, string action, Action<bool, int> completed)
        {
            // The environment variable overrides the endpoint. An unset, empty or whitespace-only
            // value falls back to the local default.
            string authUrl = Environment.GetEnvironmentVariable("TS_DEV_AUTH_URL");
            if (string.IsNullOrWhiteSpace(authUrl))
            {
                authUrl = "http://127.0.0.1:8895/authorize";
            }

            // The payload carries user id, session token and the requested action, so the service
            // answers for this exact action rather than granting a general level.
            string payload = new JObject
            {
                ["userId"] = client.UserId,
                ["sessionToken"] = client.SessionToken,
                ["action"] = action
            }.ToString(Formatting.None);

            // Timeout is in seconds, so a slow service delays the answer by at most about five
            // seconds.
            UnityWebRequest request = new UnityWebRequest(authUrl, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(payload)),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 5
            };
            request.SetRequestHeader("Content-Type", "application/json");
            yield return request.SendWebRequest();

            // The status, error flag and body are copied out first because the request is disposed
            // before any of them are used.
            long responseCode = request.responseCode;
            // Only transport failures take this branch. HTTP error statuses fall through to
            // parsing and are then rejected by the status-200 check below.
            bool failed = request.isNetworkError;
            string responseText = request.downloadHandler?.text;
            request.Dispose();

            if (failed)
            {
                Debug.LogWarning("[UnityRoomServer] Dev auth service unavailable: action=" + action + ", user=" + client.UserId + ", url=" + authUrl + ".");
                completed.Invoke(false, 0);
                yield break;
            }

            JObject response;
            try
            {
                // A null body becomes an empty string, which fails to parse and is reported as an
                // invalid response with level 0.
                response = JObject.Parse(responseText ?? "");
            }
            catch (JsonReaderException error)
            {
                Debug.LogWarning("[UnityRoomServer] Invalid dev auth response: action=" + action + ", status=" + responseCode + ", error=" + error.Message + ".");
                completed.Invoke(false, 0);
                yield break;
            }

            // All four conditions must hold: status 200, ok true, and the echoed userId and action
            // matching ordinally. A missing "ok" counts as false, so a reply for another user or
            // another action is refused.
            bool ok = responseCode == 200L &&
                      (response["ok"]?.Value<bool>() ?? false) &&
                      string.Equals(response["userId"]?.Value<string>(), client.UserId, StringComparison.Ordinal) &&
                      string.Equals(response["action"]?.Value<string>(), action, StringComparison.Ordinal);
            // The level is clamped to 0..5: a reply with adminLevel 9 gives 5, -2 gives 0, and a
            // missing field gives 0.
            completed.Invoke(ok, ok ? Mathf.Clamp(response["adminLevel"]?.Value<int>() ?? 0, 0, 5) : 0);
        }

        /// <summary>
        /// Stores the clamped level on the client. If the client also has a Player in its room, it
        /// strips disallowed mods first, then writes the properties and broadcasts them, so other
        /// players never see a level paired with mods it no longer permits.
        /// </summary>
        private void UpdateVerifiedAdminLevel(Client client, int level)
        {
            if (client == null) return;
            client.VerifiedAdminLevel = Mathf.Clamp(level, 0, 5);
            // Without a room or a matching Player entry, the level is kept only on the client.
            if (client.Room == null || !client.Room.Players.TryGetValue(client.UserId, out Player player)) return;
            ClearServerPlayerModsBelowLevel(player, client.VerifiedAdminLevel);
            ApplyVerifiedAdminProperties(player, client.VerifiedAdminLevel);
            Broadcast(client.Room, new JObject
            {
                ["type"] = "gn_player_props_changed",
                ["playerId"] = player.Id,
                ["props"] = new JObject
                {
                    ["adminLevel"] = client.VerifiedAdminLevel,
                    ["dev"] = client.VerifiedAdminLevel >= 1 ? "1" : "0"
                }
            });
        }

        /// <summary>
        /// Two tiers that match the minimum levels in TryApplyServerPlayerModState. Below 5 the
        /// level-5 mods are cleared, and below 4 the level-4 mods are cleared as well. For example,
        /// level 4 keeps speed boost but loses god mode, fly and noclip.
        /// </summary>
        private static void ClearServerPlayerModsBelowLevel(Player player, int level)
        {
            if (player == null) return;
            if (level < 5)
            {
                player.ServerDevGodMode = false; player.ServerDevFly = false; player.ServerDevNoclip = false;
                player.ServerDevShootThroughWalls = false; player.ServerDevOneShotKill = false;
                player.ServerDevSuperDamage = false; player.ServerDevInfiniteRange = false;
                player.ServerDevInstantReload = false; player.ServerDevIgnoreWoodArmor = false;
            }
            if (level < 4)
            {
                player.ServerDevSpeedBoost = false; player.ServerDevSuperJump = false; player.ServerDevLowGravity = false;
                player.ServerDevBhop = false; player.ServerDevInfiniteAmmo = false; player.ServerDevInfiniteMagazines = false;
                player.ServerDevInfiniteGrenades = false; player.ServerDevRapidFire = false;
            }
            // Collision detection is re-synced after a possible noclip reset, so a demoted player
            // collides again.
            if (player.ServerController != null) player.ServerController.detectCollisions = !player.ServerDevNoclip;
        }

        /// <summary>
        /// A negative level leaves the properties untouched. Otherwise adminLevel is stored
        /// clamped, and dev is "1" for any level of 1 or more.
        /// </summary>
        private static void ApplyVerifiedAdminProperties(Player player, int level)
        {
            if (player == null || level < 0) return;
            player.Properties["adminLevel"] = Mathf.Clamp(level, 0, 5);
            player.Properties["dev"] = level >= 1 ? "1" : "0";
        }

        /// <summary>
        /// Always sends ok=false, so it serves only for failure replies carrying the action name
        /// and an error code.
        /// </summary>
        private void SendDevModResponse(Client client, string action, string error)
        {
            if (client == null) return;
            SendJson(client, new JObject
            {
                ["type"] = "dev_mod_response",
                ["ok"] = false,
                ["action"] = action,
                ["error"] = error
            });
        }

        /// <summary>
        /// Returns true with error null on success. Otherwise it returns false with an error code.
        /// The error is preset to unsupported_action, so a null room or player and the default case
        /// report that code. adminLevel is used only by player_mod_state.
        /// </summary>
        private bool TryApplyAuthorizedDevModAction(Room room, Player player, int adminLevel, string action, JObject message, out string error)
        {
            error = "unsupported_action";
            if (room == null || player == null) return false;
            switch (action)
            {
                case "player_mod_state":
                    // Per-player mods are accepted only in rooms that IsTdmServerBotRoom accepts.
                    if (!IsTdmServerBotRoom(room)) { error = "unsupported_room"; return false; }
                    if (!TryApplyServerPlayerModState(player, adminLevel, message, out error)) return false;
                    break;
                case "friendly_fire":
                    if (!TryReadBoolean(message["enabled"], out bool friendlyFire)) { error = "invalid_enabled"; return false; }
                    room.FriendlyFire = friendlyFire;
                    // Both the room field and the room properties are updated before the change is
                    // broadcast.
                    room.Properties["friendlyFire"] = room.FriendlyFire;
                    Broadcast(room, new JObject { ["type"] = "gn_room_props_changed", ["props"] = new JObject { ["friendlyFire"] = room.FriendlyFire } });
                    break;
                case "bm_admin_freeze":
                    if (!IsBombMode(room) || room.BmEnded) { error = "not_active_bm_room"; return false; }
                    if (!TryReadBoolean(message["enabled"], out bool frozen)) { error = "invalid_enabled"; return false; }
                    // Only the freeze flag changes. The phase deadline keeps running in
                    // Time.unscaledTime terms.
                    room.BmAdminFreeze = frozen;
                    BroadcastBombModeState(room);
                    break;
                case "bm_add_phase_time":
                    if (!IsBombMode(room) || room.BmEnded) { error = "not_active_bm_room"; return false; }
                    if (!TryReadInt32(message["delta"], out int phaseDelta)) { error = "invalid_delta"; return false; }
                    // The delta is whole seconds in [-300, 300], and zero is rejected.
                    if (phaseDelta < -300 || phaseDelta > 300 || phaseDelta == 0) { error = "invalid_delta"; return false; }
                    // The new end is floored at three seconds from now: with 10 s left, a delta of
                    // -60 leaves 3 s, while +60 gives 70 s.
                    room.BmPhaseEndsAt = Mathf.Max(Time.unscaledTime + 3f, room.BmPhaseEndsAt + phaseDelta);
                    BroadcastBombModeState(room);
                    break;
                case "bm_add_bomb_time":
                    if (!IsBombMode(room) || room.BmEnded || !room.BombPlanted) { error = "bomb_not_planted"; return false; }
                    if (!TryReadInt32(message["delta"], out int bombDelta)) { error = "invalid_delta"; return false; }
                    // Bomb deltas are limited to ±120 seconds, and zero is rejected.
                    if (bombDelta < -120 || bombDelta > 120 || bombDelta == 0) { error = "invalid_delta"; return false; }
                    // The detonation is floored at two seconds from now: with 30 s left, +20 gives
                    // 50 s and -40 gives 2 s.
                    room.BombExplodeAt = Mathf.Max(Time.unscaledTime + 2f, room.BombExplodeAt + bombDelta);
                    // A tick carrying the new milliseconds left goes out before the full state.
                    BroadcastBomb(room, new JObject { ["type"] = "gn_bomb_tick", ["msLeft"] = (long)(Mathf.Max(0f, room.BombExplodeAt - Time.unscaledTime) * 1000f) });
                    BroadcastBombModeState(room);
                    break;
                case "bm_set_phase":
                    if (!IsBombMode(room) || room.BmEnded) { error = "not_active_bm_room"; return false; }
                    // A non-string phase becomes null and is rejected. Trimming and lowercasing
                    // accept input like " Freeze ".
                    string phase = message["phase"]?.Type == JTokenType.String ? message["phase"].Value<string>().Trim().ToLowerInvariant() : null;
                    if (phase != "freeze" && phase != "active") { error = "bad_phase"; return false; }
                    // Setting a phase clears any admin freeze and restarts the timer at 12 s for
                    // freeze or 115 s for active. It also increments the sequence number sent as
                    // phaseSeq.
                    room.BmAdminFreeze = false;
                    room.BmPhase = phase;
                    room.BmPhaseEndsAt = Time.unscaledTime + (phase == "freeze" ? 12f : 115f);
                    room.BmPhaseSequence++;
                    // A carrier is assigned only when entering active with no bomb planted and no
                    // current carrier.
                    if (phase == "active" && !room.BombPlanted && string.IsNullOrEmpty(room.BombCarrier)) AssignBombModeCarrier(room);
                    BroadcastBombModeState(room, roundStart: true);
                    break;
                case "bm_force_round":
                    if (!IsBombMode(room) || room.BmEnded) { error = "not_active_bm_room"; return false; }
                    // The side is normalized like the phase, and only "t" or "ct" is accepted
                    // before the round is resolved with reason dev_admin.
                    string side = message["side"]?.Type == JTokenType.String ? message["side"].Value<string>().Trim().ToLowerInvariant() : null;
                    if (side != "t" && side != "ct") { error = "bad_side"; return false; }
                    ResolveBombModeRound(room, side, "dev_admin");
                    break;
                case "bm_end_match":
                    if (!IsBombMode(room) || room.BmEnded) { error = "not_active_bm_room"; return false; }
                    // Ending the match marks it ended, freezes it, and closes and hides the room.
                    // The final state is broadcast before gn_game_over.
                    room.BmEnded = true;
                    room.BmAdminFreeze = true;
                    room.IsOpen = false;
                    room.IsVisible = false;
                    BroadcastBombModeState(room);
                    Broadcast(room, new JObject { ["type"] = "gn_game_over", ["reason"] = "dev_admin" });
                    break;
                case "bomb_plant":
                {
                    bool bombMode = IsBombMode(room);
                    bool allowOutsideBm = false;
                    // allowOutsideBm is optional and is false when absent. If present it must be a
                    // JSON boolean.
                    if (message["allowOutsideBm"] != null && !TryReadBoolean(message["allowOutsideBm"], out allowOutsideBm)) { error = "invalid_allow_outside_bm"; return false; }
                    // && binds tighter than ||, so this reads: (not bomb mode and not allowed) or
                    // match ended or bomb already planted.
                    if (!bombMode && !allowOutsideBm || room.BmEnded || room.BombPlanted) { error = "bomb_cannot_be_planted"; return false; }
                    string site = message["site"]?.Type == JTokenType.String ? message["site"].Value<string>().Trim().ToUpperInvariant() : null;
                    // Site names are trimmed and uppercased, so "a" is accepted as A. Only A, B
                    // and DEV pass.
                    if (site != "A" && site != "B" && site != "DEV") { error = "invalid_bomb_site"; return false; }
                    // The bomb defaults to the player's position. An explicit worldPos must be an
                    // object with x, y and z, each within ±100000.
                    Vector3 position = player.Position;
                    if (message["worldPos"] != null && !TryReadVector3(message["worldPos"], out position)) { error = "invalid_bomb_position"; return false; }
                    float plantYaw = 0f;
                    if (message["plantYaw"] != null && !TryReadFloat(message["plantYaw"], out plantYaw)) { error = "invalid_plant_yaw"; return false; }
                    // Yaw defaults to 0 and must lie in 0..360 inclusive.
                    if (plantYaw < 0f || plantYaw > 360f) { error = "invalid_plant_yaw"; return false; }
                    // DevBombActive marks a bomb planted outside bomb mode. The explode and defuse
                    // actions require this flag when the room is not in bomb mode.
                    room.DevBombActive = !bombMode;
                    room.BombPlanted = true;
                    room.BombPlantedBy = player.UserId;
                    room.BombCarrier = null;
                    room.BombOnGround = false;
                    room.BombSite = site;
                    room.BombPosition = position;
                    room.BombPlantYaw = plantYaw;
                    // The fuse is a fixed 40 seconds, matching detonationSec in the broadcast and
                    // in BuildBombModeState.
                    room.BombExplodeAt = Time.unscaledTime + 40f;
                    room.BombDefusingAt = 0f;
                    room.BombDefuserPlayerId = 0;
                    // plantedAt is the current wall-clock time, while explodeAt is converted from
                    // unscaled seconds by UnixMillisecondsFromSeconds.
                    BroadcastBomb(room, new JObject
                    {
                        ["type"] = "gn_bomb_planted",
                        ["by"] = player.UserId,
                        ["site"] = room.BombSite,
                        ["plantedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        ["explodeAt"] = UnixMillisecondsFromSeconds(room.BombExplodeAt),
                        ["detonationSec"] = 40,
                        ["worldPos"] = new JArray(room.BombPosition.x, room.BombPosition.y, room.BombPosition.z),
                        ["plantYaw"] = plantYaw
                    });
                    // The full bomb-mode state is sent only in bomb mode. A dev bomb gets just the
                    // plant event.
                    if (bombMode) BroadcastBombModeState(room);
                    break;
                }
                case "bomb_explode":
                    bool explodeMode = IsBombMode(room);
                    // A planted bomb is required, and the room must be in bomb mode or hold a dev
                    // bomb. An ended match refuses the action.
                    if ((!explodeMode && !room.DevBombActive) || room.BmEnded || !room.BombPlanted) { error = "bomb_not_planted"; return false; }
                    room.BombPlanted = false;
                    room.BombDefusingAt = 0f;
                    room.BombDefuserPlayerId = 0;
                    BroadcastBomb(room, new JObject { ["type"] = "gn_bomb_exploded", ["by"] = player.UserId });
                    // In bomb mode an explosion resolves the round for "t". Otherwise only the
                    // dev-bomb flag is cleared.
                    if (explodeMode) ResolveBombModeRound(room, "t", "explode");
                    else room.DevBombActive = false;
                    break;
                case "bomb_defuse":
                    bool defuseMode = IsBombMode(room);
                    if ((!defuseMode && !room.DevBombActive) || room.BmEnded || !room.BombPlanted) { error = "bomb_not_planted"; return false; }
                    room.BombPlanted = false;
                    room.BombDefusingAt = 0f;
                    BroadcastBomb(room, new JObject { ["type"] = "gn_bomb_defused", ["by"] = player.UserId });
                    // A defuse resolves the round for "ct" in bomb mode. Otherwise it clears the
                    // dev-bomb flag.
                    if (defuseMode) ResolveBombModeRound(room, "ct", "defuse");
                    else room.DevBombActive = false;
                    break;
                default:
                    // Unknown actions return false with the preset unsupported_action code.
                    return false;
            }
            error = null;
            return true;
        }

        /// <summary>
        /// Reads and checks every flag and value before writing any of them, so a rejected message
        /// leaves the player unchanged. All 17 flags and all six numeric values must be present,
        /// even when the matching flag is off.
        /// </summary>
        private static bool TryApplyServerPlayerModState(Player player, int adminLevel, JObject message, out string error)
        {
            error = "invalid_mod_state";
            // Evaluation stops at the first failing flag, and that flag's error is returned.
            if (!TryReadDevModFlag(message, "god", adminLevel, 5, out bool god, out error) ||
                !TryReadDevModFlag(message, "speed", adminLevel, 4, out bool speed, out error) ||
                !TryReadDevModFlag(message, "jump", adminLevel, 4, out bool jump, out error) ||
                !TryReadDevModFlag(message, "gravity", adminLevel, 4, out bool gravity, out error) ||
                !TryReadDevModFlag(message, "bhop", adminLevel, 4, out bool bhop, out error) ||
                !TryReadDevModFlag(message, "fly", adminLevel, 5, out bool fly, out error) ||
                !TryReadDevModFlag(message, "noclip", adminLevel, 5, out bool noclip, out error) ||
                !TryReadDevModFlag(message, "ammo", adminLevel, 4, out bool ammo, out error) ||
                !TryReadDevModFlag(message, "mags", adminLevel, 4, out bool mags, out error) ||
                !TryReadDevModFlag(message, "nade", adminLevel, 4, out bool nade, out error) ||
                !TryReadDevModFlag(message, "rapid", adminLevel, 4, out bool rapid, out error) ||
                !TryReadDevModFlag(message, "wallshot", adminLevel, 5, out bool wallshot, out error) ||
                !TryReadDevModFlag(message, "oneshot", adminLevel, 5, out bool oneshot, out error) ||
                !TryReadDevModFlag(message, "superdmg", adminLevel, 5, out bool superdmg, out error) ||
                !TryReadDevModFlag(message, "range", adminLevel, 5, out bool range, out error) ||
                !TryReadDevModFlag(message, "reload", adminLevel, 5, out bool instantReload, out error) ||
                !TryReadDevModFlag(message, "penetration", adminLevel, 5, out bool ignoreWoodArmor, out error))
            {
                return false;
            }
            if (!TryReadFloat(message["speedMultiplier"], out float speedMultiplier) ||
                !TryReadFloat(message["jumpMultiplier"], out float jumpMultiplier) ||
                !TryReadFloat(message["gravityValue"], out float gravityValue) ||
                !TryReadFloat(message["damageMultiplier"], out float damageMultiplier) ||
                !TryReadFloat(message["flySpeed"], out float flySpeed) ||
                !TryReadFloat(message["noclipSpeed"], out float noclipSpeed))
            {
                error = "invalid_mod_value";
                return false;
            }
            // Each value must lie within its range regardless of flags. For example,
            // speedMultiplier 1.0 is rejected even when speed is false.
            if (speedMultiplier < 1.1f || speedMultiplier > 4.0f ||
                jumpMultiplier < 1.1f || jumpMultiplier > 4.0f ||
                gravityValue < 2.0f || gravityValue > 20.0f ||
                damageMultiplier < 1.5f || damageMultiplier > 15.0f ||
                flySpeed < 3.0f || flySpeed > 18.0f ||
                noclipSpeed < 4.0f || noclipSpeed > 24.0f)
            {
                error = "invalid_mod_value";
                return false;
            }

            player.ServerDevGodMode = god;
            player.ServerDevSpeedBoost = speed;
            player.ServerDevSuperJump = jump;
            player.ServerDevLowGravity = gravity;
            player.ServerDevBhop = bhop;
            player.ServerDevFly = fly;
            player.ServerDevNoclip = noclip;
            player.ServerDevInfiniteAmmo = ammo;
            player.ServerDevInfiniteMagazines = mags;
            player.ServerDevInfiniteGrenades = nade;
            player.ServerDevRapidFire = rapid;
            player.ServerDevShootThroughWalls = wallshot;
            player.ServerDevOneShotKill = oneshot;
            player.ServerDevSuperDamage = superdmg;
            player.ServerDevInfiniteRange = range;
            player.ServerDevInstantReload = instantReload;
            player.ServerDevIgnoreWoodArmor = ignoreWoodArmor;
            player.ServerDevSpeedMultiplier = speedMultiplier;
            player.ServerDevJumpMultiplier = jumpMultiplier;
            player.ServerDevGravity = gravityValue;
            player.ServerDevDamageMultiplier = damageMultiplier;
            player.ServerDevFlySpeed = flySpeed;
            player.ServerDevNoclipSpeed = noclipSpeed;
            // Collisions are disabled exactly while noclip is on.
            if (player.ServerController != null) player.ServerController.detectCollisions = !noclip;
            error = null;
            return true;
        }

        /// <summary>
        /// Disabling a mod never needs a level. For example, adminLevel 4 with god true fails with
        /// "admin_level_required:god:5", while god false passes.
        /// </summary>
        private static bool TryReadDevModFlag(JObject message, string key, int adminLevel, int minimumLevel, out bool enabled, out string error)
        {
            enabled = false;
            if (!TryReadBoolean(message[key], out enabled))
            {
                error = "invalid_" + key;
                return false;
            }
            if (enabled && adminLevel < minimumLevel)
            {
                error = "admin_level_required:" + key + ":" + minimumLevel;
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>
        /// Only real JSON booleans pass. The string "true" or the number 1 is rejected.
        /// </summary>
        private static bool TryReadBoolean(JToken token, out bool value)
        {
            value = false;
            if (token == null || token.Type != JTokenType.Boolean) return false;
            value = token.Value<bool>();
            return true;
        }

        /// <summary>
        /// Only integer tokens pass. Values outside the Int32 range fail the parse, and a float
        /// such as 5.0 is rejected by the type check.
        /// </summary>
        private static bool TryReadInt32(JToken token, out int value)
        {
            value = 0;
            return token != null && token.Type == JTokenType.Integer &&
                int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Integer or float tokens are accepted, and NaN or infinity is rejected after parsing with
        /// the invariant culture.
        /// </summary>
        private static bool TryReadFloat(JToken token, out float value)
        {
            value = 0f;
            if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float) ||
                !float.TryParse(token.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Requires an object with x, y and z keys, so an array form is rejected. Each coordinate
        /// must be finite with an absolute value of at most 100000.
        /// </summary>
        private static bool TryReadVector3(JToken token, out Vector3 value)
        {
            value = Vector3.zero;
            JObject coordinates = token as JObject;
            if (coordinates == null ||
                !TryReadFloat(coordinates["x"], out float x) ||
                !TryReadFloat(coordinates["y"], out float y) ||
                !TryReadFloat(coordinates["z"], out float z) ||
                Mathf.Abs(x) > 100000f || Mathf.Abs(y) > 100000f || Mathf.Abs(z) > 100000f)
            {
                return false;
            }
            value = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Bomb mode means the gm property equals "BM" ignoring case. A null gm value gives false.
        /// </summary>
        private static bool IsBombMode(Room room)
        {
            if (room == null) return false;
            return string.Equals(room.Properties["gm"]?.Value<string>(), "BM", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stamps the passed message in place with an ISO 8601 UTC timestamp before broadcasting
        /// it.
        /// </summary>
        private void BroadcastBomb(Room room, JObject message)
        {
            if (room == null) return;
            message["timestamp"] = DateTime.UtcNow.ToString("o");
            Broadcast(room, message);
        }

        /// <summary>
        /// Maps an unscaled-time instant to Unix milliseconds by offsetting from now. An instant 5
        /// s ahead gives now + 5000, and past instants give earlier times.
        /// </summary>
        private static long UnixMillisecondsFromSeconds(float seconds)
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (long)((seconds - Time.unscaledTime) * 1000f);
        }

        /// <summary>
        /// Snapshot of the bomb-mode round. Remaining times are clamped at zero, a null phase is
        /// reported as "warmup", and bomb fields are zeroed or nulled unless a bomb is planted. MVP
        /// fields are filled only while a pending winner is set.
        /// </summary>
        private JObject BuildBombModeState(Room room, bool roundStart = false, string winner = null, string reason = null)
        {
            float left = Mathf.Max(0f, room.BmPhaseEndsAt - Time.unscaledTime);
            return new JObject
            {
                ["type"] = "gn_bm_state",
                ["phase"] = room.BmPhase ?? "warmup",
                ["phaseEndsAt"] = UnixMillisecondsFromSeconds(room.BmPhaseEndsAt),
                ["phaseSeq"] = room.BmPhaseSequence,
                ["msLeft"] = (long)(left * 1000f),
                ["round"] = room.BmRound,
                ["tScore"] = room.BmRedScore,
                ["ctScore"] = room.BmBlueScore,
                ["playersInRoom"] = room.Players.Count,
                ["matchReady"] = room.Players.Count > 0,
                ["matchMoney"] = 800,
                ["freeze"] = string.Equals(room.BmPhase, "freeze", StringComparison.OrdinalIgnoreCase),
                ["adminFreeze"] = room.BmAdminFreeze,
                ["ended"] = room.BmEnded,
                ["roundStart"] = roundStart,
                ["roundWinner"] = winner,
                ["winReason"] = reason,
                ["mvpNick"] = room.BmPendingWinner == null ? null : ResolveBombModeMvpNick(room),
                ["mvpUserId"] = room.BmPendingWinner == null ? 0 : ResolveBombModeMvpId(room),
                ["mvpReason"] = room.BmPendingReason,
                ["planted"] = room.BombPlanted,
                ["carrier"] = room.BombCarrier,
                ["worldPos"] = room.BombPlanted ? new JArray(room.BombPosition.x, room.BombPosition.y, room.BombPosition.z) : null,
                ["explodeAt"] = room.BombPlanted ? UnixMillisecondsFromSeconds(room.BombExplodeAt) : 0L,
                ["bombMsLeft"] = room.BombPlanted ? (long)(Mathf.Max(0f, room.BombExplodeAt - Time.unscaledTime) * 1000f) : 0L,
                ["detonationSec"] = room.BombPlanted ? 40 : 0,
                ["plantedBy"] = room.BombPlanted ? room.BombPlantedBy : null,
                ["plantYaw"] = room.BombPlanted ? room.BombPlantYaw : 0f
            };
        }

        /// <summary>
        /// Sends the snapshot to one client without rescheduling the room's next state time.
        /// </summary>
        private void SendBombModeState(Client client, Room room, bool roundStart = false)
        {
            if (client == null || room == null) return;
            SendJson(client, BuildBombModeState(room, roundStart));
        }

        private void BroadcastBombModeState(Room room, bool roundStart = false, string winner = null, string reason = null)
        {
            if (room == null) return;
            JObject state = BuildBombModeState(room, roundStart, winner, reason);
            Broadcast(room, state);
            // Every broadcast pushes BmNextStateAt one second past now.
            room.BmNextStateAt = Time.unscaledTime + 1f;
        }
    }
}
