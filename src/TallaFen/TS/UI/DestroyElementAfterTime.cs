/*
 * Destroys its own game object once UIElementDestroyTimer seconds of scaled game time have passed
 * after Start, using a coroutine that waits and then calls Destroy.
 */
using UnityEngine;
using System.Collections;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Компонент для автоматического уничтожения UI элементов через заданное время
    /// </summary>
    public class DestroyElementAfterTime : MonoBehaviour
    {
        [Header("Destroy Settings")]
        public float UIElementDestroyTimer = 2.0f;

        private void Start()
        {
            StartCoroutine(DestroyUIElement());
        }

        private IEnumerator DestroyUIElement()
        {
            yield return new WaitForSeconds(UIElementDestroyTimer);
            Destroy(gameObject);
        }
    }
}
