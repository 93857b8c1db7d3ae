/*
 * Turns command lines into input for the plugin. The constructor prepares folders, the UI root and
 * the plugin objects, then loads data and starts a game. Each Run maps one line to simulated key,
 * mouse or selection input, or to a direct game call, then advances EngineLoop one or more frames
 * so per-frame plugin code reacts. UI objects are named by slash-separated paths matched by
 * suffix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DSPEasyExchange.Host
{
    /// <summary>
    /// The example host: does the mod loader's and the game's part around the plugin. It builds the
    /// UI root, loads the plugin as the loader would, loads the game data, starts a game, and then
    /// takes the player's input one line a frame.
    /// </summary>
    public sealed class Session
    {
        readonly GameObject uiRoot;

        public Session(string gameFolder)
        {
            // The trailing separator matters because ModSave builds the sidecar path as saveFolder
            // + name + extension with no separator of its own, so "save NAME" writes
            // Save/NAME.dsv.modsave.
            GameSave.saveFolder = Path.Combine(gameFolder, "Save") + Path.DirectorySeparatorChar;
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            uiRoot = new GameObject("UI Root");
            uiRoot.AddComponent<UIRoot>();
            // The loader creates each [BepInPlugin] class on a GameObject of its own, before the
            // game has loaded its data.
            Assembly plugin = Assembly.Load("DSPEasyExchange");
            // Types without the attribute are skipped, and each plugin class gets an object of its
            // own, all named alike.
            foreach (Type t in plugin.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            {
                new GameObject("BepInEx_Manager").AddComponent(t);
            }
            // This frame comes before LDB.Load, so plugin code that waits for item and recipe data
            // first finds none.
            EngineLoop.Frame();
            LDB.Load();
            DSPGame.StartGame();
            EngineLoop.Frame();
        }

        /// <summary>Runs one input line and returns what it printed.</summary>
        public string Run(string line)
        {
            // Output is redirected for one command and put back in finally, so even an exception
            // outside the three caught kinds leaves the real console in place.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The line splits into at most three parts, and the last keeps its spaces, so
                // "type PATH 12 34" types "12 34" and "drag PATH 5 6" passes "5 6".
                Execute(line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                // Bad input lands here: a missing argument, an unknown key name, a non-number, or
                // a path Find cannot match. Each one prints as "? " and its message.
                Console.WriteLine("? " + e.Message);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        void Execute(string[] a)
        {
            if (a.Length == 0) return;
            switch (a[0])
            {
                case "press":
                    // Parsing is case-insensitive, so "press f1" works. The key is down for one
                    // frame, and its release is seen by the next frame that any command runs.
                    var key = Enum.Parse<KeyCode>(a[1], true);
                    Input.PressKey(key);
                    EngineLoop.Frame();
                    Input.ReleaseKey(key);
                    break;
                case "click":
                case "shift-click":
                    Click(Find(a[1]), a[0] == "shift-click");
                    break;
                case "type":
                    GameObject field = Find(a[1]);
                    // The text is set whole, not typed key by key, and an absent TEXT clears the
                    // field. The selection makes the field the focused object for the next frame.
                    EventSystem.current.SetSelectedGameObject(field);
                    field.GetComponent<InputField>().text = a.Length > 2 ? a[2] : "";
                    EngineLoop.Frame();
                    break;
                case "drag":
                    // With UiDrag on the grabbed object, the three frames do three things: the
                    // press inside its rectangle starts the drag, the move adds (DX, DY) to the
                    // target's anchoredPosition, and the release ends it with zero further delta.
                    // So "drag PATH 30 -20" moves the window 30 right and 20 down.
                    string[] d = a[2].Split(' ');
                    Vector2 from = Centre(Find(a[1]));
                    Input.MoveMouse(from);
                    Input.PressMouse(0);
                    EngineLoop.Frame();
                    Input.MoveMouse(from + new Vector2(Num(d[0]), Num(d[1])));
                    EngineLoop.Frame();
                    Input.ReleaseMouse(0);
                    EngineLoop.Frame();
                    break;
                case "hold":
                    Hold(int.Parse(a[1]), int.Parse(a[2]));
                    EngineLoop.Frame();
                    break;
                case "pick":
                    if (UIItemPicker.instance == null || !UIItemPicker.instance.Shown) Console.WriteLine("选择器没有打开");
                    else if (!UIItemPicker.instance.Choose(int.Parse(a[1]))) Console.WriteLine("选择器里没有 " + a[1]);
                    EngineLoop.Frame();
                    break;
                case "tab":
                    UIItemPicker.instance.OnTypeButtonClick(int.Parse(a[1]));
                    EngineLoop.Frame();
                    break;
                case "sandbox":
                    // Only the exact word "on" enables the tools. "off", "On" or any other word
                    // disables them.
                    GameMain.sandboxToolsEnabled = a[1] == "on";
                    EngineLoop.Frame();
                    break;
                case "save":
                    // No frame follows because ModSave's postfix writes the sidecar inside
                    // SaveCurrentGame, and only when the save reports success.
                    Console.WriteLine("存档 " + a[1] + "：" + (GameSave.SaveCurrentGame(a[1]) ? "成功" : "失败"));
                    break;
                case "load":
                    Console.WriteLine("读档 " + a[1] + "：" + (GameSave.LoadCurrentGame(a[1]) ? "成功" : "失败"));
                    EngineLoop.Frame();
                    break;
                case "new":
                    DSPGame.StartGame();
                    EngineLoop.Frame();
                    break;
                case "screen":
                    EngineLoop.Frame();
                    PrintScreen();
                    break;
                case "bag":
                    EngineLoop.Frame();
                    PrintBag();
                    break;
                default:
                    Console.WriteLine("? 不认识的指令：" + a[0]);
                    break;
            }
        }

        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static Vector2 Centre(GameObject go)
        {
            var rt = (RectTransform)go.transform;
            // This is the midpoint of the screen rectangle: min (100, 200) and max (300, 240) give
            // (200, 220).
            Vector2 min = rt.ScreenMin, max = rt.ScreenMax;
            return new Vector2((min.x + max.x) / 2f, (min.y + max.y) / 2f);
        }

        /// <summary>Presses the mouse at the object's centre, selects it and fires its button when it can be pressed.</summary>
        static void Click(GameObject go, bool shift)
        {
            // Shift goes down before the press so the click frame sees it held. The later release
            // also runs for plain clicks and leaves shift up.
            if (shift) Input.PressKey(KeyCode.LeftShift);
            Input.MoveMouse(Centre(go));
            Input.PressMouse(0);
            EventSystem.current.SetSelectedGameObject(go);
            // The event system answers the click early in the frame, so what the click destroys
            // is gone when the frame ends.
            Button button = go.GetComponent<Button>();
            // The host fires the button itself in place of an event system. A non-interactable
            // button still gets the press and the selection, but not onClick.
            if (button != null && button.interactable) button.onClick.Invoke();
            EngineLoop.Frame();
            // The release gets a frame of its own, so a drag started by this press ends here.
            Input.ReleaseMouse(0);
            Input.ReleaseKey(KeyCode.LeftShift);
            EngineLoop.Frame();
        }

        /// <summary>The active object whose path in the UI tree ends with the given path.</summary>
        GameObject Find(string path)
        {
            foreach (var (go, full) in Walk(uiRoot.transform, uiRoot.name))
            {
                // Matching works on whole trailing segments, so "Body/Close" finds
                // ".../Body/Close" but not ".../MyBody/Close". Walk goes depth-first, so the first
                // active match in tree order wins.
                if (go.activeInHierarchy && (full == path || full.EndsWith("/" + path))) return go;
            }
            throw new ArgumentException("界面上没有 " + path);
        }

        static IEnumerable<(GameObject, string)> Walk(Transform t, string path)
        {
            // Nodes come in pre-order, each before its children, and every child's path is its
            // parent's path plus "/" and its own name.
            yield return (t.gameObject, path);
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                foreach (var item in Walk(c, path + "/" + c.gameObject.name)) yield return item;
            }
        }

        /// <summary>Moves items from the bag into the hand, as a click on a bag slot does in the game.</summary>
        static void Hold(int itemId, int count)
        {
            Player p = GameMain.mainPlayer;
            // Whatever is already in hand is offered back to the bag before the hand is
            // overwritten.
            if (p.inhandItemId > 0) p.TryAddItemToPackage(p.inhandItemId, p.inhandItemCount, 0, false);
            int taken = p.package.TakeItem(itemId, count, out _);
            // TakeItem may return fewer items than asked. When none are taken the hand is emptied,
            // so "hold 1001 5" with an empty bag leaves nothing held.
            p.inhandItemId = taken > 0 ? itemId : 0;
            p.inhandItemCount = taken;
            Console.WriteLine("手上：" + Name(p.inhandItemId) + " ×" + taken);
        }

        /// <summary>
        /// Ids of zero or below mean an empty hand. An id without a proto, or with a null name,
        /// prints as "物品" and the number.
        /// </summary>
        static string Name(int id) => id <= 0 ? "（空）" : LDB.items.Select(id)?.name ?? "物品 " + id;

        void PrintScreen()
        {
            GameObject panel = Walk(uiRoot.transform, "").Select(x => x.Item1)
                .FirstOrDefault(g => g.name == "DSPEasyExchangePanelBody" && g.activeInHierarchy);
            if (panel == null)
            {
                Console.WriteLine("面板：关闭");
            }
            else
            {
                var rt = (RectTransform)panel.transform;
                Console.WriteLine("面板：左下 " + rt.ScreenMin + " 右上 " + rt.ScreenMax);
                PrintTree(panel.transform, "  ");
            }
            UIItemPicker picker = UIItemPicker.instance;
            if (picker != null && picker.Shown)
            {
                Console.WriteLine("物品选择器 " + picker.Position + "：" + string.Join("、",
                    picker.Icons.Where(p => p != null).Select(p => p.ID + " " + p.name)));
            }
            foreach (string tip in UIRealtimeTip.shown) Console.WriteLine("提示：" + tip);
            UIRealtimeTip.shown.Clear();
        }

        static void PrintTree(Transform t, string indent)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                GameObject go = t.GetChild(i).gameObject;
                if (!go.activeSelf) continue;
                Button button = go.GetComponent<Button>();
                InputField field = go.GetComponent<InputField>();
                Text text = go.GetComponent<Text>();
                // A button or input field prints as one line holding every non-empty text beneath
                // it, and its children are not walked, so its label does not appear twice.
                if (button != null || field != null)
                {
                    string texts = string.Join(" | ", go.GetComponentsInChildren<Text>(false)
                        .Where(x => x.text != "").Select(x => x.text));
                    Console.WriteLine(indent + "[" + go.name + "] " + texts + (button != null && !button.interactable ? "（不可点）" : ""));
                    continue;
                }
                if (text != null && text.text != "") Console.WriteLine(indent + go.name + "：" + text.text);
                // Indentation grows only under objects whose names start with Viewport, so scroll
                // contents stand out while other nesting prints flat.
                PrintTree(go.transform, go.name.StartsWith("Viewport") ? indent + "  " : indent);
            }
        }

        static void PrintBag()
        {
            Player p = GameMain.mainPlayer;
            var bag = new StringBuilder("背包：");
            foreach (StorageComponent.GRID g in p.package.grids)
            {
                if (g.itemId > 0 && g.count > 0) bag.Append(Name(g.itemId)).Append(" ×").Append(g.count).Append("  ");
            }
            Console.WriteLine(bag.ToString().TrimEnd());
            Console.WriteLine("手上：" + Name(p.inhandItemId) + " ×" + p.inhandItemCount + "  沙土：" + p.sandCount);
            Console.WriteLine("生产：" + Stats(p.nearestFactory.production));
            Console.WriteLine("消耗：" + Stats(p.nearestFactory.consumption));
        }

        static string Stats(Dictionary<int, long> counts) =>
            string.Join("  ", counts.OrderBy(kv => kv.Key).Select(kv => Name(kv.Key) + " " + kv.Value));
    }
}
