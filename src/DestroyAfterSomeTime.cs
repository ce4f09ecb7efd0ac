/*
 * Destroys its own GameObject TimeBeforeDestroy seconds of scaled time after Start; the value is
 * read once, at Start.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class DestroyAfterSomeTime : MonoBehaviour
{
    public float TimeBeforeDestroy = 5;
    void Start()
    {
        StartCoroutine(DestroyAfterTime(TimeBeforeDestroy));
    }

    IEnumerator DestroyAfterTime(float DestroyTime)
    {
        yield return new WaitForSeconds(DestroyTime);
        Destroy(gameObject);
    }


}
