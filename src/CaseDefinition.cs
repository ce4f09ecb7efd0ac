/*
 * Asset holding a case's id, shop icon and skin assets, from which SyncCaseDataFromSkinAssets
 * rebuilds the runtime Case data.
 */
using UnityEngine;

public class CaseDefinition : ScriptableObject
{
    [Min(0)]
    public int caseId;

    [Tooltip("Отдельная иконка кейса для карточки в магазине. Если не задана, используется основная иконка.")]
    public Sprite shopIcon;

    public TallaFen.TS.Items.Case caseData;

    public SkinDefinition[] skinAssets;

    /// <summary>
    /// The skins array is replaced wholesale: a null skinAssets gives an empty array, and null
    /// entries become skinID -1 so indices stay aligned. Only skinID is assigned on each item.
    /// </summary>
    public void SyncCaseDataFromSkinAssets()
    {
        if (caseData == null)
            caseData = new TallaFen.TS.Items.Case();
        caseData.shopIcon = shopIcon;

        if (skinAssets == null)
        {
            caseData.skins = new TallaFen.TS.Items.ChanceCaseItem[0];
            return;
        }
        caseData.skins = new TallaFen.TS.Items.ChanceCaseItem[skinAssets.Length];
        for (int i = 0; i < skinAssets.Length; i++)
            caseData.skins[i] = new TallaFen.TS.Items.ChanceCaseItem { skinID = (skinAssets[i] != null) ? skinAssets[i].skinId : -1 };
    }
}
