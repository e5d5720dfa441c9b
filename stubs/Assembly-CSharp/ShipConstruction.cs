// Stand-in for the game's ship loading and launch (ShipConstruction, FlightDriver) and the pilot's input
// (FlightInputHandler).
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public static class ShipConstruction
{
    /// <summary>A .craft is a ConfigNode of PART nodes (`part = NAME_ID`, `pos`, MODULE nodes): each part is built
    /// from its config as PartLoader does, each craft MODULE is loaded into the part's module of that name (persistent
    /// fields, then OnLoad), and the part is placed; in the editor it is started there. Null when a part is unknown.</summary>
    public static ShipConstruct LoadShip(string path)
    {
        ConfigNode craft = ConfigNode.Load(path);
        if (craft == null) return null;
        var ship = new ShipConstruct();
        foreach (ConfigNode pn in craft.GetNodes("PART"))
        {
            string id = pn.GetValue("part") ?? "";
            AvailablePart ap = PartLoader.getPartInfoByName(id.Contains("_") ? id.Substring(0, id.LastIndexOf('_')) : id);
            if (ap == null) return null;
            Part p = PartLoader.BuildPart(ap);
            foreach (ConfigNode mn in pn.GetNodes("MODULE")) p.Modules.Find(m => m.moduleName == mn.GetValue("name"))?.Load(mn);
            float[] pos = (pn.GetValue("pos") ?? "0,0,0").Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            p.transform.position = new Vector3(pos[0], pos[1], pos[2]);
            ship.parts.Add(p);
        }
        if (HighLogic.LoadedSceneIsEditor) foreach (Part p in ship.parts) p.StartModules(PartModule.StartState.Editor);
        return ship;
    }
}

public static class FlightDriver
{
    /// <summary>Loads the Flight scene with a vessel of the craft's parts on the pad, flown with the pilot's input.</summary>
    public static void StartWithNewLaunch(string fullFilePath, string flagURL, string launchSiteName, object manifest)
    {
        HighLogic.LoadScene(GameScenes.FLIGHT);
        ShipConstruct ship = ShipConstruction.LoadShip(fullFilePath);
        Vessel v = ship.parts[0].gameObject.AddComponent<Vessel>();
        v.vesselName = Path.GetFileNameWithoutExtension(fullFilePath);
        v.parts = ship.parts;
        v.rootPart = ship.parts[0];
        v.ctrlState = FlightInputHandler.state;
        foreach (Part p in v.parts) p.vessel = v;
        FlightGlobals.ActiveVessel = v;
        foreach (Part p in v.parts) p.StartModules(PartModule.StartState.PreLaunch);
    }
}

public static class FlightInputHandler
{
    public static FlightCtrlState state = new FlightCtrlState();
}
