// Stand-in of the game's servers: web backend routes for items (/api/inventory..., /api/market/...,
// /api/listings/my, /api/history/...).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    internal sealed partial class HttpBackend
    {
        private HttpReply InventoryApi(HttpRequestData r, string route)
        {
            User me = ApiUser(r);
            if (me == null)
                return Unauthorized();
            string error;
            bool skins = route.StartsWith("skins", StringComparison.Ordinal);
            switch (r.Method + " " + route)
            {
                case "GET ":
                    return HttpReply.Json(_store.InventoryJson(me));
                case "GET balance":
                    return HttpReply.Json(new JObject { ["success"] = true, ["gold"] = me.Gold, ["rubles"] = me.Rubles, ["gold_stored_in_cents"] = false });
                case "GET equipped-skins":
                    var equipped = me.Equipped.Select(p => new JObject { ["instance_id"] = p.Value, ["weapon_id"] = p.Key });
                    return HttpReply.Json(new JObject { ["status"] = "success", ["equipped_skins"] = new JArray(equipped) });
                case "POST equipped-skins":
                    var clear = (r.Json?["clear_weapon_ids"] as JArray)?.Select(t => t.Value<int>()).ToList() ?? new List<int>();
                    error = _store.EquipSkin(me, r.Int("instance_id"), r.Int("weapon_id"), clear);
                    return error == null ? HttpReply.Ok("Equipped") : HttpReply.Error(400, error);
                case "POST equipped-skins/remove":
                    _store.UnequipSkin(me, r.Int("instance_id"));
                    return HttpReply.Ok("Unequipped");
                case "POST cases/open":
                    error = _store.OpenCase(me, r.Int("caseId", -1), out Item dropped);
                    return HttpReply.Json(new JObject
                    {
                        ["status"] = error == null ? "success" : "error", ["message"] = error ?? "",
                        ["skinTemplateId"] = dropped?.TemplateId ?? -1, ["instanceId"] = dropped?.InstanceId ?? 0,
                    });
                case "POST cases/buy":
                    error = _store.BuyCase(me, r.Int("caseId", -1), r.Int("count", 1), out int[] ids);
                    return HttpReply.Json(new JObject
                    {
                        ["status"] = error == null ? "success" : "error", ["success"] = error == null, ["message"] = error ?? "",
                        ["gold"] = me.Gold, ["rubles"] = me.Rubles, ["newInstanceIds"] = new JArray(ids),
                    });
                case "POST cases/remove":
                    Item owned = me.Cases.FirstOrDefault(c => c.TemplateId == r.Int("caseId", -1));
                    return owned != null && me.Cases.Remove(owned) ? HttpReply.Ok("Case removed") : HttpReply.Error(404, "You have no such case");
                case "POST skins/new-flag":
                case "POST cases/new-flag":
                    Item item = (skins ? me.Skins : me.Cases).FirstOrDefault(i => i.InstanceId == r.Int("instanceId"));
                    if (item == null)
                        return HttpReply.Error(404, "Item not found");
                    item.IsNew = r["isNew"] == "true" || r["isNew"] == "1";
                    return HttpReply.Ok();
                case "GET skins/new-flags":
                    return HttpReply.Json(new JArray(me.Skins.Select(s => new JObject { ["instance_id"] = s.InstanceId, ["isNew"] = s.IsNew ? 1 : 0 })));
                case "GET cases/new-flags":
                    return HttpReply.Json(new JArray(me.Cases.Where(c => c.IsNew).Select(c => c.InstanceId)));
            }
            return null;
        }

        private HttpReply MarketApi(HttpRequestData r, string action)
        {
            User me = ApiUser(r);
            if (me == null)
                return Unauthorized();
            int offset = Math.Max(0, r.Int("offset"));
            int limit = Math.Max(1, r.Int("limit", 20));
            string error;
            switch (action)
            {
                case "load_marketplace_items":
                    return HttpReply.Json(new JObject { ["status"] = "success", ["items"] = _store.MarketItemsJson(offset, limit) });
                case "load_seller_offers":
                    bool metaOnly = r["meta_only"] == "1";
                    var offers = _store.ActiveListings().Where(l => l.ItemId == r.Int("item_id", -1)).OrderBy(l => l.Price).ThenBy(l => l.Id).ToList();
                    var page = offers.Skip(offset).Take(metaOnly ? 0 : limit).ToList();
                    return HttpReply.Json(new JObject
                    {
                        ["status"] = "success", ["offers"] = new JArray(page.Select(_store.SellerOfferJson)), ["count"] = page.Count,
                        ["totalCount"] = offers.Count, ["minPrice"] = offers.Count > 0 ? offers[0].Price : 0,
                        ["hasMore"] = !metaOnly && offset + page.Count < offers.Count,
                    });
                case "check_listing_availability":
                    bool available = _store.Listings.TryGetValue(r.Int("listing_id"), out var listing) && listing.Status == "active";
                    return HttpReply.Json(new JObject
                    {
                        ["status"] = "success", ["isAvailable"] = available, ["message"] = available ? "" : "Этот товар уже куплен или отменен",
                    });
                case "buy_marketplace_item":
                    error = _store.BuyListing(me, r.Int("listing_id"), out Trade trade);
                    if (error != null)
                        return HttpReply.Json(new JObject { ["status"] = "error", ["message"] = error, ["newGold"] = me.Gold });
                    User seller = _store.UserOrNull(trade.SellerId);
                    return HttpReply.Json(new JObject
                    {
                        ["status"] = "success", ["message"] = "", ["newGold"] = me.Gold, ["listing_id"] = trade.ListingId,
                        ["buyer_nickname"] = me.Nickname, ["buyer_avatar_url"] = me.ProfileImage,
                        ["seller_nickname"] = seller?.Nickname ?? "", ["seller_avatar_url"] = seller?.ProfileImage ?? "", ["total_price"] = trade.Price,
                    });
                case "create_listing":
                    error = _store.CreateListing(me, r.Int("instance_id"), r.Int("price_per_unit"), out Listing created);
                    return HttpReply.Json(new JObject { ["status"] = error == null ? "success" : "error", ["message"] = error ?? "", ["listing_id"] = created?.Id ?? 0 });
                case "cancel_listing":
                    error = _store.CancelListing(me, r.Int("listing_id"));
                    return HttpReply.Json(new JObject
                    {
                        ["status"] = error == null ? "success" : "error", ["message"] = error ?? "",
                        ["instance_id"] = error == null ? _store.Listings[r.Int("listing_id")].InstanceId : 0,
                    });
                case "get_player_listings":
                    var mine = _store.Listings.Values.Where(l => l.SellerId == me.Id && l.Status == "active").OrderByDescending(l => l.Id).ToList();
                    var listings = mine.Skip(offset).Take(limit).ToList();
                    return HttpReply.Json(new JObject
                    {
                        ["status"] = "success", ["listings"] = new JArray(listings.Select(_store.PlayerListingJson)),
                        ["count"] = listings.Count, ["hasMore"] = offset + listings.Count < mine.Count,
                    });
            }
            return null;
        }

        private HttpReply MyListingsApi(HttpRequestData r)
        {
            User me = ApiUser(r);
            if (me == null)
                return Unauthorized();
            string status = r["status"].Length > 0 ? r["status"] : "active";
            var listings = _store.Listings.Values.Where(l => l.SellerId == me.Id && l.Status == status)
                .OrderByDescending(l => l.Id).Skip(Math.Max(0, r.Int("offset"))).Take(r.Int("limit", 20));
            return HttpReply.Json(new JObject { ["status"] = "success", ["listings"] = new JArray(listings.Select(_store.PlayerListingJson)) });
        }

        /// <summary>GET /api/history/sales|purchases/{userId}: a bare array, newest first.</summary>
        private HttpReply HistoryApi(HttpRequestData r, string kind, string userId)
        {
            User user = _store.UserOrNull(userId);
            if ((kind != "sales" && kind != "purchases") || user == null)
                return HttpReply.Error(404, "Not found");
            bool sales = kind == "sales";
            var trades = _store.Trades.Where(t => sales ? t.SellerId == user.Id : t.BuyerId == user.Id)
                .OrderByDescending(t => t.Id).Skip(Math.Max(0, r.Int("offset"))).Take(r.Int("limit", 20));
            return HttpReply.Json(new JArray(trades.Select(t => _store.TradeJson(t, sales))));
        }
    }
}
