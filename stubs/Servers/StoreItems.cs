// Stand-in of the game's servers: the items part of the store (inventory, cases, equipped skins,
// market, promo codes, battle pass, payments and collections).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    public sealed partial class Store
    {
        /// <summary>Cases the backend sells and opens, by case template id: case 0 (the client's case table), 100 gold, drops skin 0 or 1.</summary>
        public readonly Dictionary<int, CaseDefinition> CaseDefinitions = new Dictionary<int, CaseDefinition>
        {
            [0] = new CaseDefinition { TemplateId = 0, PriceGold = 100, SkinTemplateIds = new[] { 0, 1 } },
        };

        /// <summary>The skin templates (the client's skin table), with the names the market shows: 0-2, and the meow collection's 4-6.</summary>
        public readonly Dictionary<int, string> SkinNames = new Dictionary<int, string>
        {
            [0] = "AK-47 \"Redline\"", [1] = "AK-47 \"Frost\"", [2] = "Knife \"Fade\"",
            [4] = "Glock \"Whiskers\"", [5] = "AK-47 \"Purr\"", [6] = "Knife \"Claw\"",
        };

        public readonly Dictionary<int, Listing> Listings = new Dictionary<int, Listing>();
        public readonly List<Trade> Trades = new List<Trade>();
        public readonly Dictionary<string, PromoCode> PromoCodes = new Dictionary<string, PromoCode>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Payment> Payments = new Dictionary<string, Payment>();

        /// <summary>Share of a sale the market keeps, in percent.</summary>
        public int MarketFeePercent = 0;

        /// <summary>What battle_pass_config_response carries (the catalog the client checks and draws).</summary>
        public JObject BattlePassConfig = JObject.Parse(@"{
            'eventId': 1, 'maxLevel': 50, 'starsPerLevel': 10, 'totalPages': 1,
            'pricing': { 'gold': 349, 'gold_plus_10': 599, 'levelPackages': [
                { 'levels': 1, 'priceRubles': 49 }, { 'levels': 5, 'priceRubles': 199 },
                { 'levels': 10, 'priceRubles': 349 }, { 'levels': 25, 'priceRubles': 799 } ] },
            'freeRewardRules': [ { 'type': 'gold', 'amount': 10, 'every': 1 } ],
            'goldRewardRules': [ { 'type': 'gold', 'amount': 25, 'every': 1 } ],
            'skinTemplateIds': [],
            'dailyQuests': [ { 'id': 'daily_kills', 'title': 'Kills', 'metric': 'kill', 'goal': 10, 'stars': 5 } ],
            'eventQuests': [
                { 'id': 'event_matches', 'title': 'Matches', 'metric': 'match', 'goal': 5, 'stars': 10 },
                { 'id': 'event_gold_kills', 'title': 'Kills', 'metric': 'kill', 'goal': 50, 'stars': 20, 'goldPassOnly': true } ]
        }");

        /// <summary>Products of each donation collection, by collection key then order type.</summary>
        public JObject CollectionConfig = JObject.Parse(@"{ 'meow_collection': {
            'meow_collection_tier_1': { 'priceRubles': 99 }, 'meow_collection_tier_2': { 'priceRubles': 199 },
            'meow_collection_tier_3': { 'priceRubles': 299 } } }");

        // ----------------------------------------------------------------- members for tests

        /// <summary>Puts a skin in a user's inventory and returns its instance id.</summary>
        public int GiveSkin(int userId, int templateId)
        {
            lock (Sync)
                return AddItem(RequireUser(userId).Skins, templateId);
        }

        /// <summary>Puts a case in a user's inventory and returns its instance id.</summary>
        public int GiveCase(int userId, int templateId)
        {
            lock (Sync)
                return AddItem(RequireUser(userId).Cases, templateId);
        }

        public void AddPromoCode(string code, string rewardType, string rewardValue, int maxUses = 1)
        {
            lock (Sync)
                PromoCodes[code] = new PromoCode { Code = code, RewardType = rewardType, RewardValue = rewardValue, MaxUses = maxUses };
        }

        /// <summary>Raises the progress of every battle-pass quest with this metric.</summary>
        public void AddQuestProgress(int userId, string metric, int amount)
        {
            lock (Sync)
            {
                User user = RequireUser(userId);
                foreach (JObject quest in QuestDefinitions().Where(q => q["metric"]?.ToString() == metric))
                {
                    string id = quest["id"]?.ToString() ?? "";
                    user.QuestProgress[id] = (user.QuestProgress.TryGetValue(id, out int p) ? p : 0) + amount;
                }
            }
        }

        public Payment GetPayment(string paymentId)
        {
            lock (Sync)
                return Payments.TryGetValue(paymentId ?? "", out var payment) ? payment : null;
        }

        /// <summary>
        /// The only way a payment gets paid: grants what was bought and sends payment_success to
        /// the buyer's donation sockets. False when there is no such pending payment.
        /// </summary>
        public bool MarkPaymentPaid(string paymentId)
        {
            lock (Sync)
            {
                if (!Payments.TryGetValue(paymentId ?? "", out var payment) || payment.Status != "pending")
                    return false;
                User user = RequireUser(payment.UserId);
                payment.Status = "paid";
                var granted = new JArray();
                const string tierPrefix = "meow_collection_tier_";
                if (payment.OrderType == "gold")
                    user.Gold += payment.GoldAmount;
                else if (payment.OrderType == "rubles")
                    user.Rubles += payment.Amount;
                else if (payment.OrderType.StartsWith(tierPrefix, StringComparison.Ordinal))
                    user.CollectionTiers["meow_collection"] = Math.Max(CollectionTier(user, "meow_collection"), int.Parse(payment.OrderType.Substring(tierPrefix.Length)));
                else if (payment.OrderType == "battle_pass")
                {
                    if (payment.ProductId == "gold" || payment.ProductId == "gold_plus_10")
                        granted.Merge(GrantGoldPass(user));
                    int levels = payment.ProductId == "gold_plus_10" ? 10 : ParseLevelsProduct(payment.ProductId);
                    granted.Merge(AddBattlePassStars(user, levels * StarsPerLevel));
                }
                PushDonation(user.Id, new JObject
                {
                    ["type"] = "payment_success", ["paymentId"] = payment.Id, ["amount"] = payment.Amount,
                    ["goldAmount"] = payment.GoldAmount, ["orderType"] = payment.OrderType, ["productId"] = payment.ProductId,
                    ["rewardsGranted"] = granted, ["message"] = "Payment confirmed",
                });
                return true;
            }
        }

        /// <summary>Fails a pending payment and sends payment_failed to the buyer.</summary>
        public bool MarkPaymentFailed(string paymentId, string reason)
        {
            lock (Sync)
            {
                if (!Payments.TryGetValue(paymentId ?? "", out var payment) || payment.Status != "pending")
                    return false;
                payment.Status = "failed";
                PushDonation(payment.UserId, new JObject
                {
                    ["type"] = "payment_failed", ["paymentId"] = payment.Id, ["orderType"] = payment.OrderType,
                    ["reason"] = reason ?? "", ["error"] = reason ?? "",
                });
                return true;
            }
        }

        // ----------------------------------------------------------------- inventory

        internal int AddItem(List<Item> list, int templateId, bool isNew = true, int instanceId = 0)
        {
            var item = new Item { InstanceId = instanceId > 0 ? instanceId : NextId(), TemplateId = templateId, IsNew = isNew };
            list.Add(item);
            return item.InstanceId;
        }

        internal JObject InventoryJson(User u)
        {
            Func<Item, JObject> data = i => new JObject { ["instanceId"] = i.InstanceId, ["templateId"] = i.TemplateId, ["isNew"] = i.IsNew ? 1 : 0 };
            return new JObject
            {
                ["cases"] = new JArray(u.Cases.Select(c => c.TemplateId)), ["casesData"] = new JArray(u.Cases.Select(data)),
                ["skins"] = new JArray(u.Skins.Select(s => s.TemplateId)), ["skinsData"] = new JArray(u.Skins.Select(data)),
                ["allowedSkins"] = new JArray(u.Equipped.Values), ["activeKnifeID"] = u.ActiveKnifeId,
                ["money"] = u.Gold, ["rubles"] = u.Rubles,
                ["newCaseIds"] = new JArray(u.Cases.Where(c => c.IsNew).Select(c => c.InstanceId)),
            };
        }

        /// <summary>Gold price when the case has one, else its ruble price.</summary>
        internal string BuyCase(User u, int caseId, int count, out int[] instanceIds)
        {
            instanceIds = new int[0];
            if (!CaseDefinitions.TryGetValue(caseId, out var definition))
                return "Case not for sale";
            bool forRubles = definition.PriceGold <= 0 && definition.PriceRubles > 0;
            int cost = (forRubles ? definition.PriceRubles : definition.PriceGold) * Math.Max(1, count);
            if ((forRubles ? u.Rubles : u.Gold) < cost)
                return forRubles ? "Insufficient rubles" : "Insufficient gold";
            if (forRubles)
                u.Rubles -= cost;
            else
                u.Gold -= cost;
            instanceIds = Enumerable.Range(0, Math.Max(1, count)).Select(_ => AddItem(u.Cases, caseId)).ToArray();
            return null;
        }

        /// <summary>Uses up one case of this template and drops one of its skins.</summary>
        internal string OpenCase(User u, int caseId, out Item dropped)
        {
            dropped = null;
            Item owned = u.Cases.FirstOrDefault(c => c.TemplateId == caseId);
            if (owned == null)
                return "You have no such case";
            if (!CaseDefinitions.TryGetValue(caseId, out var definition) || definition.SkinTemplateIds.Length == 0)
                return "Case has no contents";
            u.Cases.Remove(owned);
            int id = AddItem(u.Skins, definition.SkinTemplateIds[Random.Next(definition.SkinTemplateIds.Length)]);
            dropped = u.Skins.Last(s => s.InstanceId == id);
            return null;
        }

        internal string EquipSkin(User u, int instanceId, int weaponId, List<int> clearWeaponIds)
        {
            if (!u.Skins.Any(s => s.InstanceId == instanceId))
                return "Skin not in inventory";
            UnequipSkin(u, instanceId);
            clearWeaponIds.ForEach(other => u.Equipped.Remove(other));
            u.Equipped[weaponId] = instanceId;
            if (clearWeaponIds.Count > 0)
                u.ActiveKnifeId = weaponId;
            PushSocial(u.Id, new JObject { ["type"] = "inventory_equipped_skins_changed", ["userId"] = u.Id });
            return null;
        }

        internal void UnequipSkin(User u, int instanceId)
        {
            var keys = u.Equipped.Where(p => p.Value == instanceId).Select(p => p.Key).ToList();
            keys.ForEach(key => u.Equipped.Remove(key));
            if (keys.Count > 0)
                PushSocial(u.Id, new JObject { ["type"] = "inventory_equipped_skins_changed", ["userId"] = u.Id });
        }

        // ----------------------------------------------------------------- market

        internal string SkinName(int templateId)
        {
            return SkinNames.TryGetValue(templateId, out string name) ? name : "Skin " + templateId;
        }

        internal IEnumerable<Listing> ActiveListings()
        {
            return Listings.Values.Where(l => l.Status == "active").OrderBy(l => l.Id);
        }

        /// <summary>One entry per item on sale: its cheapest price and the number of offers.</summary>
        internal JArray MarketItemsJson(int offset, int limit)
        {
            var items = new JArray();
            foreach (var group in ActiveListings().GroupBy(l => l.ItemId).OrderBy(g => g.Key).Skip(offset).Take(limit))
            {
                Listing cheapest = group.OrderBy(l => l.Price).First();
                items.Add(new JObject
                {
                    ["itemId"] = group.Key, ["itemName"] = SkinName(group.Key), ["quantity"] = group.Count(),
                    ["price"] = cheapest.Price, ["sellerId"] = cheapest.SellerId,
                    ["sellerName"] = UserOrNull(cheapest.SellerId)?.Nickname ?? "", ["collectionName"] = "",
                });
            }
            return items;
        }

        internal JObject SellerOfferJson(Listing l)
        {
            return new JObject
            {
                ["listingId"] = l.Id, ["sellerId"] = l.SellerId, ["sellerAvatarUrl"] = UserOrNull(l.SellerId)?.ProfileImage ?? "",
                ["itemId"] = l.ItemId, ["itemDisplayName"] = SkinName(l.ItemId), ["price"] = l.Price, ["quantity"] = 1,
                ["collectionName"] = "", ["collectionIconUrl"] = "", ["listingTime"] = new DateTimeOffset(l.CreatedAt).ToUnixTimeMilliseconds(),
            };
        }

        internal JObject PlayerListingJson(Listing l)
        {
            return new JObject
            {
                ["id"] = l.Id, ["seller_id"] = l.SellerId, ["item_id"] = l.ItemId, ["instance_id"] = l.InstanceId,
                ["price_per_unit"] = l.Price, ["rarity"] = "", ["status"] = l.Status,
                ["created_at"] = l.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"), ["expires_at"] = l.CreatedAt.AddDays(30).ToString("yyyy-MM-dd HH:mm:ss"),
            };
        }

        internal JObject TradeJson(Trade t, bool sale)
        {
            var json = new JObject
            {
                ["transaction_id"] = t.Id, ["listing_id"] = t.ListingId, ["buyer_id"] = t.BuyerId, ["seller_id"] = t.SellerId,
                ["item_id"] = t.ItemId, ["price_per_unit"] = t.Price, ["bought_at"] = t.BoughtAt.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            if (sale)
                json["seller_payout"] = t.SellerPayout;
            return json;
        }

        /// <summary>The skin leaves the seller's inventory while it is listed.</summary>
        internal string CreateListing(User seller, int instanceId, int price, out Listing listing)
        {
            listing = null;
            Item item = seller.Skins.FirstOrDefault(s => s.InstanceId == instanceId);
            if (item == null || price <= 0)
                return item == null ? "Skin not in inventory" : "Price must be positive";
            seller.Skins.Remove(item);
            UnequipSkin(seller, instanceId);
            listing = new Listing { Id = NextId(), SellerId = seller.Id, InstanceId = instanceId, ItemId = item.TemplateId, Price = price };
            Listings[listing.Id] = listing;
            BroadcastMarketChange(listing, "create_listing", "create", seller, null);
            return null;
        }

        internal string CancelListing(User seller, int listingId)
        {
            if (!Listings.TryGetValue(listingId, out var listing) || listing.Status != "active" || listing.SellerId != seller.Id)
                return "Listing not found";
            listing.Status = "cancelled";
            AddItem(seller.Skins, listing.ItemId, false, listing.InstanceId);
            BroadcastMarketChange(listing, "cancel_listing", "cancel", seller, null);
            return null;
        }

        internal string BuyListing(User buyer, int listingId, out Trade trade)
        {
            trade = null;
            if (!Listings.TryGetValue(listingId, out var listing) || listing.Status != "active")
                return "Listing is no longer available";
            if (listing.SellerId == buyer.Id)
                return "You cannot buy your own listing";
            if (buyer.Gold < listing.Price)
                return "Insufficient gold";
            User seller = RequireUser(listing.SellerId);
            int payout = listing.Price - listing.Price * MarketFeePercent / 100;
            buyer.Gold -= listing.Price;
            seller.Gold += payout;
            listing.Status = "sold";
            AddItem(buyer.Skins, listing.ItemId, true, listing.InstanceId);
            trade = new Trade
            {
                Id = NextId(), ListingId = listing.Id, BuyerId = buyer.Id, SellerId = seller.Id, ItemId = listing.ItemId,
                Price = listing.Price, SellerPayout = payout,
            };
            Trades.Add(trade);
            BroadcastMarketChange(listing, "buy", "buy", seller, buyer);
            return null;
        }

        private void BroadcastMarketChange(Listing listing, string kind, string action, User seller, User buyer)
        {
            BroadcastSocial(new JObject
            {
                ["type"] = "market_changed", ["itemId"] = listing.ItemId, ["kind"] = kind, ["listingId"] = listing.Id,
                ["tradeLogTtlMs"] = 4000,
                ["tradeLog"] = new JObject
                {
                    ["action"] = action, ["listingId"] = listing.Id, ["price"] = listing.Price,
                    ["buyerNickname"] = buyer?.Nickname ?? "", ["buyerAvatarUrl"] = buyer?.ProfileImage ?? "",
                    ["sellerNickname"] = seller.Nickname, ["sellerAvatarUrl"] = seller.ProfileImage, ["sellerId"] = seller.Id,
                },
            });
        }

        // ----------------------------------------------------------------- promo codes

        /// <summary>Grants the code's reward once per user; returns null on success, else the reason.</summary>
        internal string ActivatePromoCode(User u, string code, out PromoCode promo)
        {
            promo = null;
            if (string.IsNullOrWhiteSpace(code) || !PromoCodes.TryGetValue(code.Trim(), out promo))
                return "Промокод не найден";
            if (promo.UsedBy.Contains(u.Id))
                return "Промокод уже активирован";
            if (promo.MaxUses > 0 && promo.UsedBy.Count >= promo.MaxUses)
                return "Промокод больше не действует";
            int value = int.TryParse(promo.RewardValue, out int v) ? v : 0;
            string type = (promo.RewardType ?? "").ToLowerInvariant();
            if (type == "skin" || type == "case")
                AddItem(type == "skin" ? u.Skins : u.Cases, value);
            else if (type == "money")
                u.Gold += value;
            else if (type == "rubles")
                u.Rubles += value;
            else if (type == "background")
                (u.ProfileBgOn, u.ProfileBgUrl, u.ProfileBgVersion) = (true, promo.RewardValue, u.ProfileBgVersion + 1);
            else if (type == "mini_profile_background")
                (u.MiniBgOn, u.MiniBgUrl, u.MiniBgVersion) = (true, promo.RewardValue, u.MiniBgVersion + 1);
            promo.UsedBy.Add(u.Id);
            return null;
        }

        // ----------------------------------------------------------------- battle pass

        internal int StarsPerLevel => Math.Max(1, BattlePassConfig["starsPerLevel"]?.Value<int>() ?? 10);

        internal int BattlePassEventId => BattlePassConfig["eventId"]?.Value<int>() ?? 1;

        internal IEnumerable<JObject> QuestDefinitions()
        {
            var daily = BattlePassConfig["dailyQuests"] as JArray ?? new JArray();
            return daily.Concat(BattlePassConfig["eventQuests"] as JArray ?? new JArray()).OfType<JObject>();
        }

        internal JObject BattlePassStateJson(User u)
        {
            var quests = new JArray();
            // A gold-pass quest is in the state only for a holder of the gold pass, as only they are shown it.
            foreach (JObject quest in QuestDefinitions().Where(q => q["goldPassOnly"]?.Value<bool>() != true || u.HasGoldPass))
            {
                string id = quest["id"]?.ToString() ?? "";
                int goal = quest["goal"]?.Value<int>() ?? 0;
                int progress = u.QuestProgress.TryGetValue(id, out int p) ? p : 0;
                quests.Add(new JObject
                {
                    ["questId"] = id, ["progress"] = goal > 0 ? Math.Min(progress, goal) : progress, ["goal"] = goal,
                    ["claimed"] = u.QuestsClaimed.Contains(id),
                });
            }
            return new JObject
            {
                ["status"] = "success", ["userId"] = u.Id, ["eventId"] = BattlePassEventId,
                ["totalStars"] = u.BattlePassStars, ["level"] = u.BattlePassStars / StarsPerLevel + 1,
                ["hasGoldPass"] = u.HasGoldPass, ["quests"] = quests,
            };
        }

        internal string ClaimQuest(User u, string questId, out JArray granted)
        {
            granted = new JArray();
            JObject quest = QuestDefinitions().FirstOrDefault(q => q["id"]?.ToString() == questId);
            if (quest == null)
                return "Quest not found";
            if (u.QuestsClaimed.Contains(questId))
                return "Quest already claimed";
            if (quest["goldPassOnly"]?.Value<bool>() == true && !u.HasGoldPass)
                return "Gold Pass required";
            if ((u.QuestProgress.TryGetValue(questId, out int p) ? p : 0) < (quest["goal"]?.Value<int>() ?? 0))
                return "Quest not completed";
            u.QuestsClaimed.Add(questId);
            granted = AddBattlePassStars(u, quest["stars"]?.Value<int>() ?? 0);
            return null;
        }

        /// <summary>Adds stars and grants the rewards of every level completed by them.</summary>
        internal JArray AddBattlePassStars(User u, int stars)
        {
            int maxLevel = (BattlePassConfig["maxLevel"]?.Value<int>() ?? 50) * Math.Max(1, BattlePassConfig["totalPages"]?.Value<int>() ?? 1);
            int before = u.BattlePassStars / StarsPerLevel;
            u.BattlePassStars = Math.Min(u.BattlePassStars + Math.Max(0, stars), maxLevel * StarsPerLevel);
            var granted = new JArray();
            for (int level = before + 1; level <= u.BattlePassStars / StarsPerLevel; level++)
            {
                GrantLevelReward(u, "freeRewardRules", level, granted);
                if (u.HasGoldPass)
                    GrantLevelReward(u, "goldRewardRules", level, granted);
            }
            return granted;
        }

        /// <summary>Unlocks the gold pass and grants its rewards for the levels already completed.</summary>
        internal JArray GrantGoldPass(User u)
        {
            var granted = new JArray();
            if (u.HasGoldPass)
                return granted;
            u.HasGoldPass = true;
            for (int level = 1; level <= u.BattlePassStars / StarsPerLevel; level++)
                GrantLevelReward(u, "goldRewardRules", level, granted);
            return granted;
        }

        /// <summary>The first rule that matches the level decides the reward, as the client reads the rules.</summary>
        private void GrantLevelReward(User u, string rulesKey, int level, JArray granted)
        {
            JObject rule = (BattlePassConfig[rulesKey] as JArray)?.OfType<JObject>().FirstOrDefault(r => RuleMatches(r, level));
            string type = (rule?["type"]?.ToString() ?? "").ToLowerInvariant();
            int amount = Math.Max(1, rule?["amount"]?.Value<int>() ?? 1);
            if (rule?["amountByLevelModulo"] is JArray modulo && modulo.Count > 0)
                amount = modulo[(level - 1) % modulo.Count].Value<int>();
            int templateId = -1;
            JArray pool = type == "case" ? rule["caseTemplateIds"] as JArray
                : type.StartsWith("skin", StringComparison.Ordinal) ? rule["skinTemplateIds"] as JArray ?? BattlePassConfig["skinTemplateIds"] as JArray
                : null;
            if (pool != null && pool.Count > 0)
                templateId = pool[(level - 1) % pool.Count].Value<int>();
            if (type == "gold")
                u.Gold += amount;
            else if (type == "rubles")
                u.Rubles += amount;
            else if ((type == "case" || type == "skin" || type == "skincollection") && templateId >= 0)
                AddItem(type == "case" ? u.Cases : u.Skins, templateId);
            else
                return;
            granted.Add(new JObject { ["type"] = type, ["amount"] = amount, ["templateId"] = templateId, ["level"] = level });
        }

        private static bool RuleMatches(JObject rule, int level)
        {
            if (rule["page"] != null && rule["page"].Value<int>() != 1)
                return false;
            if (rule["level"]?.Value<int>() == level || (rule["levels"] is JArray levels && levels.Any(v => v.Value<int>() == level)))
                return true;
            int every = rule["every"]?.Value<int>() ?? 0;
            int exceptEvery = rule["exceptEvery"]?.Value<int>() ?? 0;
            if (every > 0 && level % every == 0)
                return exceptEvery <= 0 || level % exceptEvery != 0;
            return rule["default"]?.Value<bool>() == true;
        }

        private static int ParseLevelsProduct(string productId)
        {
            return (productId ?? "").StartsWith("levels_", StringComparison.Ordinal) && int.TryParse(productId.Substring(7), out int n) ? n : 0;
        }

        /// <summary>The price of a battle-pass product from the catalog's pricing; 0 when unknown.</summary>
        internal int BattlePassPrice(string productId)
        {
            JObject pricing = BattlePassConfig["pricing"] as JObject ?? new JObject();
            if (pricing[productId ?? ""]?.Type == JTokenType.Integer)
                return pricing[productId].Value<int>();
            int levels = ParseLevelsProduct(productId);
            var package = (pricing["levelPackages"] as JArray)?.OfType<JObject>().FirstOrDefault(p => p["levels"]?.Value<int>() == levels);
            return package?["priceRubles"]?.Value<int>() ?? 0;
        }

        internal int CollectionTier(User u, string collectionKey)
        {
            return u.CollectionTiers.TryGetValue(collectionKey ?? "", out int tier) ? tier : 0;
        }

        internal Payment CreatePayment(User u, string orderType, string productId, int amount, int goldAmount)
        {
            var payment = new Payment
            {
                Id = "pay_" + NextId(), UserId = u.Id, OrderType = orderType, ProductId = productId ?? "",
                Amount = amount, GoldAmount = goldAmount,
            };
            payment.ConfirmationUrl = PublicBaseUrl + "/pay/" + payment.Id;
            Payments[payment.Id] = payment;
            return payment;
        }
    }
}
