/*
 * Serializable skin template: display data, a weapon reference, a main texture with optional PBR
 * maps and tuning values, world and custom-model prefabs, rarity and collection info, plus
 * template and instance IDs. CloneObject copies every field into a new Skin.
 */
using System;
using UnityEngine;

namespace TallaFen.TS.Items
{
    [Serializable]
    public class Skin
    {
        public Sprite icon;
        public string name;
        public int weapoID;

        /// <summary>
        /// Albedo texture; the tooltips treat it as the source for automatically generated maps.
        /// </summary>
        public Texture skinTexture;

        [Tooltip("Normal map. Если пусто и включена автогенерация — создаётся из albedo.")]
        public Texture2D normalMap;

        [Tooltip("Data map, sRGB off: metallic in Red, smoothness in Alpha. A grayscale AI mask works as metallic; opaque alpha means uniformly smooth.")]
        public Texture2D metallicGlossMap;

        [Tooltip("Occlusion map (часто в G-канале).")]
        public Texture2D occlusionMap;

        [Tooltip("Если включено и карты выше пустые — normal/metallic/occlusion создаются автоматически при применении скина.")]
        public bool autoGeneratePbrMaps;

        /// <summary>
        /// Defaults for the PBR tuning values; a value set in the inspector overrides them.
        /// </summary>
        public float normalStrength = 1.2f;
        public float metallic = 0.15f;
        public float smoothness = 0.55f;
        public float occlusionStrength = 0.85f;

        [Tooltip("Boosts this skin's saturation on brighter weapon pixels; 0 disables the effect.")]
        public float lightReactiveSaturation = 0.35f;

        public GameObject worldPrefab;

        public Rarity rarity;
        public string collectionName;
        public Sprite collectionIcon;
        public bool changeModel;

        public GameObject customModelPrefab;
        public bool canBeSold;

        public int id;

        public int instanceId;

        public Skin CloneObject()
        {
            // Shallow copy: textures, sprites and prefabs stay shared references, so the clone
            // points at the same assets. Only the value fields are independent. The clone also
            // keeps the source's id and instanceId unless the caller reassigns them.
            return new Skin
            {
                name = name,
                weapoID = weapoID,
                icon = icon,
                skinTexture = skinTexture,
                normalMap = normalMap,
                metallicGlossMap = metallicGlossMap,
                occlusionMap = occlusionMap,
                autoGeneratePbrMaps = autoGeneratePbrMaps,
                normalStrength = normalStrength,
                metallic = metallic,
                smoothness = smoothness,
                occlusionStrength = occlusionStrength,
                lightReactiveSaturation = lightReactiveSaturation,
                worldPrefab = worldPrefab,
                rarity = rarity,
                collectionName = collectionName,
                collectionIcon = collectionIcon,
                changeModel = changeModel,
                customModelPrefab = customModelPrefab,
                canBeSold = canBeSold,
                id = id,
                instanceId = instanceId
            };
        }
    }
}
