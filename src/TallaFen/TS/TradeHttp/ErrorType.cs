namespace TallaFen.TS.TradeHttp
{
    public enum ErrorType
    {
        NetworkError,
        SerializationError
    }
}
