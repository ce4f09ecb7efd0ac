/*
 * Shows a weighted-random sprite on a UI image and picks again every imageDuration seconds of
 * scaled time.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class ImageOption
{
    public Sprite image;
    /// <summary>
    /// This is a relative weight, not a normalized probability, so the weights need not sum to 1.
    /// </summary>
    public float probability;
}

public class ImagePanelManager : MonoBehaviour
{
    public List<ImageOption> imageOptions;  
    public Image panelImage;  
    public float imageDuration = 5f;  

    private float timer = 0f;
    private ImageOption currentImageOption;

    void Start()
    {
        SetRandomImage();
    }

    void Update()
    {
        timer += Time.deltaTime;

        if (timer >= imageDuration)
        {
            SetRandomImage();
            timer = 0f;
        }
    }

    void SetRandomImage()
    {
        float totalWeight = 0f;
        foreach (var option in imageOptions)
        {
            totalWeight += option.probability;
        }

        // Example: weights 1 and 3 give a total of 4. A roll of 2.5 passes the first option (2.5 ≥
        // 1), drops to 1.5 and picks the second.
        float randomValue = Random.value * totalWeight;

        foreach (var option in imageOptions)
        {
            // If nothing is chosen (empty list or all weights zero), currentImageOption keeps its
            // previous value. On the first pick it stays null, which logs an error.
            if (randomValue < option.probability)
            {
                currentImageOption = option;
                break;
            }
            randomValue -= option.probability;
        }

        UpdatePanelImage();
    }

    void UpdatePanelImage()
    {
        if (currentImageOption != null && panelImage != null)
        {
            panelImage.sprite = currentImageOption.image;
        }
        else
        {
            Debug.LogError("Текущее изображение или компонент Image на панели не назначены.");
        }
    }
}
