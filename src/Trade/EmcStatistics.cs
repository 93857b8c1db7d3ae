/*
 * Feeds trades into the game's production and consumption statistics through the player's mecha,
 * recorded against the player's nearest factory. A sale records consumption of the sold item. A
 * purchase records production of the item, then walks the cheapest fully priced recipe: each
 * ingredient is recursively recorded as produced and then as consumed, so bought goods look
 * crafted from their inputs. Recursion is bounded by a depth of 16, a budget of 2048 Produce calls
 * per purchase, and a path list that cuts recipe cycles. The chosen recipe is cached per item and
 * dropped when the recipe table's length changes.
 */
using System;
using System.Collections.Generic;
using DSPEasyExchange.Pricing;

namespace DSPEasyExchange.Trade
{
    /// <summary>
    /// 沙盒交易的**生产/消耗统计**——让买/卖物品也算进生产、消耗数值。
    /// 买入：该物品记为生产，再沿配方把原料递归记为生产并随即记为消耗；
    /// 卖出：该物品记为消耗。统计经玩家机甲写入离玩家最近的工厂。
    /// </summary>
    internal static class EmcStatistics
    {
        /// <summary>配方分解深度上限。</summary>
        private const int MaxDepth = 16;

        /// <summary>每次购买最多写多少条统计。</summary>
        private const int MaxRecords = 2048;

        /// <summary>买了东西入库 —— 让它算进该物品的"生产"统计。</summary>
        public static void OnBuy(int itemId, int count)
        {
            // Nothing is recorded when there is no player or no nearest factory.
            if (itemId <= 0 || count <= 0) return;
            PlanetFactory factory = CurrentFactory();
            if (factory == null) return;
            int records = 0;
            // path is the chain of items currently being expanded. It is shared and mutated across
            // the whole recursion.
            var path = new List<int>(MaxDepth);
            Produce(itemId, count, 0, path, factory, ref records);
        }

        /// <summary>卖了东西离库 —— 让它算进该物品的"消耗"统计。</summary>
        public static void OnSell(int itemId, int count)
        {
            if (itemId <= 0 || count <= 0) return;
            PlanetFactory factory = CurrentFactory();
            if (factory == null) return;
            AddConsumption(itemId, count, factory);
        }

        private static PlanetFactory CurrentFactory()
        {
            Player p = GameMain.mainPlayer;
            return p == null ? null : p.nearestFactory;
        }

        /// <summary>
        /// 记该物品的生产，再沿最便宜的配方把原料递归记为生产、并记为消耗。
        /// </summary>
        private static void Produce(int itemId, long count, int depth, List<int> path,
                                    PlanetFactory factory, ref int records)
        {
            if (count <= 0 || itemId <= 0) return;
            // The budget counts one per Produce call. Once 2048 calls are reached, deeper branches
            // stop being recorded.
            if (records >= MaxRecords) return;
            records++;
            AddProduction(itemId, count, factory);

            RecipeProto r = PickRecipe(itemId);
            // Production is already recorded above, so an item with no usable recipe, or one at
            // the depth limit, counts as a leaf.
            if (r == null || depth >= MaxDepth) return;

            int outputPerRun = OutputCountOf(r, itemId);
            if (outputPerRun <= 0) return;

            // For example, 5 wanted at 2 per run gives (5 + 1) / 2 = 3 runs.
            long runs = (count + outputPerRun - 1L) / outputPerRun; // 向上取整
            path.Add(itemId);
            for (int i = 0; i < r.Items.Length; i++)
            {
                int ingredient = r.Items[i];
                int perRun = r.ItemCounts[i];
                if (ingredient <= 0 || perRun <= 0) continue;
                // For example, 3 runs of a recipe needing 4 of an ingredient gives 12.
                long amount = runs * perRun;
                if (amount <= 0) continue;

                // An ingredient already on the path would loop forever. In that case it gets a
                // single production record without any recursion.
                if (!path.Contains(ingredient))
                {
                    Produce(ingredient, amount, depth + 1, path, factory, ref records);
                }
                else
                {
                    AddProduction(ingredient, amount, factory); // 循环配方，防无限递归
                }
                // The ingredient is consumed by the craft it was produced for, netting out
                // intermediate goods. This is skipped once the budget is exhausted.
                if (records < MaxRecords) AddConsumption(ingredient, amount, factory);
            }
            // The item is popped so sibling ingredients see the path as it was before this item
            // was expanded.
            path.RemoveAt(path.Count - 1);
        }

