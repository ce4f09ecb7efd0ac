// Stand-in of the Unity UI package: the text rules the input fields apply when their text is set
// (no NUL characters, no line breaks or tabs in a single-line field, integer/decimal validation,
// the character limit), as InputField.SetText and TMP_InputField.SetText do.
using System.Text;

namespace UnityEngine.UI
{
    internal static class InputTextRules
    {
        internal static string Apply(string value, bool singleLine, bool integer, bool decimalNumber, int characterLimit)
        {
            value = (value ?? "").Replace("\0", string.Empty);
            if (singleLine)
            {
                value = value.Replace("\n", "").Replace("\r", "").Replace("\t", "");
            }
            if (!integer && !decimalNumber)
            {
                return characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
            }
            StringBuilder sb = new StringBuilder();
            int count = characterLimit > 0 ? Mathf.Min(characterLimit, value.Length) : value.Length;
            for (int i = 0; i < count; i++)
            {
                char ch = value[i];
                string text = sb.ToString();
                if (ch >= '0' && ch <= '9')
                {
                    sb.Append(ch);
                }
                else if (ch == '-' && text.Length == 0)
                {
                    sb.Append(ch);
                }
                else if ((ch == '.' || ch == ',') && decimalNumber && text.IndexOfAny(new[] { '.', ',' }) == -1)
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }
    }
}
