/*
 * Holds a door's local pose at what it was when the component was enabled, undoing what an
 * animation clip writes each frame. The baseline is captured in Awake and on every OnEnable, or on
 * demand from the context menu. LateUpdate, which runs after animation is applied, copies the
 * chosen position axes back, and also the rotation when that is locked.
 */
using UnityEngine;

/// <summary>
/// Позу закрытой двери берёт из того, что уже настроено в инспекторе / префабе
/// (локальные position/rotation в момент Enable).
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(100)]
public class StalkerDoorAnimLock : MonoBehaviour
{
    [Tooltip("Запомнить localPosition при старте и не давать клипу её менять.")]
    [SerializeField] bool lockLocalPosition = true;

    [Tooltip("Если клип крутит не ту ось — можно зафиксировать и rotation.")]
    [SerializeField] bool lockRotation;

    [SerializeField] bool lockX = true;
    [SerializeField] bool lockY = true;
    [SerializeField] bool lockZ = true;

    Vector3 _baseLocalPos;
    Quaternion _baseLocalRot;

    void Awake()
    {
        CaptureBaseline();
    }

    /// <summary>
    /// Re-enabling recaptures the baseline, so whatever pose the door has at that moment becomes
    /// the new locked pose.
    /// </summary>
    void OnEnable()
    {
        CaptureBaseline();
    }

    [ContextMenu("Capture Baseline (закрытая поза)")]
    public void CaptureBaseline()
    {
        _baseLocalPos = transform.localPosition;
        _baseLocalRot = transform.localRotation;
    }

    void LateUpdate()
    {
        if (lockLocalPosition)
        {
            // Each axis can be left free, so the clip can still move the unlocked ones.
            var p = transform.localPosition;
            if (lockX) p.x = _baseLocalPos.x;
            if (lockY) p.y = _baseLocalPos.y;
            if (lockZ) p.z = _baseLocalPos.z;
            transform.localPosition = p;
        }

        if (lockRotation)
            transform.localRotation = _baseLocalRot;
    }
}
