/*
 * Asset linking a skin id to its Skin data, weapon and collection. SyncWeaponId creates the Skin
 * if absent and copies in the weapon id and the collection's name and icon.
 */
using TallaFen.TS.Items;
using UnityEngine;

public class SkinDefinition : ScriptableObject
{
    [Min(0)]
    public int skinId;

    [Tooltip("Albedo uses skinTexture; optional PBR maps and material values are stored in skin.")]
    public Skin skin;

    public WeaponDefinition weapon;

    public SkinCollectionDefinition collection;

    public void SyncWeaponId()
    {
        if (skin == null)
            skin = new Skin();

        // A null weapon or collection leaves those skin fields as they were.
        if (weapon != null)
            skin.weapoID = weapon.weaponId;

        if (collection != null)
        {
            skin.collectionName = collection.collectionName;
            skin.collectionIcon = collection.collectionIcon;
        }
    }
}
