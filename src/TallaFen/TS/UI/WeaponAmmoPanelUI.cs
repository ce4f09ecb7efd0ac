/*
 * Exposes the ammo panel's serialized count texts, container and prefab to other code; only the
 * prefab can be replaced at runtime, through its setter.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class WeaponAmmoPanelUI : MonoBehaviour
    {
        [SerializeField] private Text ammoCountText;
        [SerializeField] private Text clipsCountText;
        [SerializeField] private Transform ammoContainer;
        [SerializeField] private GameObject ammoPrefab;

        public Text AmmoCountText => ammoCountText;
        public Text ClipsCountText => clipsCountText;
        public Transform AmmoContainer => ammoContainer;
        public GameObject AmmoPrefab { get => ammoPrefab; set => ammoPrefab = value; }
    }
}
