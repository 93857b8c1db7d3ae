/*
 * Checks that EmcAccount's balance and unlocked ids are written to a sidecar file beside each game
 * save and restored on load. Credit starts a new game with a known account; each test saves, then
 * changes the world or the file, loads, and checks the account. A missing sidecar loads as an
 * empty account, and a corrupt one is cleared with a warning. SetUnlockedCount patches the binary
 * sidecar in place to make that corruption.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DSPEasy.Framework.Save;
using DSPEasyExchange.Trade;
using Xunit;

namespace DSPEasyExchange.Tests
{
    // Job 11: the account rides in the sidecar beside the game's save (ModSave, registered by Plugin.Awake).
    [Collection("game")]
    public class SaveTests
    {
        static string Sidecar(string save) => GameSave.saveFolder + save + ".dsv.modsave";

        static void Credit()
        {
            TestGame.Fresh();
            EmcAccount.Add(12345);
            // Unlocked in the order 2001 then 1101, while the snapshot after load comes back as
            // 1101, 2001.
            EmcAccount.Unlock(2001);
            EmcAccount.Unlock(1101);
        }

        [Fact]
        public void AccountSurvivesSaveNewGameLoad()
        {
            Credit();
            Assert.True(GameSave.SaveCurrentGame("T1"));
            Assert.True(File.Exists(Sidecar("T1")));
            // A new game zeroes the account, so the values after load can only come from the save.
            DSPGame.StartGame();
            Assert.Equal(0L, EmcAccount.Balance);
            Assert.Equal(0, EmcAccount.UnlockedCount);
            Assert.True(GameSave.LoadCurrentGame("T1"));
            Assert.Equal(12345L, EmcAccount.Balance);
            Assert.Equal(new List<int> { 1101, 2001 }, EmcAccount.SnapshotUnlocked());
        }

        [Fact]
        public void SaveWithoutSidecarLoadsAsZero()
        {
            Credit();
            Assert.True(GameSave.SaveCurrentGame("T2"));
            // Only the sidecar is removed; the game save itself still loads.
            File.Delete(Sidecar("T2"));
            Assert.True(GameSave.LoadCurrentGame("T2"));
            Assert.Equal(0L, EmcAccount.Balance);
            Assert.Equal(0, EmcAccount.UnlockedCount);
        }

        [Fact]
        public void CorruptCountClearsWithWarning()
        {
            Credit();
            Assert.True(GameSave.SaveCurrentGame("T3"));
            // A count of 99999 unlocked ids is rejected on load: the load still succeeds, but the
            // whole account, balance included, is cleared.
            SetUnlockedCount(Sidecar("T3"), 99999);
            var warnings = new List<string>();
            Action<string> wired = ModSave.LogWarn;
            ModSave.LogWarn = warnings.Add;
            try
            {
                Assert.True(GameSave.LoadCurrentGame("T3"));
            }
            finally
            {
                ModSave.LogWarn = wired;
            }
            Assert.Equal(0L, EmcAccount.Balance);
            Assert.Equal(0, EmcAccount.UnlockedCount);
            Assert.Contains(warnings, w => w.Contains("EMC1"));
        }

        [Fact]
        public void RegisterRefusesNullEmptyAndDuplicate()
        {
            TestGame.Fresh();
            Assert.True(EmcAccount.Persisted);
            Assert.Throws<ArgumentNullException>(() => ModSave.Register("X", null));
            Assert.Throws<ArgumentException>(() => ModSave.Register("", new EmcAccountChunk()));
            // Persisted shows the account's namespace is already registered, so registering it a
            // second time throws.
            Assert.Throws<InvalidOperationException>(() => ModSave.Register(EmcAccount.SaveNamespace, new EmcAccountChunk()));
        }

        // Walks the sidecar as ModSave documents it (magic, format, chunk count; then per chunk
        // ns, id, version, Count, length, payload) and overwrites EMC1's unlocked count, which
        // follows the int64 balance.
        static void SetUnlockedCount(string path, int count)
        {
            byte[] data = File.ReadAllBytes(path);
            var r = new BinaryReader(new MemoryStream(data));
            r.ReadBytes(8);
            int chunks = r.ReadInt32();
            for (int i = 0; i < chunks; i++)
            {
                r.ReadString();
                string id = r.ReadString();
                // Skips the version and Count fields, eight bytes together.
                r.ReadBytes(8);
                int length = r.ReadInt32();
                long payload = r.BaseStream.Position;
                if (id == "EMC1")
                {
                    // The count sits after the 8-byte balance, so it is written at payload + 8.
                    BitConverter.GetBytes(count).CopyTo(data, payload + 8);
                    File.WriteAllBytes(path, data);
                    return;
                }
                // Jumps over this chunk's payload to the next chunk's header.
                r.BaseStream.Position = payload + length;
            }
            Assert.Fail("旁车文件里没有 EMC1");
        }
    }
}
