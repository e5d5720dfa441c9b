// The start: does the game's part (loads GameData, loads a scene, steps frames, feeds the player's input)
// and prints what the player would see.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using KSP.Localization;
using UnityEngine;

var argv = args.ToList();
bool auto = argv.Remove("--autotest");
int r = argv.IndexOf("--root");
string root = r >= 0 ? argv[r + 1] : Directory.GetCurrentDirectory();
if (r >= 0) argv.RemoveRange(r, 2);
CultureInfo.CurrentCulture = new CultureInfo("en-US"); // the player's locale
KSPUtil.ApplicationRootPath = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
string dir = KSPUtil.ApplicationRootPath + "GameData/GaldeRo/";
string craft = KSPUtil.ApplicationRootPath + "Ships/VAB/GaldeRoTest.craft";
// The loading screen: parts compiled from GameData; the plugins beside the program are loaded on the way.
Console.WriteLine("Parts loaded: " + string.Join(", ", PartLoader.LoadedPartsList.Select(p => p.name)));
var inv = CultureInfo.InvariantCulture;
string command = argv.Count > 0 ? argv[0] : "selftest";
List<Part> parts = new List<Part>();

switch (command)
{
    case "selftest":
        if (auto) { File.WriteAllText(dir + "autotest.marker", ""); File.Delete(dir + "flight.log"); }
        File.Delete(dir + "selftest.log");
        HighLogic.LoadScene(GameScenes.MAINMENU);
        for (int f = 0; f < 20000 && !(File.Exists(dir + "selftest.log") && File.ReadLines(dir + "selftest.log").Any(l => l.EndsWith("==== 自检结束 ===="))); f++) EngineLoop.Frame();
        // The probe's throttle schedule runs to 45 s of game time, then shuts the engine down.
        while (auto && Time.time < 50f) EngineLoop.Frame();
        File.Delete(dir + "autotest.marker");
        Console.WriteLine(File.ReadAllText(dir + "selftest.log"));
        if (auto && File.Exists(dir + "flight.log")) Console.WriteLine(File.ReadAllText(dir + "flight.log"));
        return;
    case "editor":
        MainMenu();
        HighLogic.LoadScene(GameScenes.EDITOR);
        EditorLogic.fetch.ship = ShipConstruction.LoadShip(craft);
        parts = EditorLogic.fetch.ship.parts;
        break;
    case "flight":
        MainMenu();
        Launch(craft);
        break;
    default:
        Console.WriteLine("usage: selftest [--autotest] | editor [steps…] | flight [steps…]  [--root DIR]");
        return;
}
EngineLoop.Frame();
Show(command == "editor");

for (int k = 1; k < argv.Count; k++)
{
    string s = argv[k];
    int from = k;
    switch (s)
    {
        case "event": ModuleOf(argv[++k], argv[++k]).Events[argv[k]].Invoke(); break;
        case "action": ModuleOf(argv[++k], argv[++k]).Actions[argv[k]].Invoke(new KSPActionParam(KSPActionGroup.None, KSPActionType.Activate)); break;
        case "click": ScreenTrace.QueueClick(argv[++k]); break;
        case "slide": ScreenTrace.QueueSlide(argv[++k], float.Parse(argv[++k], inv)); break;
        case "type": ScreenTrace.QueueType(argv[++k], argv[++k]); break;
        case "key":
            string[] chord = argv[++k].Split('+');
            ScreenTrace.QueueKey((KeyCode)Enum.Parse(typeof(KeyCode), chord[^1], true), chord.Contains("ctrl", StringComparer.OrdinalIgnoreCase));
            break;
        case "hover":
            // Two numbers are a window point; anything else is a caption.
            if (k + 2 < argv.Count && float.TryParse(argv[k + 1], NumberStyles.Float, inv, out float hx) && float.TryParse(argv[k + 2], NumberStyles.Float, inv, out float hy)) { ScreenTrace.QueueHover(hx, hy); k += 2; }
            else ScreenTrace.QueueHover(argv[++k]);
            break;
        case "throttle": FlightInputHandler.state.mainThrottle = float.Parse(argv[++k], inv); break;
        case "pitch": FlightInputHandler.state.pitch = float.Parse(argv[++k], inv); break;
        case "yaw": FlightInputHandler.state.yaw = float.Parse(argv[++k], inv); break;
        case "roll": FlightInputHandler.state.roll = float.Parse(argv[++k], inv); break;
        case "launch":
            // The editor's Launch button: the ship saved as a craft, then flown.
            string launched = KSPUtil.ApplicationRootPath + "Ships/VAB/GaldeRoLaunch.craft";
            EditorLogic.fetch.ship.SaveShip().Save(launched);
            Launch(launched);
            break;
        case "alt": Flying().altitude = double.Parse(argv[++k], inv); break;
        case "mach": Flying().mach = double.Parse(argv[++k], inv); break;
        case "frames": for (int n = int.Parse(argv[++k]); n > 0; n--) EngineLoop.Frame(); break;
        case "show": Console.WriteLine("--- screen ---\n" + string.Join("\n", ScreenTrace.Lines)); continue;
        default: Console.WriteLine("unknown step " + s); return;
    }
    Console.WriteLine("> " + string.Join(" ", argv.Skip(from).Take(k + 1 - from)));
    EngineLoop.Frame();
    if (s == "event" || s == "action" || s == "frames" || s == "launch") Show();
}

