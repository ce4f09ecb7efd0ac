// Stand-in of TextMesh Pro: TMP_Text and TextMeshProUGUI hold their text and settings; no text
// is laid out, so there is no character or link geometry (TMP_TextUtilities finds no link).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514
    }

    public struct TMP_LinkInfo
    {
        internal string linkId;

        public string GetLinkID() => linkId ?? string.Empty;
    }

    public class TMP_TextInfo
    {
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_text = "";
        private readonly TMP_TextInfo m_textInfo = new TMP_TextInfo();

        public virtual string text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; }

        public float fontSizeMax { get; set; }

        public bool enableAutoSizing { get; set; }

        public bool enableWordWrapping { get; set; } = true;

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public TMP_TextInfo textInfo => m_textInfo;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public static class TMP_TextUtilities
    {
        /// <summary>Stand-in: no text is laid out, so no link is ever under the point.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera) => -1;
    }
}
