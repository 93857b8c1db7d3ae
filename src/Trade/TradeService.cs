/*
 * Implements the trade panel's operations on the main player: selling the held stack, a package
 * item or all sand for EMC, and buying unlocked items into the package or sand count. Each sale
 * credits the per-item price times the amount actually removed, unlocks the item and records
 * consumption. A purchase checks price, tradability, unlock state and affordability for the full
 * amount, then charges only for what actually fit and records production. Every operation returns
 * a TradeResult carrying a display message. Query methods build the sellable package list and the
 * buyable id list for the UI.
 */
using System;
using System.Collections.Generic;
using DSPEasyExchange.Pricing;

namespace DSPEasyExchange.Trade
{
    /// <summary>
    /// Milli is the EMC credited or charged, and Unlocked is set only when a sale unlocked an item
    /// for the first time. Fail leaves every field except Message at its default.
    /// </summary>
    public struct TradeResult
    {
        public bool Ok;
        public int ItemId;
        public int Count;
        public long Milli;
        public string Message;
        public bool Unlocked;

        public static TradeResult Fail(string message)
        {
            return new TradeResult { Ok = false, Message = message };
        }
    }

    /// <summary>
    /// 沙盒交易面板的业务逻辑：回收手持/背包物品与沙土换 EMC，用 EMC 购买已解锁的物品。
    /// </summary>
    public static class TradeService
    {
        /// <summary>沙土的物品 id。</summary>
        private const int SandItemId = 1099;

        /// <summary>
        /// Read afresh on each access, so a missing player is caught by each operation's null
        /// check.
        /// </summary>
        private static Player Me => GameMain.mainPlayer;

        public static string ItemName(int itemId)
        {
            ItemProto p = LDB.items.Select(itemId);
            // Falls back to a generic label with the id when the item has no proto.
            return p == null ? "物品 " + itemId : p.name;
        }

        /// <summary>
        /// 全部物品已解锁（= 开了沙盒工具）。此时购买不受解锁限制。
        /// </summary>
        public static bool AllUnlocked => GameMain.sandboxToolsEnabled;

        /// <summary>某物品当前是否允许购买。</summary>
        public static bool IsPurchasable(int itemId)
        {
            return AllUnlocked || EmcAccount.IsUnlocked(itemId);
        }

        /// <summary>某物品能不能参与回收（有 EMC 价且没被标为禁止交易）。</summary>
        public static bool IsTradable(int itemId)
        {
            EmcTable table = EmcPricing.Table;
            return table != null && table.IsPriced(itemId) && table.IsTradeable(itemId);
        }

        public static int StackSizeOf(int itemId)
        {
            ItemProto p = LDB.items.Select(itemId);
            // A missing proto or a non-positive stack size is treated as 1.
            return p != null && p.StackSize > 0 ? p.StackSize : 1;
        }

        #region 卖物品

        /// <summary>回收手持物品。</summary>
        public static TradeResult? SellHeld()
        {
            Player p = Me;
            if (p == null) return TradeResult.Fail("没有玩家");

            int itemId = p.inhandItemId;
            int count = p.inhandItemCount;
            // null distinguishes an empty hand from a real failure, which is reported with a
            // message.
            if (itemId <= 0 || count <= 0) return null; // 手上没东西，不算失败

            if (!IsTradable(itemId))
            {
                // A priced item that fails IsTradable must be marked untradeable; otherwise the
                // item has no price.
                string why = EmcPricing.Table != null && EmcPricing.Table.IsPriced(itemId) ? "该物品禁止交易" : "没有 EMC 价";
                return TradeResult.Fail("「" + ItemName(itemId) + "」不能回收：" + why);
            }

            long emcPerItem = EmcPricing.Table.Get(itemId);
            p.UseHandItems(count, out _);
            // The amount taken is the drop in the hand count, so a partial removal credits only
            // what left the hand. For example, holding 50 with 20 left afterwards gives 30.
            int heldAfter = p.inhandItemCount;
            int took = count - heldAfter;
            if (took <= 0 && heldAfter == 0) took = count;
            // If nothing left the hand, no credit is given.
            if (took <= 0) return TradeResult.Fail("手上物品没有取走，回收失败");

            // took is an int, but multiplying by the long price gives a long credit.
            long credit = took * emcPerItem;
            EmcAccount.Add(credit);
            bool first = EmcAccount.Unlock(itemId);
            EmcStatistics.OnSell(itemId, took);

            return new TradeResult
            {
                Ok = true,
                ItemId = itemId,
                Count = took,
                Milli = credit,
                Unlocked = first,
                Message = "回收 " + ItemName(itemId) + " ×" + took + "，+" + EmcUnit.Format(credit) + " EMC",
            };
        }

