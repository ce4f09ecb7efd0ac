/*
 * Asset holding a collection's name and icon, which SkinDefinition copies into skins.
 */
using UnityEngine;

public class SkinCollectionDefinition : ScriptableObject
{
    public string collectionName;
    public Sprite collectionIcon;
}
