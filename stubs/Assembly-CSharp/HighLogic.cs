// Stand-in for the game's scene state (HighLogic, GameScenes): LoadScene drops the last scene's objects and
// creates the new scene's objects: the editor's EditorLogic and the scene's [KSPAddon] classes from every loaded assembly.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION }

public partial class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsEditor { get { return LoadedScene == GameScenes.EDITOR; } }
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    public static Game CurrentGame;
    public static string SaveFolder = "";
    public static GUISkin Skin = new GUISkin();

    static readonly HashSet<Type> _createdOnce = new HashSet<Type>();

    public static void LoadScene(GameScenes scene)
    {
        // The old scene is torn down and the new scene's objects are created at once, inside this
        // call, whereas the game loads a scene over later frames.
        EngineLoop.DestroySceneObjects();
        LoadedScene = scene;
        if (scene == GameScenes.EDITOR) new GameObject("EditorLogic").AddComponent<EditorLogic>();
        foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
        {
            Type[] types;
            try { types = a.assembly.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types; }
            foreach (Type t in types)
            {
                var addon = t == null ? null : (KSPAddon)Attribute.GetCustomAttribute(t, typeof(KSPAddon));
                if (addon == null || !typeof(MonoBehaviour).IsAssignableFrom(t) || !Runs(addon.startup, scene)) continue;
                if (addon.once && !_createdOnce.Add(t)) continue;
                new GameObject(t.Name).AddComponent(t);
            }
        }
    }

    static bool Runs(KSPAddon.Startup s, GameScenes scene)
    {
        switch (s)
        {
            case KSPAddon.Startup.MainMenu: return scene == GameScenes.MAINMENU;
            case KSPAddon.Startup.SpaceCentre: return scene == GameScenes.SPACECENTER;
            case KSPAddon.Startup.Flight: return scene == GameScenes.FLIGHT;
            case KSPAddon.Startup.EditorAny: return scene == GameScenes.EDITOR;
            case KSPAddon.Startup.FlightAndEditor: return scene == GameScenes.FLIGHT || scene == GameScenes.EDITOR;
            case KSPAddon.Startup.AllGameScenes: return scene > GameScenes.MAINMENU;
            default: return false;
        }
    }
}