        /// <summary>
        /// 回收背包里的物品。走 StorageComponent.TakeItem —— 引擎自己的取放 API。
        /// </summary>
        public static TradeResult SellFromPackage(int itemId, int count)
        {
            Player p = Me;
            if (p == null) return TradeResult.Fail("没有玩家");
            if (count <= 0) return TradeResult.Fail("数量必须大于 0");

            if (!IsTradable(itemId)) return TradeResult.Fail("「" + ItemName(itemId) + "」不能回收");

            // The full count must be present; a short stack is refused rather than partly sold.
            int have = p.package.GetItemCount(itemId);
            if (have < count) return TradeResult.Fail("背包里只有 " + have + " 个「" + ItemName(itemId) + "」");

            int taken = p.package.TakeItem(itemId, count, out _);
            if (taken <= 0) return TradeResult.Fail("没有从背包里取出物品");

            // Credit uses the count TakeItem actually removed, not the count requested.
            long credit = taken * EmcPricing.Table.Get(itemId);
            EmcAccount.Add(credit);
            bool first = EmcAccount.Unlock(itemId);
            EmcStatistics.OnSell(itemId, taken);

            return new TradeResult
            {
                Ok = true,
                ItemId = itemId,
                Count = taken,
                Milli = credit,
                Unlocked = first,
                Message = "回收 " + ItemName(itemId) + " ×" + taken + "，+" + EmcUnit.Format(credit) + " EMC",
            };
        }

        /// <summary>
        /// 回收全部沙土（物品 1099）。沙土不在背包里，而在玩家的沙土计数里：
        /// 把计数清零，按原数量记账。
        /// </summary>
        public static TradeResult SellSand()
        {
            Player p = Me;
            if (p == null) return TradeResult.Fail("没有玩家");

            long count = p.sandCount;
            if (count <= 0) return TradeResult.Fail("没有沙土可回收");

            if (EmcPricing.Table == null) return TradeResult.Fail("沙土没有 EMC 价");
            long per = EmcPricing.Table.Get(SandItemId);
            // The price is read first but only used after IsPriced confirms it.
            if (!EmcPricing.Table.IsPriced(SandItemId)) return TradeResult.Fail("沙土没有 EMC 价");

            // All sand is sold at once; for example, 10000 sand is credited as 10000 times the
            // milli price.
            long credit = count * per;
            // The sand count is zeroed before the credit is added.
            p.SetSandCount(0, ESandSource.SelfStore); // 清零沙土
            EmcAccount.Add(credit);

            bool first = EmcAccount.Unlock(SandItemId);
            // The statistics call takes an int, so the sand count is capped at int.MaxValue.
            EmcStatistics.OnSell(SandItemId, count > int.MaxValue ? int.MaxValue : (int)count);

            return new TradeResult
            {
                Ok = true,
                ItemId = SandItemId,
                Count = count > int.MaxValue ? int.MaxValue : (int)count,
                Milli = credit,
                Unlocked = first,
                Message = "回收沙土 ×" + count + "，+" + EmcUnit.Format(credit) + " EMC",
            };
        }

        #endregion

        #region 买物品

