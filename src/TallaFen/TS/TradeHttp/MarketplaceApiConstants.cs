namespace TallaFen.TS.TradeHttp
{
    public static class MarketplaceApiConstants
    {
        // Host and port of the marketplace API (the host the /api/market URLs in InventoryController.4.cs name).
        public const string BaseUrl = "market.example:8888";
    }
}
