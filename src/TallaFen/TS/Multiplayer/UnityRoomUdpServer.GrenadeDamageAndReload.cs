/*
 * Resolves grenade detonations, reload requests and ammo snapshots for a room's players and bots.
 * A detonation takes its position from the grenade's physics body, or its root transform if there
 * is no body. HE grenades then damage players and bots within 6 units whose closest point has
 * clear line of sight, and flashbangs blind bots. Every detonation is broadcast before the grenade
 * object is destroyed. Player hits update health, armor, damage tallies and last-damage fields; a
 * kill also runs the death, score and assist steps, and each hit ends with a vitals RPC that
 * carries a bumped sequence number.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;

namespace TallaFen.TS.Multiplayer
{
    public sealed partial class UnityRoomUdpServer : MonoBehaviour
    {
        private void DetonateServerGrenade(Room room, ServerGrenade grenade)
        {
            // The physics body is preferred because it holds the simulated position; the root
            // transform is the fallback when no body exists.
            Vector3 position = grenade.Body != null ? grenade.Body.position : grenade.Root.transform.position;
            // Kinds other than HE and flash, such as smoke, apply no effect here but are still
            // broadcast below.
            if (grenade.Kind == GrenadeKind.HE)
                ApplyServerGrenadeDamage(room, grenade, position);
            else if (grenade.Kind == GrenadeKind.Flash)
                ApplyServerFlashToBots(room, position);

            // This broadcast goes out for every kind, after the damage or blind effects have been
            // applied.
            Broadcast(room, new JObject
            {
                ["type"] = "gn_grenade_detonate",
                ["kind"] = (int)grenade.Kind,
                ["px"] = position.x,
                ["py"] = position.y,
                ["pz"] = position.z,
                ["throwerPhotonId"] = grenade.ThrowerId,
                ["weaponId"] = grenade.WeaponId,
                ["syncId"] = grenade.Id,
                ["serverAuthority"] = true
            });
            // Destroyed after the broadcast so that the message uses the position read above.
            if (grenade.Root != null) UnityEngine.Object.Destroy(grenade.Root);
            Debug.Log($"[UnityRoomServer] Authoritative grenade detonated: id={grenade.Id}, kind={grenade.Kind}, position={position}.");
        }

        /// <summary>
        /// Only bots are blinded here; players receive nothing from this method.
        /// </summary>
        private void ApplyServerFlashToBots(Room room, Vector3 explosionPosition)
        {
            foreach (ServerBot bot in room.Bots.Values)
            {
                // Dead bots and bots waiting to respawn (RespawnAt above zero) are skipped.
                if (bot.Root == null || bot.Health <= 0 || bot.RespawnAt > 0f)
                    continue;

                // Eye height depends on stance: 1 unit above the root when crouching, 1.55 when
                // standing.
                Vector3 eye = bot.Root.transform.position + Vector3.up * (bot.Crouching ? 1f : 1.55f);
                Vector3 toFlash = explosionPosition - eye;
                float distance = toFlash.magnitude;
                // Flashes closer than 0.05 are skipped, which also keeps the division below from
                // using a near-zero length; flashes beyond 24 units have no effect.
                if (distance < 0.05f || distance > 24f)
                    continue;

                Vector3 direction = toFlash / distance;
                float angle = Vector3.Angle(bot.Root.transform.forward, direction);
                // A bot is blinded only when the flash is within 130 degrees of its facing and no
                // geometry lies between its eye and the explosion.
                if (angle > 130f || !HasServerGrenadeLineOfSight(eye, explosionPosition))
                    continue;

                float distanceFactor = Mathf.Clamp01(1f - distance / 24f);
                float angleFactor = Mathf.Clamp01(1f - angle / 130f);
                // At distance 12 and angle 65, both factors are 0.5, and Lerp(0.35, 1, 0.5) gives
                // 0.675. The product is 0.3375, so the duration is 1.8 + 3.7 × 0.3375 ≈ 3.05 s,
                // within the 1.8 to 5.5 s range.
                float duration = Mathf.Lerp(1.8f, 5.5f, distanceFactor * Mathf.Lerp(0.35f, 1f, angleFactor));
                // Max keeps a longer blind that is already running from being shortened by a
                // weaker flash.
                bot.BlindUntil = Mathf.Max(bot.BlindUntil, Time.time + duration);
                // Clearing the targets and the aim-ready time makes the bot drop what it was
                // tracking.
                bot.TargetId = 0;
                bot.FireTargetId = 0;
                bot.AimReadyAt = 0f;
                Debug.Log($"[UnityRoomServer] Server bot '{bot.Nickname}' blinded for {duration:F1}s by flash at distance {distance:F1}.");
            }
        }

        private void ApplyServerGrenadeDamage(Room room, ServerGrenade grenade, Vector3 origin)
        {
            // The name falls back to the kind plus " grenade" when the weapon id is out of range
            // or its entry is null.
            Weapon[] weapons = GameManager.instance.AllGameWeapons;
            string weaponName = grenade.Kind + " grenade";
            if (weapons != null && grenade.WeaponId >= 0 && grenade.WeaponId < weapons.Length && weapons[grenade.WeaponId] != null)
                weaponName = weapons[grenade.WeaponId].WeaponName;

            // If the thrower is not found, the team is null, and only players whose team is also
            // null are skipped as teammates below.
            string throwerTeam = GetPlayerTeam(room, grenade.ThrowerId);
            int candidateCount = 0;
            int damagedCount = 0;
            int blockedCount = 0;

            foreach (Player player in room.Players.Values)
            {
                if (!player.IsAlive || player.ServerController == null || player.ServerHealth <= 0 || player.ServerDevGodMode)
                    continue;
                // The thrower's teammates are immune, but the thrower is not, so self-damage is
                // possible.
                if (player.Id != grenade.ThrowerId && player.Team == throwerTeam)
                    continue;
                if (Time.time < player.SpawnProtectedUntil)
                    continue;

                // The distance is measured to the nearest point on the player's collider, not to
                // its centre, so large colliders are reached sooner.
                Vector3 target = player.ServerController.ClosestPoint(origin);
                float distance = Vector3.Distance(origin, target);
                // Anyone beyond 6 units is not counted as a candidate; within range, a blocked
                // line of sight counts as blocked, not as damaged.
                if (distance > 6f)
                    continue;
                candidateCount++;
                if (!HasServerGrenadeLineOfSight(origin, target))
                {
                    blockedCount++;
                    continue;
                }

                int damage = GetServerGrenadeDamage(distance);
                int healthLoss = damage;
                int armorLoss = 0;
                // Armor reduces health loss by up to 25% and wears down in proportion to damage.
                // With 50 armor and 60 damage, the ratio is 0.5. Health loss is ceil(60 × 0.875) =
                // 53 and armor loss is ceil(60 × 0.225) = 14. At 100 armor, the figures are 45 and
                // 18.
                if (player.ServerArmor > 0)
                {
                    float armorRatio = Mathf.Clamp01(player.ServerArmor / 100f);
                    healthLoss = Mathf.CeilToInt(damage * (1f - armorRatio * 0.25f));
                    armorLoss = Mathf.CeilToInt(damage * (0.15f + armorRatio * 0.15f));
                }
                // Only the health actually removed is tallied. A player with 20 health who takes a
                // 53 loss records 20, not 53.
                int appliedHealth = Mathf.Min(player.ServerHealth, healthLoss);
                player.ServerHealth = Mathf.Max(0, player.ServerHealth - healthLoss);
                player.ServerArmor = Mathf.Max(0, player.ServerArmor - armorLoss);
                // The total damage received is capped at 10000.
                player.ServerDamageReceived = Mathf.Min(10000, player.ServerDamageReceived + appliedHealth);
                AddServerDamage(player.ServerDamageReceivedFromPlayers, grenade.ThrowerId, appliedHealth);
                // Self-damage records no attacking player (0), while the vitals attacker still
                // records the thrower.
                player.LastDamageByPlayerId = player.Id == grenade.ThrowerId ? 0 : grenade.ThrowerId;
                player.ServerLastVitalsAttackerId = grenade.ThrowerId;
                player.LastDamageWeaponId = grenade.WeaponId;
                player.LastDamageWeaponName = weaponName;
                player.LastDamageHeadshot = false;
                player.LastDamageWallbang = false;

                // IsAlive is always true at this point because of the loop's first check, so a
                // kill depends on health reaching zero.
                bool killed = player.ServerHealth <= 0 && player.IsAlive;
                int assistId = 0;
                if (killed)
                {
                    // The player is marked dead first, and any reload is cancelled before the bomb
                    // drop and the respawn timer, which is set 3 seconds out.
                    player.IsAlive = false;
                    CancelServerPlayerReload(player);
                    DropBombForPlayer(room, player);
                    player.ServerRespawnAt = Time.time + 3f;
                    player.ServerDeaths++;
                    // Suicides add a death but no kill and no assist, and the assist id stays 0.
                    if (player.Id != grenade.ThrowerId)
                    {
                        RegisterServerKill(room, grenade.ThrowerId, grenade.WeaponId, weaponName);
                        assistId = AwardServerAssist(room, player, grenade.ThrowerId);
                    }
                    player.ServerLastAssistId = assistId;
                    player.Properties["deaths"] = player.ServerDeaths;
                    BroadcastPlayerScore(room, player.Id, player.ServerKills, player.ServerDeaths);
                    BroadcastServerTeamScore(room);
                }
                // The killer damage passed is the thrower's running tally against this victim. The
                // damage dealt to the killer is always 0, and the headshot and wallbang flags are
                // false.
                BroadcastAuthoritativePlayerDamage(room, player, grenade.ThrowerId, grenade.WeaponId, weaponName, killed, false, false, GetServerDamage(player.ServerDamageReceivedFromPlayers, grenade.ThrowerId), 0, assistId);
                damagedCount++;
                Debug.Log($"[UnityRoomServer] HE grenade damage: grenade={grenade.Id}, victim={player.Id}, distance={distance:F2}, damage={appliedHealth}, health={player.ServerHealth}, killed={killed}.");
            }

            foreach (ServerBot bot in room.Bots.Values)
            {
                // Bots on the thrower's team are skipped, which also excludes a thrower that is
                // itself a bot.
                if (bot.Root == null || bot.Health <= 0 || bot.RespawnAt > 0f || bot.Team == throwerTeam)
                    continue;
                Collider botCollider = bot.Root.GetComponent<Collider>();
                // Without a collider, the bot's root position is used as the hit point.
                Vector3 target = botCollider != null ? botCollider.ClosestPoint(origin) : bot.Root.transform.position;
                float distance = Vector3.Distance(origin, target);
                if (distance > 6f)
                    continue;
                candidateCount++;
                if (!HasServerGrenadeLineOfSight(origin, target))
                {
                    blockedCount++;
                    continue;
                }
                // Bots take raw damage: there is no armor, no damage tally and no last-damage
                // bookkeeping.
                int damage = GetServerGrenadeDamage(distance);
                bot.Health = Mathf.Max(0, bot.Health - damage);
                Broadcast(room, new JObject
                {
                    ["type"] = "gn_server_bot_health",
                    ["viewId"] = bot.ViewId,
                    ["health"] = bot.Health,
                    ["attackerId"] = grenade.ThrowerId,
                    ["damage"] = damage,
                    ["headshot"] = false
                });
                damagedCount++;
                Debug.Log($"[UnityRoomServer] HE grenade damage: grenade={grenade.Id}, victim={bot.PlayerId}, distance={distance:F2}, damage={damage}, health={bot.Health}.");
                // The bot death is handled after its health broadcast, so clients see health 0
                // before the kill.
                if (bot.Health <= 0)
                    KillServerBot(room, bot, grenade.ThrowerId, grenade.WeaponId, weaponName, false, false);
            }
            Debug.Log($"[UnityRoomServer] HE grenade blast resolved: id={grenade.Id}, candidates={candidateCount}, damaged={damagedCount}, blocked={blockedCount}.");
        }

        /// <summary>
        /// Returns true when nothing on the remaining layers lies between the two points. Both the
        /// HE blast and the flash blinding use it.
        /// </summary>
        private static bool HasServerGrenadeLineOfSight(Vector3 origin, Vector3 target)
        {
            Vector3 delta = target - origin;
            float distance = delta.magnitude;
            // Points within 0.1 of each other count as visible without casting a ray.
            if (distance <= 0.1f)
                return true;

            // HE shrapnel must not pass through walls or defensive geometry. Players,
            // non-solid hitboxes and dead bodies are ignored so nearby teammates/enemies
            // do not act as invisible blockers.
            int mask = ~0;
            // NameToLayer returns -1 for a layer name the project does not define, so that name is
            // left in the mask instead of clearing a bogus bit.
            foreach (string ignoredLayerName in new[] { "Player", "PlayerHitbox", "DeadBody" })
            {
                int ignoredLayer = LayerMask.NameToLayer(ignoredLayerName);
                if (ignoredLayer >= 0)
                    mask &= ~(1 << ignoredLayer);
            }

            // The ray uses the shared static hit buffer and stops 0.08 short of the target, so a
            // surface at the target point itself does not count as a blocker. Trigger colliders
            // are ignored.
            int hitCount = Physics.RaycastNonAlloc(
                origin,
                delta / distance,
                _serverBotRaycastHits,
                Mathf.Max(0.01f, distance - 0.08f),
                mask,
                QueryTriggerInteraction.Ignore);
            // Any single hit means blocked; the hit count is not checked beyond being zero.
            return hitCount == 0;
        }

        /// <summary>
        /// Damage falls off in steps: 60 up to 1.4 units, 30 up to 2.3, and 15 up to 3.85. After
        /// that it falls linearly to 1 at 6. At 5 units, InverseLerp gives 1.15 / 2.15 ≈ 0.535, and
        /// Lerp(15, 1, 0.535) ≈ 7.51, which rounds to 8.
        /// </summary>
        private static int GetServerGrenadeDamage(float distance)
        {
            if (distance <= 1.4f) return 60;
            if (distance <= 2.3f) return 30;
            if (distance <= 3.85f) return 15;
            return Mathf.RoundToInt(Mathf.Lerp(15f, 1f, Mathf.InverseLerp(3.85f, 6f, distance)));
        }

        /// <summary>
        /// Players are searched before bots, so if a player and a bot share an id, the player's
        /// team is returned.
        /// </summary>
        private static string GetPlayerTeam(Room room, int playerId)
        {
            if (room == null) return null;
            foreach (Player player in room.Players.Values)
                if (player.Id == playerId) return player.Team;
            foreach (ServerBot bot in room.Bots.Values)
                if (bot.PlayerId == playerId) return bot.Team;
            return null;
        }

        /// <summary>
        /// Reloads are processed only in TDM bot rooms and only for living players. The method
        /// returns silently on any invalid input.
        /// </summary>
        private void HandleHumanReload(Room room, Player player, JObject message)
        {
            if (!IsTdmServerBotRoom(room) || !player.IsAlive)
                return;
            // A missing viewId gives null, and a null id never equals the player's view id, so the
            // request is dropped.
            int? viewId = message["viewId"]?.Value<int>();
            if (viewId != player.ServerMovementViewId)
                return;

            int weaponId = message["weaponId"]?.Value<int>() ?? -1;
            Weapon[] weapons = GameManager.instance != null ? GameManager.instance.AllGameWeapons : null;
            if (weapons == null || weaponId < 0 || weaponId >= weapons.Length || weapons[weaponId] == null)
                return;

            PlayerWeapon definition = weapons[weaponId].FirstPersonPrefab != null ? weapons[weaponId].FirstPersonPrefab.GetComponent<PlayerWeapon>() : null;
            // Without a weapon definition, the clip size defaults to 30, and it is never below 1.
            int clipSize = Mathf.Max(1, definition != null ? definition.ClipSize : 30);
            // A weapon with no clip entry yet is treated as full, so its first reload request is
            // ignored.
            int inClip = player.ServerAmmoInClip.TryGetValue(weaponId, out int currentInClip) ? currentInClip : clipSize;
            // A full clip or a reload already in progress rejects the request.
            if (inClip >= clipSize || player.ReloadUntil > Time.time)
                return;
            // Only bomb mode requires reserve ammo. The reserve entry is seeded from the
            // definition's Clips, floored at 0, before the check.
            if (IsBombMode(room))
            {
                if (!player.ServerAmmoReserve.TryGetValue(weaponId, out int reserve))
                {
                    reserve = Mathf.Max(0, definition != null ? definition.Clips : 0);
                    player.ServerAmmoReserve[weaponId] = reserve;
                }
                if (reserve <= 0 && !player.ServerDevInfiniteMagazines)
                    return;
            }

            // Instant reload uses 0.01 s. Otherwise the length comes from the weapon animator's
            // reload state, or 0 without a definition.
            float duration = player.ServerDevInstantReload ? 0.01f
                : definition != null ? AnimatorClipUtil.GetReloadStateLength(definition.WeaponAnimatorNew, definition.ReloadTrigger, 0)
                : 0f;
            // Any length under 0.01, including the 0 fallback, becomes 2 seconds. Exactly 0.01
            // from instant reload is kept.
            if (duration < 0.01f)
                duration = 2.0f;
            player.ReloadWeaponId = weaponId;
            player.ReloadUntil = Time.time + duration;
            player.NextAmmoSnapshotAt = 0f;
        }

        /// <summary>
        /// Called on death so that a reload in progress does not outlive the player.
        /// </summary>
        private static void CancelServerPlayerReload(Player player)
        {
            player.ReloadUntil = 0f;
            player.ReloadWeaponId = -1;
            player.NextAmmoSnapshotAt = 0f;
        }

        /// <summary>
        /// Entries are added in a fixed order: primary, pistol, knife, the three grenades,
        /// picked-up weapons, then optionally every weapon with a clip entry. The called method
        /// drops duplicates and ids below zero.
        /// </summary>
        private static JArray BuildServerPlayerAmmoSnapshot(Player player, bool includeAllKnownWeapons = false)
        {
            JArray ammo = new JArray();
            // A missing shop property reads as -1, and the called method skips that slot.
            int primary = player.Properties["shopPrimary"]?.Value<int>() ?? -1;
            int pistol = player.Properties["shopPistol"]?.Value<int>() ?? -1;
            AddServerPlayerWeaponAmmoSnapshot(player, ammo, primary);
            if (pistol != primary) AddServerPlayerWeaponAmmoSnapshot(player, ammo, pistol);
            AddServerPlayerWeaponAmmoSnapshot(player, ammo, player.Properties["shopKnife"]?.Value<int>() ?? -1);
            AddServerPlayerWeaponAmmoSnapshot(player, ammo, player.Properties["shopGrenadeHE"]?.Value<int>() ?? -1);
            AddServerPlayerWeaponAmmoSnapshot(player, ammo, player.Properties["shopGrenadeFlash"]?.Value<int>() ?? -1);
            AddServerPlayerWeaponAmmoSnapshot(player, ammo, player.Properties["shopGrenadeSmoke"]?.Value<int>() ?? -1);
            foreach (int weaponId in player.ServerPickedUpWeaponIds)
            {
                if (weaponId == primary || weaponId == pistol)
                    continue;
                AddServerPlayerWeaponAmmoSnapshot(player, ammo, weaponId);
            }
            if (includeAllKnownWeapons)
            {
                // The keys are copied first because the per-weapon call below can write to this
                // same dictionary while it is being enumerated.
                foreach (int weaponId in player.ServerAmmoInClip.Keys.ToArray())
                {
                    if (weaponId == primary || weaponId == pistol || player.ServerPickedUpWeaponIds.Contains(weaponId))
                        continue;
                    AddServerPlayerWeaponAmmoSnapshot(player, ammo, weaponId);
                }
            }
            return ammo;
        }

        /// <summary>
        /// Each added entry is an array of weapon id, ammo in clip, reserve, last shot sequence and
        /// skin id. Missing clip and reserve values are created and stored as a side effect.
        /// </summary>
        private static void AddServerPlayerWeaponAmmoSnapshot(Player player, JArray ammo, int weaponId)
        {
            if (weaponId < 0)
                return;
            // The duplicate check does a linear scan of the entries already added, comparing their
            // first element.
            foreach (JArray existing in ammo)
            {
                if (existing != null && existing.Count > 0 && existing[0].Value<int>() == weaponId)
                    return;
            }
            Weapon[] weapons = GameManager.instance != null ? GameManager.instance.AllGameWeapons : null;
            if (weapons == null || weaponId < 0 || weaponId >= weapons.Length || weapons[weaponId] == null)
                return;

            PlayerWeapon definition = weapons[weaponId].FirstPersonPrefab != null && weapons[weaponId].FirstPersonPrefab.GetComponent<PlayerWeapon>() != null
                ? weapons[weaponId].FirstPersonPrefab.GetComponent<PlayerWeapon>()
                : null;
            int clipSize = Mathf.Max(1, definition != null ? definition.ClipSize : 30);
            if (!player.ServerAmmoInClip.TryGetValue(weaponId, out int inClip))
            {
                inClip = clipSize;
                player.ServerAmmoInClip[weaponId] = inClip;
            }
            if (!player.ServerAmmoReserve.TryGetValue(weaponId, out int reserve))
            {
                reserve = Mathf.Max(0, definition != null ? definition.Clips : 0);
                player.ServerAmmoReserve[weaponId] = reserve;
            }
            // Infinite ammo refills the stored clip each time a snapshot is built, and infinite
            // magazines pin the reserve at 99.
            if (player.ServerDevInfiniteAmmo)
            {
                inClip = clipSize;
                player.ServerAmmoInClip[weaponId] = inClip;
            }
            if (player.ServerDevInfiniteMagazines)
            {
                reserve = 99;
                player.ServerAmmoReserve[weaponId] = reserve;
            }
            int weaponSequence = player.LastShotSequenceByWeapon.TryGetValue(weaponId, out int storedSequence) ? storedSequence : 0;
            int skinId = ResolveServerPlayerWeaponSkinId(player, weaponId);
            ammo.Add(new JArray(weaponId, inClip, reserve, weaponSequence, skinId));
        }

        /// <summary>
        /// The first shop slot that holds this weapon decides the skin. If the primary and pistol
        /// ids match, the primary's skin wins.
        /// </summary>
        private static int ResolveServerPlayerWeaponSkinId(Player player, int weaponId)
        {
            if (player == null || weaponId < 0) return -1;
            if (player.Properties["shopPrimary"]?.Value<int>() == weaponId)
                return player.Properties["shopPrimarySkin"]?.Value<int>() ?? -1;
            if (player.Properties["shopPistol"]?.Value<int>() == weaponId)
                return player.Properties["shopPistolSkin"]?.Value<int>() ?? -1;
            if (player.Properties["shopKnife"]?.Value<int>() == weaponId)
                return player.Properties["shopKnifeSkin"]?.Value<int>() ?? -1;
            if (player.Properties["shopGrenadeHE"]?.Value<int>() == weaponId)
                return player.Properties["shopGrenadeHESkin"]?.Value<int>() ?? -1;
            if (player.Properties["shopGrenadeFlash"]?.Value<int>() == weaponId)
                return player.Properties["shopGrenadeFlashSkin"]?.Value<int>() ?? -1;
            if (player.Properties["shopGrenadeSmoke"]?.Value<int>() == weaponId)
                return player.Properties["shopGrenadeSmokeSkin"]?.Value<int>() ?? -1;
            return -1;
        }

        private void BroadcastAuthoritativePlayerDamage(Room room, Player victim, int attackerId, int weaponId, string weaponName, bool died, bool headshot = false, bool wallbang = false, int damageDealtByKiller = 0, int damageDealtToKiller = 0, int assistId = 0)
        {
            // A victim without a movement view id gets no vitals message.
            if (victim.ServerMovementViewId <= 0)
                return;

            // The sequence is advanced before the message is built, so the new value travels as
            // the last parameter.
            AdvanceServerVitalsSequence(victim);
            Broadcast(room, new JObject
            {
                ["type"] = "gn_rpc",
                ["viewId"] = victim.ServerMovementViewId,
                ["method"] = "SyncServerPlayerVitalsRpc",
                ["target"] = "All",
                ["buffered"] = false,
                ["senderId"] = 0,
                ["params"] = new JArray
                {
                    MultiplayerStream.SerializeValue(victim.ServerHealth),
                    MultiplayerStream.SerializeValue(victim.ServerArmor),
                    MultiplayerStream.SerializeValue(died),
                    MultiplayerStream.SerializeValue(attackerId),
                    MultiplayerStream.SerializeValue(weaponId),
                    MultiplayerStream.SerializeValue(weaponName),
                    MultiplayerStream.SerializeValue(headshot),
                    MultiplayerStream.SerializeValue(wallbang),
                    MultiplayerStream.SerializeValue(damageDealtByKiller),
                    MultiplayerStream.SerializeValue(damageDealtToKiller),
                    MultiplayerStream.SerializeValue(assistId),
                    MultiplayerStream.SerializeValue(GetServerPlayerNickname(room, assistId)),
                    MultiplayerStream.SerializeValue(victim.ServerVitalsSequence)
                }
            });
        }

        /// <summary>
        /// Returns true for any ApplyPlayerDamageEx or SyncServerPlayerVitalsRpc message. An
        /// ApplyPlayerDamage message returns false only when it is a death broadcast whose attacker
        /// is the sender; all other methods return false.
        /// </summary>
        private static bool IsUntrustedPlayerDamageRpc(Player sender, JObject message)
        {
            string method = message["method"]?.Value<string>();
            if (method == "ApplyPlayerDamageEx" || method == "SyncServerPlayerVitalsRpc")
                return true;
            if (method != "ApplyPlayerDamage")
                return false;

            JArray parameters = message["params"] as JArray;
            // Parameters are read from their serialized "v" field: index 4 holds the death flag
            // and index 2 the attacker id. Absent values count as not dead and as attacker 0.
            bool deathBroadcast = parameters != null && parameters.Count > 4 && parameters[4]?["v"]?.Value<bool>() == true;
            int attackerId = parameters != null && parameters.Count > 2 ? parameters[2]?["v"]?.Value<int>() ?? 0 : 0;
            return !deathBroadcast || attackerId != sender.Id;
        }
    }
}
