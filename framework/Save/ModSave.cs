using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;

namespace DSPEasy.Framework.Save
{
    /// <summary>
    /// DSPEasy 的统一存档管线：把各 mod 注册的旁车块写进存档旁边的 .dsv.modsave 文件，
    /// 读档时读回，新游戏时清空。
    ///
    /// ## 旁车文件（saveFolder + 存档名 + ".dsv.modsave"，BinaryWriter 小端）
    ///   uint32 魔数 0x56534D44（"DMSV"）  int32 格式版本（1）  int32 块数
    ///   每块：string 命名空间  string id  int32 版本  int32 条目数  int32 载荷长度  byte[载荷长度]
    /// </summary>
    public static class ModSave
    {
        // The framework's own Harmony id, apart from any plugin's.
        const string HarmonyId = "DSPEasy.Framework.Save";
        const uint Magic = 0x56534D44;
        const int FormatVersion = 1;

        /// <summary>信息日志出口；插件接上之前什么也不做。</summary>
        public static Action<string> LogInfo = _ => { };

        /// <summary>警告日志出口；插件接上之前什么也不做。</summary>
        public static Action<string> LogWarn = _ => { };

        // Kept in registration order so the sidecar lists chunks in a stable order.
        static readonly List<(string Ns, string Id, IModSaveChunk Chunk)> chunks = new List<(string, string, IModSaveChunk)>();
        static Harmony harmony;

        /// <summary>
        /// 以 ns + chunk.Id 注册一个旁车块。首次注册时挂上游戏的存档、读档和新游戏。
        /// 块为 null、名字为空、同一对重复注册或挂接失败时抛异常。
        /// </summary>
        public static void Register(string ns, IModSaveChunk chunk)
        {
            if (chunk == null) throw new ArgumentNullException(nameof(chunk));
            if (string.IsNullOrEmpty(ns) || string.IsNullOrEmpty(chunk.Id))
                throw new ArgumentException("[DSPEasy] 旁车块的命名空间和 id 不能为空");
            if (Find(ns, chunk.Id) != null)
                throw new InvalidOperationException("[DSPEasy] 旁车块重复注册：" + ns + "/" + chunk.Id);
            if (harmony == null) Hook();
            chunks.Add((ns, chunk.Id, chunk));
        }

        static void Hook()
        {
            // One method at a time, never PatchAll, so the calling plugin's patch classes are not
            // applied here. Harmony throws on a missing target; Register passes that on.
            var h = new Harmony(HarmonyId);
            Postfix(h, typeof(GameSave), nameof(GameSave.SaveCurrentGame), nameof(AfterSave));
            Postfix(h, typeof(GameSave), nameof(GameSave.LoadCurrentGame), nameof(AfterLoad));
            Postfix(h, typeof(DSPGame), nameof(DSPGame.StartGame), nameof(AfterNewGame));
            harmony = h;
        }

        static void Postfix(Harmony h, Type type, string method, string postfix) =>
            h.Patch(AccessTools.Method(type, method), postfix: new HarmonyMethod(typeof(ModSave), postfix));

        static IModSaveChunk Find(string ns, string id)
        {
            foreach (var c in chunks)
                if (c.Ns == ns && c.Id == id) return c.Chunk;
            return null;
        }

        static string SidecarPath(string saveName) => GameSave.saveFolder + saveName + ".dsv.modsave";

        static void AfterSave(string saveName, bool __result)
        {
            // A failed game save leaves the previous sidecar alone, so it still matches its .dsv.
            if (!__result) return;
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Magic);
                w.Write(FormatVersion);
                w.Write(chunks.Count);
                foreach (var c in chunks)
                {
                    // Buffered so its length can precede it: a reader can skip or fence off a chunk.
                    var payload = new MemoryStream();
                    using (var cw = new BinaryWriter(payload)) c.Chunk.Write(cw);
                    byte[] bytes = payload.ToArray();
                    w.Write(c.Ns); w.Write(c.Id); w.Write(c.Chunk.Version); w.Write(c.Chunk.Count);
                    w.Write(bytes.Length); w.Write(bytes);
                    LogInfo("[DSPEasy] 存档旁车块 " + c.Id + "：版本 " + c.Chunk.Version + "，条目 " + c.Chunk.Count);
                }
            }
            // Written in one go, so a chunk whose Write throws leaves no half-written file.
            File.WriteAllBytes(SidecarPath(saveName), ms.ToArray());
        }

        static void AfterLoad(string saveName, bool __result)
        {
            if (!__result) return;
            var done = new HashSet<IModSaveChunk>();
            string path = SidecarPath(saveName);
            if (File.Exists(path))
            {
                try
                {
                    using (var r = new BinaryReader(File.OpenRead(path)))
                    {
                        if (r.ReadUInt32() != Magic || r.ReadInt32() != FormatVersion)
                            throw new InvalidDataException("文件头不对");
                        int n = r.ReadInt32();
                        for (int i = 0; i < n; i++)
                        {
                            string ns = r.ReadString();
                            string id = r.ReadString();
                            int version = r.ReadInt32();
                            r.ReadInt32(); // Count: only for the log when saving
                            int length = r.ReadInt32();
                            byte[] payload = r.ReadBytes(length);
                            // Chunks nobody registered (a removed mod's) are skipped.
                            IModSaveChunk chunk = Find(ns, id);
                            if (chunk == null) continue;
                            done.Add(chunk);
                            try
                            {
                                using (var cr = new BinaryReader(new MemoryStream(payload))) chunk.Read(cr, version);
                            }
                            catch (Exception e)
                            {
                                chunk.Clear();
                                LogWarn("[DSPEasy] 读档旁车块 " + id + " 失败，已清空：" + e.Message);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogWarn("[DSPEasy] 旁车文件损坏，未读到的块将清空：" + path + "：" + e.Message);
                }
            }
            // Whatever was not read back is cleared, so nothing of the previous game survives.
            foreach (var c in chunks)
            {
                if (done.Contains(c.Chunk)) continue;
                c.Chunk.Clear();
                LogWarn("[DSPEasy] 存档里没有旁车块 " + c.Ns + "/" + c.Id + "，已清空");
            }
        }

        static void AfterNewGame()
        {
            foreach (var c in chunks) c.Chunk.Clear();
        }
    }
}
