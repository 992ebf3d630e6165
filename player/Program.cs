// The player: does Unity's part for the game or the launcher (boot, ~60 frames a second) and applies typed input lines.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

static class Program
{
    /// <summary>
    /// One fixed step of 1/60 s, about 0.0167 s, is both the delta handed to every frame and the
    /// unit that "wait" seconds are turned into.
    /// </summary>
    const float FrameTime = 1f / 60f;
    /// <summary>
    /// Only the reader thread writes this queue and only the main loop drains it, so the concurrent
    /// queue is the hand-off between the two threads.
    /// </summary>
    static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
    /// <summary>
    /// Frames still to pass before more input lines are applied. "wait" sets it and each frame
    /// counts it down once.
    /// </summary>
    static int _holdFrames;

    /// <summary>
    /// Returns 2 on a bad mode argument or when the solution file can't be found, and 0 after a
    /// requested quit.
    /// </summary>
    static int Main(string[] args)
    {
        string which = args.Length > 0 ? args[0] : "";
        if (which != "game" && which != "launcher")
        {
            Console.Error.WriteLine("usage: player game|launcher [args...]");
            return 2;
        }
        // Walks up one directory per step until a folder holding LordeZa.slnx is found. The
        // trailing separator is trimmed so GetDirectoryName moves to the parent; past the
        // filesystem root it yields null, which ends the search.
        string root = AppContext.BaseDirectory;
        while (root != null && !File.Exists(Path.Combine(root, "LordeZa.slnx"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
        if (root == null)
        {
            Console.Error.WriteLine("LordeZa.slnx not found above " + AppContext.BaseDirectory);
            return 2;
        }
        // SEA_DATA_DIR wins when it is set and non-empty, else a LordeZa folder under local
        // application data is used. CreateDirectory leaves an existing folder as it is.
        string data = Environment.GetEnvironmentVariable("SEA_DATA_DIR");
        if (string.IsNullOrEmpty(data)) data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LordeZa");
        Directory.CreateDirectory(data);
        StandInEngine.Configure(Path.Combine(root, "src", "StreamingAssets"), Path.Combine(root, "src", "Resources"), data);

        // The reader is a background thread, so it never keeps the process alive. When standard
        // input ends, ReadLine returns null and only the reader stops; frames go on until quit.
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) Lines.Enqueue(l); }) { IsBackground = true }.Start();
        // The chosen assembly's initialize methods run once, after Configure and before the first
        // frame.
        StandInEngine.RunInitializeMethods(Assembly.Load(which == "game" ? "LordeZa" : "LordeZa.Launcher"));

        // next is the absolute time the next frame is due, so sleeping only the remainder keeps
        // the average at 60 frames a second, and a late frame skips the sleep to catch up.
        // Example: due at 0.05 s with 0.045 s elapsed, it sleeps 0.005 s.
        var clock = Stopwatch.StartNew();
        double next = 0;
        do
        {
            // While holding, no line is read. Otherwise every queued line is applied in this
            // frame, stopping right after one that sets a hold, so the lines after a "wait" wait
            // for it.
            if (_holdFrames > 0) _holdFrames--;
            else while (_holdFrames == 0 && Lines.TryDequeue(out string line)) Apply(line.Trim());
            StandInEngine.Frame(FrameTime);
            next += FrameTime;
            double wait = next - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        } while (!StandInEngine.QuitRequested);
        return 0;
    }

