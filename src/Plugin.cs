/*
 * Entry point of a BepInEx plugin. Awake binds the config entries, copies the price scale and log
 * sinks into the static pricing and save classes, initialises the account and applies Harmony
 * patches. Update then checks each frame for the panel hotkey.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DSPEasyExchange.Pricing;
using DSPEasyExchange.Trade;
using DSPEasyExchange.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DSPEasyExchange
{
    /// <summary>
    /// The same GUID constant is also used as the Harmony instance id in Awake.
    /// </summary>
    [BepInPlugin(PluginGuid, "DSPEasy.Exchange", "0.5.3")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "DSPEasy.Exchange";
        internal static ManualLogSource Log;
        internal static ConfigEntry<KeyboardShortcut> PanelHotkey;
        internal static ConfigEntry<float> PriceScale;
        internal static ConfigEntry<bool> VerboseTradeLog;

        void Awake()
        {
            Log = Logger;
            Log.LogInfo("[EasyExchange] 框架程序集：" + typeof(DSPEasy.Framework.Save.ModSave).Assembly.Location);
            // O 被原版蓝图库占用（VFInput._openBlueprintLibrary），默认改 K，可在 .cfg 里随便换。
            PanelHotkey = Config.Bind("界面", "面板热键", new KeyboardShortcut(KeyCode.K),
                "开关 EMC 兑换面板。默认 K：O 已被原版蓝图库占用（VFInput._openBlueprintLibrary）。");
            PriceScale = Config.Bind("定价", "基价倍率", 1f,
                "所有内置基价乘以这个系数，用来整体抬高/压低物价（0.5 = 全部便宜一半）。" +
                "CSV 里手填的固定价、以及沙土/水的口径不受影响。改完重启游戏生效。");
            // A zero or negative setting falls back to 1 (for example, -2 becomes 1). The value is
            // copied only once here, so editing it later needs a restart.
            EmcPricing.PriceScale = PriceScale.Value > 0 ? PriceScale.Value : 1f;
            VerboseTradeLog = Config.Bind("界面", "交易日志", false,
                "把每次买卖成功也写进 BepInEx 日志（Info 级）。默认只写调试日志，避免刷屏。");
            // These sinks are assigned before EmcAccount.Init and PatchAll run, so any logging
            // those calls do reaches this plugin's logger.
            EmcPricing.LogInfo = m => Logger.LogInfo(m);
            EmcPricing.LogWarn = m => Logger.LogWarning(m);
            // 框架 ModSave 的静态日志端也接到本插件的日志上。
            DSPEasy.Framework.Save.ModSave.LogInfo = m => Logger.LogInfo(m);
            DSPEasy.Framework.Save.ModSave.LogWarn = m => Logger.LogWarning(m);
            EmcAccount.Init();
            // A patching exception is logged instead of thrown, so Awake still completes.
            try { new Harmony(PluginGuid).PatchAll(); }
            catch (Exception e) { Logger.LogError("[EasyExchange] Harmony 补丁失败：" + e); }
        }

        void Update()
        {
            EmcPricing.EnsureBuilt();
            if (PanelHotkey != null && PanelHotkey.Value.IsDown() && !IsTyping())
            {
                // If Ensure returns null, the key press is simply ignored.
                var p = ExchangePanel.Ensure();
                if (p != null) p.Toggle();
            }
        }

        // 正在编辑输入框（例如改玩法价）时别让 K 把界面关掉。
        static bool IsTyping()
        {
            var es = EventSystem.current;
            // With no event system or nothing selected, the user counts as not typing.
            if (es == null || es.currentSelectedGameObject == null) return false;
            var f = es.currentSelectedGameObject.GetComponent<InputField>();
            // Only a focused InputField blocks the hotkey; other selected controls do not.
            return f != null && f.isFocused;
        }
    }
}
