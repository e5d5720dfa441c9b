// Stand-in for the game's KSPAddon attribute: marks a MonoBehaviour the game creates when a scene loads.
using System;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { AllGameScenes = -5, EditorAny = -3, MainMenu = 2, SpaceCentre = 5, Flight = 7, FlightAndEditor = -6 }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}
