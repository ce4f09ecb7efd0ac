namespace TallaFen.TS.UI
{
    public enum BattlePassRewardType
    {
        Gold,
        Rubles,
        Skin,
        SkinCollection,
        Case
    }
}
