/*
 * Checks the plugin's startup: the config file it writes with default settings, a persisted EMC
 * account and its Harmony patches. It then starts a second Plugin component on an edited config
 * and expects the new hotkey to be read and the price scale to stay at 1 when the file says -2.
 * StartBackup captures the static settings before that second start and puts them back afterwards.
 */
using System.IO;
using DSPEasyExchange.Pricing;
using DSPEasyExchange.Trade;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DSPEasyExchange.Tests
{
    [Collection("game")]
    public class PluginTests
    {
        [Fact]
        public void LoadsBindsItsSettingsAndTakesAnEditedCfgAtTheNextStart()
        {
            TestGame.Fresh();
            string cfg = Path.Combine(TestGame.Folder, "BepInEx", "config", "DSPEasy.Exchange.cfg");
            string text = File.ReadAllText(cfg);
            Assert.Contains("面板热键 = K", text);
            Assert.Contains("基价倍率 = 1", text);
            Assert.Contains("交易日志 = false", text);
            Assert.True(EmcAccount.Persisted);
            Assert.True(Harmony.HasAnyPatches(Plugin.PluginGuid));

            // Made before the edit, so it captures the settings from the first start.
            StartBackup backup = new StartBackup();
            File.WriteAllText(cfg, text.Replace("面板热键 = K", "面板热键 = J").Replace("基价倍率 = 1", "基价倍率 = -2"));
            // A second start of the plugin reads the edited file, as the next game start would.
            var restart = new GameObject("restart");
            try
            {
                restart.AddComponent<Plugin>();
                Assert.Equal(KeyCode.J, Plugin.PanelHotkey.Value.MainKey);
                Assert.Equal(1f, EmcPricing.PriceScale);
            }
            finally
            {
                Object.Destroy(restart);
                File.WriteAllText(cfg, text);
                backup.Restore();
            }
        }

        /// <summary>Puts back what the second start replaced: the settings, and one set of patches.</summary>
        sealed class StartBackup
        {
            readonly BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> hotkey = Plugin.PanelHotkey;
            readonly float scale = EmcPricing.PriceScale;

            public void Restore()
            {
                Plugin.PanelHotkey = hotkey;
                EmcPricing.PriceScale = scale;
                var harmony = new Harmony(Plugin.PluginGuid);
                // The second start patched again, so all patches are removed and applied once more
                // to leave exactly one set.
                harmony.UnpatchAll(Plugin.PluginGuid);
                harmony.PatchAll(typeof(Plugin).Assembly);
                // Runs a frame so the pending Destroy of the restart object takes effect.
                EngineLoop.Frame();
            }
        }
    }
}
