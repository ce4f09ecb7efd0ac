/*
 * Abstract base for screen markers that keeps alpha and size for subclasses, and touches the
 * transform or active state only when a value actually changes.
 */
using UnityEngine;

public abstract class MarkerView : MonoBehaviour
{
    protected float _currentAlpha = 1f;
    protected float _currentSize = 1f;
    /// <summary>
    /// NaN, so the first call always computes, because Approximately with NaN is false.
    /// </summary>
    protected float _lastObjectDistance = float.NaN;

    public virtual void SetObjectDistance(float distance)
    {
        if (Mathf.Approximately(_lastObjectDistance, distance)) return;
        _lastObjectDistance = distance;
        // Shrinks 0.01 per unit: distance 0 gives 0.72, 30 gives 0.42, and 52 or more gives the
        // 0.2 floor.
        _currentSize = Mathf.Clamp(0.72f - distance * 0.01f, 0.2f, 0.72f);
    }

    public virtual void SetScreenPosition(Vector3 localPosition)
    {
        if (transform is RectTransform rect)
        {
            if ((rect.localPosition - localPosition).sqrMagnitude > 0.0001f)
                rect.localPosition = localPosition;
        }
    }

    public virtual void SetAlpha(float alpha)
    {
        _currentAlpha = Mathf.Clamp01(alpha);
    }

    public virtual void SetActive(bool enabled)
    {
        if (gameObject.activeSelf != enabled)
            gameObject.SetActive(enabled);
    }
}
