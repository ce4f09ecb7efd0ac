/*
 * Exposes its own GameObject as the panel root and an inspector-assigned PlayPanelBindings, with
 * no logic.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TallaFen.TS.UI
{
    public sealed class PlayController : MonoBehaviour
    {
        [SerializeField]
        private PlayPanelBindings panelBindings;

        public GameObject PanelRoot => gameObject;

        public PlayPanelBindings PanelBindings => panelBindings;
    }
}
