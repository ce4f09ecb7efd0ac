/*
 * On Awake, hands the serialized full-map RawImage to the serialized RadarManager and exposes both
 * references read-only. If either reference is unassigned, it logs an error and binds nothing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class RadarViewUI : MonoBehaviour
    {
        [SerializeField] private RadarManager radarManager;
        [SerializeField] private RawImage fullMapRawImage;

        public RadarManager RadarManager => radarManager;
        public RawImage FullMapRawImage => fullMapRawImage;

        /// <summary>
        /// Awake runs once as the component loads, so the binding is in place before any Start
        /// call.
        /// </summary>
        private void Awake()
        {
            if (radarManager == null)
            {
                Debug.LogError("[RadarViewUI] RadarManager is not assigned.", this);
                return;
            }

            if (fullMapRawImage == null)
            {
                Debug.LogError("[RadarViewUI] FullMapRawImage is not assigned.", this);
                return;
            }

            radarManager.BindFullMapImage(fullMapRawImage);
        }
    }
}
