// Stand-in for the game's save, load and new-game entry points (GameSave, DSPGame). Harmony
// postfixes hook these, hence NoInlining. The .dsv keeps only the bag, the hand and the sand.
using System;
using System.IO;
using System.Runtime.CompilerServices;

public static class GameSave
{
    /// <summary>Folder of the saves, ending with a separator; the host sets it to &lt;game&gt;/Save/.</summary>
    public static string saveFolder = "Save" + Path.DirectorySeparatorChar;

    const int Magic = 0x56534444; // "DDSV": rejects files that are not stand-in saves

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SaveCurrentGame(string saveName)
    {
        Player p = GameMain.mainPlayer;
        if (p == null || string.IsNullOrEmpty(saveName)) return false;
        Directory.CreateDirectory(saveFolder);
        using (var w = new BinaryWriter(File.Create(saveFolder + saveName + ".dsv")))
        {
            w.Write(Magic);
            w.Write(p.package.grids.Length);
            foreach (StorageComponent.GRID g in p.package.grids)
            {
                w.Write(g.itemId);
                w.Write(g.count);
            }
            w.Write(p.inhandItemId);
            w.Write(p.inhandItemCount);
            w.Write(p.sandCount);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool LoadCurrentGame(string saveName)
    {
        string path = saveFolder + saveName + ".dsv";
        if (string.IsNullOrEmpty(saveName) || !File.Exists(path)) return false;
        // The whole file is read into a new player first, so a broken file leaves the running
        // game untouched.
        Player p;
        try
        {
            using var r = new BinaryReader(File.OpenRead(path));
            if (r.ReadInt32() != Magic) return false;
            int size = r.ReadInt32();
            if (size < 0 || size > 10000) return false;
            p = new Player { package = new StorageComponent(size), nearestFactory = new PlanetFactory() };
            for (int i = 0; i < size; i++)
            {
                ref StorageComponent.GRID g = ref p.package.grids[i];
                g.itemId = r.ReadInt32();
                g.count = r.ReadInt32();
                g.stackSize = LDB.items?.Select(g.itemId)?.StackSize ?? 0;
            }
            p.inhandItemId = r.ReadInt32();
            p.inhandItemCount = r.ReadInt32();
            p.sandCount = r.ReadInt64();
        }
        catch (IOException)
        {
            return false;
        }
        GameMain.mainPlayer = p;
        return true;
    }
}

public static class DSPGame
{
    /// <summary>New game: fresh player with the starting bag, 1000 sand, a factory, sandbox off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StartGame()
    {
        // The game loads its data before any game starts; the bag needs the stack sizes.
        if (LDB.items == null) LDB.Load();
        var p = new Player { sandCount = 1000, nearestFactory = new PlanetFactory() };
        // 150 iron ore at stack 100 lands as 100 + 50 in the first two grids.
        p.TryAddItemToPackage(1001, 150, 0, false);
        p.TryAddItemToPackage(1002, 80, 0, false);
        p.TryAddItemToPackage(1006, 60, 0, false);
        p.TryAddItemToPackage(1101, 30, 0, false);
        p.TryAddItemToPackage(1030, 20, 0, false);
        GameMain.mainPlayer = p;
        GameMain.sandboxToolsEnabled = false;
    }
}
