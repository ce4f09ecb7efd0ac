namespace TallaFen.TS.Items
{
    // Order matters: the value is cast to int for sorting (Common = 0 ... Epic = 3).
    public enum Rarity
    {
        Common,
        Advanced,
        Rare,
        Epic,
        Legendary,
        Arkane
    }
}
