// Stand-in of the Standard Assets image effects: BlurOptimized, a camera blur. It holds its
// settings; nothing is rendered.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public class BlurOptimized : MonoBehaviour
    {
        public enum BlurType
        {
            StandardGauss = 0
        }

        public int downsample = 1;

        public float blurSize = 3.0f;

        public int blurIterations = 2;

        public BlurType blurType = BlurType.StandardGauss;

        public Shader blurShader;
    }
}
