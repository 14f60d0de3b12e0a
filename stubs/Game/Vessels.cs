// Stand-in for the game (Assembly-CSharp): vessels, parts and part modules, the saved vessels
// (ProtoVessel, ProtoPartSnapshot), the part definitions (AvailablePart, PartLoader) and
// FlightGlobals.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public enum VesselType
{
    Ship,
    Plane,
    Probe,
    Lander,
    Rover,
    Station,
    Base,
    Relay,
    EVA,
    Debris,
    Flag,
    SpaceObject,
    Unknown
}

// Something the player can target.
public interface ITargetable
{
    Vessel GetVessel();
}

// A vessel in the scene. Its transform sits at its world position (relative to the active vessel), moved
// along its orbit each frame; a loaded vessel has its parts as child objects.
public class Vessel : MonoBehaviour, ITargetable
{
    public enum State
    {
        INACTIVE,
        ACTIVE,
        DEAD
    }

    public enum Situations
    {
        LANDED,
        SUB_ORBITAL,
        ORBITING,
        ESCAPING
    }

    public Guid id;
    public string vesselName = "";
    public VesselType vesselType;
    public bool loaded;
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public State state = State.INACTIVE;
    public Situations situation = Situations.ORBITING;
    public OrbitDriver orbitDriver;
    public OrbitRendererBase orbitRenderer;
    public MapObject mapObject;
    public ProtoVessel protoVessel;

    public Orbit orbit { get { return orbitDriver != null ? orbitDriver.orbit : null; } }

    // The reference part's transform, which the vessel's orientation is read from.
    public Transform ReferenceTransform { get; set; }

    public Vessel GetVessel() { return this; }

    private void Update()
    {
        UpdatePosition();
    }

    // The world's origin follows the active vessel, as the game's does, so the parts of loaded
    // vessels keep their float precision.
    public void UpdatePosition()
    {
        if (orbit == null) return;
        double ut = Planetarium.GetUniversalTime();
        Vector3d at = orbit.getPositionAtUT(ut);
        Vessel a = FlightGlobals.ActiveVessel;
        if (a != null && a.orbit != null) at -= a.orbit.getPositionAtUT(ut);
        transform.position = (Vector3)at;
    }

    // Builds the parts from the saved snapshots: a copy of each part's prefab at its saved
    // position, rotation and mirroring.
    public void Load()
    {
        if (loaded || protoVessel == null) return;
        Part[] bySnap = new Part[protoVessel.protoPartSnapshots.Count];
        for (int i = 0; i < bySnap.Length; i++)
        {
            ProtoPartSnapshot snap = protoVessel.protoPartSnapshots[i];
            if (snap.partInfo == null)
            {
                Debug.LogWarning("No part definition '" + snap.partName + "' for " + vesselName + ".");
                continue;
            }
            Part p = PartLoader.MakePart(snap.partInfo);
            p.transform.SetParent(transform, false);
            p.transform.localPosition = snap.position;
            p.transform.localRotation = snap.rotation;
            if (snap.mirror.x != 0f && snap.mirror.y != 0f && snap.mirror.z != 0f && p.transform.childCount > 0)
                p.transform.GetChild(0).localScale = snap.mirror;
            p.flightID = snap.flightID;
            bySnap[i] = p;
            parts.Add(p);
        }
        if (parts.Count == 0) return;
        int root = protoVessel.rootIndex;
        rootPart = root >= 0 && root < bySnap.Length && bySnap[root] != null ? bySnap[root] : parts[0];
        ReferenceTransform = rootPart.transform;
        foreach (Part p in parts)
            if (p.flightID == protoVessel.refTransform) ReferenceTransform = p.transform;
        loaded = true;
    }

    // Destroys the parts; the vessel stays, on its orbit.
    public void Unload()
    {
        foreach (Part p in parts) if (p != null) Destroy(p.gameObject);
        parts.Clear();
        rootPart = null;
        ReferenceTransform = null;
        loaded = false;
    }
}

public class Part : MonoBehaviour
{
    public List<PartModule> Modules = new List<PartModule>();
    public AvailablePart partInfo;
    public uint flightID;
}

public class PartModule : MonoBehaviour
{
}

// An engine. Ignited, it gives its full thrust and shows a plume box behind the part.
public class ModuleEngines : PartModule
{
    public bool EngineIgnited;
    public float maxThrust = 100f;
    public float finalThrust;
    private GameObject plume;

