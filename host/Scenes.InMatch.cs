// A part of the host's scene table: the in-match scenes' buttons and templates that only a scene file wires.
using System.Collections.Generic;
using System.Linq;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TallaFen.Host
{
    public static partial class Scenes
    {
        private static readonly (string Owner, string Field, string Place, string[] Parts)[] InMatchLayout =
        {
            // "Выключенная панель с компонентом SpectatorPlayerPanel": the field names the spectator panel's own object.
            ("TallaFen.TS.UI.InGameUI", "SpectatorPlayerPanelObject", "=TallaFen.TS.UI.SpectatorPlayerPanel", null),
            ("TallaFen.TS.UI.InGameUI", "PauseMenuPanel", "=TallaFen.TS.UI.PauseMenuPanelBindings", null),
        };

        /// <summary>What the scene file sets on the scene's objects (after their fields are filled, before they wake).</summary>
        private static void InMatchData(string scene, IList<Component> objects)
        {
            InGameUI ui = objects.OfType<InGameUI>().FirstOrDefault();
            if (ui == null)
            {
                return;
            }
            // The spawn menus: a team's button joins that team (InGameUI.JoinRedTeam / JoinBlueTeam), the
            // auto button the smaller team; the deathmatch menu spawns without a team.
            SceneButton(ui.TDMSpawnMenu.transform, "RedTeamButton").onClick.AddPersistentListener(ui, nameof(InGameUI.JoinRedTeam));
            SceneButton(ui.TDMSpawnMenu.transform, "BlueTeamButton").onClick.AddPersistentListener(ui, nameof(InGameUI.JoinBlueTeam));
            SceneButton(ui.TDMSpawnMenu.transform, "AutoAssignButton").onClick.AddPersistentListener(ui, nameof(InGameUI.AutoAssign));
            SceneButton(ui.DMSpawnMenu.transform, "SpawnButton").onClick.AddPersistentListener(ui, nameof(InGameUI.SpawnButton));
            // A spawn list's player card: the clan tag's text, then the nickname's (CreateTeamCards reads them in this order).
            foreach (Transform list in new[] { ui.ContainerRedTeamSpawn, ui.ContainerBlueTeamSpawn })
            {
                foreach (string text in new[] { "ClanTagText", "NicknameText" })
                {
                    SceneChild(list.GetChild(0), text, typeof(Text));
                }
            }
            // The scoreboard's team columns: child 0 is the hidden card that each player's row copies.
            foreach (Transform column in new[] { ui.TDMScoreBoard_CT_Container, ui.TDMScoreBoard_T_Container })
            {
                Transform card = SceneChild(column, "PlayerCard").transform;
                SceneBuilder.Fill(card.gameObject.AddComponent<EndGamePlayerCard>(), card.GetComponents<Component>(), 1);
                card.gameObject.SetActive(false);
            }
            // The pause menu: its change-team button and, on its main panel, the button that leaves the match.
            PauseMenuPanelBindings pause = objects.OfType<PauseMenuPanelBindings>().First();
            pause.ChangeTeamButton.onClick.AddPersistentListener(ui, nameof(InGameUI.ChangeTeam));
            SceneButton(pause.MainPanel.transform, "LeaveButton").onClick.AddPersistentListener(ui, nameof(InGameUI.LeaveGame));
            // The sidebar's main button also shows the battle pass panel (stored hidden) and quest list, which the pause
            // hides when it opens and closes and keeps with the main panel over an overlay (InGameUI.KillfeedAndPauseSidebar.cs:816-857).
            pause.MainPauseButton.onClick.AddPersistentListener(ui.GetComponent<BattlePassInGameQuestListUI>(), nameof(BattlePassInGameQuestListUI.Show));
            pause.MainPauseButton.onClick.AddPersistentListener(pause.BattlePassPanel, nameof(GameObject.SetActive), true);
            pause.BattlePassPanel.SetActive(false);
            // The radar's button that opens or closes the full map.
            RadarViewUI radar = objects.OfType<RadarViewUI>().First();
            SceneButton(radar.transform, "FullMapButton").onClick.AddPersistentListener(radar.RadarManager, nameof(RadarManager.ToggleFullMapMode));
            // The HUD's weapon icon sits at the screen's origin and the grenade icon beside it, each
            // swiped on its own to switch weapon or grenade slots.
            objects.OfType<GrenadeSwipePanelUI>().First().transform.localPosition = new Vector3(300f, 0f, 0f);
            // Stored hidden: the chat input until it is opened, the killer panel until a death, the MVP
            // panel until a match ends, the spectator panel until the player spectates, the pause panel until a pause.
            ui.ChatInputPanel.SetActive(false);
            SceneBuilder.StoreOff(objects.OfType<KillerPanelUI>().First().gameObject);
            SceneBuilder.StoreOff(objects.OfType<MvpPanelUI>().First().gameObject);
            SceneBuilder.StoreOff(ui.SpectatorPlayerPanelObject);
            SceneBuilder.StoreOff(ui.PauseMenuPanel);
            // Stored transparent white: the hit and kill markers on the crosshair until a hit or kill fades them in.
            ui.Hitmarker.color = ui.HitmarkerKill.color = new Color(1f, 1f, 1f, 0f);
        }
    }
}
