// Stand-in of the game's servers: the donation WebSocket (battle-pass and collection configuration,
// payments). A payment is created here but never paid here: only Store.MarkPaymentPaid pays it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    internal sealed class DonationSocket
    {
        private readonly Store _store;
        private readonly List<SocketPeer> _peers = new List<SocketPeer>();

        public DonationSocket(Store store)
        {
            _store = store;
            store.PushDonation = (userId, message) =>
            {
                foreach (SocketPeer peer in _peers.Where(p => p.UserId == userId))
                    peer.Send(message);
            };
        }

        public async Task Handle(HttpContext context, CancellationToken stop)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            var socket = await context.WebSockets.AcceptWebSocketAsync();
            await SocketPeer.Run(socket, _store.Sync, Opened, Received, peer => _peers.Remove(peer), stop);
        }

        private void Opened(SocketPeer peer)
        {
            _peers.Add(peer);
            peer.Send(new JObject { ["type"] = "connected", ["server"] = "donation", ["timestamp"] = DateTime.UtcNow.ToString("o") });
        }

        private void Received(SocketPeer peer, string type, JObject m)
        {
            if (type == "ping")
            {
                peer.Send(new JObject { ["type"] = "pong", ["t"] = m["t"] });
                return;
            }
            if (type == "register_player")
            {
                int userId = m["userId"]?.Value<int>() ?? 0;
                string token = m["sessionToken"]?.ToString() ?? m["token"]?.ToString() ?? "";
                User user = _store.Authorize(userId, token);
                peer.UserId = user?.Id ?? 0;
                peer.Send(new JObject
                {
                    ["type"] = "register_player_response", ["status"] = user != null ? "success" : "error",
                    ["userId"] = userId, ["message"] = user != null ? "" : "Invalid session",
                });
                return;
            }
            User me = _store.UserOrNull(peer.UserId);
            if (me == null)
            {
                peer.Send(new JObject { ["type"] = "payment_error", ["error"] = "register_player first", ["orderType"] = m["orderType"] });
                return;
            }
            switch (type)
            {
                case "get_battle_pass_config":
                    peer.Send(new JObject { ["type"] = "battle_pass_config_response", ["status"] = "success", ["config"] = _store.BattlePassConfig.DeepClone() });
                    return;
                case "get_collection_config":
                {
                    string key = m["collectionKey"]?.ToString() ?? "";
                    var products = _store.CollectionConfig[key] as JObject;
                    peer.Send(new JObject
                    {
                        ["type"] = "collection_config_response", ["status"] = products != null ? "success" : "error",
                        ["collectionKey"] = key, ["products"] = products?.DeepClone() ?? new JObject(),
                    });
                    return;
                }
                case "get_collection_progress":
                {
                    string key = m["collectionKey"]?.ToString() ?? "";
                    peer.Send(new JObject
                    {
                        ["type"] = "collection_progress_response", ["status"] = "success", ["collectionKey"] = key,
                        ["maxTier"] = _store.CollectionTier(me, key),
                    });
                    return;
                }
                case "create_payment":
                    CreatePayment(peer, me, m);
                    return;
                case "cancel_battle_pass_payment":
                {
                    string id = m["paymentId"]?.ToString() ?? "";
                    bool ok = _store.Payments.TryGetValue(id, out Payment payment) && payment.UserId == me.Id
                        && payment.OrderType == "battle_pass" && payment.Status == "pending";
                    if (ok)
                        payment.Status = "cancelled";
                    peer.Send(new JObject
                    {
                        ["type"] = ok ? "payment_cancelled" : "payment_cancel_error", ["paymentId"] = id,
                        ["orderType"] = "battle_pass", ["error"] = ok ? null : "Payment cannot be cancelled",
                    });
                    return;
                }
            }
        }

        private void CreatePayment(SocketPeer peer, User me, JObject m)
        {
            string orderType = m["orderType"]?.ToString() ?? "";
            string productId = m["productId"]?.ToString() ?? "";
            int amount = m["amount"]?.Value<int>() ?? 0;
            int goldAmount = m["goldAmount"]?.Value<int>() ?? 0;
            string error = null;
            bool resumed = false;
            Payment payment = null;
            if (orderType == "battle_pass")
            {
                int price = _store.BattlePassPrice(productId);
                if (price <= 0)
                    error = "Unknown battle pass product";
                else if ((productId == "gold" || productId == "gold_plus_10") && me.HasGoldPass)
                    error = "Gold Pass already bought";
                // An unpaid battle-pass payment is reused, whatever product it was for.
                payment = _store.Payments.Values.FirstOrDefault(p => p.UserId == me.Id && p.OrderType == "battle_pass" && p.Status == "pending");
                resumed = payment != null;
                if (error == null && payment == null)
                    payment = _store.CreatePayment(me, orderType, productId, m["editorYooKassaTest"]?.Value<bool>() == true ? 1 : price, 0);
            }
            else if (orderType == "gold" || orderType == "rubles")
            {
                if (amount <= 0 || (orderType == "gold" && goldAmount <= 0))
                    error = "Invalid amount";
                else
                    payment = _store.CreatePayment(me, orderType, "", amount, goldAmount);
            }
            else if (orderType.StartsWith("meow_collection_tier_", StringComparison.Ordinal))
            {
                JToken price = _store.CollectionConfig["meow_collection"]?[orderType]?["priceRubles"];
                if (price == null)
                    error = "Unknown collection tier";
                else
                    payment = _store.CreatePayment(me, orderType, "", price.Value<int>(), 0);
            }
            else
            {
                error = "Unknown order type";
            }
            if (error != null && !resumed)
            {
                peer.Send(new JObject { ["type"] = "payment_error", ["orderType"] = orderType, ["error"] = error });
                return;
            }
            peer.Send(new JObject
            {
                ["type"] = "payment_created", ["paymentId"] = payment.Id,
                ["confirmationUrl"] = payment.ConfirmationUrl, ["orderType"] = payment.OrderType,
                ["amount"] = payment.Amount, ["goldAmount"] = payment.GoldAmount, ["resumed"] = resumed,
                ["battlePassProductId"] = payment.ProductId, ["requestedBattlePassProductId"] = productId,
            });
        }
    }
}
