// Stand-in for the game (Assembly-CSharp): the map view, its camera, each vessel's map object and
// map node, and the stock vessel-type icon.
using System;
using System.Collections.Generic;
using KSP.UI.Screens.Mapview;
using UnityEngine;
using UnityEngine.UI;

// The map view of a scene: each vessel's map object in scaled space and its node on an overlay
// canvas, placed each frame at the vessel's screen point and active only while the map shows it.
public class MapView : MonoBehaviour
{
    public static bool MapIsEnabled;

    private GameObject canvas;

    public void Build(List<Vessel> vessels)
    {
        canvas = new GameObject("MapNodes", typeof(RectTransform));
        canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        foreach (Vessel v in vessels)
        {
            GameObject mo = new GameObject("MapObject " + v.vesselName);
            mo.transform.SetParent(transform, false);
            MapObject obj = mo.AddComponent<MapObject>();
            obj.vessel = v;

            GameObject node = new GameObject(v.vesselName, typeof(RectTransform));
            node.transform.SetParent(canvas.transform, false);
            ((RectTransform)node.transform).sizeDelta = new Vector2(24f, 24f);
            MapNode mn = node.AddComponent<MapNode>();
            VesselIconSprite.MakeIcon(node.transform, "VesselIcon", v.vesselType);
            node.SetActive(false);

            obj.uiNode = mn;
            v.mapObject = obj;
        }
        Place();
    }

    private void Update()
    {
        Place();
    }

    private void Place()
    {
        Camera cam = PlanetariumCamera.Camera;
        double ut = Planetarium.GetUniversalTime();
        Vector3 mouse = Input.mousePosition;
        foreach (Vessel v in FlightGlobals.Vessels)
        {
            if (v == null || v.mapObject == null) continue;
            Vector3d world = v.orbit != null ? v.orbit.getPositionAtUT(ut) : (Vector3d)v.transform.position;
            Vector3 scaled = (Vector3)ScaledSpace.LocalToScaledSpace(world);
            v.mapObject.transform.position = scaled;

            Vector3 sp = cam != null ? cam.WorldToScreenPoint(scaled) : Vector3.zero;
            bool show = MapIsEnabled && cam != null && cam.enabled && sp.z > 0f;
            MapNode node = v.mapObject.uiNode;
            if (node != null)
            {
                if (node.gameObject.activeSelf != show) node.gameObject.SetActive(show);
                if (show) node.transform.position = new Vector3(sp.x, sp.y, 0f);
            }
            if (v.orbitRenderer != null)
            {
                // The map camera's target has the focus; the mouse is over a line near its vessel.
                v.orbitRenderer.isFocused = PlanetariumCamera.fetch != null && PlanetariumCamera.fetch.target == v.mapObject;
                v.orbitRenderer.mouseOver = show && new Vector2(sp.x - mouse.x, sp.y - mouse.y).sqrMagnitude < 144f;
            }
        }
    }

    private void OnDestroy()
    {
        if (canvas != null) Destroy(canvas);
    }
}

// A vessel's object in scaled space, with its node on the map.
public class MapObject : MonoBehaviour
{
    public Vessel vessel;
    public MapNode uiNode;
}

// The map camera: a perspective camera in scaled space, and what it follows.
public class PlanetariumCamera : MonoBehaviour
{
    public static PlanetariumCamera fetch;
    public static Camera Camera;

    public MapObject target;

    private void OnDestroy()
    {
        if (fetch == this)
        {
            fetch = null;
            Camera = null;
        }
    }
}

// The stock vessel icon: a placeholder sprite per vessel type, tinted by type.
public class VesselIconSprite : MonoBehaviour
{
    private static readonly Dictionary<VesselType, Sprite> Sprites = new Dictionary<VesselType, Sprite>();

    public static Color StockTint(VesselType t)
    {
        switch (t)
        {
            case VesselType.Ship: return new Color(1f, 0.85f, 0.3f);
            case VesselType.Plane: return new Color(0.5f, 0.9f, 1f);
            case VesselType.Probe: return new Color(0.8f, 0.5f, 1f);
            case VesselType.Lander: return new Color(1f, 0.6f, 0.3f);
            case VesselType.Rover: return new Color(0.6f, 1f, 0.5f);
            case VesselType.Station: return new Color(0.4f, 0.7f, 1f);
            case VesselType.Base: return new Color(0.9f, 0.7f, 0.5f);
            case VesselType.Relay: return new Color(0.4f, 1f, 0.8f);
            case VesselType.EVA: return Color.white;
            case VesselType.Debris: return new Color(0.6f, 0.6f, 0.6f);
            case VesselType.Flag: return new Color(1f, 0.4f, 0.4f);
            default: return new Color(0.8f, 0.8f, 0.8f);
        }
    }

    // The stock art is not here: each type's sprite is a blank white placeholder, told apart by
    // its name and tint.
    public static Sprite StockSprite(VesselType t)
    {
        Sprite s;
        if (Sprites.TryGetValue(t, out s) && s != null) return s;
        const int n = 32;
        Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        tex.name = "stock " + t;
        Color32[] px = new Color32[n * n];
        for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
        tex.SetPixels32(px);
        tex.Apply(false, false);
        s = Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f));
        s.name = "stock " + t;
        Sprites[t] = s;
        return s;
    }

    // A child picture named name under parent: the stock sprite and tint, 24 x 24.
    public static Image MakeIcon(Transform parent, string name, VesselType t)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Image img = go.AddComponent<Image>();
        img.sprite = StockSprite(t);
        img.color = StockTint(t);
        img.rectTransform.sizeDelta = new Vector2(24f, 24f);
        go.AddComponent<VesselIconSprite>();
        return img;
    }
}

namespace KSP.UI.Screens.Mapview
{
    // A vessel's node on the map: its GameObject holds the icon picture.
    public class MapNode : MonoBehaviour
    {
    }
}
