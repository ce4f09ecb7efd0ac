namespace TallaFen.TS.TradeHttp
{
    public static class IsUrl
    {
        // URL scheme of the marketplace API (the /api/market URLs use https).
        public const string Http = "https";
    }
}
