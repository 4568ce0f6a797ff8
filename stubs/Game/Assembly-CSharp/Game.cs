// Stand-in for the game's start: runs the mod loader's stand-in on the DLLs beside the game, opens
// the character creator and the NPC skin preview, then takes the user's actions, one a line, from
// standard input (read a byte at a time, so that the open-file dialog's stand-in can share it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using Kolkata.UI;
using Metater;
using UnityEngine;
using UnityEngine.UIElements;

public static class Game
{
    private static readonly Stream Input = Console.OpenStandardInput();

    /// <summary>
    /// A Unity game's scripts have no Main of their own: the engine runs them, and BepInEx is
    /// started by its own preloader, not by a call from the game, so this stub's starting of the
    /// plug-ins and its reading of actions from standard input have no counterpart in the real
    /// game.
    /// </summary>
    public static void Main()
    {
        Chainloader.Start(AppContext.BaseDirectory);
        var creator = new KolkataOsCharacterCreatorApp();
        creator.Open();
        var npc = new RandomNpcSkinPreviewUi();
        npc.Initialize();
        var screens = new Dictionary<string, (VisualElement root, VisualElement surface, Func<byte[]> save)>
        {
            ["creator"] = (creator.Root, creator.Surface, creator.SaveActiveLayer),
            ["npc"] = (npc.Root, npc.Surface, npc.SaveInk),
        };
        for (string line; (line = ReadLine()) != null;)
        {
            string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2) continue;
            if (!screens.TryGetValue(words[0], out var screen)) { Console.WriteLine($"no screen {words[0]}"); continue; }
            string rest = words.Length > 2 ? words[2] : "";
            try { Act(screen.root, screen.surface, screen.save, words[1], rest); }
            catch (FormatException) { Console.WriteLine($"cannot read: {line}"); }
        }
    }

    private static void Act(VisualElement root, VisualElement surface, Func<byte[]> save, string verb, string rest)
    {
        float[] n = verb is "drag" or "wheel" ? rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(float.Parse).ToArray() : null;
        switch (verb)
        {
            case "click":
                if (Shown(root).OfType<Button>().FirstOrDefault(b => b.text == rest) is Button button) button.SendEvent(new ClickEvent());
                else Console.WriteLine($"no button {rest}");
                break;
            case "set":
                int space = rest.LastIndexOf(' ');
                string label = space < 0 ? rest : rest[..space], value = space < 0 ? "" : rest[(space + 1)..];
                var field = Shown(root).FirstOrDefault(e => e is SliderInt s && s.label == label || e is Toggle t && t.label == label);
                if (field is SliderInt slider) slider.value = int.Parse(value);
                else if (field is Toggle toggle) toggle.value = bool.Parse(value);
                else Console.WriteLine($"no control {label}");
                break;
            case "drag" when n.Length == 4:
                Vector2 from = At(surface, n[0], n[1]), to = At(surface, n[2], n[3]);
                VisualElement target = Pick(surface, from);
                target?.SendEvent(new PointerDownEvent { position = from });
                target?.SendEvent(new PointerMoveEvent { position = to });
                target?.SendEvent(new PointerUpEvent { position = to });
                break;
            case "wheel" when n.Length == 3:
                Vector2 point = At(surface, n[0], n[1]);
                Pick(surface, point)?.SendEvent(new WheelEvent { delta = new Vector2(0, n[2]) });
                break;
            case "show":
                Show(root, 0);
                break;
            case "save":
                File.WriteAllBytes(rest, save());
                Console.WriteLine($"saved {rest}");
                break;
            default:
                Console.WriteLine($"unknown action {verb}");
                break;
        }
    }

    private static Vector2 At(VisualElement surface, float x, float y) => surface.worldBound.position + new Vector2(x, y);

    // the topmost pickable element under the point, the last child first
    private static VisualElement Pick(VisualElement element, Vector2 point)
    {
        if (element.style.display == DisplayStyle.None) return null;
        foreach (VisualElement child in element.Children().Reverse())
            if (Pick(child, point) is VisualElement found) return found;
        return element.pickingMode == PickingMode.Position && element.worldBound.Contains(point) ? element : null;
    }

    // the elements a user can see
    private static IEnumerable<VisualElement> Shown(VisualElement element) =>
        element.style.display == DisplayStyle.None ? Enumerable.Empty<VisualElement>()
            : element.Children().SelectMany(Shown).Prepend(element);

    private static void Show(VisualElement element, int depth)
    {
        string text = element switch
        {
            SliderInt s => $" \"{s.label}\" = {s.value}",
            Toggle t => $" \"{t.label}\" = {t.value}",
            TextElement t => $" \"{t.text}\"",
            _ => "",
        };
        string state = (element.style.display == DisplayStyle.None ? " hidden" : "") + (element.enabledSelf ? "" : " disabled");
        Console.WriteLine($"{new string(' ', depth * 2)}{element.GetType().Name}{text}{state}");
        if (element is SliderInt or Toggle) return;
        foreach (VisualElement child in element.Children()) Show(child, depth + 1);
    }

    private static string ReadLine()
    {
        var bytes = new List<byte>();
        int b;
        while ((b = Input.ReadByte()) >= 0 && b != '\n') if (b != '\r') bytes.Add((byte)b);
        return b < 0 && bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
    }
}
