/*
 * Checks a human player's fire message on the server, charges ammo and fire rate, and traces the
 * shot to apply damage. Checks run in a fixed order, and the first one that fails sends a
 * rejection back to the shooter. A passing pellet is acknowledged and then traced with raycasts, a
 * sphere-cast fallback and a server-bot test. The trace damages players and bots, broadcasts
 * impacts and can pass through actors and some surfaces. Per-shooter state on Player is read and
 * written on every message: clip counts, last sequence and next fire time per weapon, accepted
 * pellets per shot, and throttled log timers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using JsonFormatting = Newtonsoft.Json.Formatting;

namespace TallaFen.TS.Multiplayer
{
    public sealed partial class UnityRoomUdpServer : MonoBehaviour
    {
        /// <summary>
        /// Logs at most one rejection warning per shooter per second of unscaled time. The
        /// hit-tracing logs below advance the same NextFireDiagnosticAt timer, so a rejection log
        /// and a hit log within one second suppress each other.
        /// </summary>
        private void LogRejectedPlayerShot(Player shooter, int viewId, string reason)
        {
            if (shooter == null || Time.unscaledTime < shooter.NextFireDiagnosticAt)
            {
                return;
            }

            shooter.NextFireDiagnosticAt = Time.unscaledTime + 1f;
            Debug.LogWarning("[UnityRoomServer] Rejected player shot: player=" + shooter.Id + ", view=" + viewId + ", reason=" + reason + ".");
        }

        /// <summary>
        /// Replies only to the shooter's own client, found through UserId. With no UserId or no
        /// connected client, the result is dropped without a message. Ammo is sent as -1 while the
        /// server has no clip count for the weapon, which is the case before its first charged
        /// shot.
        /// </summary>
        private void SendPlayerFireResult(Player shooter, int viewId, int weaponId, int sequence, int pelletIndex, bool accepted, string reason = null, int retryAfterMs = 0)
        {
            if (shooter == null || string.IsNullOrEmpty(shooter.UserId) || !_clientsByUser.TryGetValue(shooter.UserId, out Client client))
            {
                return;
            }

            int ammo = shooter.ServerAmmoInClip.TryGetValue(weaponId, out int currentAmmo)
                ? currentAmmo
                : -1;
            SendJson(client, new JObject
            {
                ["type"] = "gn_player_fire_result",
                ["viewId"] = viewId,
                ["weaponId"] = weaponId,
                ["seq"] = sequence,
                ["pelletIndex"] = pelletIndex,
                ["accepted"] = accepted,
                ["ammo"] = ammo,
                ["reason"] = reason,
                ["retryAfterMs"] = retryAfterMs,
            });
        }

        /// <summary>
        /// A shot changes ammo and fire-rate state only after every check passes, and only when its
        /// sequence is newer than the weapon's last one. A repeated or extra pellet of a shot
        /// already charged is acknowledged without charging again.
        /// </summary>
        private void HandleHumanFire(Room room, Player shooter, JObject message)
        {
            // Missing fields fall back to values that later checks reject. A weaponId of -1 fails
            // the weapon range check and a seq of 0 fails the sequence check. A viewId of 0 fails
            // unless the shooter's current movement view is also 0.
            int viewId = message["viewId"]?.Value<int>() ?? 0;
            int weaponId = message["weaponId"]?.Value<int>() ?? -1;
            int sequence = message["seq"]?.Value<int>() ?? 0;
            int pelletIndex = message["pelletIndex"]?.Value<int>() ?? 0;

            // Echoes the client's own viewId, weaponId, seq and pelletIndex in every rejection.
            // Each rejection is also passed to the throttled warning log.
            void Reject(string reason, int retryAfterMs = 0)
            {
                LogRejectedPlayerShot(shooter, viewId, reason);
                SendPlayerFireResult(shooter, viewId, weaponId, sequence, pelletIndex, accepted: false, reason, retryAfterMs);
            }

            // Throttles the intent log to once per second on its own timer, separate from the
            // rejection and hit log timer.
            if (Time.unscaledTime >= shooter.NextFireIntentDiagnosticAt)
            {
                shooter.NextFireIntentDiagnosticAt = Time.unscaledTime + 1f;
                Debug.Log("[UnityRoomServer] Received player fire intent: player=" + shooter.Id + ", view=" + viewId + ", weapon=" + weaponId + ", seq=" + sequence + ", actorReady=" + (shooter.ServerActor != null && shooter.ServerController != null) + ", alive=" + shooter.IsAlive + ".");
            }
            if (!IsTdmServerBotRoom(room))
            {
                Reject("server-authoritative room disabled");
                return;
            }
            if (shooter.ServerActor == null || shooter.ServerController == null)
            {
                Reject("server actor not ready");
                return;
            }
            if (!shooter.IsAlive)
            {
                Reject("player dead");
                return;
            }
            // In bomb mode, shots are accepted only while BmPhase is "active" or "round_end",
            // compared case-insensitively. In other modes BmPhase is not consulted.
            bool bombRoundActive = string.Equals(room.BmPhase, "active", StringComparison.OrdinalIgnoreCase)
                || string.Equals(room.BmPhase, "round_end", StringComparison.OrdinalIgnoreCase);
            if (IsBombMode(room) && !bombRoundActive)
            {
                Reject("bomb mode phase is " + room.BmPhase);
                return;
            }
            // Only the shooter's current movement view is accepted; a message naming any other
            // view, such as an older one, is rejected.
            if (viewId != shooter.ServerMovementViewId)
            {
                Reject("stale player view " + viewId + ", current=" + shooter.ServerMovementViewId);
                return;
            }
            // The view's network object must exist, carry isPlayerObject true and name the shooter
            // as owner. A missing field reads as null and fails the comparison.
            if (!room.Objects.TryGetValue(viewId, out JObject networkObject)
                || networkObject["isPlayerObject"]?.Value<bool>() != true
                || networkObject["ownerId"]?.Value<int>() != shooter.Id)
            {
                Reject("player view ownership mismatch");
                return;
            }

            // && binds tighter than ||, so this rejects when there is no GameManager, or when the
            // match has ended outside a bomb-mode round_end. A bomb round_end therefore still
            // allows fire after MatchEnded is set.
            bool postMatchBombRound = IsBombMode(room) && string.Equals(room.BmPhase, "round_end", StringComparison.OrdinalIgnoreCase);
            if (TallaFen.TS.Gameplay.GameManager.instance == null || TallaFen.TS.Gameplay.GameManager.instance.MatchEnded && !postMatchBombRound)
            {
                Reject("match ended or game manager unavailable");
                return;
            }

            var weapons = TallaFen.TS.Gameplay.GameManager.instance.AllGameWeapons;
            if (weapons == null || weaponId < 0 || weaponId >= weapons.Length)
            {
                Reject("invalid weapon id " + weaponId);
                return;
            }

            var weaponAsset = weapons[weaponId];
            // Weapon stats come from the PlayerWeapon on the asset's first-person prefab. Unknown,
            // grenade, bomb and launcher weapons are rejected and never reach tracing.
            var firstWeapon = weaponAsset != null && weaponAsset.FirstPersonPrefab != null ? weaponAsset.FirstPersonPrefab.GetComponent<TallaFen.TS.Player.PlayerWeapon>() : null;
            if (firstWeapon == null
                || firstWeapon.WeaponType1 == TallaFen.TS.Gameplay.WeaponClass.Unknown
                || firstWeapon.WeaponType1 == TallaFen.TS.Gameplay.WeaponClass.Grenade
                || firstWeapon.WeaponType1 == TallaFen.TS.Gameplay.WeaponClass.Bomb
                || firstWeapon.CurrentMode == TallaFen.TS.Player.PlayerWeapon.WeaponType.launcher)
            {
                Reject("unsupported weapon " + weaponId);
                return;
            }

            // When neither shop property is set (both -1), any valid weapon passes. Otherwise the
            // weapon must be the primary, the pistol, a knife or a picked-up weapon. Example:
            // primary 7, pistol 2 and weaponId 5 not picked up gives a rejection.
            int primaryAsset = shooter.Properties["shopPrimary"]?.Value<int>() ?? -1;
            int pistolAsset = shooter.Properties["shopPistol"]?.Value<int>() ?? -1;
            bool hasManagedLoadout = primaryAsset >= 0 || pistolAsset >= 0;
            bool weaponAllowed = primaryAsset == weaponId
                || pistolAsset == weaponId
                || firstWeapon.WeaponType1 == TallaFen.TS.Gameplay.WeaponClass.Knife;
            bool pickedUpWeaponAllowed = shooter.ServerPickedUpWeaponIds.Contains(weaponId);
            if (hasManagedLoadout && !weaponAllowed && !pickedUpWeaponAllowed)
            {
                Reject("weapon " + weaponId + " is not in loadout (" + primaryAsset + ", " + pistolAsset + ")");
                return;
            }

            // Shotguns allow pelletIndex from 0 to pelletsPerShot-1, with the count clamped
            // between 1 and UdpPacketSize. All other weapons allow only pellet 0. Example: a
            // shotgun with 8 pellets accepts indices 0 through 7.
            int pelletsPerShot = firstWeapon.WeaponType1 == TallaFen.TS.Gameplay.WeaponClass.Shotgun
                ? Mathf.Clamp(firstWeapon.pelletsPerShot, 1, UdpPacketSize)
                : 1;
            if (sequence <= 0 || pelletIndex < 0 || pelletIndex >= pelletsPerShot)
            {
                Reject("invalid shot sequence/pellet (" + sequence + ", " + pelletIndex + ")");
                return;
            }

            if (!(message["direction"] is JArray directionArray) || directionArray.Count < 3)
            {
                Reject("missing shot direction");
                return;
            }
            Vector3 shotDirection = new Vector3(
                directionArray[0].Value<float>(),
                directionArray[1].Value<float>(),
                directionArray[2].Value<float>());
            // The direction must be close to unit length: a squared magnitude of 0.9 to 1.1 means
            // a length of about 0.949 to 1.049. It is then normalized, so later range math uses
            // true distances.
            if (shotDirection.sqrMagnitude < 0.9f || shotDirection.sqrMagnitude > 1.1f)
            {
                Reject("invalid shot direction magnitude " + shotDirection.magnitude.ToString("F2"));
                return;
            }
            shotDirection.Normalize();

            JArray originArray = message["origin"] as JArray;
            // The origin is rebuilt from the server actor: its position plus camera height, plus
            // the crouch offset while crouching. The client's origin can shift this by at most 0.2
            // m. Example: a client origin 0.5 m away moves the fire origin 0.2 m toward it.
            Vector3 serverOrigin = shooter.ServerActor.transform.position
                + Vector3.up * (shooter.ServerCameraHeight + (shooter.InputCrouch ? shooter.ServerCameraCrouchOffset : 0f));
            Vector3 fireOrigin = serverOrigin;
            if (originArray != null && originArray.Count >= 3)
            {
                Vector3 clientOrigin = new Vector3(
                    originArray[0].Value<float>(),
                    originArray[1].Value<float>(),
                    originArray[2].Value<float>());
                fireOrigin += Vector3.ClampMagnitude(clientOrigin - serverOrigin, 0.2f);
            }
            Vector3 playerForward = shooter.ServerActor.transform.forward;
            Vector3 horizontalDirection = new Vector3(shotDirection.x, 0f, shotDirection.z);
            // Only the horizontal part of the direction is compared with the actor's forward.
            // Shots more than 150 degrees off the actor's yaw are rejected. Near-vertical shots,
            // with horizontal squared length of 0.001 or less, skip this check.
            if (horizontalDirection.sqrMagnitude > 0.001f && Vector3.Angle(playerForward, horizontalDirection) > 150f)
            {
                Reject("shot direction is behind authoritative player yaw");
                return;
            }

            // Packs weaponId into the high 32 bits and sequence into the low 32, so equal
            // sequences on different weapons don't collide. Example: weapon 3 with seq 10 gives
            // 3*4294967296+10 = 12884901898.
            long shotKey = ((long)(uint)weaponId << 32) | (uint)sequence;
            // When the key is new and more than 64 shots are stored, the whole map is cleared to
            // bound its size. Later pellets of any cleared shot are then rejected as stale or
            // unknown.
            if (!shooter.AcceptedShotPellets.TryGetValue(shotKey, out HashSet<int> acceptedPellets)
                && shooter.AcceptedShotPellets.Count > 64)
            {
                shooter.AcceptedShotPellets.Clear();
            }

            int lastSequenceForWeapon = shooter.LastShotSequenceByWeapon.TryGetValue(weaponId, out int storedLastSequence)
                ? storedLastSequence
                : 0;
            // A sequence above the weapon's last one charges a new shot. An equal or lower
            // sequence counts as another pellet of an earlier shot and needs that shot's pellet
            // set to still exist.
            if (sequence > lastSequenceForWeapon)
            {
                bool hasNextFireTime = shooter.NextFireAtByWeapon.TryGetValue(weaponId, out float storedNextFireAt);
                // A jump of more than 128 past the last sequence is rejected, except on the
                // weapon's first shot when the stored value is 0. Example: with last 10, seq 138
                // passes and 139 is rejected.
                if (lastSequenceForWeapon > 0 && sequence > lastSequenceForWeapon + 128)
                {
                    Reject("sequence jump");
                    return;
                }
                // Fire rate uses scaled Time.time, unlike the log timers. retryAfterMs rounds the
                // remaining cooldown up, with a minimum of 1. Example: 0.0301 s left gives 31 ms.
                // Dev rapid fire skips this check.
                if (!shooter.ServerDevRapidFire && hasNextFireTime && Time.time < storedNextFireAt)
                {
                    int retryAfterMs = Mathf.Max(1, Mathf.CeilToInt((storedNextFireAt - Time.time) * 1000f));
                    Reject("fire rate", retryAfterMs);
                    return;
                }
                if (shooter.ReloadWeaponId == weaponId && shooter.ReloadUntil > Time.time)
                {
                    Reject("weapon reloading");
                    return;
                }
                // The first charged shot with a weapon assumes a full clip of ClipSize, with a
                // minimum of 1.
                int serverAmmo = shooter.ServerAmmoInClip.TryGetValue(weaponId, out int storedAmmo)
                    ? storedAmmo
                    : Mathf.Max(1, firstWeapon.ClipSize);
                if (firstWeapon.WeaponType1 != TallaFen.TS.Gameplay.WeaponClass.Knife && serverAmmo <= 0 && !shooter.ServerDevInfiniteAmmo)
                {
                    Reject("empty server magazine");
                    return;
                }
                // Knives never use ammo. Dev infinite ammo refills the clip to ClipSize, and
                // otherwise one round is removed. Example: clip 30 on a first shot stores 29.
                shooter.ServerAmmoInClip[weaponId] = firstWeapon.WeaponType1 == TallaFen.TS.Gameplay.WeaponClass.Knife
                    ? serverAmmo
                    : shooter.ServerDevInfiniteAmmo
                        ? Mathf.Max(1, firstWeapon.ClipSize)
                        : serverAmmo - 1;
                shooter.LastShotSequence = sequence;
                shooter.LastShotSequenceByWeapon[weaponId] = sequence;
                // The cooldown is FirstModeFireRate with a floor of 0.06 s, or 0.028 s under dev
                // rapid fire. It is written both per weapon and to the shooter-wide NextFireAt.
                float nextWeaponFireAt = Time.time + (shooter.ServerDevRapidFire ? 0.028f : Mathf.Max(0.06f, firstWeapon.FirstModeFireRate));
                shooter.NextFireAtByWeapon[weaponId] = nextWeaponFireAt;
                shooter.NextFireAt = nextWeaponFireAt;
                // Starts an empty pellet set for this shot, replacing any set already stored under
                // the same key.
                acceptedPellets = new HashSet<int>();
                shooter.AcceptedShotPellets[shotKey] = acceptedPellets;
            }
            else if (acceptedPellets == null)
            {
                Reject("stale or unknown shot sequence");
                return;
            }

            // A duplicate pellet is acknowledged as accepted again but not traced, so each pellet
            // deals damage at most once.
            if (!acceptedPellets.Add(pelletIndex))
            {
                SendPlayerFireResult(shooter, viewId, weaponId, sequence, pelletIndex, accepted: true);
                return;
            }

            // The acceptance is sent before tracing, so the client's reply does not depend on
            // whether the shot hits.
            SendPlayerFireResult(shooter, viewId, weaponId, sequence, pelletIndex, accepted: true);

            bool knifeAttack = firstWeapon.WeaponType1 == TallaFen.TS.Gameplay.WeaponClass.Knife;
            // Knife reach is clamped to 0.5-1.5 m. Other weapons are clamped to 0.5-300 m, or get
            // 2000 m under dev infinite range.
            float attackRange = knifeAttack ? Mathf.Clamp(firstWeapon.WeaponRange, 0.5f, 1.5f) : shooter.ServerDevInfiniteRange ? 2000f : Mathf.Clamp(firstWeapon.WeaponRange, 0.5f, 300f);
            // With automatic syncing off, Transform changes reach the physics scene only after
            // SyncTransforms. Calling it here lets raycasts see actors moved since the last
            // physics step.
            if (!Physics.autoSyncTransforms)
            {
                Physics.SyncTransforms();
            }

            // If the origin sits inside geometry it is moved back along the shot. The retreat is
            // then taken off the range, so the shot's reach measured from the fire origin stays
            // the same.
            Vector3 rayOrigin = ResolveServerShotOrigin(fireOrigin, shotDirection, shooter.ServerActor.transform, out float shotOriginRetreat);
            // Damage is 10000 for dev one-shot kills, or Damage times the dev multiplier clamped
            // to 1-10000 under super damage. Otherwise it is Damage with a floor of 1.
            int remainingDamage = shooter.ServerDevOneShotKill
                ? 10000
                : shooter.ServerDevSuperDamage
                    ? Mathf.Clamp(Mathf.RoundToInt(firstWeapon.Damage * shooter.ServerDevDamageMultiplier), 1, 10000)
                    : Mathf.Max(1, firstWeapon.Damage);
            int penetration = 0;
            bool shotDiagnosticLogged = false;
            attackRange = Mathf.Max(0f, attackRange - shotOriginRetreat);
            int playerPenetrationSteps = 0;
            // Each pass traces from rayOrigin over the remaining range. After passing through a
            // target, the origin moves just past the exit and the range shrinks. The loop ends
            // below 0.05 m of range or at a stopping hit.
            while (attackRange > 0.05f)
            {
                Transform shooterTransform = shooter.ServerActor.transform;
                RaycastHit hit = default;
                bool hitFound = false;
                // RaycastAll does not return hits in distance order, so they are sorted before
                // TrySelectServerBulletHit picks one.
                RaycastHit[] rayHits = Physics.RaycastAll(rayOrigin, shotDirection, attackRange, ~0, QueryTriggerInteraction.Ignore);
                Array.Sort(rayHits, (left, right) => left.distance.CompareTo(right.distance));
                hitFound = TrySelectServerBulletHit(rayHits, shooterTransform, shotDirection, out hit);
                if (!hitFound)
                {
                    // A thin 0.06 m sphere sweep runs only when the plain ray found no usable hit.
                    const float bulletCapsuleRadius = 0.06f;
                    RaycastHit[] sweepHits = Physics.SphereCastAll(rayOrigin, bulletCapsuleRadius, shotDirection, attackRange, ~0, QueryTriggerInteraction.Ignore);
                    Array.Sort(sweepHits, (left, right) => left.distance.CompareTo(right.distance));
                    hitFound = TrySelectServerBulletHit(sweepHits, shooterTransform, shotDirection, out hit);
                }
                // A server-bot hit takes over when nothing else was hit. It also takes over when
                // the physics hit is neither bot nor player and the bot lies no more than 0.12 m
                // beyond it.
                if (TryFindServerBotShotHit(room, shooter, new Ray(rayOrigin, shotDirection), attackRange, out RaycastHit serverBotHit)
                    && (!hitFound
                        || (FindServerBotHit(room, hit.collider) == null
                            && FindServerPlayerHit(room, shooter, hit.collider) == null
                            && serverBotHit.distance <= hit.distance + 0.12f)))
                {
                    hit = serverBotHit;
                    hitFound = true;
                }
                if (!hitFound)
                {
                    // shotDiagnosticLogged turns true after the first hit, so the no-hit and
                    // accepted logs can fire only for the first pass of a pellet.
                    if (!shotDiagnosticLogged && Time.unscaledTime >= shooter.NextFireDiagnosticAt)
                    {
                        shooter.NextFireDiagnosticAt = Time.unscaledTime + 1f;
                        Debug.Log("[UnityRoomServer] Player shot had no raycast hit: shooter=" + shooter.Id + ", view=" + shooter.ServerMovementViewId + ", weapon=" + weaponId + ", origin=" + fireOrigin + ".");
                    }
                    break;
                }
                if (!shotDiagnosticLogged && Time.unscaledTime >= shooter.NextFireDiagnosticAt)
                {
                    shooter.NextFireDiagnosticAt = Time.unscaledTime + 1f;
                    Debug.Log("[UnityRoomServer] Accepted player shot: shooter=" + shooter.Id + ", view=" + shooter.ServerMovementViewId + ", seq=" + sequence + ", weapon=" + weaponId + ", hit=" + hit.collider.name + ", tag=" + hit.collider.tag + ".");
                }
                shotDiagnosticLogged = true;
                Player hitPlayer = FindServerPlayerHit(room, shooter, hit.collider);
                // A player with zero health is treated as not hit, so the trace falls through to
                // the bot and surface checks.
                if (hitPlayer != null && (!hitPlayer.IsAlive || hitPlayer.ServerHealth <= 0))
                {
                    hitPlayer = null;
                }
                if (hitPlayer != null)
                {
                    // Teammates are protected only when friendly fire is off and the shooter has a
                    // team. Spawn protection and god mode also block damage, but a protected
                    // player can still be passed through.
                    bool allySafe = !room.FriendlyFire && !string.IsNullOrEmpty(shooter.Team) && string.Equals(shooter.Team, hitPlayer.Team, StringComparison.OrdinalIgnoreCase);
                    bool spawnSafe = Time.time < hitPlayer.SpawnProtectedUntil;
                    if (!allySafe && !spawnSafe && !hitPlayer.ServerDevGodMode)
                    {
                        bool headshot = IsServerHeadshotHit(hit, hitPlayer.ServerController);
                        // A headshot deals max(d+1, round(d*2.5)). Example: 40 gives 100, and 1
                        // gives 2 because RoundToInt(2.5) rounds to even.
                        int rawDealtDamage = headshot ? Mathf.Max(remainingDamage + 1, Mathf.RoundToInt(remainingDamage * 2.5f)) : remainingDamage;
                        int armorAbsorbed = 0;
                        int healthDamage = rawDealtDamage;
                        if (hitPlayer.ServerArmor > 0 && !shooter.ServerDevIgnoreWoodArmor)
                        {
                            // Armor is read as a fraction of 100. Health damage is scaled by
                            // 1-0.25*fraction, and armor loses 15% plus 15%*fraction of the raw
                            // damage. Example: raw 100 against 100 armor gives 75 health damage
                            // and 30 armor lost.
                            float armorAmount = Mathf.Clamp01(hitPlayer.ServerArmor / 100f);
                            healthDamage = Mathf.CeilToInt(rawDealtDamage * (1f - armorAmount * 0.25f));
                            armorAbsorbed = Mathf.CeilToInt(rawDealtDamage * (0.15f + armorAmount * 0.15f));
                        }
                        // The tallies count only damage up to the remaining health, while health
                        // itself floors at 0.
                        int actualDealtDamage = Mathf.Min(hitPlayer.ServerHealth, healthDamage);
                        hitPlayer.ServerArmor = Mathf.Max(0, hitPlayer.ServerArmor - armorAbsorbed);
                        hitPlayer.ServerHealth = Mathf.Max(0, hitPlayer.ServerHealth - healthDamage);
                        hitPlayer.LastDamageByPlayerId = shooter.Id;
                        hitPlayer.ServerLastVitalsAttackerId = shooter.Id;
                        hitPlayer.LastDamageWeaponId = weaponId;
                        hitPlayer.LastDamageWeaponName = string.IsNullOrWhiteSpace(weaponAsset.WeaponName) ? "Weapon" : weaponAsset.WeaponName;
                        hitPlayer.LastDamageHeadshot = headshot;
                        hitPlayer.LastDamageWallbang = penetration > 0;
                        hitPlayer.ServerDamageReceived = Mathf.Min(10000, hitPlayer.ServerDamageReceived + actualDealtDamage);
                        AddServerDamage(hitPlayer.ServerDamageReceivedFromPlayers, shooter.Id, actualDealtDamage);
                        AddServerDamage(shooter.ServerDamageDealtToPlayers, hitPlayer.Id, actualDealtDamage);
                        // Checking IsAlive makes the kill handling run once. IsAlive is cleared
                        // right away, so a second pellet on the same victim cannot count a second
                        // death.
                        bool victimKilled = hitPlayer.ServerHealth <= 0 && hitPlayer.IsAlive;
                        int assistAwardedPlayerId = 0;
                        if (victimKilled)
                        {
                            hitPlayer.IsAlive = false;
                            CancelServerPlayerReload(hitPlayer);
                            DropBombForPlayer(room, hitPlayer);
                            // Respawn is scheduled 3 s ahead in scaled time.
                            hitPlayer.ServerRespawnAt = Time.time + 3f;
                            hitPlayer.ServerDeaths++;
                            Debug.Log("[UnityRoomServer] Player died to player fire: victim=" + hitPlayer.Id + ", attacker=" + shooter.Id + ", headshot=" + headshot + ", wallbang=" + (penetration > 0) + ", respawnAt=" + hitPlayer.ServerRespawnAt.ToString("F2") + ".");
                            RegisterServerKill(room, shooter.Id, weaponId, hitPlayer.LastDamageWeaponName);
                            assistAwardedPlayerId = AwardServerAssist(room, hitPlayer, shooter.Id);
                            hitPlayer.ServerLastAssistId = assistAwardedPlayerId;
                            hitPlayer.Properties["deaths"] = hitPlayer.ServerDeaths;
                            BroadcastPlayerScore(room, hitPlayer.Id, hitPlayer.ServerKills, hitPlayer.ServerDeaths);
                            BroadcastServerTeamScore(room);
                        }
                        BroadcastAuthoritativePlayerDamage(
                            room,
                            hitPlayer,
                            shooter.Id,
                            weaponId,
                            hitPlayer.LastDamageWeaponName,
                            victimKilled,
                            headshot,
                            penetration > 0,
                            GetServerDamage(hitPlayer.ServerDamageReceivedFromPlayers, shooter.Id),
                            GetServerDamage(shooter.ServerDamageDealtToPlayers, hitPlayer.Id),
                            assistAwardedPlayerId);
                        BroadcastServerBulletImpact(room, shooter, 3, hit.point, hit.normal, knifeAttack);
                    }
                    // A knife stops at its first actor, and any shot stops after 8 actor
                    // pass-throughs or when no exit point is found. Otherwise the trace continues
                    // past the exit.
                    if (knifeAttack || ++playerPenetrationSteps >= 8 || !TryGetServerActorExitPoint(hitPlayer.ServerActor.transform, hit, rayOrigin, shotDirection, attackRange, out Vector3 playerExitPoint))
                    {
                        break;
                    }

                    float playerCrossingDistance = Vector3.Distance(rayOrigin, playerExitPoint) + 0.02f;
                    attackRange -= playerCrossingDistance;
                    rayOrigin = playerExitPoint + shotDirection * 0.02f;
                    // Damage halves, with a floor of 1, after crossing a non-ally. Crossing an
                    // ally keeps it unchanged; a spawn-protected enemy still halves it.
                    if (!allySafe)
                    {
                        remainingDamage = Mathf.Max(1, remainingDamage / 2);
                    }
                    continue;
                }
                ServerBot hitBot = FindServerBotHit(room, hit.collider);
                if (hitBot != null)
                {
                    // Bot teams are compared case-insensitively whatever room.FriendlyFire says,
                    // so bots on the shooter's team never take damage here.
                    bool allySafe = string.Equals(hitBot.Team, shooter.Team, StringComparison.OrdinalIgnoreCase);
                    bool spawnSafe = Time.time < hitBot.SpawnProtectedUntil;
                    if (!allySafe && !spawnSafe)
                    {
                        // Headshots are judged against the hit capsule, or else against the first
                        // capsule found under the bot's root.
                        Collider botCollider = hit.collider is CapsuleCollider botCapsule
                            ? botCapsule
                            : hitBot.Root.GetComponentInChildren<CapsuleCollider>();
                        bool headshot = IsServerHeadshotHit(hit, botCollider);
                        int dealtDamage = headshot ? Mathf.Max(remainingDamage + 1, Mathf.RoundToInt(remainingDamage * 2.5f)) : remainingDamage;
                        int actualDealtDamage = Mathf.Min(hitBot.Health, dealtDamage);
                        hitBot.Health = Mathf.Max(0, hitBot.Health - dealtDamage);
                        AddServerDamage(hitBot.ServerDamageByPlayers, shooter.Id, actualDealtDamage);
                        Debug.Log("[UnityRoomServer] Player shot hit server bot '" + hitBot.Nickname + "': shooter=" + shooter.Id + ", weapon=" + weaponId + ", damage=" + dealtDamage + ", headshot=" + headshot + ", hp=" + hitBot.Health + ".");
                        Broadcast(room, new JObject
                        {
                            ["type"] = "gn_server_bot_health",
                            ["viewId"] = hitBot.ViewId,
                            ["health"] = hitBot.Health,
                            ["attackerId"] = shooter.Id,
                            ["damage"] = dealtDamage,
                            ["headshot"] = headshot,
                            ["wallbang"] = penetration > 0,
                        });
                        BroadcastServerBulletImpact(room, shooter, 3, hit.point, hit.normal, knifeAttack);
                        if (hitBot.Health == 0)
                        {
                            KillServerBot(
                                room,
                                hitBot,
                                shooter.Id,
                                weaponId,
                                string.IsNullOrWhiteSpace(weaponAsset.WeaponName) ? "Weapon" : weaponAsset.WeaponName,
                                headshot,
                                penetration > 0);
                        }
                    }
                    if (knifeAttack || ++playerPenetrationSteps >= 8 || !TryGetServerActorExitPoint(hitBot.Root.transform, hit, rayOrigin, shotDirection, attackRange, out Vector3 actorExitPoint))
                    {
                        break;
                    }

                    float actorCrossingDistance = Vector3.Distance(rayOrigin, actorExitPoint) + 0.02f;
                    attackRange -= actorCrossingDistance;
                    rayOrigin = actorExitPoint + shotDirection * 0.02f;
                    if (!allySafe)
                    {
                        remainingDamage = Mathf.Max(1, remainingDamage / 2);
                    }
                    continue;
                }

                // A negative impact class means the surface gets no decal broadcast.
                int impactClass = ResolveServerBulletImpactIndex(hit.collider);
                if (impactClass >= 0)
                {
                    BroadcastServerBulletImpact(room, shooter, impactClass, hit.point, hit.normal, knifeAttack);
                }

                // Dev shoot-through-walls passes any surface while penetration is below
                // FragmentHeaderSize. The range drops by the hit distance plus 0.08 m and the
                // origin restarts 0.08 m past the hit point. Damage halves unless wood armor is
                // ignored.
                if (!knifeAttack && shooter.ServerDevShootThroughWalls && penetration < FragmentHeaderSize)
                {
                    float passThroughDistance = Mathf.Max(0.08f, hit.distance + 0.08f);
                    attackRange -= passThroughDistance;
                    rayOrigin = hit.point + shotDirection * 0.08f;
                    if (!shooter.ServerDevIgnoreWoodArmor)
                    {
                        remainingDamage = Mathf.Max(1, remainingDamage / 2);
                    }
                    penetration++;
                    continue;
                }

                // Without the dev option, only impact class 1 is penetrated, by non-knife shots,
                // through at most two surfaces, and only when an exit point is found. Anything
                // else stops the trace; the log for surfaces without a decal is throttled.
                if (!(!knifeAttack && impactClass == 1 && penetration < 2
                    && TryGetServerBulletExitPoint(hit, rayOrigin, shotDirection, attackRange, out Vector3 exitPoint)))
                {
                    if (impactClass < 0 && Time.unscaledTime >= shooter.NextFireDiagnosticAt)
                    {
                        shooter.NextFireDiagnosticAt = Time.unscaledTime + 1f;
                        Debug.Log("[UnityRoomServer] Player shot blocked without decal: shooter=" + shooter.Id + ", collider=" + hit.collider.name + ", tag=" + hit.collider.tag + ".");
                    }
                    break;
                }

                // The exit decal's normal faces back toward the shooter. Damage halves at each
                // surface, with a floor of 1. Example: 40 becomes 20 after one surface and 10
                // after two.
                BroadcastServerBulletImpact(room, shooter, impactClass, exitPoint, -shotDirection, false);
                float crossingDistance = Vector3.Distance(rayOrigin, exitPoint) + 0.02f;
                attackRange -= crossingDistance;
                rayOrigin = exitPoint + shotDirection * 0.02f;
                remainingDamage = Mathf.Max(1, remainingDamage / 2);
                penetration++;
            }
        }

        /// <summary>
        /// Maps a collider to a living player other than the shooter whose actor is that transform
        /// or one of its ancestors. The first match in dictionary order is returned.
        /// </summary>
        private static Player FindServerPlayerHit(Room room, Player shooter, Collider collider)
        {
            if (room == null || collider == null)
            {
                return null;
            }

            foreach (Player player in room.Players.Values)
            {
                if (player == shooter || !player.IsAlive || player.ServerActor == null)
                {
                    continue;
                }

                Transform actor = player.ServerActor.transform;
                if (collider.transform == actor || collider.transform.IsChildOf(actor))
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>
        /// Steps the origin back along the shot in 0.05 m steps, up to 1.5 m, until it is outside
        /// every collider not belonging to the shooter. If no step clears, the original origin is
        /// returned with a retreat of 0.
        /// </summary>
        private static Vector3 ResolveServerShotOrigin(
            Vector3 origin,
            Vector3 direction,
            Transform shooterTransform,
            out float retreatDistance)
        {
            retreatDistance = 0f;
            if (!IsServerShotOriginInsideCollider(origin, shooterTransform))
            {
                return origin;
            }

            const float retreatStep = 0.05f;
            const float maxRetreat = 1.5f;
            for (float distance = retreatStep; distance <= maxRetreat; distance += retreatStep)
            {
                Vector3 candidate = origin - direction * distance;
                if (!IsServerShotOriginInsideCollider(candidate, shooterTransform))
                {
                    retreatDistance = distance;
                    return candidate;
                }
            }

            return origin;
        }

        /// <summary>
        /// Probes with a 0.01 m sphere, then treats a collider as containing the point when
        /// ClosestPoint lands within 0.01 m of it. That includes points inside or on the surface.
        /// Results go to the shared static buffer, so overlaps beyond its length are not seen.
        /// </summary>
        private static bool IsServerShotOriginInsideCollider(Vector3 position, Transform shooterTransform)
        {
            int count = Physics.OverlapSphereNonAlloc(
                position,
                0.01f,
                _serverShotOriginOverlaps,
                ~0,
                QueryTriggerInteraction.Ignore);

            for (int i = 0; i < count; i++)
            {
                Collider collider = _serverShotOriginOverlaps[i];
                if (collider == null || !collider.enabled)
                {
                    continue;
                }

                Transform colliderTransform = collider.transform;
                if (colliderTransform == shooterTransform || colliderTransform.IsChildOf(shooterTransform))
                {
                    continue;
                }

                if ((collider.ClosestPoint(position) - position).sqrMagnitude <= 0.0001f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Ignores a null map, player id 0 and damage of zero or less. Each stored total is capped
        /// at 10000.
        /// </summary>
        private static void AddServerDamage(Dictionary<int, int> damageByPlayer, int playerId, int damage)
        {
            if (damageByPlayer == null || playerId == 0 || damage <= 0)
            {
                return;
            }

            damageByPlayer[playerId] = Mathf.Min(10000, GetServerDamage(damageByPlayer, playerId) + damage);
        }

        private static int GetServerDamage(Dictionary<int, int> damageByPlayer, int playerId)
            => damageByPlayer != null && damageByPlayer.TryGetValue(playerId, out int damage) ? damage : 0;

        /// <summary>
        /// Increments the vitals sequence. If the increment overflows to a negative value, the
        /// sequence restarts at 1, so it stays positive after every call.
        /// </summary>
        private static void AdvanceServerVitalsSequence(Player player)
        {
            if (player == null)
            {
                return;
            }

            player.ServerVitalsSequence++;
            if (player.ServerVitalsSequence <= 0)
            {
                player.ServerVitalsSequence = 1;
            }
        }
    }
}
