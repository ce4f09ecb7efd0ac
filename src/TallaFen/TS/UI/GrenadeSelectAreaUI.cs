/*
 * Hands other code an Image set in the Unity Inspector, through a get-only property so callers
 * cannot reassign it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class GrenadeSelectAreaUI : MonoBehaviour
    {
        [SerializeField] private Image selectAreaImage;

        public Image SelectAreaImage => selectAreaImage;
    }
}
