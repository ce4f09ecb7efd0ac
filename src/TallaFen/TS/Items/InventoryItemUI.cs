using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.Accounts;

namespace TallaFen.TS.Items
{
    /// <summary>
    /// One cell of the inventory grid. A skin cell equips its skin on click (or takes it off when it is
    /// the equipped one); a case cell opens the case dialog. Either click clears the item's "new" flag.
    /// </summary>
    public class InventoryItemUI : MonoBehaviour
    {
        public enum ItemType
        {
            Skin,
            Case
        }

        public Image ItemIcon;
        public Image BlackOut;
        public Text Skin_Name;
        public GameObject EquippedMarker;
        public GameObject NewMarker;
        public Button ItemButton;

        private int itemId;
        private ItemType itemType;
        private Case caseData;

        public void Initialize(int id, InventoryController owner, Skin skinData, ItemType type)
        {
            Setup(id, type);
        }

        public void Initialize(int id, InventoryController owner, Case caseItem, ItemType type)
        {
            caseData = caseItem;
            Setup(id, type);
        }

        private void Setup(int id, ItemType type)
        {
            itemId = id;
            itemType = type;
            if (ItemButton == null)
                ItemButton = GetComponent<Button>();
            if (ItemButton != null)
            {
                ItemButton.onClick.RemoveListener(OnItemClicked);
                ItemButton.onClick.AddListener(OnItemClicked);
            }
            RefreshEquippedMarker();
        }

        /// <summary>Shows the equipped marker on the skin equipped on its weapon, and the "new" marker.</summary>
        public void RefreshEquippedMarker()
        {
            Inventory inventory = Inventory.instance;
            if (inventory == null)
                return;
            if (EquippedMarker != null)
                EquippedMarker.SetActive(itemType == ItemType.Skin && inventory.IsCurrentEquippedSkin(itemId));
            if (NewMarker != null)
                NewMarker.SetActive(itemType == ItemType.Skin ? inventory.IsNewSkin(itemId) : inventory.IsNewCase(itemId));
        }

        private void OnItemClicked()
        {
            Inventory inventory = Inventory.instance;
            if (inventory == null)
                return;
            if (itemType == ItemType.Skin)
            {
                inventory.ClearNewSkinFlag(itemId);
                if (inventory.IsCurrentEquippedSkin(itemId))
                    inventory.RemoveEquippedSkinById(itemId);
                else
                    inventory.StartCoroutine(inventory.ApplySkin(itemId));
            }
            else
            {
                inventory.ClearNewCaseFlag(itemId);
                GoldPurchaseManager gpm = FindFirstObjectByType<GoldPurchaseManager>();
                if (gpm != null && caseData != null)
                    gpm.ShowOpenCaseDialog(caseData);
            }
            RefreshEquippedMarker();
        }
    }
}
