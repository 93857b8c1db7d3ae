// Stand-in for the game's UI roots and widgets the plugin uses: UIRoot (builds the overlay canvas,
// UI Game, EventSystem and item picker), UIGame, UIRealtimeTip and UIItemPicker with its icon grid.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;

    void Awake()
    {
        instance = this;
        // No RectTransform above it, so the overlay canvas fills the screen.
        var canvas = new GameObject("Overlay Canvas", typeof(RectTransform));
        canvas.transform.SetParent(transform, false);

        var game = new GameObject("UI Game", typeof(RectTransform), typeof(UIGame));
        game.transform.SetParent(canvas.transform, false);
        var grt = (RectTransform)game.transform;
        grt.anchorMin = Vector2.zero;
        grt.anchorMax = new Vector2(1f, 1f);
        grt.pivot = new Vector2(0.5f, 0.5f);
        grt.sizeDelta = Vector2.zero;
        grt.anchoredPosition = Vector2.zero;
        uiGame = game.GetComponent<UIGame>();

        new GameObject("EventSystem", typeof(EventSystem)).transform.SetParent(transform, false);

        // The picker lives under UI Game. Its anchor sits on UI Game's pivot, so an
        // anchoredPosition equals a point in UI Game's local space (what callers pass to Popup);
        // the picker hangs down and right from that point.
        var picker = new GameObject("Item Picker", typeof(RectTransform));
        picker.transform.SetParent(game.transform, false);
        var prt = (RectTransform)picker.transform;
        prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 0.5f);
        prt.pivot = new Vector2(0f, 1f);
        prt.sizeDelta = new Vector2(660f, 460f);
        UIItemPicker.instance = picker.AddComponent<UIItemPicker>();
        picker.SetActive(false);
    }

    /// <summary>Overlay canvas: world space is screen space.</summary>
    public static Vector2 WorldToScreenPoint(Vector3 worldPoint) => worldPoint;
}

public class UIGame : MonoBehaviour
{
}

public static class UIRealtimeTip
{
    /// <summary>Stand-in: every tip shown, for the host to print and clear.</summary>
    public static List<string> shown = new List<string>();

    public static void Popup(string text, bool sound, int delay)
    {
        Console.WriteLine("[提示] " + text);
        shown.Add(text);
    }
}

public class UIItemPicker : MonoBehaviour
{
    const int Columns = 14, Rows = 8;

    public static bool showAll;
    /// <summary>Stand-in: the one picker, made by UIRoot.</summary>
    public static UIItemPicker instance;

    // Read and rewritten by the plugin's postfix through reflection: keep these names.
    private ItemProto[] protoArray = new ItemProto[Columns * Rows];
    private uint[] indexArray = new uint[Columns * Rows];
    private ComputeBuffer indexBuffer;
    private int currentType = 1;
    private Action<ItemProto> onReturn;

    /// <summary>Stand-in: where the last Popup put the picker.</summary>
    public Vector2 Position;
    public bool Shown => gameObject.activeSelf;
    /// <summary>Stand-in: the item in each slot (null = empty), what the icons show.</summary>
    public ItemProto[] Icons => protoArray;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Popup(Vector2 pos, Action<ItemProto> onReturn)
    {
        UIItemPicker p = instance;
        if (p == null) return;
        p.Position = pos;
        ((RectTransform)p.transform).anchoredPosition = pos;
        p.onReturn = onReturn;
        p.gameObject.SetActive(true);
        p.RefreshIcons();
    }

    /// <summary>Lays out the current tab's items at their GridIndex slots and uploads the icons.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshIcons()
    {
        Array.Clear(protoArray);
        Array.Clear(indexArray);
        uint[] icons = GameMain.iconSet?.itemIconIndex;
        ItemProto[] all = LDB.items?.dataArray ?? Array.Empty<ItemProto>();
        foreach (ItemProto p in all)
        {
            if (p == null || p.GridIndex / 1000 != currentType) continue;
            int row = p.GridIndex / 100 % 10, col = p.GridIndex % 100;
            if (row < 1 || row > Rows || col < 1 || col > Columns) continue;
            // The game's own filter: only row 1 counts as researched unless showAll is on.
            if (!showAll && row != 1) continue;
            int slot = (row - 1) * Columns + (col - 1);
            protoArray[slot] = p;
            indexArray[slot] = icons != null && p.ID < icons.Length ? icons[p.ID] : 0u;
        }
        if (indexBuffer == null) indexBuffer = new ComputeBuffer(indexArray.Length, sizeof(uint));
        indexBuffer.SetData(indexArray);
    }

    /// <summary>Stand-in for a click on a tab button.</summary>
    public void OnTypeButtonClick(int type)
    {
        currentType = type;
        RefreshIcons();
    }

    /// <summary>Stand-in for a click on an icon: closes the picker and returns the item.</summary>
    public bool Choose(int itemId)
    {
        if (!Shown) return false;
        ItemProto proto = Array.Find(protoArray, p => p != null && p.ID == itemId);
        if (proto == null) return false;
        gameObject.SetActive(false);
        Action<ItemProto> cb = onReturn;
        onReturn = null;
        cb?.Invoke(proto);
        return true;
    }
}
