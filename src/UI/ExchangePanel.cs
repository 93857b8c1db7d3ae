/*
 * Builds and drives a draggable EMC exchange window under the game's UIGame, for buying priced
 * items and selling inventory items, the item in hand, or sand. Ensure creates one component; the
 * widget tree is built lazily on the first Open, and while it is shown Update polls every frame to
 * sell a held item clicked onto the panel, refresh balance and sand text, and keep focus. The
 * current list is split into an items column and a buildings column. A mode toggle switches that
 * list between buyable ids and the player's package. Every trade funnels through DoTrade, which
 * logs, pops a tip, then rebuilds or restyles the rows.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DSPEasy.Framework.UI;
using DSPEasyExchange.Pricing;
using DSPEasyExchange.Trade;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DSPEasyExchange.UI
{
    /// <summary>
    /// DSPEasyExchange 的 EMC 兑换面板。
    /// </summary>
    /// <remarks>
    /// 两种模式：可购买（已解锁的物品 + 建筑）/ 我的物品（当前背包，带数量，
    /// 左键卖一组，Shift 卖光这一类）。
    /// </remarks>
    class ExchangePanel : MonoBehaviour
    {
        /// <summary>
        /// Layout sizes in UI units, with tops measured downward and negated at use. Horizontally
        /// 14 + 291 + 10 + 291 = 606, leaving 14 of right padding inside the 620 width. Vertically
        /// the lists run from 222 to 578, leaving 12 at the bottom of 590.
        /// </summary>
        const float PanelWidth = 620f;
        const float PanelHeight = 590f;
        const float HeaderHeight = 34f;
        const float RowHeight = 30f;
        const float SidePad = 14f;
        const float ColumnGap = 10f;
        const float ColumnWidth = 291f;
        const float ColumnLabelTop = 200f;
        const float ColumnLabelHeight = 18f;
        const float ViewTop = 222f;
        const float ViewHeight = 356f;
        /// <summary>
        /// Used only to test whether the category picker fits to the right of the panel on screen.
        /// </summary>
        const float PickerWidth = 660f;

        static readonly Color HintColor = new Color(0.65f, 0.72f, 0.78f);
        static readonly Color DimColor = new Color(0.55f, 0.58f, 0.62f);
        static readonly Color PriceColor = new Color(0.98f, 0.85f, 0.45f);
        static readonly Color SelColor = new Color(0.45f, 0.80f, 0.60f);
        static readonly Color HeaderColor = new Color(0.16f, 0.21f, 0.26f, 0.98f);
        static readonly Color RowColor = new Color(0.14f, 0.18f, 0.22f, 0.95f);

        GameObject root;
        RectTransform rootRt;
        RectTransform headerRt;
        Camera uiCam;
        /// <summary>
        /// Set at the start of Build so later Opens do not build again; Build resets it to false on
        /// an exception so the next Open retries.
        /// </summary>
        bool built;
        Text balanceText;
        Text sandText;
        Text selectedText;
        Text hintText;
        Text pickLabel;
        /// <summary>
        /// Start at -1 so the first RefreshLive call sees a difference from a zero balance or sand
        /// count and writes the text.
        /// </summary>
        long lastSandShown = -1;
        long lastBalanceShown = -1;
        InputField countField;
        Button buyButton;
        /// <summary>
        /// Item id chosen through the picker for the Buy and quick-buy buttons; 0 means nothing is
        /// selected, and every check tests for &gt; 0.
        /// </summary>
        int selectedItem;

        /// <summary>
        /// One scrolling list. rows and items are filled in the same order, so index i in both
        /// refers to the same row; buttons only gets an entry when the row has a Button, so it can
        /// be shorter.
        /// </summary>
        sealed class Column
        {
            public bool buildings;
            public Text label;
            public RectTransform viewport;
            public RectTransform content;
            public ScrollRect scroll;
            public Text empty;
            public readonly List<GameObject> rows = new List<GameObject>();
            public readonly List<int> items = new List<int>();
            public readonly List<Button> buttons = new List<Button>();
        }

        /// <summary>
        /// Index 0 is the non-building column, index 1 the building column; both stay null until
        /// Build succeeds and are nulled again if it fails.
        /// </summary>
        readonly Column[] columns = new Column[2];
        /// <summary>
        /// Top-area buttons that SetInteractable disables while the player holds an item, alongside
        /// every row button.
        /// </summary>
        readonly List<Button> blockable = new List<Button>();

        /// <summary>
        /// 面板实例。
        /// </summary>
        public static ExchangePanel Instance { get; private set; }

        /// <summary>
        /// 面板是否正在显示。
        /// </summary>
        public bool Opened { get { return root != null && root.activeSelf; } }

        /// <summary>
        /// 确保面板已创建并挂到 UIGame 下，返回它。
        /// </summary>
        /// <remarks>
        /// UIRoot 或 UIGame 尚未就绪时返回 null；界面本身延迟到第一次打开才构建。
        /// </remarks>
        public static ExchangePanel Ensure()
        {
            // Instance is static, so every caller shares the one component once it exists.
            if (Instance != null)
            {
                return Instance;
            }
            // Returns null while the game UI is not ready; callers can call again later.
            if (UIRoot.instance == null || UIRoot.instance.uiGame == null)
            {
                return null;
            }
            // This host object only carries the component. Build parents the visible body to
            // UIGame separately, so hiding the body leaves this component enabled and Update still
            // runs, returning early while Opened is false.
            GameObject go = new GameObject("DSPEasyExchangePanel");
            go.transform.SetParent(UIRoot.instance.uiGame.transform, false);
            Instance = go.AddComponent<ExchangePanel>();
            return Instance;
        }

        /// <summary>
        /// 打开 EMC 面板。
        /// </summary>
        /// <remarks>
        /// 首次打开时构建界面，显示后主动置顶。
        /// </remarks>
        public void Open()
        {
            if (!built)
            {
                Build();
            }
            // Build can fail and leave root null, in which case nothing is shown.
            if (root == null)
            {
                return;
            }
            // Held counts may have changed while the panel was closed, and each sell-mode row's
            // click handler captures its count, so those rows are rebuilt rather than restyled.
            if (sellMode)
            {
                RebuildRows();
            }
            // Refresh runs before SetActive so the first visible frame already shows current data.
            Refresh();
            root.SetActive(true);
            UiFocus.BringToFront(root);
        }

        /// <summary>
        /// 关闭面板。
        /// </summary>
        public void Close()
        {
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        /// <summary>
        /// 切换面板显示状态。
        /// </summary>
        public void Toggle()
        {
            if (Opened)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        void Update()
        {
            if (!Opened)
            {
                return;
            }
            // Runs every frame but only while the body is active; a sell click is handled first,
            // then live texts and the buy button are updated.
            HandleSellClick();
            RefreshLive();
            UiFocus.Poll(root);
        }

        /// <summary>
        /// Whether the player held an item on the previous frame; SetInteractable runs only when
        /// this flips, and RefreshBuyButton and CreateRow read it too.
        /// </summary>
        bool lastHolding;

        void HandleSellClick()
        {
            Player player = GameMain.mainPlayer;
            // Counts as holding only when both the in-hand id and count are positive.
            bool holding = player != null && player.inhandItemId > 0 && player.inhandItemCount > 0;
            if (holding != lastHolding)
            {
                lastHolding = holding;
                // Buttons are disabled while holding, so a click that drops the held item onto the
                // panel does not also press a button under the cursor.
                SetInteractable(!holding);
            }
            // GetMouseButtonDown is true only on the frame of the press, so one click sells at
            // most once.
            if (!holding || !Input.GetMouseButtonDown(0))
            {
                return;
            }
            Vector2 mouse = Input.mousePosition;
            // Clicks on the title bar are left for dragging rather than selling.
            if (headerRt != null && RectTransformUtility.RectangleContainsScreenPoint(headerRt, mouse, uiCam))
            {
                return;
            }
            if (!RectTransformUtility.RectangleContainsScreenPoint(rootRt, mouse, uiCam))
            {
                return;
            }
            // A null result from SellHeld makes DoTrade do nothing.
            DoTrade(TradeService.SellHeld(), "回收");
        }

        /// <summary>
        /// Null entries are skipped because destroyed Unity objects compare equal to null. The buy
        /// button is also recomputed by RefreshBuyButton, which ANDs in !lastHolding, so it stays
        /// off while holding either way.
        /// </summary>
        void SetInteractable(bool on)
        {
            for (int i = 0; i < blockable.Count; i++)
            {
                if (blockable[i] != null)
                {
                    blockable[i].interactable = on;
                }
            }
            for (int c = 0; c < columns.Length; c++)
            {
                Column col = columns[c];
                if (col == null)
                {
                    continue;
                }
                for (int r = 0; r < col.buttons.Count; r++)
                {
                    if (col.buttons[r] != null)
                    {
                        col.buttons[r].interactable = on;
                    }
                }
            }
        }

        /// <summary>
        /// held is the count captured when this row was created, not the current package count.
        /// </summary>
        void OnRowClick(int itemId, int held)
        {
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (sellMode)
            {
                int stack = TradeService.StackSizeOf(itemId);
                // Example: stack 100, held 250 gives 100 on a plain click and 250 with Shift. A
                // stack size of 0 or less makes Min non-positive, and the sale then falls back to
                // the whole held count.
                int count = shift ? held : Math.Min(stack, held);
                if (count <= 0)
                {
                    count = held;
                }
                DoTrade(TradeService.SellFromPackage(itemId, count), "回收");
                return;
            }
            // In buy mode a plain click buys 1 and a Shift-click buys one stack.
            int cnt = shift ? TradeService.StackSizeOf(itemId) : 1;
            DoTrade(TradeService.Buy(itemId, cnt), "购买");
        }

        bool sellMode;
        Text modeLabel;

        /// <summary>
        /// Both lists and the click behaviour depend on the mode, so the rows are rebuilt from
        /// scratch instead of restyled.
        /// </summary>
        void OnToggleMode()
        {
            sellMode = !sellMode;
            if (modeLabel != null)
            {
                modeLabel.text = sellMode ? "列表：我的物品" : "列表：可购买";
            }
            RebuildRows();
            Refresh();
        }

        void OnBuyClick()
        {
            if (selectedItem <= 0)
            {
                Warn("先点「选择物品」挑一个要买的东西");
                return;
            }
            int count;
            // A blank, non-numeric, zero or negative count is rejected with a warning.
            if (!int.TryParse(countField.text, out count) || count <= 0)
            {
                Warn("先填购买数量");
                return;
            }
            DoTrade(TradeService.Buy(selectedItem, count), "购买");
        }

        /// <summary>
        /// 快捷买入：mode 0=买 1 个 1=买一组 2=买 MAX。
        /// </summary>
        void OnQuickBuy(int mode)
        {
            if (selectedItem <= 0)
            {
                Warn("先点「选择物品」挑一个要买的东西");
                return;
            }
            int count;
            if (mode == 0)
            {
                count = 1;
            }
            else if (mode == 1)
            {
                count = TradeService.StackSizeOf(selectedItem);
            }
            else
            {
                count = MaxAffordable(selectedItem);
            }
            // MaxAffordable has already warned when it returns 0; a non-positive stack size
            // returns here silently.
            if (count <= 0)
            {
                return;
            }
            // Writes the quantity back into the count field so the amount bought stays visible.
            countField.text = count.ToString();
            DoTrade(TradeService.Buy(selectedItem, count), "购买");
        }

        /// <summary>
        /// 买得起的最大数量：受 EMC 余额与背包空位限制，(int.MaxValue 为上限)。
        /// </summary>
        static int MaxAffordable(int itemId)
        {
            // Example: price 40 and balance 1000 give byMoney 25; with room for 12, the result is
            // 12.
            EmcTable table = EmcPricing.Table;
            if (table == null || !table.IsPriced(itemId))
            {
                Warn("「" + TradeService.ItemName(itemId) + "」没有 EMC 价");
                return 0;
            }
            long price = table.Get(itemId);
            // A price of 0 or less gives byMoney 0 and is reported as not enough EMC.
            long byMoney = price > 0 ? EmcAccount.Balance / price : 0;
            if (byMoney <= 0)
            {
                Warn("EMC 不足：现有 " + EmcAccount.BalanceText);
                return 0;
            }
            // Sand is not limited by free inventory space.
            long byRoom = itemId == EmcPricing.SandItemId ? byMoney : FreeSpaceFor(itemId);
            long count = Math.Min(byMoney, byRoom);
            if (count <= 0)
            {
                Warn("背包已满，放不下「" + TradeService.ItemName(itemId) + "」");
                return 0;
            }
            // Clamped because Buy takes an int count while the money and room figures are longs.
            return count > int.MaxValue ? int.MaxValue : (int)count;
        }

        /// <summary>
        /// Sums the space left in partial stacks of this item plus a full stack for each empty
        /// grid. Example: stack 100, one grid holding 70 of it, two empty grids and one other item
        /// give 30 + 200 = 230. With no player or package the result is 0, which MaxAffordable
        /// reports as a full bag.
        /// </summary>
        static long FreeSpaceFor(int itemId)
        {
            Player player = GameMain.mainPlayer;
            if (player == null || player.package == null || player.package.grids == null)
            {
                return 0;
            }
            int stack = TradeService.StackSizeOf(itemId);
            long room = 0;
            StorageComponent.GRID[] grids = player.package.grids;
            for (int i = 0; i < grids.Length; i++)
            {
                if (grids[i].itemId == itemId)
                {
                    // Max keeps a grid holding more than one stack from subtracting room.
                    room += Math.Max(0, stack - grids[i].count);
                }
                else if (grids[i].count <= 0)
                {
                    room += stack;
                }
            }
            return room;
        }

        /// <summary>
        /// Computes the popup position in panel-local space, turns it into world space, then into
        /// UIGame-local space for the picker.
        /// </summary>
        void OnPickClick()
        {
            if (rootRt == null || UIRoot.instance == null)
            {
                return;
            }
            RectTransform parent = (RectTransform)UIRoot.instance.uiGame.transform;
            // Local coordinates are measured from the panel pivot at its left edge, vertical
            // middle. The right-hand spot is x = 620 + 10 = 630, 8 below centre; otherwise it is
            // 10 in from the left edge and 120 below centre, over the panel.
            Vector3 local = PickerFitsOnRight()
                ? new Vector3(PanelWidth + ColumnGap, -8f, 0f)
                : new Vector3(ColumnGap, -120f, 0f);
            ExchangePicker.Open(parent.InverseTransformPoint(rootRt.TransformPoint(local)), OnPicked);
        }

        /// <summary>
        /// 分类弹窗放右侧是否放得下（否则放在面板下方）。
        /// </summary>
        bool PickerFitsOnRight()
        {
            if (rootRt == null || UIRoot.instance == null)
            {
                return false;
            }
            // Any exception while converting to screen space falls back to the placement over the
            // panel.
            try
            {
                Vector3 rightEdge = UIRoot.WorldToScreenPoint(rootRt.TransformPoint(new Vector3(PanelWidth, 0f, 0f)));
                // Takes the screen x of the panel's right edge, adds the 660 picker width, and
                // compares the sum with Screen.width.
                return rightEdge.x + PickerWidth <= Screen.width;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Picker callback; a null proto leaves the current selection unchanged.
        /// </summary>
        void OnPicked(ItemProto proto)
        {
            if (proto == null)
            {
                return;
            }
            selectedItem = proto.ID;
            if (pickLabel != null)
            {
                pickLabel.text = proto.name;
            }
            if (selectedText != null)
            {
                // Reads the price table directly, with no null check here.
                long price = EmcPricing.Table.Get(proto.ID);
                selectedText.text = "单价 " + EmcUnit.Format(price) + " EMC";
                selectedText.color = SelColor;
            }
            RefreshBuyButton();
        }

        void OnSellSandClick()
        {
            DoTrade(TradeService.SellSand(), "沙土");
        }

        /// <summary>
        /// A null result means nothing happened and nothing is reported. A failed result warns only
        /// when it carries a message.
        /// </summary>
        void DoTrade(TradeResult? maybe, string tag)
        {
            if (maybe == null)
            {
                return;
            }
            TradeResult result = maybe.Value;
            if (!result.Ok)
            {
                if (!string.IsNullOrEmpty(result.Message))
                {
                    Warn(result.Message);
                }
                return;
            }
            // Success is logged at Info when the verbose trade log setting is on, otherwise at
            // Debug.
            string log = "[EMC] " + tag + "：" + result.Message
                + "（余额 " + EmcAccount.BalanceText + "，已解锁 " + EmcAccount.UnlockedCount + " 项）";
            if (Plugin.VerboseTradeLog != null && Plugin.VerboseTradeLog.Value)
            {
                Plugin.Log.LogInfo(log);
            }
            else
            {
                Plugin.Log.LogDebug(log);
            }
            if (!string.IsNullOrEmpty(result.Message))
            {
                UIRealtimeTip.Popup(result.Message, false, 0);
            }
            // Rows are rebuilt when an unlock changed the buyable list, or in sell mode because
            // each row's click handler holds a count that the trade has just changed.
            if (result.Unlocked || sellMode)
            {
                RebuildRows();
            }
            Refresh();
        }

        /// <summary>
        /// Only consecutive repeats are suppressed: warnings A, A, B, A log A, B, A. The popup is
        /// shown every time.
        /// </summary>
        static string lastWarning;

        /// <summary>
        /// 买卖失败的反馈：弹窗提示，并把原因写进日志（同一条不重复记录）。
        /// </summary>
        static void Warn(string message)
        {
            if (message != lastWarning)
            {
                lastWarning = message;
                Plugin.Log.LogWarning("[EMC] " + message);
            }
            UIRealtimeTip.Popup(message, false, 0);
        }

        /// <summary>
        /// Texts are rewritten only when the balance or sand count differs from the last value
        /// shown, so the strings are not rebuilt every frame.
        /// </summary>
        void RefreshLive()
        {
            Player player = GameMain.mainPlayer;
            if (player == null)
            {
                return;
            }
            if (balanceText != null && EmcAccount.Balance != lastBalanceShown)
            {
                lastBalanceShown = EmcAccount.Balance;
                balanceText.text = "余额：" + EmcAccount.BalanceText + " EMC";
            }
            if (sandText != null && player.sandCount != lastSandShown)
            {
                lastSandShown = player.sandCount;
                // "#,0" inserts the current culture's group separator, so 1234567 shows as
                // 1,234,567 under an English culture.
                sandText.text = "沙土：" + player.sandCount.ToString("#,0") + "（每 100 沙土 = 1 EMC）";
            }
            // Called every frame because edits to the count field do not trigger any other
            // refresh.
            RefreshBuyButton();
        }

        /// <summary>
        /// RefreshLive also updates the buy button, but RefreshRows can clear the selection
        /// afterwards, so the button is checked again after the rows.
        /// </summary>
        void Refresh()
        {
            if (root == null)
            {
                return;
            }
            RefreshLive();
            RefreshRows();
            RefreshBuyButton();
            if (hintText != null)
            {
                hintText.text = sellMode ? "点一下卖一组，Shift+点卖光这一类。" : "点一下买 1 个，Shift+点买一组。";
            }
        }

        /// <summary>
        /// 没选物品或数量无效时置灰购买按钮：点了也会提示，直接灰掉更清楚。
        /// </summary>
        void RefreshBuyButton()
        {
            if (buyButton == null)
            {
                return;
            }
            // The field text is parsed on each call; the button is enabled only for a selected
            // item, a positive count, and no item in hand.
            bool ok = selectedItem > 0;
            int count = 0;
            if (ok && !int.TryParse(countField.text, out count))
            {
                ok = false;
            }
            if (ok && count <= 0)
            {
                ok = false;
            }
            buyButton.interactable = ok && !lastHolding;
        }

        /// <summary>
        /// Sell mode keeps the package entries' order; buy mode returns the BuyableItems list as
        /// given.
        /// </summary>
        List<int> CurrentList()
        {
            List<int> list = new List<int>();
            if (sellMode)
            {
                List<TradeService.PackageEntry> entries = TradeService.PackageItems();
                for (int i = 0; i < entries.Count; i++)
                {
                    list.Add(entries[i].ItemId);
                }
            }
            else
            {
                list = TradeService.BuyableItems();
            }
            return list;
        }

        /// <summary>
        /// Integer division by 1000 picks the leading digit: GridIndex 2101 gives 2, a building,
        /// while 1101 gives 1, an item. Unknown ids count as items.
        /// </summary>
        static bool IsBuilding(int itemId)
        {
            ItemProto proto = LDB.items.Select(itemId);
            return proto != null && proto.GridIndex / 1000 == 2;
        }

        void RefreshRows()
        {
            if (columns[0] == null || columns[1] == null)
            {
                return;
            }
            // Until the table exists, both columns are cleared and show a waiting message instead
            // of rows.
            if (EmcPricing.Table == null)
            {
                SetColumnMessage(columns[0], "定价表生成中…");
                SetColumnMessage(columns[1], "定价表生成中…");
                return;
            }
            List<int> ids = CurrentList();
            // held stays null in buy mode, so HeldOf yields 0 for every row.
            Dictionary<int, int> held = null;
            if (sellMode)
            {
                held = new Dictionary<int, int>();
                List<TradeService.PackageEntry> entries = TradeService.PackageItems();
                for (int i = 0; i < entries.Count; i++)
                {
                    // If an id appears in more than one entry, the last entry's count is kept.
                    held[entries[i].ItemId] = entries[i].Count;
                }
            }
            List<int> items = new List<int>();
            List<int> buildings = new List<int>();
            // Splitting keeps the order of CurrentList within each column.
            for (int i = 0; i < ids.Count; i++)
            {
                if (IsBuilding(ids[i]))
                {
                    buildings.Add(ids[i]);
                }
                else
                {
                    items.Add(ids[i]);
                }
            }
            FillColumn(columns[0], items, held);
            FillColumn(columns[1], buildings, held);
            // Runs in both modes: a selection that is no longer purchasable is dropped and the
            // picker label reset.
            if (selectedItem > 0 && !TradeService.IsPurchasable(selectedItem))
            {
                selectedItem = 0;
                if (pickLabel != null)
                {
                    pickLabel.text = "选择物品 ▾";
                }
                if (selectedText != null)
                {
                    selectedText.text = "";
                }
            }
        }

        /// <summary>
        /// The existing rows are reused only when the new id list matches col.items element for
        /// element.
        /// </summary>
        void FillColumn(Column col, List<int> ids, Dictionary<int, int> held)
        {
            bool sameList = col.items.Count == ids.Count;
            if (sameList)
            {
                for (int i = 0; i < ids.Count; i++)
                {
                    if (col.items[i] != ids[i])
                    {
                        sameList = false;
                        break;
                    }
                }
            }
            // Reused rows are only restyled and keep their old click handlers. Callers that need
            // fresh handlers call RebuildRows, which empties col.items first so the lists no
            // longer match.
            if (sameList)
            {
                // 列表没变：复用已有行，只刷新样式。
                for (int i = 0; i < col.rows.Count && i < col.items.Count; i++)
                {
                    StyleRow(col.rows[i], col.items[i], HeldOf(held, col.items[i]));
                }
            }
            else
            {
                ClearColumn(col);
                for (int i = 0; i < ids.Count; i++)
                {
                    CreateRow(col, i, ids[i], HeldOf(held, ids[i]));
                }
                // Content height is rows × 30 with a minimum of 1. For example, 20 rows give 600
                // against the 356 viewport, so the column scrolls.
                col.content.sizeDelta = new Vector2(ColumnWidth, Mathf.Max(1f, ids.Count * RowHeight));
                col.content.anchoredPosition = Vector2.zero;
                if (col.scroll != null)
                {
                    // A normalized position of 1 is the top, so a rebuilt list starts scrolled up.
                    col.scroll.verticalNormalizedPosition = 1f;
                }
            }
            col.label.text = (col.buildings ? "建筑" : "物品") + "（" + ids.Count + "）";
            col.empty.gameObject.SetActive(ids.Count == 0);
            if (ids.Count == 0)
            {
                col.empty.text = EmptyText(col);
            }
        }

        /// <summary>
        /// Finds the Name and Price children that CreateRow made. Sell-mode rows always count as
        /// affordable; in buy mode unaffordable rows are dimmed.
        /// </summary>
        void StyleRow(GameObject row, int itemId, int held)
        {
            if (row == null)
            {
                return;
            }
            ItemProto proto = LDB.items.Select(itemId);
            long price = EmcPricing.Table.Get(itemId);
            bool affordable = sellMode || EmcAccount.CanAfford(price);
            bool isBuilding = IsBuilding(itemId);
            Text[] texts = row.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                Text txt = texts[i];
                if (txt == null)
                {
                    continue;
                }
                if (txt.name == "Name")
                {
                    // An id with no proto shows as a generic label with its number.
                    string name = proto == null ? ("物品 " + itemId) : proto.name;
                    if (sellMode && held > 0)
                    {
                        name += "  ×" + held;
                    }
                    txt.text = name;
                    txt.color = !affordable ? DimColor : (isBuilding ? UiFactory.TextColor : HintColor);
                }
                else if (txt.name == "Price")
                {
                    txt.text = EmcUnit.Format(price) + " EMC";
                    txt.color = affordable ? PriceColor : DimColor;
                }
            }
        }

        /// <summary>
        /// Returns 0 for a null dictionary or an id it does not contain.
        /// </summary>
        static int HeldOf(Dictionary<int, int> held, int itemId)
        {
            int value;
            return held != null && held.TryGetValue(itemId, out value) ? value : 0;
        }

        /// <summary>
        /// Sell mode explains why the package shows nothing. In buy mode, the text depends on
        /// whether everything is already unlocked.
        /// </summary>
        string EmptyText(Column col)
        {
            if (sellMode)
            {
                return col.buildings
                    ? "背包里没有可回收的建筑（未定价/禁止交易的不会列出）。"
                    : "背包里没有可回收的物品（未定价/禁止交易的不会列出）。";
            }
            if (TradeService.AllUnlocked)
            {
                return col.buildings ? "没有可购买的建筑。" : "没有可购买的物品。";
            }
            return col.buildings
                ? "还没解锁建筑。卖一个同类建筑就会解锁。"
                : "还没解锁物品。先在「我的物品」里卖点东西。";
        }

        /// <summary>
        /// Clearing first empties col.items, so FillColumn sees a changed list and recreates rows
        /// with fresh click handlers. An empty new list still matches, but then there are no rows
        /// to style.
        /// </summary>
        void RebuildRows()
        {
            for (int i = 0; i < columns.Length; i++)
            {
                if (columns[i] != null)
                {
                    ClearColumn(columns[i]);
                }
            }
            RefreshRows();
        }

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, but the bookkeeping lists are
        /// emptied immediately.
        /// </summary>
        void ClearColumn(Column col)
        {
            for (int i = 0; i < col.rows.Count; i++)
            {
                if (col.rows[i] != null)
                {
                    Destroy(col.rows[i]);
                }
            }
            col.rows.Clear();
            col.items.Clear();
            col.buttons.Clear();
        }

        void SetColumnMessage(Column col, string message)
        {
            ClearColumn(col);
            col.label.text = (col.buildings ? "建筑" : "物品") + "（0）";
            col.empty.text = message;
            col.empty.gameObject.SetActive(true);
        }

        /// <summary>
        /// Rows stack downward from the top-left of the content: index 3 sits at y = -90. The
        /// lambda captures itemId and held as they are now.
        /// </summary>
        void CreateRow(Column col, int index, int itemId, int held)
        {
            float y = -index * RowHeight;
            Text txt = UiFactory.MakeButton("Row" + index, col.content, 0f, y, ColumnWidth, 28f, "",
                () => OnRowClick(itemId, held));
            txt.fontSize = 12;
            txt.alignment = TextAnchor.MiddleLeft;
            // MakeButton returns the label Text, whose parent is the row button itself.
            RectTransform row = (RectTransform)txt.transform.parent;
            col.rows.Add(row.gameObject);
            col.items.Add(itemId);
            Button btn = row.GetComponent<Button>();
            if (btn != null)
            {
                btn.targetGraphic.color = RowColor;
                // New rows take on the current holding state, because SetInteractable only runs
                // when that state flips.
                btn.interactable = !lastHolding;
                col.buttons.Add(btn);
            }
            ItemProto proto = LDB.items.Select(itemId);
            if (proto != null && proto.iconSprite != null)
            {
                UiFactory.MakeImage("Icon", row, 2f, -3f, 24f, 24f, Color.white, proto.iconSprite);
            }
            // Name starts at x = 30, right after the 24-wide icon; Price spans 198 to 286, inside
            // the 291 row.
            UiFactory.MakeText("Name", row, RowHeight, 0f, 166f, 28f, 12, TextAnchor.MiddleLeft);
            Text price = UiFactory.MakeText("Price", row, 198f, 0f, 88f, 28f, 11, TextAnchor.MiddleRight);
            price.color = PriceColor;
            StyleRow(row.gameObject, itemId, held);
        }

        void Build()
        {
            // Marked built before the work so a failure is not retried within the same Open; the
            // catch clears it again.
            built = true;
            try
            {
                UIGame ui = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                if (ui == null)
                {
                    Plugin.Log.LogWarning("[EasyExchange] UIGame 尚未创建，无法构建 EMC 面板");
                    return;
                }
                UiFactory.EnsureFont();
                // 挂到 UIGame 下，与原版窗口同一层级。
                GameObject body = new GameObject("DSPEasyExchangePanelBody", typeof(RectTransform), typeof(Image));
                rootRt = (RectTransform)body.transform;
                rootRt.SetParent(ui.transform, false);
                // Anchored and pivoted at UIGame's left-middle, 8 in from the left edge.
                rootRt.anchorMin = rootRt.anchorMax = new Vector2(0f, 0.5f);
                rootRt.pivot = new Vector2(0f, 0.5f);
                rootRt.anchoredPosition = new Vector2(8f, 0f);
                rootRt.sizeDelta = new Vector2(PanelWidth, PanelHeight);
                root = body;
                uiCam = UiFactory.CanvasCamera(rootRt);
                Image rootImg = body.GetComponent<Image>();
                rootImg.color = UiFactory.PanelColor;
                rootImg.sprite = null;
                rootImg.raycastTarget = true;
                // The title bar is 620 − 92 = 528 wide, leaving room for the close button at x 536
                // to 606.
                headerRt = UiFactory.Place(UiFactory.NewRect("TitleBar", root.transform, PanelWidth - 92f, HeaderHeight),
                    0f, 0f, PanelWidth - 92f, HeaderHeight);
                Image headerImg = headerRt.gameObject.AddComponent<Image>();
                headerImg.color = HeaderColor;
                headerImg.raycastTarget = true;
                // The drag component on the title bar is given the whole panel as its target.
                UiDrag drag = headerRt.gameObject.AddComponent<UiDrag>();
                drag.target = rootRt;
                Text title = UiFactory.MakeText("Title", headerRt, 12f, -2f, 220f, RowHeight, 17, TextAnchor.MiddleLeft);
                title.text = "EMC 兑换";
                Text dragHint = UiFactory.MakeText("DragHint", headerRt, 118f, -2f, 260f, RowHeight, 11, TextAnchor.MiddleLeft);
                dragHint.text = "按住标题栏可拖动";
                dragHint.color = HintColor;
                Text close = UiFactory.MakeButton("Close", root.transform, PanelWidth - 84f, -4f, 70f, 26f, "关闭", Close);
                blockable.Add(close.GetComponentInParent<Button>());

                balanceText = UiFactory.MakeText("Balance", root.transform, SidePad, -42f, 320f, 24f, 14, TextAnchor.MiddleLeft);
                balanceText.text = "余额：0 EMC";
                sandText = UiFactory.MakeText("Sand", root.transform, SidePad, -74f, 470f, 24f, 12, TextAnchor.MiddleLeft);
                sandText.color = HintColor;
                Text sellSand = UiFactory.MakeButton("SellSand", root.transform, PanelWidth - 124f, -74f, 110f, 26f, "卖出沙土", OnSellSandClick);
                blockable.Add(sellSand.GetComponentInParent<Button>());

                Text pick = UiFactory.MakeButton("Pick", root.transform, SidePad, -106f, 150f, RowHeight, "选择物品 ▾", OnPickClick);
                blockable.Add(pick.GetComponentInParent<Button>());
                pickLabel = pick;
                pick.fontSize = 13;
                selectedText = UiFactory.MakeText("Selected", root.transform, 172f, -106f, 210f, RowHeight, 12, TextAnchor.MiddleLeft);
                selectedText.color = HintColor;
                // The count field is not in blockable, so it stays editable while an item is held.
                countField = UiFactory.MakeInputField("Count", root.transform, 390f, -106f, 80f, RowHeight, "个数", 13);
                Text buy = UiFactory.MakeButton("Buy", root.transform, 480f, -106f, 126f, RowHeight, "购买", OnBuyClick);
                buyButton = buy.GetComponentInParent<Button>();
                blockable.Add(buyButton);

                Text quickBuy1 = UiFactory.MakeButton("BuyOne", root.transform, SidePad, -140f, 62f, 26f, "买×1", () => OnQuickBuy(0));
                quickBuy1.fontSize = 12;
                blockable.Add(quickBuy1.GetComponentInParent<Button>());
                Text quickBuyStack = UiFactory.MakeButton("BuyStack", root.transform, 84f, -140f, 74f, 26f, "买×一组", () => OnQuickBuy(1));
                quickBuyStack.fontSize = 12;
                blockable.Add(quickBuyStack.GetComponentInParent<Button>());
                Text quickBuyMax = UiFactory.MakeButton("BuyMax", root.transform, 166f, -140f, 78f, 26f, "买×MAX", () => OnQuickBuy(2));
                quickBuyMax.fontSize = 12;
                blockable.Add(quickBuyMax.GetComponentInParent<Button>());
                Text quickHint = UiFactory.MakeText("QuickHint", root.transform, 254f, -140f, 352f, 26f, 11, TextAnchor.MiddleLeft);
                quickHint.text = "快捷买入：按当前单价，MAX 受余额与背包空位限制";
                quickHint.color = HintColor;
                modeLabel = UiFactory.MakeButton("Mode", root.transform, SidePad, -172f, 122f, 24f, "列表：可购买", OnToggleMode);
                blockable.Add(modeLabel.GetComponentInParent<Button>());
                modeLabel.fontSize = 12;
                hintText = UiFactory.MakeText("Hint", root.transform, 146f, -172f, 460f, 24f, 11, TextAnchor.MiddleLeft);
                hintText.color = HintColor;

                columns[0] = BuildColumn(0, "物品", false);
                columns[1] = BuildColumn(1, "建筑", true);

                // The built panel starts hidden; Open makes it visible after refreshing.
                root.SetActive(false);
                Plugin.Log.LogInfo("[EasyExchange] EMC 面板已创建（font=" + (UiFactory.DefaultFont != null) + "）");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[EasyExchange] 构建 EMC 面板失败：" + ex);
                built = false;
                if (root != null)
                {
                    Object.Destroy(root);
                }
                root = null;
                columns[0] = null;
                columns[1] = null;
            }
        }

        /// <summary>
        /// Column x is 14 + index × 301, so the columns start at 14 and 315.
        /// </summary>
        Column BuildColumn(int index, string label, bool buildings)
        {
            float x = SidePad + index * (ColumnWidth + ColumnGap);
            Column col = new Column();
            col.buildings = buildings;
            col.label = UiFactory.MakeText("ColLabel" + index, root.transform, x, -ColumnLabelTop, ColumnWidth,
                ColumnLabelHeight, 12, TextAnchor.MiddleLeft);
            col.label.text = label;
            col.viewport = UiFactory.Place(UiFactory.NewRect("Viewport" + index, root.transform, ColumnWidth, ViewHeight),
                x, -ViewTop, ColumnWidth, ViewHeight);
            Image bg = col.viewport.gameObject.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.18f);
            bg.raycastTarget = true;
            // RectMask2D clips rows to the viewport, so rows scrolled out of view are hidden.
            col.viewport.gameObject.AddComponent<RectMask2D>();
            col.content = UiFactory.NewRect("Content" + index, col.viewport, ColumnWidth, 1f);
            // Content is anchored and pivoted top-left so rows placed at negative y grow downward
            // from the top.
            col.content.anchorMin = col.content.anchorMax = new Vector2(0f, 1f);
            col.content.pivot = new Vector2(0f, 1f);
            col.content.anchoredPosition = Vector2.zero;
            col.content.sizeDelta = new Vector2(ColumnWidth, 1f);
            col.scroll = col.viewport.gameObject.AddComponent<ScrollRect>();
            col.scroll.content = col.content;
            col.scroll.viewport = col.viewport;
            col.scroll.horizontal = false;
            col.scroll.vertical = true;
            col.scroll.movementType = ScrollRect.MovementType.Clamped;
            // Wheel scrolling is scaled by the row height, so each unit of scroll delta moves by
            // 30.
            col.scroll.scrollSensitivity = RowHeight;
            // The empty-list message sits inside the viewport and stays hidden until a column has
            // no rows.
            col.empty = UiFactory.MakeText("Empty" + index, col.viewport, 8f, -8f, ColumnWidth - 16f, 90f, 11, TextAnchor.UpperLeft);
            col.empty.color = HintColor;
            col.empty.gameObject.SetActive(false);
            return col;
        }
    }
}
