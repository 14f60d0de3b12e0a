/*
 * Builds the settings window shown in map view, or in the tracking station when a subclass says
 * so, and opens it from an application launcher button. Unity drives it: Start hooks the launcher
 * events, Update runs the delayed vessel-camera apply, the delayed save, the camera-control lock
 * and the click blocker, and OnGUI draws a tabbed GUILayout window. Every control writes straight
 * into Settings and calls Touch, so one save follows a second after the last change. The camera
 * tab edits a yaw and pitch held in fields and writes them as a per-vessel view override half a
 * second after the sliders stop moving. The toolbar icon is drawn in code with 4x4 supersampling.
 */
using System;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.UI;

namespace RealShipIcons
{
    /// <summary>
    /// Derived classes override InTrackingStation, which picks the launcher scene, the tab set, the
    /// list icon slider and the way the target vessel is found.
    /// </summary>
    public abstract class IconMenu : MonoBehaviour {
        /// <summary>
        /// The 10 px height is only a seed: GUILayout.Window grows it to fit, and the width comes
        /// from GUILayout.Width(380) in OnGUI.
        /// </summary>
        Rect window = new Rect(0, 0, 350, 10);
        /// <summary>
        /// Passed to GUILayout.Window as the window's IMGUI id.
        /// </summary>
        const int WindowId = 1381189955;
        /// <summary>
        /// SetLock adds and removes the lock under this same key.
        /// </summary>
        const string LockId = "RealShipIcons_Menu";

        ApplicationLauncherButton button;
        /// <summary>
        /// open follows the launcher toggle; positioned makes the first placement happen once;
        /// lockSet mirrors whether the lock is held, so SetLock only calls InputLockManager when
        /// the state changes.
        /// </summary>
        bool open, positioned, settingsDirty, lockSet;
        /// <summary>
        /// Unscaled time after which a pending save is written; each Touch pushes it forward.
        /// </summary>
        float saveAt;

        /// <summary>
        /// Vessel whose camera sliders are shown; while it is Guid.Empty, ApplyVessel does nothing.
        /// </summary>
        Guid vesselId = Guid.Empty;
        string vesselName = "";
        /// <summary>
        /// Working yaw and pitch in degrees; only ApplyVessel copies them into ViewOverrides.
        /// </summary>
        float vYaw, vPitch;
        /// <summary>
        /// Zero means no apply is pending; otherwise the unscaled time at which Update calls
        /// ApplyVessel.
        /// </summary>
        float applyAt;

        Texture2D toolbarIcon;
        /// <summary>
        /// Key of the last layout; OnGUI's key is never negative, so the first draw always resets
        /// the height.
        /// </summary>
        int layoutSig = -1;
        int tab;                                // 0 Icons, 1 Labels, 2 Orbits, 3 Camera
        bool typesOpen;

        // An invisible uGUI overlay under the window that catches clicks
        // meant for it, so they do not reach other UI behind it.
        GameObject blocker;
        RectTransform blockerRt;

        /// <summary>
        /// Set every frame by Update and cleared in OnDestroy.
        /// </summary>
        internal static bool MouseOverMenu;

        protected virtual bool InTrackingStation { get { return false; } }

        static readonly string[] QualityLabels = { "Low", "Normal", "High" };
        /// <summary>
        /// Row order of the label matrix; the first entry is also the one read when a column header
        /// is clicked.
        /// </summary>
        static readonly VesselType[] LabelTypes = {
            VesselType.Debris, VesselType.SpaceObject, VesselType.Probe, VesselType.Relay,
            VesselType.Plane, VesselType.Lander, VesselType.Station, VesselType.Base,
            VesselType.EVA, VesselType.Unknown
        };
        static readonly string[] OrientationLabels = { "Real Direction", "Fixed" };
        static readonly string[] TabLabels = { "Icons", "Labels", "Orbits", "Camera" };
        static readonly string[] TabLabelsStation = { "Icons", "Labels", "Orbits" };

        /// <summary>
        /// Only EVA gets its own wording; every other type shows its enum name.
        /// </summary>
        static string TypeLabel(VesselType t) {
            return t == VesselType.EVA ? "Kerbals (EVA)" : t.ToString();
        }

