/// <summary>
/// Stalker stage whose tiles a tile round belongs to.
/// </summary>
public enum StalkerTileStage
{
    Stage3,
    Stage4
}
