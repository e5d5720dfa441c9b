// Stand-in for the game's EditorLogic/ShipConstruct, TimeWarp and ScreenMessages (which print to the console).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>The editor scene's object; fetch is set while it lives.</summary>
public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch;
    public ShipConstruct ship = new ShipConstruct();

    void Awake() { fetch = this; }
    void OnDestroy() { if (ReferenceEquals(fetch, this)) fetch = null; }
}

public class ShipConstruct
{
    public List<Part> parts = new List<Part>();
    public List<Part> Parts => parts;

    /// <summary>The ship as a .craft: a PART node per part (`part = NAME_ID`, `pos`) holding each module's Save.</summary>
    public ConfigNode SaveShip()
    {
        var craft = new ConfigNode("root");
        foreach (Part p in parts)
        {
            ConfigNode pn = craft.AddNode("PART");
            Vector3 pos = p.transform.position;
            pn.SetValue("part", p.partInfo.name + "_" + p.flightID, true);
            pn.SetValue("pos", string.Join(",", new[] { pos.x, pos.y, pos.z }.Select(f => f.ToString(CultureInfo.InvariantCulture))), true);
            foreach (PartModule m in p.Modules) m.Save(pn.AddNode("MODULE"));
        }
        return craft;
    }
}

public static class TimeWarp
{
    public static float deltaTime => Time.deltaTime;
    public static float fixedDeltaTime => Time.fixedDeltaTime;
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public static class ScreenMessages
{
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        System.Console.WriteLine("[Screen] " + message);
    }
}
