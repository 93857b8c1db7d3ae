// Stand-in for the game's player state: GameMain, Player (hand, bag, sand), Mecha statistics,
// PlanetFactory and the bag's StorageComponent. Stacking and taking work as a bag would.
using System;
using System.Collections.Generic;

public static class GameMain
{
    public static Player mainPlayer;
    public static bool sandboxToolsEnabled;
    public static IconSet iconSet;
}

public enum ESandSource { None, SelfStore }

public class Player
{
    public int inhandItemId;
    public int inhandItemCount;
    public StorageComponent package = new StorageComponent(30);
    public long sandCount;
    public Mecha mecha = new Mecha();
    public PlanetFactory nearestFactory;

    /// <summary>Takes up to count from the hand; returns how many were taken.</summary>
    public int UseHandItems(int count, out int inc)
    {
        inc = 0;
        if (count <= 0 || inhandItemId <= 0) return 0;
        int taken = Math.Min(count, inhandItemCount);
        inhandItemCount -= taken;
        // An empty hand holds nothing, so the id goes too.
        if (inhandItemCount <= 0)
        {
            inhandItemCount = 0;
            inhandItemId = 0;
        }
        return taken;
    }

    public void SetSandCount(long count, ESandSource source)
    {
        sandCount = count;
    }

    /// <summary>
    /// Puts items into the bag: first on partial stacks of the same item, then on empty grids.
    /// Returns how many fit, which may be fewer than asked. throwTrash (drop the rest) is ignored.
    /// </summary>
    public int TryAddItemToPackage(int itemId, int count, int inc, bool throwTrash)
    {
        ItemProto proto = LDB.items?.Select(itemId);
        if (proto == null || count <= 0 || package == null) return 0;
        int stack = Math.Max(1, proto.StackSize);
        StorageComponent.GRID[] g = package.grids;
        int left = count;
        for (int pass = 0; pass < 2 && left > 0; pass++)
        {
            for (int i = 0; i < g.Length && left > 0; i++)
            {
                bool usable = pass == 0 ? g[i].itemId == itemId && g[i].count > 0 : g[i].count <= 0;
                if (!usable) continue;
                int put = Math.Min(left, stack - g[i].count);
                if (put <= 0) continue;
                g[i].itemId = itemId;
                g[i].stackSize = stack;
                g[i].count += put;
                left -= put;
            }
        }
        return count - left;
    }
}

public class Mecha
{
    // The game routes trade statistics through the mecha into a factory's counters.
    public void AddProductionStat(int itemId, int count, PlanetFactory f) => Add(f?.production, itemId, count);

    public void AddConsumptionStat(int itemId, int count, PlanetFactory f) => Add(f?.consumption, itemId, count);

    static void Add(Dictionary<int, long> d, int itemId, int count)
    {
        if (d == null || count <= 0) return;
        d.TryGetValue(itemId, out long have);
        d[itemId] = have + count;
    }
}

public class PlanetFactory
{
    /// <summary>Stand-in counters: total produced / consumed per item id.</summary>
    public Dictionary<int, long> production = new Dictionary<int, long>();
    public Dictionary<int, long> consumption = new Dictionary<int, long>();
}

public class StorageComponent
{
    public struct GRID
    {
        public int itemId;
        public int count;
        public int stackSize;
    }

    public GRID[] grids;

    public StorageComponent(int size)
    {
        grids = new GRID[size];
    }

    public int GetItemCount(int itemId)
    {
        int n = 0;
        foreach (GRID g in grids)
            if (g.itemId == itemId) n += g.count;
        return n;
    }

    /// <summary>Takes up to count of the item, from the last grids first; returns how many.</summary>
    public int TakeItem(int itemId, int count, out int inc)
    {
        inc = 0;
        int left = count;
        for (int i = grids.Length - 1; i >= 0 && left > 0; i--)
        {
            if (itemId <= 0 || grids[i].itemId != itemId) continue;
            int take = Math.Min(left, grids[i].count);
            grids[i].count -= take;
            left -= take;
            // An emptied grid becomes free for any item again.
            if (grids[i].count <= 0) grids[i] = default;
        }
        return Math.Max(0, count - left);
    }
}
