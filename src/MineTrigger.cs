/*
 * Sends PlayerLandMine, with no argument, to any Player-tagged collider entering this trigger.
 */
using UnityEngine;

public class MineTrigger : MonoBehaviour
{
    void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Player"))
        {
            other.SendMessage("PlayerLandMine", SendMessageOptions.DontRequireReceiver);
        }
    }
}
