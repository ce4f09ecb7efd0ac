using System.Collections.Generic;
using UnityEngine;

namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// Runtime settings container for MultiplayerHandler.
    /// </summary>
    public class MultiplayerSettings : ScriptableObject
    {
        /// <summary>PlayerPrefs key, который Menu использует для переключателя main/test-фермы.</summary>
        public const string UseTestServerPreferenceKey = "UseTestServerConnection";

        /// <summary>
        /// Включено, когда разрешены тестовые игровые сервера.
        /// Галка игрока в Menu может её только отключить — используйте ShouldUseTestServer перед подключением.
        /// </summary>
        [Tooltip("Включено: игровой трафик идёт на Unity Dedicated Server. Выключено: используется обычный game-udp.")]
        public bool UseTestServer;

        /// <summary>Уровень подробности логов PUN/Photon.</summary>
        public MultiplayerLogLevel PunLogging;

        /// <summary>Передаётся в MultiplayerHandler.LogServerInfoToConsole при применении настроек.</summary>
        public bool LogServerInfoToConsole;

        /// <summary>
        /// Предпочитаемый регион вместо Best Region.
        /// </summary>
        public int PreferredRegion;

        /// <summary>
        /// Если включено, запрашивается статистика лобби.
        /// </summary>
        public bool EnableLobbyStatistics;

        /// <summary>
        /// Уровень логов сети (для отладки).
        /// </summary>
        public int NetworkLogging;

        // Dedicated Test Server support

        /// <summary>
        /// True, если выбор тестового сервера разрешён (<see cref="UseTestServer"/>).
        /// По умолчанию выключено: обычные игроки остаются на main-серверах.
        /// </summary>
        public bool IsTestServerSelectionAvailable => UseTestServer;

        /// <summary>
        /// True, если для следующей попытки подключения должен использоваться endpoint тестового сервера: <see cref="IsTestServerSelectionAvailable"/>
        /// + чекбокс Menu (по умолчанию включён).
        /// </summary>
        public bool ShouldUseTestServer()
        {
            // Both conditions must hold, so the preference never enables the test server while
            // UseTestServer is off. A missing preference counts as 1, which makes the Menu
            // checkbox default to on. Any stored value other than 1 counts as off. The preference
            // is read on every call, so a change applies to the next connection attempt.
            return UseTestServer && UnityEngine.PlayerPrefs.GetInt(UseTestServerPreferenceKey, 1) == 1;
        }

        /// <summary>
        /// Applies all settings to the static MultiplayerNetwork class and MultiplayerHandler.
        /// </summary>
        public void ApplyToPhotonNetwork()
        {
            // Values are copied into static state when this runs. Later edits to the asset have no
            // effect until it is called again.
            MultiplayerNetwork.logLevel = PunLogging;
            MultiplayerNetwork.sendRate = SendRate;
            MultiplayerNetwork.sendRateOnSerialize = SendRateOnSerialize;
            // Only the address is pushed here. ServerPort is used by BuildWsUrl and is not applied
            // here.
            MultiplayerNetwork.ServerAddress = ServerAddress;
            Application.runInBackground = RunInBackground;
            // LogServerInfoToConsole is assigned only after ApplyRuntimeSettings has returned.
            MultiplayerHandler.ApplyRuntimeSettings();
            MultiplayerHandler.LogServerInfoToConsole = LogServerInfoToConsole;
        }

        // ReSharper disable InconsistentNaming

        /// <summary>The socket servers' host: TS_SERVER_HOST when set, else the given default.</summary>
        public static string ServerHost(string defaultHost)
        {
            string host = System.Environment.GetEnvironmentVariable("TS_SERVER_HOST");
            return string.IsNullOrEmpty(host) ? defaultHost : host;
        }

        /// <summary>Загружает ассет PhotonServerSettings из Resources.</summary>
        public static MultiplayerSettings LoadFromResources() => Resources.Load<MultiplayerSettings>("PhotonServerSettings");

        // ReSharper restore InconsistentNaming

        /// <summary>Собирает URL game-server из ServerAddress и ServerPort (wss:// или ws://).</summary>
        public string BuildWsUrl(bool secure = false)
        {
            string scheme = secure ? "wss" : "ws";
            return string.Format("{0}://{1}:{2}", scheme, ServerAddress, ServerPort);
        }

        /// <summary>
        /// IP или домен VPS.
        /// </summary>
        [Tooltip("IP или домен VPS. Реальный URL собирается в Menu (wss://…:8891 или ws://…:8889). Это справочное поле для ApplyToPhotonNetwork.")]
        public string ServerAddress = ServerHost("203.0.113.10");

        /// <summary>
        /// Порт PUN на game-server: WS=8889, WSS=8891.
        /// </summary>
        [Tooltip("Порт game-server: 8889 (WS) / 8891 (WSS). Социальный websocket — 8888.")]
        public int ServerPort = 8889;

        /// <summary>
        /// IPv4-адрес тестового VPS с Unity Dedicated Server.
        /// </summary>
        [Tooltip("IPv4-адрес тестового VPS (UDP-клиент не поддерживает DNS-имена).")]
        public string TestServerAddress = ServerHost("203.0.113.10");

        /// <summary>UDP-порт тестового транспорта Unity Transport на тестовом сервере.</summary>
        [Tooltip("UDP-порт тестового Unity Dedicated Server.")]
        public int TestServerUdpPort = 8902;

        // Photon app fields kept for compatibility.

        /// <summary>
        /// В Photon Cloud — ключ приложения. У вас свой сервер: строка-метка для совместимости с PUN, можно «game».
        /// </summary>
        [Tooltip("В Photon Cloud — ключ приложения. У вас свой сервер: строка-метка для совместимости с PUN, можно «game». На подключение WS не влияет.")]
        public string AppID = "game";

        /// <summary>Photon Voice не используется. Оставьте пустым.</summary>
        [Tooltip("Photon Voice — не используется. Оставьте пустым.")]
        public string VoiceAppID = "";

        /// <summary>Photon Chat не используется: чат обслуживается socio-server-ом. Оставьте пустым.</summary>
        [Tooltip("Photon Chat — не используется. Чат идёт через websocket-server :8888.")]
        public string ChatAppID = "";

        /// <summary>Сколько раз в секунду отправляются пакеты.</summary>
        public int SendRate = 20;

        /// <summary>Сколько раз в секунду выполняется сериализация.</summary>
        public int SendRateOnSerialize = 12;

        /// <summary>Если включено, игра продолжает работать в фоне.</summary>
        public bool RunInBackground = true;

        /// <summary>Протокол транспорта: UDP или TCP.</summary>
        public int Protocol = 1;

        /// <summary>Тип хоста Photon.</summary>
        public int HostType = 2;

        /// <summary>
        /// Битовая маска разрешённых регионов.
        /// </summary>
        public int EnabledRegions = -1;

        /// <summary>
        /// Порт Photon Voice.
        /// </summary>
        public int VoiceServerPort = 5055;

        /// <summary>
        /// Если true, клиент входит в лобби после подключения.
        /// </summary>
        public bool JoinLobby = true;

        /// <summary>
        /// Если true, окно мастера настройки не открывается автоматически.
        /// </summary>
        public bool DisableAutoOpenWizard = true;

        /// <summary>
        /// Список имён RPC-методов.
        /// </summary>
        public List<string> RpcList = new List<string>();
    }
}
