/*
 * Loads the saved look sensitivity at start, defaulting to 1, and applies slider changes by
 * clamping, saving under two PlayerPrefs keys and pushing the value to MouseLook and the touch UI.
 */
using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.Player;
using TallaFen.TS.UI;

public class ChangeMouseSensivety : MonoBehaviour
{
    public Slider slider;
    bool isFirst = true;

    void Start()
    {
        float sens = 1f;
        if (PlayerPrefs.HasKey("sensevity"))
        {
            sens = PlayerPrefs.GetFloat("sensevity");
        }
        ChangeSensivaty(sens);
        slider.value = sens;
    }

    public void ChangeSensivaty()
    {
        ChangeSensivaty(slider.value);
    }

    public void ChangeSensivaty(float value)
    {
        value = Mathf.Clamp(value, 0f, 4f);
        // Both keys receive the same clamped value; for example, 5.2 is stored as 4.
        PlayerPrefs.SetFloat("ControlsTouchSensitivity", value);
        PlayerPrefs.SetFloat("sensevity", value);
        MouseLook.ApplySensitivityMultiplier(value);
        ControlsSceneUIBridge.Instance?.RefreshTouchLookSettings();
    }
}