    private void Update()
    {
        finalThrust = EngineIgnited ? maxThrust : 0f;
        bool burning = finalThrust > 0f;
        if (burning && plume == null) plume = MakePlume();
        if (plume != null && plume.activeSelf != burning) plume.SetActive(burning);
    }

    private GameObject MakePlume()
    {
        Vector3 size = Vector3.one;
        MeshFilter[] meshes = GetComponentsInChildren<MeshFilter>(true);
        if (meshes.Length > 0 && meshes[0].sharedMesh != null) size = meshes[0].sharedMesh.bounds.size;
        float length = size.y * 1.5f;
        GameObject go = new GameObject("plume");
        go.layer = gameObject.layer;
        go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(0f, -(size.y + length) * 0.5f, 0f);
        go.AddComponent<MeshFilter>().sharedMesh = PartLoader.BoxMesh("plume", new Vector3(size.x * 0.6f, length, size.z * 0.6f));
        go.AddComponent<MeshRenderer>().sharedMaterial = PartLoader.FlatMaterial(new Color(1f, 0.6f, 0.15f));
        return go;
    }
}

// Landing gear.
public class ModuleWheelBase : PartModule
{
}

// A part definition: a PART node of the config database, and the prefab built from it.
public class AvailablePart
{
    public string name = "";
    public Part partPrefab;
    public ConfigNode partConfig;
}

// Reads the PART nodes of the config database. A part is a box of the node's size and colour
// (child "model") with the modules its MODULE nodes name:
//     PART { name = tank  size = 1.25, 2, 1.25  color = 0.9, 0.55, 0.2  MODULE { name = ModuleEngines } }
public static class PartLoader
{
    public static readonly List<AvailablePart> LoadedPartsList = new List<AvailablePart>();

    public static AvailablePart getPartInfoByName(string name)
    {
        foreach (AvailablePart p in LoadedPartsList) if (p.name == name) return p;
        return null;
    }

    // Builds an inactive prefab for every PART node.
    public static void LoadParts()
    {
        foreach (AvailablePart old in LoadedPartsList)
            if (old.partPrefab != null) UnityEngine.Object.Destroy(old.partPrefab.gameObject);
        LoadedPartsList.Clear();
        foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("PART"))
        {
            AvailablePart info = new AvailablePart();
            info.name = n.GetValue("name") ?? "";
            info.partConfig = n;
            info.partPrefab = Build(info);
            info.partPrefab.gameObject.name = info.name + " (prefab)";
            info.partPrefab.gameObject.SetActive(false);
            LoadedPartsList.Add(info);
        }
    }

    // A live part built like the prefab.
    public static Part MakePart(AvailablePart info)
    {
        return Build(info);
    }

    private static Part Build(AvailablePart info)
    {
        ConfigNode cfg = info.partConfig;
        Vector3 size = KSPUtil.ParseVector3(cfg.GetValue("size"), Vector3.one);
        Color color = KSPUtil.ParseColor(cfg.GetValue("color"), Color.white);

        GameObject go = new GameObject(info.name);
        Part part = go.AddComponent<Part>();
        part.partInfo = info;

        GameObject model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = BoxMesh(info.name, size);
        model.AddComponent<MeshRenderer>().sharedMaterial = FlatMaterial(color);

        foreach (ConfigNode m in cfg.GetNodes("MODULE"))
        {
            string typeName = m.GetValue("name");
            Type t = typeName != null ? typeof(Part).Assembly.GetType(typeName, false) : null;
            if (t == null || !typeof(PartModule).IsAssignableFrom(t))
            {
                Debug.LogWarning("Part " + info.name + ": no module type '" + typeName + "'.");
                continue;
            }
            PartModule module = (PartModule)go.AddComponent(t);
            // The node's other values set the module's public fields of those names.
            foreach (ConfigNode.Value v in m.values)
            {
                var field = t.GetField(v.name);
                if (v.name == "name" || field == null) continue;
                field.SetValue(module, Convert.ChangeType(v.value, field.FieldType, CultureInfo.InvariantCulture));
            }
            part.Modules.Add(module);
        }
        return part;
    }

    // A box mesh of that size, centred on its origin.
    public static Mesh BoxMesh(string name, Vector3 size)
    {
        Mesh mesh = new Mesh();
        mesh.name = name;
        mesh.bounds = new Bounds(Vector3.zero, size);
        return mesh;
    }

    public static Material FlatMaterial(Color color)
    {
        Material m = new Material(Shader.Find("Standard"));
        m.color = color;
        return m;
    }
}