        /// <summary>配方缓存——按物品 id 缓存选中的配方（找不到时缓存 null）。</summary>
        private static readonly Dictionary<int, RecipeProto> RecipeCache = new Dictionary<int, RecipeProto>();

        /// <summary>缓存时的配方数。LDB.recipes 长度变了就清缓存。</summary>
        private static int recipeCacheRecipeCount = -1;

        /// <summary>
        /// 产出该物品、且原料全都有 EMC 价的配方里，原料总成本最低的那条；结果按物品 id 缓存。
        /// </summary>
        private static RecipeProto PickRecipe(int itemId)
        {
            RecipeProto[] all = LDB.recipes.dataArray;
            if (all == null) return null;

            // A change in recipe count is taken as a changed recipe set, and the cache is rebuilt
            // from scratch.
            if (recipeCacheRecipeCount != all.Length)
            {
                RecipeCache.Clear();
                recipeCacheRecipeCount = all.Length;
            }

            // Cached null entries also hit here, so items without a usable recipe are not
            // rescanned.
            if (RecipeCache.TryGetValue(itemId, out RecipeProto hit)) return hit;

            EmcTable table = EmcPricing.Table;

            RecipeProto best = null;
            long cheapestCost = long.MaxValue;
            for (int i = 0; i < all.Length; i++)
            {
                RecipeProto r = all[i];
                if (r == null) continue;
                if (r.Type == ERecipeType.None) continue;
                if (r.Results == null || r.ResultCounts == null) continue;
                if (r.Items == null || r.ItemCounts == null) continue;
                if (OutputCountOf(r, itemId) <= 0) continue;

                long cost = 0;
                bool complete = true;
                for (int k = 0; k < r.Items.Length; k++)
                {
                    int ing = r.Items[k];
                    int n = r.ItemCounts[k];
                    if (ing <= 0 || n <= 0) continue;
                    long emc = table == null ? 0L : table.Get(ing);
                    // One unpriced ingredient disqualifies the whole recipe.
                    if (!EmcUnit.IsPriced(emc)) { complete = false; break; }
                    cost += emc * n;
                    // A negative total means the sum wrapped around; either that or exceeding the
                    // cap disqualifies the recipe.
                    if (cost < 0 || cost > EmcUnit.MaxMilli) { complete = false; break; } // 单条配方已到硬上限
                }
                if (!complete) continue;
                // The strict comparison means that on a tie the earliest recipe in the array wins.
                if (cost < cheapestCost)
                {
                    cheapestCost = cost;
                    best = r;
                }
            }

            RecipeCache[itemId] = best;
            return best;
        }

        private static int OutputCountOf(RecipeProto r, int itemId)
        {
            if (r.Results == null || r.ResultCounts == null) return 0;
            for (int i = 0; i < r.Results.Length; i++)
            {
                // Returns the first result slot for this item that has a positive count.
                if (r.Results[i] == itemId && r.ResultCounts[i] > 0) return r.ResultCounts[i];
            }
            return 0;
        }

        private static void AddProduction(int itemId, long count, PlanetFactory factory)
        {
            // The mecha statistics calls take an int, so large totals are capped; for example,
            // 3,000,000,000 becomes int.MaxValue.
            int c = ClampToInt(count);
            if (c <= 0) return;
            GameMain.mainPlayer.mecha.AddProductionStat(itemId, c, factory);
        }

        private static void AddConsumption(int itemId, long count, PlanetFactory factory)
        {
            int c = ClampToInt(count);
            if (c <= 0) return;
            GameMain.mainPlayer.mecha.AddConsumptionStat(itemId, c, factory);
        }

        private static int ClampToInt(long v)
        {
            if (v <= 0) return 0;
            return v > int.MaxValue ? int.MaxValue : (int)v;
        }
    }
}
