/*
 * Decides every frame whether the shop button is shown, and changes it only when the wanted state
 * differs from its current active state. TDM needs a living player inside a buy zone with loadout
 * allowed. The bomb modes BM, BMNO and BombMode follow BombManager's server phase: warmup, waiting
 * and warmup_countdown use the warmup rules, while freeze and active use a timed buy window. Any
 * other mode, a missing BombManager or the controls scene bridge hides the button.
 */
using UnityEngine;
using TallaFen.TS.Gameplay;
using TallaFen.TS.UI;

/// <summary>
/// Гейт кнопки «Магазин»: BM — в разминке и в окне покупки, открывающемся с началом freeze. TDM — в зоне покупки.
/// </summary>
public class BmBuyZoneShopGate : MonoBehaviour
{
    [SerializeField] private GameObject _shopButtonRoot;
    [SerializeField]
    private float _freezePhaseSec = 10f;
    /// <summary>
    /// With the defaults the window lasts 10 + 15 = 25 s of unscaled time, so entering freeze at
    /// 100 s closes the window at 125 s.
    /// </summary>
    [SerializeField]
    private float _postFreezeBuySec = 15f;

    /// <summary>
    /// Compared case-insensitively, so a change only in letter case is not a new phase. Warmup
    /// phases return before the update below, so this holds the last non-warmup phase.
    /// </summary>
    private string _lastPhase = "";
    /// <summary>
    /// Negative until the first freeze, so buyWindowOpen stays false before any round has started.
    /// </summary>
    private float _roundBuyWindowEnd = -1f;

    private float RoundBuyWindowTotalSec => _freezePhaseSec + _postFreezeBuySec;

    void Awake()
    {
        if (_shopButtonRoot == null && InGameUI.instance != null && InGameUI.instance.ShopOpenButton != null)
            _shopButtonRoot = InGameUI.instance.ShopOpenButton.gameObject;
        // Starts hidden so nothing shows before Update has judged the mode and phase.
        SetShopVisible(false);
    }

    void Update()
    {
        if (_shopButtonRoot == null) return;
        if (GameManager.instance == null || GameManager.instance.CurrentGameType == null) return;

        if (InGameUI.instance != null && InGameUI.instance.UseControlsSceneBridge)
        {
            if (_shopButtonRoot.activeSelf) SetShopVisible(false);
            return;
        }

        string mode = GameManager.instance.CurrentGameType.GameTypeLoadName;

        if (mode == "TDM")
        {
            bool tdmWant = GameManager.instance.IsAlive &&
                           !GameManager.instance.MatchEnded &&
                           BmMapZoneRegistry.IsLocalPlayerInBuyZone() &&
                           GameManager.instance.AllowLoadout;
            if (tdmWant != (_shopButtonRoot != null && _shopButtonRoot.activeSelf))
                SetShopVisible(tdmWant);
            return;
        }

        if (mode != "BM" && mode != "BMNO" && mode != "BombMode")
        {
            SetShopVisible(false);
            return;
        }

        var bm = BombManager.Instance;
        if (bm == null)
        {
            SetShopVisible(false);
            return;
        }

        // A null phase becomes empty, which matches neither freeze nor active, so the button ends
        // up hidden.
        string bmPhase = bm.ServerPhase ?? "";
        if (string.Equals(bmPhase, "warmup", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(bmPhase, "waiting", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(bmPhase, "warmup_countdown", System.StringComparison.OrdinalIgnoreCase))
        {
            bool want = !GameManager.instance.MatchEnded &&
                       BmMapZoneRegistry.IsBombWarmupShopAllowed() &&
                       (GameManager.instance.IsAlive || BmMapZoneRegistry.IsSoloInBombRoom());
            if (want != (_shopButtonRoot != null && _shopButtonRoot.activeSelf))
                SetShopVisible(want);
            return;
        }

        bool bmFreeze = string.Equals(bmPhase, "freeze", System.StringComparison.OrdinalIgnoreCase);
        bool bmActive = string.Equals(bmPhase, "active", System.StringComparison.OrdinalIgnoreCase);

        if (!string.Equals(bmPhase, _lastPhase, System.StringComparison.OrdinalIgnoreCase))
        {
            _lastPhase = bmPhase;
            if (bmFreeze) BeginRoundBuyWindow();
        }

        // Restarts the window when freeze outlasts it, so buying stays possible for the whole
        // freeze. It also covers freeze being seen again while _lastPhase already holds freeze.
        if (bmFreeze && _roundBuyWindowEnd <= Time.unscaledTime)
            BeginRoundBuyWindow();

        bool matchOk = GameManager.instance.MatchActive && !GameManager.instance.MatchEnded;
        // The window counts from the start of freeze, so active-phase buying gets only what is
        // left: a 10 s freeze leaves 15 s.
        bool buyWindowOpen = _roundBuyWindowEnd > Time.unscaledTime;
        bool inBuyZone = BmMapZoneRegistry.IsLocalPlayerInBuyZone();
        bool alive = GameManager.instance.IsAlive;

        // Во freeze магазин доступен без проверки зоны и жизни.
        bool wantShop = (bmFreeze && matchOk && buyWindowOpen) ||
                        (bmActive && matchOk && buyWindowOpen && inBuyZone && alive);

        if (wantShop != (_shopButtonRoot != null && _shopButtonRoot.activeSelf))
            SetShopVisible(wantShop);
    }

    private void BeginRoundBuyWindow()
    {
        float w = RoundBuyWindowTotalSec;
        _roundBuyWindowEnd = Time.unscaledTime + w;
        ShopMenu.instance?.NotifyRoundBuyWindowStarted(w);
    }

    /// <summary>
    /// Also sets the Button and CanvasGroup flags, so a hidden button cannot take input through
    /// either of them.
    /// </summary>
    private void SetShopVisible(bool visible)
    {
        if (_shopButtonRoot == null) return;
        _shopButtonRoot.SetActive(visible);
        var btn = _shopButtonRoot.GetComponent<UnityEngine.UI.Button>();
        if (btn != null) btn.interactable = visible;
        var cg = _shopButtonRoot.GetComponent<CanvasGroup>();
        if (cg != null)
        {
            cg.alpha = visible ? 1f : 0f;
            cg.interactable = visible;
            cg.blocksRaycasts = visible;
        }
    }
}