// A vessel as saved: a VESSEL node with its PART and ORBIT nodes.
public class ProtoVessel
{
    public Guid vesselID;
    public string vesselName = "";
    public VesselType vesselType = VesselType.Unknown;
    public Vessel.Situations situation = Vessel.Situations.ORBITING;
    public Vessel vesselRef;
    public List<ProtoPartSnapshot> protoPartSnapshots = new List<ProtoPartSnapshot>();
    public Orbit orbit;
    public Quaternion rotation = Quaternion.identity;
    // Loaded (parts built) when the flight scene starts.
    public bool loadedInFlight;
    // The flight id of the part the vessel is oriented by, and the root part's index.
    internal uint refTransform;
    internal int rootIndex;

    public ProtoVessel(ConfigNode node)
    {
        Guid.TryParse(node.GetValue("pid") ?? "", out vesselID);
        vesselName = node.GetValue("name") ?? "";
        Enum.TryParse(node.GetValue("type") ?? "", true, out vesselType);
        Enum.TryParse(node.GetValue("situation") ?? "", true, out situation);
        bool.TryParse(node.GetValue("loaded"), out loadedInFlight);
        uint.TryParse(node.GetValue("refTransform"), NumberStyles.Integer, CultureInfo.InvariantCulture, out refTransform);
        int.TryParse(node.GetValue("rootIndex"), NumberStyles.Integer, CultureInfo.InvariantCulture, out rootIndex);
        rotation = KSPUtil.ParseQuaternion(node.GetValue("rotation"));
        foreach (ConfigNode p in node.GetNodes("PART")) protoPartSnapshots.Add(new ProtoPartSnapshot(p));

        ConfigNode o = node.GetNode("ORBIT");
        if (o != null)
        {
            int body;
            int.TryParse(o.GetValue("body"), NumberStyles.Integer, CultureInfo.InvariantCulture, out body);
            if (body >= 0 && body < FlightGlobals.Bodies.Count)
            {
                orbit = new Orbit(Num(o, "inclination"), Num(o, "eccentricity"), Num(o, "semiMajorAxis"),
                    Num(o, "LAN"), Num(o, "argumentOfPeriapsis"), Num(o, "meanAnomalyAtEpoch"), Num(o, "epoch"),
                    FlightGlobals.Bodies[body]);
            }
            else Debug.LogWarning("Vessel " + vesselName + ": no body " + body + " for its orbit.");
        }
    }

    private static double Num(ConfigNode n, string key)
    {
        double d;
        double.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        return d;
    }

    // Makes the vessel object for this saved vessel, without parts.
    public Vessel Load()
    {
        GameObject go = new GameObject(vesselName);
        Vessel v = go.AddComponent<Vessel>();
        v.id = vesselID;
        v.vesselName = vesselName;
        v.vesselType = vesselType;
        v.situation = situation;
        v.protoVessel = this;
        go.transform.rotation = rotation;
        if (orbit != null)
        {
            v.orbitDriver = new OrbitDriver { orbit = orbit, orbitColor = VesselIconSprite.StockTint(vesselType) };
            v.orbitRenderer = new OrbitRendererBase();
        }
        v.UpdatePosition();
        vesselRef = v;
        return v;
    }
}

// A part as saved, placed relative to its vessel.
public class ProtoPartSnapshot
{
    public string partName = "";
    public AvailablePart partInfo;
    public uint flightID;
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    // Mirror scale per axis (-1 mirrors).
    internal Vector3 mirror = Vector3.one;

    public ProtoPartSnapshot(ConfigNode node)
    {
        partName = node.GetValue("name") ?? "";
        partInfo = PartLoader.getPartInfoByName(partName);
        uint.TryParse(node.GetValue("flightID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out flightID);
        position = KSPUtil.ParseVector3(node.GetValue("position"), Vector3.zero);
        rotation = KSPUtil.ParseQuaternion(node.GetValue("rotation"));
        mirror = KSPUtil.ParseVector3(node.GetValue("mirror"), Vector3.one);
    }
}

// The flight scene's vessels and bodies, as the host sets them.
public class FlightGlobals
{
    public static FlightGlobals fetch;
    public static bool ready;
    public static Vessel ActiveVessel;
    public static readonly List<Vessel> Vessels = new List<Vessel>();
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();

    public ITargetable VesselTarget;
}
