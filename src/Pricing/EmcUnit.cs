using System.Globalization;

namespace DSPEasyExchange.Pricing
{
    /// <summary>
    /// EMC 数额的单位换算：内部一律用 milli 整数（1000 = 1 EMC）。
    /// </summary>
    public static class EmcUnit
    {
        /// <summary>
        /// The highest price that still counts; EmcStatistics.PickRecipe uses the same cap, so a
        /// price times a stack or a recipe's input sum stays far from long overflow.
        /// </summary>
        internal const long MaxMilli = 144115188075855871L;

        /// <summary>把 milli 数额写成 EMC 文本：千位分隔、最多 3 位小数、去掉末尾的 0（4500 → "4.5"）。</summary>
        public static string Format(long milli)
        {
            // decimal holds every long exactly, so the division loses nothing before formatting.
            return (milli / 1000m).ToString("#,0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>这个数额能不能当作有效的 EMC 价：大于 0 且不超过上限。</summary>
        public static bool IsPriced(long milli) => milli > 0 && milli <= MaxMilli;
    }
}
