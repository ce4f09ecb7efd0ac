/*
 * One inventory grid cell. The two Initialize overloads store either a skin or a case, then share
 * Setup, which wires the click handler and draws the markers. A click clears the item's "new" flag
 * in Inventory.instance, opens the skin popup or the case dialog, and redraws the markers. The
 * popup's buttons depend on the skin's state when the popup opens: either equip or take off, and
 * sell only if the skin can be sold.
 */
using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.Accounts;
using TallaFen.TS.UI;

namespace TallaFen.TS.Items
{
    /// <summary>
    /// One cell of the inventory grid. A skin cell opens the inventory popup (equip or take off, sell,
    /// inspect); a case cell opens the case dialog. Either click clears the item's "new" flag.
    /// </summary>
    public class InventoryItemUI : MonoBehaviour
    {
        /// <summary>
        /// Chooses which field is used (skin or caseData) and which "new" flag is read and cleared.
        /// </summary>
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
        private Skin skin;
        private InventoryController panel;

        /// <summary>
        /// Each overload sets only its own field; the other keeps whatever it held.
        /// </summary>
        public void Initialize(int id, InventoryController owner, Skin skinData, ItemType type)
        {
            skin = skinData;
            Setup(id, owner, type);
        }

        public void Initialize(int id, InventoryController owner, Case caseItem, ItemType type)
        {
            caseData = caseItem;
            Setup(id, owner, type);
        }

        private void Setup(int id, InventoryController owner, ItemType type)
        {
            panel = owner;
            itemId = id;
            itemType = type;
            // If no button is assigned, the cell falls back to a Button on the same object.
            if (ItemButton == null)
                ItemButton = GetComponent<Button>();
            if (ItemButton != null)
            {
                // Removing the listener before adding it keeps one handler when a reused cell is
                // initialized again; otherwise one click would open two popups.
                ItemButton.onClick.RemoveListener(OnItemClicked);
                ItemButton.onClick.AddListener(OnItemClicked);
            }
            RefreshEquippedMarker();
        }

        /// <summary>Shows the equipped marker on the skin equipped on its weapon, and the "new" marker.</summary>
        public void RefreshEquippedMarker()
        {
            Inventory inventory = Inventory.instance;
            // Without an inventory, the markers keep their current state.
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
                ShowSkinPopup(inventory);
            }
            else
            {
                inventory.ClearNewCaseFlag(itemId);
                GoldPurchaseManager gpm = FindFirstObjectByType<GoldPurchaseManager>();
                if (gpm != null && caseData != null)
                    gpm.ShowOpenCaseDialog(caseData);
            }
            // Redrawing after the flag is cleared hides the "new" marker at once.
            RefreshEquippedMarker();
        }

        private void ShowSkinPopup(Inventory inventory)
        {
            // Without the prefab or canvas, an error is logged and no popup appears.
            if (panel == null || panel.inventoryItemPopupMenuPrefab == null || panel.inventoryPopupCanvas == null)
            {
                Debug.LogError("[InventoryItemUI] inventoryItemPopupMenuPrefab / inventoryPopupCanvas не назначены!");
                return;
            }

            InventoryItemPopupMenu popupMenu = Instantiate(panel.inventoryItemPopupMenuPrefab, panel.inventoryPopupCanvas.transform)
                .GetComponent<InventoryItemPopupMenu>();
            popupMenu.SetMenuReference(Menu.Instance);
            int instanceId = itemId;
            // Equipped state is read when the popup opens, so a skin equipped at that moment gets
            // the take-off button and any other skin gets the apply button.
            if (inventory.IsCurrentEquippedSkin(instanceId))
                popupMenu.AddButton("Снять", () => inventory.RemoveEquippedSkinById(instanceId));
            else
                popupMenu.AddButton("Применить", () => inventory.StartCoroutine(inventory.ApplySkin(instanceId)));
            if (skin.canBeSold)
                popupMenu.AddButton("Продать", () => Menu.Instance.OpenMarketplaceSellFromInventoryPopup(skin, instanceId));
            popupMenu.AddButton("Осмотреть", () => InspectController.ShowSkin(skin.id));
            // Places the popup at the pointer inside the popup canvas.
            popupMenu.SetPosition(InputSystemCompat.pointerPosition, panel.inventoryPopupCanvas.GetComponent<RectTransform>(), null);
        }
    }
}
