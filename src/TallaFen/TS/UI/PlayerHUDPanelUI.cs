/*
 * Acts as the single entry point to the in-game HUD by holding references to its sub-panels:
 * radar, weapon and grenade pickers, ammo, timer and score, vitals, killer info, crosshair,
 * progress and MVP. Most properties pass through a sub-panel's object or element and return null
 * when that sub-panel is not assigned; HealthTextColor returns white instead. The methods forward
 * visibility, vitals, team color and reticle calls to the matching sub-panel.
 * SetSpectatorRadarTarget turns a spectated player into a radar follow target, or clears the
 * target.
 */
using TallaFen.TS.Player;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class PlayerHUDPanelUI : MonoBehaviour
    {
        [SerializeField] private RadarViewUI radarViewUI;
        [SerializeField] private WeaponsSwipePanelUI weaponsSwipePanelUI;
        [SerializeField] private GrenadeSwipePanelUI grenadeSwipePanelUI;
        [SerializeField] private WeaponAmmoPanelUI weaponAmmoPanelUI;
        [SerializeField] private GrenadeSelectAreaUI grenadeSelectAreaUI;
        [SerializeField] private ChangeWeaponRollUI changeWeaponRollUI;
        [SerializeField] private TimerScoreHolderUI timerScoreHolderUI;
        [SerializeField] private PlayerVitalsUI playerVitalsUI;
        [SerializeField] private KillerPanelUI killerPanelUI;
        [SerializeField] private PlayerCrosshairUI playerCrosshairUI;
        [SerializeField] private ProgressViewUI progressViewUI;
        [SerializeField] private MvpPanelUI mvpPanelUI;

        /// <summary>
        /// Each property checks its own sub-panel, so callers must handle null when that reference
        /// is not set in the scene.
        /// </summary>
        public GameObject RadarView => radarViewUI != null ? radarViewUI.gameObject : null;
        public RadarManager RadarManager => radarViewUI != null ? radarViewUI.RadarManager : null;
        public RawImage FullMapRawImage => radarViewUI != null ? radarViewUI.FullMapRawImage : null;
        public TimerScoreHolderUI TimerScoreHolderUI => timerScoreHolderUI;
        public GameObject TimerScoreHolder => timerScoreHolderUI != null ? timerScoreHolderUI.HolderRoot : null;
        public GameObject TimerHolder => timerScoreHolderUI != null ? timerScoreHolderUI.TimerHolder : null;
        public GameObject TimerScorePanel => timerScoreHolderUI != null ? timerScoreHolderUI.ScorePanel : null;
        public Text IngameTimerText => timerScoreHolderUI != null ? timerScoreHolderUI.IngameTimerText : null;
        public GameObject PlayerVitalsPanel => playerVitalsUI != null ? playerVitalsUI.gameObject : null;
        public KillerPanelUI KillerPanelUI => killerPanelUI;
        public ProgressViewUI ProgressViewUI => progressViewUI;
        public MvpPanelUI MvpPanelUI => mvpPanelUI;
        public GameObject Crosshair => playerCrosshairUI != null ? playerCrosshairUI.CrosshairRoot : null;
        public GameObject AimingReticle => playerCrosshairUI != null ? playerCrosshairUI.AimingReticle : null;
        /// <summary>
        /// Falls back to white when there is no vitals panel.
        /// </summary>
        public Color HealthTextColor => playerVitalsUI != null ? playerVitalsUI.HealthTextColor : Color.white;
        public GameObject WeaponsSwipePanel => weaponsSwipePanelUI != null ? weaponsSwipePanelUI.gameObject : null;
        public Image CurrentWeaponIcon => weaponsSwipePanelUI != null ? weaponsSwipePanelUI.CurrentWeaponIcon : null;
        public Image CurrentWeaponRarityColor => weaponsSwipePanelUI != null ? weaponsSwipePanelUI.CurrentWeaponRarityColor : null;
        public GameObject GrenadeSwipePanel => grenadeSwipePanelUI != null ? grenadeSwipePanelUI.gameObject : null;
        /// <summary>
        /// Returns the same object as GrenadeSwipePanel.
        /// </summary>
        public GameObject GrenadeHudRoot => grenadeSwipePanelUI != null ? grenadeSwipePanelUI.gameObject : null;
        public Image CurrentGrenadeIcon => grenadeSwipePanelUI != null ? grenadeSwipePanelUI.CurrentGrenadeIcon : null;
        public GameObject WeaponAmmoPanel => weaponAmmoPanelUI != null ? weaponAmmoPanelUI.gameObject : null;
        public Text AmmoCountText => weaponAmmoPanelUI != null ? weaponAmmoPanelUI.AmmoCountText : null;
        public Text ClipsCountText => weaponAmmoPanelUI != null ? weaponAmmoPanelUI.ClipsCountText : null;
        public Transform AmmoContainer => weaponAmmoPanelUI != null ? weaponAmmoPanelUI.AmmoContainer : null;
        /// <summary>
        /// Reads and writes go through to the ammo panel. Without that panel, reads give null and
        /// writes are dropped without any message.
        /// </summary>
        public GameObject AmmoPrefab
        {
            get => weaponAmmoPanelUI != null ? weaponAmmoPanelUI.AmmoPrefab : null;
            set
            {
                if (weaponAmmoPanelUI != null)
                {
                    weaponAmmoPanelUI.AmmoPrefab = value;
                }
            }
        }
        public GameObject GrenadeSelectArea => grenadeSelectAreaUI != null ? grenadeSelectAreaUI.gameObject : null;
        public GameObject ChangeWeaponRoll => changeWeaponRollUI != null ? changeWeaponRollUI.gameObject : null;
        public WeaponWheelSlotUI[] WeaponWheelSlots => changeWeaponRollUI != null ? changeWeaponRollUI.WeaponWheelSlots : null;

        public void SetTimerScoreHolderVisible(bool visible)
        {
            timerScoreHolderUI?.SetHolderVisible(visible);
        }

        public void SetTimerHolderVisible(bool visible)
        {
            timerScoreHolderUI?.SetTimerVisible(visible);
        }

        public void SetTimerScorePanelVisible(bool visible)
        {
            timerScoreHolderUI?.SetHolderVisible(visible);
        }

        public void SetTimerScoreHolderCanvasGroup(float alpha, bool interactable, bool blocksRaycasts)
        {
            timerScoreHolderUI?.SetCanvasGroupState(alpha, interactable, blocksRaycasts);
        }

        /// <summary>
        /// Passes the values unchanged; PlayerVitalsUI decides which of them actually need
        /// redrawing.
        /// </summary>
        public void UpdateVitals(int health, int maxHealth, int armor, int maxArmor)
        {
            if (playerVitalsUI != null)
            {
                playerVitalsUI.SetValues(health, maxHealth, armor, maxArmor);
            }
        }

        public void SetTeamHealthColor(Color color)
        {
            if (playerVitalsUI != null)
            {
                playerVitalsUI.SetTeamColor(color);
            }
        }

        public void ShowAimingReticle()
        {
            playerCrosshairUI?.ShowAimingReticle();
        }

        public void HideAimingReticle()
        {
            playerCrosshairUI?.HideAimingReticle();
        }

        public bool IsAimingReticleActive()
        {
            return playerCrosshairUI != null && playerCrosshairUI.IsAimingReticleActive();
        }

        /// <summary>
        /// Makes sure the missing-radar error is logged at most once per instance of this
        /// component.
        /// </summary>
        private bool missingRadarLogged = false;

        /// <summary>Передаёт наблюдаемого игрока в радар.</summary>
        public void SetSpectatorRadarTarget(PlayerStats target)
        {
            RadarManager radar = RadarManager;
            if (radar == null)
            {
                // Logs only when a target was actually requested, so clearing with null while
                // there is no radar stays silent.
                if (target != null && !missingRadarLogged)
                {
                    Debug.LogError("[PlayerHUDPanelUI] Не найден RadarManager для цели наблюдения.");
                    missingRadarLogged = true;
                }
                return;
            }

            // The follow target needs both the player's transform and the owner of its Photon
            // view. A null target, a missing view or a missing owner all clear the radar's follow
            // target instead.
            MultiplayerPlayer owner = target != null ? target.PlayerPhotonView?.owner : null;
            if (target == null || owner == null)
            {
                radar.ClearSpectatorFollowTarget();
                return;
            }

            radar.SetSpectatorFollowTarget(target.transform, owner);
        }
    }
}
