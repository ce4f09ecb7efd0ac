/*
 * Collects a numeric code from a row of InputField cells. Code joins the last non-space character
 * of each cell. Typing moves focus to the next cell, an empty cell at the end of editing moves
 * focus back, and multi-character input is spread across the cells. Awake must run to attach the
 * handlers, and its characterLimit of 0 lets a cell receive a whole pasted string so
 * OnDigitChanged can see its length.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 6 индивидуальных ячеек. Каждая — отдельный InputField (без лимита символов).
/// Ввод идёт прямо в ячейки с автопереходом к следующей; вставка нескольких
/// цифр раскладывается по ячейкам.
/// </summary>
public class SixDigitCodeInput : MonoBehaviour
{
    [SerializeField]
    private InputField[] digits = new InputField[6];

    public string Code
    {
        get
        {
            if (digits == null || digits.Length == 0) return "";
            var sb = new System.Text.StringBuilder(6);
            foreach (var d in digits)
            {
                if (d == null) continue;
                // Only the last character counts, so a cell holding "47" contributes 7.
                var t = d.text.Trim();
                if (t.Length > 0)
                    sb.Append(t[t.Length - 1]);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Empty or null cells shorten Code, so this stays false until six cells each hold a character.
    /// </summary>
    public bool IsComplete => Code.Length == 6;

    void Awake()
    {
        for (int i = 0; i < digits.Length; i++)
        {
            if (digits[i] == null) continue;
            // Copies the loop variable so each handler captures its own cell index.
            int index = i;
            digits[i].characterLimit = 0;
            digits[i].contentType = InputField.ContentType.IntegerNumber;
            digits[i].onValueChanged.AddListener(v => OnDigitChanged(index, v));
            digits[i].onEndEdit.AddListener(_ => OnDigitEndEdit(index));
        }
    }

    public void Clear()
    {
        if (digits == null) return;
        foreach (var d in digits)
            if (d != null)
                d.text = "";
        FocusDigit(0);
    }

    public void FocusFirst()
    {
        FocusDigit(0);
    }

    private void OnDigitChanged(int index, string value)
    {
        if (digits == null || index < 0 || index >= digits.Length) return;

        // More than one character in a cell is treated as a paste.
        if (value.Length > 1)
        {
            TryPaste(value, index);
            return;
        }

        // The last cell keeps focus after a digit is typed.
        if (value.Length == 1 && index < digits.Length - 1)
            FocusDigit(index + 1);
    }

    private void OnDigitEndEdit(int index)
    {
        if (digits == null || index < 0 || index >= digits.Length) return;

        // backspace на пустой ячейке — шаг назад
        if (string.IsNullOrEmpty(digits[index].text) && index > 0)
            FocusDigit(index - 1);
    }

    private void TryPaste(string raw, int startIndex)
    {
        var chars = new System.Text.StringBuilder();
        foreach (char ch in raw)
            if (char.IsDigit(ch))
                chars.Append(ch);

        if (chars.Length == 0) return;

        // All cells are cleared, including those before the starting cell.
        for (int i = 0; i < digits.Length; i++)
            if (digits[i] != null)
                digits[i].text = "";

        // Example: pasting "12-34 56" into cell 2 of six keeps the digits 123456, fills cells 2 to
        // 5 with 1, 2, 3 and 4, and drops the rest; focus goes to min(2 + 6, 5) = 5.
        int start = Mathf.Clamp(startIndex, 0, digits.Length - 1);
        for (int i = 0; i < chars.Length && start + i < digits.Length; i++)
            if (digits[start + i] != null)
                digits[start + i].text = chars[i].ToString();

        int lastFilled = Mathf.Min(start + chars.Length, digits.Length - 1);
        FocusDigit(lastFilled);
    }

    private void FocusDigit(int index)
    {
        if (digits == null || index < 0 || index >= digits.Length || digits[index] == null) return;
        Selectable target = digits[index];

        // Select moves the UI selection to the cell, and ActivateInputField starts editing so the
        // caret is shown.
        target.Select();
        digits[index].ActivateInputField();
    }
}
