// Stand-in of the Unity engine: Gradient (colour and alpha keys over 0..1), evaluated for real.
using System;

namespace UnityEngine
{
    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get { return (GradientColorKey[])colors.Clone(); }
            set { colors = value != null && value.Length > 0 ? (GradientColorKey[])value.Clone() : colors; }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get { return (GradientAlphaKey[])alphas.Clone(); }
            set { alphas = value != null && value.Length > 0 ? (GradientAlphaKey[])value.Clone() : alphas; }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = EvaluateColor(time);
            c.a = EvaluateAlpha(time);
            return c;
        }

        /// <summary>
        /// Keys are always blended linearly here, because this stub has no mode. Unity's Gradient
        /// also offers a Fixed mode, in which each key's colour holds until the next key's time.
        /// </summary>
        private Color EvaluateColor(float t)
        {
            if (t <= colors[0].time)
            {
                return colors[0].color;
            }
            for (int i = 1; i < colors.Length; i++)
            {
                if (t <= colors[i].time)
                {
                    float span = colors[i].time - colors[i - 1].time;
                    return Color.Lerp(colors[i - 1].color, colors[i].color, span > 0f ? (t - colors[i - 1].time) / span : 1f);
                }
            }
            return colors[colors.Length - 1].color;
        }

        private float EvaluateAlpha(float t)
        {
            if (t <= alphas[0].time)
            {
                return alphas[0].alpha;
            }
            for (int i = 1; i < alphas.Length; i++)
            {
                if (t <= alphas[i].time)
                {
                    float span = alphas[i].time - alphas[i - 1].time;
                    return Mathf.Lerp(alphas[i - 1].alpha, alphas[i].alpha, span > 0f ? (t - alphas[i - 1].time) / span : 1f);
                }
            }
            return alphas[alphas.Length - 1].alpha;
        }
    }
}
