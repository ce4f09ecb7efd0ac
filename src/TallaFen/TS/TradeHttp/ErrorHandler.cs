using System;
using System.Linq;
using UnityEngine;

namespace TallaFen.TS.TradeHttp
{
    public static class ErrorHandler
    {
        /// <summary>Logs a failed marketplace request with its kind, cause and the method and parameters it came from.</summary>
        public static void HandleError(ErrorType type, string message, Exception exception, ErrorContext context)
        {
            string where = context == null ? "" : $" in {context.Method}" +
                (context.Parameters == null ? "" : " (" + string.Join(", ", context.Parameters.Select(p => p.Key + "=" + p.Value)) + ")");
            Debug.LogError($"[{type}] {message}{where}: {exception?.Message}");
        }
    }
}
