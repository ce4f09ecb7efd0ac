namespace TallaFen.TS.TradeHttp
{
    public static class MarketplaceApiConstants
    {
        // Host and port of the marketplace API (the host the /api/market URLs in InventoryController.PanelAndPaging.cs name).
        public const string BaseUrl = "market.example:8888";
    }
}
