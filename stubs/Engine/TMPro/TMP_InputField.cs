// Stand-in of TextMesh Pro: TMP_InputField. Setting text applies the field's rules and, when the
// text changes, invokes onValueChanged, as in the engine. No keyboard is present, so the field is
// never focused; onSelect and onEndEdit invoke their listeners when code or a test invokes them.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            IntegerNumber = 2,
            Password = 7
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SelectionEvent : UnityEvent<string>
        {
        }

        private string m_Text = "";

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public SelectionEvent onSelect { get; set; } = new SelectionEvent();

        public Graphic placeholder { get; set; }

        public int characterLimit { get; set; }

        public ContentType contentType { get; set; } = ContentType.Standard;

        public string text
        {
            get { return m_Text; }
            set { SetText(value); }
        }

        private void SetText(string value)
        {
            if (m_Text == value)
            {
                return;
            }
            string newText = InputTextRules.Apply(value, true, contentType == ContentType.IntegerNumber, false, characterLimit);
            if (newText == m_Text)
            {
                return;
            }
            m_Text = newText;
            onValueChanged.Invoke(m_Text);
        }

        /// <summary>Stand-in: no label is drawn, so there is nothing to update.</summary>
        public void ForceLabelUpdate()
        {
        }
    }
}
