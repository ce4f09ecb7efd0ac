/*
 * Holds inspector-assigned references for the pause menu, namely the sidebar, main and battle pass
 * panels, its buttons and the messages button visuals, and exposes each through a read-only
 * property; it has no behaviour of its own.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class PauseMenuPanelBindings : MonoBehaviour
    {
        [SerializeField]
        private GameObject sidebarRoot;

        [SerializeField]
        private GameObject mainPanel;

        [SerializeField]
        private GameObject battlePassPanel;

        [SerializeField]
        private Button mainPauseButton;

        [SerializeField]
        private Button returnToGameButton;

        [SerializeField]
        private Button changeTeamButton;

        [SerializeField]
        private Button profileButton;

        [SerializeField]
        private Button settingsButton;

        [SerializeField]
        private Button messagesButton;

        /// <summary>
        /// The messages button has two separate visual objects and a count label; nothing in this
        /// class switches between them or sets the text.
        /// </summary>
        [SerializeField]
        private GameObject messagesButtonPlain;

        [SerializeField]
        private GameObject messagesButtonWithNotification;

        [SerializeField]
        private Text messagesNotificationCountText;

        public GameObject SidebarRoot => this.sidebarRoot;

        public GameObject MainPanel => this.mainPanel;

        public GameObject BattlePassPanel => this.battlePassPanel;

        public Button MainPauseButton => this.mainPauseButton;

        public Button ReturnToGameButton => this.returnToGameButton;

        public Button ChangeTeamButton => this.changeTeamButton;

        public Button ProfileButton => this.profileButton;

        public Button SettingsButton => this.settingsButton;

        public Button MessagesButton => this.messagesButton;

        public GameObject MessagesButtonPlain => this.messagesButtonPlain;

        public GameObject MessagesButtonWithNotification => this.messagesButtonWithNotification;

        public Text MessagesNotificationCountText => this.messagesNotificationCountText;
    }
}
