/*
 * Drives the exchange panel end to end through TestGame's text commands. Each test starts from
 * TestGame.Fresh and most then open the panel with its hotkey. They press keys and click, type in,
 * drag or pick named controls, then check both the text dump that Run("screen") returns and the
 * game state: bag and hand counts, sand, EMC balance and factory statistics. Expected balances are
 * built from EmcPricing.Table rather than written out, so they follow whatever the table holds.
 */
using System.Linq;
using DSPEasyExchange.Pricing;
using DSPEasyExchange.Trade;
using DSPEasyExchange.UI;
using UnityEngine;
using Xunit;

namespace DSPEasyExchange.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which these need because they share
    /// static game state: the main player, EmcAccount and ExchangePanel.Instance.
    /// </summary>
    [Collection("game")]
    public class PanelTests
    {
        static Player Me => GameMain.mainPlayer;
        static long Price(int id) => EmcPricing.Table.Get(id);
        static string Run(params string[] lines) => TestGame.Run(lines);

        static void Open(bool sellMode = false)
        {
            // K toggles the panel, so it is pressed only when there is no panel or it is closed;
            // pressing it on an open panel would close it.
            if (ExchangePanel.Instance == null || !ExchangePanel.Instance.Opened) Run("press K");
            // The screen's list label tells which list is showing; when it differs from what
            // sellMode asks for, one click on Mode switches the list.
            if (Run("screen").Contains("列表：我的物品") != sellMode) Run("click Mode");
        }

        /// <summary>
        /// Finds the panel body among the direct children of uiGame by name; First throws if the
        /// panel has never been built.
        /// </summary>
        static RectTransform Body
        {
            get
            {
                Transform ui = UIRoot.instance.uiGame.transform;
                return (RectTransform)Enumerable.Range(0, ui.childCount).Select(ui.GetChild)
                    .First(t => t.gameObject.name == "DSPEasyExchangePanelBody");
            }
        }

        /// <summary>
        /// Gives "" when no line starts with the picker's prefix, which is how a closed picker
        /// shows on screen.
        /// </summary>
        static string PickerLine(string screen) => screen.Split('\n').FirstOrDefault(l => l.StartsWith("物品选择器")) ?? "";

        [Fact]
        public void HotkeyTogglesThePanelExceptWhileTypingAndCloseClosesIt()
        {
            TestGame.Fresh();
            Run("press K");
            Assert.True(ExchangePanel.Instance.Opened);
            EmcAccount.Add(5000);
            Me.SetSandCount(250, ESandSource.SelfStore);
            string screen = Run("screen");
            // An added 5000 is expected to show as a balance of 5 EMC.
            Assert.Contains("余额：5 EMC", screen);
            Assert.Contains("沙土：250", screen);
            // The hotkey is pressed while the Count field has focus, so the panel must stay open.
            Run("type Count 5", "press K");
            Assert.True(ExchangePanel.Instance.Opened);
            Run("click Close");
            Assert.False(ExchangePanel.Instance.Opened);
        }

        [Fact]
        public void ClickOnThePanelSellsTheHeldItemButNotOnTheTitleBar()
        {
            TestGame.Fresh();
            Open();
            Run("hold 1101 30");
            // While an item is held, the screen marks the close button as not clickable.
            Assert.Contains("[Close] 关闭（不可点）", Run("screen"));
            Run("click TitleBar");
            Assert.Equal(30, Me.inhandItemCount);
            // A click on the panel body, unlike one on the title bar, sells all 30 held items,
            // unlocks the item and adds it to the buy list.
            Run("click Balance");
            Assert.Equal(0, Me.inhandItemCount);
            Assert.Equal(30 * Price(1101), EmcAccount.Balance);
            Assert.True(EmcAccount.IsUnlocked(1101));
            Assert.Contains("[Row0] 铁块", Run("screen"));
        }

        [Fact]
        public void BagListSellsAStackOnClickAndAllOnShiftClick()
        {
            TestGame.Fresh();
            Open(sellMode: true);
            string screen = Run("screen");
            Assert.Contains("[Row0] 铁矿  ×150", screen);
            Assert.DoesNotContain("木材", screen);
            // A plain click sells one stack: the bag goes from 150 to 50, so 100 were sold.
            Run("click Content0/Row0");
            Assert.Equal(50, Me.package.GetItemCount(1001));
            // A count changed while the panel is closed is what a reopened row sells.
            Run("click Close");
            Me.TryAddItemToPackage(1001, 100, 0, false);
            // The reopened row sells all 150 now in the bag, so the balance is 100 + 150 = 250
            // prices.
            Run("press K", "shift-click Content0/Row0");
            Assert.Equal(0, Me.package.GetItemCount(1001));
            Assert.Equal(250 * Price(1001), EmcAccount.Balance);
            Run("click Mode");
        }

        [Fact]
        public void SellSandSellsAllSandThenWarns()
        {
            TestGame.Fresh();
            Open();
            // A fresh game holds 1000 sand, and all of it is sold at once.
            Run("click SellSand");
            Assert.Equal(0, Me.sandCount);
            Assert.Equal(1000 * Price(1099), EmcAccount.Balance);
            Run("click SellSand");
            Assert.Contains("提示：没有沙土可回收", Run("screen"));
        }

        [Fact]
        public void PickerShowsOnlyBuyableItemsPerTabAndThePickSetsThePrice()
        {
            TestGame.Fresh();
            foreach (int id in new[] { 1101, 1099, 2001 }) EmcAccount.Unlock(id);
            Open();
            Run("click Pick", "tab 1");
            // 铁矿 is shown by the game but not buyable; 铁块 is hidden by the game and topped up;
            // 沙土 sits outside both tabs and goes to tab 1.
            Assert.Equal(new[] { "1099 沙土", "1101 铁块" }, Icons(Run("screen")));
            Run("tab 2");
            Assert.Equal(new[] { "2001 传送带" }, Icons(Run("screen")));
            // Picking an item sets the Pick button's label and the unit price line, and closes the
            // picker.
            Run("tab 1", "pick 1101");
            string screen = Run("screen");
            Assert.Contains("[Pick] 铁块", screen);
            Assert.Contains("Selected：单价 " + EmcUnit.Format(Price(1101)) + " EMC", screen);
            Assert.Equal("", PickerLine(screen));
        }

        /// <summary>
        /// Takes the text after the full-width colon, splits it into icons and sorts them, so the
        /// picker's order does not matter.
        /// </summary>
        static string[] Icons(string screen) =>
            PickerLine(screen).Split('：')[1].Trim().Split('、').OrderBy(s => s).ToArray();

        [Fact]
        public void BuyTakesTheTypedCountAndQuickBuysWarnWhenTheyCannot()
        {
            TestGame.Fresh();
            Open();
            // Buying before any item is picked gives a warning instead of a trade.
            Run("click BuyOne");
            Assert.Contains("提示：先点「选择物品」挑一个要买的东西", Run("screen"));
            EmcAccount.Unlock(1101);
            EmcAccount.Add(30 * Price(1101));
            // The typed count of 3 takes the bag from 30 to 33 and leaves 27 prices in the
            // balance.
            Run("click Pick", "tab 1", "pick 1101", "type Count 3", "click Buy");
            Assert.Equal(33, Me.package.GetItemCount(1101));
            // A stack costs more than the 27 prices left, so it warns rather than buying part of
            // one.
            Run("click BuyStack");
            Assert.Contains("提示：EMC 不足", Run("screen"));
            // BuyOne makes 34 and leaves 26 prices, which BuyMax spends in full: 34 + 26 = 60,
            // with a balance of 0.
            Run("click BuyOne", "click BuyMax");
            Assert.Equal(60, Me.package.GetItemCount(1101));
            Assert.Equal(0, EmcAccount.Balance);
        }

        [Fact]
        public void BuyMaxStopsAtTheBalanceAndTheBagRoomButSandNeedsNoRoom()
        {
            TestGame.Fresh();
            Open();
            EmcAccount.Unlock(1101);
            EmcAccount.Unlock(1099);
            // Half a price over 1000 leaves a remainder that must survive BuyMax untouched.
            EmcAccount.Add(1000 * Price(1101) + Price(1101) / 2);
            Me.TryAddItemToPackage(1005, 2400, 0, false);
            // The filler item leaves room only up to 100 iron ingots, so BuyMax buys 70 (30 to
            // 100) and leaves 930.5 prices.
            Run("click Pick", "tab 1", "pick 1101", "click BuyMax");
            Assert.Equal(100, Me.package.GetItemCount(1101));
            Assert.Equal(930 * Price(1101) + Price(1101) / 2, EmcAccount.Balance);
            Run("click Pick", "pick 1099", "click BuyMax");
            // Sand takes no bag room: BuyMax spends the whole balance in units of the sand price,
            // adding to the 1000 already held.
            Assert.Equal((930 * Price(1101) + Price(1101) / 2) / Price(1099) + 1000, Me.sandCount);
            // Adding one ingot's price makes sure the next warning is about room, not money.
            EmcAccount.Add(Price(1101));
            Run("click Pick", "pick 1101", "click BuyOne");
            Assert.Contains("提示：背包已满，放不下「铁块」", Run("screen"));
        }

        [Fact]
        public void BuyListBuysOneOrAStackAndListsEverythingWithTheSandboxTools()
        {
            TestGame.Fresh();
            EmcAccount.Unlock(1101);
            EmcAccount.Add(200 * Price(1101));
            Open();
            // A plain click on a buy row buys one (30 to 31), and a shift-click buys a stack of
            // 100 (to 131).
            Run("click Content0/Row0");
            Assert.Equal(31, Me.package.GetItemCount(1101));
            Run("shift-click Content0/Row0");
            Assert.Equal(131, Me.package.GetItemCount(1101));
            GameMain.sandboxToolsEnabled = true;
            // Closing and reopening rebuilds the list under the sandbox tools setting.
            Run("press K", "press K");
            string screen = Run("screen");
            Assert.Contains("ColLabel1：建筑（2）", screen);
            Assert.Contains("电弧熔炉", screen);
            Assert.DoesNotContain("制造台", screen);
            Assert.Contains("ColLabel0：物品（21）", screen);
        }

        [Fact]
        public void PartialFitChargesOnlyWhatFit()
        {
            TestGame.Fresh();
            EmcAccount.Unlock(1101);
            EmcAccount.Add(100 * Price(1101));
            Me.TryAddItemToPackage(1005, 2400, 0, false);
            Me.TryAddItemToPackage(1101, 20, 0, false);
            Open();
            // Only 50 more fit (30 held + 20 added, up to 100), so 50 are bought, 50 prices are
            // charged and the rest of the balance stays.
            Run("shift-click Content0/Row0");
            Assert.Equal(100, Me.package.GetItemCount(1101));
            Assert.Equal(50 * Price(1101), EmcAccount.Balance);
            Assert.Contains("只放进 50 个", Run("screen"));
        }

        [Fact]
        public void TradesCountInTheNearestFactorysStatistics()
        {
            TestGame.Fresh();
            GameMain.sandboxToolsEnabled = true;
            EmcAccount.Add(10 * Price(1203));
            Open();
            Run("hold 1101 30", "click Balance", "click Pick", "tab 1", "pick 1203", "type Count 2", "click Buy");
            PlanetFactory f = Me.nearestFactory;
            // One run of 电路板 (2 iron ingot + 1 copper ingot → 2): inputs produced and consumed.
            Assert.Equal(2, f.production[1203]);
            // 30 ingots were sold and 2 went into the recipe run: 30 + 2 = 32.
            Assert.Equal(32, f.consumption[1101]);
            Assert.Equal(2, f.production[1101]);
            Assert.Equal(2, f.production[1001]);
            Assert.Equal(2, f.consumption[1001]);
            Assert.Equal(1, f.consumption[1002]);
        }

        [Fact]
        public void RecipeExpansionStopsAtACycle()
        {
            TestGame.Fresh();
            GameMain.sandboxToolsEnabled = true;
            EmcAccount.Add(10 * Price(1120));
            RecipeProto[] world = LDB.recipes.dataArray;
            // Only X-ray cracking is left, whose hydrogen input is its own output.
            LDB.recipes.dataArray = world.Where(r => r.ID == 12).ToArray();
            // The recipe table is shared by all tests, so it is put back even when Buy fails or
            // throws.
            try
            {
                Assert.True(TradeService.Buy(1120, 3).Ok);
            }
            finally
            {
                LDB.recipes.dataArray = world;
            }
            PlanetFactory f = Me.nearestFactory;
            // The counts stay small and finite, which shows the expansion ran the cyclic recipe a
            // bounded number of times instead of looping.
            Assert.Equal(5, f.production[1120]);
            Assert.Equal(2, f.consumption[1120]);
            Assert.Equal(1, f.production[1114]);
        }

        [Fact]
        public void TitleBarDragMovesThePanelAndAClickBringsItToTheFront()
        {
            TestGame.Fresh();
            Open();
            Vector2 before = Body.ScreenMin;
            Run("drag TitleBar 100 -50");
            // The body's bottom-left corner must move by exactly the drag offset.
            Assert.Equal(before + new Vector2(100, -50), Body.ScreenMin);
            var other = new GameObject("Other", typeof(RectTransform));
            // The new child is last under uiGame, so it sits in front of the panel until the
            // click.
            other.transform.SetParent(UIRoot.instance.uiGame.transform, false);
            try
            {
                Run("click Balance");
                // A click on the body makes it the last sibling, which is drawn in front.
                Assert.Equal(Body.parent.childCount - 1, Body.GetSiblingIndex());
            }
            finally
            {
                // Destroy takes effect only at the end of the next EngineLoop.Frame, and dragging
                // back returns the panel to its starting place.
                Object.Destroy(other);
                Run("drag TitleBar -100 50");
            }
        }
    }
}
