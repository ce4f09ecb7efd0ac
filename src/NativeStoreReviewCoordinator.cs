using System;
using UnityEngine;

/// <summary>
/// Нативный запрос отзыва в магазине приложений. Если нативный диалог недоступен, вызывает onFallback
/// (открыть страницу магазина).
/// </summary>
public static class NativeStoreReviewCoordinator
{
    private const string CompletedMatchesKey = "review_completed_matches";

    /// <summary>Считает завершённые матчи.</summary>
    public static void MarkMatchCompleted()
    {
        PlayerPrefs.SetInt(CompletedMatchesKey, PlayerPrefs.GetInt(CompletedMatchesKey, 0) + 1);
        PlayerPrefs.Save();
    }

    public static void RequestReviewFromUser(Action onFallback)
    {
        // Нативного In-App Review в этой сборке нет — сразу запасной путь.
        Debug.Log("[StoreReview] Native review flow unavailable");
        onFallback?.Invoke();
    }
}
