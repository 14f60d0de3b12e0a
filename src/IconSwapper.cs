/*
 * Puts the cached vessel icons in place of the stock pictures: on the map nodes in flight while
 * the map view is open, and always in the tracking station, whose vessel list is covered too.
 * Each frame, after the game's own UI has run, every vessel's picture is found through IconLocator
 * and shows either its cached icon, sized, turned, tinted and faded as the settings say, or its
 * stock picture. What was changed on a picture is remembered, so the stock look is put back when
 * the plug-in is switched off, when the picture's vessel loses its icon, and when the scene goes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.UI;

namespace RealShipIcons
{
    public abstract class IconSwapper : MonoBehaviour
    {
        /// <summary>
        /// On-screen size in pixels of a stock map icon, measured from the first stock picture
        /// seen; 0 until then.
        /// </summary>
        internal static float BaseIconPx;
        /// <summary>
        /// Vessels whose map icon is shown now, stock or captured.
        /// </summary>
        internal static readonly HashSet<Guid> ShownIds = new HashSet<Guid>();
        /// <summary>
        /// The active vessel while its map icon is visible, else Guid.Empty.
        /// </summary>
        internal static Guid VisibleActiveId;

        // The icon under the mouse grows by this much.
        private const float HoverGrowth = 1.4f;

        /// <summary>
        /// Only the tracking station scans its vessel list; it also shows its map at all times.
        /// </summary>
        protected virtual bool ScanList { get { return false; } }

        // A picture this class changed: how it looked before, and what it shows now.
        private sealed class Swap
        {
            public Graphic Picture;
            public Sprite StockSprite;
            public Texture StockTexture;
            public Color StockColor;
            public Vector2 StockSize;
            public Quaternion StockRotation;
            public bool StockEnabled;
            // The held icon the texture was made from, with the picture settings of that time.
            public SnapshotResult Shown;
            public float Exposure;
            public bool Outline;
            public Texture2D Texture;
            public Sprite Sprite;
            public float FadeStart;
            public float Turn;
        }

        // One picture met this frame.
        private sealed class Entry
        {
            public Vessel Vessel;
            public Graphic Picture;
            public SnapshotResult Icon;   // null: the stock picture stays
            public bool OnMap;
            public bool Visible;
            public float Px;              // long side on screen before hover growth
            public Vector2 Center;        // on screen, bottom-left origin
            public bool Hover;
            public bool Hidden;
        }

        private readonly Dictionary<Graphic, Swap> swaps = new Dictionary<Graphic, Swap>();
        private readonly List<Entry> entries = new List<Entry>();
        private readonly HashSet<Graphic> seen = new HashSet<Graphic>();
        /// <summary>
        /// Layouts already dumped to the log, and the kinds of node already warned about.
        /// </summary>
        private readonly HashSet<string> logged = new HashSet<string>();

        private void Start()
        {
            Settings.EnsureLoaded();
        }

        private void OnDestroy()
        {
            RestoreAll();
            ShownIds.Clear();
            VisibleActiveId = Guid.Empty;
        }

        private void LateUpdate()
        {
            ShownIds.Clear();
            VisibleActiveId = Guid.Empty;
            if (!Settings.Enabled || !(ScanList || MapView.MapIsEnabled)) { RestoreAll(); return; }

            entries.Clear();
            seen.Clear();
            List<Vessel> vessels = FlightGlobals.Vessels;
            if (vessels != null)
                for (int i = 0; i < vessels.Count; i++)
                {
                    Vessel v = vessels[i];
                    if (v == null || v.mapObject == null) continue;
                    Collect(v, ReflectionUtil.GetGameObject(v.mapObject.uiNode), Settings.MapIconObject,
                        "map node", Settings.MapIconScale, true);
                }
            if (ScanList)
            {
                // The list's rows are not public; they are found by their type.
                List<TrackingStationWidget> rows = ReflectionUtil.FindMember<List<TrackingStationWidget>>(SpaceTracking.Instance);
                if (rows != null)
                    for (int i = 0; i < rows.Count; i++)
                        if (rows[i] != null)
                            Collect(rows[i].vessel, rows[i].gameObject, Settings.ListIconObject,
                                "vessel list row", Settings.ListIconScale, false);
            }

            MarkHover();
            MarkOverlaps();
            for (int i = 0; i < entries.Count; i++) Show(entries[i]);

            // Pictures not met this frame (their node or row is gone) get their stock look back.
            foreach (Swap s in new List<Swap>(swaps.Values))
                if (!seen.Contains(s.Picture)) Restore(s);
        }

        private void Collect(Vessel v, GameObject root, string forcedName, string label, float scale, bool onMap)
        {
            if (v == null || root == null || Settings.IsHideListed(root.name)) return;
            Graphic pic = Locate(root, forcedName, label);
            if (pic == null || Settings.IsHideListed(pic.name) || !seen.Add(pic)) return;

            Swap s;
            swaps.TryGetValue(pic, out s);
            float stockPx = s != null ? StockPx(s.Picture, s.StockSize) : StockPx(pic, pic.rectTransform.sizeDelta);
            if (onMap && BaseIconPx <= 0f && stockPx > 0f) BaseIconPx = stockPx;

            Entry e = new Entry();
            e.Vessel = v;
            e.Picture = pic;
            e.OnMap = onMap;
            e.Visible = pic.gameObject.activeInHierarchy;
            SnapshotResult icon;
            if (Settings.ShouldCapture(v.vesselType) && IconCache.TryGet(v.id, out icon)) e.Icon = icon;
            // A list row measures from its own stock picture until a map icon has been seen.
            float basePx = onMap && BaseIconPx > 0f ? BaseIconPx : stockPx;
            e.Px = e.Icon != null
                ? basePx * scale * Settings.SizeScaleFor(e.Icon.Extent) * e.Icon.Comp
                : stockPx;
            RectTransform rt = pic.rectTransform;
            e.Center = rt.TransformPoint(rt.rect.center);
            entries.Add(e);
        }

        /// <summary>
        /// The picture in a node or row. Where none is found, the tree is logged once with a
        /// warning, so the player can name the picture in the config.
        /// </summary>
        private Graphic Locate(GameObject root, string forcedName, string label)
        {
            Graphic pic = IconLocator.Find(root, forcedName);
            if (pic == null)
            {
                if (logged.Add("missing " + label))
                {
                    Log.Warn("No icon picture found in a " + label + "; name it in the config (mapIconObject, listIconObject). Its UI tree follows.");
                    IconLocator.DumpTree(root, label);
                }
                return null;
            }
            if (Log.Verbose)
            {
                StringBuilder layout = new StringBuilder(label).Append(':');
                foreach (Graphic g in root.GetComponentsInChildren<Graphic>(true))
                    layout.Append(g.name).Append('/').Append(g.GetType().Name).Append(';');
                if (logged.Add(layout.ToString())) IconLocator.Dump(root, label);
            }
            return pic;
        }

        // The size of a picture on screen, taking its long side.
        private static float StockPx(Graphic g, Vector2 size)
        {
            Vector3 lossy = g.transform.lossyScale;
            return Mathf.Max(size.x * Mathf.Abs(lossy.x), size.y * Mathf.Abs(lossy.y));
        }

        /// <summary>
        /// The captured icon nearest to the mouse grows, when the mouse is within HoverArea times
        /// its size.
        /// </summary>
        private void MarkHover()
        {
            if (!Settings.HoverGrow) return;
            Vector2 mouse = Input.mousePosition;
            Entry best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < entries.Count; i++)
            {
                Entry e = entries[i];
                if (e.Icon == null || !e.Visible) continue;
                float d = (e.Center - mouse).magnitude;
                if (d <= Settings.HoverArea * e.Px && d < bestDist) { best = e; bestDist = d; }
            }
            if (best != null) best.Hover = true;
        }

        /// <summary>
        /// While a target is selected, other map icons that overlap the target's on screen are
        /// hidden.
        /// </summary>
        private void MarkOverlaps()
        {
            if (!Settings.HideOverlappingIcons || FlightGlobals.fetch == null || FlightGlobals.fetch.VesselTarget == null) return;
            Vessel target = FlightGlobals.fetch.VesselTarget.GetVessel();
            Entry t = null;
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].OnMap && entries[i].Vessel == target) t = entries[i];
            if (t == null || !t.Visible) return;
            Rect tr = ScreenRect(t);
            for (int i = 0; i < entries.Count; i++)
            {
                Entry e = entries[i];
                if (e != t && e.OnMap && e.Visible && ScreenRect(e).Overlaps(tr)) e.Hidden = true;
            }
        }

        private static Rect ScreenRect(Entry e)
        {
            float px = e.Px * (e.Hover ? HoverGrowth : 1f);
            return new Rect(e.Center.x - px * 0.5f, e.Center.y - px * 0.5f, px, px);
        }

        private void Show(Entry e)
        {
            if (e.OnMap && e.Visible && !e.Hidden)
            {
                ShownIds.Add(e.Vessel.id);
                if (e.Vessel == FlightGlobals.ActiveVessel) VisibleActiveId = e.Vessel.id;
            }
            Swap s;
            swaps.TryGetValue(e.Picture, out s);
            if (s != null && e.Icon == null) { Restore(s); s = null; }
            if (e.Icon == null && !e.Hidden) return;
            if (s == null) s = Remember(e.Picture);
            e.Picture.enabled = s.StockEnabled && !e.Hidden;
            if (e.Icon == null) return;

            SnapshotResult icon = e.Icon;
            if (s.Shown != icon || s.Exposure != Settings.Exposure || s.Outline != Settings.IconOutline)
            {
                // Only a picture newly put in place of the stock one fades in; later refreshes
                // (the animated icon among them) swap at once.
                if (s.Shown == null) s.FadeStart = Time.unscaledTime;
                Build(s, icon);
            }
            Image img = e.Picture as Image;
            RawImage raw = e.Picture as RawImage;
            if (img != null) img.sprite = s.Sprite;
            else if (raw != null) raw.texture = s.Texture;

            Color c = Settings.KeepStockTint ? s.StockColor : Color.white;
            if (Settings.FadeSeconds > 0f) c.a *= Mathf.Clamp01((Time.unscaledTime - s.FadeStart) / Settings.FadeSeconds);
            e.Picture.color = c;

            // The long side takes the size; the other follows the icon's aspect.
            float px = e.Px * (e.Hover ? HoverGrowth : 1f);
            float w = icon.Width >= icon.Height ? px : px * icon.Width / icon.Height;
            float h = icon.Width >= icon.Height ? px * icon.Height / icon.Width : px;
            // sizeDelta is in the picture's own units, which its lossy scale brings to the screen.
            Vector3 lossy = e.Picture.transform.lossyScale;
            e.Picture.rectTransform.sizeDelta = new Vector2(w / Mathf.Max(1e-4f, Mathf.Abs(lossy.x)),
                h / Mathf.Max(1e-4f, Mathf.Abs(lossy.y)));

            s.Turn = TurnFor(e.Vessel, icon, s.Turn);
            e.Picture.rectTransform.localRotation = Quaternion.Euler(0f, 0f, s.Turn);
        }

        private Swap Remember(Graphic g)
        {
            Swap s = new Swap();
            s.Picture = g;
            Image img = g as Image;
            RawImage raw = g as RawImage;
            if (img != null) s.StockSprite = img.sprite;
            if (raw != null) s.StockTexture = raw.texture;
            s.StockColor = g.color;
            s.StockSize = g.rectTransform.sizeDelta;
            s.StockRotation = g.rectTransform.localRotation;
            s.StockEnabled = g.enabled;
            swaps[g] = s;
            return s;
        }

        private void Restore(Swap s)
        {
            Graphic g = s.Picture;
            if (g != null)
            {
                Image img = g as Image;
                RawImage raw = g as RawImage;
                if (img != null) img.sprite = s.StockSprite;
                else if (raw != null) raw.texture = s.StockTexture;
                g.color = s.StockColor;
                g.rectTransform.sizeDelta = s.StockSize;
                g.rectTransform.localRotation = s.StockRotation;
                g.enabled = s.StockEnabled;
            }
            if (s.Sprite != null) Destroy(s.Sprite);
            if (s.Texture != null) Destroy(s.Texture);
            swaps.Remove(s.Picture);
        }

        private void RestoreAll()
        {
            if (swaps.Count == 0) return;
            foreach (Swap s in new List<Swap>(swaps.Values)) Restore(s);
        }

        /// <summary>
        /// Makes the texture shown for an icon: its brightness scaled by Exposure, with a dark rim
        /// round its covered pixels when IconOutline is on.
        /// </summary>
        private static void Build(Swap s, SnapshotResult icon)
        {
            if (s.Sprite != null) Destroy(s.Sprite);
            if (s.Texture != null) Destroy(s.Texture);
            int w = icon.Width, h = icon.Height;
            float exposure = Settings.Exposure;
            Color32[] px = new Color32[icon.Pixels.Length];
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = icon.Pixels[i];
                px[i] = new Color32((byte)Mathf.Min(255, Mathf.RoundToInt(c.r * exposure)),
                    (byte)Mathf.Min(255, Mathf.RoundToInt(c.g * exposure)),
                    (byte)Mathf.Min(255, Mathf.RoundToInt(c.b * exposure)), c.a);
            }
            if (Settings.IconOutline) Outline(px, w, h);

            s.Texture = new Texture2D(w, h, TextureFormat.RGBA32, false);
            s.Texture.name = "RSI_Icon";
            s.Texture.SetPixels32(px);
            s.Texture.Apply(false, false);
            s.Sprite = Sprite.Create(s.Texture, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f));
            s.Shown = icon;
            s.Exposure = exposure;
            s.Outline = Settings.IconOutline;
        }

        /// <summary>
        /// Darkens the uncovered pixels that touch a covered one (alpha 128 or more), counting the
        /// eight neighbours.
        /// </summary>
        private static void Outline(Color32[] px, int w, int h)
        {
            bool[] covered = new bool[px.Length];
            for (int i = 0; i < px.Length; i++) covered[i] = px[i].a >= 128;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (covered[y * w + x]) continue;
                    bool edge = false;
                    for (int dy = -1; dy <= 1 && !edge; dy++)
                        for (int dx = -1; dx <= 1 && !edge; dx++)
                        {
                            int nx = x + dx, ny = y + dy;
                            edge = nx >= 0 && ny >= 0 && nx < w && ny < h && covered[ny * w + nx];
                        }
                    if (edge) px[y * w + x] = new Color32(16, 16, 20, 220);
                }
        }

        /// <summary>
        /// Fixed turns every icon to FixedRotation. RealDirection turns the icon's nose (NoseAngle
        /// degrees in the picture) to the way the vessel's nose points on screen; where that
        /// cannot be told, the last turn stays.
        /// </summary>
        private static float TurnFor(Vessel v, SnapshotResult icon, float last)
        {
            if (Settings.Orientation == IconOrientation.Fixed) return Settings.FixedRotation;
            float angle;
            if (!icon.HasNose || !ScreenAngle(v, icon.NoseLocal, out angle)) return last;
            return Mathf.DeltaAngle(0f, angle - icon.NoseAngle);
        }

        // The screen angle, counter-clockwise from the right, of the vessel's nose at its orbit
        // position in the map camera's view.
        private static bool ScreenAngle(Vessel v, Vector3 noseLocal, out float angle)
        {
            angle = 0f;
            Camera cam = PlanetariumCamera.Camera;
            if (cam == null || v.orbit == null) return false;
            Vector3 nose = v.transform.rotation * noseLocal;
            if (nose.sqrMagnitude < 1e-8f) return false;
            Vector3 at = (Vector3)ScaledSpace.LocalToScaledSpace(v.orbit.getPositionAtUT(Planetarium.GetUniversalTime()));
            float step = Mathf.Max(1e-3f, (cam.transform.position - at).magnitude * 0.01f);
            Vector3 a = cam.WorldToScreenPoint(at);
            Vector3 b = cam.WorldToScreenPoint(at + nose.normalized * step);
            Vector2 d = new Vector2(b.x - a.x, b.y - a.y);
            // A nose pointing at the camera has no direction on screen.
            if (a.z <= 0f || b.z <= 0f || d.sqrMagnitude < 1e-6f) return false;
            angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            return true;
        }
    }
}
