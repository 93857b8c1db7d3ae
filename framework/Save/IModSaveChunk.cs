using System.IO;

namespace DSPEasy.Framework.Save
{
    /// <summary>
    /// 一个进存档的旁车块：由 <see cref="ModSave"/> 在游戏存档后写出、读档后读回、新游戏时清空。
    /// </summary>
    public interface IModSaveChunk
    {
        /// <summary>块 id，在同一命名空间内唯一（例如 "EMC1"）。</summary>
        string Id { get; }

        /// <summary>载荷格式版本，随载荷一起存下，读回时原样交给 <see cref="Read"/>。</summary>
        int Version { get; }

        /// <summary>块里的条目数，只用于日志。</summary>
        int Count { get; }

        /// <summary>写出载荷。</summary>
        void Write(BinaryWriter writer);

        /// <summary>读回载荷；reader 只覆盖本块自己的字节。数据不对时抛异常，块随后会被清空。</summary>
        void Read(BinaryReader reader, int version);

        /// <summary>清回空状态（新游戏、存档里没有本块、或读取失败时）。</summary>
        void Clear();
    }
}
