/*
 * Each frame turns this object to match the main camera's rotation so it faces the viewer. The
 * camera is looked up in Start, and again on any frame where the reference is missing.
 */
using UnityEngine;

namespace TallaFen.TS.UI
{
    public class CameraFacingBillboard : MonoBehaviour
    {
        private Camera mainCamera;

        private void Start()
        {
            mainCamera = Camera.main;
        }

        private void Update()
        {
            if (mainCamera == null)
            {
                mainCamera = Camera.main;
                if (mainCamera == null) return;
            }

            // Повернуть элемент лицом к камере
            transform.LookAt(transform.position + mainCamera.transform.rotation * Vector3.forward,
                          mainCamera.transform.rotation * Vector3.up);
        }
    }
}
