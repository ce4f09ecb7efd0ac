// Stand-in of the Unity UI package: Selectable (interactable flag, target graphic, transition and
// colours) and ColorBlock.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }

        public Color highlightedColor { get; set; }

        public Color pressedColor { get; set; }

        public Color selectedColor { get; set; }

        public Color disabledColor { get; set; }

        public float colorMultiplier { get; set; }

        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    [DisallowMultipleComponent]
    public class Selectable : UIBehaviour
    {
        /// <summary>
        /// Unity also has None, SpriteSwap and Animation; nothing is tinted here.
        /// </summary>
        public enum Transition
        {
            ColorTint = 1
        }

        public bool interactable { get; set; } = true;

        public Graphic targetGraphic { get; set; }

        public Transition transition { get; set; } = Transition.ColorTint;

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public Image image
        {
            get { return targetGraphic as Image; }
            set { targetGraphic = value; }
        }

        /// <summary>Makes this object the event system's selected object, as in the engine.</summary>
        public virtual void Select()
        {
            // Unity also returns while the event system is already selecting; that check is absent
            // here.
            if (EventSystem.current == null)
            {
                return;
            }
            EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }
}
