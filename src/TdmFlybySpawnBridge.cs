using TallaFen.TS.Gameplay;
using UnityEngine;

/// <summary>
/// На клиенте объект GameManager часто без инспекторных полей Red/Blue,
/// а точки респавна лежат рядом в сцене (теги RedTeamSpawn / BlueTeamSpawn).
/// </summary>
public static class TdmFlybySpawnBridge
{
    /// <summary>Если в инспекторе списки пустые — подставляет уже существующие маркеры со сцены.</summary>
    public static void HydrateGameManagerSpawnsIfEmpty(GameManager gm)
    {
        // Each team list is filled only when it is null or empty, so spawns set in the inspector
        // are kept.
        if (gm == null)
            return;
        if (gm.RedTeamSpawns == null || gm.RedTeamSpawns.Length == 0)
            gm.RedTeamSpawns = FindSpawnPoints("RedTeamSpawn");
        if (gm.BlueTeamSpawns == null || gm.BlueTeamSpawns.Length == 0)
            gm.BlueTeamSpawns = FindSpawnPoints("BlueTeamSpawn");
    }

    private static GameObject[] FindSpawnPoints(string tag)
    {
        try
        {
            // FindGameObjectsWithTag throws UnityException if the tag is not defined in the
            // project. That case and a scene with no matches both return an empty array, never
            // null.
            var list = GameObject.FindGameObjectsWithTag(tag);
            return list != null && list.Length > 0 ? list : new GameObject[0];
        }
        catch (UnityException)
        {
            return new GameObject[0];
        }
    }

}
