/*
 * Tests EmcPricing.Build, which prices items in thousandths of an EMC from CSV rows, recipes and a
 * scale, and EmcUnit, which caps and formats those values. World builds from the host's LDB
 * arrays; Items and Recipe make small worlds whose prices can be traced by hand. The game
 * collection runs these tests one at a time over shared static state.
 */
using System.Collections.Generic;
using DSPEasyExchange.Pricing;
using Xunit;

namespace DSPEasyExchange.Tests
{
    [Collection("game")]
    public class PricingTests
    {
        const string Header = "id,emc,tradeable";

        // Builds a table from the stand-in world (loaded by the host) with other CSV lines and scale.
        static EmcTable World(float scale, params string[] csv)
        {
            // Reading Session creates the host on first use, so LDB is filled before Build reads
            // it.
            _ = TestGame.Session;
            return EmcPricing.Build(LDB.items.dataArray, LDB.recipes.dataArray, csv, scale);
        }

        static ItemProto[] Items(params int[] ids)
        {
            var items = new ItemProto[ids.Length];
            for (int i = 0; i < ids.Length; i++) items[i] = new ItemProto { ID = ids[i] };
            return items;
        }

        static RecipeProto Recipe(ERecipeType type, int input, int inCount, int output, int outCount) => new RecipeProto
        {
            Type = type, Items = new[] { input }, ItemCounts = new[] { inCount },
            Results = new[] { output }, ResultCounts = new[] { outCount },
        };

        [Fact]
        public void TableIsBuiltFromTheWorldAndTheShippedCsv()
        {
            TestGame.Fresh();
            EmcTable t = EmcPricing.Table;
            Assert.NotNull(t);
            // Read off the table so the test holds whatever 基价倍率 the session started with.
            long ingot = t.Get(1101), copper = t.Get(1104);
            Assert.Equal(t.Get(1001), ingot);
            // The + 1 rounds the division up: with ingot and copper at 1000, (3000 + 1) / 2 =
            // 1500, but a total of 3001 gives 1501.
            Assert.Equal((2 * ingot + copper + 1) / 2, t.Get(1203));
            Assert.Equal((ingot + t.Get(1201) + 2) / 3, t.Get(2001));
            Assert.Equal(10, t.Get(1099));
            Assert.Equal(5000, t.Get(6001));
            Assert.False(t.IsTradeable(2303));
            Assert.False(t.IsPriced(1030));
        }

        [Fact]
        public void ScaleMovesBaseAndDerivedPricesButNotCsvSandOrWater()
        {
            EmcTable one = World(1f, Header, "6001,5,true"), half = World(0.5f, Header, "6001,5,true");
            // Half the scale halves a base price, and also a price derived from base prices.
            Assert.Equal(EmcPricing.BasePrices[1003] / 2, half.Get(1003));
            Assert.Equal(one.Get(2302) / 2, half.Get(2302));
            foreach (int id in new[] { 6001, 1099, 1000 }) Assert.Equal(one.Get(id), half.Get(id));
            Assert.Equal(EmcPricing.WaterMilli, half.Get(1000));
        }

        [Fact]
        public void CsvFixesPricesBansAndSkipsBadRowsNamingTheirLine()
        {
            // LogWarn is swapped to collect warnings and restored in finally, even if Build
            // throws.
            var warnings = new List<string>();
            var saved = EmcPricing.LogWarn;
            EmcPricing.LogWarn = warnings.Add;
            EmcTable t;
            // The fifth to eighth rows (a non-numeric id, a negative price, 9999,1 and the flag
            // maybe) each warn, while an empty price with false only bans 2001.
            try { t = World(1f, "# 注释", Header, "1201,2.5,true", "2001,,false", "abc,1,true", "1101,-3,true", "9999,1", "1104,1,maybe"); }
            finally { EmcPricing.LogWarn = saved; }
            Assert.Equal(2500, t.Get(1201));
            // A fixed price feeds the recipes that use it: belt = (ingot + gear) / 3.
            Assert.Equal((t.Get(1101) + 2500 + 2) / 3, t.Get(2001));
            Assert.False(t.IsTradeable(2001));
            // Each warning gives its row number after " 第 ", and the expected 5 to 8 shows that
            // the comment and header rows are counted.
            Assert.Equal(new[] { 5, 6, 7, 8 }, warnings.ConvertAll(w => int.Parse(w.Split(" 第 ")[1].Split(' ')[0])));
            Assert.Equal(t.Get(1001), t.Get(1101));
        }

        [Fact]
        public void PriceAboveTheCapCountsAsNone()
        {
            // Item 1 is fixed at 144115188075855871 milli; item 3 costs one of it and stays
            // priced, while item 2 costs two and goes over the cap.
            EmcTable t = EmcPricing.Build(Items(1, 2, 3),
                new[] { Recipe(ERecipeType.Smelt, 1, 2, 2, 1), Recipe(ERecipeType.Smelt, 1, 1, 3, 1) },
                new[] { Header, "1,144115188075855.871" }, 1f);
            Assert.Equal(144115188075855871L, t.Get(3));
            Assert.False(t.IsPriced(2));
            Assert.False(EmcUnit.IsPriced(144115188075855872L));
        }

        [Fact]
        public void CheapestCompleteRecipeWinsAcrossPassesAndCyclesSettle()
        {
            // 4 is first priced by the dear 1 → 4; the cheaper chain 1 → 2 → 3 → 4 completes later
            // and lowers it; Type None and the 4 ↔ 5 cycle never undercut it.
            EmcTable t = EmcPricing.Build(Items(1, 2, 3, 4, 5), new[]
            {
                Recipe(ERecipeType.Smelt, 1, 9, 4, 1), Recipe(ERecipeType.Smelt, 1, 1, 2, 1),
                Recipe(ERecipeType.Smelt, 2, 1, 3, 1), Recipe(ERecipeType.Assemble, 3, 2, 4, 1),
                Recipe(ERecipeType.None, 1, 1, 4, 9), Recipe(ERecipeType.Chemical, 4, 1, 5, 1),
                Recipe(ERecipeType.Chemical, 5, 2, 4, 1),
            }, new[] { Header, "1,1" }, 1f);
            // Traced: 1 → 4 first gives 9000; 2 and 3 cost 1000 each, so Assemble gives 2 × 1000 =
            // 2000; 5 → 4 would cost 4000.
            Assert.Equal(2000, t.Get(4));
            Assert.Equal(2000, t.Get(5));

            // The world: the refinery's two outputs, and hydrogen from it rather than its cycle.
            EmcTable w = World(1f);
            long crude = w.Get(1007);
            Assert.Equal(crude, w.Get(1114));
            Assert.Equal(2 * crude, w.Get(1120));
        }

        [Fact]
        public void FormatWritesEmc()
        {
            Assert.Equal("4.5", EmcUnit.Format(4500));
            Assert.Equal("0.01", EmcUnit.Format(10));
            Assert.Equal("1,234.567", EmcUnit.Format(1234567));
        }
    }
}
