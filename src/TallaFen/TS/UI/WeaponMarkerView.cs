/*
 * Shows a marker for a weapon in the world. SetWeapon picks its icon from the GameManager weapon
 * table by id, and SetHighlighted tints the icon and arrow together. The distance and alpha
 * overrides scale the marker down and cap its opacity, then copy _currentAlpha onto a CanvasGroup
 * found in Awake, which also binds the icon and arrow images when the Inspector left them empty.
 */
using TallaFen.TS.Gameplay;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public class WeaponMarkerView : MarkerView
    {
        [SerializeField] private Image _iconImage;
        [SerializeField] private Image _arrowImage;
        [SerializeField] private Color _colorHighlighted = new(1f, 0.85f, 0.2f);
        [SerializeField] private Color _colorDefault = Color.white;

        /// <summary>
        /// Starts at -1 so the first SetWeapon with any non-negative id resolves an icon; a first
        /// call with -1 does nothing.
        /// </summary>
        private int _weaponId = -1;
        private CanvasGroup _canvasGroup;
        private float _dropTime;
        private bool _highlighted;

        private void Awake()
        {
            if (_iconImage == null)
            {
                Transform t = transform.Find("Icon");
                if (t != null) _iconImage = t.GetComponent<Image>();
                // With no Icon child Image, the marker's own Image becomes the icon.
                if (_iconImage == null) _iconImage = GetComponent<Image>();
            }
            if (_arrowImage == null)
            {
                Transform t = transform.Find("Arrow");
                if (t != null) _arrowImage = t.GetComponent<Image>();
            }
            _canvasGroup = GetComponent<CanvasGroup>();
        }

        public void SetWeapon(int weaponId, WeaponClass weaponClass)
        {
            if (_iconImage == null) return;
            // The id is recorded even when no sprite resolves, so the previous sprite stays, and a
            // repeat call with the same id does not try again.
            if (weaponId == _weaponId) return;
            _weaponId = weaponId;

            Sprite sprite = ResolveIcon(weaponId, weaponClass);
            if (sprite != null)
            {
                _iconImage.sprite = sprite;
            }
        }

        private static Sprite ResolveIcon(int weaponId, WeaponClass weaponClass)
        {
            GameManager gm = GameManager.instance;
            if (gm == null || gm.AllGameWeapons == null) return null;

            // Точное совпадение id.
            if (weaponId >= 0 && weaponId < gm.AllGameWeapons.Length && gm.AllGameWeapons[weaponId] != null)
                return gm.AllGameWeapons[weaponId].GetIconWhite();

            return null;
        }

        public void SetArrowEnabled(bool enabled)
        {
            if (_arrowImage != null && _arrowImage.enabled != enabled)
                _arrowImage.enabled = enabled;
        }

        public void SetHighlighted(bool highlight)
        {
            // _highlighted starts false, so a first SetHighlighted(false) returns early and leaves
            // the images' own colours as they are.
            if (_highlighted == highlight) return;
            _highlighted = highlight;

            Color tint = highlight ? _colorHighlighted : _colorDefault;
            if (_iconImage != null) _iconImage.color = tint;
            if (_arrowImage != null) _arrowImage.color = tint;
        }

        public void SetDropTime(float time)
        {
            _dropTime = time;
        }

        public override void SetObjectDistance(float distance)
        {
            if (Mathf.Approximately(_lastObjectDistance, distance)) return;

            base.SetObjectDistance(distance);
            // Shrinks relative to the base size, so 0.5 becomes 0.45 and 0.1 becomes 0.09, which
            // is clamped to 0.16. The scale below is uniform, z included.
            _currentSize = Mathf.Clamp(_currentSize * 0.9f, 0.16f, 0.65f);

            Vector3 scale = new(_currentSize, _currentSize, _currentSize);
            if (transform.localScale != scale)
            {
                transform.localScale = scale;
            }

            if (_canvasGroup != null && !Mathf.Approximately(_canvasGroup.alpha, _currentAlpha))
            {
                _canvasGroup.alpha = _currentAlpha;
            }
        }

        public override void SetAlpha(float alpha)
        {
            // Opacity is capped at 80%: SetAlpha(1) stores 0.8, and SetAlpha(0.5) stores 0.4.
            float targetAlpha = Mathf.Clamp01(alpha * 0.8f);
            if (!Mathf.Approximately(_currentAlpha, targetAlpha))
            {
                base.SetAlpha(targetAlpha);
            }
            if (_canvasGroup != null && !Mathf.Approximately(_canvasGroup.alpha, _currentAlpha))
            {
                _canvasGroup.alpha = _currentAlpha;
            }
        }

        public override void SetActive(bool enabled)
        {
            bool wasActive = gameObject.activeSelf;
            base.SetActive(enabled);
            // The images are switched along with the object, so re-enabling the object alone would
            // not reveal stale icons.
            if (_iconImage != null && _iconImage.enabled != enabled)
                _iconImage.enabled = enabled;
            if (_arrowImage != null && _arrowImage.enabled != enabled)
                _arrowImage.enabled = enabled;

            if (enabled && !wasActive)
            {
                // Resets to the capped full opacity of 0.8 and draws the marker above its siblings
                // each time it reappears.
                SetAlpha(1f);
                transform.SetAsLastSibling();
            }
        }
    }
}
