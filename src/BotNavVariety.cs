/*
 * Gives bots repeatable variety, such as patrol start points, round plans, team strategies and
 * small offsets to their goals, all derived from integer seeds. A match seed is hashed from the
 * multiplayer room's name and its "seed" and "gm" custom properties, then cached until
 * ResetMatchSeed. BotSeed mixes that seed with the bot id, slot, current round and a per-purpose
 * constant, and SeededPick turns any seed into an index. The round comes from BombManager unless a
 * positive override is set. ApplyGoalOffset also samples the NavMesh with the agent type that
 * NavAgentTypeId resolves and caches.
 */
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using UnityEngine.AI;

/// <summary>Разные точки для бота при прогоне "до конца" и патруля.</summary>
public static class BotNavVariety
{
    private static int _matchSeed;
    private static bool _matchSeedReady;
    /// <summary>
    /// int.MinValue means the id is not resolved yet; after the first lookup the cached id is kept
    /// for the rest of the session.
    /// </summary>
    private static int _navAgentTypeId = int.MinValue;
    /// <summary>
    /// -1 means no override, so CurrentRound reads BombManager instead.
    /// </summary>
    private static int _serverRoundOverride = -1;

    /// <summary>
    /// Takes the agent type whose settings name equals "Humanoid", ignoring case. Otherwise it
    /// takes the first settings entry, or 0 when there are no settings at all.
    /// </summary>
    private static int NavAgentTypeId()
    {
        if (_navAgentTypeId != int.MinValue)
            return _navAgentTypeId;

        int count = NavMesh.GetSettingsCount();
        int fallback = count > 0 ? NavMesh.GetSettingsByIndex(0).agentTypeID : 0;
        for (int i = 0; i < count; i++)
        {
            int id = NavMesh.GetSettingsByIndex(i).agentTypeID;
            string name = NavMesh.GetSettingsNameFromID(id);
            if (!string.IsNullOrEmpty(name) &&
                string.Equals(name, "Humanoid", System.StringComparison.OrdinalIgnoreCase))
            {
                fallback = id;
                break;
            }
        }

        _navAgentTypeId = fallback;
        return _navAgentTypeId;
    }

    private static NavMeshQueryFilter NavFilterAllAreas()
    {
        NavMeshQueryFilter filter = new NavMeshQueryFilter();
        filter.agentTypeID = NavAgentTypeId();
        // ~0 sets every bit, so sampling accepts all NavMesh areas.
        filter.areaMask = ~0;
        return filter;
    }

    /// <summary>Сбросить "сид матча" (комнаты) — вызывать в конце/старте матча.</summary>
    public static void ResetMatchSeed()
    {
        // The next read of MatchSeed recomputes the seed from the current room.
        _matchSeedReady = false;
        _matchSeed = 0;
    }

    /// <summary>
    /// Computed lazily: if it is first read while not in a room, the room-less hash stays cached
    /// even after joining, until ResetMatchSeed runs.
    /// </summary>
    public static int MatchSeed
    {
        get
        {
            if (!_matchSeedReady)
            {
                _matchSeed = ComputeMatchSeed();
                _matchSeedReady = true;
            }
            return _matchSeed;
        }
    }

    private static int ComputeMatchSeed()
    {
        int h = 0x2F6E2B1;
        if (TallaFen.TS.Multiplayer.MultiplayerNetwork.inRoom &&
            TallaFen.TS.Multiplayer.MultiplayerNetwork.room != null)
        {
            var room = TallaFen.TS.Multiplayer.MultiplayerNetwork.room;
            h = Mix(h, room.Name);
            if (room.CustomProperties != null)
            {
                // A missing key skips mixing entirely, while a null value still multiplies h and
                // adds 0.
                if (room.CustomProperties.TryGetValue("seed", out object s))
                    h = Mix(h, s);
                if (room.CustomProperties.TryGetValue("gm", out object gm))
                    h = Mix(h, gm);
            }
        }
        // A zero hash is replaced by a fixed nonzero value.
        return h != 0 ? h : 1374550734;
    }

    private static int Mix(int h, object value)
    {
        return (h * 16777619) + (value != null ? value.GetHashCode() : 0);
    }

    public static int CurrentRound()
    {
        if (_serverRoundOverride > 0)
            return _serverRoundOverride;

        return BombManager.Instance != null ? BombManager.Instance.ServerRound : 0;
    }

