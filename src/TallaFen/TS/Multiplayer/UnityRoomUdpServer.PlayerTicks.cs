/*
 * Runs the server-side simulation each frame for players in rooms where IsTdmServerBotRoom is
 * true, and drives the TDM match clock. TickServerPlayers completes respawn timers, clears stale
 * or frozen input, moves each player's CharacterController with friction, acceleration, jumping,
 * gravity and a landing slowdown, and finishes reloads. It then hands the result to
 * BroadcastServerPlayerState, throttled per player. TickTdmMatchTimers starts a room's timer once
 * a player is alive and placed, sends a tick each second and sends game over once. An ammo reset
 * sets a pending flag that makes the next three state broadcasts, spaced at least 0.25 s apart,
 * carry a reset ammo snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;

namespace TallaFen.TS.Multiplayer
{
    public sealed partial class UnityRoomUdpServer : MonoBehaviour
    {
        /// <summary>
        /// Handles one frame for every simulated player. Respawn comes first, then input cleanup,
        /// capsule height, horizontal velocity, vertical velocity, the collision move, landing
        /// detection, reload completion and finally the throttled broadcast, so each broadcast
        /// reflects the position after this frame's move.
        /// </summary>
        private void TickServerPlayers()
        {
            // A frame hitch is simulated as at most 50 ms, so a 0.2 s stall moves players as if
            // only 0.05 s had passed. A zero delta, such as a paused game, skips the whole tick.
            float deltaTime = Mathf.Clamp(Time.deltaTime, 0f, 0.05f);
            if (deltaTime <= 0f) return;

            foreach (Room room in _rooms.Values)
            {
                if (!IsTdmServerBotRoom(room)) continue;

                foreach (Player player in room.Players.Values)
                {
                    // Respawn fires only for a dead player whose respawn was requested and whose
                    // ServerRespawnAt has been reached on scaled Time.time.
                    if (!player.IsAlive && player.ServerRespawnRequested && Time.time >= player.ServerRespawnAt)
                    {
                        player.IsAlive = true;
                        player.ServerRespawnRequested = false;
                        player.ServerHealth = 100;
                        player.ServerArmor = 100;
                        // Refills clips and reserves and cancels any reload. It also queues the
                        // three reset ammo snapshots sent by later broadcasts.
                        ResetServerPlayerAmmo(player);
                        player.ServerVelocity = Vector3.zero;
                        player.ServerAirborne = false;
                        player.ServerJumpInitiated = false;
                        player.ServerLandingSlowUntil = 0f;
                        player.ServerLandingImpactPending = false;
                        player.ServerDamageReceived = 0;
                        player.ServerDamageReceivedFromPlayers.Clear();
                        player.ServerDamageDealtToPlayers.Clear();
                        player.ServerLastVitalsAttackerId = 0;
                        player.LastDamageByPlayerId = 0;
                        player.LastDamageWeaponId = -1;
                        player.LastDamageWeaponName = null;
                        player.LastDamageHeadshot = false;
                        player.LastDamageWallbang = false;
                        player.ServerLastAssistId = 0;
                        // The state broadcast sends ServerVitalsSequence as vitalsSeq, so it goes
                        // out alongside the restored 100 health and armor.
                        AdvanceServerVitalsSequence(player);
                        player.LastShotSequence = 0;
                        player.LastShotSequenceByWeapon.Clear();
                        player.NextFireAtByWeapon.Clear();
                        player.AcceptedShotPellets.Clear();
                        player.UsedGrenadeWeapons.Clear();
                        // Removes this player's id from every opponent's dealt-damage map, so
                        // damage done to the previous life is no longer counted against this
                        // player.
                        foreach (Player opponent in room.Players.Values)
                            opponent.ServerDamageDealtToPlayers.Remove(player.Id);
                        // Spawn protection lasts three seconds of scaled time from the moment the
                        // timer completes.
                        player.SpawnProtectedUntil = Time.time + 3f;
                        // While this flag is set, the movement loop below zeroes the player's
                        // input and skips simulation and broadcasting for them.
                        player.AwaitingRespawnPosition = true;
                        player.LastDamageByPlayerId = 0;
                        player.LastDamageWeaponId = -1;
                        player.LastDamageWeaponName = null;
                        Debug.Log("[UnityRoomServer] Respawn timer completed: player=" + player.Id + "; awaiting authoritative spawn placement.");
                        // Server placement is tried only when an actor and controller exist. If
                        // PlaceServerPlayerAtSpawn returns false, the player stays in the waiting
                        // state.
                        if (player.ServerActor != null && player.ServerController != null && !PlaceServerPlayerAtSpawn(room, player))
                        {
                            // Wait for the client to publish its own placement.
                            player.AwaitingRespawnPosition = true;
                            Debug.LogWarning("[UnityRoomServer] Could not place player " + player.Id + " when respawn timer completed; waiting for a client position update.");
                        }
                    }
                    // Players without a server actor or controller get no movement, reload
                    // completion or state broadcast from this loop.
                    if (player.ServerActor == null || player.ServerController == null) continue;
                    if (player.AwaitingRespawnPosition)
                    {
                        // Clears every input, including LastInputJump, so no stale jump or crouch
                        // carries into the first simulated frame after placement.
                        player.InputX = 0f;
                        player.InputY = 0f;
                        player.InputJump = false;
                        player.LastInputJump = false;
                        player.InputCrouch = false;
                        player.InputSlowWalk = false;
                        continue;
                    }
                    // Dead players are still moved, so gravity and collisions still act on them,
                    // but with all input cleared. The jump branch below also checks IsAlive.
                    if (!player.IsAlive)
                    {
                        player.InputX = 0f;
                        player.InputY = 0f;
                        player.InputJump = false;
                        player.LastInputJump = false;
                        player.InputCrouch = false;
                        player.InputSlowWalk = false;
                    }
                    else if (Time.unscaledTime - player.InputUpdatedAt > 0.20f)
                    {
                        player.InputX = 0f;
                        player.InputY = 0f;
                        player.InputJump = false;
                    }
                    // In bomb mode during an admin freeze, after the round has ended, or in the
                    // "freeze" phase (compared case-insensitively), movement, any buffered jump
                    // and all velocity are zeroed. Yaw and gravity still apply afterwards.
                    if (IsBombMode(room) && (room.BmAdminFreeze || room.BmEnded || string.Equals(room.BmPhase, "freeze", StringComparison.OrdinalIgnoreCase)))
                    {
                        player.InputX = 0f;
                        player.InputY = 0f;
                        player.InputJump = false;
                        player.ServerJumpBufferedUntil = 0f;
                        player.ServerVelocity = Vector3.zero;
                    }
                    // Only yaw turns the actor. Pitch is used for noclip flight and broadcasting
                    // only.
                    player.ServerActor.transform.rotation = Quaternion.Euler(0f, player.InputYaw, 0f);
                    bool controllerGrounded = player.ServerController.isGrounded;
                    if (controllerGrounded) player.ServerLastGroundedAt = Time.time;
                    // Grace window: the player still counts as grounded for 0.12 s after the last
                    // contact unless a jump was started. Stepping off a ledge at t=10.00 still
                    // allows a ground jump at t=10.10 but not at t=10.13. A negative
                    // ServerLastGroundedAt means no contact has been recorded.
                    bool grounded = controllerGrounded || (!player.ServerJumpInitiated && player.ServerLastGroundedAt >= 0f && Time.time - player.ServerLastGroundedAt <= 0.12f);
                    Vector3 lastPosition = player.ServerActor.transform.position;

                    // Standing back up is blocked while CanExpandServerPlayerCapsule is false; the
                    // capsule then keeps its current height, but can still shrink.
                    float targetHeight = player.InputCrouch ? player.ServerCrouchedHeight : player.ServerStandingHeight;
                    if (targetHeight > player.ServerController.height && !CanExpandServerPlayerCapsule(player))
                        targetHeight = player.ServerController.height;
                    // Height changes at 5 units per second. At a 0.02 s delta that is 0.1 per
                    // tick.
                    float currentHeight = Mathf.MoveTowards(player.ServerController.height, targetHeight, 5f * deltaTime);
                    player.ServerController.height = currentHeight;
                    // Shifts the center down by half the height difference so the capsule's bottom
                    // stays fixed. With heights of 1.8 standing and 1.2 crouched, the center drops
                    // 0.3 and the bottom stays at center minus 0.9.
                    player.ServerController.center = player.ServerStandingCenter + Vector3.up * ((currentHeight - player.ServerStandingHeight) * 0.5f);

                    Vector3 wishDir;
                    // Noclip flight follows the full pitch and yaw, so looking up and pressing
                    // forward climbs. LastInputJump adds upward motion and crouch adds downward
                    // motion.
                    if (player.ServerDevNoclip)
                    {
                        Quaternion pitchYaw = Quaternion.Euler(player.InputPitch, player.InputYaw, 0f);
                        Vector3 lookForward = pitchYaw * Vector3.forward;
                        Vector3 flightInput = Quaternion.Euler(0f, player.InputYaw, 0f) * Vector3.right * player.InputX
                                              + lookForward * player.InputY
                                              + Vector3.up * (player.LastInputJump ? 1f : 0f)
                                              - Vector3.up * (player.InputCrouch ? 1f : 0f);
                        wishDir = flightInput;
                    }
                    else
                    {
                        // Walking uses input on the local horizontal plane. It is turned into a
                        // world direction only after normalizing.
                        wishDir = new Vector3(player.InputX, 0f, player.InputY);
                    }
                    // Normalizing makes any input above about 0.032 full length. Diagonal (1,1) is
                    // no faster than straight, and half-stick input moves at full speed.
                    if (wishDir.sqrMagnitude > 0.001f) wishDir.Normalize();
                    if (!player.ServerDevNoclip)
                        wishDir = player.ServerActor.transform.TransformDirection(wishDir);
                    // Crouching (2.25) takes priority over slow-walk (2.5); otherwise the speed is
                    // the 4.75 run speed.
                    float moveSpeed = player.ServerDevNoclip ? player.ServerDevNoclipSpeed : player.InputCrouch ? 2.25f : (player.InputSlowWalk ? 2.5f : 4.75f);
                    if (player.ServerDevSpeedBoost) moveSpeed *= player.ServerDevSpeedMultiplier;
                    // After a hard landing, speed ramps linearly from 50% back to 100% over 0.40
                    // s. At 0.2 s after landing, a running player gets 4.75 × 0.75 ≈ 3.56.
                    if (!player.ServerDevBhop && Time.time < player.ServerLandingSlowUntil)
                    {
                        float landingProgress = Mathf.Clamp01((Time.time - player.ServerLandingSlowStartedAt) / 0.40f);
                        moveSpeed *= Mathf.Lerp(0.5f, 1f, landingProgress);
                    }
                    Vector3 wishVelocity = wishDir * moveSpeed;
                    Vector3 horizontalVelocity = new Vector3(player.ServerVelocity.x, 0f, player.ServerVelocity.z);
                    // The previous horizontal speed sets the friction below and is the divisor
                    // when rescaling, hence the 0.001 guard.
                    float previousHorizontalSpeed = horizontalVelocity.magnitude;
                    if (player.ServerDevNoclip)
                    {
                        // Noclip has no inertia: horizontal velocity is replaced outright by the
                        // wish velocity.
                        horizontalVelocity = new Vector3(wishVelocity.x, 0f, wishVelocity.z);
                    }
                    else if (grounded && previousHorizontalSpeed > 0.001f)
                    {
                        // Ground friction with a minimum control speed.
                        float frictionFloor = Mathf.Max(previousHorizontalSpeed, 2f);
                        // Friction removes max(speed, 2) × 6 × dt per tick. At 4.75 with dt 0.02
                        // the drop is 0.57, leaving 4.18. At 1.0 the floor of 2 gives a drop of
                        // 0.24, leaving 0.76. Rescaling keeps the direction.
                        float newHorizontalSpeed = Mathf.Max(0f, previousHorizontalSpeed - frictionFloor * 6f * deltaTime);
                        horizontalVelocity *= newHorizontalSpeed / previousHorizontalSpeed;
                    }

                    if (!player.ServerDevNoclip && wishVelocity.sqrMagnitude > 0.001f)
                    {
                        if (grounded)
                        {
                            // Ground acceleration 10 reaches full run speed from rest in about
                            // five 0.02 s ticks, before friction.
                            AccelerateServerPlayer(ref horizontalVelocity, wishVelocity, 10f, deltaTime);
                        }
                        else
                        {
                            // CS 1.6-style air control: wish-speed is capped at 30 Hammer
                            // units (3 m/s), while acceleration still rotates preserved momentum.
                            Vector3 airWishVelocity = wishVelocity.normalized * Mathf.Min(wishVelocity.magnitude, 3f);
                            // Strafing input (nonzero InputX) gives strong air acceleration of 18;
                            // pure forward or back input gets 5.
                            float airAcceleration = Mathf.Abs(player.InputX) > 0.01f ? 18f : 5f;
                            AccelerateServerPlayer(ref horizontalVelocity, airWishVelocity, airAcceleration, deltaTime);
                        }
                    }
                    else if (!player.ServerDevNoclip && horizontalVelocity.sqrMagnitude < 0.04f)
                    {
                        // With no input, leftover horizontal speed below 0.2 m/s (squared 0.04)
                        // snaps to zero so the player doesn't creep.
                        horizontalVelocity = Vector3.zero;
                    }

                    if (grounded && !player.ServerDevNoclip)
                    {
                        // Grounded speed is capped at 1.15 × moveSpeed (5.4625 when running).
                        // Speed gained in the air is therefore trimmed on the first grounded tick.
                        // During a landing slowdown the cap is lower too.
                        float bunnyMaximum = moveSpeed * 1.15f;
                        if (horizontalVelocity.magnitude > bunnyMaximum)
                            horizontalVelocity = horizontalVelocity.normalized * bunnyMaximum;
                    }

                    // Only the horizontal parts are written here; the branches below set the
                    // vertical part.
                    player.ServerVelocity.x = horizontalVelocity.x;
                    player.ServerVelocity.z = horizontalVelocity.z;

                    if (player.ServerDevNoclip)
                    {
                        player.ServerVelocity.y = wishVelocity.y;
                        player.ServerAirborne = false;
                        player.ServerJumpInitiated = false;
                        player.ServerJumpBufferedUntil = 0f;
                    }
                    else if (player.ServerDevFly)
                    {
                        // Fly mode sets a fixed climb or descent speed, or zero. Horizontal motion
                        // still follows the walking rules and collisions.
                        player.ServerVelocity.y = player.LastInputJump ? player.ServerDevFlySpeed : (player.InputCrouch ? -player.ServerDevFlySpeed : 0f);
                        player.ServerAirborne = false;
                        player.ServerJumpInitiated = false;
                        player.ServerJumpBufferedUntil = 0f;
                    }
                    else if (grounded)
                    {
                        // Consumes a buffered jump while it is still valid. Start and peak heights
                        // come from the position before the move. At 6.2 m/s and gravity 16 the
                        // apex is about 6.2²/32 ≈ 1.2 m, reached after about 0.39 s.
                        if (player.ServerJumpBufferedUntil > Time.time && player.IsAlive)
                        {
                            player.ServerAirborne = true;
                            player.ServerJumpInitiated = true;
                            player.ServerAirborneStartY = lastPosition.y;
                            player.ServerAirbornePeakY = lastPosition.y;
                            player.ServerVelocity.y = 6.2f * (player.ServerDevSuperJump ? player.ServerDevJumpMultiplier : 1f);
                            player.ServerJumpBufferedUntil = 0f;
                        }
                        else if (player.ServerVelocity.y < 0f)
                        {
                            // A small constant downward push keeps the next Move in contact with
                            // the floor, so isGrounded stays true on flat ground and slopes.
                            player.ServerVelocity.y = -1f;
                        }
                    }
                    else
                    {
                        // Walking off an edge without jumping starts airborne tracking from the
                        // pre-move height, so fall distance can be measured at landing.
                        if (!player.ServerAirborne)
                        {
                            player.ServerAirborne = true;
                            player.ServerAirborneStartY = lastPosition.y;
                            player.ServerAirbornePeakY = lastPosition.y;
                        }
                        // Gravity is 16 m/s² unless low gravity substitutes ServerDevGravity.
                        player.ServerVelocity.y -= (player.ServerDevLowGravity ? player.ServerDevGravity : 16f) * deltaTime;
                    }

                    // Saved before Move and collision handling change it; the landing check uses
                    // it to tell a rising contact from a real landing.
                    float verticalVelocityBeforeMove = player.ServerVelocity.y;
                    CollisionFlags collision;
                    if (player.ServerDevNoclip)
                    {
                        // Noclip moves the transform directly, bypassing collision, and is treated
                        // as touching nothing.
                        player.ServerActor.transform.position += player.ServerVelocity * deltaTime;
                        collision = CollisionFlags.None;
                    }
                    else
                    {
                        collision = player.ServerController.Move(player.ServerVelocity * deltaTime);
                    }
                    // After a side hit, the velocity the controller actually achieved replaces the
                    // requested one. Momentum pushed into a wall is dropped and only the sliding
                    // part is kept.
                    if ((collision & CollisionFlags.Sides) != 0)
                    {
                        Vector3 actualHorizontalVelocity = player.ServerController.velocity;
                        player.ServerVelocity.x = actualHorizontalVelocity.x;
                        player.ServerVelocity.z = actualHorizontalVelocity.z;
                    }
                    // A floor hit resets falling speed to the same -1 hold used on the ground; a
                    // ceiling hit ends upward motion.
                    if ((collision & CollisionFlags.Below) != 0 && player.ServerVelocity.y < 0f) player.ServerVelocity.y = -1f;
                    if ((collision & CollisionFlags.Above) != 0 && player.ServerVelocity.y > 0f) player.ServerVelocity.y = 0f;

                    // Landing is checked after the move, with the same 0.12 s grace rule as before
                    // it.
                    bool landing = !player.ServerDevNoclip && player.ServerController.isGrounded;
                    // The peak keeps the highest post-move height seen while in the air, so fall
                    // distance is measured from the top of the arc.
                    if (!player.ServerDevNoclip && !landing) player.ServerAirbornePeakY = Mathf.Max(player.ServerAirbornePeakY, player.ServerActor.transform.position.y);
                    if (landing) player.ServerLastGroundedAt = Time.time;
                    else if (!player.ServerJumpInitiated && player.ServerLastGroundedAt >= 0f && Time.time - player.ServerLastGroundedAt <= 0.12f)
                        landing = true;
                    if (player.ServerAirborne && landing)
                    {
                        // CharacterController may report Below while a jump is still rising.
                        // Landing impact only belongs to a descending/settled floor contact.
                        if (!controllerGrounded || verticalVelocityBeforeMove <= 0f)
                        {
                            // Fall distance is peak minus current height. Any jump, or a drop of
                            // 0.5 m or more, triggers a 0.40 s slowdown, halves horizontal
                            // velocity and flags an impact for the next broadcast, unless bhop is
                            // on. Stepping off a 0.3 m ledge gives no penalty.
                            float landingDrop = player.ServerAirbornePeakY - player.ServerActor.transform.position.y;
                            if ((player.ServerJumpInitiated || landingDrop >= 0.5f) && !player.ServerDevBhop)
                            {
                                player.ServerLandingSlowStartedAt = Time.time;
                                player.ServerLandingSlowUntil = Time.time + 0.40f;
                                player.ServerLandingImpactPending = true;
                                player.ServerVelocity.x *= 0.5f;
                                player.ServerVelocity.z *= 0.5f;
                            }
                            // Airborne state ends on any accepted landing, penalized or not.
                            player.ServerAirborne = false;
                            player.ServerJumpInitiated = false;
                        }
                    }
                    else if (!player.ServerDevNoclip && controllerGrounded && !landing && !player.ServerAirborne)
                    {
                        // Grounded before the move but not after it, and not yet tracked as
                        // airborne: tracking starts from the pre-move height.
                        player.ServerAirborne = true;
                        player.ServerAirborneStartY = lastPosition.y;
                        player.ServerAirbornePeakY = lastPosition.y;
                    }
                    // Logs motor state at most once every 2 s of unscaled time per player.
                    if (Time.unscaledTime >= player.NextGroundDiagnosticAt)
                    {
                        player.NextGroundDiagnosticAt = Time.unscaledTime + 2f;
                        Debug.Log("[UnityRoomServer] Player motor state: player=" + player.Id + ", view=" + player.ServerMovementViewId + ", position=" + player.ServerActor.transform.position + ", grounded=" + player.ServerController.isGrounded + ", velocityY=" + player.ServerVelocity.y.ToString("F2") + ", alive=" + player.IsAlive + ".");
                    }

                    // A reload completes once scaled time reaches ReloadUntil. In bomb mode one
                    // reserve clip is spent if any remain; elsewhere the reserve is untouched. The
                    // clip is filled to the prefab's ClipSize, or to 30 when the prefab or
                    // PlayerWeapon is missing, and is at least 1. An out-of-range weapon id gets
                    // no refill, but the reload is still cleared.
                    if (player.ReloadUntil > 0f && Time.time >= player.ReloadUntil)
                    {
                        Weapon[] serverWeapons = GameManager.instance != null ? GameManager.instance.AllGameWeapons : null;
                        if (serverWeapons != null && player.ReloadWeaponId >= 0 && player.ReloadWeaponId < serverWeapons.Length)
                        {
                            int reserve;
                            if (IsBombMode(room) && player.ServerAmmoReserve.TryGetValue(player.ReloadWeaponId, out reserve) && reserve > 0)
                                player.ServerAmmoReserve[player.ReloadWeaponId] = reserve - 1;
                            int clipSize = serverWeapons[player.ReloadWeaponId]?.FirstPersonPrefab != null
                                           && serverWeapons[player.ReloadWeaponId].FirstPersonPrefab.GetComponent<PlayerWeapon>() != null
                                ? serverWeapons[player.ReloadWeaponId].FirstPersonPrefab.GetComponent<PlayerWeapon>().ClipSize
                                : 30;
                            player.ServerAmmoInClip[player.ReloadWeaponId] = Mathf.Max(1, clipSize);
                        }
                        player.ReloadUntil = 0f;
                        player.ReloadWeaponId = -1;
                        // A zero snapshot time forces the weapon ammo to be included in the next
                        // state broadcast.
                        player.NextAmmoSnapshotAt = 0f;
                    }

                    // Records the post-move position, stamped with unscaled time.
                    player.Position = player.ServerActor.transform.position;
                    player.PositionUpdatedAt = Time.unscaledTime;
                    // State goes out at most about every 0.033 s (about 30 per second). At lower
                    // frame rates a broadcast is sent every frame.
                    if (Time.unscaledTime >= player.NextStateAt)
                    {
                        BroadcastServerPlayerState(room, player);
                        player.NextStateAt = Time.unscaledTime + 0.033f;
                    }
                }
            }
        }

        /// <summary>
        /// Applies only to rooms that pass IsTdmServerBotRoom and whose "gm" property equals "TDM",
        /// compared case-insensitively.
        /// </summary>
        private void TickTdmMatchTimers()
        {
            foreach (Room room in _rooms.Values)
            {
                if (!IsTdmServerBotRoom(room) || !string.Equals(room.Properties["gm"]?.Value<string>(), "TDM", StringComparison.OrdinalIgnoreCase)) continue;

                if (!room.ServerTdmMatchStarted)
                {
                    // The match clock starts only once some player is alive, has a server actor
                    // and is no longer waiting for respawn placement.
                    bool playerIsInSerialArena = room.Players.Values.Any(player =>
                        player.IsAlive && player.ServerActor != null && !player.AwaitingRespawnPosition);
                    if (!playerIsInSerialArena) continue;

                    // The "tl" property is the limit in seconds; missing or negative values become
                    // 0. A zero limit leaves ServerTdmMatchEndsAt at 0, so no ticks or game over
                    // are ever sent.
                    int timeLimit = Mathf.Max(0, room.Properties["tl"]?.Value<int>() ?? 0);
                    room.ServerTdmMatchStarted = true;
                    room.ServerTdmGameOverSent = false;
                    room.ServerTdmMatchEndsAt = timeLimit > 0 ? Time.unscaledTime + timeLimit : 0f;
                    room.ServerTdmNextTimerAt = 0f;
                    // Announces the start with the configured time limit and the "sl" score limit,
                    // also clamped to at least 0.
                    Broadcast(room, new JObject {
                        ["type"] = "gn_game_started",
                        ["timeLeft"] = timeLimit,
                        ["scoreLimit"] = Mathf.Max(0, room.Properties["sl"]?.Value<int>() ?? 0)
                    }, null);
                    Debug.Log("[UnityRoomServer] Started TDM match timer: room=" + room.Name + ", timeLimit=" + timeLimit + "s.");
                }

                // ServerTdmNextTimerAt was reset to 0 at start, so the first tick goes out in the
                // same call that starts the match. Later ticks follow one second of unscaled time
                // apart.
                if (room.ServerTdmMatchEndsAt <= 0f || room.ServerTdmGameOverSent || Time.unscaledTime < room.ServerTdmNextTimerAt) continue;
                // The value is rounded up, so 12.3 s remaining reports 13. It reaches 0 only once
                // the deadline has passed.
                int timeLeft = GetServerTdmTimeLeft(room);
                room.ServerTdmNextTimerAt = Time.unscaledTime + 1f;
                Broadcast(room, new JObject { ["type"] = "gn_timer_tick", ["timeLeft"] = timeLeft }, null);

                if (timeLeft <= 0)
                {
                    room.ServerTdmGameOverSent = true;
                    Broadcast(room, new JObject { ["type"] = "gn_game_over", ["reason"] = "Time limit Reached!" }, null);
                    Debug.Log("[UnityRoomServer] TDM time limit reached: room=" + room.Name + ".");
                }
            }
        }

        /// <summary>
        /// Returns 0 for a null room or an unlimited match. Before the match starts it returns the
        /// configured limit, and afterwards the whole seconds remaining, rounded up.
        /// </summary>
        private static int GetServerTdmTimeLeft(Room room)
        {
            if (room == null) return 0;
            if (!room.ServerTdmMatchStarted) return Mathf.Max(0, room.Properties["tl"]?.Value<int>() ?? 0);
            if (room.ServerTdmMatchEndsAt <= 0f) return 0;
            return Mathf.Max(0, Mathf.CeilToInt(room.ServerTdmMatchEndsAt - Time.unscaledTime));
        }

        /// <summary>
        /// Adds speed only along the wish direction, up to wishSpeed measured in that direction,
        /// and by at most acceleration × dt × wishSpeed per call. From rest with wish 4.75,
        /// acceleration 10 and dt 0.02, it adds 0.95. Speed across the wish direction is ignored,
        /// so strafing in the air turns and can build momentum.
        /// </summary>
        private static void AccelerateServerPlayer(ref Vector3 velocity, Vector3 wishVelocity, float acceleration, float deltaTime)
        {
            float wishSpeed = wishVelocity.magnitude;
            if (wishSpeed <= 0.001f) return;
            Vector3 wishDirection = wishVelocity / wishSpeed;
            float currentSpeed = Vector3.Dot(velocity, wishDirection);
            float addSpeed = wishSpeed - currentSpeed;
            if (addSpeed <= 0f) return;
            float accelerationSpeed = Mathf.Min(acceleration * deltaTime * wishSpeed, addSpeed);
            velocity += accelerationSpeed * wishDirection;
        }

        /// <summary>
        /// Sends one authoritative state message for the player to each client that RoomClients
        /// yields for the room. stateSeq is incremented on every send, and ackSeq echoes the last
        /// input sequence. The grounded flag uses the same 0.12 s grace rule as the movement code.
        /// </summary>
        private void BroadcastServerPlayerState(Room room, Player player)
        {
            Vector3 position = player.ServerActor.transform.position;
            Quaternion rotation = player.ServerActor.transform.rotation;
            // A reset snapshot is due only while a reset is pending and its 0.25 s spacing has
            // elapsed.
            bool resetAmmoSnapshot = player.ServerAmmoResetPending && Time.unscaledTime >= player.NextAmmoResetSnapshotAt;
            JObject payload = new JObject {
                ["type"] = "gn_player_state",
                ["viewId"] = player.ServerMovementViewId,
                ["ownerId"] = player.Id,
                ["ackSeq"] = player.InputSequence,
                ["stateSeq"] = ++player.ServerStateSequence,
                ["pos"] = new JArray(position.x, position.y, position.z),
                ["rot"] = new JArray(rotation.x, rotation.y, rotation.z, rotation.w),
                ["velocity"] = new JArray(player.ServerVelocity.x, player.ServerVelocity.y, player.ServerVelocity.z),
                ["grounded"] = player.ServerController.isGrounded || (!player.ServerJumpInitiated && player.ServerLastGroundedAt >= 0f && Time.time - player.ServerLastGroundedAt <= 0.12f),
                ["crouching"] = player.InputCrouch,
                ["pitch"] = player.InputPitch,
                ["landingImpact"] = player.ServerLandingImpactPending,
                ["ammoReset"] = resetAmmoSnapshot,
                ["health"] = player.ServerHealth,
                ["armor"] = player.ServerArmor,
                ["alive"] = player.IsAlive,
                ["vitalsSeq"] = player.ServerVitalsSequence,
                ["attackerId"] = player.ServerLastVitalsAttackerId,
                ["weaponId"] = player.LastDamageWeaponId,
                ["weaponName"] = player.LastDamageWeaponName ?? "Weapon",
                ["headshot"] = player.LastDamageHeadshot,
                ["wallbang"] = player.LastDamageWallbang,
                ["assistId"] = player.ServerLastAssistId,
                ["assistNickname"] = GetServerPlayerNickname(room, player.ServerLastAssistId) ?? string.Empty,
                ["damageDealtByKiller"] = GetServerDamage(player.ServerDamageReceivedFromPlayers, player.ServerLastVitalsAttackerId),
                ["damageDealtToKiller"] = GetServerPlayerDamageDealtTo(room, player.ServerLastVitalsAttackerId, player.Id)
            };
            // Weapon ammo is included with every reset snapshot, and otherwise at most every 0.5
            // s.
            if (resetAmmoSnapshot || Time.unscaledTime >= player.NextAmmoSnapshotAt)
            {
                payload["weaponAmmo"] = BuildServerPlayerAmmoSnapshot(player, resetAmmoSnapshot);
                player.NextAmmoSnapshotAt = Time.unscaledTime + 0.5f;
            }
            foreach (Client client in RoomClients(room))
                SendJson(client, payload);
            // The landing impact is reported in a single message and then cleared.
            player.ServerLandingImpactPending = false;
            if (resetAmmoSnapshot)
            {
                // Starting from 3, this sends three reset snapshots at least 0.25 s apart; the
                // pending flag clears after the third.
                player.ServerAmmoResetSnapshotsRemaining--;
                player.NextAmmoResetSnapshotAt = Time.unscaledTime + 0.25f;
                player.ServerAmmoResetPending = player.ServerAmmoResetSnapshotsRemaining > 0;
            }
        }

        /// <summary>
        /// Resets every weapon already tracked in ServerAmmoInClip plus the shop primary and pistol
        /// read from player properties. A missing property gives -1, which the range check ignores.
        /// It also cancels any reload and queues the reset snapshots. Without GameManager weapons
        /// it returns early and changes nothing.
        /// </summary>
        private static void ResetServerPlayerAmmo(Player player)
        {
            Weapon[] weapons = GameManager.instance != null ? GameManager.instance.AllGameWeapons : null;
            if (weapons == null) return;
            int shopPrimary = player.Properties["shopPrimary"]?.Value<int>() ?? -1;
            int shopPistol = player.Properties["shopPistol"]?.Value<int>() ?? -1;
            // The keys are copied first because ResetServerWeaponAmmo writes into ServerAmmoInClip
            // while the loop runs.
            int[] trackedWeaponIds = player.ServerAmmoInClip.Keys.ToArray();
            foreach (int weaponId in trackedWeaponIds) ResetServerWeaponAmmo(player, weapons, weaponId);
            ResetServerWeaponAmmo(player, weapons, shopPrimary);
            if (shopPistol != shopPrimary) ResetServerWeaponAmmo(player, weapons, shopPistol);
            player.ReloadUntil = 0f;
            player.ReloadWeaponId = -1;
            player.NextAmmoSnapshotAt = 0f;
            player.ServerAmmoResetSnapshotsRemaining = 3;
            player.NextAmmoResetSnapshotAt = 0f;
            player.ServerAmmoResetPending = true;
        }

        /// <summary>
        /// Ignores out-of-range ids, null weapon entries and prefabs without a PlayerWeapon.
        /// Otherwise it sets the clip to ClipSize (at least 1) and the reserve to Clips (at least
        /// 0).
        /// </summary>
        private static void ResetServerWeaponAmmo(Player player, Weapon[] weapons, int weaponId)
        {
            if (weaponId < 0 || weaponId >= weapons.Length || weapons[weaponId] == null) return;
            PlayerWeapon firstPersonWeapon = weapons[weaponId].FirstPersonPrefab != null
                ? weapons[weaponId].FirstPersonPrefab.GetComponent<PlayerWeapon>()
                : null;
            if (firstPersonWeapon != null)
            {
                player.ServerAmmoInClip[weaponId] = Mathf.Max(1, firstPersonWeapon.ClipSize);
                player.ServerAmmoReserve[weaponId] = Mathf.Max(0, firstPersonWeapon.Clips);
            }
        }
    }
}
