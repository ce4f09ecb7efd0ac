/*
 * Holds Inspector-assigned references to the controls of a friends panel with four tabs (friends,
 * find friends, requests, blocked), plus a search field, a search button, a list container and a
 * row prefab, and exposes each one through a read-only property. It has no logic or state of its
 * own, so any behavior is up to code that reads these properties.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class FriendsPanelBindings : MonoBehaviour
    {
        /// <summary>
        /// Each tab has one controller object, and the same set of controller, button, text and
        /// image repeats for all four tabs, so each group of four fields lines up by tab.
        /// </summary>
        [SerializeField] private GameObject friendsTabController;
        [SerializeField] private GameObject findFriendsTabController;
        [SerializeField] private GameObject requestsTabController;
        [SerializeField] private GameObject blockedTabController;

        [SerializeField] private Button friendsTabButton;
        [SerializeField] private Button findFriendsTabButton;
        [SerializeField] private Button requestsTabButton;
        [SerializeField] private Button blockedTabButton;
        [SerializeField] private Text friendsTabText;
        [SerializeField] private Text findFriendsTabText;
        [SerializeField] private Text requestsTabText;
        [SerializeField] private Text blockedTabText;
        [SerializeField] private Image friendsTabImage;
        [SerializeField] private Image findFriendsTabImage;
        [SerializeField] private Image requestsTabImage;
        [SerializeField] private Image blockedTabImage;
        /// <summary>
        /// Unlike the per-tab groups above, these four fields have no counterpart for the other
        /// tabs.
        /// </summary>
        [SerializeField] private InputField findFriendSearchInputField;
        [SerializeField] private Button findFriendSearchButton;
        [SerializeField] private Transform findFriendsListContent;
        [SerializeField] private GameObject findFriendRowViewPrefab;

        /// <summary>
        /// These are getters only, with no setters, so callers can read these references but not
        /// replace them; a field left unassigned in the Inspector reads as null here too.
        /// </summary>
        public GameObject FriendsTabController => friendsTabController;
        public GameObject FindFriendsTabController => findFriendsTabController;
        public GameObject RequestsTabController => requestsTabController;
        public GameObject BlockedTabController => blockedTabController;
        public Button FriendsTabButton => friendsTabButton;
        public Button FindFriendsTabButton => findFriendsTabButton;
        public Button RequestsTabButton => requestsTabButton;
        public Button BlockedTabButton => blockedTabButton;
        public Text FriendsTabText => friendsTabText;
        public Text FindFriendsTabText => findFriendsTabText;
        public Text RequestsTabText => requestsTabText;
        public Text BlockedTabText => blockedTabText;
        public Image FriendsTabImage => friendsTabImage;
        public Image FindFriendsTabImage => findFriendsTabImage;
        public Image RequestsTabImage => requestsTabImage;
        public Image BlockedTabImage => blockedTabImage;
        public InputField FindFriendSearchInputField => findFriendSearchInputField;
        public Button FindFriendSearchButton => findFriendSearchButton;
        public Transform FindFriendsListContent => findFriendsListContent;
        public GameObject FindFriendRowViewPrefab => findFriendRowViewPrefab;
    }
}
