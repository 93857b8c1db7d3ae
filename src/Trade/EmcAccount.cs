/*
 * Keeps the player's EMC balance in milli units and the set of item ids unlocked for purchase, as
 * static state shared by every caller. Init registers a save chunk once. On save the chunk writes
 * the balance and the sorted id list; on load it reads them back and passes them to Restore, which
 * clamps a negative balance to zero and drops non-positive ids. The chunk's Clear maps to Reset.
 * Add ignores non-positive credits, and TrySpend deducts only when CanAfford agrees, so neither
 * call can move the balance the wrong way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DSPEasyExchange.Pricing;
using DSPEasy.Framework.Save;

namespace DSPEasyExchange.Trade
{
    /// <summary>
    /// 玩家的 EMC 账户。余额是 milli 整数（1000 = 1 EMC），进存档。
    ///
    /// 用法：玩家把某种物品卖进面板，该物品才从"未知"变成"已解锁"，之后才能购买。
    /// 已解锁集合和余额一样带进存档。
    /// </summary>
    public static class EmcAccount
    {
        /// <summary>旁车块的命名空间。详见 <see cref="EmcAccountChunk"/>。</summary>
        public const string SaveNamespace = "DSPEasyExchange";

        private static long balance;
        private static readonly HashSet<int> unlocked = new HashSet<int>();
        private static bool registered;

        /// <summary>是否已把旁车块成功注册进 DSPEasy 的统一存档管线。</summary>
        public static bool Persisted { get; private set; }

        /// <summary>向 DSPEasy 的统一存档管线注册旁车块；防重入。</summary>
        public static void Init()
        {
            // registered is set before the try, so a failed registration is not retried by later
            // Init calls and Persisted stays false for the session.
            if (registered) return;
            registered = true;
            try
            {
                ModSave.Register(SaveNamespace, new EmcAccountChunk());
                Persisted = true;
            }
            catch (Exception e)
            {
                // After a failed registration the account still works in memory; it just is not
                // written to the save.
                ModSave.LogWarn("[EMC] 注册旁车块 EMC1 失败，本局账户不会落盘：" + e.Message);
            }
        }

        /// <summary>当前余额（milli）。</summary>
        public static long Balance => balance;

        /// <summary>当前余额的展示文本。</summary>
        public static string BalanceText => EmcUnit.Format(balance);

        /// <summary>已解锁多少种物品。</summary>
        public static int UnlockedCount => unlocked.Count;

        /// <summary>
        /// 已解锁物品的快照（升序）。旁车块写档时调这个——账户只把集合藏在内部，
        /// 不开放迭代器，免得外面拿到结构改出不一致的存档。
        /// </summary>
        public static List<int> SnapshotUnlocked()
        {
            // Copying then sorting gives ascending ids. The chunk writes them in this order, and
            // TradeService.BuyableItems lists them in this order.
            var ids = new List<int>(unlocked);
            ids.Sort();
            return ids;
        }

        /// <summary>物品是否已解锁（可购买）。</summary>
        public static bool IsUnlocked(int itemId) => itemId > 0 && unlocked.Contains(itemId);

        /// <summary>解锁一种物品。首次解锁返回 true。</summary>
        public static bool Unlock(int itemId)
        {
            if (itemId <= 0) return false;
            // HashSet.Add returns false for an id already present, so only the first unlock
            // returns true; sellers report that as TradeResult.Unlocked.
            return unlocked.Add(itemId);
        }

        /// <summary>加 EMC（卖物品时调；milli）。</summary>
        public static void Add(long milli)
        {
            if (milli <= 0) return;
            balance += milli;
        }

        /// <summary>能不能扣指定数量的 EMC。</summary>
        public static bool CanAfford(long milli) => milli >= 0 && balance >= milli;

        /// <summary>扣 EMC（买物品时调）。余额不够就不扣、返回 false。</summary>
        public static bool TrySpend(long milli)
        {
            // CanAfford rejects negative amounts, so TrySpend can never raise the balance. With a
            // balance of 500 and a spend of 600 it returns false and leaves 500.
            if (!CanAfford(milli)) return false;
            balance -= milli;
            return true;
        }

        /// <summary>
        /// 只从存档读回来调。余额和解锁集合原样接回来。
        /// 负余额/非法 id 钳掉：防脏档把账户带成透支或把无效 id 塞进可购集合。
        /// </summary>
        internal static void Restore(long milli, List<int> itemIds)
        {
            // A stored value of -250 restores as 0.
            balance = milli > 0 ? milli : 0;
            // The set is cleared before refilling so ids from an earlier session never survive a
            // load, and a null list leaves the set empty.
            unlocked.Clear();
            if (itemIds == null) return;
            for (int i = 0; i < itemIds.Count; i++)
            {
                int id = itemIds[i];
                if (id > 0) unlocked.Add(id);
            }
        }

        /// <summary>清空账户，免得把上一局的账户带过去（静态类跨存档留着）。</summary>
        public static void Reset()
        {
            unlocked.Clear();
            balance = 0;
        }
    }

    /// <summary>
    /// EMC 账户的**旁车块**（id "EMC1"）：余额和已解锁物品进存档。
    ///
    /// ## 载荷结构（v1）
    ///   int64  EMC 余额（milli）
    ///   int32  已解锁物品条数
    ///   int32[已解锁物品条数]  已解锁物品 ID 列表，升序
    /// </summary>
    internal sealed class EmcAccountChunk : IModSaveChunk
    {
        /// <summary>块 id。</summary>
        public const string ChunkId = "EMC1";

        /// <summary>
        /// Read rejects any stored count above this value. TradeService also uses it as the upper
        /// bound of its id scan in sandbox mode.
        /// </summary>
        internal const int MaxUnlocked = 12000;

        public string Id => ChunkId;
        public int Version => 1;

        /// <summary>
        /// One entry for the balance plus one per unlocked id.
        /// </summary>
        public int Count => 1 + EmcAccount.UnlockedCount;

        public void Write(BinaryWriter writer)
        {
            // Field order must match Read exactly: int64 balance, int32 count, then that many
            // int32 ids.
            writer.Write(EmcAccount.Balance);
            List<int> ids = EmcAccount.SnapshotUnlocked();
            writer.Write(ids.Count);
            for (int i = 0; i < ids.Count; i++) writer.Write(ids[i]);
        }

        public void Read(BinaryReader reader, int version)
        {
            long balance = reader.ReadInt64();
            // An out-of-range count throws before the list is allocated, so a corrupt count cannot
            // trigger a huge allocation.
            int count = reader.ReadInt32();
            if (count < 0 || count > MaxUnlocked)
                throw new InvalidDataException("EMC1 解锁条目数非法：" + count);
            var ids = new List<int>(count);
            for (int i = 0; i < count; i++)
            {
                // Every id is read even when it is then discarded, which keeps the reader
                // positioned correctly for the next entry.
                int id = reader.ReadInt32();
                // 无效 id 不进可购集合
                if (EmcTable.IsValidId(id)) ids.Add(id);
            }
            // Restore also clamps the balance, so a negative stored balance becomes 0 here.
            EmcAccount.Restore(balance, ids);
        }

        public void Clear() => EmcAccount.Reset();
    }
}