        /// <summary>购买物品入包。钱不够或背包放不下就不扣。</summary>
        public static TradeResult Buy(int itemId, int count)
        {
            Player p = Me;
            if (p == null) return TradeResult.Fail("没有玩家");
            if (count <= 0) return TradeResult.Fail("数量必须大于 0");

            EmcTable table = EmcPricing.Table;
            if (table == null) return TradeResult.Fail("定价表还没构建完成");

            if (!table.IsPriced(itemId)) return TradeResult.Fail("「" + ItemName(itemId) + "」没有 EMC 价");
            if (!table.IsTradeable(itemId)) return TradeResult.Fail("「" + ItemName(itemId) + "」禁止交易");
            // In sandbox mode this passes for every item; otherwise the item must first have been
            // sold once.
            if (!IsPurchasable(itemId))
                return TradeResult.Fail("「" + ItemName(itemId) + "」还没解锁：先把手上的同种物品卖进面板");

            long per = table.Get(itemId);
            // Affordability is checked for the full requested amount, even if fewer items end up
            // fitting.
            long total = per * count;
            if (!EmcAccount.CanAfford(total))
                return TradeResult.Fail("EMC 不足：需要 " + EmcUnit.Format(total) + "，现有 " + EmcAccount.BalanceText);

            // 沙土加到沙土计数上，其余物品放进背包。
            int fit = count;
            if (itemId == SandItemId)
            {
                // Sand is always accepted in full, so fit stays equal to count.
                p.SetSandCount(p.sandCount + count, ESandSource.SelfStore);
            }
            else
            {
                // Returns how many items were actually placed, which may be fewer than requested
                // or zero.
                fit = p.TryAddItemToPackage(itemId, count, 0, false);
            }
            if (fit <= 0) return TradeResult.Fail("背包已满，放不下「" + ItemName(itemId) + "」");

            // For example, a price of 2000, a request for 10 and 6 fitting gives a charge of 12000
            // milli.
            long charge = per * fit; // 按实际放进去的数量收费
            // 刚才已检查过余额够付全部数量，扣费失败时只留一条警告。
            if (!EmcAccount.TrySpend(charge))
                Plugin.Log.LogWarning("[EMC] 扣费失败：" + EmcUnit.Format(charge) + " EMC（物品已入包）");
            // Production statistics also use the placed count, not the requested one.
            EmcStatistics.OnBuy(itemId, fit);

            return new TradeResult
            {
                Ok = true,
                ItemId = itemId,
                Count = fit,
                Milli = charge,
                Message = "购买 " + ItemName(itemId) + " ×" + fit + "，-" + EmcUnit.Format(charge) + " EMC"
                          + (fit < count ? "（背包放不下，只放进 " + fit + " 个）" : ""),
            };
        }

        #endregion

        #region 查询

        /// <summary>
        /// 背包里可供回收的物品，按物品 id 升序排。
        ///
        /// 直接读每格的 itemId / count 字段汇总。
        /// </summary>
        public static List<PackageEntry> PackageItems()
        {
            var counts = new Dictionary<int, int>();
            Player p = Me;
            if (p != null && p.package != null && p.package.grids != null)
            {
                StorageComponent.GRID[] grids = p.package.grids;
                for (int i = 0; i < grids.Length; i++)
                {
                    int id = grids[i].itemId;
                    int n = grids[i].count;
                    if (id <= 0 || n <= 0) continue;
                    // Stacks of the same id spread over several grids are summed into one entry.
                    counts.TryGetValue(id, out int have);
                    counts[id] = have + n;
                }
            }

            var list = new List<PackageEntry>(counts.Count);
            foreach (var kv in counts)
            {
                // Items without a price or marked untradeable are left out of the list.
                if (!IsTradable(kv.Key)) continue;
                list.Add(new PackageEntry { ItemId = kv.Key, Count = kv.Value });
            }
            // 按物品 id 升序，让面板顺序稳定可预测。
            list.Sort((a, b) => a.ItemId.CompareTo(b.ItemId));
            return list;
        }

        /// <summary>购物面板列出的可购物品 id。常规模式下是已解锁集合；
        /// 沙盒全解锁时是有 EMC 价且可交易的全部物品。</summary>
        public static List<int> BuyableItems()
        {
            var list = new List<int>();
            EmcTable table = EmcPricing.Table;
            if (table == null) return list;

            if (AllUnlocked)
            {
                // Sandbox mode scans ids 1 to 11999, reusing the save chunk's count cap as the id
                // bound.
                for (int id = 1; id < EmcAccountChunk.MaxUnlocked; id++)
                {
                    if (!table.IsPriced(id)) continue;
                    if (!table.IsTradeable(id)) continue;
                    list.Add(id);
                }
                return list;
            }

            // Unlocked ids whose price or tradability has since lapsed are filtered out, and the
            // snapshot keeps the list ascending.
            List<int> ids = EmcAccount.SnapshotUnlocked();
            for (int i = 0; i < ids.Count; i++)
            {
                int id = ids[i];
                if (!table.IsPriced(id)) continue;
                if (!table.IsTradeable(id)) continue;
                list.Add(id);
            }
            return list;
        }

        #endregion

        public struct PackageEntry
        {
            public int ItemId;
            public int Count;
        }
    }
}
