using System.Collections.Generic;

namespace TallaFen.TS.TradeHttp
{
    public class ErrorContext
    {
        public string Method;
        public Dictionary<string, string> Parameters;
    }
}
