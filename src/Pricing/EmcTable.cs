using System.Collections.Generic;

namespace DSPEasyExchange.Pricing
{
    /// <summary>
    /// 建好的 EMC 价目表（milli，1000 = 1 EMC）和禁止交易名单；建好后只读。
    /// </summary>
    public sealed class EmcTable
    {
        private readonly Dictionary<int, long> prices;
        private readonly HashSet<int> banned;

        internal EmcTable(Dictionary<int, long> prices, HashSet<int> banned)
        {
            this.prices = prices;
            this.banned = banned;
        }

        /// <summary>物品的 EMC 价（milli）；没有价时为 0。</summary>
        public long Get(int itemId) => prices.TryGetValue(itemId, out long milli) ? milli : 0L;

        /// <summary>物品有没有 EMC 价。</summary>
        public bool IsPriced(int itemId) => EmcUnit.IsPriced(Get(itemId));

        /// <summary>物品能不能交易：只有 CSV 里标了 false 的不能。</summary>
        public bool IsTradeable(int itemId) => !banned.Contains(itemId);

        /// <summary>物品 id 是否在有效范围内（1 ≤ id &lt; 12000）。</summary>
        public static bool IsValidId(int id) => id >= 1 && id < 12000;
    }
}
