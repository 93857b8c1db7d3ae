/*
 * Reuses the game's item picker as a purchase chooser that shows only buyable items. Open stores
 * the buyable ids in Pending and then pops the picker. A Harmony prefix on Popup moves Pending
 * into Allowed and clears Pending, so only a popup started by Open gets a filter; any other popup
 * resets Allowed to null. While Allowed is set, a postfix on RefreshIcons blanks icons outside the
 * whitelist for the current tab and fills empty slots with whitelisted items that are missing. If
 * it changed anything, it uploads the index array to the picker's compute buffer.
 */
using System;
using System.Collections.Generic;
using DSPEasyExchange.Trade;
using HarmonyLib;
using UnityEngine;

namespace DSPEasyExchange.UI
{
    /// <summary>[MOD] 兑换物品选择器：弹出游戏的物品选择器，只显示可购买的物品。
    /// Open 先备好待用白名单；Popup 的前缀把它设为激活态，RefreshIcons 的后缀按它过滤图标。</summary>
    public static class ExchangePicker
    {
        internal static HashSet<int> Pending;
        internal static HashSet<int> Allowed;

        public static void Open(Vector2 position, Action<ItemProto> onPick)
        {
            // Pending must be filled before Popup is called, because the Popup prefix consumes it
            // as the call begins.
            Pending = new HashSet<int>(TradeService.BuyableItems());
            UIItemPicker.showAll = false;
            UIItemPicker.Popup(position, proto =>
            {
                if (onPick != null) onPick(proto);
            });
        }
    }

    /// <summary>[MOD] 每次 Popup 时把待用白名单设为激活态并清掉待用集；没经 Open 的弹出会让激活态变成 null。</summary>
    [HarmonyPatch(typeof(UIItemPicker), nameof(UIItemPicker.Popup))]
    internal static class Patch_ExchangePickerPopup
    {
        private static void Prefix()
        {
            // The whitelist applies to exactly one popup; a later popup not started by Open finds
            // Pending null.
            ExchangePicker.Allowed = ExchangePicker.Pending;
            ExchangePicker.Pending = null;
        }
    }

    /// <summary>[MOD] 图标过滤：激活态白名单存在时，① 清掉不在白名单（按当前分类）里的图标；
    /// ② 把白名单里缺的物品补进空格子。</summary>
    [HarmonyPatch(typeof(UIItemPicker), nameof(UIItemPicker.RefreshIcons))]
    internal static class Patch_ExchangePickerFilter
    {
        /// <summary>
        /// Private picker fields are accessed by name through Harmony field references.
        /// </summary>
        private static readonly AccessTools.FieldRef<UIItemPicker, ItemProto[]> ProtoArrayRef =
            AccessTools.FieldRefAccess<UIItemPicker, ItemProto[]>("protoArray");
        private static readonly AccessTools.FieldRef<UIItemPicker, uint[]> IndexArrayRef =
            AccessTools.FieldRefAccess<UIItemPicker, uint[]>("indexArray");
        private static readonly AccessTools.FieldRef<UIItemPicker, ComputeBuffer> IndexBufferRef =
            AccessTools.FieldRefAccess<UIItemPicker, ComputeBuffer>("indexBuffer");
        private static readonly AccessTools.FieldRef<UIItemPicker, int> CurrentTypeRef =
            AccessTools.FieldRefAccess<UIItemPicker, int>("currentType");

        private static void Postfix(UIItemPicker __instance)
        {
            var allowed = ExchangePicker.Allowed;
            if (allowed == null) return;
            try
            {
                var proto = ProtoArrayRef(__instance);
                var index = IndexArrayRef(__instance);
                if (proto == null || index == null) return;
                // The tab falls back to 1 when the field cannot be read or holds a value other
                // than 1 or 2.
                int type = 1;
                try { type = CurrentTypeRef(__instance); } catch { type = 1; }
                if (type != 1 && type != 2) type = 1;
                // 只放行同分类的白名单物品（GridIndex 的千位即分类）；分类不是 1/2 的物品归到分类 1。
                var eligible = new HashSet<int>();
                foreach (int id in allowed)
                    if (id > 0)
                    {
                        var p = LDB.items.Select(id);
                        if (p != null)
                        {
                            // For example, a GridIndex of 2105 gives category 2, so the item is
                            // shown only on tab 2.
                            int category = p.GridIndex / 1000;
                            if (category == type || (category != 1 && category != 2 && type == 1)) eligible.Add(id);
                        }
                    }
                bool dirty = false;
                var kept = new HashSet<int>(); // 清掉之后该集合只剩白名单内的物品
                for (int i = 0; i < proto.Length && i < index.Length; i++)
                {
                    var p = proto[i];
                    if (p == null) continue;
                    if (eligible.Contains(p.ID)) { kept.Add(p.ID); continue; }
                    // A slot is blanked by clearing both its proto and its icon index.
                    proto[i] = null;
                    index[i] = 0u;
                    dirty = true;
                }
                // 兜底：游戏自己的过滤没放进来的白名单物品，按图标放进空格子。
                var icons = GameMain.iconSet != null ? GameMain.iconSet.itemIconIndex : null;
                if (icons != null)
                    foreach (int id in eligible)
                    {
                        // The id must fall inside the icon table, and items already shown are
                        // skipped.
                        if (id <= 0 || id >= icons.Length || kept.Contains(id)) continue;
                        uint iv = icons[id];
                        if (iv == 0) continue; // 无图标的补不出来
                        int slot = -1;
                        for (int i = 0; i < proto.Length && i < index.Length; i++)
                        {
                            // A slot counts as free only when both its proto and its index are
                            // empty.
                            if (proto[i] != null || index[i] != 0u) continue;
                            slot = i;
                            break;
                        }
                        // Once no free slot remains, the remaining whitelisted items are not
                        // added.
                        if (slot < 0) break; // 没空格子了
                        var p = LDB.items.Select(id);
                        if (p == null) continue;
                        proto[slot] = p;
                        index[slot] = iv;
                        kept.Add(id);
                        dirty = true;
                    }
                // The compute buffer is re-uploaded only when some slot actually changed.
                if (!dirty) return;
                var ib = IndexBufferRef(__instance);
                if (ib != null) ib.SetData(index);
            }
            catch (Exception e)
            {
                // A failure is logged here instead of being thrown back into the game's refresh.
                Plugin.Log.LogWarning("[EasyExchange] 过滤物品选择器失败：" + e.Message);
            }
        }
    }
}
