// Stand-in of the Unity UI package: InputField. Setting text applies the field's rules (see
// InputTextRules) and, when the text changes, invokes onValueChanged as in the engine;
// SetTextWithoutNotify does not. No keyboard is present, so the field is never focused.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            IntegerNumber = 2,
            DecimalNumber = 3,
            Password = 7
        }

        public enum LineType
        {
            SingleLine = 0
        }

        public enum CharacterValidation
        {
            None = 0,
            Integer = 1,
            Decimal = 2
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string m_Text = "";
        private ContentType m_ContentType = ContentType.Standard;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public Text textComponent { get; set; }

        public Graphic placeholder { get; set; }

        public int characterLimit { get; set; }

        public LineType lineType { get; set; } = LineType.SingleLine;

        public CharacterValidation characterValidation { get; set; } = CharacterValidation.None;

        public bool isFocused => false;

        public ContentType contentType
        {
            get { return m_ContentType; }
            set
            {
                m_ContentType = value;
                switch (value)
                {
                    case ContentType.IntegerNumber:
                        lineType = LineType.SingleLine;
                        characterValidation = CharacterValidation.Integer;
                        break;
                    case ContentType.DecimalNumber:
                        lineType = LineType.SingleLine;
                        characterValidation = CharacterValidation.Decimal;
                        break;
                    case ContentType.Password:
                        lineType = LineType.SingleLine;
                        characterValidation = CharacterValidation.None;
                        break;
                    default:
                        characterValidation = CharacterValidation.None;
                        break;
                }
            }
        }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string value, bool sendCallback)
        {
            if (m_Text == value)
            {
                return;
            }
            string newText = InputTextRules.Apply(
                value,
                lineType == LineType.SingleLine,
                characterValidation == CharacterValidation.Integer,
                characterValidation == CharacterValidation.Decimal,
                characterLimit);
            if (newText == m_Text)
            {
                return;
            }
            m_Text = newText;
            if (textComponent != null)
            {
                // Unity masks with the field's asteriskChar, which is '*' by default; here the
                // mask is always '*'.
                textComponent.text = contentType == ContentType.Password ? new string('*', m_Text.Length) : m_Text;
            }
            if (sendCallback)
            {
                onValueChanged.Invoke(m_Text);
            }
        }

        /// <summary>Stand-in: there is no keyboard, so the field does not become focused.</summary>
        public void ActivateInputField()
        {
        }
    }
}
