/*
 * Carries the client's JSON game-server protocol over one of two paths: UDP datagrams to a fixed
 * endpoint, or a WebSocket when UDP game mode is off. A background thread reads UDP datagrams,
 * checks a small binary header, reassembles fragmented JSON and parks the results in thread-safe
 * inboxes, while a pong timestamp is handed over through two volatile fields. The main thread must
 * call PollUdpPing regularly; that call measures ping, marks readiness on the server's 'connected'
 * message and dispatches messages to on_received. The WebSocket path connects asynchronously and
 * dispatches from its own receive loop, and _connectionGeneration makes callbacks from a replaced
 * socket do nothing. SendServerMessage picks the path from _udpGameMode, and the lobby,
 * matchmaking and room methods build request objects and go through it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Services;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// Игровая сеть по UDP с запасным путём через WebSocket. Подключение идёт напрямую
    /// к game-server:8882; UDP — основной транспорт.
    /// </summary>
    public class UdpGameTransport : IGameTransport
    {
        /// <summary>
        /// Largest chunk accepted in one fragment datagram; 62 full chunks would be 62000 bytes,
        /// which is more than UdpMaxJsonPayload, so the summed size is still checked during
        /// reassembly.
        /// </summary>
        private const int UdpFragmentPayloadBytes = 1000;
        private int ela = 0;
        /// <summary>
        /// Write-only setter; PollUdpPing, the WebSocket pong path and ResetPingDisplay store
        /// measured milliseconds through it.
        /// </summary>
        private int LastPingMs
        {
            set { ela = value; }
        }
        /// <summary>
        /// Current WebSocket. CleanupWebSocket nulls it before aborting, and StartServer compares
        /// it against a captured copy to detect that a newer connection has taken over.
        /// </summary>
        private ClientWebSocket web_socket;
        /// <summary>
        /// Multicast receive callback. InvokeReceivedHandlers rebuilds its handler array whenever
        /// this delegate's reference changes, and every += or -= produces a new reference because
        /// delegates are immutable.
        /// </summary>
        public Action<string, JObject> on_received;
        /// <summary>Кэш массива списка подписчиков; сбрасывается при изменении on_received.
        /// Снижает пиковый GC при inbound (каждый раз новая копия массива на каждое сообщение).</summary>
        private Action<string, JObject>[] _cachedReceivedHandlers = Array.Empty<Action<string, JObject>>();
        /// <summary>
        /// Delegate instance the cached array was built from; a reference mismatch with on_received
        /// triggers a rebuild.
        /// </summary>
        private Action<string, JObject> _cachedReceivedDelegate;
        /// <summary>
        /// Assigned, not combined, by StartUdpGame and StartServer, so handlers added earlier
        /// through AddConnectionReadyHandler are replaced on each new connection attempt. It is
        /// invoked with true and {"state":"ready"} on 'connected', or with false and an error
        /// object holding code and message.
        /// </summary>
        public Action<bool, string>     on_connection_ready;
        private bool isConnecting = false;  // Флаг подключения в процессе
        private bool isReadyToSend = false;  // Готов ли transport принимать игровые команды
        /// <summary>
        /// Bumped by CleanupWebSocket. Async WebSocket code captures it and stops acting once it
        /// differs, so a late completion from an old socket cannot change readiness or fire
        /// callbacks for the new one.
        /// </summary>
        private int _connectionGeneration = 0;
        /// <summary>
        /// Time.realtimeSinceStartup when the outstanding ping was sent; the server echoes this
        /// value back, and the echo is what identifies the matching pong.
        /// </summary>
        private float _pingSendRealtime;
        /// <summary>
        /// True while one ping is in flight; SendPing sends no new probe until a matching pong
        /// clears it or ExpireStalePing times it out after PingAwaitingTimeoutSec.
        /// </summary>
        private bool _pingAwaitingPong;
        private const float PingAwaitingTimeoutSec = 4f;
        /// <summary>
        /// In UDP game mode, if no JSON message or matched pong arrives for this long, PollUdpPing
        /// marks the transport not ready.
        /// </summary>
        private const float UdpGameResponseTimeoutSec = 10f;

        public Action<int> on_ping_received;

        // ===== UDP PING (без WS/TLS) =====
        public const int DefaultGameUdpPort = 8882;
        /// <summary>
        /// Written low byte first at offsets 0-1 of every outgoing datagram; incoming datagrams are
        /// compared against it with BitConverter.ToUInt16, which reads in host byte order.
        /// </summary>
        private const ushort UdpMagic = 0x5453; // "ST"
        private const byte UdpVersion = 1;
        private const byte UdpTypePing = 1;
        private const byte UdpTypePong = 2;
        private const byte UdpTypeJsonFragment = 4;
        /// <summary>
        /// Fragment header layout: magic(2)+ver(1)+type(1)+messageId(4)+index(2)+count(2); the last
        /// three fields are read with BitConverter at offsets 4, 8 and 10.
        /// </summary>
        private const int UdpJsonFragmentHeaderSize = 12;
        /// <summary>
        /// A pong reply is read with the same layout, and its echoed time is taken from offset 8.
        /// </summary>
        private const int UdpPacketSize = 16; // magic(2)+ver(1)+type(1)+seq(4)+t(8)

        private UdpClient _udpClient;
        private IPEndPoint _udpRemote;
        private Thread _udpRecvThread;
        /// <summary>
        /// Loop condition for the receive thread; volatile so the receive thread sees the false
        /// written by StopUdpPing on the main thread.
        /// </summary>
        private volatile bool _udpRunning;
        /// <summary>
        /// Incremented atomically for each ping and written into the packet; replies are matched on
        /// the echoed time, not on this number.
        /// </summary>
        private int _udpSeq;
        /// <summary>
        /// Hand-off from the receive thread: that thread writes _udpPongEchoTs and then sets this
        /// flag, and PollUdpPing clears the flag and reads the time. A second pong that arrives
        /// before the next poll overwrites the first.
        /// </summary>
        private volatile bool _udpPongNeedsProcess;
        private volatile float _udpPongEchoTs;

        // ---- игровые сообщения поверх UDP ----
        private const byte UdpTypeJson = 3;
        /// <summary>
        /// The length at offset 4 is a uint32 written with BitConverter and checked against the
        /// datagram size on receive.
        /// </summary>
        private const int UdpJsonHeaderSize = 8; // магия(2)+ver(1)+type(1)+len(4)
        /// <summary>
        /// 61440 bytes of UTF-8. The limit applies to single datagrams and to the summed size of
        /// reassembled fragments.
        /// </summary>
        private const int UdpMaxJsonPayload = 60 * 1024;
        /// <summary>
        /// Per-call caps in PollUdpPing; anything above them stays queued for the next call, so a
        /// burst is spread over several frames.
        /// </summary>
        private const int MaxUdpControlMessagesPerFrame = 32;
        private const int MaxUdpSerializeMessagesPerFrame = 96;

        /// <summary>
        /// FIFO of every parsed JSON message except keyed gn_serialize snapshots; the receive
        /// thread fills it and the main thread drains it.
        /// </summary>
        private readonly ConcurrentQueue<JObject> _udpJsonInbox =
            new ConcurrentQueue<JObject>();

        /// <summary>
        /// Последний снимок gn_serialize для каждой пары sender/view.
        /// Более новый снимок заменяет старый, пока тот не обработан в главном потоке.
        /// </summary>
        private readonly ConcurrentDictionary<long, JObject> _udpSerializeInbox =
            new ConcurrentDictionary<long, JObject>();
        /// <summary>
        /// Selects the UDP path in SendServerMessage and IsReadyToSend; StartUdpGame and
        /// EnsureUdpSocket set it, and StopUdpPing clears it.
        /// </summary>
        private bool _udpGameMode;
        /// <summary>
        /// Set when the server's 'connected' arrives over UDP; cleared by the response timeout or
        /// StopUdpPing.
        /// </summary>
        private volatile bool _udpGameReady;
        /// <summary>
        /// Refreshed by every dequeued UDP JSON message, every delivered serialize snapshot and
        /// every matched binary pong, then compared against UdpGameResponseTimeoutSec.
        /// </summary>
        private float _lastUdpGameResponseRealtime;
        /// <summary>
        /// Parse failures are counted on the receive thread with Interlocked and read-and-reset by
        /// PollUdpPing, so logging stays on the main thread.
        /// </summary>
        private int _udpInvalidJsonCount;
        /// <summary>
        /// Time a nonzero count was last logged; it limits that warning to once per five seconds.
        /// </summary>
        private float _lastUdpInvalidJsonLogAt;

        /// <summary>Transport отправляет игровые команды (UDP доступен либо WS готов).</summary>
        public bool IsReadyToSend => _udpGameMode ? _udpGameReady : isReadyToSend;

        /// <summary>Menu subscribers attach directly so WebViews receive events only while visible.</summary>
        public void AddReceiveHandler(Action<string, JObject> handler) => on_received += handler;
        public void RemoveReceiveHandler(Action<string, JObject> handler) => on_received -= handler;
        public void AddConnectionReadyHandler(Action<bool, string> handler) => on_connection_ready += handler;

        /// <summary>UDP ping поток запущен (порт 8882).</summary>
        public bool IsUdpPingReady => _udpRunning;
        public bool IsUdpGameMode => _udpGameMode;

        /// <summary>Если ответ UDP ping не пришёл — снимаем блокировку для следующего POING.</summary>
        public void ExpireStalePing()
        {
            // Nothing outstanding, so there is nothing to expire.
            if (!_pingAwaitingPong)
                return;
            // Example: ping sent at 10.0 s and now is 14.5 s, so 4.5 > 4 and the next SendPing may
            // probe again; a pong that arrives afterwards no longer matches because the flag is
            // false.
            if (Time.realtimeSinceStartup - _pingSendRealtime > PingAwaitingTimeoutSec)
                _pingAwaitingPong = false;
        }

        /// <summary>Сброс при переходе в игровые сцены (последний POING без ответа).</summary>
        public void ResetPingDisplay()
        {
            LastPingMs = 0;
            // Clearing the flag also makes any late pong for the last probe be ignored.
            _pingAwaitingPong = false;
        }

        /// <summary>Закрыть WebSocket: отменить ожидание коннекта и прервать активный стрим.</summary>
        private void CleanupWebSocket()
        {
            // Game traffic is UDP-first; this WebSocket path is a fallback for
            // servers/tools that intentionally expose the JSON websocket API.
            _connectionGeneration++;   // старый send/receive не может задеть новое подключение
            // Readiness drops at once so SendMessage refuses writes while the socket is torn down.
            isReadyToSend = false;
            isConnecting = false;  // Если подключались, сбрасываем флаг
            
            if (web_socket == null)
                return;
            
            // The field is cleared before Abort so code that re-reads web_socket during teardown
            // sees null instead of the closing socket. Abort makes a pending ReceiveAsync in
            // StartReceiving throw, and that loop then exits.
            var oldWebSocket = web_socket;
            web_socket = null;
            oldWebSocket.Abort();   // обрывает pending ReceiveAsync
            oldWebSocket.Dispose();
        }

        // =====================================================================
        // ============================ UDP GAME ===============================
        // =====================================================================
        /// <summary>
        /// Игровое подключение по UDP: сразу открываем сокет и шлём JSON транспорта.
        /// Без WebSocket/TLS — только порт 8882.
        /// </summary>
        public void StartUdpGame(string host, int port, Action<bool, string> isError)
        {
            // Replaces any previously attached connection-ready handlers with this callback.
            on_connection_ready = isError;
            _udpGameMode = true;
            // Readiness waits for the server's 'connected' JSON, which PollUdpPing turns into
            // _udpGameReady.
            _udpGameReady = false;
            isReadyToSend = false;
            _pingAwaitingPong = false;
            // Starts the response-timeout clock. The timeout check in PollUdpPing runs only once
            // _udpGameReady is true, and every inbound message moves this stamp forward again.
            _lastUdpGameResponseRealtime = Time.realtimeSinceStartup;

            // Returns false for an empty host or a nonpositive port. It also returns false for a
            // host that IPAddress.Parse rejects, such as a DNS name instead of an IP literal.
            if (!EnsureUdpSocket(host, port, gameMode: true))
            {
                // Failure is reported through the callback as code -201, using the same JSON shape
                // as the WebSocket error paths.
                var err = new JObject { ["code"] = -201, ["message"] = "UDP socket failed" };
                isError?.Invoke(false, JsonConvert.SerializeObject(err));
                return;
            }

            Debug.Log($"[game-udp] 🔌 UDP game → {host}:{port}");
            // _pingAwaitingPong is false at this point, so the pong this ping provokes is not
            // turned into a measurement.
            SendUdpPing();   // шлём однократный ping, чтобы сервер узнал наш endpoint
        }

        private bool EnsureUdpSocket(string host, int port, bool gameMode)
        {
            if (string.IsNullOrWhiteSpace(host) || port <= 0)
                return false;

            // Reuse case: if the thread is live and the IP text and port are the same, the
            // existing socket and thread are kept. The address is compared by its string form, so
            // the host must be written the way IPAddress.ToString prints it.
            if (_udpRunning && _udpClient != null && _udpRemote != null
                && _udpRemote.Address.ToString() == host && _udpRemote.Port == port)
            {
                return true;
            }

            // Tears down any previous socket and clears the inboxes and mode flags before the new
            // socket starts, so messages from an old endpoint are not delivered later.
            StopUdpPing();
            try
            {
                _udpRemote = new IPEndPoint(IPAddress.Parse(host), port);
                _udpClient = new UdpClient();
                _udpClient.Client.ReceiveTimeout = 500; // чтобы цикл мог выйти по _udpRunning=false
                // This must be true before the thread starts, otherwise its loop would exit
                // immediately.
                _udpRunning = true;
                // Set again because StopUdpPing above cleared it.
                _udpGameMode = gameMode;
                _udpRecvThread = new Thread(UdpReceiveLoop) { IsBackground = true, Name = "GameUdp" };
                _udpRecvThread.Start();
                if (!gameMode)
                    Debug.Log($"[game-udp] UDP ping → {host}:{port}");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[game-udp] start failed: {ex.Message}");
                // Undoes the partial setup, for example a running flag that was set before
                // Thread.Start failed.
                StopUdpPing();
                return false;
            }
        }

        /// <summary>
        /// Stops the receive thread and socket and resets all UDP and ping state; EnsureUdpSocket
        /// also calls it before every new socket.
        /// </summary>
        public void StopUdpPing()
        {
            // Cleared first so the receive loop exits at its next check. The Join waits at most
            // 400 ms, which can be shorter than the 500 ms receive timeout; Close below then makes
            // the pending Receive throw, and the loop sees a null client.
            _udpRunning = false;
            if (_udpRecvThread != null)
            {
                try { if (_udpRecvThread.IsAlive) _udpRecvThread.Join(400); } catch { }
                _udpRecvThread = null;
            }
            if (_udpClient != null)
            {
                try { _udpClient.Close(); } catch { }
                _udpClient = null;
            }
            _udpRemote = null;
            _udpPongNeedsProcess = false;
            _pingAwaitingPong = false;
            _udpGameMode = false;
            _udpGameReady = false;
            _lastUdpGameResponseRealtime = 0f;
            // Drops messages that were queued but not yet polled, so they are not delivered after
            // a reconnect.
            while (_udpJsonInbox.TryDequeue(out _)) { }
            _udpSerializeInbox.Clear();
            Interlocked.Exchange(ref _udpInvalidJsonCount, 0);
        }

        /// <summary>Из главного потока: обработать входящий pong → замер пинга.</summary>
        public void PollUdpPing()
        {
            // A binary pong matches only if a probe is outstanding and the echoed time, narrowed
            // to float, is within 2 ms of the send time.
            if (_udpPongNeedsProcess)
            {
                _udpPongNeedsProcess = false;
                float echo = _udpPongEchoTs;
                if (_pingAwaitingPong && Mathf.Abs(echo - _pingSendRealtime) <= 0.002f)
                {
                    _pingAwaitingPong = false;
                    _lastUdpGameResponseRealtime = Time.realtimeSinceStartup;
                    // Example: sent at 20.000 s and polled at 20.048 s gives 48 ms. A 1.2 s round
                    // trip clamps to 1200 and is not reported, although the flag is still cleared.
                    // Because the stop time is taken at poll time, frame time adds to the result.
                    int ms = Mathf.Clamp(
                        Mathf.RoundToInt((Time.realtimeSinceStartup - _pingSendRealtime) * 1000f),
                        1, 2000);
                    if (ms < 900)
                    {
                        LastPingMs = ms;
                        on_ping_received?.Invoke(ms);
                    }
                }
            }

            // ---- входящие игровые JSON-сообщения по UDP ----
            for (int processed = 0; processed < MaxUdpControlMessagesPerFrame
                 && _udpJsonInbox.TryDequeue(out JObject receive); processed++)
            {
                // Any inbound message counts as a server response for the timeout check at the end
                // of this method.
                if (_udpGameMode)
                    _lastUdpGameResponseRealtime = Time.realtimeSinceStartup;

                string messageType = receive["type"]?.Value<string>();
                if (messageType == "gn_joined_room" || messageType == "gn_join_room_failed"
                    || messageType == "gn_join_room_details")
                {
                    Debug.Log($"[game-udp] RX {messageType} ready={IsReadyToSend}");
                }
                // UDP registration is confirmed with `connected`.
                if (messageType == "connected")
                {
                    // 'connected' completes UDP registration: mark ready, announce that this
                    // client accepts type-4 JSON fragments, then report ready to the connection
                    // callback.
                    _udpGameReady = true;
                    isReadyToSend = true;
                    SendUdpJson(JsonConvert.SerializeObject(new JObject
                    {
                        ["type"] = "gn_transport_capabilities",
                        ["jsonFragments"] = true,
                    }));
                    var connected = new JObject { ["state"] = "ready" };
                    try { on_connection_ready?.Invoke(true, JsonConvert.SerializeObject(connected)); }
                    catch (Exception e) { Debug.LogError($"[game-udp] connection_ready handler: {e.Message}"); }
                }

                // A JSON pong over UDP is matched the same way as a binary pong, by its echoed
                // 't'. Unlike on the WebSocket path, it is still passed to on_received whether or
                // not it matched.
                if (messageType == "pong" && _pingAwaitingPong)
                {
                    double echoT = receive["t"]?.Value<double>() ?? 0;
                    if (echoT > 0 && Mathf.Abs((float)echoT - _pingSendRealtime) <= 0.002f)
                    {
                        _pingAwaitingPong = false;
                        int ms = Mathf.Clamp(
                            Mathf.RoundToInt((Time.realtimeSinceStartup - _pingSendRealtime) * 1000f),
                            1, 2000);
                        if (ms < 900)
                        {
                            LastPingMs = ms;
                            on_ping_received?.Invoke(ms);
                        }
                    }
                }

                // Every message, including 'connected' and 'pong', is also dispatched to
                // subscribers.
                InvokeReceivedHandlers(messageType, receive);
            }

            // Serialize snapshots are delivered after this call's control messages, so their order
            // relative to other message types is not preserved.
            int serializeProcessed = 0;
            // ConcurrentDictionary enumeration tolerates the receive thread adding or replacing
            // entries meanwhile, and TryRemove returns whatever snapshot is current for the key at
            // that moment.
            foreach (KeyValuePair<long, JObject> serializeEntry in _udpSerializeInbox)
            {
                // At most 96 snapshots per call; the rest keep coalescing until the next call.
                if (serializeProcessed >= MaxUdpSerializeMessagesPerFrame) break;
                if (_udpSerializeInbox.TryRemove(serializeEntry.Key, out JObject receive))
                {
                    if (_udpGameMode)
                        _lastUdpGameResponseRealtime = Time.realtimeSinceStartup;
                    InvokeReceivedHandlers("gn_serialize", receive);
                    serializeProcessed++;
                }
            }

            // The window stamp moves only when something was logged. A first burst after a quiet
            // period is reported on the next poll, and later bursts at most every five seconds.
            if (Time.realtimeSinceStartup - _lastUdpInvalidJsonLogAt >= 5f)
            {
                int invalid = Interlocked.Exchange(ref _udpInvalidJsonCount, 0);
                if (invalid > 0)
                {
                    _lastUdpInvalidJsonLogAt = Time.realtimeSinceStartup;
                    Debug.LogWarning(
                        $"[game-udp] Dropped {invalid} invalid JSON datagram(s) in receive thread");
                }
            }

            // Example: last message at 100 s and now is 110.2 s, so 10.2 ≥ 10 and sends stop being
            // reported ready. The socket and thread stay up, and a later 'connected' message would
            // set ready again.
            if (_udpGameMode && _udpGameReady
                && Time.realtimeSinceStartup - _lastUdpGameResponseRealtime >= UdpGameResponseTimeoutSec)
            {
                _udpGameReady = false;
                isReadyToSend = false;
                _pingAwaitingPong = false;
                Debug.LogWarning(
                    $"[game-udp] No server response for {UdpGameResponseTimeoutSec:F0}s; marking the game transport disconnected.");
            }
        }

        private void InvokeReceivedHandlers(string messageType, JObject receive)
        {
            // on_received is read once, so a handler that subscribes or unsubscribes during
            // dispatch affects the next message, not this loop.
            var handlers = on_received;
            if (handlers == null) return;
            // The check compares references only: the array is rebuilt when on_received has been
            // replaced, for example by AddReceiveHandler, and reused for every message otherwise.
            if (handlers != _cachedReceivedDelegate)
            {
                Delegate[] ds = handlers.GetInvocationList();
                var arr = new Action<string, JObject>[ds.Length];
                for (int i = 0; i < ds.Length; i++)
                    arr[i] = (Action<string, JObject>)ds[i];
                _cachedReceivedHandlers = arr;
                _cachedReceivedDelegate = handlers;
            }
            foreach (var h in _cachedReceivedHandlers)
            {
                // Each handler is isolated, so one subscriber that throws does not stop the rest.
                try { h(messageType, receive); }
                catch (Exception e) { Debug.LogError($"[game-udp] Handler error for '{messageType}': {e.Message}"); }
            }
        }
        /// <summary>
        /// WebSocket path: tear down any existing socket, connect with an 8 s timeout, then hand
        /// the socket to StartReceiving; readiness is reported only when the server sends
        /// 'connected'. It is async void, so callers cannot await it, and every outcome goes
        /// through isError.
        /// </summary>
        public async void StartServer(string serverUrl, Action<bool, string> isError)
        {
            this.on_connection_ready = isError;
            
            // Защита от параллельных подключений
            if (isConnecting)
            {
                // Both branches call CleanupWebSocket, which bumps the generation so an earlier
                // connect or receive loop stops acting.
                CleanupWebSocket();
            }
            else if (web_socket != null)
            {
                Debug.LogWarning("⚠️ [RECONNECTING] Closing existing connection...");
                CleanupWebSocket();
            }
            
            isConnecting = true;
            isReadyToSend = false;
            _pingAwaitingPong = false;
            // Captured after cleanup; each continuation after an await compares against it.
            int generation = _connectionGeneration;
            
            web_socket = new ClientWebSocket();
            var activeSocket = web_socket;
            
            // Accepts the server certificate only when the platform reports no policy errors.
            web_socket.Options.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            
            Debug.Log($"[game-server] 🔌 ConnectAsync → {serverUrl}");
            var uri = new Uri(serverUrl);
            try
            {
                if (activeSocket == null || generation != _connectionGeneration) return;

                // Cancellation after 8 s surfaces as OperationCanceledException and is reported as
                // code -2.
                var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                await activeSocket.ConnectAsync(uri, connectTimeout.Token);
                
                // Another StartServer or CleanupWebSocket ran during the await, so this attempt
                // quietly gives up.
                if (generation != _connectionGeneration || web_socket != activeSocket) return;
                Debug.Log($"[game-server] ✅ TCP соединение установлено (state={activeSocket.State}), ждём 'connected' от сервера...");
                
                isConnecting = false;              
                // StartReceiving сам отправит событие о готовности, когда сервер прислает сообщение "connected"
                StartReceiving(generation, activeSocket);

            }
            catch (OperationCanceledException)
            {
                // Failures of a superseded attempt are not reported, so the caller hears only
                // about its current connection.
                if (generation != _connectionGeneration) return;
                isConnecting = false;
                CleanupWebSocket();
                Debug.LogError($"[game-server] ❌ TIMEOUT — не подключился за 8 секунд к {serverUrl}");
                var err = new JObject { ["code"] = -2, ["message"] = "Connection timeout" };
                isError?.Invoke(false, JsonConvert.SerializeObject(err));
            }
            catch (WebSocketException wsEx)
            {
                if (generation != _connectionGeneration) return;
                isConnecting = false;
                CleanupWebSocket();
                Debug.LogError($"[game-server] ❌ WebSocketException → Code:{wsEx.ErrorCode} | {wsEx.Message} | URL:{serverUrl}");
                // The error code here is the WebSocketException's ErrorCode; any other exception
                // is reported as -100.
                var err = new JObject { ["code"] = wsEx.ErrorCode, ["message"] = wsEx.Message };
                isError?.Invoke(false, JsonConvert.SerializeObject(err));
            }
            catch (Exception ex)
            {
                if (generation != _connectionGeneration) return;
                isConnecting = false;
                CleanupWebSocket();
                Debug.LogError($"[game-server] ❌ {ex.GetType().Name}: {ex.Message} | URL:{serverUrl}");
                var err = new JObject { ["code"] = -100, ["message"] = ex.Message };
                isError?.Invoke(false, JsonConvert.SerializeObject(err));
            }
        }

        /// <summary>
        /// Reads whole WebSocket messages until the socket leaves Open or the generation changes,
        /// then parses and dispatches them. Handlers run wherever the await resumes, which is the
        /// captured synchronization context if there is one.
        /// </summary>
        private async void StartReceiving(int generation, ClientWebSocket sock)
        {
            // Reused across messages on the same connection: 64 KB covers typical signal/world
            // JSON (each `ReceiveAsync` chunk at most this size; multi-message reassembled in `ms`).
            byte[] bufferBytes = new byte[2 * 1024 * 32];
            var buffer = new ArraySegment<byte>(bufferBytes);

            while (generation == _connectionGeneration && sock != null && sock.State == WebSocketState.Open)
            {
                try
                {
                    using (var ms = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            // No cancellation token is passed: Abort in CleanupWebSocket stops the
                            // loop by making this await throw.
                            result = await sock.ReceiveAsync(buffer, CancellationToken.None);
                            // Stops reading chunks on a close frame or once the connection has
                            // been replaced.
                            if (generation != _connectionGeneration || result.MessageType == WebSocketMessageType.Close)
                            {
                                break;
                            }
                            // Chunks are appended to ms, so a 150 KB message that arrives as three
                            // chunks of at most 64 KB is decoded as one string.
                            if (result.Count > 0 && bufferBytes != null && result.Count <= bufferBytes.Length)
                                ms.Write(bufferBytes, 0, result.Count);
                        } while (!result.EndOfMessage);

                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            isReadyToSend = false;
                            Debug.LogWarning("🔌 Connection closed by server");
                            // Answers the close handshake when the server started it; the loop
                            // condition then sees a state other than Open and exits.
                            if (sock.State == WebSocketState.CloseReceived)
                            {
                                await sock.CloseAsync(WebSocketCloseStatus.NormalClosure, "OK", CancellationToken.None);
                            }
                            continue;
                        }

                        string message = Encoding.UTF8.GetString(ms.ToArray());
                        // Non-JSON messages are dropped without dispatch.
                        if (Assist.IsValidJson(message))
                        {
                            JObject receive = Assist.ParseJson(message);

                            string messageType = receive["type"]?.ToString();
                            if (messageType == "connected")
                            {
                                // A 'connected' that arrives after the connection was replaced or
                                // closed is ignored, not reported.
                                if (generation != _connectionGeneration || sock.State != WebSocketState.Open)
                                    continue;
                                isReadyToSend = true;
                                var connected = new JObject { ["state"] = "ready" };
                                try { on_connection_ready?.Invoke(true, JsonConvert.SerializeObject(connected)); }
                                catch (Exception e) { Debug.LogError($"[game-server] connection_ready handler: {e.Message}\n{e.StackTrace}"); }
                            }
                            
                            // Pong handling follows PollUdpPing, but each rejection uses continue,
                            // so only a matched pong under 900 ms reaches on_received.
                            if (messageType == "pong")
                            {
                                if (!_pingAwaitingPong)
                                    continue;
                                double echoT = receive["t"]?.Value<double>() ?? 0;
                                if (echoT <= 0)
                                    continue;
                                if (Mathf.Abs((float)echoT - _pingSendRealtime) > 0.002f)
                                    continue;
                                _pingAwaitingPong = false;
                                int pingMs = Mathf.Clamp(
                                    Mathf.RoundToInt((Time.realtimeSinceStartup - _pingSendRealtime) * 1000f),
                                    1, 2000);
                                if (pingMs >= 900)
                                    continue;
                                LastPingMs = pingMs;
                                on_ping_received?.Invoke(pingMs);
                            }
                            
                            // Инвокируем события синхронно (не через dispatch, чтобы не было задержки)
                            InvokeReceivedHandlers(messageType, receive);
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Any receive failure ends the loop and marks the transport not ready; this
                    // loop does not reconnect.
                    isReadyToSend = false;
                    Debug.LogError("⚠️ WebSocket was disposed");
                    break;
                }
                catch (OperationCanceledException)
                {
                    isReadyToSend = false;
                    Debug.LogError("⚠️ WebSocket operation was canceled");
                    break;
                }
                catch (Exception ex)
                {
                    isReadyToSend = false;
                    Debug.LogError($"⚠️ Error receiving data: {ex.GetType().Name} - {ex.Message}\n{ex.StackTrace}");
                    break;
                }
            }
            
            // Only the current generation may clear readiness, so an ending old loop cannot mark a
            // newer connection not ready.
            if (generation == _connectionGeneration)
                isReadyToSend = false;
            Debug.Log($"📴 Receive loop ended. WebSocket state: {(sock != null ? sock.State.ToString() : "null")}");
        }

        /// <summary>
        /// In UDP mode the callback runs synchronously with whether the datagram was handed to the
        /// socket; readiness is not consulted there, and delivery is not confirmed. Otherwise the
        /// WebSocket send completes the callback later.
        /// </summary>
        public void SendServerMessage(JObject message, Action<bool> isComplited = null)
        {
            string serverMessage = JsonConvert.SerializeObject(message);
            
            // Если включен UDP режим, отправляем через UDP
            if (_udpGameMode)
            {
                bool success = SendUdpJson(serverMessage);
                isComplited?.Invoke(success);
                return;
            }
            
            // Иначе используем WebSocket
            SendMessage(serverMessage, isComplited);
        }

        private async void SendMessage(string message, Action<bool> isComplited)
        {
            // In WebSocket mode IsReadyToSend equals isReadyToSend; the socket's own state is
            // checked next.
            if (!IsReadyToSend)
            {
                Debug.LogError($"❌ Transport not ready to send. UDP: {_udpGameMode}, Ready: {IsReadyToSend}");
                isComplited?.Invoke(false);
                return;
            }

            // WS-only: TCP-сендер может быть недоступен (например, когда UDP готов).
            // Без UDP-пути игровые команды блокируются до готовности TCP.
            if (web_socket == null || web_socket.State != WebSocketState.Open || !isReadyToSend)
            {
                Debug.LogError($"❌ WebSocket not ready to send. Open: {web_socket?.State == WebSocketState.Open}, Ready: {isReadyToSend}. Current state: {web_socket?.State ?? WebSocketState.Closed}. Cannot send message.");
                isComplited?.Invoke(false);
                return;
            }

        // Each message goes out as one Text frame with endOfMessage set to true.
        byte[] messageBytes = Encoding.UTF8.GetBytes(message);
            ArraySegment<byte> bytesToSend = new ArraySegment<byte>(messageBytes);
            try
            {
                // Сохраняем текущий контекст перед отправкой
                var mainThreadContext = SynchronizationContext.Current;
                
                // The continuation posts the task's outcome back to the captured context, and a
                // faulted or canceled send reports false. When no context was captured, the
                // callback is not called. The catch blocks below handle exceptions thrown before a
                // task is returned.
                await web_socket.SendAsync(bytesToSend, WebSocketMessageType.Text, true, CancellationToken.None).ContinueWith(task =>
                {
                    // Вызываем переданный колбек через основной поток, передав реальный результат
                    mainThreadContext?.Post(_ =>
                    {
                        if (task.IsCompletedSuccessfully)
                            isComplited?.Invoke(true);
                        else if (task.IsCanceled)
                            isComplited?.Invoke(false);
                        else if (task.IsFaulted)
                            isComplited?.Invoke(false);
                    }, null);
                });
            }
            catch (ObjectDisposedException)
            {
                Debug.LogError("❌ WebSocket was disposed");
                isComplited?.Invoke(false);
            }
            catch (Exception ex)
            {
                Debug.LogError($"❌ Exception while sending message: {ex.GetType().Name} - {ex.Message}");
                isComplited?.Invoke(false);
            }
        }


        /// <summary>Последний UDP-датаграмм room cleanup до закрытия сокета.</summary>
        public void SendLeaveRoomBestEffort()
        {
            // Skipped when the transport is not ready to send.
            if (!IsReadyToSend)
                return;

            var leaveMessage = new JObject { ["type"] = "gn_leave_room" };
            if (_udpGameMode)
            {
                // UDP send without waiting for any reply; the result is ignored.
                SendUdpJson(JsonConvert.SerializeObject(leaveMessage));
                return;
            }
            if (web_socket != null && web_socket.State == WebSocketState.Open && isReadyToSend)
            {
                try
                {
                    byte[] messageBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(leaveMessage));
                    // Blocks the calling thread for about 250 ms at most: either the send
                    // completes within the wait, or the token is canceled and the task is left
                    // behind. Any exception is swallowed.
                    using (var timeoutSource = new CancellationTokenSource(250))
                    {
                        var sendTask = web_socket.SendAsync(new ArraySegment<byte>(messageBytes),
                            WebSocketMessageType.Text, true, timeoutSource.Token);
                        // Keep the close path responsive when the peer/network is
                        // already dead: do not wait for the full OS TCP timeout.
                        if (sendTask.Wait(250))
                            sendTask.GetAwaiter().GetResult();
                        else
                            timeoutSource.Cancel();
                    }
                }
                catch { }
            }
        }

        public void DestroyWS()
        {
            // Order matters: the leave message must go first, because StopUdpPing clears
            // _udpGameMode and closes the UDP socket, and CleanupWebSocket closes the WebSocket.
            SendLeaveRoomBestEffort();
            StopUdpPing();

            _udpGameReady = false;
            CleanupWebSocket();
        }

        public void SendPing()
        {
            // One probe at a time: an outstanding probe older than 4 s is expired first, and a
            // newer one blocks this send.
            ExpireStalePing();
            if (_pingAwaitingPong)
                return;

            // The send time doubles as the probe id, which the server echoes back as 't'.
            _pingSendRealtime = Time.realtimeSinceStartup;
            _pingAwaitingPong = true;

            // Пинг ведём по UDP, если он доступен.
            if (_udpRunning && _udpClient != null && _udpRemote != null)
            {
                SendUdpPing();
                return;
            }

            // UDP недоступен — деградируем до JSON-ping через WebSocket.
            SendServerMessage(new JObject
            {
                ["type"] = "ping",
                ["t"] = _pingSendRealtime,
            }, success =>
            {
                // A failed send clears the flag so the next SendPing can retry at once instead of
                // waiting for the 4 s expiry.
                if (!success)
                    _pingAwaitingPong = false;
            });
        }

        private void SendUdpPing()
        {
            // Clearing the flag lets SendPing try again once a socket exists.
            if (!_udpRunning || _udpClient == null || _udpRemote == null)
            {
                _pingAwaitingPong = false;
                return;
            }

            // Packet layout: magic at 0-1 low byte first, then version and type, then seq at 4-7
            // and the send time as a double at 8-15, both in BitConverter host byte order; 16
            // bytes in all.
            int seq = Interlocked.Increment(ref _udpSeq);
            var pkt = new byte[UdpPacketSize];
            pkt[0] = (byte)(UdpMagic & 0xFF);
            pkt[1] = (byte)(UdpMagic >> 8);
            pkt[2] = UdpVersion;
            pkt[3] = UdpTypePing;
            byte[] seqB = BitConverter.GetBytes(seq);
            byte[] tB = BitConverter.GetBytes((double)_pingSendRealtime);
            Buffer.BlockCopy(seqB, 0, pkt, 4, 4);
            Buffer.BlockCopy(tB, 0, pkt, 8, 8);

            try
            {
                _udpClient.Send(pkt, pkt.Length, _udpRemote);
            }
            catch (Exception ex)
            {
                _pingAwaitingPong = false;
                Debug.LogWarning($"[game-udp] send failed: {ex.Message}");
            }
        }

        private bool SendUdpJson(string json)
        {
            // Sends the whole JSON as one type-3 datagram with no fragmentation on send. True
            // means the datagram was handed to the socket, not that it was delivered.
            if (!_udpRunning || _udpClient == null || _udpRemote == null || string.IsNullOrEmpty(json))
                return false;

            byte[] payload = Encoding.UTF8.GetBytes(json);
            // Counted in UTF-8 bytes, not characters, so text with non-ASCII characters reaches
            // the 61440-byte limit sooner.
            if (payload.Length > UdpMaxJsonPayload)
            {
                Debug.LogError($"[game-udp] JSON too large: {payload.Length} bytes");
                return false;
            }

            byte[] datagram = new byte[UdpJsonHeaderSize + payload.Length];
            datagram[0] = (byte)(UdpMagic & 0xFF);
            datagram[1] = (byte)(UdpMagic >> 8);
            datagram[2] = UdpVersion;
            datagram[3] = UdpTypeJson;
            // Example: the JSON {"type":"x"} is 12 bytes, so this writes 12 at offset 4 and the
            // datagram is 20 bytes long.
            Buffer.BlockCopy(BitConverter.GetBytes((uint)payload.Length), 0, datagram, 4, 4);
            Buffer.BlockCopy(payload, 0, datagram, UdpJsonHeaderSize, payload.Length);

            try
            {
                _udpClient.Send(datagram, datagram.Length, _udpRemote);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[game-udp] json send failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs on the background thread that EnsureUdpSocket starts. It only decodes and queues;
        /// all dispatch happens on the main thread through PollUdpPing.
        /// </summary>
        private void UdpReceiveLoop()
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            // This thread serves only the socket it was started for.
            var ownClient = _udpClient;

            // UDP меджик = "ST"; 12-байтный UDP-ата: seq(4)+t(8).
            // JSON пакет: 8 байт заголовок + до 60KB payload.
            // В главном потоке реагируем только на pong с нашей отправкой
            // (защита от эха ping от прошлого входа в комнату).
            var fragmentAssemblies = new Dictionary<uint, UdpFragmentAssembly>();
            long lastFragmentSweepTicks = 0;

            while (_udpRunning)
            {
                var client = _udpClient;   // сокет мог закрыться — читаем across race
                // Ends when StopUdpPing nulls the client or EnsureUdpSocket installs a new one, so
                // an old thread stops instead of consuming datagrams for the new socket.
                if (client == null || client != ownClient) break;

                try
                {
                    // Blocks for up to the 500 ms ReceiveTimeout. A timeout throws
                    // SocketException, caught below, and the loop then re-checks _udpRunning.
                    byte[] data = client.Receive(ref remote);
                    if (data == null || data.Length < 4) continue;

                    // Datagrams with a different magic or version are skipped without any count or
                    // log.
                    ushort m = BitConverter.ToUInt16(data, 0);
                    if (m != UdpMagic) continue;
                    if (data[2] != UdpVersion) continue;

                    byte type = data[3];

                    // A pong needs all 16 bytes, and only the echoed time at offset 8 is used.
                    if (type == UdpTypePong && data.Length >= UdpPacketSize)
                    {
                        // The double is narrowed to float for comparison with _pingSendRealtime.
                        // The flag is set after the time, so the main thread reads an already
                        // written value.
                        _udpPongEchoTs = (float)BitConverter.ToDouble(data, 8);
                        _udpPongNeedsProcess = true;
                    }

                    if (type == UdpTypeJson && data.Length >= UdpJsonHeaderSize)
                    {
                        // The declared length must be between 1 and 61440 and fit in the datagram;
                        // any bytes beyond it are ignored.
                        int len = (int)BitConverter.ToUInt32(data, 4);
                        if (len <= 0 || len > UdpMaxJsonPayload || data.Length < UdpJsonHeaderSize + len)
                            continue;

                        QueueUdpJson(Encoding.UTF8.GetString(data, UdpJsonHeaderSize, len));
                    }

                    if (type == UdpTypeJsonFragment && data.Length > UdpJsonFragmentHeaderSize)
                    {
                        // Fragments of one message share messageId. Index and count are uint16, so
                        // they cannot be negative, and the count is also limited to 62.
                        uint messageId = BitConverter.ToUInt32(data, 4);
                        int fragmentIndex = BitConverter.ToUInt16(data, 8);
                        int fragmentCount = BitConverter.ToUInt16(data, 10);
                        int chunkLength = data.Length - UdpJsonFragmentHeaderSize;
                        // Example: count 3 with index 3 is rejected. A 1012-byte datagram carries
                        // a 1000-byte chunk, the largest one accepted.
                        if (fragmentCount <= 0 || fragmentCount > 62
                            || fragmentIndex < 0 || fragmentIndex >= fragmentCount
                            || chunkLength > UdpFragmentPayloadBytes)
                        {
                            continue;
                        }

                        long nowTicks = DateTime.UtcNow.Ticks;
                        // At most 64 assemblies can be in flight. Fragments for a new id beyond
                        // that are dropped until the sweep or a completed message frees a slot.
                        if (!fragmentAssemblies.TryGetValue(messageId, out UdpFragmentAssembly assembly))
                        {
                            if (fragmentAssemblies.Count >= 64) continue;
                            assembly = new UdpFragmentAssembly(fragmentCount, nowTicks);
                            fragmentAssemblies.Add(messageId, assembly);
                        }
                        // The same id with a different count means the id is inconsistent, so the
                        // partial assembly is discarded and this fragment is dropped with it.
                        if (assembly.Fragments.Length != fragmentCount)
                        {
                            fragmentAssemblies.Remove(messageId);
                            continue;
                        }

                        assembly.LastUpdatedAtTicks = nowTicks;
                        // Duplicate fragments are ignored, so ReceivedCount counts distinct
                        // indices.
                        if (assembly.Fragments[fragmentIndex] == null)
                        {
                            byte[] chunk = new byte[chunkLength];
                            Buffer.BlockCopy(data, UdpJsonFragmentHeaderSize, chunk, 0, chunkLength);
                            assembly.Fragments[fragmentIndex] = chunk;
                            assembly.ReceivedCount++;
                            assembly.TotalBytes += chunkLength;
                        }
                        // Example: 62 chunks of 1000 bytes sum to 62000, which is over 61440, so
                        // the message is abandoned at the chunk that crosses the limit.
                        if (assembly.TotalBytes > UdpMaxJsonPayload)
                        {
                            fragmentAssemblies.Remove(messageId);
                            continue;
                        }
                        // Chunks are joined in index order whatever order they arrived in; for
                        // example, fragments 2, 0, 1 of a 3-part message complete on the third
                        // arrival.
                        if (assembly.ReceivedCount == fragmentCount)
                        {
                            byte[] payload = new byte[assembly.TotalBytes];
                            int offset = 0;
                            foreach (byte[] chunk in assembly.Fragments)
                            {
                                Buffer.BlockCopy(chunk, 0, payload, offset, chunk.Length);
                                offset += chunk.Length;
                            }
                            fragmentAssemblies.Remove(messageId);
                            QueueUdpJson(Encoding.UTF8.GetString(payload));
                        }
                    }

                    // Expiry sweep: every 5 s, assemblies that received no fragment for 10 s are
                    // dropped. It runs only on iterations that reach this point, so receive
                    // timeouts and datagrams skipped by continue do not trigger it.
                    long sweepTicks = DateTime.UtcNow.Ticks;
                    if (sweepTicks - lastFragmentSweepTicks >= TimeSpan.TicksPerSecond * 5)
                    {
                        lastFragmentSweepTicks = sweepTicks;
                        var expired = new List<uint>();
                        foreach (var pair in fragmentAssemblies)
                        {
                            if (sweepTicks - pair.Value.LastUpdatedAtTicks > TimeSpan.TicksPerSecond * 10)
                                expired.Add(pair.Key);
                        }
                        for (int i = 0; i < expired.Count; i++)
                            fragmentAssemblies.Remove(expired[i]);
                    }
                }
                catch (SocketException)
                {
                    // ReceiveTimeout — просто легальный таймаут, ждём следующий пакет
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    // The socket was closed under the thread, so the loop stops.
                    break;
                }
                catch (Exception)
                {
                    // Any other failure drops this datagram and keeps reading.
                    continue;
                }
            }
        }

        /// <summary>
        /// Runs on the receive thread, so parsing happens there and the main thread only
        /// dispatches. gn_serialize messages with a nonzero senderId and viewId go to the
        /// coalescing map; everything else keeps FIFO order in _udpJsonInbox, including serialize
        /// messages missing either id.
        /// </summary>
        private void QueueUdpJson(string message)
        {
            try
            {
                JObject receive = JObject.Parse(message);
                string messageType = receive["type"]?.Value<string>();
                if (messageType == "gn_serialize")
                {
                    int viewId = receive["viewId"]?.Value<int>() ?? 0;
                    int senderId = receive["senderId"]?.Value<int>() ?? 0;
                    if (viewId != 0 && senderId != 0)
                    {
                        // The sender goes in the high 32 bits and the view in the low 32; for
                        // example, sender 3 and view 7 give 0x0000000300000007. The uint cast
                        // keeps a negative viewId from sign-extending into the sender half.
                        long key = ((long)senderId << 32) ^ (uint)viewId;
                        CoalesceSerializeSnapshot(key, receive);
                        return;
                    }
                }
                _udpJsonInbox.Enqueue(receive);
            }
            catch (Exception)
            {
                // Any parse or type-conversion failure is only counted, and the message is
                // dropped.
                Interlocked.Increment(ref _udpInvalidJsonCount);
            }
        }

        private void CoalesceSerializeSnapshot(long key, JObject message)
        {
            // Keep-newest without locks: the loop retries until it adds the key, replaces the
            // exact snapshot it read, or finds the stored one newer. Example: with serverTs 100
            // stored, an incoming 90 or 100 is dropped and 120 replaces it; an incoming snapshot
            // without serverTs (0) always replaces.
            long serverTs = message["serverTs"]?.Value<long>() ?? 0;
            while (true)
            {
                if (_udpSerializeInbox.TryGetValue(key, out JObject existing))
                {
                    long existingTs = existing["serverTs"]?.Value<long>() ?? 0;
                    if (serverTs > 0 && existingTs >= serverTs) return;
                    // TryUpdate fails if the main thread removed or replaced the entry after it
                    // was read; the loop then reads it again.
                    if (_udpSerializeInbox.TryUpdate(key, message, existing)) return;
                } else if (_udpSerializeInbox.TryAdd(key, message)) return;
            }
        }

        /// <summary>Отправить время игры на сервер (в секундах)</summary>
        public void SendGameTime(float timeInSeconds)
        {
            int playerId = SessionManager.UserId;
            
            // A SessionManager.UserId of 0 means no player id, and nothing is sent.
            if (playerId == 0)
            {
                Debug.LogError("❌ Player ID not found in SessionManager");
                return;
            }
            
            // Sends seconds and a derived hours value; for example, 5400 s gives 1.5 h. The
            // callback only logs whether the send went out.
            SendServerMessage(new JObject
            {
                ["type"] = "update_game_time",
                ["playerId"] = playerId,
                ["timeSeconds"] = timeInSeconds,
                ["timeHours"] = timeInSeconds / 3600f
            }, success =>
            {
                if (success)
                    Debug.Log($"✅ Game time sent: {timeInSeconds / 3600f:F2}h (Player: {playerId})");
                else
                    Debug.LogError($"❌ Failed to send game time");
            });
        }

        /// <summary>Загрузить время игры с сервера (в секундах)</summary>
        public IEnumerator LoadGameTimeFromServerCoroutine(Action<float> onTimeLoaded)
        {
            int playerId = SessionManager.UserId;
            // This is a coroutine, so it must be run with StartCoroutine. Every outcome calls
            // onTimeLoaded exactly once, with 0 for a missing player id, an HTTP failure, a
            // non-success status or a parse error.
            if (playerId == 0)
            {
                Debug.LogError("❌ Cannot load game time: Player ID not found");
                onTimeLoaded?.Invoke(0f);
                yield break;
            }
            
            string url = $"https://tallafen.example/TS/save_game_time.php?playerId={playerId}";
            using (UnityWebRequest www = UnityWebRequest.Get(url))
            {
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success)
                {
                    string response = www.downloadHandler.text;
                    Debug.Log($"📥 [LOADED GAME TIME] Response: {response}");
                    
                    try
                    {
                        JObject json = JsonConvert.DeserializeObject<JObject>(response);
                        if (json["status"]?.ToString() == "success")
                        {
                            // Only totalSeconds is passed on; timeHours is used only for the log
                            // line.
                            float totalSeconds = json["totalSeconds"]?.Value<float>() ?? 0f;
                            float timeHours = json["timeHours"]?.Value<float>() ?? 0f;
                            Debug.Log($"✅ Loaded game time from DB: {timeHours:F2}h ({totalSeconds:F0}s)");
                            onTimeLoaded?.Invoke(totalSeconds);
                        }
                        else
                        {
                            Debug.LogWarning($"⚠️ Server returned error: {json["message"]}");
                            onTimeLoaded?.Invoke(0f);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"❌ Failed to parse game time response: {ex.Message}");
                        onTimeLoaded?.Invoke(0f);
                    }
                }
                else
                {
                    Debug.LogError($"❌ Failed to load game time: {www.error}");
                    onTimeLoaded?.Invoke(0f);
                }
            }
        }

        // ===================== Методы подбора матча =====================
        
        /// <summary>
        /// Начать поиск матча (только для casual режима)
        /// </summary>
        public void StartMatchmaking(string gameType, JArray mapPool, Action<bool> callback = null)
        {
            // The callbacks of these request methods report only whether the request was sent (in
            // UDP mode, handed to the socket), not any server-side result. A null mapPool is sent
            // as an empty array.
            SendServerMessage(new JObject
            {
                ["type"] = "start_matchmaking",
                ["gameType"] = gameType, // "casual_cs" или "casual_tr"
                ["randomMap"] = true, // Всегда случайная карта
                ["mapPool"] = mapPool ?? new JArray() // Передаём пул карт
            }, success => callback?.Invoke(success));
        }

        /// <summary>
        /// Отменить подбор матча
        /// </summary>
        public void CancelMatchmaking(Action<bool> callback = null)
        {
            SendServerMessage(new JObject { ["type"] = "cancel_matchmaking" }, success => callback?.Invoke(success));
        }

        /// <summary>
        /// Принять найденный матч
        /// </summary>
        public void AcceptMatch(string matchId, Action<bool> callback = null)
        {
            SendServerMessage(new JObject
            {
                ["type"] = "accept_match",
                ["matchId"] = matchId
            }, success => callback?.Invoke(success));
        }

        /// <summary>
        /// Отклонить найденный матч
        /// </summary>
        public void RejectMatch(string matchId, Action<bool> callback = null)
        {
            SendServerMessage(new JObject
            {
                ["type"] = "reject_match",
                ["matchId"] = matchId
            }, success => callback?.Invoke(success));
        }
        
        // ===================== Методы лобби =====================
        
        /// <summary>
        /// Создать новое лобби (для romantic и ranked режимов)
        /// </summary>
        /// <param name="lobbyType">Тип лобби: "romantic" или "ranked"</param>
        /// <param name="gameMode">Игровой режим: "cs" или "tr"</param>
        /// <param name="map">Название карты</param>
        /// <param name="callback">Callback с результатом</param>
        public void CreateLobby(string lobbyType, string gameMode = "", string map = "", Action<bool, string> callback = null)
        {
            // gameMode and map are sent as empty strings when null or omitted. The success text
            // given to callback reflects only a successful send.
            SendServerMessage(new JObject
            {
                ["type"] = "create_lobby",
                ["lobbyType"] = lobbyType,
                ["gameMode"] = gameMode ?? "",
                ["map"] = map ?? ""
            }, success => 
            {
                if (success)
                {
                    Debug.Log("✅ [CREATE_LOBBY] Лобби успешно создано!");
                    callback?.Invoke(success, "Лобби создано");
                }
                else
                {
                    Debug.LogError("❌ [CREATE_LOBBY] Ошибка создания лобби");
                    callback?.Invoke(false, "Ошибка создания лобби");
                }
            });
        }
        
        /// <summary>
        /// Присоединиться к лобби
        /// </summary>
        public void JoinLobby(string lobbyId, string inviteCode = "", Action<bool> callback = null, bool acceptingInvite = false)
        {
            // The nickname comes from SessionManager.PlayerName, falling back to "Unknown";
            // lobbyId and inviteCode are sent unchanged, and inviteCode defaults to empty.
            string nickname = SessionManager.PlayerName ?? "Unknown";
            Debug.Log($"📤 [JOIN_LOBBY DEBUG] Sending join request with nickname: '{nickname}' to lobby {lobbyId}, acceptingInvite={acceptingInvite}");
            
            var message = new JObject
            {
                ["type"] = "join_lobby",
                ["lobbyId"] = lobbyId,
                ["inviteCode"] = inviteCode,
                ["nickname"] = nickname
            };
            
            // acceptingInvite is added only when true; otherwise the key is left out of the
            // request.
            if (acceptingInvite)
            {
                message["acceptingInvite"] = true;
            }
            
            SendServerMessage(message, success =>
            {
                if (success)
                {
                    Debug.Log($"✅ Присоединились к лобби {lobbyId} с никнеймом '{nickname}'");
                }
                else
                {
                    Debug.LogError($"❌ Ошибка подключения к лобби {lobbyId}");
                }
                callback?.Invoke(success);
            });
        }
        
        /// <summary>
        /// Покинуть лобби
        /// </summary>
        public void LeaveLobby(Action<bool> callback = null)
        {
            SendServerMessage(new JObject
            {
                ["type"] = "leave_lobby"
            }, success =>
            {
                Debug.Log(success ? "✅ Вышли из лобби" : "❌ Ошибка выхода из лобби");
                callback?.Invoke(success);
            });
        }
        
        /// <summary>
        /// Обновить статус лобби (cs/tr)
        /// </summary>
        public void UpdateLobbyStatus(string gameMode, string map, Action<bool> callback = null)
        {
            SendServerMessage(new JObject
            {
                ["type"] = "update_lobby_status",
                ["gameMode"] = gameMode,
                ["map"] = map
            }, success =>
            {
                Debug.Log(success ? "✅ Статус лобби обновлен" : "❌ Ошибка обновления");
                callback?.Invoke(success);
            });
        }
        
        /// <summary>
        /// Запустить матч из лобби (хост)
        /// </summary>
        public void StartMatch(Action<bool> callback = null)
        {
            SendServerMessage(new JObject
            {
                ["type"] = "start_match"
            }, success =>
            {
                Debug.Log(success ? "✅ Матч запущен" : "❌ Ошибка запуска матча");
                callback?.Invoke(success);
            });
        }
        
        /// <summary>
        /// Отменить приглашения в лобби (хост отменяет инвайты когда выходит)
        /// </summary>
        public void CancelLobbyInvites(string lobbyId, List<int> invitedPlayerIds, Action<bool> callback = null)
        {
            // A missing lobby id or a null or empty id list is rejected before anything is sent,
            // and the callback gets false.
            if (string.IsNullOrEmpty(lobbyId) || invitedPlayerIds == null || invitedPlayerIds.Count == 0)
            {
                Debug.LogWarning("⚠️ Некорректные данные для отмены приглашений");
                callback?.Invoke(false);
                return;
            }
            
            Debug.Log($"[LobbyInvite] 🚫 Отправляю отмену приглашений для {invitedPlayerIds.Count} игроков в лобби {lobbyId}");
            
            // The ids are sent as a JSON array of integers.
            SendServerMessage(new JObject
            {
                ["type"] = "cancel_lobby_invites",
                ["lobbyId"] = lobbyId,
                ["invitedPlayerIds"] = new JArray(invitedPlayerIds.ToArray())
            }, success =>
            {
                if (success)
                {
                    Debug.Log($"[LobbyInvite] ✅ Отмена приглашений отправлена серверу");
                }
                else
                {
                    Debug.LogError("[LobbyInvite] ❌ Ошибка отправки отмены приглашений");
                }
                callback?.Invoke(success);
            });
        }
        
        /// <summary>
        /// Отправить сообщение в лобби чат
        /// </summary>
        public void SendLobbyMessage(string message, string nickname = "", Action<bool> callback = null)
        {
            // Only the text is validated; an empty nickname is sent as it is.
            if (string.IsNullOrEmpty(message))
            {
                Debug.LogWarning("⚠️ Сообщение пусто");
                callback?.Invoke(false);
                return;
            }
            
            SendServerMessage(new JObject
            {
                ["type"] = "send_lobby_message",
                ["message"] = message,
                ["nickname"] = nickname
            }, success =>
            {
                if (success)
                {
                    Debug.Log($"✅ Сообщение отправлено в лобби: {message}");
                }
                else
                {
                    Debug.LogError($"❌ Ошибка отправки сообщения в лобби");
                }
                callback?.Invoke(success);
            });
        }

        /// <summary>
        /// Сообщить game-серверу, что клиент вошёл/вышел из Photon-комнаты.
        /// </summary>
        public void SendPhotonRoomJoin(string roomName, string matchId, string playerId, int mapIndex, string gameType, bool mmCasual, Action<bool> callback = null)
        {
            // A null gameType becomes an empty string; the other strings pass through unchanged.
            SendServerMessage(new JObject
            {
                ["type"] = "photon_room_join",
                ["roomName"] = roomName,
                ["matchId"] = matchId,
                ["playerId"] = playerId,
                ["mapIndex"] = mapIndex,
                ["gameType"] = gameType ?? "",
                ["mmCasual"] = mmCasual
            }, success => callback?.Invoke(success));
        }

        /// <summary>
        /// Counterpart of SendPhotonRoomJoin that carries only the room name and player id.
        /// </summary>
        public void SendPhotonRoomLeave(string roomName, string playerId, Action<bool> callback = null)
        {
            SendServerMessage(new JObject
            {
                ["type"] = "photon_room_leave",
                ["roomName"] = roomName,
                ["playerId"] = playerId
            }, success => callback?.Invoke(success));
        }

        /// <summary>
        /// State for one fragmented message, used only on the receive thread and never shared with
        /// the main thread, so it needs no locking.
        /// </summary>
        private sealed class UdpFragmentAssembly
        {
            /// <summary>
            /// Indexed by fragment index, with a null slot marking a fragment not yet received; the
            /// array length fixes the expected fragment count for the id.
            /// </summary>
            public readonly byte[][] Fragments;
            public int ReceivedCount;
            public int TotalBytes;
            /// <summary>
            /// Updated on each fragment and used by the 10 s idle expiry.
            /// </summary>
            public long LastUpdatedAtTicks;

            public UdpFragmentAssembly(int fragmentCount, long nowTicks)
            {
                Fragments = new byte[fragmentCount][];
                LastUpdatedAtTicks = nowTicks;
            }
        }
    }
}
