// Stand-in of TextMesh Pro: TMP_Text and TextMeshProUGUI hold their text and settings. The layout is
// plain: the visible characters (the text without its rich-text tags) stand on one line from the
// RectTransform's left edge, each half the font size wide and as high as the rect; textInfo.linkInfo
// holds the <link="id"> tags and TMP_TextUtilities finds the link under a point.
using System.Collections.Generic;
using System.Text.RegularExpressions;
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

        internal int linkTextfirstCharacterIndex;

        internal int linkTextLength;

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
            set
            {
                m_text = value ?? "";
                LayOut();
            }
        }

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; }

        public float fontSizeMax { get; set; }

        public bool enableAutoSizing { get; set; }

        public bool enableWordWrapping { get; set; } = true;

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public TMP_TextInfo textInfo => m_textInfo;

        /// <summary>Fills linkInfo: each link's id and the visible characters between its tags.</summary>
        private void LayOut()
        {
            var links = new List<TMP_LinkInfo>();
            int visible = 0;
            int open = -1;
            foreach (Match part in Regex.Matches(m_text, "<[^<>]*>|[^<]+|<"))
            {
                Match link = Regex.Match(part.Value, "^<link=\"?([^\">]*)\"?>$");
                if (link.Success)
                {
                    open = links.Count;
                    links.Add(new TMP_LinkInfo { linkId = link.Groups[1].Value, linkTextfirstCharacterIndex = visible });
                }
                else if (part.Value == "</link>" && open >= 0)
                {
                    TMP_LinkInfo info = links[open];
                    info.linkTextLength = visible - info.linkTextfirstCharacterIndex;
                    links[open] = info;
                    open = -1;
                }
                else if (part.Value.Length == 1 || part.Value[0] != '<')
                {
                    visible += part.Value.Length;
                }
            }
            m_textInfo.linkInfo = links.ToArray();
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public static class TMP_TextUtilities
    {
        /// <summary>The index of the link whose characters (in the stand-in's one-line layout) hold the screen point, else -1.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            RectTransform rt = text.rectTransform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, position, camera, out Vector2 local)
                || local.y < rt.rect.yMin || local.y > rt.rect.yMax)
            {
                return -1;
            }
            float character = (local.x - rt.rect.xMin) / (text.fontSize / 2f);
            TMP_LinkInfo[] links = text.textInfo.linkInfo;
            for (int i = 0; i < links.Length; i++)
            {
                if (character >= links[i].linkTextfirstCharacterIndex && character < links[i].linkTextfirstCharacterIndex + links[i].linkTextLength)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
