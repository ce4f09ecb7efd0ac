/*
 * Shows a copy of the bomb weapon's prefab on the carrier's back while that player is the bomber,
 * the bomb is not planted, the bomb weapon is not in hand, and the view is not the local human
 * player's first-person view. LateUpdate calls Refresh every frame. Refresh resolves component
 * references, decides visibility, creates the back copy once, and reapplies its pose and scale
 * before activating it. The attach point is the third-person controller's dedicated point if set,
 * else a child under a humanoid chest or spine bone, else the weapon holder or the controller
 * itself.
 */
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;

/// <summary>
/// Бомба за спиной с учётом анимаций. Бомба в руках — только weapon rig (PlayerWeaponManager).
/// </summary>
[DisallowMultipleComponent]
public class BombCarrierVisual : MonoBehaviour
{
    private const string BackBoneName = "BombBackAttach";
    private TallaFen.TS.Player.PlayerMovementController _pmc;
    private TallaFen.TS.Player.PlayerWeaponManager _wm;
    private TallaFen.TS.Player.PlayerThirdPersonController _tpc;
    /// <summary>
    /// Created at most once while it exists; when not needed it is deactivated, not destroyed.
    /// </summary>
    private GameObject _backBomb;
    /// <summary>
    /// Cached bone child; cleared whenever the bone search fails so the next call searches again.
    /// </summary>
    private Transform _backAttach;

    private static readonly Vector3 BackAttachLocalPos = Vector3.zero;
    private static readonly Vector3 BackAttachLocalEuler = Vector3.zero;
    private static readonly Vector3 BackBombLocalEuler = Vector3.zero;
    /// <summary>
    /// Multiplies the computed uniform scale before it is clamped to the range 0.35 to
    /// backBombMaxScale.
    /// </summary>
    [SerializeField] private float backBombScaleMultiplier = 1f;
    [SerializeField] private float backBombMaxScale = 1.15f;

    private void Awake()
    {
        EnsureRefs();
    }

    private void LateUpdate()
    {
        Refresh();
    }

    private void EnsureRefs()
    {
        if (_pmc == null)
            _pmc = GetComponent<PlayerMovementController>();
        if (_wm == null)
            _wm = GetComponent<PlayerWeaponManager>();
        // The controller linked from the movement controller wins; a component on this object is
        // only the fallback.
        if (_tpc == null && _pmc != null)
            _tpc = _pmc.PlayerThirdPersonController;
        if (_tpc == null)
            _tpc = GetComponent<PlayerThirdPersonController>();
    }

    public void Refresh()
    {
        EnsureRefs();
        // Because this runs every LateUpdate, the pose and scale follow any change in the holder's
        // or bone's world scale.
        bool needBack = ShouldShowBackBomb();
        if (needBack)
        {
            // If creation fails (no prefab, no attach point), it is simply retried on the next
            // Refresh.
            if (_backBomb == null)
                TryCreateBackBomb();
            if (_backBomb != null)
            {
                ApplyBackBombPose(_backBomb.transform);
                _backBomb.SetActive(true);
            }
        }
        else if (_backBomb != null)
            _backBomb.SetActive(false);
    }

    /// <summary>Бомбер без бомбы в руках — модель за спиной; локальному игроку от первого лица не показываем.</summary>
    private bool ShouldShowBackBomb()
    {
        if (_pmc == null || GameManager.instance == null)
            return false;
        if (GameManager.instance.IsBombPlanted)
            return false;

        bool isBomber = _pmc.hasBomb;
        NetworkView pv = _pmc.PlayerPhotonView;
        BombManager bm = BombManager.Instance;
        // When the network owner and BombManager are available, its answer overrides the local
        // hasBomb flag.
        if (pv != null && pv.owner != null && bm != null)
            isBomber = bm.IsBomberPlayer(pv.owner);

        if (!isBomber)
            return false;
        // While the bomb is equipped the weapon rig shows it in hand, so the back copy hides to
        // avoid showing two bombs.
        if (_wm != null && _wm.IsBombWeaponEquippedNow())
            return false;
        if (IsLocalFirstPersonView())
            return false;
        return true;
    }

    private bool IsLocalFirstPersonView()
    {
        NetworkView pv = _pmc != null ? _pmc.PlayerPhotonView : null;
        // Only an owned view counts as local first person; remote players and views without a
        // NetworkView still see the back bomb.
        if (pv == null || !pv.isMine)
            return false;
        // Owned bots are not first-person players, so they keep the back bomb visible.
        if (_pmc.PlayerStatistics != null && _pmc.PlayerStatistics.IsClientBot)
            return false;
        if (ClientBotController.IsBotEntity(gameObject))
            return false;
        return true;
    }

