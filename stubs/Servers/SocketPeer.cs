// Stand-in of the game's servers: one WebSocket connection of the social or donation socket server
// (JSON text messages in, a send queue out).
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    internal sealed class SocketPeer
    {
        private readonly WebSocket _socket;
        private readonly Channel<string> _outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });

        /// <summary>Set by register_player once the session checks out; 0 before.</summary>
        public int UserId;
        public string Nickname = "";
        public string Token = "";

        /// <summary>Users whose status changes this connection wants (watchUserIds, query_statuses).</summary>
        public readonly System.Collections.Generic.HashSet<int> Watched = new System.Collections.Generic.HashSet<int>();

        private SocketPeer(WebSocket socket)
        {
            _socket = socket;
        }

        /// <summary>Queues a message; never blocks, so it can be called under the store lock.</summary>
        public void Send(JObject message)
        {
            _outbox.Writer.TryWrite(message.ToString(Formatting.None));
        }

        /// <summary>Runs one connection until it closes. Handlers run under the store lock.</summary>
        public static async Task Run(WebSocket socket, object sync, Action<SocketPeer> opened,
            Action<SocketPeer, string, JObject> received, Action<SocketPeer> closed, CancellationToken stop)
        {
            var peer = new SocketPeer(socket);
            lock (sync)
            {
                opened(peer);
            }
            Task writer = peer.WriteLoop(stop);
            var buffer = new byte[64 * 1024];
            try
            {
                while (socket.State == WebSocketState.Open && !stop.IsCancellationRequested)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop);
                            message.Write(buffer, 0, result.Count);
                        }
                        while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
                        if (result.MessageType == WebSocketMessageType.Close)
                            break;
                        JObject json;
                        try
                        {
                            json = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                        }
                        catch (JsonException)
                        {
                            continue;
                        }
                        lock (sync)
                        {
                            try
                            {
                                received(peer, json["type"]?.ToString() ?? "", json);
                            }
                            catch (Exception e)
                            {
                                peer.Send(new JObject { ["type"] = "error", ["message"] = e.Message });
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The client went away; fall through to the cleanup.
            }
            lock (sync)
            {
                closed(peer);
            }
            peer._outbox.Writer.TryComplete();
            try
            {
                await writer;
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            }
            catch (Exception)
            {
            }
        }

        private async Task WriteLoop(CancellationToken stop)
        {
            try
            {
                while (await _outbox.Reader.WaitToReadAsync(stop))
                {
                    while (_outbox.Reader.TryRead(out string text))
                    {
                        if (_socket.State != WebSocketState.Open)
                            return;
                        byte[] bytes = Encoding.UTF8.GetBytes(text);
                        await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, stop);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
