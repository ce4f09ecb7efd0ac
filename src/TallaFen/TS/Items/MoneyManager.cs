/*
 * Shows the player's gold and ruble balances from the shared Inventory and opens the matching
 * purchase UI when either balance button is clicked. Start wires the buttons and draws once;
 * Update then redraws every frame, but UpdateMoneyText only rewrites a Text when its value or the
 * Text reference has changed since the last write. AddRubles and SpendRubles pass amounts to the
 * Inventory and refresh the display right away.
 */
using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.Accounts;
using TallaFen.TS.UI;

namespace TallaFen.TS.Items
{
    public class MoneyManager : MonoBehaviour
    {
        public Text moneyText;      // Reference to the UI Text component for money
        public Text rublesText;     // Reference to the UI Text component for rubles
        public Button moneyButton;  // Reference to the money display button
        public Button rublesButton; // Reference to the rubles button
        private Inventory inventory;

        // Performance optimization: cache text components
        private Text cachedMoneyText;
        private Text cachedRublesText;
        private int lastDisplayedMoney;
        private int lastDisplayedRubles;

        private void Start()
        {
            inventory = Inventory.instance;

            // Auto-find buttons if not assigned
            if (moneyButton == null && moneyText != null)
            {
                // GetComponentInParent checks the Text's own object before its parents, so a
                // button on the same object is found.
                moneyButton = moneyText.GetComponentInParent<Button>();
            }
            if (rublesButton == null && rublesText != null)
            {
                rublesButton = rublesText.GetComponentInParent<Button>();
            }

            // Add click listeners
            if (moneyButton != null)
            {
                moneyButton.onClick.AddListener(OnMoneyButtonClicked);
            }
            if (rublesButton != null)
            {
                rublesButton.onClick.AddListener(OnRublesButtonClicked);
            }

            // Draws once at start so the labels are set before the first Update.
            UpdateMoneyText();
        }

        private void Update()
        {
            UpdateMoneyText();
        }

        void OnMoneyButtonClicked()
        {
            Debug.Log("[MoneyManager] 💰 Gold button clicked - opening gold purchase panel");

            // Use Menu to open purchase panel
            var menu = Menu.Instance;
            if (menu != null)
            {
                menu.OpenGoldPurchasePanel();
            }
            else
            {
                Debug.LogError("[MoneyManager] Menu.Instance not found!");
            }
        }

        void OnRublesButtonClicked()
        {
            Debug.Log("[MoneyManager] 💳 Rubles button clicked - opening rubles purchase dialog");

            // Find rubles purchase dialog
            var rublesDialog = Object.FindFirstObjectByType<GoldPurchaseManager>();
            if (rublesDialog != null)
            {
                rublesDialog.ShowRublesDialog();
            }
            else
            {
                Debug.LogError("[MoneyManager] GoldPurchaseManager not found in scene!");
            }
        }

        public void AddRubles(int amount)
        {
            inventory.AddRubles(amount);
            UpdateMoneyText();
        }

        public void SpendRubles(int amount)
        {
            inventory.SpendRubles(amount);
            UpdateMoneyText();
        }

        public void UpdateMoneyText()
        {
            if (inventory == null)
            {
                // Retries the lookup on each call, covering an Inventory that was not ready at
                // Start.
                inventory = Inventory.instance;
            }

            if (inventory == null) return;

            // Update gold/money text (cached)
            if (moneyText != null)
            {
                // On the first call cachedMoneyText is null, so the text is written even when the
                // balance equals the initial 0 in lastDisplayedMoney.
                if (moneyText != cachedMoneyText || inventory.money != lastDisplayedMoney)
                {
                    // Gold goes through GoldMoney.FormatBalance, while rubles below are shown as
                    // the plain integer.
                    moneyText.text = GoldMoney.FormatBalance(inventory.money);
                    cachedMoneyText = moneyText;
                    lastDisplayedMoney = inventory.money;
                }
            }

            // Update rubles text (cached)
            if (rublesText != null)
            {
                if (rublesText != cachedRublesText || inventory.rubles != lastDisplayedRubles)
                {
                    rublesText.text = inventory.rubles.ToString();
                    cachedRublesText = rublesText;
                    lastDisplayedRubles = inventory.rubles;
                }
            }
        }
    }
}
