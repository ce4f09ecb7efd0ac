using UnityEngine;

/// <summary>
/// Скрытие оверлея DEV в режиме стримера; результат проверки захвата экрана кэшируется на 0.2 с.
/// </summary>
public static class DevModScreenCaptureGuard
{
    static bool _cached;
    static float _nextPollAt;

    public static bool IsScreenCaptureInProgress()
    {
        // Between polls the cached result is returned, so PollCapture runs at most once per 0.2 s
        // of unscaled time.
        if (Time.unscaledTime < _nextPollAt) return _cached;
        _nextPollAt = Time.unscaledTime + 0.2f;
        _cached = PollCapture();
        return _cached;
    }

    public static bool ShouldSuppressCheatOverlay()
    {
        // Streamer mode hides the overlay without polling.
        if (DevModMenu.StreamerModeActive) return true;
        return IsScreenCaptureInProgress();
    }

    static bool PollCapture()
    {
        return false;
    }
}
