// Stand-in for the game's item and recipe database (LDB, ItemProto, RecipeProto, IconSet).
// LDB.Load plays the game's data loading and fills the fixed stand-in world from the contract.
using UnityEngine;

public class ItemProto
{
    public int ID;
    public string name;
    public int StackSize;
    /// <summary>tab*1000 + row*100 + column; 0 = not placed in the picker.</summary>
    public int GridIndex;
    public Sprite iconSprite;
}

public enum ERecipeType { None = 0, Smelt, Chemical, Refine, Assemble, Particle, Fractionate, Research }

public class RecipeProto
{
    public int ID;
    public string name;
    public ERecipeType Type;
    public int[] Items;
    public int[] ItemCounts;
    public int[] Results;
    public int[] ResultCounts;
}

public class ItemProtoSet
{
    public ItemProto[] dataArray;

    // A linear scan is enough for the two dozen items of the stand-in world.
    public ItemProto Select(int id)
    {
        if (dataArray == null) return null;
        foreach (ItemProto p in dataArray)
            if (p != null && p.ID == id) return p;
        return null;
    }
}

public class RecipeProtoSet
{
    public RecipeProto[] dataArray;
}

public class IconSet
{
    /// <summary>Icon index by item id; 0 means the item has no icon.</summary>
    public uint[] itemIconIndex;
}

public static class LDB
{
    public static ItemProtoSet items;
    public static RecipeProtoSet recipes;

    // id, name, stack size, grid index: the world table of the contract, in its order.
    static readonly (int id, string name, int stack, int grid)[] World =
    {
        (1001, "铁矿", 100, 1101), (1002, "铜矿", 100, 1102), (1003, "硅石", 100, 1103),
        (1005, "石矿", 100, 1104), (1006, "煤矿", 100, 1105), (1007, "原油", 50, 1106),
        (1000, "水", 50, 1107), (1030, "木材", 100, 1108), (1099, "沙土", 1000, 0),
        (1101, "铁块", 100, 1201), (1104, "铜块", 100, 1202), (1108, "石材", 100, 1203),
        (1109, "高能石墨", 100, 1204), (1103, "钢材", 100, 1205), (1105, "高纯硅块", 100, 1206),
        (1301, "磁铁", 100, 1207), (1120, "氢", 50, 1301), (1114, "精炼油", 50, 1302),
        (1201, "齿轮", 100, 1303), (1202, "磁线圈", 100, 1304), (1203, "电路板", 100, 1305),
        (6001, "电磁矩阵", 100, 1306), (2001, "传送带", 300, 2101), (2302, "电弧熔炉", 50, 2201),
        (2303, "制造台", 50, 2202),
    };

    /// <summary>Stand-in for the game's data loading: fills items, recipes and GameMain.iconSet.</summary>
    public static void Load()
    {
        var protos = new ItemProto[World.Length];
        var icons = new uint[6002]; // indexed by item id, so it must reach the highest id (6001)
        for (int i = 0; i < World.Length; i++)
        {
            var w = World[i];
            // Log (1030) is the one item without an icon, so the picker top-up can't place it.
            bool hasIcon = w.id != 1030;
            protos[i] = new ItemProto
            {
                ID = w.id, name = w.name, StackSize = w.stack, GridIndex = w.grid,
                iconSprite = hasIcon ? new Sprite { name = "Icon_" + w.id } : null,
            };
            if (hasIcon) icons[w.id] = (uint)(i + 1);
        }
        items = new ItemProtoSet { dataArray = protos };
        recipes = new RecipeProtoSet
        {
            dataArray = new[]
            {
                R(1, "铁块", ERecipeType.Smelt, new[] { 1001, 1 }, new[] { 1101, 1 }),
                R(2, "铜块", ERecipeType.Smelt, new[] { 1002, 1 }, new[] { 1104, 1 }),
                R(3, "石材", ERecipeType.Smelt, new[] { 1005, 1 }, new[] { 1108, 1 }),
                R(4, "高能石墨", ERecipeType.Smelt, new[] { 1006, 2 }, new[] { 1109, 1 }),
                R(5, "钢材", ERecipeType.Smelt, new[] { 1101, 3 }, new[] { 1103, 1 }),
                R(6, "高纯硅块", ERecipeType.Smelt, new[] { 1003, 2 }, new[] { 1105, 1 }),
                R(7, "磁铁", ERecipeType.Smelt, new[] { 1001, 1 }, new[] { 1301, 1 }),
                R(8, "齿轮", ERecipeType.Assemble, new[] { 1101, 1 }, new[] { 1201, 1 }),
                R(9, "磁线圈", ERecipeType.Assemble, new[] { 1301, 2, 1104, 1 }, new[] { 1202, 2 }),
                R(10, "电路板", ERecipeType.Assemble, new[] { 1101, 2, 1104, 1 }, new[] { 1203, 2 }),
                R(11, "原油精炼", ERecipeType.Refine, new[] { 1007, 2 }, new[] { 1114, 2, 1120, 1 }),
                R(12, "X射线裂解", ERecipeType.Refine, new[] { 1114, 1, 1120, 2 }, new[] { 1120, 3, 1109, 1 }),
                R(13, "电磁矩阵", ERecipeType.Research, new[] { 1202, 1, 1203, 1 }, new[] { 6001, 1 }),
                R(14, "传送带", ERecipeType.Assemble, new[] { 1101, 1, 1201, 1 }, new[] { 2001, 3 }),
                R(15, "电弧熔炉", ERecipeType.Assemble, new[] { 1101, 4, 1108, 2, 1203, 4, 1202, 2 }, new[] { 2302, 1 }),
                R(16, "制造台", ERecipeType.Assemble, new[] { 1101, 4, 1201, 8, 1203, 4 }, new[] { 2303, 1 }),
                R(17, "铁块（手搓）", ERecipeType.None, new[] { 1001, 1 }, new[] { 1101, 5 }),
            },
        };
        GameMain.iconSet = new IconSet { itemIconIndex = icons };
    }

    // Inputs and outputs are given as flat (id, count) pairs to keep the table readable.
    static RecipeProto R(int id, string name, ERecipeType type, int[] inputs, int[] outputs)
    {
        var r = new RecipeProto { ID = id, name = name, Type = type };
        Split(inputs, out r.Items, out r.ItemCounts);
        Split(outputs, out r.Results, out r.ResultCounts);
        return r;
    }

    static void Split(int[] pairs, out int[] ids, out int[] counts)
    {
        ids = new int[pairs.Length / 2];
        counts = new int[pairs.Length / 2];
        for (int i = 0; i < ids.Length; i++)
        {
            ids[i] = pairs[2 * i];
            counts[i] = pairs[2 * i + 1];
        }
    }
}
