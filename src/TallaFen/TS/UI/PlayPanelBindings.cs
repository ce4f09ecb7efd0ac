/*
 * Holds inspector-assigned references to the play panel's parts: the play button and its label,
 * the game modes canvas with its buttons, and the server browser list with its item prefab, count
 * label and action buttons. Each reference is exposed through a read-only property so other code
 * can attach handlers and fill content without searching the hierarchy. The component has no logic
 * of its own, and each property returns its serialized field, which is null until assigned in the
 * inspector.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class PlayPanelBindings : MonoBehaviour
    {
        [SerializeField] private Button playButton;
        [SerializeField] private Text playButtonText;
        [SerializeField] private GameObject gameModesCanvas;
        [SerializeField] private Button gameModesCloseButton;
        [SerializeField] private Button createServerButton;
        [SerializeField] private Button startMatchmakingButton;
        [SerializeField] private Button browseServersButton;
        [SerializeField] private GameObject serversPanelList;
        [SerializeField] private Transform serversListContent;
        /// <summary>
        /// Stored only as a reference; nothing in this component instantiates it.
        /// </summary>
        [SerializeField] private GameObject serverListItemPrefab;
        [SerializeField] private Button serversListCloseButton;
        [SerializeField] private Text serversCountText;
        [SerializeField] private Button joinRandomServerButton;
        [SerializeField] private Button createServerFromListButton;

        /// <summary>
        /// Getter-only properties let callers read the references but not replace them, so the
        /// fields change only through serialization.
        /// </summary>
        public Button PlayButton => playButton;
        public Text PlayButtonText => playButtonText;
        public GameObject GameModesCanvas => gameModesCanvas;
        public Button GameModesCloseButton => gameModesCloseButton;
        public Button CreateServerButton => createServerButton;
        public Button StartMatchmakingButton => startMatchmakingButton;
        public Button BrowseServersButton => browseServersButton;
        public GameObject ServersPanelList => serversPanelList;
        public Transform ServersListContent => serversListContent;
        public GameObject ServerListItemPrefab => serverListItemPrefab;
        public Button ServersListCloseButton => serversListCloseButton;
        public Text ServersCountText => serversCountText;
        public Button JoinRandomServerButton => joinRandomServerButton;
        public Button CreateServerFromListButton => createServerFromListButton;
    }
}
