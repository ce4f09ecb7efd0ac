/*
 * Rate-limited diagnostic logging for Bomb Mode that the Enabled flag switches off as a whole. Log
 * and LogPhase go through ShouldLog, which keeps a next-allowed time per key in unscaled seconds.
 * Warn prints without throttling.
 */
using UnityEngine;

/// <summary>
/// Лёгкие диагностические логи Bomb Mode. Включите <see cref="Enabled"/> временно при отладке.
/// </summary>
public static class BmDiag
{
    public static readonly bool Enabled = false;

    static readonly System.Collections.Generic.Dictionary<string, float> _nextLogAt = new System.Collections.Generic.Dictionary<string, float>();

    public static void Log(string key, string message)
    {
        if (!Enabled)
        {
            return;
        }

        if (!ShouldLog(key, 2f))
        {
            return;
        }

        Debug.Log("[BM] " + message);
    }

    public static void LogPhase(string phase, string prev, int round, long msLeft, int players, bool matchReady)
    {
        if (!Enabled)
        {
            return;
        }

        // Throttling is keyed by the target phase, so repeated transitions into the same phase
        // within 1.5 s print only once.
        if (!ShouldLog("phase_" + phase, 1.5f))
        {
            return;
        }

        Debug.Log(string.Format(
            "[BM] phase {0} → {1} r={2} msLeft={3} players={4} matchReady={5}",
            prev,
            phase,
            round,
            msLeft,
            players,
            matchReady));
    }

    public static void Warn(string message)
    {
        if (!Enabled)
        {
            return;
        }

        Debug.LogWarning("[BM] " + message);
    }

    static bool ShouldLog(string key, float intervalSec)
    {
        if (string.IsNullOrEmpty(key))
        {
            key = "_";
        }

        var now = Time.unscaledTime;
        if (_nextLogAt.TryGetValue(key, out var next) && now < next)
        {
            return false;
        }

        // The window never drops below 0.25 s. For example, key "x" logged at time 10.0 with
        // interval 2 stores 12.0, and calls before 12.0 are dropped. Null and empty keys share the
        // "_" slot.
        _nextLogAt[key] = now + Mathf.Max(0.25f, intervalSec);
        return true;
    }
}