        /// <summary>
        /// Settings are loaded before any UI reads them. The button is added now if the launcher is
        /// already up, otherwise when its ready event fires; AddButton's guard stops a second add.
        /// </summary>
        void Start() {
            Settings.EnsureLoaded();
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveButton);
            if (ApplicationLauncher.Ready) AddButton();
        }

        /// <summary>
        /// Pulls out everything Start and Update set up, and writes a save still waiting for saveAt
        /// so that change is not lost.
        /// </summary>
        void OnDestroy() {
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveButton);
            RemoveButton();
            SetLock(false);
            MouseOverMenu = false;
            if (blocker != null) UnityEngine.Object.Destroy(blocker);
            if (settingsDirty) Settings.SaveUser();
            if (toolbarIcon != null) UnityEngine.Object.Destroy(toolbarIcon);
        }

        void AddButton() {
            // Returns if a button exists, so repeated ready events add only one.
            if (button != null || ApplicationLauncher.Instance == null) return;
            // The texture is made once and reused when the launcher is rebuilt; OnDestroy frees
            // it.
            if (toolbarIcon == null) toolbarIcon = MakeIcon();
            ApplicationLauncher.AppScenes scenes = InTrackingStation
                ? ApplicationLauncher.AppScenes.TRACKSTATION
                : ApplicationLauncher.AppScenes.MAPVIEW;
            button = ApplicationLauncher.Instance.AddModApplication(
                () => { open = true; }, () => { open = false; },
                null, null, null, null, scenes, toolbarIcon);
        }

        void RemoveButton() {
            // The reference is cleared even when the launcher is gone, so the next ready event can
            // add a new button.
            if (button != null && ApplicationLauncher.Instance != null) ApplicationLauncher.Instance.RemoveModApplication(button);
            button = null;
        }

        void Update() {
            // The deferred apply and the deferred save are both driven by unscaled time, so they
            // fire even while the game is paused.
            if (applyAt > 0 && Time.unscaledTime >= applyAt) ApplyVessel();
            if (settingsDirty && Time.unscaledTime >= saveAt) { settingsDirty = false; Settings.SaveUser(); }

            // Locks the rest of the UI while the pointer is over the window.
            bool vis = Visible();
            // Input's origin is bottom-left and GUI's top-left: with Screen.height 1080, a mouse y
            // of 1000 becomes 80, the window's initial top.
            bool over = vis && window.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));
            SetLock(over);
            MouseOverMenu = over;
            UpdateBlocker(vis);
        }

        /// <summary>
        /// Hidden when the window is not shown and built on first need; on each visible frame the
        /// block area copies the window rect, since the window can be dragged or resized.
        /// </summary>
        void UpdateBlocker(bool vis) {
            if (!vis) {
                if (blocker != null && blocker.activeSelf) blocker.SetActive(false);
                return;
            }
            if (blocker == null) {
                blocker = new GameObject("RSI_MenuBlocker", typeof(RectTransform));
                // The highest sorting order, so it sits above all other uGUI.
                Canvas c = blocker.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                c.sortingOrder = 32767;
                blocker.AddComponent<GraphicRaycaster>();
                GameObject area = new GameObject("Block", typeof(RectTransform));
                area.transform.SetParent(blocker.transform, false);
                Image img = area.AddComponent<Image>();
                img.color = new Color(0, 0, 0, 0);
                // Draws nothing, but still catches clicks.
                img.raycastTarget = true;
                blockerRt = (RectTransform)area.transform;
                // Anchors and pivot at the bottom-left corner, so anchoredPosition counts from the
                // screen's bottom-left.
                blockerRt.anchorMin = blockerRt.anchorMax = Vector2.zero;
                blockerRt.pivot = Vector2.zero;
            }
            if (!blocker.activeSelf) blocker.SetActive(true);
            // Flips the GUI y: a window at y 80 and 300 tall on a 1080 screen gives a bottom edge
            // of 1080 - 80 - 300 = 700.
            blockerRt.anchoredPosition = new Vector2(window.x, Screen.height - window.y - window.height);
            blockerRt.sizeDelta = new Vector2(window.width, window.height);
        }

        bool Visible() {
            // In the tracking station open is enough; elsewhere map view must also be on.
            if (!open) return false;
            if (InTrackingStation) return true;
            return MapView.MapIsEnabled;
        }

        void SetLock(bool on) {
            // Update calls this every frame, so the early return keeps the lock from being set
            // again and again.
            if (on == lockSet) return;
            lockSet = on;
            if (on) InputLockManager.SetControlLock(ControlTypes.CAMERACONTROLS, LockId);
            else InputLockManager.RemoveControlLock(LockId);
        }

        void OnGUI() {
            if (!Visible()) return;
            if (!positioned) {
                positioned = true;
                // First showing puts the window 60 px from the right edge and 80 px from the top.
                window.x = Screen.width - window.width - 60;
                window.y = 80;
            }
            GUI.skin = HighLogic.Skin;

            // Packs everything that changes the content's length: tab times 16 above flags 1, 2,
            // 4, 8, and 1024 for the open dropdown. For example tab 2 with size scaling and trails
            // gives 32 + 1 + 4 = 37.
            int sig = tab * 16 + (Settings.SizeScaling ? 1 : 0) + (InTrackingStation ? 2 : 0)
                + (Settings.OrbitTrails ? 4 : 0) + (Settings.CustomLabels ? 8 : 0) + (typesOpen ? 1024 : 0);
            if (sig != layoutSig) { layoutSig = sig; window.height = 0; }   // shrink here, GUILayout never does

            window = GUILayout.Window(WindowId, window, DrawWindow, "Real Ship Icons", GUILayout.Width(380));
            // Keeps at least 60 px of the window inside the right edge and 40 px inside the
            // bottom.
            window.x = Mathf.Clamp(window.x, 0, Screen.width - 60);
            window.y = Mathf.Clamp(window.y, 0, Screen.height - 40);
        }

        void DrawWindow(int id) {
            GUILayout.BeginVertical();

            string[] labels = InTrackingStation ? TabLabelsStation : TabLabels;
            // Keeps tab inside the current label set before the grid reads it.
            if (tab >= labels.Length) tab = 0;
            tab = GUILayout.SelectionGrid(tab, labels, labels.Length);
            GUILayout.Space(4);

            switch (tab) {
                case 0: DrawStandard(); break;
                case 1: DrawLabels(); break;
                case 2: DrawOrbits(); break;
                // Tab 3, the camera tab, falls here.
                default: DrawVesselCamera(); break;
            }

            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Reset this tab")) ResetTab();
            if (GUILayout.Button("Close")) CloseWindow();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            // The drag area is the 22 px title strip, wide enough for any window width.
            GUI.DragWindow(new Rect(0, 0, 10000, 22));
        }

        /// <summary>
        /// Restores defaults for the open tab only, then Touch schedules the save.
        /// </summary>
        void ResetTab() {
            switch (tab) {
                case 0:
                    Settings.Enabled = true;
                    Settings.MapIconScale = 1.0f;
                    Settings.ListIconScale = 1.0f;
                    Settings.SizeScaling = true;
                    Settings.SizeGrowth = 1.0f;
                    Settings.Exposure = 1.0f;
                    Settings.Orientation = IconOrientation.RealDirection;
                    Settings.Quality = 1;
                    Settings.Animated = false;
                    Settings.Declutter = true;
                    Settings.HoverGrow = true;
                    Settings.IconOutline = true;
                    for (int i = 0; i < Settings.MenuTypes.Length; i++) Settings.SetTypeEnabled(Settings.MenuTypes[i], true);
                    Settings.ShowDebris = true;
                    break;
                case 1:
                    Settings.CustomLabels = true;
                    Settings.ResetLabelModes();
                    Settings.LabelScale = 1.0f;
                    Settings.LabelBox = true;
                    Settings.AccentStripes = false;
                    break;
                case 2:
                    Settings.OrbitTrails = false;
                    Settings.TrailLength = 0.25f;
                    break;
                default:
                    // On the camera tab, drops the target vessel's override, puts the sliders back
                    // to the global defaults, cancels a pending apply and redraws that vessel's
                    // icon at once.
                    Vessel v = TargetVessel();
                    if (v != null) {
                        ViewOverrides.Remove(v.id);
                        vYaw = Settings.ViewYaw;
                        vPitch = Settings.ViewPitch;
                        applyAt = 0;
                        RefreshIcon(v.id);
                    }
                    break;
            }
            Touch();
        }

        /// <summary>
        /// Each control reads the current value, draws it, and only writes and calls Touch if the
        /// result differs; sliders go through Changed and are stored rounded to hundredths.
        /// </summary>
        void DrawStandard() {
            bool en = GUILayout.Toggle(Settings.Enabled, "Mod Enabled");
            if (en != Settings.Enabled) { Settings.Enabled = en; Touch(); }

            GUILayout.Label("Icon Scale: " + Settings.MapIconScale.ToString("0.0") + "x");
            float s = GUILayout.HorizontalSlider(Settings.MapIconScale, 0.5f, 5.0f);
            if (Changed(s, Settings.MapIconScale)) { Settings.MapIconScale = Round(s); Touch(); }

            if (InTrackingStation) {
                GUILayout.Label("List Icon Scale: " + Settings.ListIconScale.ToString("0.0") + "x");
                s = GUILayout.HorizontalSlider(Settings.ListIconScale, 0.5f, 5.0f);
                if (Changed(s, Settings.ListIconScale)) { Settings.ListIconScale = Round(s); Touch(); }
            }

            bool sz = GUILayout.Toggle(Settings.SizeScaling, "Larger craft get larger Icons");
            if (sz != Settings.SizeScaling) { Settings.SizeScaling = sz; Touch(); }
            if (Settings.SizeScaling) {
                GUILayout.Label("Ship Size Influence: " + Settings.SizeGrowth.ToString("0.0"));
                s = GUILayout.HorizontalSlider(Settings.SizeGrowth, 0.5f, 2.5f);
                if (Changed(s, Settings.SizeGrowth)) { Settings.SizeGrowth = Round(s); Touch(); }
            }

            GUILayout.Label("Icon Brightness: " + Settings.Exposure.ToString("0.00"));
            s = GUILayout.HorizontalSlider(Settings.Exposure, 0.3f, 2.5f);
            if (Changed(s, Settings.Exposure)) { Settings.Exposure = Round(s); Touch(); }

            GUILayout.Label("Icon Orientation");
            // The grid index is cast straight to IconOrientation, so index 0 is RealDirection, the
            // value ResetTab restores.
            int o = GUILayout.SelectionGrid((int)Settings.Orientation, OrientationLabels, 2);
            if (o != (int)Settings.Orientation) { Settings.Orientation = (IconOrientation)o; Touch(); }

            GUILayout.Label("Icon Quality");
            // Quality is an index 0 to 2 into QualityLabels; ResetTab's 1 shows as Normal.
            int q = GUILayout.SelectionGrid(Settings.Quality, QualityLabels, 3);
            if (q != Settings.Quality) { Settings.Quality = q; Touch(); }

            bool an = GUILayout.Toggle(Settings.Animated, "Animated icon (flown vessel)");
            if (an != Settings.Animated) {
                Settings.Animated = an;
                // Only turning animation on asks for fresh captures of every vessel.
                if (an) VesselCapturer.RequestRefreshAll();
                Touch();
            }
            bool dc = GUILayout.Toggle(Settings.Declutter, "Fade icons that overlap");
            if (dc != Settings.Declutter) { Settings.Declutter = dc; Touch(); }
            bool hv = GUILayout.Toggle(Settings.HoverGrow, "Enlarge icon on hover");
            if (hv != Settings.HoverGrow) { Settings.HoverGrow = hv; Touch(); }
            bool ol = GUILayout.Toggle(Settings.IconOutline, "Icon outline");
            if (ol != Settings.IconOutline) { Settings.IconOutline = ol; Touch(); }

            DrawTypeDropdown();
        }

        void DrawOrbits() {
            bool tr = GUILayout.Toggle(Settings.OrbitTrails, "Orbit trails");
            if (tr != Settings.OrbitTrails) { Settings.OrbitTrails = tr; Touch(); }
            if (Settings.OrbitTrails) {
                // TrailLength is a fraction: 0.25 is shown as 25%.
                GUILayout.Label("Trail Length: " + Mathf.RoundToInt(Settings.TrailLength * 100f) + "% of orbit");
                float tl = GUILayout.HorizontalSlider(Settings.TrailLength, 0.05f, 0.9f);
                if (Changed(tl, Settings.TrailLength)) { Settings.TrailLength = Mathf.Round(tl * 100) / 100f; Touch(); }
            } else {
                GUILayout.Label("Shows a short trail behind each vessel; hover a vessel to see its whole orbit.");
            }
        }

        void DrawLabels() {
            bool cl = GUILayout.Toggle(Settings.CustomLabels, "Custom labels");
            if (cl != Settings.CustomLabels) { Settings.CustomLabels = cl; Touch(); }
            if (Settings.CustomLabels) {
                GUILayout.Label("Label Scale: " + Settings.LabelScale.ToString("0.0") + "x");
                float s = GUILayout.HorizontalSlider(Settings.LabelScale, 0.6f, 2.5f);
                if (Changed(s, Settings.LabelScale)) { Settings.LabelScale = Round(s); Touch(); }
                bool bx = GUILayout.Toggle(Settings.LabelBox, "Box");
                if (bx != Settings.LabelBox) { Settings.LabelBox = bx; Touch(); }
                bool ac = GUILayout.Toggle(Settings.AccentStripes, "Accent stripes");
                if (ac != Settings.AccentStripes) { Settings.AccentStripes = ac; Touch(); }
                DrawLabelMatrix();
            }
        }

        /// <summary>
        /// Cycles Off 0, Hover 1, Always 2. Fields 2 and 3 (Telem+, Fuel) wrap back to Off; the
        /// others skip Off, so Name at 2 goes to 1, while Fuel at 2 goes to 0.
        /// </summary>
        static int NextMode(int mode, int field) {
            bool single = field == 2 || field == 3;
            int n = (mode + 1) % 3;
            if (!single && n == 0) n = 1;
            return n;
        }

        void DrawLabelMatrix() {
            GUILayout.Label("Label Selector");
            GUILayout.BeginHorizontal();
            GUILayout.Space(56);
            // A header click takes the next mode from the first row's current mode and writes it
            // to every type, so the whole column becomes one mode.
            for (int f = 0; f < FieldTitles.Length; f++) {
                if (GUILayout.Button(FieldTitles[f], GUILayout.Width(70))) {
                    int n = NextMode(Settings.LabelModeFor(LabelTypes[0], f), f);
                    for (int t = 0; t < LabelTypes.Length; t++) Settings.SetLabelMode(LabelTypes[t], f, n);
                    Touch();
                }
            }
            GUILayout.EndHorizontal();
            // The tint is set per cell and the saved color restored after each row, so it does not
            // leak into later controls.
            Color plain = GUI.color;
            for (int t = 0; t < LabelTypes.Length; t++) {
                GUILayout.BeginHorizontal();
                GUILayout.Label(LabelTypes[t].ToString(), GUILayout.Width(56));
                for (int f = 0; f < FieldTitles.Length; f++) {
                    int m = Settings.LabelModeFor(LabelTypes[t], f);
                    // Modes index the tint: grey for Off, white for Hover, green for Always.
                    GUI.color = ModeTints[m];
                    if (GUILayout.Button(ModeNames[m], GUILayout.Width(70))) {
                        Settings.SetLabelMode(LabelTypes[t], f, NextMode(m, f));
                        Touch();
                    }
                }
                GUI.color = plain;
                GUILayout.EndHorizontal();
            }
        }

        static readonly string[] ModeNames = { "Off", "Hover", "Always" };
        static readonly string[] FieldTitles = { "Name", "Telem", "Telem+", "Fuel" };
        static readonly Color[] ModeTints = {
            new Color(0.65f, 0.65f, 0.65f), Color.white, new Color(0.6f, 1.0f, 0.65f)
        };

        void DrawTypeDropdown() {
            // The arrow prefix reflects the open state; clicking the button flips it.
            if (GUILayout.Button((typesOpen ? "▾ " : "▸ ") + "Real icons per vessel type")) typesOpen = !typesOpen;
            if (!typesOpen) return;
            for (int i = 0; i < Settings.MenuTypes.Length; i++) {
                VesselType t = Settings.MenuTypes[i];
                bool on = Settings.IsTypeEnabled(t);
                bool nv = GUILayout.Toggle(on, "  " + TypeLabel(t));
                if (nv != on) { Settings.SetTypeEnabled(t, nv); Touch(); }
            }
            // Debris has its own setting apart from MenuTypes, and ResetTab turns it back on
            // separately.
            bool db = GUILayout.Toggle(Settings.ShowDebris, "  Debris");
            if (db != Settings.ShowDebris) { Settings.ShowDebris = db; Touch(); }
        }

        Vessel TargetVessel() {
            // Outside the tracking station the active vessel is the target; there, the selection
            // is read from SpaceTracking by reflection, trying two member spellings, and null
            // means nothing is selected.
            if (!InTrackingStation) return FlightGlobals.ActiveVessel;
            SpaceTracking st = SpaceTracking.Instance;
            if (st == null) return null;
            Vessel v = ReflectionUtil.GetMember<Vessel>(st, "SelectedVessel");
            if (v == null) v = ReflectionUtil.GetMember<Vessel>(st, "selectedVessel");
            return v;
        }

        void DrawVesselCamera() {
            Vessel v = TargetVessel();
            if (v == null) { GUILayout.Label(InTrackingStation ? "Select a vessel in the list." : "No active vessel."); return; }

            // On a new target, sliders load the saved override or the global defaults, and an
            // apply pending for the previous vessel is dropped.
            if (v.id != vesselId) {
                vesselId = v.id;
                ViewOverride o;
                if (ViewOverrides.TryGet(v.id, out o)) { vYaw = o.Yaw; vPitch = o.Pitch; }
                else { vYaw = Settings.ViewYaw; vPitch = Settings.ViewPitch; }
                vesselName = v.vesselName;
                applyAt = 0;
            }

            GUILayout.Label(vesselName);
            bool changed = false;
            GUILayout.Label("Camera turn (yaw): " + Mathf.RoundToInt(vYaw) + " deg");
            // Sliders snap to whole degrees, so tiny drags don't count as changes.
            float y = Mathf.Round(GUILayout.HorizontalSlider(vYaw, -180f, 180f));
            if (y != vYaw) { vYaw = y; changed = true; }
            GUILayout.Label("Camera tilt (pitch): " + Mathf.RoundToInt(vPitch) + " deg");
            float p = Mathf.Round(GUILayout.HorizontalSlider(vPitch, -80f, 80f));
            if (p != vPitch) { vPitch = p; changed = true; }
            // Each change moves applyAt half a second ahead, so a drag is applied once, after a
            // 0.5 s pause.
            if (changed) applyAt = Time.unscaledTime + 0.5f;
        }

        void ApplyVessel() {
            // Cleared first so Update does not call this again next frame.
            applyAt = 0;
            if (vesselId == Guid.Empty) return;
            ViewOverrides.Set(vesselId, new ViewOverride { Yaw = vYaw, Pitch = vPitch });
            RefreshIcon(vesselId);
        }

        /// <summary>
        /// Drops the cached icon, clears the backfill's attempted state and asks for a new capture
        /// of that vessel.
        /// </summary>
        static void RefreshIcon(Guid id) {
            IconCache.Invalidate(id);
            SnapshotBackfill.ResetAttempted();
            VesselCapturer.RequestRefresh(id);
        }

        void CloseWindow() {
            open = false;
            // Also sets the launcher button to off, so its toggle state matches the closed window.
            if (button != null) button.SetFalse(false);
        }

        /// <summary>
        /// Each change pushes the save one second further, so a slider drag leads to one write
        /// after it stops.
        /// </summary>
        void Touch() { settingsDirty = true; saveAt = Time.unscaledTime + 1f; }
        /// <summary>
        /// Differences up to 0.004 count as none, below the 0.01 step Round stores, so a slider
        /// resting on its rounded value does not keep calling Touch.
        /// </summary>
        static bool Changed(float a, float b) { return Mathf.Abs(a - b) > 0.004f; }
        /// <summary>
        /// Two decimals: 1.234 becomes 1.23.
        /// </summary>
        static float Round(float v) { return Mathf.Round(v * 100) / 100f; }

        // Porter-Duff "over": `over` sitting on `under`.
        static Color Over(Color under, Color over) {
            // Combined alpha: 0.5 over an opaque color gives 1. Colors are weighted by their alpha
            // and divided back by the total, and zero total alpha returns clear to avoid dividing
            // by zero.
            float a = over.a + under.a * (1f - over.a);
            if (a <= 0) return new Color(0, 0, 0, 0);
            Color c = (over * over.a + under * under.a * (1f - over.a)) / a;
            c.a = a;
            return c;
        }

        // The toolbar icon, drawn here with antialiasing.
        static Texture2D MakeIcon() {
            const int N = 38;
            Texture2D tex = new Texture2D(N, N, TextureFormat.ARGB32, false);
            tex.name = "RSI_ToolbarIcon";
            Color32[] px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++) {
                    // Four by four samples per pixel, averaged with alpha weighting.
                    Color sum = Color.clear;
                    float a = 0;
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++) {
                            // Sample points sit at 0.125, 0.375, 0.625 and 0.875 of the pixel on
                            // each axis.
                            Color s = IconSample(x + (sx + 0.5f) / 4f, y + (sy + 0.5f) / 4f, N);
                            sum += new Color(s.r * s.a, s.g * s.a, s.b * s.a, 0);
                            a += s.a;
                        }
                    const float spp = 4f * 4f;
                    float alpha = a / spp;
                    // Color sums are divided by the mean alpha, turning premultiplied color back
                    // to straight color; pixels with no coverage stay all zero.
                    px[y * N + x] = alpha > 0f
                        ? new Color(sum.r / spp / alpha, sum.g / spp / alpha, sum.b / spp / alpha, alpha)
                        : new Color(0, 0, 0, 0);
                }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            return tex;
        }

        // One sample of the icon, in texel coordinates: a dish with a beam
        // over a rounded plate.
        static Color IconSample(float x, float y, float n) {
            // v is the sample's offset from the icon's center.
            Vector2 c = new Vector2(n * 0.5f, n * 0.5f);
            Vector2 v = new Vector2(x, y) - c;

            // Rounded-square distance: negative inside, positive outside. With n 38 the half side
            // is 17.8 and the corner radius 7.
            float half = n * 0.5f - 1.2f;
            const float r = 7f;
            Vector2 q = new Vector2(Mathf.Abs(v.x), Mathf.Abs(v.y)) - new Vector2(half - r, half - r);
            float outside = new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude
                          + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - r;
            // Samples more than half a texel outside the plate are clear.
            if (outside > 0.5f) return new Color(0, 0, 0, 0);

            // Texture rows count from the bottom, so the plate fades from dark blue at the bottom
            // to lighter at the top.
            float t = Mathf.Clamp01(y / n);
            Color c0 = new Color(0.07f, 0.11f, 0.20f, 1f);
            Color c1 = new Color(0.17f, 0.36f, 0.58f, 1f);
            Color col = Color.Lerp(c0, c1, t);
            // Alpha runs from 1 at half a texel inside the edge to 0 half a texel outside,
            // smoothing the border.
            col.a = Mathf.Clamp01(0.5f - outside);
            // Within 1.3 texels of the edge the color is pulled 55% toward pale blue, giving a
            // light rim.
            if (outside > -1.3f) col = Color.Lerp(col, new Color(0.65f, 0.85f, 1f, col.a), 0.55f);

            // Dish: an elliptical ring, drawn behind the beam on its upper
            // half and in front of it on the lower.
            float a0 = -28f * Mathf.Deg2Rad;
            float ca = Mathf.Cos(a0), sa = Mathf.Sin(a0);
            // Rotates the offset into the dish's own frame, where the ellipse is axis-aligned.
            Vector2 b = new Vector2(v.x * ca + v.y * sa, -v.x * sa + v.y * ca);
            // dE is 1 on an ellipse with semi-axes 15.5 and 5.8; dsh peaks there and reaches 0
            // once dE is 0.9/5.8, about 0.155, away from 1.
            float dE = Mathf.Sqrt(b.x / 15.5f * (b.x / 15.5f) + b.y / 5.8f * (b.y / 5.8f));
            float dsh = Mathf.Clamp01(1f - Mathf.Abs(dE - 1f) * 5.8f / 0.9f);
            Color dishc = new Color(0.55f, 0.88f, 1f, dsh * 0.95f);
            // The sign of b.y splits the ring into the part drawn here and the part drawn after
            // the beam.
            bool below = b.y < 0f;
            if (!below) col = Over(col, dishc);

            float pp = 45f * Mathf.Deg2Rad;
            Vector2 fwd = new Vector2(Mathf.Cos(pp), Mathf.Sin(pp));
            // len measures along the 45 degree beam axis, off across it.
            Vector2 nrm = new Vector2(-fwd.y, fwd.x);

            float len = Vector2.Dot(v, fwd);
            float off = Vector2.Dot(v, nrm);
            float sh = 0f;
            Color scol2 = new Color(0.95f, 0.97f, 1f, 1f);
            Color high2 = new Color(1.0f, 0.38f, 0.28f, 1f);
            // The tail color goes from orange at len -12 to yellow at -7.
            Color gold2 = Color.Lerp(new Color(1f, 0.55f, 0.1f), new Color(1f, 0.92f, 0.35f), Mathf.Clamp01((len + 12f) / 5f));
            Color fin = scol2;

            // The beam: full width from -7 to 3.5 along its axis, rounding
            // off towards 10, with a red collar and a gold tail behind.
            float main = 0f;
            if (len >= -7.0f && len <= 3.5f) main = 3.1f;
            else if (len > 3.5f && len <= 10.0f) main = 3.1f * Mathf.Sqrt(Mathf.Max(0f, 1.0f - (len - 3.5f) / 6.5f * ((len - 3.5f) / 6.5f)));
            // Coverage is 1 within main - 0.5 of the axis and 0 beyond main + 0.5.
            if (main > 0f) sh = Mathf.Clamp01(main - Mathf.Abs(off) + 0.5f);
            if (len >= -8.0f && len < -2.5f)
            {
                // The collar widens from 3.1 at len -2.5 to 6.125 at -8; only parts beyond 2.4
                // from the axis and stronger than the beam turn red, so it shows as fins.
                float sq = 3.1f + (-2.5f - len) * 0.55f;
                float shq = Mathf.Clamp01(sq - Mathf.Abs(off) + 0.5f);
                if (Mathf.Abs(off) > 2.4f && shq > sh) { sh = shq; fin = high2; }
            }
            if (len < -7.0f && len >= -12.5f)
            {
                // The tail narrows from 2.2 at len -7 to 0 at -12.5.
                float ex = 2.2f * (1f - (-7.0f - len) / 5.5f);
                float shx = Mathf.Clamp01(ex - Mathf.Abs(off) + 0.5f);
                if (shx > sh) { sh = shx; fin = gold2; }
            }
            // A blue spot on the beam near its front.
            if (sh > 0f)
            {
                // The spot sits on the axis at len 2.2 with radius about 1.9, and only tints the
                // white beam, not the fins or tail.
                float dq = Mathf.Clamp01(1.9f - new Vector2(len - 2.2f, off).magnitude + 0.5f);
                if (dq > 0f && fin == scol2) fin = Color.Lerp(scol2, new Color(0.25f, 0.55f, 0.9f), dq);
                fin.a = sh;
                col = Over(col, fin);
            }

            // The lower half of the ring goes over the beam, so the beam looks as if it passes
            // through the dish.
            if (below) col = Over(col, dishc);

            // The emitter: a yellow dot on the dish's rim.
            float lam = 38f * Mathf.Deg2Rad;
            // A point on the dish ellipse at parameter 38 degrees, turned back into icon space
            // with the same rotation; the dot's radius is about 2.4 texels.
            Vector2 tip = new Vector2(15.5f * Mathf.Cos(lam), 5.8f * Mathf.Sin(lam));
            Vector2 e = new Vector2(tip.x * ca - tip.y * sa, tip.x * sa + tip.y * ca);
            float dd = (v - e).magnitude;
            float emit = Mathf.Clamp01(2.4f - dd + 0.5f);
            if (emit > 0f) col = Over(col, new Color(1f, 0.72f, 0.2f, emit));
            return col;
        }
    }
}
