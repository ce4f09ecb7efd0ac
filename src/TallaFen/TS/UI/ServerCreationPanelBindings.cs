/*
 * Collects inspector references for the server creation panel: the close button, three tabs with
 * their buttons, images and labels, the map selection area, the settings area with server name,
 * map, player count, match time and bot options, the confirm button, and the private settings
 * area. Every property returns its serialized field unchanged, so other code reads the panel's
 * parts from this one component. The component holds no logic and changes nothing on its own.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class ServerCreationPanelBindings : MonoBehaviour
    {
        [SerializeField] private Button serverCreateCloseButton;
        [SerializeField] private Button mapModeTabButton;
        [SerializeField] private Button mainSettingsTabButton;
        [SerializeField] private Button privateSettingsTabButton;
        [SerializeField] private Image mapModeTabImage;
        [SerializeField] private Image mainSettingsTabImage;
        [SerializeField] private Image privateSettingsTabImage;
        [SerializeField] private Text mapModeTabText;
        [SerializeField] private Text mainSettingsTabText;
        [SerializeField] private Text privateSettingsTabText;
        /// <summary>
        /// Each tab's content sits under one of these room objects; nothing in this component
        /// switches them on or off.
        /// </summary>
        [SerializeField] private GameObject mapControllerRoom;
        [SerializeField] private Transform mapsListContent;
        [SerializeField] private Text selectedMapNameText;
        [SerializeField] private Text selectedGameModeText;
        [SerializeField] private Image currentMapDisplayImage;
        [SerializeField] private Button nextButtonMapControl;
        /// <summary>
        /// Unlike the other fields this is a string with a default path; the component stores and
        /// returns it but loads nothing from it.
        /// </summary>
        [SerializeField] private string mapCardPrefabPath = "UI/btn_select_map1";
        [SerializeField] private GameObject settingsControllerRoom;
        [SerializeField] private InputField serverNameInputField;
        [SerializeField] private Text serverNameDisplayText;
        [SerializeField] private Text mapNameDisplayText;
        [SerializeField] private Text maxPlayersDisplayText;
        [SerializeField] private Text matchTimeDisplayText;
        [SerializeField] private Toggle addBotsToggle;
        /// <summary>
        /// Exposed as an InputField, so the bot count arrives as text.
        /// </summary>
        [SerializeField] private InputField botCountInputField;
        [SerializeField] private Button createServerConfirmButton;
        [SerializeField] private GameObject privateSettingsControllerRoom;

        /// <summary>
        /// Returns this component's own GameObject, so the panel root needs no separate reference.
        /// </summary>
        public GameObject PanelRoot => gameObject;
        public Button ServerCreateCloseButton => serverCreateCloseButton;
        public Button MapModeTabButton => mapModeTabButton;
        public Button MainSettingsTabButton => mainSettingsTabButton;
        public Button PrivateSettingsTabButton => privateSettingsTabButton;
        public Image MapModeTabImage => mapModeTabImage;
        public Image MainSettingsTabImage => mainSettingsTabImage;
        public Image PrivateSettingsTabImage => privateSettingsTabImage;
        public Text MapModeTabText => mapModeTabText;
        public Text MainSettingsTabText => mainSettingsTabText;
        public Text PrivateSettingsTabText => privateSettingsTabText;
        public GameObject MapControllerRoom => mapControllerRoom;
        public Transform MapsListContent => mapsListContent;
        public Text SelectedMapNameText => selectedMapNameText;
        public Text SelectedGameModeText => selectedGameModeText;
        public Image CurrentMapDisplayImage => currentMapDisplayImage;
        public Button NextButtonMapControl => nextButtonMapControl;
        /// <summary>
        /// An inspector value replaces the default path.
        /// </summary>
        public string MapCardPrefabPath => mapCardPrefabPath;
        public GameObject SettingsControllerRoom => settingsControllerRoom;
        public InputField ServerNameInputField => serverNameInputField;
        public Text ServerNameDisplayText => serverNameDisplayText;
        public Text MapNameDisplayText => mapNameDisplayText;
        public Text MaxPlayersDisplayText => maxPlayersDisplayText;
        public Text MatchTimeDisplayText => matchTimeDisplayText;
        public Toggle AddBotsToggle => addBotsToggle;
        public InputField BotCountInputField => botCountInputField;
        public Button CreateServerConfirmButton => createServerConfirmButton;
        public GameObject PrivateSettingsControllerRoom => privateSettingsControllerRoom;
    }
}
