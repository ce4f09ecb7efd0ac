namespace TallaFen.TS.UI
{
    public enum BattlePassTrack
    {
        Free,
        Gold
    }
}
