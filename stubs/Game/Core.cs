// Stand-in for the game (Assembly-CSharp): add-on startup, scenes, the loaded game and its flight
// state, the install path, and the game's events.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// A plain no-argument callback, as the toolbar and the void events take.
public delegate void Callback();

// Marks a MonoBehaviour the game creates on entering the scene named by startup.
[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        EveryScene,
        SpaceCentre,
        Flight,
        TrackingStation
    }

    public Startup startup;
    // Created on the first entry into the scene only.
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public enum GameScenes
{
    LOADING,
    MAINMENU,
    SPACECENTER,
    FLIGHT,
    TRACKSTATION
}

// What the host sets: the save, the loaded game, the scene and the GUI skin.
public static class HighLogic
{
    public static string SaveFolder = "";
    public static Game CurrentGame;
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    public static GUISkin Skin;
}

// A loaded save: the GAME node of persistent.sfs.
public class Game
{
    public FlightState flightState;

    public Game(ConfigNode node)
    {
        ConfigNode fs = node.GetNode("FLIGHTSTATE");
        flightState = new FlightState(fs ?? new ConfigNode("FLIGHTSTATE"));
    }
}

// The FLIGHTSTATE node: the time, the active vessel's index and every saved vessel.
public class FlightState
{
    public double universalTime;
    public int activeVesselIdx;
    public List<ProtoVessel> protoVessels = new List<ProtoVessel>();

    public FlightState(ConfigNode node)
    {
        double.TryParse(node.GetValue("UT"), NumberStyles.Float, CultureInfo.InvariantCulture, out universalTime);
        int.TryParse(node.GetValue("activeVessel"), NumberStyles.Integer, CultureInfo.InvariantCulture, out activeVesselIdx);
        foreach (ConfigNode v in node.GetNodes("VESSEL")) protoVessels.Add(new ProtoVessel(v));
    }
}

// The install folder, and the parsers for the vector values in config text.
public static class KSPUtil
{
    public static string ApplicationRootPath = "";

    public static double[] ParseNumbers(string text)
    {
        if (string.IsNullOrEmpty(text)) return new double[0];
        string[] parts = text.Split(',');
        double[] d = new double[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            d[i] = double.Parse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        return d;
    }

    public static Vector3 ParseVector3(string text, Vector3 fallback)
    {
        double[] d = ParseNumbers(text);
        return d.Length == 3 ? new Vector3((float)d[0], (float)d[1], (float)d[2]) : fallback;
    }

    public static Quaternion ParseQuaternion(string text)
    {
        double[] d = ParseNumbers(text);
        return d.Length == 4 ? new Quaternion((float)d[0], (float)d[1], (float)d[2], (float)d[3]) : Quaternion.identity;
    }

    public static Color ParseColor(string text, Color fallback)
    {
        double[] d = ParseNumbers(text);
        if (d.Length == 3) return new Color((float)d[0], (float)d[1], (float)d[2]);
        if (d.Length == 4) return new Color((float)d[0], (float)d[1], (float)d[2], (float)d[3]);
        return fallback;
    }
}

// An event without data: keeps its handlers and calls each one when fired.
public class EventVoid
{
    public delegate void OnEvent();

    private readonly string name;
    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public EventVoid(string name) { this.name = name; }

    public void Add(OnEvent handler)
    {
        if (!handlers.Contains(handler)) handlers.Add(handler);
    }

    public void Remove(OnEvent handler) { handlers.Remove(handler); }

    public void Fire()
    {
        // A copy, so a handler may add or remove handlers; one failing handler does not stop the rest.
        foreach (OnEvent h in handlers.ToArray())
        {
            try { h(); }
            catch (Exception e) { Debug.LogError("Event " + name + ": " + e); }
        }
    }
}

// An event with one value.
public class EventData<T>
{
    public delegate void OnEvent(T data);

    private readonly string name;
    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public EventData(string name) { this.name = name; }

    public void Add(OnEvent handler)
    {
        if (!handlers.Contains(handler)) handlers.Add(handler);
    }

    public void Remove(OnEvent handler) { handlers.Remove(handler); }

    public void Fire(T data)
    {
        foreach (OnEvent h in handlers.ToArray())
        {
            try { h(data); }
            catch (Exception e) { Debug.LogError("Event " + name + ": " + e); }
        }
    }
}

public static class GameEvents
{
    public static readonly EventData<Vessel> onVesselWasModified = new EventData<Vessel>("onVesselWasModified");
    public static readonly EventData<Vessel> onVesselGoOnRails = new EventData<Vessel>("onVesselGoOnRails");
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>("onGameSceneLoadRequested");
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid("onGUIApplicationLauncherReady");
    public static readonly EventVoid onGUIApplicationLauncherDestroyed = new EventVoid("onGUIApplicationLauncherDestroyed");
}
