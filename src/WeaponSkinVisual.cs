/*
 * Looks up a skin by template ID in the inventory and puts its look onto a weapon hierarchy,
 * including inactive children. Resolve only gathers data. ApplyTexture and ApplySkin are separate
 * ways to apply it: the first swaps only the main texture, and the second hands each renderer and
 * the skin to SkinPbrUtility.
 */
using TallaFen.TS.Items;

/// <summary>
/// Общая подстановка текстуры скина для всех видов оружия (перетаскиваемого и примитивов).
/// </summary>
public static class WeaponSkinVisual
{
    public struct Resolved
    {
        public bool found;
        public UnityEngine.Texture texture;
        public UnityEngine.Sprite icon;
        public string displayName;
        public Rarity rarity;
        public Skin skin;
    }

    public static Resolved Resolve(int skinTemplateId)
    {
        // Common is preset so every early return still reports a rarity. A negative ID, a missing
        // inventory or an unknown skin all give found = false with empty fields.
        var resolved = new Resolved { rarity = Rarity.Common };
        if (skinTemplateId < 0 || Inventory.instance == null) return resolved;

        Skin skin = Inventory.instance.GetSkinById(skinTemplateId);
        if (skin == null) return resolved;

        // found is true when there is a texture or an icon. The name, rarity and skin are filled
        // in either way once the skin exists.
        resolved.found = skin.skinTexture != null || skin.icon != null;
        resolved.texture = skin.skinTexture;
        resolved.icon = skin.icon;
        resolved.displayName = skin.name;
        resolved.rarity = skin.rarity;
        resolved.skin = skin;
        return resolved;
    }

    /// <summary>
    /// Применяет диффузную текстуру скина к мешам оружия (в т.ч. у примитивов без SkinnedMeshRenderer).
    /// </summary>
    public static void ApplyTexture(UnityEngine.GameObject root, UnityEngine.Texture texture)
    {
        if (root == null || texture == null) return;

        UnityEngine.Renderer[] renderers = root.GetComponentsInChildren<UnityEngine.Renderer>(true);
        foreach (UnityEngine.Renderer r in renderers)
        {
            if (r == null) continue;
            // Reading Renderer.materials gives this renderer its own material instances. The
            // texture change therefore stays on this weapon and does not alter the shared
            // materials used by other objects.
            UnityEngine.Material[] mats = r.materials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] != null)
                    mats[i].mainTexture = texture;
            }
        }
    }

    public static void ApplySkin(UnityEngine.GameObject root, Skin skin)
    {
        if (root == null || skin == null) return;

        UnityEngine.Renderer[] renderers = root.GetComponentsInChildren<UnityEngine.Renderer>(true);
        foreach (UnityEngine.Renderer r in renderers)
        {
            SkinPbrUtility.ApplyToRenderer(r, skin);
        }
    }
}
