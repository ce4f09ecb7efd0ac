/*
 * Holds a map card's logo, name text, select button and selected-state image, and
 * ResolveMissingReferences fills any field left unassigned by looking up a direct child with a
 * fixed name.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class MapSelectionCardView : MonoBehaviour
    {
        [SerializeField] private Image logoImage;
        [SerializeField] private Text mapNameText;
        [SerializeField] private Button selectButton;
        [SerializeField] private Image selectedToggle;

        public Image LogoImage => logoImage;
        public Text MapNameText => mapNameText;
        public Button SelectButton => selectButton;
        public Image SelectedToggle => selectedToggle;

        /// <summary>
        /// Fields already set are kept; a child that is missing or lacks the component leaves that
        /// field null, except for the button, which has a second lookup.
        /// </summary>
        public void ResolveMissingReferences()
        {
            if (logoImage == null)
            {
                logoImage = transform.Find("LOGO_MAP_LIST")?.GetComponent<Image>();
            }

            if (mapNameText == null)
            {
                mapNameText = transform.Find("Map_name")?.GetComponent<Text>();
            }

            if (selectButton == null)
            {
                selectButton = transform.Find("btn_select_map")?.GetComponent<Button>();
            }

            // Falls back to the first Button anywhere below this object, inactive ones included.
            if (selectButton == null)
            {
                selectButton = GetComponentInChildren<Button>(true);
            }

            if (selectedToggle == null)
            {
                selectedToggle = transform.Find("selected_map_toggle")?.GetComponent<Image>();
            }
        }
    }
}