    /// <summary>
    /// Zero or negative rounds clear the override rather than storing it.
    /// </summary>
    public static void SetServerRoundOverride(int round)
    {
        _serverRoundOverride = round > 0 ? round : -1;
    }

    public static void ClearServerRoundOverride()
    {
        _serverRoundOverride = -1;
    }

    /// <summary>
    /// Each caller passes its own extra constant, so different decisions for the same bot, slot and
    /// round use different seeds. Because the round is included, every pick changes from round to
    /// round.
    /// </summary>
    public static int BotSeed(int botPlayerId, int slot, int extra = 0)
    {
        int round = CurrentRound();
        return botPlayerId * 486187739
            + slot * 19583137
            + round * 15485863
            + MatchSeed
            + extra;
    }

    public static int RoundSalt(int round)
    {
        return MatchSeed * 1140071485 + round * 15485863 + 11;
    }

    /// <summary>
    /// Applies one xorshift step (13, 17, 5) and takes an unsigned remainder, so any seed, negative
    /// ones included, gives 0..count-1. Example: seed 1 becomes 8193, then 8193, then 270369, which
    /// gives 9 for count 10.
    /// </summary>
    public static int SeededPick(int seed, int count)
    {
        if (count <= 1)
            return 0;
        unchecked
        {
            int x = seed;
            x ^= x << 13;
            x ^= (int)((uint)x >> 17);
            x ^= x << 5;
            return (int)((uint)x % (uint)count);
        }
    }

    /// <summary>
    /// The offset is 0..8 times 3 and the id term is 0..4, so the result ranges from slot to slot +
    /// 28.
    /// </summary>
    public static int EffectiveSlot(int botPlayerId, int slot, int salt = 0)
    {
        int offset = SeededPick(BotSeed(botPlayerId, slot, 7 + salt), 9);
        return slot + offset * 3 + Mathf.Abs(botPlayerId % 5);
    }

    public static int PatrolStartIndex(int botPlayerId, int slot, int waypointCount)
    {
        if (waypointCount <= 1)
            return 0;
        int seed = BotSeed(botPlayerId, slot, 41);
        return SeededPick(seed, waypointCount);
    }

    public static int RoundPlanIndex(int botPlayerId, int slot)
    {
        int seed = BotSeed(botPlayerId, slot, 163);
        return SeededPick(seed, 8);
    }

    public static int RoundStrategyIndex(MultiplayerTeams.Team team)
    {
        int seed = MatchSeed + CurrentRound() * 15485863 + (int)team * 486187739 + 733;
        return SeededPick(seed, 10);
    }

    public static int RoundStrategySiteIndex(MultiplayerTeams.Team team, int siteCount)
    {
        int seed = MatchSeed + CurrentRound() * 32452843 + (int)team * 49979687 + 1297;
        return SeededPick(seed, siteCount);
    }

    public static float ModelPickScalar(int botPlayerId, int slot)
    {
        int seed = BotSeed(botPlayerId, slot, 127);
        // The result lies in [0, 0.9999] in steps of 0.0001.
        int v = Mathf.Abs(seed) % 10000;
        return v / 10000f;
    }

    public static float CornerLateralBias(int botPlayerId, int slot)
    {
        int seed = BotSeed(botPlayerId, slot, 91);
        int v = SeededPick(seed, 14);
        // The pick is 0..13, so the bias ranges from 0.55 to 4.19.
        return 0.55f + v * 0.28f;
    }

    public static void ApplyGoalOffset(int botPlayerId, int slot, ref Vector3 goal)
    {
        // A goal near the origin is treated as unset and left unchanged.
        if (goal.sqrMagnitude < 0.01f)
            return;

        int seed = BotSeed(botPlayerId, slot, 83);
        // The angle is in degrees: the seeded 0..359, plus 41 per slot, plus 19 times (id % 7).
        // The distance is 0.85 to 3.89.
        float angle = SeededPick(seed, 360) + slot * 41f + botPlayerId % 7 * 19f;
        float dist = 0.85f + SeededPick(seed + 3, 9) * 0.38f;
        float rad = angle * Mathf.Deg2Rad;
        Vector3 offset = new Vector3(Mathf.Cos(rad), 0f, Mathf.Sin(rad)) * dist;
        NavMeshHit hit;
        // If no NavMesh lies within 3.5 of the offset point, the goal keeps its original position.
        if (NavMesh.SamplePosition(goal + offset, out hit, 3.5f, NavFilterAllAreas()))
            goal = hit.position;
    }
}
