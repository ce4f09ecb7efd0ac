// Stand-in of the Unity engine: ShadowCastingMode, how a renderer casts shadows (held only).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }
}
