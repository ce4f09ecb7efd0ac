/*
 * Shows a player's marker on a UI canvas. Bind attaches the marker to a PlayerStats, sets the name
 * from the networked owner's nickname and stores the team colour, which SetPlayerSideColor later
 * applies to the label and name. Awake first fills any Inspector references left empty by
 * searching child paths. The distance, alpha, screen-position and activation overrides adjust the
 * base-class fields _currentSize and _currentAlpha, then copy them onto the RectTransform and
 * CanvasGroup, writing only values that changed. The scale set in SetScreenPosition is the
 * _currentSize left by the last SetObjectDistance call.
 */
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public class PlayerMarkerView : MarkerView
    {
        [SerializeField] private Color _ctColor = new(0.29f, 0.56f, 0.89f);
        [SerializeField] private Color _trColor = new(0.77f, 0.62f, 0.39f);
        [SerializeField] private Color _enemyColor = new(1f, 0.35f, 0.35f);
        [SerializeField] private Color _lowHpColor = new(1f, 0.4f, 0.4f);
        [SerializeField] private Color _hpColor = Color.white;
        [SerializeField] private Vector2 _screenOffsetPixels = new(0f, 6f);
        [SerializeField] private int _maxNameLength = 15;
        [SerializeField] private Image _label;
        [SerializeField] private Text _name;
        [SerializeField] private Text _hp;
        [SerializeField] private GameObject _infoPanel;
        [SerializeField] private CanvasGroup _infoPanelCanvas;

        public Image VisibilityLabel;
        public Image AimLabel;
        public Image FrustumImage;
        /// <summary>
        /// Starts at -1, which the 0..100 clamp in SetHp can never produce, so the first SetHp
        /// always writes the text.
        /// </summary>
        private int _currentHp = -1;
        private PlayerStats _target;
        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Read only by SetPlayerSideColor, so SetTeam or Bind must run first; until then it holds
        /// default(Color), which is transparent black.
        /// </summary>
        private Color _currentTeamColor;

        public PlayerStats Target => _target;

        private void Awake()
        {
            AutoBind();

            // Falls back to a CanvasGroup on the info panel itself, so SetInfoVisible can fade the
            // panel as well as toggle it.
            if (_infoPanel != null && _infoPanelCanvas == null)
            {
                _infoPanelCanvas = _infoPanel.GetComponent<CanvasGroup>();
            }
        }

        private void AutoBind()
        {
            // Если Inspector-бинд не задан — пробуем найти.
            if (_label == null)
            {
                _label = GetComponent<Image>();
            }
            if (_name == null)
            {
                // Tries the path under the Info container first, then a direct NameInfo child, so
                // both prefab layouts bind.
                Transform t = transform.Find("Info/NameInfo/Text") ?? transform.Find("NameInfo/Text");
                if (t != null) _name = t.GetComponent<Text>();
            }
            if (_hp == null)
            {
                Transform t = transform.Find("Info/NameInfo/Hp") ?? transform.Find("NameInfo/Hp");
                if (t != null) _hp = t.GetComponent<Text>();
            }
            if (_infoPanel == null)
            {
                Transform t = transform.Find("Info");
                if (t != null) _infoPanel = t.gameObject;
            }
        }

        public CanvasGroup CanvasGroup
        {
            get
            {
                if (_canvasGroup == null)
                {
                    _canvasGroup = GetComponent<CanvasGroup>();
                }
                return _canvasGroup;
            }
        }

        public void Bind(PlayerStats stats)
        {
            _target = stats;
            // Resets the HP cache so the new target's first SetHp redraws, even if it matches the
            // previous target's value.
            _currentHp = -1;
            if (stats == null)
            {
                SetInfoVisible(false);
                SetLabelVisible(false);
                return;
            }

            // Without a photon view or owner, the GameObject name is shown instead of a nickname.
            MultiplayerPlayer owner = stats.PlayerPhotonView != null ? stats.PlayerPhotonView.owner : null;
            string nick = owner != null ? owner.NickName : stats.gameObject.name;
            SetName(nick);
            SetTeam(stats.PlayerTeam);
        }

        public void SetTeam(MultiplayerTeams.Team team)
        {
            // Any team other than blue, including an unset one, gets the _trColor.
            _currentTeamColor = team == MultiplayerTeams.Team.blue ? _ctColor : _trColor;
        }

        public void SetPlayerSideColor(PlayerSide side)
        {
            // Enemy color for enemies; team color otherwise.
            Color c = side == PlayerSide.Enemy ? _enemyColor : _currentTeamColor;
            // The whole colour is replaced, alpha included, so an alpha set earlier by
            // SetLabelAlpha is lost whenever the side colour is reapplied.
            if (_label != null && _label.color != c) _label.color = c;
            if (_name != null && _name.color != c) _name.color = c;
        }

        public void SetLabelVisible(bool visible)
        {
            if (_label != null && _label.enabled != visible) _label.enabled = visible;
        }

        public void SetLabelAlpha(float alpha)
        {
            if (_label == null) return;
            Color c = _label.color;
            c.a = alpha;
            _label.color = c;
        }

        public void SetInfoVisible(bool visible)
        {
            if (_infoPanel != null && _infoPanel.activeSelf != visible)
                _infoPanel.SetActive(visible);
            // Hides the panel in two ways: it deactivates the GameObject and sets the CanvasGroup
            // alpha to 0 (or 1 when shown).
            if (_infoPanelCanvas != null && _infoPanelCanvas.alpha != (visible ? 1f : 0f))
                _infoPanelCanvas.alpha = visible ? 1f : 0f;
        }

        public void SetNameActive(bool active)
        {
            if (_name != null && _name.enabled != active) _name.enabled = active;
        }

        public void SetHpBarActive(bool active)
        {
            if (_hp != null && _hp.enabled != active) _hp.enabled = active;
        }

        public void SetName(string playerName)
        {
            if (_name == null || string.IsNullOrEmpty(playerName)) return;
            // A 20-character nickname with _maxNameLength 15 is cut to its first 15 characters,
            // with no ellipsis.
            if (playerName.Length > _maxNameLength)
            {
                playerName = playerName.Substring(0, _maxNameLength);
            }
            _name.text = playerName;
        }

        public void SetHp(int hp)
        {
            if (_hp == null) return;
            // A value of 130 shows "100%", and -5 shows "0%". Values from 0 to 24 use _lowHpColor,
            // and 25 or above uses _hpColor.
            hp = Mathf.Clamp(hp, 0, 100);
            if (_currentHp == hp) return;

            _currentHp = hp;
            _hp.text = hp + "%";
            _hp.color = hp < 25 ? _lowHpColor : _hpColor;
        }

        public override void SetObjectDistance(float distance)
        {
            // The 1.18 factor is applied to whatever _currentSize the base call leaves. Skipping
            // an unchanged distance stops it compounding without a fresh base call. For example,
            // 0.5 becomes 0.59, and 0.8 becomes 0.944, which is clamped to 0.88.
            if (Mathf.Approximately(_lastObjectDistance, distance)) return;

            base.SetObjectDistance(distance);
            _currentSize = Mathf.Clamp(_currentSize * 1.18f, 0.28f, 0.88f);
        }

        public override void SetAlpha(float alpha)
        {
            alpha = Mathf.Clamp01(alpha);
            // The base alpha is updated only on a change, but the CanvasGroup is checked on every
            // call, so it catches up if something else changed it.
            if (!Mathf.Approximately(_currentAlpha, alpha))
            {
                base.SetAlpha(alpha);
            }

            CanvasGroup group = CanvasGroup;
            if (group != null && !Mathf.Approximately(group.alpha, alpha))
            {
                group.alpha = alpha;
            }
        }

        public override void SetScreenPosition(Vector3 localPosition)
        {
            // Placement works only in canvas space; a plain Transform leaves the marker untouched.
            if (!(transform is RectTransform rectTransform))
            {
                return;
            }

            Vector3 targetScale = new(_currentSize, _currentSize, 1f);
            if (rectTransform.localScale != targetScale)
            {
                rectTransform.localScale = targetScale;
            }

            // With the default offset (0, 6), the marker sits 6 pixels above the projected point.
            Vector3 offset = localPosition + (Vector3)_screenOffsetPixels;
            // The threshold 0.0001 is a squared distance, so moves of under 0.01 units are
            // ignored.
            if ((rectTransform.localPosition - offset).sqrMagnitude > 0.0001f)
            {
                rectTransform.localPosition = offset;
            }
        }

        public override void SetActive(bool enabled)
        {
            // Read before the base call so only real transitions trigger the extra setup below.
            bool wasActive = gameObject.activeSelf;
            base.SetActive(enabled);

            if (enabled && !wasActive)
            {
                SetAlpha(1f);
                SetLabelVisible(true);
                // Moving the marker to last sibling draws it above other markers on the same
                // parent.
                transform.SetAsLastSibling();
            }
            else if (!enabled && wasActive)
            {
                SetInfoVisible(false);
                SetLabelVisible(false);
            }
        }

        /// <summary>
        /// SetPlayerSideColor handles only Enemy separately; Teammate and Neutral both get the team
        /// colour.
        /// </summary>
        public enum PlayerSide
        {
            Teammate,
            Enemy,
            Neutral
        }
    }
}
