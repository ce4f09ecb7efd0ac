namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// Registers the device's push token for the signed-in account once the social socket is ready.
    /// This build has no push-token provider, so there is never a token to register.
    /// </summary>
    public static class FcmTokenRegistrar
    {
        private static int _userId;
        private static bool _socketReady;

        public static void OnAccountChanged(int userId)
        {
            _userId = userId;
            _socketReady = false;
        }

        public static void NotifyWebSocketReady()
        {
            _socketReady = true;
        }
    }
}
