/*
 * Shows a dialog of level packages for purchase. Open checks the parallel level and price arrays,
 * grows or hides the pooled LevelPackItem rows to match the package count, and configures each row
 * with its level count, displayed price, discount and availability. Picking an available row
 * closes the dialog and passes that package's level count to the caller's callback. Initialize
 * does its work once, from Awake or the first Open: it fills missing references from child paths,
 * wires the close button and hides the template.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
public sealed class LevelCurrencyDialog : MonoBehaviour
{
    [SerializeField] private Transform itemsContainer;
    [SerializeField] private LevelPackItem itemTemplate;
    [SerializeField] private Button closeButton;

    /// <summary>
    /// Rows cloned from the template and reused across Open calls; row i shows package i.
    /// </summary>
    private readonly List<LevelPackItem> items = new List<LevelPackItem>();
    private bool initialized;

    public bool IsOpen
    {
        get { return gameObject.activeInHierarchy; }
    }

    public void Open(
        int remainingLevels,
        int[] packageLevels,
        int[] packagePrices,
        int singleLevelPrice,
        bool freePurchase,
        int editorTestPrice,
        Action<int> onPackageSelected)
    {
        Initialize();

        if (itemsContainer == null || itemTemplate == null || closeButton == null)
        {
            Debug.LogError("[LevelCurrencyDialog] Container, template, or close button is not assigned.", this);
            return;
        }

        // Levels and prices are parallel arrays, so both must be non-null, non-empty and equal in
        // length.
        if (packageLevels == null || packagePrices == null || packageLevels.Length == 0
            || packageLevels.Length != packagePrices.Length || onPackageSelected == null)
        {
            Debug.LogError("[LevelCurrencyDialog] Package data or purchase callback is invalid.", this);
            return;
        }

        EnsureItems(packageLevels.Length);

        for (int i = 0; i < packageLevels.Length; i++)
        {
            int levels = packageLevels[i];
            int price = packagePrices[i];
            // A bad package stops Open early; the dialog's visibility is unchanged, and rows
            // before that index have already been reconfigured.
            if (levels <= 0 || price <= 0)
            {
                Debug.LogError(string.Format("[LevelCurrencyDialog] Invalid package at index {0}.", i), this);
                return;
            }

            // Compares the package price with buying the same levels one at a time, rounded and
            // floored at 0. For example, a price of 400 for 5 levels at 100 each gives 1 - 400/500
            // = 0.2, so 20%. With no positive single-level price the discount is 0.
            int discountPercent = singleLevelPrice > 0
                ? Mathf.Max(0, Mathf.RoundToInt((1f - ((float)price / (singleLevelPrice * levels))) * 100f))
                : 0;
            // A free purchase shows 0. Otherwise a positive editorTestPrice replaces the displayed
            // price only, while the discount above still uses the real price.
            int displayedPrice = freePurchase ? 0 : (editorTestPrice > 0 ? editorTestPrice : price);
            // A package with more levels than remain is still listed, but it gets no click
            // handler.
            bool available = remainingLevels >= levels;
            // Captured by the click delegate, which closes the dialog before it calls back with
            // this package's level count.
            int selectedLevels = levels;

            items[i].Configure(
                levels,
                displayedPrice,
                discountPercent,
                available,
                freePurchase,
                available ? delegate
                {
                    Close();
                    onPackageSelected(selectedLevels);
                } : null);
        }

        // The dialog is shown only after every row has been configured.
        gameObject.SetActive(true);
    }

    public void Close()
    {
        gameObject.SetActive(false);
    }

    private void Awake()
    {
        Initialize();
    }

    private void Initialize()
    {
        if (initialized)
            return;

        // Set before the lookups, so a lookup that fails is not retried on later calls.
        initialized = true;

        if (itemsContainer == null)
        {
            Transform container = transform.Find("Layout/Container");
            if (container != null)
                itemsContainer = container;
        }

        if (itemTemplate == null && itemsContainer != null)
        {
            Transform template = itemsContainer.Find("LevelPackItem");
            if (template != null)
                itemTemplate = template.GetComponent<LevelPackItem>();
        }

        if (closeButton == null)
        {
            Transform close = transform.Find("CloseButton");
            if (close != null)
                closeButton = close.GetComponent<Button>();
        }

        // The initialized guard ensures the listener is added once, so Close is never registered
        // twice.
        if (closeButton != null)
            closeButton.onClick.AddListener(Close);

        // The template stays hidden; only its clones are shown.
        if (itemTemplate != null)
            itemTemplate.gameObject.SetActive(false);
    }

    private void EnsureItems(int count)
    {
        // Clones rows until there are enough. Each clone starts inactive and is switched on by the
        // loop below.
        while (items.Count < count)
        {
            LevelPackItem item = Instantiate(itemTemplate, itemsContainer, false);
            item.gameObject.SetActive(false);
            items.Add(item);
        }

        for (int i = 0; i < count; i++)
            items[i].gameObject.SetActive(true);

        // Rows beyond the needed count stay in the pool, hidden.
        for (int i = count; i < items.Count; i++)
            items[i].gameObject.SetActive(false);
    }
}
}
