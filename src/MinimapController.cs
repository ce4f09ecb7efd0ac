/*
 * Keeps one icon per room player on a minimap, placed from the player's world position and colored
 * by team relative to the local player. Start sets the current map's minimap sprite and creates
 * the initial icons. Update then adds icons for players who joined, moves and recolors them, and
 * destroys the icons of players who left.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;

public class MinimapController : MonoBehaviour
{
    public float mapScale = 1f;
    public RectTransform minimapRect; 
    public Image minimapImage;
    private Dictionary<MultiplayerPlayer, GameObject> playerIcons = new Dictionary<MultiplayerPlayer, GameObject>();

    public GameObject playerIconPrefab;
    public GameObject enemyIconPrefab;

    void Start()
    {
        minimapImage.sprite = GameManager.instance.CurrentMap.MinimapImage;
        foreach (var player in MultiplayerNetwork.playerList)
        {
            AddPlayerIcon(player);
        }
    }

    void AddPlayerIcon(MultiplayerPlayer player)
    {
        if (!playerIcons.ContainsKey(player))
        {
            // Every icon comes from playerIconPrefab, so team is shown by color only.
            GameObject icon = Instantiate(playerIconPrefab, minimapRect);
            playerIcons[player] = icon;
        }
    }

    public void UpdatePlayerPosition(MultiplayerPlayer player, Vector2 position)
    {
        if (playerIcons.ContainsKey(player))
        {
            var icon = playerIcons[player];
            // Update overwrites this position each frame for players with a TagObject, so a
            // position set here stays only for players without one.
            icon.GetComponent<RectTransform>().anchoredPosition = position;
        }
    }

    private void Update()
    {
        var present = new HashSet<MultiplayerPlayer>();
        foreach (var player in MultiplayerNetwork.playerList)
        {
            present.Add(player);
            if (!playerIcons.ContainsKey(player))
            {
                AddPlayerIcon(player);
            }

            if (player.TagObject != null)
            {
                // TagObject is cast to GameObject, so this throws if it holds any other type.
                Vector3 playerPosition = ((GameObject)player.TagObject).transform.position;
                // World x and z become icon x and y. For example, position (10, 0, -4) with
                // mapScale 2 lands at (20, -8) relative to the icon's anchor inside minimapRect.
                Vector2 mapPosition = new Vector2(playerPosition.x, playerPosition.z) * mapScale;

                playerIcons[player].GetComponent<RectTransform>().anchoredPosition = mapPosition;

                if (player.GetTeam() == MultiplayerNetwork.player.GetTeam())
                {
                    playerIcons[player].GetComponent<Image>().color = Color.green;
                }
                else
                {
                    playerIcons[player].GetComponent<Image>().color = Color.red;
                }
            }
        }

        // Removals are collected first because a dictionary cannot be modified while its keys are
        // being enumerated.
        var gone = new List<MultiplayerPlayer>();
        foreach (var key in playerIcons.Keys)
        {
            if (!present.Contains(key))
            {
                gone.Add(key);
            }
        }
        foreach (var key in gone)
        {
            Destroy(playerIcons[key]);
            playerIcons.Remove(key);
        }
    }
}