// The game boots into the main menu, whose addons run their first frames before the player goes on.
void MainMenu()
{
    HighLogic.LoadScene(GameScenes.MAINMENU);
    EngineLoop.Frame();
    EngineLoop.Frame();
}

// A flight of the craft on the pad, staged: the player lights the engines.
void Launch(string path)
{
    FlightDriver.StartWithNewLaunch(path, "", "LaunchPad", null);
    parts = FlightGlobals.ActiveVessel.parts;
    foreach (Part p in parts) foreach (PartModule m in p.Modules) if (m is ModuleEngines e) e.Activate();
}

PartModule ModuleOf(string part, string member)
{
    return parts.Where(p => p.partInfo.name == part).SelectMany(p => p.Modules)
        .First(m => m.Events.Contains(member) || m.Actions[member] != null);
}

Vessel Flying()
{
    Vessel v = FlightGlobals.ActiveVessel;
    v.situation = Vessel.Situations.FLYING;
    return v;
}

// The part action window of each part: shown fields (name through the localizer, value with its format and
// units) and buttons, with the part's mass and cost; with info, the part list's info of each module (GetInfo).
void Show(bool info = false)
{
    bool flight = HighLogic.LoadedSceneIsFlight;
    foreach (Part p in parts)
    {
        float cost = p.partInfo.cost + p.GetModuleCosts(p.partInfo.cost);
        Console.WriteLine($"[{Localizer.Format(p.partInfo.title)}]  mass {p.prefabMass + p.GetModuleMass(p.prefabMass):F3} t  cost {cost:N0}");
        foreach (PartModule m in p.Modules)
        {
            if (info) foreach (string l in Regex.Replace(m.GetInfo(), "<[^>]*>", "").Split('\n', StringSplitOptions.RemoveEmptyEntries)) Console.WriteLine("  | " + l);
            foreach (BaseField f in m.Fields)
            {
                if (!(flight ? f.guiActive : f.guiActiveEditor)) continue;
                object v = f.GetValue(m);
                string text = v is IFormattable x && !string.IsNullOrEmpty(f.guiFormat) ? x.ToString(f.guiFormat, inv) : Convert.ToString(v, inv);
                Console.WriteLine($"  {Localizer.Format(f.guiName)}: {text} {f.guiUnits}".TrimEnd());
            }
            foreach (BaseEvent e in m.Events)
                if (e.active && (flight ? e.guiActive : e.guiActiveEditor)) Console.WriteLine($"  [{Localizer.Format(e.guiName)}]");
        }
        // What the player hears: each playing sound layer's clip, volume and pitch.
        var heard = p.GetComponentsInChildren<AudioSource>().Where(a => a.isPlaying).Select(a => $"{a.clip.name} {a.volume:F2}@{a.pitch:F2}");
        if (heard.Any()) Console.WriteLine("  sound: " + string.Join(" | ", heard));
    }
}
