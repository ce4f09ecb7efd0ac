using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.Controls
{
    /// <summary>
    /// Applies the mobile HUD layout that MobileUIButtonEditor.SavePositions stores: per control
    /// name the keys _x/_y (position), _w/_h (size, applied as saved) and _a (alpha of its Image).
    /// Only keys that exist are applied, so an unsaved control keeps the scene's layout.
    /// </summary>
    public static class MobileUIButtonPositioner
    {
        public static void ApplyPositionsTo(FixedButton[] buttons)
        {
            if (buttons == null)
                return;
            foreach (FixedButton button in buttons)
            {
                if (button != null)
                    ApplyLayoutTo(button.GetComponent<RectTransform>());
            }
        }

        public static void ApplyLayoutTo(RectTransform rt)
        {
            if (rt == null)
                return;
            string keyBase = rt.name;
            if (PlayerPrefs.HasKey(keyBase + "_x") && PlayerPrefs.HasKey(keyBase + "_y"))
                rt.anchoredPosition = new Vector2(PlayerPrefs.GetFloat(keyBase + "_x"), PlayerPrefs.GetFloat(keyBase + "_y"));
            if (PlayerPrefs.HasKey(keyBase + "_w") && PlayerPrefs.HasKey(keyBase + "_h"))
            {
                rt.sizeDelta = new Vector2(PlayerPrefs.GetFloat(keyBase + "_w"), PlayerPrefs.GetFloat(keyBase + "_h"));
            }
            Image image = rt.GetComponent<Image>();
            if (image != null && PlayerPrefs.HasKey(keyBase + "_a"))
            {
                Color color = image.color;
                color.a = Mathf.Clamp01(PlayerPrefs.GetFloat(keyBase + "_a"));
                image.color = color;
            }
        }
    }
}