    private void TryCreateBackBomb()
    {
        if (GameManager.instance == null || _tpc == null)
            return;

        int bombId = GameManager.instance.BombWeaponID;
        // The bomb id must index AllGameWeapons; a negative or out-of-range id means nothing is
        // created.
        if (bombId < 0 || GameManager.instance.AllGameWeapons == null || bombId >= GameManager.instance.AllGameWeapons.Length)
            return;

        Weapon bombW = GameManager.instance.AllGameWeapons[bombId];
        if (bombW == null)
            return;

        // The world-drop model is preferred; the third-person prefab is only used when it is
        // missing.
        GameObject prefab = bombW.WorldDropPrefab != null ? bombW.WorldDropPrefab : bombW.ThirdPersonPrefab;
        if (prefab == null)
            return;

        Transform backBone = ResolveBackAttach();
        if (backBone == null)
            return;

        _backBomb = Instantiate(prefab, backBone);
        _backBomb.name = "BombBackVisual";
        ApplyBackBombPose(_backBomb.transform);
        // Disabling colliders and removing rigidbodies and ThirdPersonWeapon components leaves the
        // copy as a pure visual with no physics or weapon behaviour.
        foreach (Collider col in _backBomb.GetComponentsInChildren<Collider>(true))
            col.enabled = false;
        foreach (Rigidbody rb in _backBomb.GetComponentsInChildren<Rigidbody>(true))
            Destroy(rb);
        foreach (ThirdPersonWeapon tpw in _backBomb.GetComponentsInChildren<ThirdPersonWeapon>(true))
            Destroy(tpw);

        // Only the root's layer is set; child objects keep the prefab's layers.
        _backBomb.layer = backBone.gameObject.layer;
    }

    private void ApplyBackBombPose(Transform bomb)
    {
        if (bomb == null)
            return;
        // After creation the parent is the attach point, so the parent is reused instead of
        // searching again.
        Transform backBone = bomb.parent != null ? bomb.parent : ResolveBackAttach();
        if (backBone == null)
            return;

        bomb.localPosition = Vector3.zero;
        bomb.localRotation = Quaternion.Euler(BackBombLocalEuler);

        Vector3 scaleFix = ResolveBackBombLocalScale(backBone);
        // The smallest axis ratio keeps the scale uniform. For example, ratios (1.2, 1.0, 0.9)
        // give 0.9, which with multiplier 1 stays 0.9. A ratio of 2 is clamped to 1.15. Zero,
        // negative or NaN falls back to 1.
        float uniform = Mathf.Min(scaleFix.x, scaleFix.y, scaleFix.z);
        if (uniform <= 0f || float.IsNaN(uniform))
            uniform = 1f;
        float finalScale = Mathf.Clamp(uniform * backBombScaleMultiplier, 0.35f, backBombMaxScale);
        bomb.localScale = Vector3.one * finalScale;
    }

    private Vector3 ResolveBackBombLocalScale(Transform backBone)
    {
        // The ratio of the in-hand holder's world scale to the bone's world scale makes the back
        // copy match the held bomb's size.
        Transform holder = _tpc != null ? _tpc.ThirdPersonWeaponHolder : null;
        if (holder == null || backBone == null)
            return Vector3.one;

        // Бомба на спине должна быть читаемой, поэтому делаем сопоставимый масштаб из holder->спина.
        Vector3 holderScale = holder.lossyScale;
        Vector3 boneScale = backBone.lossyScale;
        return new Vector3(
            SafeScaleRatio(holderScale.x, boneScale.x),
            SafeScaleRatio(holderScale.y, boneScale.y),
            SafeScaleRatio(holderScale.z, boneScale.z));
    }

    private static float SafeScaleRatio(float holderAxis, float boneAxis)
    {
        // A near-zero bone axis would divide by zero, so the holder axis is returned unscaled.
        if (Mathf.Approximately(boneAxis, 0f))
            return holderAxis;
        return holderAxis / boneAxis;
    }

    private Transform ResolveBackAttach()
    {
        // A dedicated attach point is used as is; its local transform is not reset.
        if (_tpc != null && _tpc.BombBackAttachPoint != null)
        {
            _backAttach = _tpc.BombBackAttachPoint;
            return _backAttach;
        }

        Animator anim = _tpc != null ? _tpc.PlayerThirdPersonAnimator : null;
        if (anim != null && anim.isHuman)
        {
            Transform spine1 = anim.GetBoneTransform(HumanBodyBones.UpperChest);
            if (spine1 == null)
                spine1 = anim.GetBoneTransform(HumanBodyBones.Chest);
            if (spine1 == null)
                spine1 = anim.GetBoneTransform(HumanBodyBones.Spine);

            if (spine1 != null)
            {
                // The cached child is reused while it still sits under the chosen bone. Otherwise
                // an existing child with that name is adopted, or a new one is created.
                if (_backAttach == null || _backAttach.parent != spine1)
                {
                    Transform found = spine1.Find(BackBoneName);
                    _backAttach = found != null ? found : new GameObject(BackBoneName).transform;
                    if (found == null)
                        _backAttach.SetParent(spine1, false);
                }

                // These are reset on every call, so the attach point stays at the bone's origin
                // with unit scale.
                _backAttach.localPosition = BackAttachLocalPos;
                _backAttach.localRotation = Quaternion.Euler(BackAttachLocalEuler);
                _backAttach.localScale = Vector3.one;
                return _backAttach;
            }
        }

        _backAttach = null;
        // Если кости не нашли — крепим к холдеру оружия, иначе к самому персонажу.
        if (_tpc != null && _tpc.ThirdPersonWeaponHolder != null)
            return _tpc.ThirdPersonWeaponHolder;
        return _tpc != null ? _tpc.transform : null;
    }

    private void OnDestroy()
    {
        // The copy hangs under a bone or holder, so it is destroyed explicitly together with this
        // component.
        if (_backBomb != null)
            Destroy(_backBomb);
    }
}
