/*
 * Runs the in-match buy menu. It sorts the global weapon catalog into pistol, rifle, sniper and
 * grenade lists for the local player's team, builds clickable cards for each category on demand,
 * charges bomb-mode money on purchase and gives the weapon through the local PlayerWeaponManager.
 * Each frame, Update follows the bomb server phase to start a per-round buy deadline and opens the
 * shop on B in PC mode. While the shop is open, Update force-closes it when CanUseShop fails,
 * redraws the countdown, and twice a second repaints money and card colours. After a purchase the
 * local loadout is published as five player custom properties, which clients read back to draw
 * teammate inventory cards, falling back to each player's live weapon manager. Opening and closing
 * are coroutines: opening builds the panel over several frames, fades a CanvasGroup and swaps HUD,
 * cursor, renderers and input locks; closing stops any open, card-loading or loadout coroutine
 * still running.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TallaFen.TS.Player;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Controls;
using Team = TallaFen.TS.Multiplayer.MultiplayerTeams.Team;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Receives Photon property updates through the OnPlayerPropertiesChanged override below as an
    /// object array of [player, changed hashtable]; everything else is driven by its own Update,
    /// button listeners and coroutines.
    /// </summary>
    public class ShopMenu : MultiplayerBehaviour
    {
        /// <summary>
        /// Set by the first Awake; any later ShopMenu destroys its own GameObject, so the static
        /// PublishNetworkLoadout always reaches the first registered menu.
        /// </summary>
        public static ShopMenu instance;
        
        // UI Panels
        public GameObject ShopPanel;
        /// <summary>
        /// Start wires this button to CloseShop, which ignores the click when the shop is already
        /// closed.
        /// </summary>
        public Button ShopCloseButton;
        
        // Категории оружия
        public ScrollRect WeaponCategoriesScrollView;
        /// <summary>
        /// Every child here is destroyed and recreated on each open and on each catalog refresh, so
        /// nothing placed under it in the editor survives.
        /// </summary>
        public Transform WeaponCategoriesContent;
        /// <summary>
        /// Cloned once per non-empty weapon category plus once for grenades; its first child Text
        /// receives the label, and the second Image in its hierarchy (or the first if there is only
        /// one) is the part tinted for selection.
        /// </summary>
        public GameObject WeaponCategoryButtonPrefab;
        public Text WeaponCategoryButtonTextPrefab;
        
        // Оружие
        public ScrollRect WeaponItemsScrollView;
        /// <summary>
        /// Weapon cards live under this parent for the whole catalog lifetime; switching category
        /// deactivates and reactivates them rather than destroying them.
        /// </summary>
        public Transform WeaponItemsContent;
        /// <summary>
        /// Each clone is expected to have a Button on its root, its background as the first Image,
        /// its icon as the second Image, its name as the first Text, a price Text, and optionally a
        /// child Button whose name contains "info".
        /// </summary>
        public GameObject WeaponItemCardPrefab;
        public Image WeaponItemCardIconPrefab;
        public Text WeaponItemCardNamePrefab;
        /// <summary>
        /// Only the name of this reference is used, to find the Text with the same name inside each
        /// card clone.
        /// </summary>
        [Tooltip("Text ценника на карточке оружия (перетащи дочерний Price из WeaponItemCardPrefab).")]
        public Text WeaponItemCardPricePrefab;

        /// <summary>
        /// Hidden in Start and on close; only ShowWeaponParameters turns it on, either from a
        /// card's info button or after a purchase.
        /// </summary>
        public GameObject ParametersPanel;
        public Image ParametersWeaponImage;
        public Text ParametersCostValueText;
        /// <summary>
        /// Magazine and total ammo are read from the weapon prefab's PlayerWeapon, not from the
        /// player's live inventory.
        /// </summary>
        public Text ParametersMagazineAmmoText;
        public Text ParametersAmmoText;
        public Text ParametersArmorPenetrationValueText;
        
        // Инвентарь игрока
        public Image LocalPlayerAvatarImage;
        /// <summary>
        /// These slot images are hidden by ConfigureWeaponIcon whenever the resolved sprite is
        /// null, so an empty slot leaves no blank frame.
        /// </summary>
        public Text LocalPlayerNicknameText;
        public Image LocalPlayerPrimaryWeaponImage;
        public Image LocalPlayerPistolWeaponImage;
        public Image LocalPlayerHeGrenadeImage;
        public Image LocalPlayerFlashGrenadeImage;
        public Image LocalPlayerSmokeGrenadeImage;
        
        // Инвентарь тиммейтов
        public Transform TeammateInventories;
        /// <summary>
        /// Must carry PlayerWeaponsItemUI on its root; without it a card is still instantiated but
        /// only a warning is logged and nothing is filled in.
        /// </summary>
        public GameObject PlayerWeaponsPrefab;

        /// <summary>
        /// Written as "$" followed by GameManager.PlayerMoney, on open, after each purchase and
        /// every half second while open.
        /// </summary>
        [Tooltip("Текст баланса ($) в шопе — привяжи в Inspector.")]
        public Text PlayerMoneyText;

        /// <summary>
        /// Shown only in bomb mode while the shop is open, during "freeze" or during "active"
        /// before the buy deadline passes.
        /// </summary>
        [Tooltip("Таймер закупки в freeze, формат 0:15. Цвет #FFC05C, красный за 5 сек до конца.")]
        public Text ShopFreezeTimerText;

        /// <summary>
        /// Used for both fade in and fade out; FadeCanvasGroup clamps it to at least 0.01 s and
        /// advances with unscaled time.
        /// </summary>
        public float ShopFadeDuration = 0.2f;

        /// <summary>
        /// Length of the deadline set when a "freeze" phase is first seen, or when the shop is
        /// opened or checked during freeze or active with no deadline yet.
        /// </summary>
        [Tooltip("Freeze 10 с + 25 с в active в buy-зоне = 35 с на закупку раунда.")]
        [SerializeField] private float roundBuyWindowTotalSec = 35f;
        /// <summary>
        /// Deadline in Time.unscaledTime, with -1 meaning no window has started;
        /// IsWithinRoundBuyWindow treats any value not above zero as closed, and the value is only
        /// ever replaced by a new start, never cleared.
        /// </summary>
        private float _freezeBuyWindowEnd = -1f;
        /// <summary>
        /// Remembers the last seen server phase so that only the change into "freeze" starts a
        /// window; staying in freeze for many frames does not push the deadline back.
        /// </summary>
        private string _lastBmPhaseForBuyWindow = "";
        /// <summary>
        /// Lets SyncShopFreezeTimer skip rewriting the Text when the rounded seconds have not
        /// changed; it is emptied on a new window and on close so the next display always writes.
        /// </summary>
        private string _lastShopTimerLabel = "";
        private static readonly Color ShopTimerGold = new Color(1f, 0.753f, 0.361f);
        private static readonly Color ShopTimerRed = new Color(1f, 0.25f, 0.25f);
        // Визуальные настройки категорий
        public Color SelectedCategoryColor = Color.yellow;
        public Color DefaultCategoryColor = Color.white;
        
        /// <summary>
        /// Reset on each open to the first available of Pistol, Rifle, Sniper; ignored for
        /// highlighting while _grenadeCategorySelected is true.
        /// </summary>
        private WeaponClass currentSelectedCategory = WeaponClass.Pistol;
        /// <summary>
        /// Grenades have no key in weaponsByCategory, so this flag stands in for them and overrides
        /// currentSelectedCategory in every highlight pass.
        /// </summary>
        private bool _grenadeCategorySelected;
        private Button _grenadeCategoryButton;
        /// <summary>
        /// Catalog indices of grenade-like weapons allowed for the catalog team, sorted by price
        /// after each rebuild.
        /// </summary>
        private readonly List<int> _grenadeWeaponIds = new List<int>();
        /// <summary>
        /// Cards currently shown; hiding clears it and showing or building refills it, and
        /// RefreshWeaponCardHighlights only repaints what is listed here.
        /// </summary>
        private List<GameObject> currentWeaponCards = new List<GameObject>();
        /// <summary>
        /// Built cards per category, so returning to a category reactivates the same objects
        /// instead of instantiating new ones; emptied when the catalog team changes.
        /// </summary>
        private readonly Dictionary<WeaponClass, List<GameObject>> _weaponCardsByCategory = new Dictionary<WeaponClass, List<GameObject>>();
        /// <summary>
        /// Every card built for any category or for grenades, mapped to its catalog index;
        /// ClearWeaponCardCache destroys cards through these keys.
        /// </summary>
        private readonly Dictionary<GameObject, int> _weaponCardIds = new Dictionary<GameObject, int>();
        private readonly Dictionary<GameObject, Image> _weaponCardBackgrounds = new Dictionary<GameObject, Image>();
        /// <summary>
        /// May hold null for a card whose price Text could not be found; highlight passes skip such
        /// entries.
        /// </summary>
        private readonly Dictionary<GameObject, Text> _weaponCardPriceTexts = new Dictionary<GameObject, Text>();
        private static readonly Color ShopCardInsufficientBg = new Color(1f, 0.78f, 0.78f, 1f);
        private static readonly Color ShopPriceAffordable = Color.white;
        private static readonly Color ShopPriceInsufficient = new Color(1f, 0.25f, 0.25f, 1f);
        /// <summary>
        /// Only Pistol, Sniper and Rifle ever appear as keys; every other non-grenade class is
        /// filed under Rifle by OrganizeWeaponsByCategory.
        /// </summary>
        private Dictionary<WeaponClass, List<int>> weaponsByCategory = new Dictionary<WeaponClass, List<int>>();
        private Dictionary<WeaponClass, Button> categoryButtons = new Dictionary<WeaponClass, Button>();
        private List<GameObject> cachedGrenadeCards;
        /// <summary>
        /// Team the current catalog was built for; OrganizeWeaponsByCategory skips all work while
        /// this matches and _hasCatalogTeam is true.
        /// </summary>
        private Team _catalogTeam;
        private bool _hasCatalogTeam;

        private Coroutine openShopCoroutine;
        private Coroutine closeShopCoroutine;
        private bool isShopOpen;
        /// <summary>
        /// Static, so it outlives this component; keyed by the bought weapon's real class, and
        /// buying any primary class first removes all six primary keys so at most one primary entry
        /// remains.
        /// </summary>
        public static Dictionary<WeaponClass, int> SavedLoadout = new Dictionary<WeaponClass, int>();
        private bool _isInitialized;
        private Coroutine loadWeaponsCoroutine;
        private Coroutine refreshLoadoutCoroutine;
        /// <summary>
        /// Fetched or added on the shop panel by EnsureShopCanvasGroup before every fade.
        /// </summary>
        private CanvasGroup shopCanvasGroup;
        private CanvasGroup hudCanvasGroup;
        /// <summary>
        /// Frame number of the last close caused by a back press, or -1 before any such close.
        /// </summary>
        private int _shopClosedByBackFrame = -1;
        /// <summary>
        /// Earliest unscaled time of the next money and card-colour refresh; set 0.75 s ahead on
        /// open and then advanced by 0.5 s steps.
        /// </summary>
        private float nextLiveRefreshTime;
        /// <summary>
        /// Layer index compared with each renderer's GameObject layer when the player view is
        /// hidden for the shop.
        /// </summary>
        private const int WeaponLayerId = 8;
        /// <summary>
        /// These five custom property keys each carry a catalog index, or -1 for an empty slot,
        /// published by PublishLocalShopLoadoutToNetwork.
        /// </summary>
        private const string ShopLoadoutPrimaryKey = "shopPrimary";
        private const string ShopLoadoutPistolKey = "shopPistol";
        private const string ShopLoadoutGrenadeHeKey = "shopGrenadeHE";
        private const string ShopLoadoutGrenadeFlashKey = "shopGrenadeFlash";
        private const string ShopLoadoutGrenadeSmokeKey = "shopGrenadeSmoke";
        /// <summary>
        /// Holds only renderers this menu disabled itself, so restoring enables exactly those and
        /// leaves renderers that were already off untouched.
        /// </summary>
        private readonly List<Renderer> hiddenWeaponLayerRenderers = new List<Renderer>();
        /// <summary>
        /// Lets a property change for one teammate update that teammate's card in place instead of
        /// rebuilding the whole list.
        /// </summary>
        private readonly Dictionary<int, PlayerWeaponsItemUI> _teammateCardsByPlayerId = new Dictionary<int, PlayerWeaponsItemUI>();
        /// <summary>
        /// Static cache of player ID to weapon manager; emptied on each open so managers of
        /// respawned players are looked up again.
        /// </summary>
        private static readonly Dictionary<int, PlayerWeaponManager> _wmCache = new Dictionary<int, PlayerWeaponManager>();
        private static float _wmCacheUntil;

        /// <summary>
        /// True from the first step of OpenShopAsync, before the fade finishes, until
        /// CloseShopAsync starts.
        /// </summary>
        public bool IsShopOpenForInput()
        {
            return isShopOpen;
        }

        /// <summary>
        /// True only during the frame in which Update closed the shop on a back press, so code
        /// reading input later in that frame can tell the press already closed the shop.
        /// </summary>
        public bool WasClosedByBackThisFrame => _shopClosedByBackFrame == Time.frameCount;
        public void NotifyFreezeBuyWindowStarted(float windowSec)
        {
            NotifyRoundBuyWindowStarted(windowSec);
        }

        /// <summary>
        /// Example: at unscaled time 100 with a 35 s window the deadline becomes 135; emptying the
        /// cached label makes the timer Text be rewritten on its next update.
        /// </summary>
        public void NotifyRoundBuyWindowStarted(float windowSec)
        {
            _freezeBuyWindowEnd = Time.unscaledTime + windowSec;
            _lastShopTimerLabel = "";
        }

        public bool IsWithinFreezeBuyWindow()
        {
            return IsWithinRoundBuyWindow();
        }

        /// <summary>
        /// Example: with a deadline of 135, time 134.9 returns true and 135.0 returns false; the
        /// unset value -1 always returns false.
        /// </summary>
        public bool IsWithinRoundBuyWindow()
        {
            return _freezeBuyWindowEnd > 0f && Time.unscaledTime < _freezeBuyWindowEnd;
        }

        /// <summary>
        /// Relies on Unity's overloaded equality, so an object that has been destroyed but is still
        /// referenced also counts as not live.
        /// </summary>
        private static bool IsLive(UnityEngine.Object obj) => obj != null;

        /// <summary>
        /// Skips the call when the object is missing or already in the wanted state.
        /// </summary>
        private static void SafeSetActive(GameObject go, bool active)
        {
            if (!IsLive(go) || go.activeSelf == active) return;
            go.SetActive(active);
        }

        private static void SafeSetText(Text text, string value)
        {
            if (!IsLive(text)) return;
            // A null value is written as an empty string.
            text.text = value ?? string.Empty;
        }

        private static void SafeSetImageSprite(Image image, Sprite sprite)
        {
            if (!IsLive(image)) return;
            image.sprite = sprite;
        }

        void Awake()
        {
            // First instance wins; a duplicate removes its whole GameObject, not just this
            // component.
            if (instance == null)
            {
                instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
        }
        
        /// <summary>
        /// Listener for the "OnPlayerSpawn" event; the local player's object is found through the
        /// network player's TagObject.
        /// </summary>
        private void OnLocalPlayerSpawned()
        {
            if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.player == null)
                return;

            GameObject obj = MultiplayerNetwork.player.TagObject as GameObject;
            if (obj == null)
                return;

            PlayerWeaponManager wm = obj.GetComponent<PlayerWeaponManager>();
            if (wm != null)
                StartCoroutine(PublishLoadoutAfterSpawn(wm));
        }

        /// <summary>
        /// Publishes the loadout once per frame for eight frames, so the network properties follow
        /// the inventory as it changes during those frames; stops early if the manager is destroyed
        /// or the room is left.
        /// </summary>
        private IEnumerator PublishLoadoutAfterSpawn(PlayerWeaponManager weaponManager)
        {
            for (int i = 0; i < 8; i++)
            {
                if (weaponManager == null || !MultiplayerNetwork.inRoom)
                    yield break;
                PublishNetworkLoadout(weaponManager);
                yield return null;
            }
        }

        /// <summary>
        /// Static entry point for other code; does nothing until an instance exists.
        /// </summary>
        public static void PublishNetworkLoadout(PlayerWeaponManager weaponManager)
        {
            if (instance == null || weaponManager == null)
                return;
            instance.PublishLocalShopLoadoutToNetwork(weaponManager);
        }

        void Start()
        {
            // Subscribed before InitializeShop so a spawn arriving later is still handled;
            // OnDestroy removes the same listener.
            EventManager.StartListening("OnPlayerSpawn", OnLocalPlayerSpawned);
            InitializeShop();
            
            if (ShopCloseButton != null)
                ShopCloseButton.onClick.AddListener(CloseShop);
                
            if (ParametersPanel != null)
                ParametersPanel.SetActive(false);
        }

        void Update()
        {
            // Runs whether or not the shop is open, so the round deadline starts when freeze
            // begins even if the player never opens the menu.
            SyncRoundBuyWindowFromServerPhase();
            if (isShopOpen)
            {
                // While open, the HUD is hidden again every frame.
                if (InGameUI.instance != null && InGameUI.instance.PlayerHUDPanel != null)
                    SetHudVisible(false);

                // The frame is recorded before closing so WasClosedByBackThisFrame is already true
                // for anything checking it after this Update.
                if (PlayerInputManager.BackPressedThisFrame)
                {
                    _shopClosedByBackFrame = Time.frameCount;
                    CloseShop();
                }
                // Closing also runs when the buy window expires, when the player leaves the buy
                // zone in the active phase, or when the end-game panel appears. A second CloseShop
                // in the same frame does nothing because CloseShopAsync clears isShopOpen before
                // its first yield.
                if (ShouldForceCloseShop())
                    CloseShop();
                SyncShopFreezeTimer();
                // Money and card colours refresh at most every 0.5 s of unscaled time, not every
                // frame.
                if (Time.unscaledTime >= nextLiveRefreshTime)
                {
                    nextLiveRefreshTime = Time.unscaledTime + 0.5f;
                    RefreshShopMoneyText();
                    RefreshWeaponCardHighlights();
                }
            }
            else
            {
                var ui = InGameUI.instance;
                // Chat counts as active when its input panel is shown or InGameUI reports the
                // player was typing; either one blocks the B key.
                bool chatInput = (ui != null && (ui.ChatInputPanel != null && ui.ChatInputPanel.activeInHierarchy || ui.WasTyping));
                // The B key opens the shop only in PC mode and only when no pause, chat or dev
                // menu is showing; OpenShop still applies CanUseShop.
                if (PlayerInputManager.instance != null && PlayerInputManager.instance.IsUsingPCMode() &&
                    PlayerInputManager.PcKeyDown(KeyCode.B))
                {
                    bool pauseBlocksShop = ui != null && ui.Paused;
                    if (!pauseBlocksShop && !chatInput && !DevModMenu.IsMenuOpen)
                        OpenShop();
                }
                // When the shop is closed and combat HUD is allowed, a HUD whose CanvasGroup alpha
                // is at or below 0.01 is brought back, undoing a hide that outlived the shop.
                if (CanShowCombatHud() &&
                    InGameUI.instance != null && InGameUI.instance.PlayerHUDPanel != null)
                {
                    var hudGroup = InGameUI.instance.PlayerHUDPanel.GetComponent<CanvasGroup>();
                    bool hudHidden = hudGroup != null && hudGroup.alpha <= 0.01f;
                    if (hudHidden)
                        SetHudVisible(true);
                }
            }
        }

        /// <summary>
        /// Edge detector for the bomb server phase. Example: "" to "freeze" starts a 35 s window;
        /// "freeze" to "active" only records the new phase, so the same deadline keeps running into
        /// the active phase.
        /// </summary>
        private void SyncRoundBuyWindowFromServerPhase()
        {
            if (GameManager.instance == null || !GameManager.instance.IsBombGameModeActive())
                return;
            var bm = BombManager.Instance;
            if (bm == null) return;
            // A null phase is treated as the empty string, so it still compares as a change when
            // it follows a named phase.
            string phase = bm.ServerPhase ?? "";
            if (!string.Equals(_lastBmPhaseForBuyWindow, phase, System.StringComparison.Ordinal))
            {
                _lastBmPhaseForBuyWindow = phase;
                if (string.Equals(phase, "freeze", System.StringComparison.Ordinal))
                    NotifyRoundBuyWindowStarted(roundBuyWindowTotalSec);
            }
        }

        /// <summary>
        /// Таймер закупки: freeze + первые секунды active.
        /// </summary>
        private void SyncShopFreezeTimer()
        {
            if (ShopFreezeTimerText == null)
                return;

            bool isBomb = GameManager.instance != null && GameManager.instance.IsBombGameModeActive();
            var bm = BombManager.Instance;
            // Outside bomb mode the phase is forced empty, which makes both checks below false and
            // hides the timer.
            string phase = isBomb && bm != null ? bm.ServerPhase ?? "" : "";
            bool isFreeze = isBomb && string.Equals(phase, "freeze", System.StringComparison.Ordinal);
            bool isActiveBuyWindow = isBomb && string.Equals(phase, "active", System.StringComparison.Ordinal) &&
                                     IsWithinRoundBuyWindow();

            // The timer is hidden whenever the shop is closed or the phase is neither freeze nor
            // an active phase still inside the window.
            if (!isShopOpen || (!isFreeze && !isActiveBuyWindow))
            {
                if (ShopFreezeTimerText.gameObject.activeSelf)
                    ShopFreezeTimerText.gameObject.SetActive(false);
                return;
            }

            // Covers the case where the shop is shown before any window was started, giving a full
            // window from this moment.
            if (_freezeBuyWindowEnd < 0f)
                _freezeBuyWindowEnd = Time.unscaledTime + roundBuyWindowTotalSec;

            // Once the remainder reaches zero the timer is hidden; CanUseShop then fails and
            // Update closes the shop.
            float sec = _freezeBuyWindowEnd - Time.unscaledTime;
            if (sec <= 0f)
            {
                ShopFreezeTimerText.gameObject.SetActive(false);
                return;
            }

            if (!ShopFreezeTimerText.gameObject.activeSelf)
                ShopFreezeTimerText.gameObject.SetActive(true);

            // Rounded up so the display never shows 0:00 while time remains. Example: 14.2 s
            // becomes 15, shown as "0:15"; 65 s becomes "1:05"; 5 s or less turns the text red.
            int totalSec = Mathf.CeilToInt(sec);
            int min = totalSec / 60;
            int rem = totalSec % 60;
            string label = $"{min}:{rem:00}";
            if (label != _lastShopTimerLabel)
            {
                _lastShopTimerLabel = label;
                ShopFreezeTimerText.text = label;
            }

            ShopFreezeTimerText.color = totalSec <= 5 ? ShopTimerRed : ShopTimerGold;
        }

        /// <summary>
        /// Turns off the background blur the shop may have enabled and removes the spawn listener.
        /// </summary>
        private void OnDestroy()
        {
            if (InGameUI.instance != null)
                InGameUI.instance.SetGameplayBackgroundBlur(false);
            EventManager.StopListening("OnPlayerSpawn", OnLocalPlayerSpawned);
            _teammateCardsByPlayerId.Clear();
        }

        /// <summary>
        /// Expects exactly [player, changed-properties hashtable]; anything shorter or of other
        /// types is ignored.
        /// </summary>
        public override void OnPlayerPropertiesChanged(object[] playerAndUpdatedProps)
        {
            if (playerAndUpdatedProps == null || playerAndUpdatedProps.Length < 2)
                return;

            var playerRef = playerAndUpdatedProps[0] as MultiplayerPlayer;
            ExitGames.Client.Photon.Hashtable changed = playerAndUpdatedProps[1] as ExitGames.Client.Photon.Hashtable;
            if (playerRef == null || changed == null)
                return;

            // A change to the local player's team rebuilds the catalog even while the shop is
            // closed, and redraws the category buttons and cards only when it is open.
            if (playerRef == MultiplayerNetwork.player && changed.ContainsKey("team"))
            {
                OrganizeWeaponsByCategory();
                if (isShopOpen)
                    RefreshOpenShopWeaponCategories();
            }

            // Loadout changes only matter while the shop is open, because teammate cards exist
            // only then.
            if (!isShopOpen)
                return;

            var refreshedPlayer = playerRef;
            // Changes that touch none of the five loadout keys, such as score or avatar updates,
            // are ignored here.
            if (!IsShopLoadoutPropertyChange(changed))
                return;

            // The local card is filled from the live inventory as well as the properties; other
            // players go through RefreshTeammateCardFromNetwork.
            if (refreshedPlayer == MultiplayerNetwork.player)
            {
                var lgo = refreshedPlayer.TagObject as GameObject;
                var wm = lgo != null ? lgo.GetComponent<PlayerWeaponManager>() : null;
                FillLocalPlayerInventoryCard(wm, refreshedPlayer);
            }
            else
            {
                RefreshTeammateCardFromNetwork(refreshedPlayer);
            }
        }

        /// <summary>
        /// True when at least one of the five keys written by PublishLocalShopLoadoutToNetwork is
        /// present in the change set.
        /// </summary>
        private static bool IsShopLoadoutPropertyChange(ExitGames.Client.Photon.Hashtable changed)
        {
            return changed.ContainsKey(ShopLoadoutPrimaryKey) ||
                   changed.ContainsKey(ShopLoadoutPistolKey) ||
                   changed.ContainsKey(ShopLoadoutGrenadeHeKey) ||
                   changed.ContainsKey(ShopLoadoutGrenadeFlashKey) ||
                   changed.ContainsKey(ShopLoadoutGrenadeSmokeKey);
        }

        /// <summary>
        /// Runs once; if the catalog is missing or empty it logs and leaves _isInitialized false,
        /// so OpenShop tries again on its next call.
        /// </summary>
        private void InitializeShop()
        {
            if (_isInitialized)
                return;
            
            if (GameManager.instance == null || GameManager.instance.AllGameWeapons == null)
            {
                Debug.LogError("[ShopMenu] GameManager не инициализирован!");
                return;
            }

            if (GameManager.instance.AllGameWeapons.Length == 0)
            {
                Debug.LogError("[ShopMenu] Каталог оружия пуст: GameManager.weaponAssets не содержит WeaponDefinition.");
                return;
            }

            _isInitialized = true;
            OrganizeWeaponsByCategory();
        }
        
        /// <summary>
        /// Rebuilds the per-category index lists only when the local team differs from the team of
        /// the last build; without a network player the team is Team.none.
        /// </summary>
        private void OrganizeWeaponsByCategory()
        {
            if (GameManager.instance == null || GameManager.instance.AllGameWeapons == null) return;

            Team myTeam = MultiplayerNetwork.player != null
                ? MultiplayerNetwork.player.GetTeam()
                : Team.none;

            if (_hasCatalogTeam && _catalogTeam == myTeam)
                return;

            // Cards built for the previous team may show weapons no longer allowed, so they are
            // destroyed before the lists are rebuilt.
            ClearWeaponCardCache();
            _catalogTeam = myTeam;
            _hasCatalogTeam = true;

            weaponsByCategory.Clear();
            _grenadeWeaponIds.Clear();

            for (int i = 0; i < GameManager.instance.AllGameWeapons.Length; i++)
            {
                var weapon = GameManager.instance.AllGameWeapons[i];
                if (weapon == null)
                    continue;

                // Team filtering uses the catalog index, so weapons barred for the current team
                // get no card.
                if (!GameManager.instance.IsWeaponAllowedForTeam(i, myTeam))
                    continue;

                // None and Bomb classes never appear in the shop.
                if (weapon.WeaponType == WeaponClass.None || weapon.WeaponType == WeaponClass.Bomb)
                    continue;

                // Grenade-like weapons, including every Special-class weapon, go to the grenade
                // list and never into a class category.
                if (IsGrenadeShopWeapon(weapon))
                {
                    _grenadeWeaponIds.Add(i);
                    continue;
                }

                // Only pistols and snipers keep their own category. Example: Shotgun, SubMachine,
                // LightMachine and Launcher all land under Rifle.
                WeaponClass category = weapon.WeaponType == WeaponClass.Pistol
                    ? WeaponClass.Pistol
                    : weapon.WeaponType == WeaponClass.Sniper
                        ? WeaponClass.Sniper
                        : WeaponClass.Rifle;

                if (!weaponsByCategory.ContainsKey(category))
                    weaponsByCategory[category] = new List<int>();

                weaponsByCategory[category].Add(i);
            }

            // Each list is sorted by price ascending, so cards appear cheapest first.
            foreach (var categoryList in weaponsByCategory.Values)
                GameManager.SortWeaponIdsByPriceAscending(categoryList);
            GameManager.SortWeaponIdsByPriceAscending(_grenadeWeaponIds);
        }

        /// <summary>Пересобрать каталог оружия из GameManager.</summary>
        public void RebuildWeaponCatalogFromGameManager()
        {
            // Clearing _hasCatalogTeam forces OrganizeWeaponsByCategory to rebuild even when the
            // team is unchanged; initialization is marked done here without the empty-catalog
            // check InitializeShop performs.
            if (GameManager.instance == null || GameManager.instance.AllGameWeapons == null)
                return;

            _isInitialized = true;
            _hasCatalogTeam = false;
            OrganizeWeaponsByCategory();
            if (isShopOpen)
                RefreshOpenShopWeaponCategories();
        }

        private void ClearWeaponCardCache()
        {
            // The card-building coroutine is stopped first so it cannot add cards to the
            // collections cleared below.
            if (loadWeaponsCoroutine != null)
            {
                StopCoroutine(loadWeaponsCoroutine);
                loadWeaponsCoroutine = null;
            }

            // _weaponCardIds holds every card built for any category, so destroying through its
            // keys removes both hidden and visible cards.
            foreach (GameObject card in _weaponCardIds.Keys)
            {
                if (card != null)
                    Destroy(card);
            }

            currentWeaponCards.Clear();
            _weaponCardsByCategory.Clear();
            cachedGrenadeCards = null;
            _weaponCardIds.Clear();
            _weaponCardBackgrounds.Clear();
            _weaponCardPriceTexts.Clear();
        }

        /// <summary>
        /// Used after a team change or catalog rebuild while open; keeps the selected category when
        /// it still exists, otherwise falls back to Pistol, Rifle, Sniper, and to grenades only
        /// when no class category remains.
        /// </summary>
        private void RefreshOpenShopWeaponCategories()
        {
            if (!isShopOpen)
                return;

            CreateWeaponCategoryButtons();
            _grenadeCategorySelected = false;
            if (!weaponsByCategory.ContainsKey(currentSelectedCategory))
            {
                currentSelectedCategory = weaponsByCategory.ContainsKey(WeaponClass.Pistol)
                    ? WeaponClass.Pistol
                    : weaponsByCategory.ContainsKey(WeaponClass.Rifle)
                        ? WeaponClass.Rifle
                        : WeaponClass.Sniper;
            }

            HighlightCategoryButtons();
            // If no class category survived, the grenade list is selected instead and highlighted
            // a second time to reflect that.
            if (weaponsByCategory.ContainsKey(currentSelectedCategory))
                loadWeaponsCoroutine = StartCoroutine(LoadWeaponsByCategoryAsync(currentSelectedCategory));
            else if (_grenadeWeaponIds.Count > 0)
            {
                _grenadeCategorySelected = true;
                HighlightCategoryButtons();
                loadWeaponsCoroutine = StartCoroutine(LoadGrenadeWeaponsAsync());
            }
        }
        
        /// <summary>
        /// Destroy takes effect at the end of the frame, so old buttons linger under the parent
        /// until then while the new ones are appended.
        /// </summary>
        private void CreateWeaponCategoryButtons()
        {
            if (WeaponCategoriesContent == null || WeaponCategoryButtonPrefab == null)
                return;
            
            foreach (Transform child in WeaponCategoriesContent)
                Destroy(child.gameObject);
            
            categoryButtons.Clear();
            _grenadeCategoryButton = null;

            // Buttons are always created in the fixed order pistols, rifles, snipers, and only for
            // categories holding at least one weapon.
            List<WeaponClass> categories = new List<WeaponClass>();
            if (weaponsByCategory.ContainsKey(WeaponClass.Pistol))
                categories.Add(WeaponClass.Pistol);
            if (weaponsByCategory.ContainsKey(WeaponClass.Rifle))
                categories.Add(WeaponClass.Rifle);
            if (weaponsByCategory.ContainsKey(WeaponClass.Sniper))
                categories.Add(WeaponClass.Sniper);

            foreach (var category in categories)
            {
                GameObject categoryButtonGO = Instantiate(WeaponCategoryButtonPrefab, WeaponCategoriesContent);
                categoryButtonGO.SetActive(true);

                Text buttonText = categoryButtonGO.GetComponentInChildren<Text>();
                if (buttonText != null)
                    buttonText.text = GetCategoryName(category);

                Button button = categoryButtonGO.GetComponent<Button>();
                if (button != null)
                {
                    // The foreach variable is a fresh variable on each iteration, so each listener
                    // passes its own category.
                    button.onClick.AddListener(() => OnCategorySelected(category));
                    categoryButtons[category] = button;

                    Image[] images = categoryButtonGO.GetComponentsInChildren<Image>();
                    // The tinted image is the second Image in the button's hierarchy, falling back
                    // to the first when there is only one.
                    Image categoryImage = images.Length > 1 ? images[1] : (images.Length > 0 ? images[0] : null);
                    if (categoryImage != null)
                        categoryImage.color = !_grenadeCategorySelected && category == currentSelectedCategory
                            ? SelectedCategoryColor
                            : DefaultCategoryColor;
                }
            }

            // The grenade button comes last and exists only when at least one grenade-like weapon
            // is allowed; its label goes through GameLocalization, unlike the class labels.
            if (_grenadeWeaponIds.Count > 0)
            {
                GameObject grenadeButtonGO = Instantiate(WeaponCategoryButtonPrefab, WeaponCategoriesContent);
                grenadeButtonGO.SetActive(true);
                Text grenadeText = grenadeButtonGO.GetComponentInChildren<Text>();
                if (grenadeText != null)
                    grenadeText.text = GameLocalization.Translate("ГРАНАТЫ");
                Button grenadeButton = grenadeButtonGO.GetComponent<Button>();
                if (grenadeButton != null)
                {
                    grenadeButton.onClick.AddListener(OnGrenadeCategorySelected);
                    _grenadeCategoryButton = grenadeButton;
                    Image[] images = grenadeButtonGO.GetComponentsInChildren<Image>();
                    Image gImg = images.Length > 1 ? images[1] : (images.Length > 0 ? images[0] : null);
                    if (gImg != null)
                        gImg.color = _grenadeCategorySelected ? SelectedCategoryColor : DefaultCategoryColor;
                }
            }

            // Forces the layout to recompute now so the new buttons are positioned in this frame.
            RectTransform categoriesRect = WeaponCategoriesContent as RectTransform;
            if (categoriesRect != null)
            {
                LayoutRebuilder.MarkLayoutForRebuild(categoriesRect);
                Canvas.ForceUpdateCanvases();
            }
        }

        /// <summary>
        /// A weapon counts as a grenade by class (Grenade or Special) or by name. Example: "HE
        /// Grenade" lowercases to "he grenade", which contains both "he " and "grenade"; the
        /// trailing space in "he " keeps names that merely start with "he" from matching.
        /// </summary>
        private static bool IsGrenadeShopWeapon(Gameplay.Weapon weapon)
        {
            if (weapon == null)
                return false;
            if (weapon.WeaponType == WeaponClass.Grenade || weapon.WeaponType == WeaponClass.Special)
                return true;
            string name = (weapon.WeaponName ?? "").ToLowerInvariant();
            return name.Contains("grenade") || name.Contains("гранат") ||
                   name.Contains("he ") || name.Contains("flash") || name.Contains("smoke") ||
                   name.Contains("molotov") || name.Contains("incendiary") || name.Contains("зажиг");
        }

        /// <summary>
        /// Every class button is set to the default colour and the grenade button to the selected
        /// colour; the previous card-loading coroutine is stopped before the grenade cards load.
        /// </summary>
        private void OnGrenadeCategorySelected()
        {
            PlayerStatusManager.PlayUIClickSound();
            _grenadeCategorySelected = true;
            foreach (var kv in categoryButtons)
            {
                Image[] images = kv.Value.GetComponentsInChildren<Image>();
                Image left = images.Length > 1 ? images[1] : (images.Length > 0 ? images[0] : null);
                if (left != null)
                    left.color = DefaultCategoryColor;
            }
            if (_grenadeCategoryButton != null)
            {
                Image[] images = _grenadeCategoryButton.GetComponentsInChildren<Image>();
                Image left = images.Length > 1 ? images[1] : (images.Length > 0 ? images[0] : null);
                if (left != null)
                    left.color = SelectedCategoryColor;
            }
            if (loadWeaponsCoroutine != null)
                StopCoroutine(loadWeaponsCoroutine);
            loadWeaponsCoroutine = StartCoroutine(LoadGrenadeWeaponsAsync());
        }

        /// <summary>
        /// Clears the grenade selection and tints only the chosen class button; the previous load
        /// is stopped, which can only skip its final layout pass because cards are built before the
        /// first yield.
        /// </summary>
        private void OnCategorySelected(WeaponClass category)
        {
            PlayerStatusManager.PlayUIClickSound();
            _grenadeCategorySelected = false;
            currentSelectedCategory = category;
            if (_grenadeCategoryButton != null)
            {
                Image[] gImages = _grenadeCategoryButton.GetComponentsInChildren<Image>();
                Image gLeft = gImages.Length > 1 ? gImages[1] : (gImages.Length > 0 ? gImages[0] : null);
                if (gLeft != null)
                    gLeft.color = DefaultCategoryColor;
            }
            foreach (var kv in categoryButtons)
            {
                Image[] images = kv.Value.GetComponentsInChildren<Image>();
                Image left = images.Length > 1 ? images[1] : (images.Length > 0 ? images[0] : null);
                if (left != null)
                    left.color = kv.Key == category ? SelectedCategoryColor : DefaultCategoryColor;
            }

            if (loadWeaponsCoroutine != null)
                StopCoroutine(loadWeaponsCoroutine);
            loadWeaponsCoroutine = StartCoroutine(LoadWeaponsByCategoryAsync(category));
        }
        
        private void LoadWeaponsByCategory(WeaponClass category)
        {
            if (loadWeaponsCoroutine != null)
                StopCoroutine(loadWeaponsCoroutine);
            loadWeaponsCoroutine = StartCoroutine(LoadWeaponsByCategoryAsync(category));
        }

        /// <summary>
        /// Hides the current cards, then either reactivates the cached grenade cards or builds all
        /// of them in this frame; only the layout rebuild waits for the next frame.
        /// </summary>
        private IEnumerator LoadGrenadeWeaponsAsync()
        {
            if (WeaponItemsContent == null || WeaponItemCardPrefab == null)
                yield break;

            HideCurrentWeaponCards();
            if (cachedGrenadeCards != null)
            {
                ShowWeaponCards(cachedGrenadeCards);
                RefreshWeaponCardHighlights();
                yield break;
            }

            var cards = new List<GameObject>(_grenadeWeaponIds.Count);
            // Ownership is read once before the loop; the colours set from it are immediately
            // repainted by RefreshWeaponCardHighlights after the loop.
            GetLocalWeaponState(out int equippedWeaponId, out HashSet<int> ownedWeaponIds);
            for (int i = 0; i < _grenadeWeaponIds.Count; i++)
            {
                int weaponId = _grenadeWeaponIds[i];
                var weapon = GameManager.instance.AllGameWeapons[weaponId];
                if (weapon == null)
                    continue;

                // Each new card is added to the visible list, to this category's cache list and to
                // the card-to-index map.
                GameObject cardGO = Instantiate(WeaponItemCardPrefab, WeaponItemsContent);
                cardGO.SetActive(true);
                currentWeaponCards.Add(cardGO);
                cards.Add(cardGO);
                _weaponCardIds[cardGO] = weaponId;

                Image[] images = cardGO.GetComponentsInChildren<Image>();
                // The icon is the second Image, or the first if the card has only one; the
                // background is always the first.
                Image weaponImage = images.Length > 1 ? images[1] : (images.Length > 0 ? images[0] : null);
                Image backgroundImage = images.Length > 0 ? images[0] : null;
                _weaponCardBackgrounds[cardGO] = backgroundImage;

                Text weaponNameText = cardGO.GetComponentInChildren<Text>();
                if (weaponImage != null)
                {
                    Sprite iconSprite = weapon.GetIconLine();
                    if (iconSprite != null)
                        weaponImage.sprite = iconSprite;
                }
                if (weaponNameText != null)
                    weaponNameText.text = weapon.WeaponName;

                // May store null when the card has no price Text; highlight passes then leave the
                // price colour alone.
                _weaponCardPriceTexts[cardGO] = BindWeaponCardPriceText(cardGO, weaponId, weaponNameText);
                ConfigureWeaponInfoButton(cardGO, weaponId);
                Button weaponButton = cardGO.GetComponent<Button>();
                if (weaponButton != null)
                {
                    int capturedId = weaponId;
                    // The index is copied into a local for the click handler.
                    weaponButton.onClick.AddListener(() => OnGrenadeWeaponSelected(capturedId));
                }

                if (backgroundImage != null)
                {
                    bool isEquipped = equippedWeaponId == weaponId;
                    bool isOwned = ownedWeaponIds.Contains(weaponId);
                    backgroundImage.color = isEquipped
                        ? new Color(1f, 0.93f, 0.2f, 1f)
                        : isOwned
                            ? new Color(1f, 0.85f, 0.45f, 1f)
                            : Color.white;
                }
            }

            // Cached only after every card exists, so a later visit shows the full list.
            cachedGrenadeCards = cards;
            RefreshWeaponCardHighlights();
            // The layout is rebuilt one frame later, after the instantiated cards have had a frame
            // in the hierarchy.
            yield return null;
            RectTransform contentRect = WeaponItemsContent as RectTransform;
            if (contentRect != null)
            {
                LayoutRebuilder.MarkLayoutForRebuild(contentRect);
                Canvas.ForceUpdateCanvases();
            }
        }

        /// <summary>
        /// A grenade purchase runs its checks in order: shop allowed, player object, weapon
        /// manager, index range, grenade-like weapon, team permission, and in bomb mode the money
        /// charge. Any failure returns before the inventory changes.
        /// </summary>
        private void OnGrenadeWeaponSelected(int weaponID)
        {
            PlayerStatusManager.PlayUIClickSound();
            if (!CanUseShop())
                return;

            GameObject playerObj = MultiplayerNetwork.player?.TagObject as GameObject;
            if (playerObj == null)
                return;
            PlayerWeaponManager weaponManager = playerObj.GetComponent<PlayerWeaponManager>();
            if (weaponManager == null)
                return;
            if (weaponID < 0 || weaponID >= GameManager.instance.AllGameWeapons.Length)
                return;

            Gameplay.Weapon weapon = GameManager.instance.AllGameWeapons[weaponID];
            if (weapon == null || !IsGrenadeShopWeapon(weapon))
                return;

            if (!GameManager.instance.IsWeaponAllowedForTeam(weaponID, MultiplayerNetwork.player.GetTeam()))
                return;

            if (GameManager.instance.IsBombGameModeActive())
            {
                // Money is only taken in bomb mode; in other modes grenades are given without
                // cost.
                int grenadeCost = GameManager.instance.GetBombModeWeaponPrice(weaponID);
                if (!TrySpendBombShopMoney(grenadeCost))
                    return;
            }

            var kind = GrenadeUtil.GetKind(weapon);
            // Existing grenades of the same kind are removed before the new one is given, so
            // buying replaces rather than stacks that kind, and the currently held item is not
            // switched by the removal.
            weaponManager.RemoveGrenadesOfKind(kind, switchIfEquipped: false);
            weaponManager.GiveGrenade(weaponID, autoEquipIfFirst: true);
            // The first inventory slot holding the bought ID is equipped.
            for (int i = 0; i < weaponManager.PlayerInventory.Count; i++)
            {
                var pw = weaponManager.PlayerInventory[i].GetComponent<PlayerWeapon>();
                if (pw != null && pw.WeaponID == weaponID)
                {
                    weaponManager.EquipWeapon(i);
                    break;
                }
            }
            // After the purchase the parameters panel, card colours, local icons, network
            // properties and teammate list are all refreshed.
            ShowWeaponParameters(weaponID);
            RefreshWeaponCardHighlights();
            RefreshPlayerLoadoutIconsImmediate();
            RefreshPlayerLoadout();
        }
        
        /// <summary>
        /// Same flow as the grenade loader, but for one class category; an unknown category returns
        /// after hiding the current cards, leaving the list empty.
        /// </summary>
        private IEnumerator LoadWeaponsByCategoryAsync(WeaponClass category)
        {
            if (WeaponItemsContent == null || WeaponItemCardPrefab == null)
                yield break;

            HideCurrentWeaponCards();
            if (!weaponsByCategory.ContainsKey(category))
                yield break;

            // A category already visited is reactivated from the cache and recoloured for current
            // ownership and money.
            if (_weaponCardsByCategory.TryGetValue(category, out var cachedCards))
            {
                ShowWeaponCards(cachedCards);
                RefreshWeaponCardHighlights();
                yield break;
            }

            List<int> weaponIDs = weaponsByCategory[category];
            var cards = new List<GameObject>(weaponIDs.Count);

            GetLocalWeaponState(out int equippedWeaponId, out HashSet<int> ownedWeaponIds);
            for (int i = 0; i < weaponIDs.Count; i++)
            {
                int weaponID = weaponIDs[i];
                var weapon = GameManager.instance.AllGameWeapons[weaponID];
                if (weapon == null) continue;

                GameObject cardGO = Instantiate(WeaponItemCardPrefab, WeaponItemsContent);
                cardGO.SetActive(true);
                currentWeaponCards.Add(cardGO);
                cards.Add(cardGO);
                _weaponCardIds[cardGO] = weaponID;

                Image[] images = cardGO.GetComponentsInChildren<Image>();
                Image weaponImage = images.Length > 1 ? images[1] : (images.Length > 0 ? images[0] : null);
                Image backgroundImage = images.Length > 0 ? images[0] : null;
                _weaponCardBackgrounds[cardGO] = backgroundImage;

                Text weaponNameText = cardGO.GetComponentInChildren<Text>();
                if (weaponImage != null)
                {
                    Sprite iconSprite = weapon.GetIconLine();
                    if (iconSprite != null)
                        weaponImage.sprite = iconSprite;
                }
                if (weaponNameText != null)
                    weaponNameText.text = weapon.WeaponName;

                _weaponCardPriceTexts[cardGO] = BindWeaponCardPriceText(cardGO, weaponID, weaponNameText);

                ConfigureWeaponInfoButton(cardGO, weaponID);

                Button weaponButton = cardGO.GetComponent<Button>();
                if (weaponButton != null)
                {
                    int capturedWeaponID = weaponID;
                    weaponButton.onClick.AddListener(() => OnWeaponSelected(capturedWeaponID));
                }

                bool isEquipped = equippedWeaponId == weaponID;
                bool isOwned = ownedWeaponIds.Contains(weaponID);
                if (backgroundImage != null)
                    backgroundImage.color = isEquipped || isOwned ? new Color(1f, 0.93f, 0.2f, 1f) : Color.white;
            }

            _weaponCardsByCategory[category] = cards;
            RefreshWeaponCardHighlights();
            yield return null;
            RectTransform contentRect = WeaponItemsContent as RectTransform;
            if (contentRect != null)
            {
                LayoutRebuilder.MarkLayoutForRebuild(contentRect);
                Canvas.ForceUpdateCanvases();
            }
        }
        
        /// <summary>
        /// Cards are only deactivated, not destroyed, so they stay in the caches for reuse.
        /// </summary>
        private void HideCurrentWeaponCards()
        {
            foreach (GameObject card in currentWeaponCards)
                SafeSetActive(card, false);
            currentWeaponCards.Clear();
        }

        /// <summary>
        /// Cards destroyed since caching are skipped and not added back to the visible list.
        /// </summary>
        private void ShowWeaponCards(List<GameObject> cards)
        {
            foreach (GameObject card in cards)
            {
                if (card == null)
                    continue;
                SafeSetActive(card, true);
                currentWeaponCards.Add(card);
            }
        }

        /// <summary>
        /// Background priority: equipped uses the strongest gold, then owned uses a lighter gold,
        /// then unowned cards are white if affordable or pink if not. The price text colour follows
        /// affordability alone, so an owned weapon can still show a red price.
        /// </summary>
        private void RefreshWeaponCardHighlights()
        {
            if (currentWeaponCards == null || currentWeaponCards.Count == 0)
                return;

            GetLocalWeaponState(out int equippedWeaponId, out HashSet<int> ownedWeaponIds);
            Color equippedColor = new Color(1f, 0.93f, 0.2f, 1f);
            Color ownedColor = new Color(1f, 0.85f, 0.45f, 1f);
            for (int i = 0; i < currentWeaponCards.Count; i++)
            {
                GameObject cardGO = currentWeaponCards[i];
                if (cardGO == null)
                    continue;
                if (!_weaponCardIds.TryGetValue(cardGO, out int weaponId) || weaponId < 0)
                    continue;

                bool isEquipped = equippedWeaponId == weaponId;
                bool isOwned = ownedWeaponIds.Contains(weaponId);
                bool canAfford = CanAffordWeaponForShop(weaponId);

                if (_weaponCardBackgrounds.TryGetValue(cardGO, out Image backgroundImage) && backgroundImage != null)
                {
                    if (isEquipped)
                        backgroundImage.color = equippedColor;
                    else if (isOwned)
                        backgroundImage.color = ownedColor;
                    else
                        backgroundImage.color = canAfford ? Color.white : ShopCardInsufficientBg;
                }

                if (_weaponCardPriceTexts.TryGetValue(cardGO, out Text priceText) && priceText != null)
                    priceText.color = canAfford ? ShopPriceAffordable : ShopPriceInsufficient;
            }
        }

        /// <summary>
        /// Outside bomb mode, with dev infinite money, without a GameManager, or at a price of zero
        /// or less, every weapon counts as affordable. Example: price 2700 with 2500 money returns
        /// false.
        /// </summary>
        private bool CanAffordWeaponForShop(int weaponId)
        {
            if (DevModMenu.InfiniteMatchMoneyActive)
                return true;
            if (GameManager.instance == null)
                return true;
            if (!GameManager.instance.IsBombGameModeActive())
                return true;
            int price = GameManager.instance.GetBombModeWeaponPrice(weaponId);
            if (price <= 0)
                return true;
            return GameManager.instance.PlayerMoney >= price;
        }

        /// <summary>
        /// Returns true without charging for a price of zero or less or with dev infinite money;
        /// otherwise deducts, pushes the new total to the scoreboard stats and updates the money
        /// Text. Example: 3000 money and price 700 leaves 2300.
        /// </summary>
        private bool TrySpendBombShopMoney(int price)
        {
            if (price <= 0)
                return true;
            if (DevModMenu.InfiniteMatchMoneyActive)
                return true;
            if (GameManager.instance == null || GameManager.instance.PlayerMoney < price)
                return false;
            GameManager.instance.PlayerMoney -= price;
            ScoreboardPlayerStats.SyncLocalPlayerStats();
            RefreshShopMoneyText();
            return true;
        }
        
        /// <summary>
        /// Redraws the local slot icons and publishes the five loadout properties straight away,
        /// before the slower teammate refresh runs.
        /// </summary>
        private void RefreshPlayerLoadoutIconsImmediate()
        {
            GameObject playerObj = MultiplayerNetwork.player?.TagObject as GameObject;
            if (playerObj == null)
                return;
            PlayerWeaponManager weaponManager = playerObj.GetComponent<PlayerWeaponManager>();
            if (weaponManager == null)
                return;
            FillLocalPlayerInventoryCard(weaponManager, MultiplayerNetwork.player);
            PublishLocalShopLoadoutToNetwork(weaponManager);
        }
        
        /// <summary>
        /// Six classes count as primary; Pistol, Grenade, Special, Bomb and None do not.
        /// </summary>
        private static bool IsPrimaryWeaponClass(WeaponClass c)
        {
            return c == WeaponClass.Rifle || c == WeaponClass.Sniper || c == WeaponClass.Shotgun ||
                   c == WeaponClass.SubMachine || c == WeaponClass.LightMachine || c == WeaponClass.Launcher;
        }

        /// <summary>
        /// Removing all six primary keys keeps SavedLoadout to at most one primary entry after a
        /// purchase.
        /// </summary>
        private static void ClearSavedPrimaryLoadout()
        {
            SavedLoadout.Remove(WeaponClass.Rifle);
            SavedLoadout.Remove(WeaponClass.Sniper);
            SavedLoadout.Remove(WeaponClass.Shotgun);
            SavedLoadout.Remove(WeaponClass.SubMachine);
            SavedLoadout.Remove(WeaponClass.LightMachine);
            SavedLoadout.Remove(WeaponClass.Launcher);
        }

        /// <summary>
        /// Builds a separate list so the later removals do not run while PlayerInventory is being
        /// enumerated. Example: buying a Sniper collects any held Rifle or Shotgun; buying a Pistol
        /// collects only held pistols.
        /// </summary>
        private static List<PlayerWeapon> CollectReplacedShopWeapons(PlayerWeaponManager weaponManager, WeaponClass purchasedClass)
        {
            var toRemove = new List<PlayerWeapon>();
            if (weaponManager == null)
                return toRemove;

            foreach (var item in weaponManager.PlayerInventory)
            {
                if (item == null) continue;
                PlayerWeapon pw = item.GetComponent<PlayerWeapon>();
                if (pw == null) continue;

                if (IsPrimaryWeaponClass(purchasedClass))
                {
                    if (IsPrimaryWeaponClass(pw.WeaponType1))
                        toRemove.Add(pw);
                }
                else if (pw.WeaponType1 == purchasedClass)
                {
                    toRemove.Add(pw);
                }
            }
            return toRemove;
        }

        /// <summary>
        /// Outside TDM, each replaced weapon whose type may be dropped is sent as a drop payload
        /// carrying its ammo, clips and skin, and is then removed without auto-equipping another
        /// weapon.
        /// </summary>
        private static void DropReplacedShopWeapons(PlayerWeaponManager weaponManager, WeaponClass purchasedClass)
        {
            if (weaponManager == null)
                return;

            bool tdm = GameManager.instance != null && GameManager.instance.IsTdmGameMode();
            WeaponDropManager dropMgr = WeaponDropManager.Instance;

            foreach (var pw in CollectReplacedShopWeapons(weaponManager, purchasedClass))
            {
                if (pw == null) continue;

                // В TDM заменённое оружие на карту не выбрасывается.
                if (!tdm && dropMgr != null && WeaponDropManager.CanDropWeaponType(pw.WeaponType1))
                {
                    dropMgr.SendDropPayload(pw.WeaponID, pw.WeaponType1, pw.Ammoleft, pw.Clips, pw.CurrentWeaponSkinID);
                }

                weaponManager.RemoveWeapon(pw.WeaponID, autoEquip: false);
            }
        }

        /// <summary>
        /// Buying a weapon already held costs nothing and only repaints the cards. Money is charged
        /// before anything is dropped, so a failed payment leaves the current gear untouched.
        /// </summary>
        private void OnWeaponSelected(int weaponID)
        {
            PlayerStatusManager.PlayUIClickSound();
            if (!CanUseShop())
                return;

            GameObject playerObj = MultiplayerNetwork.player?.TagObject as GameObject;
            if (playerObj == null)
                return;
            PlayerWeaponManager weaponManager = playerObj.GetComponent<PlayerWeaponManager>();
            if (weaponManager == null)
                return;

            if (weaponManager.HasWeapon(weaponID))
            {
                RefreshWeaponCardHighlights();
                return;
            }

            if (weaponID < 0 || weaponID >= GameManager.instance.AllGameWeapons.Length)
                return;

            Gameplay.Weapon weapon = GameManager.instance.AllGameWeapons[weaponID];
            if (weapon == null)
                return;

            if (!GameManager.instance.IsWeaponAllowedForTeam(weaponID, MultiplayerNetwork.player.GetTeam()))
                return;

            if (GameManager.instance.IsBombGameModeActive())
            {
                int price = GameManager.instance.GetBombModeWeaponPrice(weaponID);
                if (!TrySpendBombShopMoney(price))
                {
                    Debug.Log($"[ShopMenu] Недостаточно денег: нужно ${price}, есть ${GameManager.instance.PlayerMoney}");
                    return;
                }
            }

            // Order matters: replaced weapons are dropped and removed first, then the saved
            // loadout is updated, then the new weapon is given with full ammo.
            DropReplacedShopWeapons(weaponManager, weapon.WeaponType);
            if (IsPrimaryWeaponClass(weapon.WeaponType))
                ClearSavedPrimaryLoadout();
            // Keyed by the weapon's real class, so a Shotgun is stored under Shotgun even though
            // it was shown in the rifle category.
            SavedLoadout[weapon.WeaponType] = weaponID;

            weaponManager.GiveWeaponFull(weaponID);
            // In bomb mode the round-loadout memory is taken from the inventory right after the
            // give, marked as not yet server-confirmed.
            if (GameManager.instance != null && GameManager.instance.IsBombGameModeActive())
                BombManager.Instance?.SyncLoadoutMemoryFromInventory(serverConfirmedInventoryChange: false);

            for (int i = 0; i < weaponManager.PlayerInventory.Count; i++)
            {
                var pw = weaponManager.PlayerInventory[i].GetComponent<PlayerWeapon>();
                if (pw != null && pw.WeaponID == weaponID)
                {
                    weaponManager.EquipWeapon(i);
                    break;
                }
            }

            ShowWeaponParameters(weaponID);
            RefreshWeaponCardHighlights();
            RefreshPlayerLoadoutIconsImmediate();
            RefreshPlayerLoadout();
        }

        /// <summary>
        /// Price comes from the bomb-mode table only; in other modes it stays 0. Example: a grenade
        /// at price 0 reads "FREE" in TDM and "$0" elsewhere, while a rifle outside bomb mode reads
        /// "$0". The colour follows CanAffordWeaponForShop.
        /// </summary>
        private Text BindWeaponCardPriceText(GameObject cardGO, int weaponID, Text weaponNameText)
        {
            Text priceText = FindWeaponCardPriceText(cardGO);
            if (priceText == null)
            {
                // В Inspector должен быть Text «Price»/«$XXX» — не подставляем имя оружия сюда.
                return null;
            }

            int price = 0;
            if (GameManager.instance != null && GameManager.instance.IsBombGameModeActive())
                price = GameManager.instance.GetBombModeWeaponPrice(weaponID);

            priceText.gameObject.SetActive(true);

            if (price <= 0 && GameManager.instance != null && weaponID >= 0 && weaponID < GameManager.instance.AllGameWeapons.Length)
            {
                var weapon = GameManager.instance.AllGameWeapons[weaponID];
                if (weapon != null && GrenadeUtil.IsGrenadeWeapon(weapon))
                    priceText.text = GameManager.instance.IsTdmGameMode() ? "FREE" : "$0";
                else
                    priceText.text = $"${price}";
            }
            else
                priceText.text = $"${price}";
            priceText.color = CanAffordWeaponForShop(weaponID) ? ShopPriceAffordable : ShopPriceInsufficient;
            return priceText;
        }

        /// <summary>
        /// Looks first for a Text, inactive ones included, whose name equals the configured price
        /// reference, then for the first Text whose name contains "price" in any letter case;
        /// returns null when neither exists.
        /// </summary>
        private Text FindWeaponCardPriceText(GameObject cardGO)
        {
            if (cardGO == null)
                return null;

            if (WeaponItemCardPricePrefab != null)
            {
                string priceName = WeaponItemCardPricePrefab.name;
                foreach (Text t in cardGO.GetComponentsInChildren<Text>(true))
                {
                    if (t != null && t.name == priceName)
                        return t;
                }
            }

            var texts = cardGO.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                if (texts[i] != null && texts[i].name.IndexOf("price", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return texts[i];
            }

            return null;
        }

        public void RefreshShopMoneyText()
        {
            if (GameManager.instance == null)
                return;
            SafeSetText(PlayerMoneyText, $"${GameManager.instance.PlayerMoney}");
        }

        /// <summary>
        /// Only one loadout rebuild runs at a time: a new request stops the previous coroutine,
        /// whose partly built teammate list is destroyed by the new run.
        /// </summary>
        private void RefreshPlayerLoadout()
        {
            RefreshShopMoneyText();
            if (refreshLoadoutCoroutine != null)
                StopCoroutine(refreshLoadoutCoroutine);
            refreshLoadoutCoroutine = StartCoroutine(RefreshPlayerLoadoutAsync());
        }

        /// <summary>
        /// Fills the local card at once, then one frame later destroys and rebuilds all teammate
        /// cards, yielding after every second card to spread the work over frames.
        /// </summary>
        private IEnumerator RefreshPlayerLoadoutAsync()
        {
            GameObject playerObj = MultiplayerNetwork.player?.TagObject as GameObject;
            if (playerObj == null)
                yield break;

            PlayerWeaponManager weaponManager = playerObj.GetComponent<PlayerWeaponManager>();
            if (weaponManager == null)
                yield break;

            FillLocalPlayerInventoryCard(weaponManager, MultiplayerNetwork.player);
            yield return null;

            // Old cards are destroyed at end of frame while new ones are added below, so the map
            // is cleared to drop references to the old cards.
            if (TeammateInventories != null)
            {
                foreach (Transform child in TeammateInventories)
                    Destroy(child.gameObject);
            }
            _teammateCardsByPlayerId.Clear();

            if (TeammateInventories == null)
                yield break;
            if (PlayerWeaponsPrefab == null)
                yield break;

            // Team lists are refreshed before the local team is read and compared.
            MultiplayerTeams.UpdateTeams();
            var myTeam = MultiplayerNetwork.player.GetTeam();

            // Каждый тиммейт = отдельная карточка; игроки собираются из списка комнаты и общего списка игроков.
            var teammatesById = new Dictionary<int, MultiplayerPlayer>();
            // Skips the local player; skips bots (negative IDs) unless BotNavSync allows them in
            // room lists. When the local team is none, every other player is treated as a
            // teammate. The dictionary merges players found in both lists.
            System.Action<MultiplayerPlayer> tryAdd = (candidate) =>
            {
                if (candidate == null || candidate == MultiplayerNetwork.player || candidate.ID == MultiplayerNetwork.player.ID)
                    return;
                if (candidate.ID < 0 && !BotNavSync.ShouldIncludeBotInRoomList(candidate))
                    return;
                Team t = candidate.GetTeam();
                if (myTeam != Team.none && t != myTeam)
                    return;
                teammatesById[candidate.ID] = candidate;
            };

            MultiplayerPlayer[] roomList = MultiplayerNetwork.playerList;
            if (roomList != null)
            {
                foreach (var p in roomList)
                    tryAdd(p);
            }
            foreach (var p in MultiplayerNetwork.allPlayers.Values)
                tryAdd(p);

            var teammates = new List<MultiplayerPlayer>(teammatesById.Values);
            int spawned = 0;
            foreach (MultiplayerPlayer teammate in teammates)
            {
                if (teammate == null || teammate == MultiplayerNetwork.player)
                    continue;

                GameObject cardGO = Instantiate(PlayerWeaponsPrefab, TeammateInventories);
                cardGO.SetActive(true);
                PlayerWeaponsItemUI card = cardGO.GetComponent<PlayerWeaponsItemUI>();
                if (card != null)
                {
                    _teammateCardsByPlayerId[teammate.ID] = card;
                    FillTeammateInventoryCard(card, teammate);
                }
                else
                {
                    Debug.LogWarning("[ShopMenu] PlayerWeaponsPrefab не содержит PlayerWeaponsItemUI");
                }

                spawned++;
                // Example: five teammates yield after the second and fourth card, spreading
                // creation over three frames.
                if (spawned % 2 == 0)
                    yield return null;
            }

            RectTransform teammatesRect = TeammateInventories as RectTransform;
            if (teammatesRect != null)
            {
                LayoutRebuilder.MarkLayoutForRebuild(teammatesRect);
                Canvas.ForceUpdateCanvases();
            }
        }
        
        /// <summary>
        /// Does nothing if already open or not allowed right now. It builds the catalog on first
        /// use and otherwise rebuilds it only if the team changed, and stops both open and close
        /// coroutines so an interrupted close cannot hide a fresh open.
        /// </summary>
        public void OpenShop()
        {
            if (isShopOpen)
                return;
            if (!CanUseShop())
                return;
            
            if (!_isInitialized && GameManager.instance != null && GameManager.instance.AllGameWeapons != null)
            {
                InitializeShop();
            }
            else if (_isInitialized && GameManager.instance != null && GameManager.instance.AllGameWeapons != null)
            {
                OrganizeWeaponsByCategory();
            }

            if (openShopCoroutine != null) StopCoroutine(openShopCoroutine);
            if (closeShopCoroutine != null) StopCoroutine(closeShopCoroutine);
            PlayerStatusManager.PlayUIClickSound();
            
            openShopCoroutine = StartCoroutine(OpenShopAsync());
        }

        private IEnumerator OpenShopAsync()
        {
            if (ShopPanel == null)
                yield break;

            // Set before any yield, so Update treats the shop as open and can close it while the
            // panel is still being built.
            isShopOpen = true;
            // Any held joystick and the movement axes are released so the character stops while
            // the menu is up.
            PlayerInputManager.instance?.inputMobile?.ReleaseJoystickAndLook();
            if (PlayerInputManager.instance != null)
            {
                PlayerInputManager.instance.InputX = 0f;
                PlayerInputManager.instance.InputY = 0f;
            }
            // Managers are looked up again for teammate cards built during this open.
            InvalidateWeaponManagerCache();
            _wmCacheUntil = Time.unscaledTime + 0.5f;
            nextLiveRefreshTime = Time.unscaledTime + 0.75f;
            // Opening during freeze restarts the deadline at now plus the full window.
            if (BombManager.Instance != null &&
                string.Equals(BombManager.Instance.ServerPhase, "freeze", System.StringComparison.Ordinal))
                _freezeBuyWindowEnd = Time.unscaledTime + roundBuyWindowTotalSec;

            // The panel is activated invisible and unclickable until the fade at the end of the
            // open finishes.
            EnsureShopCanvasGroup();
            ShopPanel.SetActive(true);
            shopCanvasGroup.alpha = 0f;
            shopCanvasGroup.interactable = false;
            shopCanvasGroup.blocksRaycasts = false;

            // Кнопки категорий пересоздаются при каждом открытии магазина.
            // Каркас строится по кадрам, чтобы не тормозить первый вход.
            if (WeaponCategoriesContent != null)
            {
                // Old category buttons are removed on every open; the rebuild is spread over the
                // following frames.
                foreach (Transform child in WeaponCategoriesContent)
                    Destroy(child.gameObject);
                categoryButtons.Clear();
                _grenadeCategoryButton = null;
                WeaponCategoriesContent.gameObject.SetActive(true);
                yield return null;

                RectTransform categoriesRect = WeaponCategoriesContent as RectTransform;
                if (categoriesRect != null)
                {
                    LayoutRebuilder.MarkLayoutForRebuild(categoriesRect);
                    Canvas.ForceUpdateCanvases();
                }
            }
            yield return null;
            if (WeaponItemsContent != null)
                WeaponItemsContent.gameObject.SetActive(true);
            yield return null;
            if (WeaponCategoriesContent != null)
                CreateWeaponCategoryButtons();
            yield return null;
            _grenadeCategorySelected = false;
            // The starting category is the first available of Pistol, Rifle, Sniper; if none exist
            // the grenade list is loaded instead.
            currentSelectedCategory = weaponsByCategory.ContainsKey(WeaponClass.Pistol)
                ? WeaponClass.Pistol
                : weaponsByCategory.ContainsKey(WeaponClass.Rifle)
                    ? WeaponClass.Rifle
                    : weaponsByCategory.ContainsKey(WeaponClass.Sniper)
                        ? WeaponClass.Sniper
                        : WeaponClass.Pistol;
            HighlightCategoryButtons();
            // Waits for the card coroutine to finish before the post-build refreshes below.
            if (weaponsByCategory.ContainsKey(currentSelectedCategory))
                yield return StartCoroutine(LoadWeaponsByCategoryAsync(currentSelectedCategory));
            else if (_grenadeWeaponIds.Count > 0)
            {
                _grenadeCategorySelected = true;
                yield return StartCoroutine(LoadGrenadeWeaponsAsync());
            }
            yield return null;
            
            // Cursor changes are wrapped so an exception here only logs a warning and the open
            // continues.
            try
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[ShopMenu] Ошибка при управлении курсором: {ex.Message}");
            }

            RefreshWeaponCardHighlights();
            RefreshPlayerLoadoutIconsImmediate();
            RefreshPlayerLoadout();
            if (InGameUI.instance != null)
                InGameUI.instance.SetCombatHudVisibleForOverlay(false);
            // Background blur is only enabled where UseShopPostBlur allows it, which excludes
            // mobile platforms.
            if (InGameUI.instance != null && UseShopPostBlur())
                InGameUI.instance.SetGameplayBackgroundBlur(true);
            SetHudVisible(false);

            // Full control freeze replaces the movement-only lock while shopping;
            // RestoreInputLocksAfterShop sets both back on close.
            if (PlayerInputManager.instance != null)
            {
                PlayerInputManager.instance.FreezeMovementOnly = false;
                PlayerInputManager.instance.FreezePlayerControls = true;
            }

            ControlsSceneUIBridge.Instance?.RefreshControlsAvailability();
            // Player renderers on the weapon layer are hidden until the shop closes.
            SetLocalPlayerViewForShop(hideForShop: true);
            // Fades from 0 to 1 and only then makes the panel interactive and raycast-blocking.
            yield return StartCoroutine(FadeCanvasGroup(shopCanvasGroup, 0f, 1f, ShopFadeDuration, true));
        }

        public void CloseShop()
        {
            // Ignored when already closed; a repeat call while closing restarts the close
            // coroutine.
            if (!isShopOpen) return;
            if (closeShopCoroutine != null) StopCoroutine(closeShopCoroutine);
            closeShopCoroutine = StartCoroutine(CloseShopAsync());
        }

        private IEnumerator CloseShopAsync()
        {
            PlayerStatusManager.PlayUIClickSound();
            // Stops the open, card-loading and loadout coroutines so none of them changes the UI
            // after the shop starts closing.
            if (openShopCoroutine != null) StopCoroutine(openShopCoroutine);
            if (loadWeaponsCoroutine != null) StopCoroutine(loadWeaponsCoroutine);
            if (refreshLoadoutCoroutine != null) StopCoroutine(refreshLoadoutCoroutine);

            // Cleared before the fade, so input checks and Update treat the shop as closed at
            // once.
            isShopOpen = false;
            // The deadline is kept: closing (also on leaving the buy zone) never restarts the round's window.
            _lastShopTimerLabel = "";
            if (ShopFreezeTimerText != null)
                ShopFreezeTimerText.gameObject.SetActive(false);
            EnsureShopCanvasGroup();

            if (ShopPanel != null && ShopPanel.activeSelf)
            {
                // Fades from the current alpha, so a close during a half-finished open fades out
                // from that point.
                yield return StartCoroutine(FadeCanvasGroup(shopCanvasGroup, shopCanvasGroup.alpha, 0f, ShopFadeDuration, false));
            }

            if (ShopPanel != null)
                ShopPanel.SetActive(false);
            if (ParametersPanel != null)
                ParametersPanel.SetActive(false);
                
            if (InGameUI.instance != null)
                InGameUI.instance.SetGameplayBackgroundBlur(false);
            // Re-enables exactly the weapon-layer renderers hidden on open.
            SetLocalPlayerViewForShop(hideForShop: false);

            // The HUD comes back only when combat HUD is allowed and the local player is alive
            // with health or the shop is still usable.
            if (CanShowCombatHud())
            {
                if (ShouldRestoreHud() || CanUseShop())
                {
                    SetHudVisible(true);
                    if (InGameUI.instance != null)
                        InGameUI.instance.SetCombatHudVisibleForOverlay(true);
                }
            }

            RestoreInputLocksAfterShop();
        }
        
        /// <summary>
        /// Only Pistol, Rifle and Sniper reach this from the category buttons; any class without a
        /// case shows its enum name.
        /// </summary>
        private string GetCategoryName(WeaponClass category)
        {
            switch (category)
            {
                case WeaponClass.Pistol: return "ПИСТОЛЕТЫ";
                case WeaponClass.SubMachine: return "ПП";
                case WeaponClass.Rifle: return "ВИНТОВКИ";
                case WeaponClass.Sniper: return "СНАЙПЕРСКИЕ ВИНТОВКИ";
                case WeaponClass.Shotgun: return "ДРОБОВИКИ";
                case WeaponClass.LightMachine: return "ПУЛ. ПУЛ.";
                case WeaponClass.Launcher: return "ПУСКОВЫЕ";
                case WeaponClass.Special: return "СПЕЦОРУЖИЕ";
                case WeaponClass.Bomb: return "БОМБА";
                default: return category.ToString();
            }
        }
        
        /// <summary>
        /// Fills the local slots from the published properties with the live inventory as fallback,
        /// and starts an avatar load on every call.
        /// </summary>
        private void FillLocalPlayerInventoryCard(PlayerWeaponManager weaponManager, MultiplayerPlayer photonPlayer)
        {
            if (LocalPlayerNicknameText != null)
                LocalPlayerNicknameText.text = photonPlayer != null ? photonPlayer.NickName : "Unknown";

            ResolveShopDisplayIcons(weaponManager, photonPlayer, out Sprite primaryIcon, out Sprite pistolIcon);
            ResolveShopDisplayGrenadeIcons(weaponManager, photonPlayer, out Sprite heIcon, out Sprite flashIcon, out Sprite smokeIcon);

            ConfigureWeaponIcon(LocalPlayerPrimaryWeaponImage, primaryIcon);
            ConfigureWeaponIcon(LocalPlayerPistolWeaponImage, pistolIcon);
            ConfigureWeaponIcon(LocalPlayerHeGrenadeImage, heIcon);
            ConfigureWeaponIcon(LocalPlayerFlashGrenadeImage, flashIcon);
            ConfigureWeaponIcon(LocalPlayerSmokeGrenadeImage, smokeIcon);
            
            if (LocalPlayerAvatarImage != null)
                StartCoroutine(LoadAvatarToImage(GetAvatarUrl(photonPlayer), LocalPlayerAvatarImage, photonPlayer));
        }
        
        /// <summary>
        /// The avatar is cleared to null first, so a stale picture does not linger while the new
        /// one loads.
        /// </summary>
        private void FillTeammateInventoryCard(PlayerWeaponsItemUI card, MultiplayerPlayer photonPlayer)
        {
            if (card == null)
                return;

            card.SetNickname(photonPlayer != null ? photonPlayer.NickName : "Unknown");

            PlayerWeaponManager weaponManager = GetWeaponManagerForPlayer(photonPlayer);
            ResolveShopDisplayIcons(weaponManager, photonPlayer, out Sprite primaryIcon, out Sprite pistolIcon);
            ResolveShopDisplayGrenadeIcons(weaponManager, photonPlayer, out Sprite heIcon, out Sprite flashIcon, out Sprite smokeIcon);
            card.SetPrimaryWeaponSprite(primaryIcon);
            card.SetPistolWeaponSprite(pistolIcon);
            card.SetHeGrenadeSprite(heIcon);
            card.SetFlashGrenadeSprite(flashIcon);
            card.SetSmokeGrenadeSprite(smokeIcon);
            card.SetAvatarSprite(null);
            
            StartCoroutine(LoadAvatarToCard(GetAvatarUrl(photonPlayer), card, photonPlayer));
        }

        /// <summary>
        /// Updates the teammate's card in place when one exists; for an unknown player while the
        /// shop is open, the whole teammate list is rebuilt.
        /// </summary>
        private void RefreshTeammateCardFromNetwork(MultiplayerPlayer photonPlayer)
        {
            if (photonPlayer == null)
                return;

            if (_teammateCardsByPlayerId.TryGetValue(photonPlayer.ID, out PlayerWeaponsItemUI card) && card != null)
            {
                FillTeammateInventoryCard(card, photonPlayer);
                return;
            }

            if (!isShopOpen)
                return;

            RefreshPlayerLoadout();
        }

        /// <summary>
        /// Refills the local card from the live inventory and, while the shop is open, refills each
        /// tracked teammate card whose player can still be found.
        /// </summary>
        private void RefreshTeammateCardsFromLiveInventory()
        {
            GameObject playerObj = MultiplayerNetwork.player?.TagObject as GameObject;
            PlayerWeaponManager localWeaponManager = playerObj != null ? playerObj.GetComponent<PlayerWeaponManager>() : null;
            if (localWeaponManager != null)
                FillLocalPlayerInventoryCard(localWeaponManager, MultiplayerNetwork.player);

            if (!isShopOpen || TeammateInventories == null || PlayerWeaponsPrefab == null)
                return;

            foreach (var kvp in _teammateCardsByPlayerId)
            {
                MultiplayerPlayer teammate = MultiplayerPlayer.Find(kvp.Key);
                if (teammate == null || kvp.Value == null)
                    continue;

                FillTeammateInventoryCard(kvp.Value, teammate);
            }
        }

        /// <summary>
        /// Network properties are used first and the live inventory fills only slots still empty.
        /// Example: a primary property holding a pistol index shows in the pistol slot, and a valid
        /// pistol property then overrides it.
        /// </summary>
        private void ResolveShopDisplayIcons(
            PlayerWeaponManager weaponManager,
            MultiplayerPlayer photonPlayer,
            out Sprite primaryIcon,
            out Sprite pistolIcon)
        {
            primaryIcon = null;
            pistolIcon = null;

            if (photonPlayer != null && TryGetShopLoadoutIds(photonPlayer, out int primaryId, out int pistolId))
            {
                if (IsPrimaryWeaponId(primaryId))
                    primaryIcon = GetWeaponIconById(primaryId);
                else if (IsPistolWeaponId(primaryId))
                    pistolIcon = GetWeaponIconById(primaryId);

                if (IsPistolWeaponId(pistolId))
                    pistolIcon = GetWeaponIconById(pistolId);
                else if (primaryIcon == null && IsPrimaryWeaponId(pistolId))
                    primaryIcon = GetWeaponIconById(pistolId);
            }

            // Falls back to a weapon manager looked up for the player when none was passed in.
            if (weaponManager == null && photonPlayer != null)
                weaponManager = GetWeaponManagerForPlayer(photonPlayer);

            if (weaponManager != null)
            {
                if (primaryIcon == null)
                    primaryIcon = GetWeaponIcon(GetPrimaryWeapon(weaponManager));
                if (pistolIcon == null)
                    pistolIcon = GetWeaponIcon(GetWeaponByClass(weaponManager, WeaponClass.Pistol));
            }
        }

        /// <summary>
        /// Same priority as ResolveShopDisplayIcons: property indices first, live inventory for any
        /// grenade slot still empty.
        /// </summary>
        private void ResolveShopDisplayGrenadeIcons(
            PlayerWeaponManager weaponManager,
            MultiplayerPlayer photonPlayer,
            out Sprite heIcon,
            out Sprite flashIcon,
            out Sprite smokeIcon)
        {
            heIcon = null;
            flashIcon = null;
            smokeIcon = null;

            if (photonPlayer != null && TryGetShopGrenadeIds(photonPlayer, out int heId, out int flashId, out int smokeId))
            {
                if (heId >= 0)
                    heIcon = GetGrenadeIconById(heId);
                if (flashId >= 0)
                    flashIcon = GetGrenadeIconById(flashId);
                if (smokeId >= 0)
                    smokeIcon = GetGrenadeIconById(smokeId);
            }

            if (weaponManager == null && photonPlayer != null)
                weaponManager = GetWeaponManagerForPlayer(photonPlayer);
            if (weaponManager != null)
            {
                ResolveGrenadeIconsFromWeaponManager(weaponManager, out Sprite manHe, out Sprite manFlash, out Sprite manSmoke);
                if (heIcon == null)
                    heIcon = manHe;
                if (flashIcon == null)
                    flashIcon = manFlash;
                if (smokeIcon == null)
                    smokeIcon = manSmoke;
            }
        }

        /// <summary>
        /// The first grenade of each kind found in inventory order supplies that kind's icon;
        /// grenades of any other kind are ignored.
        /// </summary>
        private static void ResolveGrenadeIconsFromWeaponManager(
            PlayerWeaponManager weaponManager,
            out Sprite heIcon,
            out Sprite flashIcon,
            out Sprite smokeIcon)
        {
            heIcon = null;
            flashIcon = null;
            smokeIcon = null;

            if (weaponManager == null || weaponManager.PlayerInventory == null)
                return;

            foreach (var item in weaponManager.PlayerInventory)
            {
                PlayerWeapon pw = item != null ? item.GetComponent<PlayerWeapon>() : null;
                if (pw == null)
                    continue;

                if (!IsGrenadeDisplayWeapon(pw))
                    continue;

                Sprite icon = GetWeaponIconStatic(pw);
                switch (GrenadeUtil.GetKind(pw))
                {
                    case GrenadeKind.HE:
                        if (heIcon == null)
                        {
                            heIcon = icon;
                        }
                        break;
                    case GrenadeKind.Flash:
                        if (flashIcon == null)
                        {
                            flashIcon = icon;
                        }
                        break;
                    case GrenadeKind.Smoke:
                        if (smokeIcon == null)
                        {
                            smokeIcon = icon;
                        }
                        break;
                }
            }
        }

        private static Sprite GetWeaponIconStatic(PlayerWeapon playerWeapon)
        {
            if (playerWeapon == null || GameManager.instance == null || GameManager.instance.AllGameWeapons == null)
                return null;
            int weaponID = playerWeapon.WeaponID;
            if (weaponID < 0 || weaponID >= GameManager.instance.AllGameWeapons.Length)
                return null;
            Gameplay.Weapon weaponData = GameManager.instance.AllGameWeapons[weaponID];
            if (weaponData == null)
                return null;
            return weaponData.GetIconWhite();
        }

        /// <summary>
        /// Returns null for indices outside the catalog and for weapons that are not grenade-like,
        /// so a wrong index in a grenade property shows nothing.
        /// </summary>
        private Sprite GetGrenadeIconById(int weaponId)
        {
            if (weaponId < 0 || GameManager.instance == null || GameManager.instance.AllGameWeapons == null)
                return null;
            if (weaponId >= GameManager.instance.AllGameWeapons.Length)
                return null;
            Gameplay.Weapon wd = GameManager.instance.AllGameWeapons[weaponId];
            if (wd == null || !IsGrenadeShopWeapon(wd))
                return null;
            return wd.GetIconWhite();
        }

        /// <summary>
        /// Sends all five keys on every call, using -1 for empty slots. For grenades the last item
        /// of each kind in inventory order wins, unlike the icon lookup, which takes the first.
        /// </summary>
        private void PublishLocalShopLoadoutToNetwork(PlayerWeaponManager weaponManager)
        {
            if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.player == null || weaponManager == null)
                return;

            int primaryId = -1;
            int pistolId = -1;
            int heId = -1;
            int flashId = -1;
            int smokeId = -1;
            PlayerWeapon primary = GetPrimaryWeapon(weaponManager);
            PlayerWeapon pistol = GetWeaponByClass(weaponManager, WeaponClass.Pistol);
            if (primary != null)
                primaryId = primary.WeaponID;
            if (pistol != null)
                pistolId = pistol.WeaponID;
            foreach (var item in weaponManager.PlayerInventory)
            {
                PlayerWeapon pw = item != null ? item.GetComponent<PlayerWeapon>() : null;
                if (pw == null)
                    continue;
                if (!IsGrenadeDisplayWeapon(pw))
                    continue;
                switch (GrenadeUtil.GetKind(pw))
                {
                    case GrenadeKind.HE: heId = pw.WeaponID; break;
                    case GrenadeKind.Flash: flashId = pw.WeaponID; break;
                    case GrenadeKind.Smoke: smokeId = pw.WeaponID; break;
                }
            }

            ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable
            {
                { ShopLoadoutPrimaryKey, primaryId },
                { ShopLoadoutPistolKey, pistolId },
                { ShopLoadoutGrenadeHeKey, heId },
                { ShopLoadoutGrenadeFlashKey, flashId },
                { ShopLoadoutGrenadeSmokeKey, smokeId }
            };
            MultiplayerNetwork.player.SetCustomProperties(props);
        }

        /// <summary>
        /// Returns true if at least one grenade key is present; keys that are absent or not
        /// convertible stay at -1.
        /// </summary>
        private static bool TryGetShopGrenadeIds(MultiplayerPlayer player, out int heId, out int flashId, out int smokeId)
        {
            heId = -1;
            flashId = -1;
            smokeId = -1;
            if (player == null || player.CustomProperties == null)
                return false;

            bool changed = false;
            if (player.CustomProperties.ContainsKey(ShopLoadoutGrenadeHeKey))
            {
                heId = ToIntProperty(player.CustomProperties[ShopLoadoutGrenadeHeKey], -1);
                changed = true;
            }
            if (player.CustomProperties.ContainsKey(ShopLoadoutGrenadeFlashKey))
            {
                flashId = ToIntProperty(player.CustomProperties[ShopLoadoutGrenadeFlashKey], -1);
                changed = true;
            }
            if (player.CustomProperties.ContainsKey(ShopLoadoutGrenadeSmokeKey))
            {
                smokeId = ToIntProperty(player.CustomProperties[ShopLoadoutGrenadeSmokeKey], -1);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Returns true if either key is present; the caller then still checks that each index is a
        /// valid primary or pistol.
        /// </summary>
        private static bool TryGetShopLoadoutIds(MultiplayerPlayer player, out int primaryId, out int pistolId)
        {
            primaryId = -1;
            pistolId = -1;

            if (player == null || player.CustomProperties == null)
                return false;

            bool changed = false;
            if (player.CustomProperties.ContainsKey(ShopLoadoutPrimaryKey))
            {
                primaryId = ToIntProperty(player.CustomProperties[ShopLoadoutPrimaryKey], -1);
                changed = true;
            }
            if (player.CustomProperties.ContainsKey(ShopLoadoutPistolKey))
            {
                pistolId = ToIntProperty(player.CustomProperties[ShopLoadoutPistolKey], -1);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Convert.ToInt32 accepts boxed numbers and numeric strings; anything that throws yields
        /// the fallback. Example: "7" gives 7 and "abc" gives -1.
        /// </summary>
        private static int ToIntProperty(object value, int fallback)
        {
            if (value == null)
                return fallback;
            try
            {
                return System.Convert.ToInt32(value);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Narrower than IsGrenadeShopWeapon: besides GrenadeUtil and the Grenade or Special class,
        /// only names containing "grenade" or its Russian stem count.
        /// </summary>
        private static bool IsGrenadeDisplayWeapon(PlayerWeapon pw)
        {
            if (pw == null)
                return false;
            if (GrenadeUtil.IsGrenadeWeapon(pw))
                return true;
            if (pw.WeaponType1 == WeaponClass.Grenade || pw.WeaponType1 == WeaponClass.Special)
                return true;
            string name = (pw.WeaponName ?? "").ToLowerInvariant();
            return name.Contains("grenade") || name.Contains("гранат");
        }
        
        /// <summary>
        /// Returns the first inventory item whose class matches exactly, or null.
        /// </summary>
        private PlayerWeapon GetWeaponByClass(PlayerWeaponManager weaponManager, WeaponClass weaponClass)
        {
            if (weaponManager == null || weaponManager.PlayerInventory == null)
                return null;
            foreach (var item in weaponManager.PlayerInventory)
            {
                PlayerWeapon pw = item != null ? item.GetComponent<PlayerWeapon>() : null;
                if (pw == null) continue;
                if (pw.WeaponType1 == weaponClass)
                    return pw;
            }
            return null;
        }

        /// <summary>
        /// Returns the first primary-class item that is not grenade-like, in inventory order.
        /// </summary>
        private PlayerWeapon GetPrimaryWeapon(PlayerWeaponManager weaponManager)
        {
            if (weaponManager == null || weaponManager.PlayerInventory == null)
                return null;
            PlayerWeapon best = null;
            foreach (var item in weaponManager.PlayerInventory)
            {
                PlayerWeapon pw = item != null ? item.GetComponent<PlayerWeapon>() : null;
                if (pw == null) continue;
                if (!IsPrimaryWeaponClass(pw.WeaponType1)) continue;
                if (IsGrenadeDisplayWeapon(pw)) continue;
                if (best == null)
                    best = pw;
            }
            return best;
        }

        /// <summary>
        /// Grenade-like weapons return null here, so they never appear in a primary or pistol slot.
        /// </summary>
        private Sprite GetWeaponIconById(int weaponId)
        {
            if (weaponId < 0 || GameManager.instance == null || GameManager.instance.AllGameWeapons == null)
                return null;
            if (weaponId >= GameManager.instance.AllGameWeapons.Length)
                return null;
            Gameplay.Weapon wd = GameManager.instance.AllGameWeapons[weaponId];
            if (wd == null || IsGrenadeShopWeapon(wd))
                return null;
            return wd.GetIconWhite();
        }

        /// <summary>
        /// Valid only for an in-range, non-null catalog entry of a primary class that is not
        /// grenade-like.
        /// </summary>
        private static bool IsPrimaryWeaponId(int weaponId)
        {
            var w = GameManager.instance?.AllGameWeapons;
            if (w == null || weaponId < 0 || weaponId >= w.Length || w[weaponId] == null)
                return false;
            return IsPrimaryWeaponClass(w[weaponId].WeaponType) && !IsGrenadeShopWeapon(w[weaponId]);
        }

        private static bool IsPistolWeaponId(int weaponId)
        {
            var w = GameManager.instance?.AllGameWeapons;
            return w != null && weaponId >= 0 && weaponId < w.Length && w[weaponId] != null &&
                   w[weaponId].WeaponType == WeaponClass.Pistol;
        }

        private Sprite GetWeaponIcon(PlayerWeapon playerWeapon)
        {
            if (playerWeapon == null || GameManager.instance == null || GameManager.instance.AllGameWeapons == null)
                return null;
            
            int weaponID = playerWeapon.WeaponID;
            if (weaponID < 0 || weaponID >= GameManager.instance.AllGameWeapons.Length)
                return null;
            
            Gameplay.Weapon weaponData = GameManager.instance.AllGameWeapons[weaponID];
            if (weaponData == null)
                return null;
            
            return weaponData.GetIconWhite();
        }
        
        /// <summary>
        /// An empty result makes both avatar loaders show the default avatar without any download.
        /// </summary>
        private string GetAvatarUrl(MultiplayerPlayer player)
        {
            if (player == null || player.CustomProperties == null || !player.CustomProperties.ContainsKey("avatarUrl"))
                return string.Empty;
            
            object avatarObj = player.CustomProperties["avatarUrl"];
            if (avatarObj == null)
                return string.Empty;
            
            return avatarObj.ToString();
        }

        /// <summary>
        /// Returns 0 when the "userId" property is missing or not convertible, which sends avatar
        /// loading down the URL-keyed path.
        /// </summary>
        private static int GetPhotonUserId(MultiplayerPlayer player)
        {
            if (player == null || player.CustomProperties == null || !player.CustomProperties.ContainsKey("userId"))
                return 0;
            try { return System.Convert.ToInt32(player.CustomProperties["userId"]); }
            catch { return 0; }
        }

        /// <summary>
        /// The "avatar_version" key is checked before "avatarVersion"; the first value that
        /// converts wins, otherwise 0.
        /// </summary>
        private static int GetPhotonAvatarVersion(MultiplayerPlayer player)
        {
            if (player == null || player.CustomProperties == null)
                return 0;
            if (player.CustomProperties.ContainsKey("avatar_version"))
            {
                try { return System.Convert.ToInt32(player.CustomProperties["avatar_version"]); } catch { }
            }
            if (player.CustomProperties.ContainsKey("avatarVersion"))
            {
                try { return System.Convert.ToInt32(player.CustomProperties["avatarVersion"]); } catch { }
            }
            return 0;
        }

        /// <summary>
        /// Order: empty URL uses the default sprite; a cache hit is used at once; otherwise the
        /// avatar is downloaded by user ID and version, or by URL when there is no ID. After the
        /// wait the target is checked again, because it may have been destroyed meanwhile.
        /// </summary>
        private IEnumerator LoadAvatarToImage(string avatarUrl, Image target, MultiplayerPlayer player = null)
        {
            if (target == null)
                yield break;

            if (string.IsNullOrEmpty(avatarUrl))
            {
                target.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
                target.gameObject.SetActive(true);
                target.preserveAspect = true;
                yield break;
            }

            int uid = GetPhotonUserId(player);
            int ver = GetPhotonAvatarVersion(player);
            if (TryGetCachedAvatarSprite(uid, ver, avatarUrl, out Sprite cachedSprite))
            {
                target.sprite = cachedSprite;
                target.gameObject.SetActive(true);
                target.preserveAspect = true;
                yield break;
            }
            Texture2D downloadedTex = null;
            if (uid > 0)
            {
                yield return UnifiedImageCache.DownloadAvatarCoroutine(uid, ver, avatarUrl, (Texture2D t) => downloadedTex = t);
            }
            else
            {
                yield return UnifiedImageCache.DownloadUrlCoroutine(avatarUrl, "avatar_", (Texture2D t) => downloadedTex = t);
            }

            if (target == null)
                yield break;

            // The sprite is read back from the cache after download rather than built from the
            // texture here; a failed download or cache miss shows the default avatar.
            Sprite finalSprite = downloadedTex != null && TryGetCachedAvatarSprite(uid, ver, avatarUrl, out Sprite loadedSprite)
                ? loadedSprite
                : UnifiedImageCache.GetDefaultAvatarSprite();

            target.sprite = finalSprite;
            target.gameObject.SetActive(true);
            target.preserveAspect = true;
        }
        
        /// <summary>
        /// Same flow as LoadAvatarToImage, but writes through the card's SetAvatarSprite.
        /// </summary>
        private IEnumerator LoadAvatarToCard(string avatarUrl, PlayerWeaponsItemUI card, MultiplayerPlayer player = null)
        {
            if (card == null)
                yield break;

            if (string.IsNullOrEmpty(avatarUrl))
            {
                card.SetAvatarSprite(UnifiedImageCache.GetDefaultAvatarSprite());
                yield break;
            }

            int uid = GetPhotonUserId(player);
            int ver = GetPhotonAvatarVersion(player);
            if (TryGetCachedAvatarSprite(uid, ver, avatarUrl, out Sprite cachedSprite))
            {
                card.SetAvatarSprite(cachedSprite);
                yield break;
            }
            Texture2D downloadedTex = null;
            if (uid > 0)
            {
                yield return UnifiedImageCache.DownloadAvatarCoroutine(uid, ver, avatarUrl, (Texture2D t) => downloadedTex = t);
            }
            else
            {
                yield return UnifiedImageCache.DownloadUrlCoroutine(avatarUrl, "avatar_", (Texture2D t) => downloadedTex = t);
            }

            if (card == null)
                yield break;

            Sprite finalSprite = downloadedTex != null && TryGetCachedAvatarSprite(uid, ver, avatarUrl, out Sprite loadedSprite)
                ? loadedSprite
                : UnifiedImageCache.GetDefaultAvatarSprite();

            card.SetAvatarSprite(finalSprite);
        }

        private static bool TryGetCachedAvatarSprite(int userId, int avatarVersion, string avatarUrl, out Sprite sprite)
        {
            // При известном userId ключ кеша учитывает версию аватара.
            if (userId > 0)
                return UnifiedImageCache.TryGetAvatarSprite(userId, avatarVersion, avatarUrl, out sprite);
            // Without a user ID the cache is keyed by URL with the "avatar_" prefix.
            return UnifiedImageCache.TryGetSprite(avatarUrl, out sprite, "avatar_");
        }
        
        /// <summary>
        /// A cached manager that has since been destroyed compares as null and is looked up again.
        /// </summary>
        private PlayerWeaponManager GetWeaponManagerForPlayer(MultiplayerPlayer player)
        {
            if (player == null)
                return null;

            if (_wmCache.TryGetValue(player.ID, out PlayerWeaponManager cached) && cached != null)
                return cached;

            PlayerWeaponManager resolved = ResolveWeaponManagerForPlayer(player);
            if (resolved != null)
                _wmCache[player.ID] = resolved;
            return resolved;
        }

        /// <summary>
        /// Tries the TagObject itself, its children (inactive included) and its parents. Only if
        /// that fails does it scan every PlayerWeaponManager and then every PlayerStats for a
        /// photon view owned by this player ID; results are cached by the caller.
        /// </summary>
        private PlayerWeaponManager ResolveWeaponManagerForPlayer(MultiplayerPlayer player)
        {
            if (player == null)
                return null;

            GameObject wmSearchRoot = player.TagObject as GameObject;
            if (wmSearchRoot != null)
            {
                var wm = wmSearchRoot.GetComponent<PlayerWeaponManager>();
                if (wm != null)
                    return wm;
                wm = wmSearchRoot.GetComponentInChildren<PlayerWeaponManager>(true);
                if (wm != null)
                    return wm;
                wm = wmSearchRoot.GetComponentInParent<PlayerWeaponManager>();
                if (wm != null)
                    return wm;
            }

            foreach (var wm in FindObjectsByType<PlayerWeaponManager>(FindObjectsSortMode.None))
            {
                if (wm == null || wm.PlayerPhotonView == null)
                    continue;
                if (wm.PlayerPhotonView.owner != null && wm.PlayerPhotonView.owner.ID == player.ID)
                    return wm;
            }

            foreach (var stats in FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            {
                if (stats == null || stats.PlayerPhotonView == null)
                    continue;
                if (stats.PlayerPhotonView.owner != null && stats.PlayerPhotonView.owner.ID == player.ID)
                {
                    var wm = stats.GetComponent<PlayerWeaponManager>();
                    if (wm != null)
                        return wm;
                    wm = stats.GetComponentInChildren<PlayerWeaponManager>(true);
                    if (wm != null)
                        return wm;
                    wm = stats.GetComponentInParent<PlayerWeaponManager>();
                    if (wm != null)
                        return wm;
                }
            }

            return null;
        }

        private static void InvalidateWeaponManagerCache()
        {
            _wmCache.Clear();
            _wmCacheUntil = 0f;
        }
        
        /// <summary>
        /// Adds a CanvasGroup to the panel if none exists, so fades always have a target.
        /// </summary>
        private void EnsureShopCanvasGroup()
        {
            if (ShopPanel == null)
                return;
            shopCanvasGroup = ShopPanel.GetComponent<CanvasGroup>();
            if (shopCanvasGroup == null)
                shopCanvasGroup = ShopPanel.AddComponent<CanvasGroup>();
        }

        /// <summary>
        /// Combat HUD is blocked while the shop or spawn menu is showing, and whenever the local
        /// player is dead or has no team.
        /// </summary>
        private bool CanShowCombatHud()
        {
            if (isShopOpen)
                return false;
            if (InGameUI.instance != null && InGameUI.instance.IsSpawnMenuVisible())
                return false;
            if (GameManager.instance == null || !GameManager.instance.IsAlive || !GameManager.instance.HasTeam)
                return false;
            return true;
        }

        /// <summary>
        /// Exactly one button ends up in the selected colour: the grenade button when that flag is
        /// set, otherwise the button of currentSelectedCategory.
        /// </summary>
        private void HighlightCategoryButtons()
        {
            foreach (var kvp in categoryButtons)
            {
                if (!IsLive(kvp.Value)) continue;
                Image[] images = kvp.Value.GetComponentsInChildren<Image>();
                Image image = images.Length > 1 ? images[1] : (images.Length > 0 ? images[0] : null);
                if (image != null)
                    image.color = !_grenadeCategorySelected && kvp.Key == currentSelectedCategory
                        ? SelectedCategoryColor
                        : DefaultCategoryColor;
            }
            if (_grenadeCategoryButton != null)
            {
                Image[] images = _grenadeCategoryButton.GetComponentsInChildren<Image>();
                Image image = images.Length > 1 ? images[1] : (images.Length > 0 ? images[0] : null);
                if (image != null)
                    image.color = _grenadeCategorySelected ? SelectedCategoryColor : DefaultCategoryColor;
            }
        }
        
        /// <summary>
        /// A request to show is ignored when combat HUD is not allowed; showing also forces the
        /// HUD's CanvasGroup fully opaque and clickable.
        /// </summary>
        private void SetHudVisible(bool visible)
        {
            if (visible && !CanShowCombatHud())
                return;
            if (InGameUI.instance == null)
                return;
            if (!visible)
            {
                InGameUI.instance.SetCombatHudVisibleForOverlay(false);
                ControlsSceneUIBridge.Instance?.RefreshControlsAvailability();
                return;
            }
            InGameUI.instance.SetCombatHudVisibleForOverlay(true);
            ControlsSceneUIBridge.Instance?.RefreshControlsAvailability();
            GameObject hud = InGameUI.instance.PlayerHUDPanel;
            if (hud == null)
                return;
            hudCanvasGroup = hud.GetComponent<CanvasGroup>();
            if (hudCanvasGroup == null)
                hudCanvasGroup = hud.AddComponent<CanvasGroup>();
            hudCanvasGroup.alpha = 1f;
            hudCanvasGroup.interactable = true;
            hudCanvasGroup.blocksRaycasts = true;
        }
        
        /// <summary>
        /// True only when the local player's object has PlayerStats that report alive with health
        /// above zero.
        /// </summary>
        private bool ShouldRestoreHud()
        {
            GameObject playerObj = MultiplayerNetwork.player?.TagObject as GameObject;
            if (playerObj == null)
                return false;
            PlayerStats stats = playerObj.GetComponent<PlayerStats>();
            return stats != null && stats.isAlive && stats.PlayerHealth > 0;
        }
        
        private bool CanUseShop()
        {
            if (GameManager.instance == null)
                return false;
            // Two modes never allow the shop.
            if (GameManager.instance.IsNew2027GameMode())
                return false;
            if (GameManager.instance.IsStalkerGameModeActive())
                return false;
            // Outside an active match the shop opens only in bomb mode when the zone registry
            // allows warmup buying.
            bool bombWarmupShop = GameManager.instance.IsBombGameModeActive()
                && BmMapZoneRegistry.IsBombWarmupShopAllowed();
            if (!GameManager.instance.MatchActive && !bombWarmupShop)
                return false;
            if (GameManager.instance.IsBombGameModeActive())
            {
                var bm = BombManager.Instance;
                if (bm == null)
                    return false;
                string phase = bm.ServerPhase ?? "";
                // In the bomb lobby phase buying needs warmup permission and either a living
                // player or a player alone in the room.
                if (bm.IsBombLobbyPhase())
                    return BmMapZoneRegistry.IsBombWarmupShopAllowed()
                        && (GameManager.instance.IsAlive || BmMapZoneRegistry.IsSoloInBombRoom());
                // Freeze allows buying anywhere until the deadline, starting a window first if
                // none exists.
                if (string.Equals(phase, "freeze", System.StringComparison.Ordinal))
                {
                    if (_freezeBuyWindowEnd < 0f)
                        NotifyRoundBuyWindowStarted(roundBuyWindowTotalSec);
                    return IsWithinRoundBuyWindow();
                }
                // Active allows buying only inside the deadline and only while the local player
                // stands in a buy zone; any other phase forbids it.
                if (string.Equals(phase, "active", System.StringComparison.Ordinal))
                {
                    if (_freezeBuyWindowEnd < 0f)
                        NotifyRoundBuyWindowStarted(roundBuyWindowTotalSec);
                    if (!IsWithinRoundBuyWindow())
                        return false;
                    return BmMapZoneRegistry.IsLocalPlayerInBuyZone();
                }
                return false;
            }
            // TDM needs the loadout option on and the player in a buy zone; every other mode only
            // needs a living player.
            if (GameManager.instance.CurrentGameType != null &&
                GameManager.instance.CurrentGameType.GameTypeLoadName == "TDM")
                return GameManager.instance.AllowLoadout
                    && BmMapZoneRegistry.IsLocalPlayerInBuyZone();
            return ShouldRestoreHud();
        }

        /// <summary>Кнопка КУПИТЬ: доступен ли магазин сейчас.</summary>
        public bool CanUseShopButton()
        {
            return CanUseShop();
        }

        /// <summary>Открыть магазин при входе в freeze, как только игрок жив и магазин доступен.</summary>
        public void TryOpenShopForBombFreeze()
        {
            // Ignored while open; otherwise starts a polling coroutine that retries until the shop
            // can open or freeze ends.
            if (isShopOpen)
                return;
            StartCoroutine(TryOpenShopForBombFreezeRoutine());
        }

        /// <summary>
        /// Checks every 0.15 s up to 60 times, about 9 s, and stops early as soon as the phase
        /// leaves freeze.
        /// </summary>
        private IEnumerator TryOpenShopForBombFreezeRoutine()
        {
            for (int i = 0; i < 60; i++)
            {
                yield return new WaitForSeconds(0.15f);
                if (BombManager.Instance == null || !string.Equals(BombManager.Instance.ServerPhase, "freeze", System.StringComparison.Ordinal))
                    yield break;
                if (IsLocalPlayerAliveForShop() && CanUseShop())
                {
                    OpenShop();
                    BmDiag.Log("shop_open", "магазин открыт (freeze)");
                    yield break;
                }
            }
            BmDiag.Warn("магазин не открылся за 9с freeze (фаза/живой игрок/CanUseShop)");
        }

        private static bool IsLocalPlayerAliveForShop()
        {
            GameObject playerObj = MultiplayerNetwork.player?.TagObject as GameObject;
            if (playerObj == null)
                return false;
            PlayerStats stats = playerObj.GetComponent<PlayerStats>();
            return stats != null && stats.isAlive && stats.PlayerHealth > 0;
        }
        
        /// <summary>
        /// True when the shop is no longer usable or the end-game panel is active.
        /// </summary>
        private bool ShouldForceCloseShop()
        {
            if (!CanUseShop())
                return true;
            if (InGameUI.instance != null && InGameUI.instance.EndGamePanel != null && InGameUI.instance.EndGamePanel.activeSelf)
                return true;
            return false;
        }
        
        /// <summary>
        /// Returns -1 and an empty set when the player object or inventory is missing, so all cards
        /// then show as unowned.
        /// </summary>
        private void GetLocalWeaponState(out int equippedWeaponId, out HashSet<int> ownedWeaponIds)
        {
            equippedWeaponId = -1;
            ownedWeaponIds = new HashSet<int>();

            GameObject playerObj = MultiplayerNetwork.player?.TagObject as GameObject;
            if (playerObj == null)
                return;

            PlayerWeaponManager weaponManager = playerObj.GetComponent<PlayerWeaponManager>();
            if (weaponManager == null || weaponManager.PlayerInventory == null)
                return;

            for (int i = 0; i < weaponManager.PlayerInventory.Count; i++)
            {
                var item = weaponManager.PlayerInventory[i];
                PlayerWeapon pw = item != null ? item.GetComponent<PlayerWeapon>() : null;
                if (pw == null)
                    continue;
                ownedWeaponIds.Add(pw.WeaponID);
            }

            if (weaponManager.CurrentWeapon != null)
            {
                PlayerWeapon equippedPw = weaponManager.CurrentWeapon.GetComponent<PlayerWeapon>();
                if (equippedPw != null)
                    equippedWeaponId = equippedPw.WeaponID;
            }
        }
        
        /// <summary>
        /// Non-interactive during the fade and set to the final state at the end. Example: duration
        /// 0.2 with 0.05 s frames gives alpha 0.25, 0.5, 0.75, 1 on the way up; the last step may
        /// overshoot the time and Lerp clamps it.
        /// </summary>
        private IEnumerator FadeCanvasGroup(CanvasGroup group, float from, float to, float duration, bool makeInteractiveAtEnd)
        {
            if (group == null)
                yield break;

            duration = Mathf.Max(0.01f, duration);
            float t = 0f;

            group.alpha = from;
            group.interactable = false;
            group.blocksRaycasts = false;

            while (t < duration)
            {
                t += Time.unscaledDeltaTime;
                group.alpha = Mathf.Lerp(from, to, t / duration);
                yield return null;
            }

            group.alpha = to;
            group.interactable = makeInteractiveAtEnd;
            group.blocksRaycasts = makeInteractiveAtEnd;
        }

        /// <summary>
        /// A null icon hides the image; a real icon is shown untinted with its aspect ratio kept.
        /// </summary>
        private void ConfigureWeaponIcon(Image target, Sprite icon)
        {
            if (target == null)
                return;
            target.sprite = icon;
            target.gameObject.SetActive(icon != null);
            if (icon != null)
            {
                target.color = Color.white;
                target.preserveAspect = true;
            }
        }

        /// <summary>
        /// Hiding records each enabled weapon-layer renderer it turns off; showing re-enables only
        /// those recorded and clears the list.
        /// </summary>
        private void SetLocalPlayerViewForShop(bool hideForShop)
        {
            GameObject playerObj = MultiplayerNetwork.player?.TagObject as GameObject;
            if (playerObj == null)
                return;

            if (hideForShop)
            {
                hiddenWeaponLayerRenderers.Clear();
                var renderers = playerObj.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r == null || !r.enabled)
                        continue;
                    if (r.gameObject.layer != WeaponLayerId)
                        continue;

                    r.enabled = false;
                    hiddenWeaponLayerRenderers.Add(r);
                }
                return;
            }

            for (int i = 0; i < hiddenWeaponLayerRenderers.Count; i++)
            {
                Renderer r = hiddenWeaponLayerRenderers[i];
                if (r != null)
                    r.enabled = true;
            }
            hiddenWeaponLayerRenderers.Clear();
        }

        private static bool UseShopPostBlur()
        {
            // На мобильных платформах blur фона отключён из-за нагрузки на GPU и память.
            return !Application.isMobilePlatform;
        }

        /// <summary>
        /// Full control freeze is lifted, but movement stays locked if the bomb phase still
        /// requires it; joystick and axes are released so no held input carries over.
        /// </summary>
        private void RestoreInputLocksAfterShop()
        {
            if (PlayerInputManager.instance != null)
            {
                // В bomb-режиме блокировка движения сохраняется, пока её требует фаза раунда.
                bool lockAfterShop = BombManager.ShouldLockPlayerMovement();
                PlayerInputManager.instance.FreezeMovementOnly = lockAfterShop;
                PlayerInputManager.instance.FreezePlayerControls = false;
                PlayerInputManager.instance.inputMobile?.ReleaseJoystickAndLook();
                PlayerInputManager.instance.InputX = 0f;
                PlayerInputManager.instance.InputY = 0f;
            }

            if (InGameUI.instance != null)
            {
                // Cursor and input restoration goes through InGameUI when it exists, otherwise the
                // cursor is simply locked.
                InGameUI.instance.RestoreInputAfterShopClose();
            }
            else if (GameManager.instance != null)
            {
                GameManager.instance.SetCursorLock(true);
            }
            ControlsSceneUIBridge.Instance?.RefreshControlsAvailability();
        }
        
        /// <summary>
        /// Binds the first child Button, other than the card root, whose name contains "info"; old
        /// listeners are removed first so repeated binding never stacks handlers.
        /// </summary>
        private void ConfigureWeaponInfoButton(GameObject cardGO, int weaponID)
        {
            if (cardGO == null)
                return;

            var buttons = cardGO.GetComponentsInChildren<Button>(true);
            for (int i = 0; i < buttons.Length; i++)
            {
                Button b = buttons[i];
                if (b == null || b.gameObject == cardGO)
                    continue;

                string n = b.name.ToLowerInvariant();
                if (!n.Contains("info"))
                    continue;

                int capturedID = weaponID;
                b.onClick.RemoveAllListeners();
                b.onClick.AddListener(() => ShowWeaponParameters(capturedID));
                return;
            }
        }
        
        /// <summary>
        /// Price shows only in bomb mode, otherwise "$0"; armour penetration always shows a fixed
        /// placeholder text.
        /// </summary>
        private void ShowWeaponParameters(int weaponID)
        {
            if (GameManager.instance == null || GameManager.instance.AllGameWeapons == null)
                return;
            if (weaponID < 0 || weaponID >= GameManager.instance.AllGameWeapons.Length)
                return;

            Gameplay.Weapon weapon = GameManager.instance.AllGameWeapons[weaponID];
            if (weapon == null)
                return;

            SafeSetActive(ParametersPanel, true);
            SafeSetImageSprite(ParametersWeaponImage, weapon.GetIconPreview());
            int price = GameManager.instance.IsBombGameModeActive()
                ? GameManager.instance.GetBombModeWeaponPrice(weaponID)
                : 0;
            SafeSetText(ParametersCostValueText, price > 0 ? $"${price}" : "$0");
            SafeSetText(ParametersArmorPenetrationValueText, "в разработке");

            int magazineAmmo = 0;
            int ammoTotal = 0;
            TryGetWeaponAmmoValues(weapon, out magazineAmmo, out ammoTotal);
            SafeSetText(ParametersMagazineAmmoText, magazineAmmo.ToString());
            SafeSetText(ParametersAmmoText, ammoTotal.ToString());
        }

        /// <summary>
        /// Reads the first-person prefab, or the third-person one if absent, and its PlayerWeapon
        /// on the root or a child. Example: ClipSize 30 and Clips 3 give 30 in the magazine and 90
        /// in total; negative results clamp to 0.
        /// </summary>
        private void TryGetWeaponAmmoValues(Gameplay.Weapon weapon, out int magazineAmmo, out int ammoTotal)
        {
            magazineAmmo = 0;
            ammoTotal = 0;
            if (weapon == null)
                return;

            GameObject weaponPrefab = weapon.FirstPersonPrefab != null
                ? weapon.FirstPersonPrefab
                : weapon.ThirdPersonPrefab;
            if (weaponPrefab == null)
                return;

            PlayerWeapon pw = weaponPrefab.GetComponent<PlayerWeapon>();
            if (pw == null)
                pw = weaponPrefab.GetComponentInChildren<PlayerWeapon>(true);
            if (pw == null)
                return;

            magazineAmmo = Mathf.Max(0, pw.ClipSize);
            ammoTotal = Mathf.Max(0, pw.ClipSize * pw.Clips);
        }
    }
}
