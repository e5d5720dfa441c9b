// Stand-in for the game's EditorLogic/ShipConstruct, TimeWarp and ScreenMessages (which print to the console).
using System.Collections.Generic;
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
