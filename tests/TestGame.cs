using System;
using System.IO;
using DSPEasyExchange.Host;
using DSPEasyExchange.UI;
using Xunit;

namespace DSPEasyExchange.Tests
{
    /// <summary>The game's state is static, so every test runs in this one collection, one at a time.</summary>
    [CollectionDefinition("game")]
    public class GameCollection { }

    /// <summary>One host per test run: the plugin is loaded once, as in the game.</summary>
    public static class TestGame
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "emc-tests-" + Guid.NewGuid().ToString("N"));
        static Session session;

        public static Session Session => session ??= new Session(Folder);

        /// <summary>A new game with the panel closed and the sandbox tools off.</summary>
        public static void Fresh()
        {
            Session.Run("new");
            GameMain.sandboxToolsEnabled = false;
            if (ExchangePanel.Instance != null) ExchangePanel.Instance.Close();
        }

        /// <summary>Runs the lines in order and returns all they printed.</summary>
        public static string Run(params string[] lines)
        {
            string all = "";
            foreach (string line in lines) all += Session.Run(line);
            return all;
        }
    }
}
