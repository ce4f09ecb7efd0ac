/*
 * Gives a training target a hit reaction. A caller first registers a callback, a tag and two
 * sprites through SetCallback. Each OnHit then plays a short shrink-and-restore pulse on the
 * transform and invokes the callback. The stored sprites are not read by any method shown here.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Training mode button that reacts to being hit by projectiles
/// </summary>
public class TrainingButton : MonoBehaviour
{
    private System.Action onHitCallback;
    private string buttonTag;
    private Sprite selectedSprite;
    private Sprite deselectedSprite;
    private Vector3 originalScale;
    private float animationDuration = 0.3f;
    private float shrinkScale = 0.85f;

    public void SetCallback(System.Action callback, string tag, Sprite btnSprite, Sprite defSprite)
    {
        onHitCallback = callback;
        buttonTag = tag;
        selectedSprite = btnSprite;
        deselectedSprite = defSprite;
        // The base scale is captured only here, so SetCallback must run before the first hit;
        // otherwise the pulse scales from Vector3.zero.
        originalScale = transform.localScale;
    }

    /// <summary>
    /// Called when the button is hit by weapon fire
    /// </summary>
    public void OnHit()
    {
        // Play shrink animation
        StartCoroutine(PlayButtonAnimation());
        
        // The pulse has already started by this point, so a button without a callback still
        // animates, and only the log output differs.
        if (onHitCallback != null)
        {
            Debug.Log($"[Training] ✓✓✓ Button '{buttonTag}' was HIT by weapon fire! ✓✓✓");
            onHitCallback.Invoke();
        }
        else
        {
            Debug.LogWarning($"[Training] Button '{buttonTag}' hit but no callback assigned!");
        }
    }

    private IEnumerator PlayButtonAnimation()
    {
        // Shrink animation
        float elapsed = 0f;
        // Each half of the pulse lasts 0.15 seconds. At an elapsed time of 0.075, t is 0.5 and the
        // scale factor is 0.925. Lerp clamps t, so a last frame that overshoots stays at 0.85.
        while (elapsed < animationDuration / 2f)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / (animationDuration / 2f);
            float scale = Mathf.Lerp(1f, shrinkScale, t);
            transform.localScale = originalScale * scale;
            yield return null;
        }
        
        // Expand back
        elapsed = 0f;
        while (elapsed < animationDuration / 2f)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / (animationDuration / 2f);
            float scale = Mathf.Lerp(shrinkScale, 1f, t);
            transform.localScale = originalScale * scale;
            yield return null;
        }
        
        transform.localScale = originalScale;
    }
}
