using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DSPEasyExchange.Pricing
{
    /// <summary>
    /// EMC 定价：游戏数据载入后建一次价目表。原矿用内置基价（乘基价倍率），沙土和水用固定口径，
    /// 插件旁的 EmcPrices.csv 可手填固定价或禁止交易，其余物品按最便宜的完整配方推算。
    /// </summary>
    public static class EmcPricing
    {
        internal const string CsvFileName = "EmcPrices.csv";

        // Sand (100 sand = 1 EMC, as the panel says) and water have fixed rates, never scaled.
        internal const int SandItemId = 1099, WaterItemId = 1000;
        internal const long SandMilli = 10, WaterMilli = 100;

        // Prices only drop from pass to pass, so the passes end; the bound caps the work of a
        // cycle that shaves off a milli a pass.
        private const int MaxPasses = 100;

        /// <summary>原矿的内置基价（milli），按物品 id；会乘基价倍率。</summary>
        internal static readonly Dictionary<int, long> BasePrices = new Dictionary<int, long>
        {
            { 1001, 1000 }, // 铁矿
            { 1002, 1000 }, // 铜矿
            { 1003, 1500 }, // 硅石
            { 1005, 1000 }, // 石矿
            { 1006, 1200 }, // 煤矿
            { 1007, 2000 }, // 原油
        };

        /// <summary>基价倍率（Plugin 从设置读入，已保证大于 0）。</summary>
        public static float PriceScale = 1f;

        /// <summary>信息日志；Plugin 接上之前什么也不做。</summary>
        public static Action<string> LogInfo = _ => { };

        /// <summary>警告日志；Plugin 接上之前什么也不做。</summary>
        public static Action<string> LogWarn = _ => { };

        /// <summary>价目表；游戏数据载入前为 null。</summary>
        public static EmcTable Table { get; private set; }

        /// <summary>每帧调用：物品和配方都载入后建一次价目表，之后什么也不做。</summary>
        public static void EnsureBuilt()
        {
            if (Table != null) return;
            ItemProtoSet items = LDB.items;
            RecipeProtoSet recipes = LDB.recipes;
            if (items == null || items.dataArray == null || items.dataArray.Length == 0) return;
            if (recipes == null || recipes.dataArray == null || recipes.dataArray.Length == 0) return;
            Table = Build(items.dataArray, recipes.dataArray, ReadCsv(), PriceScale);
        }

        private static string[] ReadCsv()
        {
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(typeof(EmcPricing).Assembly.Location), CsvFileName);
                // No file means no fixed prices and no bans, which is no error.
                return File.Exists(path) ? File.ReadAllLines(path) : null;
            }
            catch (Exception e)
            {
                LogWarn("[EMC] 读取 " + CsvFileName + " 失败，不用固定价：" + e.Message);
                return null;
            }
        }

        /// <summary>用给定的物品、配方、CSV 行和基价倍率建价目表。</summary>
        internal static EmcTable Build(ItemProto[] items, RecipeProto[] recipes, string[] csvLines, float scale)
        {
            var known = new HashSet<int>();
            foreach (ItemProto p in items) if (p != null) known.Add(p.ID);
            var prices = new Dictionary<int, long>();
            var banned = new HashSet<int>();

            foreach (var kv in BasePrices)
            {
                if (!known.Contains(kv.Key)) continue;
                double milli = Math.Round(kv.Value * (double)scale, MidpointRounding.AwayFromZero);
                // Written so NaN fails too; a tiny scale leaves 1 milli so ores stay tradeable.
                if (!(milli <= EmcUnit.MaxMilli)) continue;
                prices[kv.Key] = Math.Max(1L, (long)milli);
            }
            if (known.Contains(SandItemId)) prices[SandItemId] = SandMilli;
            if (known.Contains(WaterItemId)) prices[WaterItemId] = WaterMilli;

            ApplyCsv(csvLines, known, prices, banned);

            // Everything priced so far is fixed; recipes only fill in the rest.
            var fixedIds = new HashSet<int>(prices.Keys);
            for (int pass = 0; pass < MaxPasses && Pass(recipes, known, fixedIds, prices); pass++) { }

            LogInfo("[EMC] 定价表已生成：" + prices.Count + " 种物品有 EMC 价，" + banned.Count + " 种禁止交易（基价倍率 "
                    + scale.ToString(CultureInfo.InvariantCulture) + "）");
            return new EmcTable(prices, banned);
        }

        // A CSV row overrides every other price and is never scaled: it is what the player typed.
        private static void ApplyCsv(string[] lines, HashSet<int> known, Dictionary<int, long> prices, HashSet<int> banned)
        {
            bool header = true;
            for (int i = 0; lines != null && i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                // Blank lines and # comments are for people; the first other line is the header.
                if (line.Length == 0 || line[0] == '#') continue;
                if (header) { header = false; continue; }
                if (!ParseRow(line, known, out int id, out long milli, out bool tradeable))
                {
                    LogWarn("[EMC] " + CsvFileName + " 第 " + (i + 1) + " 行无效，已跳过：" + line);
                    continue;
                }
                if (milli > 0) prices[id] = milli;
                if (tradeable) banned.Remove(id); else banned.Add(id);
            }
        }

        // id, EMC price (may be empty), tradeable (may be left out, meaning true).
        private static bool ParseRow(string line, HashSet<int> known, out int id, out long milli, out bool tradeable)
        {
            milli = 0;
            tradeable = true;
            string[] f = line.Split(',');
            // An id the game lacks is most likely a typo, so it is reported too.
            if (f.Length < 2 || f.Length > 3 || !int.TryParse(f[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out id)
                || !known.Contains(id)) { id = 0; return false; }
            string price = f[1].Trim();
            if (price.Length > 0)
            {
                // Checked before multiplying, so the milli value cannot pass the cap.
                if (!decimal.TryParse(price, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal emc)
                    || emc > EmcUnit.MaxMilli / 1000m) return false;
                milli = (long)Math.Round(emc * 1000m, MidpointRounding.AwayFromZero);
                if (milli <= 0) return false;
            }
            string flag = f.Length == 3 ? f[2].Trim() : "";
            return flag.Length == 0 || bool.TryParse(flag, out tradeable);
        }

        // One pass: each unfixed item takes the recipe EmcStatistics.PickRecipe would choose (the
        // lowest total input cost among complete recipes, the earlier on a tie), so statistics
        // expand a purchase through the recipe that priced it. A price is only ever lowered, so
        // passes settle; costs are read from the prices as they stood before the pass.
        private static bool Pass(RecipeProto[] recipes, HashSet<int> known, HashSet<int> fixedIds, Dictionary<int, long> prices)
        {
            var best = new Dictionary<int, (long cost, long price)>();
            foreach (RecipeProto r in recipes)
            {
                long cost = InputCost(r, prices);
                if (cost <= 0) continue;
                for (int i = 0; i < r.Results.Length && i < r.ResultCounts.Length; i++)
                {
                    int id = r.Results[i], n = r.ResultCounts[i];
                    if (n <= 0 || !known.Contains(id) || fixedIds.Contains(id)) continue;
                    if (best.TryGetValue(id, out var b) && b.cost <= cost) continue;
                    // Rounded up: a share of a milli is still owed.
                    best[id] = (cost, (cost + n - 1) / n);
                }
            }
            bool changed = false;
            foreach (var kv in best)
            {
                if (prices.TryGetValue(kv.Key, out long old) && old <= kv.Value.price) continue;
                prices[kv.Key] = kv.Value.price;
                changed = true;
            }
            return changed;
        }

        // Total input cost of one run, or -1 when the recipe is hand-only, malformed, has an
        // unpriced input or would cost more than the cap.
        private static long InputCost(RecipeProto r, Dictionary<int, long> prices)
        {
            if (r == null || r.Type == ERecipeType.None || r.Items == null || r.ItemCounts == null
                || r.Results == null || r.ResultCounts == null) return -1;
            long cost = 0;
            for (int k = 0; k < r.Items.Length && k < r.ItemCounts.Length; k++)
            {
                int n = r.ItemCounts[k];
                if (r.Items[k] <= 0 || n <= 0) continue;
                if (!prices.TryGetValue(r.Items[k], out long p)) return -1;
                // Checked before adding, so the sum can neither overflow nor pass the cap.
                if (p > (EmcUnit.MaxMilli - cost) / n) return -1;
                cost += p * n;
            }
            return cost;
        }
    }
}