    static void Apply(string line)
    {
        // The first word is the command, and everything after the first space stays together as
        // its argument.
        string[] p = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 0) return;
        string rest = p.Length > 1 ? p[1] : "";
        switch (p[0])
        {
            case "quit": Application.Quit(); break;
            // Seconds are parsed in the invariant culture, with a dot as the decimal mark, and
            // truncated to whole frames. "wait 0.5" holds about 30 frames, and anything under one
            // frame holds none.
            case "wait": _holdFrames = (int)(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture) / FrameTime); break;
            case "screen": PrintScreen(); break;
            case "key":
                // Names match KeyCode members ignoring case, so "key space" taps KeyCode.Space.
                if (Enum.TryParse(rest, true, out KeyCode key)) StandInEngine.TapKey(key);
                else Console.WriteLine("NO_SUCH_KEY " + rest);
                break;
            case "mouse":
                string[] xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                StandInEngine.ClickMouse(float.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture));
                break;
            case "scroll": StandInEngine.ScrollMouse(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)); break;
            case "drag":
                // The argument order is button, then x and y, as in "drag 0 100 200".
                string[] bxy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                StandInEngine.HoldMouse(int.Parse(bxy[0]), float.Parse(bxy[1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(bxy[2], System.Globalization.CultureInfo.InvariantCulture));
                break;
            case "release": StandInEngine.ReleaseMouse(int.Parse(rest)); break;
            case "click": Click(rest); break;
            case "type":
                // Only the first space separates, so the target name can't contain spaces while
                // the text may.
                string[] nt = rest.Split(' ', 2);
                GameObject target = Find(nt[0]);
                // An input field found under the target is preferred; the slider is used only when
                // there is none.
                InputField field = target?.GetComponentInChildren<InputField>();
                Slider slider = target?.GetComponentInChildren<Slider>();
                if (field == null && slider == null) { Console.WriteLine("NO_SUCH_OBJECT " + nt[0]); break; }
                string text = nt.Length > 1 ? nt[1] : "";
                if (field == null)
                {
                    // As a drag in Unity: the value is set (raising onValueChanged) under a press on the slider, released the next frame.
                    if (!slider.interactable) { Console.WriteLine("NOT_INTERACTABLE " + nt[0]); break; }
                    // Unity's Slider clamps the set value to its range and rounds it when
                    // wholeNumbers is on.
                    slider.value = float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
                    StandInEngine.ClickMouseOn(slider.gameObject);
                    Console.WriteLine("TYPE " + nt[0]);
                    break;
                }
                // Both events are given the text read back from the field, end-edit first and then
                // submit.
                field.text = text;
                field.onEndEdit.Invoke(field.text);
                field.onSubmit.Invoke(field.text);
                Console.WriteLine("TYPE " + nt[0]);
                break;
            default: Console.WriteLine("UNKNOWN_COMMAND " + line); break;
        }
    }

    static GameObject Find(string name)
    {
        // FindObjectsOfType returns only active objects, in no set order, so with duplicate names
        // whichever comes first wins. The text fallback is a case-sensitive substring test.
        foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
            if (t.gameObject.name == name) return t.gameObject;
        // Else the first text that shows it (a row's label): its click reaches the row.
        foreach (Text x in UnityEngine.Object.FindObjectsOfType<Text>())
            if (x.text.Contains(name)) return x.gameObject;
        return null;
    }

    // The click goes to the object's click handlers, or to the nearest parent that has some, as Unity's event system does.
    static void Click(string name)
    {
        GameObject go = Find(name);
        if (go == null) { Console.WriteLine("NO_SUCH_OBJECT " + name); return; }
        // ExecuteHierarchy returns the object that handled the click, or null, and that picks the
        // CLICK or NOT_CLICKABLE reply.
        var e = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, pointerPress = go };
        Console.WriteLine((ExecuteEvents.ExecuteHierarchy(go, e, ExecuteEvents.pointerClickHandler) != null ? "CLICK " : "NOT_CLICKABLE ") + name);
    }

    // The plain-text view: active texts, fields, sliders, buttons and toggles in hierarchy order, indented under each other.
    static void PrintScreen()
    {
        Console.WriteLine("SCREEN");
        // Only root objects start a walk, each at depth 1, which indents their lines by two
        // spaces.
        foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
            if (t.parent == null) PrintTree(t, 1);
        Console.WriteLine("END_SCREEN");
    }

    static void PrintTree(Transform t, int depth)
    {
        // An inactive object hides its whole subtree.
        if (!t.gameObject.activeInHierarchy) return;
        string line = Describe(t, out bool ownsChildren);
        if (line != null) Console.WriteLine(new string(' ', 2 * depth) + line);
        // A widget's line already carries its children's text through Label, so its subtree is not
        // walked. Children of an unprinted object keep its depth, so empty containers add no
        // indentation.
        if (ownsChildren) return;
        for (int i = 0; i < t.childCount; i++) PrintTree(t.GetChild(i), line != null ? depth + 1 : depth);
    }

    static string Describe(Transform t, out bool ownsChildren)
    {
        // True for the four widget kinds below. It turns false before the plain-text check, so
        // text objects and unmatched objects still let their children print.
        ownsChildren = true;
        string name = t.gameObject.name;
        var input = t.GetComponent<InputField>();
        // Shows the text as displayed and, when the field is empty, the placeholder in
        // parentheses, e.g. [input ChatInput] "" (hint).
        if (input != null && input.enabled)
            return $"[input {name}] \"{Clip(input.textComponent != null ? input.textComponent.text : input.text)}\"" + (input.text.Length == 0 && input.placeholder is Text ph ? $" ({Clip(ph.text)})" : "");
        var toggle = t.GetComponent<Toggle>();
        if (toggle != null && toggle.enabled) return $"[{(toggle.isOn ? "x" : " ")}] {name} {Label(t)}".TrimEnd();
        var slider = t.GetComponent<Slider>();
        // The 0.## format drops trailing zeros: 0.5 prints as 0.5 and 3 as 3.
        if (slider != null && slider.enabled) return $"[slider {name}] {slider.value:0.##} ({slider.minValue:0.##}..{slider.maxValue:0.##})";
        var button = t.GetComponent<Button>();
        if (button != null && button.enabled) return $"[button {name}{(button.interactable ? "" : ", off")}] {Label(t)}".TrimEnd();
        ownsChildren = false;
        var text = t.GetComponent<Text>();
        if (text != null && text.enabled && !string.IsNullOrWhiteSpace(text.text)) return $"{name}: \"{Clip(text.text)}\"";
        return null;
    }

    static string Label(Transform t)
    {
        var parts = new List<string>();
        // GetComponentsInChildren includes the object itself and skips inactive children by
        // default. The parts are joined with " | ".
        foreach (Text x in t.GetComponentsInChildren<Text>())
            if (x.enabled && !string.IsNullOrWhiteSpace(x.text)) parts.Add(Clip(x.text));
        return parts.Count == 0 ? "" : "\"" + string.Join(" | ", parts) + "\"";
    }

    static string Clip(string s)
    {
        // Carriage returns are dropped and line feeds become " / ", so each entry stays on one
        // line. Past 100 characters the text is cut to 100 plus an ellipsis.
        s = (s ?? "").Replace("\r", "").Replace("\n", " / ");
        return s.Length > 100 ? s.Substring(0, 100) + "…" : s;
    }
}
