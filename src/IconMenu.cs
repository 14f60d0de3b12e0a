/*
 * Shows a settings window for the ship-icon add-on and turns each click into a change on the
 * static Settings store. A toolbar button sets `open`. Each frame Update runs the debounced saves
 * and camera-angle applies, sets the camera input lock, and moves a transparent UI blocker over
 * the window. OnGUI resizes the window when its layout signature changes and draws the current
 * tab. Every change calls Touch, which schedules a save one second later. Camera-angle changes
 * write a per-vessel override after a half-second pause and recapture that vessel's icon. The
 * toolbar texture is drawn by code at startup.
 */
using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace RealShipIcons
{
    // Flight: the window belongs to the map view.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class IconMenuFlight : IconMenu { }

    // Tracking station: shown without the map view, and with no Camera tab.
    [KSPAddon(KSPAddon.Startup.TrackingStation, false)]
    public class IconMenuTrackingStation : IconMenu
    {
        protected override bool InTrackingStation { get { return true; } }
    }

    /// <summary>The in-game settings window: an AppLauncher toolbar button toggles a
    /// small IMGUI window, shown in the flight map view, or in the tracking station when
    /// <see cref="InTrackingStation"/> is true.</summary>
    public abstract class IconMenu : MonoBehaviour
    {
        /// <summary>
        /// IMGUI matches this window across frames by this fixed id, so it must stay the same on
        /// every OnGUI call.
        /// </summary>
        private const int WindowId = 0x52534943;
        /// <summary>
        /// Lock name for the camera-control lock; SetLock sets and removes it under this name only,
        /// separate from the preset-field key lock.
        /// </summary>
        private const string LockId = "RealShipIcons_Menu";
        private static readonly string[] QualityLabels = { "Low", "Normal", "High" };
        /// <summary>
        /// Rows of the label matrix, in drawing order; the first entry also supplies the current
        /// mode when a column header is clicked.
        /// </summary>
        private static readonly VesselType[] LabelTypes = { VesselType.Ship, VesselType.Plane, VesselType.Probe,
            VesselType.Lander, VesselType.Rover, VesselType.Station, VesselType.Base, VesselType.Relay,
            VesselType.EVA, VesselType.Debris };
        private static readonly string[] OrientationLabels = { "Real Direction", "Fixed" };
        private static readonly string[] TabLabels = { "Icons", "Labels", "Label Sorter", "Orbits", "Camera" };
        private static readonly string[] TabLabelsStation = { "Icons", "Labels", "Label Sorter", "Orbits" };
        private static readonly string[] FieldTitles = { "Name", "Telemetry", "Telemetry+" };
        /// <summary>
        /// Indexed by mode 0..2, as are ModeTints, so a button's text and tint always match its
        /// mode.
        /// </summary>
        private static readonly string[] ModeNames = { "Off", "Hover", "Always" };
        private static readonly Color[] ModeTints = { new Color(0.65f, 0.65f, 0.65f), Color.white, new Color(0.6f, 1.0f, 0.65f) };

        private ApplicationLauncherButton button;
        /// <summary>
        /// Height starts small on purpose: GUILayout.Window grows it to fit the contents each
        /// frame.
        /// </summary>
        private Rect window = new Rect(0f, 0f, 350f, 10f);
        private bool open;
        /// <summary>
        /// False until the first visible OnGUI, which then places the window near the top-right
        /// corner once; later drags are kept.
        /// </summary>
        private bool positioned;
        /// <summary>
        /// Set by Touch and cleared when Update saves; OnDestroy flushes it so a change made less
        /// than a second before teardown is still written.
        /// </summary>
        private bool settingsDirty;
        /// <summary>
        /// Unscaled time at which the pending save runs; Touch moves it forward on each change.
        /// </summary>
        private float saveAt;
        /// <summary>
        /// Mirrors whether the camera lock is currently held, so InputLockManager is called only
        /// when the wanted state changes.
        /// </summary>
        private bool lockSet;

        /// <summary>
        /// Vessel whose angles vYaw/vPitch hold; when the target vessel changes, DrawVesselCamera
        /// reloads them.
        /// </summary>
        private Guid vesselId;
        private string vesselName = "";
        private float vYaw, vPitch;
        /// <summary>
        /// Unscaled time at which ApplyVessel writes the angles; zero means nothing is pending.
        /// </summary>
        private float applyAt;
        private Texture2D toolbarIcon;

        // True while the pointer is over the window.
        internal static bool MouseOverMenu;

        // Clicks over the window are caught by a transparent, window-sized raycast
        // blocker; the camera lock only holds briefly after mouse activity.
        private GameObject blocker;
        private RectTransform blockerRt;
        /// <summary>
        /// Unscaled time until which the camera lock holds; Update moves it 0.25 s ahead on every
        /// click or scroll over the window.
        /// </summary>
        private float lockUntil;

        private int tab;
        /// <summary>
        /// Whether the per-type list under "Real icons per vessel type" is expanded; it is part of
        /// the layout signature.
        /// </summary>
        private bool typesOpen;
        private Vector2 telemScroll;
        /// <summary>
        /// The preset list is read from Settings the first time the presets section is drawn, not
        /// on Start.
        /// </summary>
        private bool presetsInit;
        private bool presetsOpen = true;
        private List<string> presetNames = new List<string>();
        private string presetName = "";
        private string presetNotice = "";
        /// <summary>
        /// Preset name armed for deletion: the first Delete click arms it, a second click on the
        /// same row deletes it.
        /// </summary>
        private string confirmDelete;
        /// <summary>
        /// Mirrors whether the key lock for the preset name field is held, as lockSet does for the
        /// camera lock.
        /// </summary>
        private bool presetKeyLock;

        private int layoutSig = -1; // window height is recomputed when this changes

        /// <summary>
        /// Chooses the toolbar scene, the tab set, the visibility rule and how the target vessel is
        /// found; a subclass returns true for the tracking station.
        /// </summary>
        protected virtual bool InTrackingStation
        {
            get { return false; }
        }

        private void Start()
        {
            // Settings are loaded before the button exists, so the first draw reads stored values.
            Settings.EnsureLoaded();
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveButton);
            // If the launcher is already ready, its ready event has fired before this
            // subscription, so the button is added directly; AddButton ignores a second call.
            if (ApplicationLauncher.Ready) AddButton();
        }

        /// <summary>
        /// Undoes everything Start and Update set up: event handlers, toolbar button, both input
        /// locks, the static hover flag and the blocker. It also writes any unsaved change and
        /// frees the icon texture.
        /// </summary>
        private void OnDestroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveButton);
            RemoveButton();
            SetLock(false);
            SetPresetKeyLock(false);
            MouseOverMenu = false;
            if (blocker != null) Destroy(blocker);
            if (settingsDirty) Settings.SaveUser();
            if (toolbarIcon != null) Destroy(toolbarIcon);
        }

        private void AddButton()
        {
            // Returns early if a button already exists, so the launcher-ready event and Start
            // cannot add two buttons.
            if (button != null || ApplicationLauncher.Instance == null) return;
            // The texture is built once and reused if the launcher is destroyed and rebuilt.
            if (toolbarIcon == null) toolbarIcon = MakeIcon();
            ApplicationLauncher.AppScenes scenes = InTrackingStation
                ? ApplicationLauncher.AppScenes.TRACKSTATION
                : ApplicationLauncher.AppScenes.MAPVIEW;
            // The on and off callbacks only flip `open`; drawing and locks follow from it in
            // Update and OnGUI.
            button = ApplicationLauncher.Instance.AddModApplication(
                () => { open = true; },
                () => { open = false; },
                null, null, null, null,
                scenes, toolbarIcon);
        }

        private void RemoveButton()
        {
            // `button` is cleared even when the launcher instance is gone, so a later AddButton
            // can create a new one.
            if (button != null && ApplicationLauncher.Instance != null) ApplicationLauncher.Instance.RemoveModApplication(button);
            button = null;
        }

        private void Update()
        {
            // Runs the angle change set by DrawVesselCamera once its half-second pause has passed.
            if (applyAt > 0f && Time.unscaledTime >= applyAt) ApplyVessel();
            // Saves at most once per burst of changes: a change at 10.0 s and another at 10.6 s
            // give one save at 11.6 s.
            if (settingsDirty && Time.unscaledTime >= saveAt)
            {
                settingsDirty = false;
                Settings.SaveUser();
            }
            bool vis = Visible();
            if (!vis) SetPresetKeyLock(false); // never leave the keyboard locked after the window shuts
            Vector3 m = Input.mousePosition; // bottom-left origin; window space is top-left
            // GUI space has y from the top, so a mouse at y 1000 on a 1080-pixel screen becomes 80
            // before it is tested against the window rectangle.
            bool over = vis && window.Contains(new Vector2(m.x, Screen.height - m.y));
            // Only clicks or scrolling over the window start the lock; resting the pointer there
            // leaves the camera free.
            bool active = over && (Input.GetMouseButton(0) || Input.GetMouseButton(1)
                || Input.GetMouseButton(2) || Mathf.Abs(Input.mouseScrollDelta.y) > 0.001f);
            if (active) lockUntil = Time.unscaledTime + 0.25f;
            // The lock is held while the pointer is over the window and less than 0.25 s has
            // passed since the last activity there.
            SetLock(over && Time.unscaledTime < lockUntil);
            // Other code reads this static flag to tell when the pointer is over the menu.
            MouseOverMenu = over;
            UpdateBlocker(vis);
        }

        /// <summary>
        /// Keeps an invisible UI element over the window rectangle so clicks there hit it rather
        /// than the UI behind it. It is built lazily on first show and hidden, not destroyed, when
        /// the window closes.
        /// </summary>
        private void UpdateBlocker(bool vis)
        {
            if (!vis)
            {
                if (blocker != null && blocker.activeSelf) blocker.SetActive(false);
                return;
            }

            if (blocker == null)
            {
                // Overlay canvas at the highest sorting order.
                blocker = new GameObject("RSI_MenuBlocker", new Type[] { typeof(RectTransform) });
                Canvas canvas = blocker.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // The sorting order is set to 32767, the largest value the field accepts, so the
                // blocker sits above other overlay canvases.
                canvas.sortingOrder = 32767;
                blocker.AddComponent<UnityEngine.UI.GraphicRaycaster>();

                GameObject sheet = new GameObject("Block", new Type[] { typeof(RectTransform) });
                sheet.transform.SetParent(blocker.transform, false);
                UnityEngine.UI.Image img = sheet.AddComponent<UnityEngine.UI.Image>();
                img.color = new Color(0f, 0f, 0f, 0f); // transparent, still hit-tested
                img.raycastTarget = true;
                blockerRt = (RectTransform)sheet.transform;
                // Anchor and pivot at the bottom-left corner make anchoredPosition a plain screen
                // offset from that corner.
                blockerRt.anchorMin = blockerRt.anchorMax = Vector2.zero;
                blockerRt.pivot = Vector2.zero;
            }

            if (!blocker.activeSelf) blocker.SetActive(true);
            // Converts from GUI space (top-left origin) to UI space (bottom-left origin): a window
            // at y 80 with height 400 on a 1080-pixel screen gives 1080 − 80 − 400 = 600 for its
            // bottom edge.
            blockerRt.anchoredPosition = new Vector2(window.x, Screen.height - window.y - window.height);
            blockerRt.sizeDelta = new Vector2(window.width, window.height);
        }

        /// <summary>
        /// The window shows only while the toolbar button is on, and only in the map view or in the
        /// tracking station.
        /// </summary>
        private bool Visible()
        {
            if (!open) return false;
            return InTrackingStation || MapView.MapIsEnabled;
        }

        private void SetLock(bool on)
        {
            // Update calls this every frame, so the early return keeps the lock from being set or
            // removed again each frame.
            if (on == lockSet) return;
            lockSet = on;
            if (on) InputLockManager.SetControlLock(ControlTypes.CAMERACONTROLS, LockId);
            else InputLockManager.RemoveControlLock(LockId);
        }

        private void OnGUI()
        {
            if (!Visible()) return;
            // The first visible frame places the window 60 px from the right edge and 80 px from
            // the top.
            if (!positioned)
            {
                positioned = true;
                window.x = Screen.width - window.width - 60f;
                window.y = 80f;
            }

            GUI.skin = HighLogic.Skin;
            // Packs every setting that changes which rows are drawn into one number. For example,
            // tab 2 with orbit trails on gives 2·16 + 4 = 36, and each preset adds 32768.
            int sig = tab * 16
                + (InTrackingStation ? 2 : 0)
                + (Settings.OrbitTrails ? 4 : 0)
                + (Settings.CustomLabels ? 8 : 0)
                + (typesOpen ? 1024 : 0)
                + (Settings.NotesEnabled ? 4096 : 0)
                + (Settings.PinnedEnabled ? 8192 : 0)
                + (presetsOpen ? 16384 : 0)
                + presetNames.Count * 32768;
            // A new signature sets the height to zero so GUILayout.Window sizes it again from the
            // contents; the window then also shrinks when rows disappear.
            if (sig != layoutSig) { layoutSig = sig; window.height = 0f; }
            window = GUILayout.Window(WindowId, window, DrawWindow, "Real Ship Icons", GUILayout.Width(380f));
            // The clamps keep at least 60 px of width and 40 px of height on screen, so the title
            // bar can still be grabbed.
            window.x = Mathf.Clamp(window.x, 0f, Screen.width - 60f);
            window.y = Mathf.Clamp(window.y, 0f, Screen.height - 40f);
        }

        private static string TypeLabel(VesselType t)
        {
            // Only EVA gets a custom caption; other types show their enum name.
            return t == VesselType.EVA ? "Kerbals (EVA)" : t.ToString();
        }

        private void DrawWindow(int id)
        {
            GUILayout.BeginVertical();

            string[] tabs = InTrackingStation ? TabLabelsStation : TabLabels;
            // A tab index carried over from the flight scene can exceed the shorter tab list, so
            // it falls back to the first tab.
            if (tab >= tabs.Length) tab = 0; // the tracking station has no Camera tab
            tab = GUILayout.SelectionGrid(tab, tabs, tabs.Length);
            GUILayout.Space(4f);

            switch (tab)
            {
                case 0: DrawStandard(); break;
                case 1: DrawLabels(); break;
                case 2: DrawTelemTab(); break;
                case 3: DrawOrbits(); break;
                // The last index goes to the camera tab; it is reachable only when the full tab
                // list is shown.
                default: DrawVesselCamera(); break;
            }

            GUILayout.Space(4f);
            // Presets show only under the Icons tab; on any other tab the preset field's key lock
            // is released.
            if (tab == 0) DrawPresets(); else SetPresetKeyLock(false); // the keyboard is only claimed while it is visible
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Reset this tab")) ResetTab();
            if (GUILayout.Button("Close")) CloseWindow();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            // Only the top 22 px act as a drag handle, so sliders and buttons below still get
            // their clicks.
            GUI.DragWindow(new Rect(0, 0, 10000, 22));
        }

        /// <summary>
        /// Restores the defaults of the current tab only and then schedules a save. ResetAllTabs
        /// reuses it by setting `tab` first.
        /// </summary>
        private void ResetTab()
        {
            switch (tab)
            {
                case 0:
                    Settings.Enabled = true;
                    Settings.MapIconScale = 1f;
                    Settings.ListIconScale = 1f;
                    Settings.SizeGrowth = 1f;
                    Settings.MinSizeScale = 1f;
                    Settings.Exposure = 1f;
                    Settings.Orientation = IconOrientation.RealDirection;
                    Settings.Quality = 1;
                    Settings.Animated = false;
                    Settings.HoverGrow = true;
                    Settings.HoverArea = 0.6f;
                    Settings.IconOutline = true;
                    // Turns on every vessel type listed in Settings.MenuTypes; debris has its own
                    // flag on the next line.
                    for (int i = 0; i < Settings.MenuTypes.Length; i++) Settings.SetTypeEnabled(Settings.MenuTypes[i], true);
                    Settings.ShowDebris = true;
                    break;
                case 1:
                    Settings.CustomLabels = true;
                    Settings.ResetLabelModes();
                    Settings.LabelScale = 1f;
                    Settings.LabelBox = true;
                    Settings.AccentStripes = false;
                    Settings.SpreadLabels = true;
                    Settings.NotesEnabled = false;
                    Settings.DropdownButton = true;
                    Settings.NotesMode = 2;
                    Settings.PinnedEnabled = false;
                    break;
                case 2:
                    Settings.ResetAdvTopics();
                    break;
                case 3:
                    Settings.OrbitTrails = false;
                    Settings.TrailLength = 0.25f;
                    break;
                default:
                    // The camera tab resets only the selected vessel: its override is removed, the
                    // sliders return to the global view angles, any pending apply is cancelled,
                    // and the icon is recaptured.
                    Vessel target = TargetVessel();
                    if (target != null)
                    {
                        ViewOverrides.Remove(target.id);
                        vYaw = Settings.ViewYaw; vPitch = Settings.ViewPitch;
                        applyAt = 0f;
                        RefreshIcon(target.id);
                    }
                    break;
            }
            Touch();
        }

        private void DrawStandard()
        {
            bool en = GUILayout.Toggle(Settings.Enabled, "Mod Enabled");
            if (en != Settings.Enabled) { Settings.Enabled = en; Touch(); }

            GUILayout.Label("Icon Scale: " + Settings.MapIconScale.ToString("0.0") + "x");
            float v = GUILayout.HorizontalSlider(Settings.MapIconScale, 0.5f, 5f);
            // Changed ignores slider movement under 0.004, and Round stores two decimals, so
            // 1.2345 becomes 1.23.
            if (Changed(v, Settings.MapIconScale)) { Settings.MapIconScale = Round(v); Touch(); }

            // The list icon scale applies only in the tracking station, so the slider appears only
            // there.
            if (InTrackingStation)
            {
                GUILayout.Label("List Icon Scale: " + Settings.ListIconScale.ToString("0.0") + "x");
                v = GUILayout.HorizontalSlider(Settings.ListIconScale, 0.5f, 5f);
                if (Changed(v, Settings.ListIconScale)) { Settings.ListIconScale = Round(v); Touch(); }
            }

            GUILayout.Label("Ship Size Influence: " + Settings.SizeGrowth.ToString("0.0"));
            v = GUILayout.HorizontalSlider(Settings.SizeGrowth, 0.1f, 2.5f);
            if (Changed(v, Settings.SizeGrowth)) { Settings.SizeGrowth = Round(v); Touch(); }

            float baseIconPx = IconSwapper.BaseIconPx;
            GUILayout.Label("Minimum icon size: " + Settings.MinSizeScale.ToString("0.00") + "x"
                + (baseIconPx > 1f ? "  (" + Mathf.RoundToInt(baseIconPx * Settings.MapIconScale * Settings.MinSizeScale) + " px)" : ""));
            v = GUILayout.HorizontalSlider(Settings.MinSizeScale, 0.25f, 3f);
            if (Changed(v, Settings.MinSizeScale)) { Settings.MinSizeScale = Round(v); Touch(); }

            GUILayout.Label("Icon hover area: " + Settings.HoverArea.ToString("0.0") + "x");
            v = GUILayout.HorizontalSlider(Settings.HoverArea, 0.2f, 2.0f);
            if (Changed(v, Settings.HoverArea)) { Settings.HoverArea = Round(v); Touch(); }

            GUILayout.Label("Icon Brightness: " + Settings.Exposure.ToString("0.00"));
            v = GUILayout.HorizontalSlider(Settings.Exposure, 0.3f, 2.5f);
            if (Changed(v, Settings.Exposure)) { Settings.Exposure = Round(v); Touch(); }

            GUILayout.Label("Icon Orientation");
            int o = GUILayout.SelectionGrid((int)Settings.Orientation, OrientationLabels, 2);
            if (o != (int)Settings.Orientation) { Settings.Orientation = (IconOrientation)o; Touch(); }

            GUILayout.Label("Icon Quality");
            int q = GUILayout.SelectionGrid(Settings.Quality, QualityLabels, 3);
            if (q != Settings.Quality) { Settings.Quality = q; Touch(); }

            bool anim = GUILayout.Toggle(Settings.Animated, "Animated icon (current vessel)");
            if (anim != Settings.Animated)
            {
                Settings.Animated = anim;
                // Turning animation on recaptures every icon; turning it off only saves the flag.
                if (anim) VesselCapturer.RequestRefreshAll();
                Touch();
            }

            bool grow = GUILayout.Toggle(Settings.HoverGrow, "Enlarge icon on hover");
            if (grow != Settings.HoverGrow) { Settings.HoverGrow = grow; Touch(); }

            bool outl = GUILayout.Toggle(Settings.IconOutline, "Icon outline");
            if (outl != Settings.IconOutline) { Settings.IconOutline = outl; Touch(); }

            DrawTypeDropdown();
        }

        private void DrawOrbits()
        {
            bool t = GUILayout.Toggle(Settings.OrbitTrails, "Orbit trails - longer trails = more performance cost");
            if (t != Settings.OrbitTrails) { Settings.OrbitTrails = t; Touch(); }
            if (Settings.OrbitTrails)
            {
                GUILayout.Label("Trail Length: " + Mathf.RoundToInt(Settings.TrailLength * 100f) + "% of orbit");
                float v = GUILayout.HorizontalSlider(Settings.TrailLength, 0.05f, 0.9f);
                // Stored as whole percent, so 0.337 becomes 0.34, which the label shows as 34%.
                if (Changed(v, Settings.TrailLength)) { Settings.TrailLength = Mathf.Round(v * 100f) / 100f; Touch(); }
            }
            else
                GUILayout.Label("Shows a short trail behind each vessel; hover a vessel to see its whole orbit.");
        }

        /// <summary>
        /// Gives the caption of a label button: the mode name, except Off in the Telemetry+ column
        /// while the dropdown button is on, which reads "Toggle".
        /// </summary>
        private static string ModeName(int mode, int field)
        {
            // With the dropdown button on, a Telemetry+ field that is off
            // is opened by that button instead.
            return mode == 0 && field == Settings.LabelAdv && Settings.DropdownButton ? "Toggle" : ModeNames[mode];
        }

        /// <summary>
        /// Cycles a button's mode. Telemetry+ cycles Off → Hover → Always → Off. Name and Telemetry
        /// skip Off: Always (2) gives (2+1)%3 = 0, which is raised to Hover (1).
        /// </summary>
        private static int NextMode(int mode, int field)
        {
            bool gated = field == Settings.LabelAdv || field == Settings.LabelFuel;
            int next = (mode + 1) % 3;
            if (!gated && next == 0) next = 1;
            return next;
        }

        /// <summary>The Name / Telemetry / Telemetry+ grid: one clickable
        /// button per label type (a vessel's own type), its role overrides,
        /// and the pinned bank. Click a button to cycle its mode.</summary>
        private void DrawLabelMatrix()
        {
            GUILayout.Label("Label Selector");

            GUILayout.BeginHorizontal();
            GUILayout.Space(56f);
            for (int f = 0; f < 3; f++)
            {
                if (GUILayout.Button(FieldTitles[f], GUILayout.Width(92f)))
                {
                    // A column header sets every type row and both role rows to the same next
                    // mode, taken from the first type's current mode; the pinned row is left as it
                    // is.
                    int next = NextMode(Settings.LabelModeFor(LabelTypes[0], f), f);
                    for (int i = 0; i < LabelTypes.Length; i++) Settings.SetLabelMode(LabelTypes[i], f, next);
                    Settings.SetRoleMode(true, f, next);
                    Settings.SetRoleMode(false, f, next);
                    Touch();
                }
            }
            GUILayout.EndHorizontal();

            // Tints are set per button, so the original GUI colour is saved here and put back
            // after each row; later controls would otherwise keep the last tint.
            Color baseColor = GUI.color;
            for (int t = 0; t < LabelTypes.Length; t++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(LabelTypes[t].ToString(), GUILayout.Width(56f));
                for (int f = 0; f < 3; f++)
                {
                    int mode = Settings.LabelModeFor(LabelTypes[t], f);
                    GUI.color = ModeTints[mode];
                    if (GUILayout.Button(ModeName(mode, f), GUILayout.Width(92f)))
                    {
                        Settings.SetLabelMode(LabelTypes[t], f, NextMode(mode, f));
                        Touch();
                    }
                }
                GUI.color = baseColor;
                GUILayout.EndHorizontal();
            }

            // Current / Target role rows
            for (int role = 0; role < 2; role++)
            {
                // The first pass draws the current-vessel row, the second the target-vessel row.
                bool current = role == 0;
                GUILayout.BeginHorizontal();
                GUILayout.Label(current ? "Current" : "Target", GUILayout.Width(56f));
                for (int f = 0; f < 3; f++)
                {
                    int mode = Settings.RoleModeFor(current, f);
                    GUI.color = ModeTints[mode];
                    if (GUILayout.Button(ModeName(mode, f), GUILayout.Width(92f)))
                    {
                        Settings.SetRoleMode(current, f, NextMode(mode, f));
                        Touch();
                    }
                }
                GUI.color = baseColor;
                GUILayout.EndHorizontal();
            }

            if (Settings.PinnedEnabled)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Pinned", GUILayout.Width(56f));
                for (int f = 0; f < 3; f++)
                {
                    int mode = Settings.PinnedModeFor(f);
                    GUI.color = ModeTints[mode];
                    // The pinned Name button is drawn disabled, so its mode cannot be cycled from
                    // here.
                    GUI.enabled = f != Settings.LabelName; // the pinned bank always carries its names
                    if (GUILayout.Button(ModeName(mode, f), GUILayout.Width(92f)))
                    {
                        Settings.SetPinnedMode(f, NextMode(mode, f));
                        Touch();
                    }
                    GUI.enabled = true;
                }
                GUI.color = baseColor;
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>The Label Sorter tab: reorder the advanced topics with the
        /// arrows and switch each on or off. Topics below the divider belong
        /// to Telemetry+.</summary>
        private void DrawTelemTab()
        {
            GUILayout.Label("Label sorter");
            GUILayout.Label("Use the arrows to move items up/down. Use the toggles to turn items on/off");

            // A click only records the move; it is applied after the scroll view ends, so every
            // row drawn this pass comes from one ordering.
            int movedFrom = -1, movedBy = 0;
            // The loop walks topicCount entries of Settings.AdvOrder, each entry indexing
            // Settings.AdvTopicNames.
            int topicCount = Settings.AdvTopicCount;
            int split = Settings.AdvSplit;
            telemScroll = GUILayout.BeginScrollView(telemScroll, GUILayout.Height(620f));
            // Runs one step past the last topic so the divider can still be drawn when AdvSplit
            // equals the topic count, putting every topic above it.
            for (int i = 0; i <= topicCount; i++)
            {
                if (i == split) GUILayout.Label("─── Telemetry+ (below) ───");
                if (i == topicCount) break;

                int topic = Settings.AdvOrder[i];
                GUILayout.BeginHorizontal();
                // Down goes to the other side of the divider at the boundary
                GUI.enabled = i < topicCount - 1 || i == split - 1;
                if (GUILayout.Button("▼", GUILayout.Width(30f))) { movedFrom = i; movedBy = +1; }
                // The first row's up arrow is enabled only when the divider sits just above it.
                GUI.enabled = i > 0 || i == split;
                if (GUILayout.Button("▲", GUILayout.Width(30f))) { movedFrom = i; movedBy = -1; }
                GUI.enabled = true;
                bool was = Settings.AdvTopicOn(topic);
                bool on = GUILayout.Toggle(was, Settings.AdvTopicNames[topic]);
                if (on != was) { Settings.SetAdvTopic(topic, on); Touch(); }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            if (movedFrom >= 0) { Settings.MoveAdvTopic(movedFrom, movedBy); Touch(); }
        }

        private void DrawLabels()
        {
            bool on = GUILayout.Toggle(Settings.CustomLabels, "Custom labels");
            if (on != Settings.CustomLabels) { Settings.CustomLabels = on; Touch(); }
            // All other label options and the label matrix are drawn only while custom labels are
            // on.
            if (Settings.CustomLabels)
            {
                GUILayout.Label("Label Scale: " + Settings.LabelScale.ToString("0.0") + "x");
                float v = GUILayout.HorizontalSlider(Settings.LabelScale, 0.1f, 2.5f);
                if (Changed(v, Settings.LabelScale)) { Settings.LabelScale = Round(v); Touch(); }

                bool box = GUILayout.Toggle(Settings.LabelBox, "Box");
                if (box != Settings.LabelBox) { Settings.LabelBox = box; Touch(); }

                bool stripes = GUILayout.Toggle(Settings.AccentStripes, "Accent stripes");
                if (stripes != Settings.AccentStripes) { Settings.AccentStripes = stripes; Touch(); }

                bool spread = GUILayout.Toggle(Settings.SpreadLabels, "Labels move aside");
                if (spread != Settings.SpreadLabels) { Settings.SpreadLabels = spread; Touch(); }

                bool drop = GUILayout.Toggle(Settings.DropdownButton, "Dropdown button");
                if (drop != Settings.DropdownButton) { Settings.DropdownButton = drop; Touch(); }

                bool pinned = GUILayout.Toggle(Settings.PinnedEnabled, "Pinned vessels");
                if (pinned != Settings.PinnedEnabled) { Settings.PinnedEnabled = pinned; Touch(); }

                bool notes = GUILayout.Toggle(Settings.NotesEnabled, "Notes");
                if (notes != Settings.NotesEnabled) { Settings.NotesEnabled = notes; Touch(); }
                if (Settings.NotesEnabled)
                {
                    GUILayout.Label("Show notes");
                    // NotesMode 2 maps to button 0 (Always) and any other value to button 1 (On
                    // hover); a pick is stored back as 2 or 1.
                    int pick = GUILayout.SelectionGrid(Settings.NotesMode == 2 ? 0 : 1,
                        new string[] { "Always", "On hover" }, 2);
                    int mode = pick == 0 ? 2 : 1;
                    if (mode != Settings.NotesMode) { Settings.NotesMode = mode; Touch(); }
                }

                DrawLabelMatrix();
            }
        }

        private void DrawTypeDropdown()
        {
            if (GUILayout.Button((typesOpen ? "▾ " : "▸ ") + "Real icons per vessel type")) typesOpen = !typesOpen;
            if (!typesOpen) return;
            for (int i = 0; i < Settings.MenuTypes.Length; i++)
            {
                VesselType t = Settings.MenuTypes[i];
                bool was = Settings.IsTypeEnabled(t);
                bool on = GUILayout.Toggle(was, "  " + TypeLabel(t));
                if (on != was) { Settings.SetTypeEnabled(t, on); Touch(); }
            }
            // Debris is switched through its own ShowDebris flag, not through the per-type table.
            bool debrisWas = Settings.ShowDebris;
            bool debrisOn = GUILayout.Toggle(debrisWas, "  Debris");
            if (debrisOn != debrisWas) { Settings.ShowDebris = debrisOn; Touch(); }
        }

        /// <summary>
        /// Returns the vessel the camera tab works on: the active vessel in flight, or the selected
        /// vessel in the tracking station, which is read by member name. If the first member name
        /// gives null, the lower-case name is tried, and that result is returned even if it is also
        /// null.
        /// </summary>
        private Vessel TargetVessel()
        {
            if (!InTrackingStation) return FlightGlobals.ActiveVessel;
            SpaceTracking st = SpaceTracking.Instance;
            if (st == null) return null;
            // the tracking station's selection is not public
            Vessel v = ReflectionUtil.GetMember<Vessel>(st, "SelectedVessel");
            if (v == null) v = ReflectionUtil.GetMember<Vessel>(st, "selectedVessel");
            return v;
        }

        private void DrawVesselCamera()
        {
            Vessel target = TargetVessel();
            if (target == null)
            {
                GUILayout.Label(InTrackingStation ? "Select a vessel in the list." : "No active vessel.");
                return;
            }

            // When the target changes, the sliders load that vessel's saved override, or the
            // global view angles if it has none. Clearing applyAt keeps the freshly loaded values
            // from being written back as a new override.
            if (target.id != vesselId)
            {
                vesselId = target.id;
                ViewOverride existing;
                if (ViewOverrides.TryGet(target.id, out existing)) { vYaw = existing.Yaw; vPitch = existing.Pitch; }
                else { vYaw = Settings.ViewYaw; vPitch = Settings.ViewPitch; }
                vesselName = target.vesselName;
                applyAt = 0f;
            }

            GUILayout.Label("Vessel: " + vesselName);
            GUILayout.Label("Angle of the camera that takes pictures for this vessels icon");

            bool changed = false;
            GUILayout.Label("Camera yaw: " + Mathf.RoundToInt(vYaw) + " deg");
            // Angles are rounded to whole degrees; pitch stops at ±80 degrees, yaw covers the full
            // circle.
            float v = Mathf.Round(GUILayout.HorizontalSlider(vYaw, -180f, 180f));
            if (v != vYaw) { vYaw = v; changed = true; }
            GUILayout.Label("Camera pitch: " + Mathf.RoundToInt(vPitch) + " deg");
            v = Mathf.Round(GUILayout.HorizontalSlider(vPitch, -80f, 80f));
            if (v != vPitch) { vPitch = v; changed = true; }

            // Each slider move pushes the apply half a second further ahead, so a drag recaptures
            // once, after it stops.
            if (changed) applyAt = Time.unscaledTime + 0.5f;
        }

        /// <summary>
        /// Called from Update when the pause has passed. It stores the angles as this vessel's
        /// override and recaptures its icon.
        /// </summary>
        private void ApplyVessel()
        {
            applyAt = 0f;
            if (vesselId == Guid.Empty) return;
            ViewOverride o = new ViewOverride { Yaw = vYaw, Pitch = vPitch };
            ViewOverrides.Set(vesselId, o);
            RefreshIcon(vesselId);
        }

        /// <summary>
        /// Removes the cached icon, resets the snapshot fallback attempts and queues a new capture,
        /// so the next icon is taken with the current angles.
        /// </summary>
        private static void RefreshIcon(Guid id)
        {
            IconCache.Invalidate(id);
            SnapshotBackfill.ResetAttempted(); // fresh shot, fresh fallback attempt
            VesselCapturer.RequestRefresh(id);
        }

        // While the preset name field has the focus, the game's key bindings are
        // locked so that typing does not trigger them.
        private void SetPresetKeyLock(bool on)
        {
            // Like SetLock, this changes the lock only when the state changes. Its lock id differs
            // from LockId, so both locks can be held at once.
            if (on == presetKeyLock) return;
            presetKeyLock = on;
            if (on) InputLockManager.SetControlLock((ControlTypes)319882983748136957L, "RealShipIcons_PresetName");
            else InputLockManager.RemoveControlLock("RealShipIcons_PresetName");
        }

        /// <summary>
        /// Resets the four settings tabs in turn by setting `tab` before each ResetTab and
        /// restoring it after. The camera tab is outside the loop, so per-vessel camera overrides
        /// are kept.
        /// </summary>
        private void ResetAllTabs()
        {
            int keep = tab;
            for (int t = 0; t < 4; t++)
            {
                tab = t;
                ResetTab();
            }
            tab = keep;
        }

        /// <summary>Every tab was rewritten (a preset loaded, or the defaults
        /// restored): the icons recapture and the window lays out again.</summary>
        private void AfterSettingsReplaced()
        {
            VesselCapturer.RequestRefreshAll();
            // The signature is built from non-negative terms, so -1 never matches and the next
            // OnGUI must resize the window.
            layoutSig = -1; // window height is recomputed
            Touch();
        }

        private void DrawPresets()
        {
            if (!presetsInit)
            {
                presetsInit = true;
                // Reads the list once here; it is read again when the section is reopened and
                // after each save or delete.
                presetNames = Settings.PresetNames();
            }

            if (GUILayout.Button(presetsOpen ? "Presets ▲" : "Presets ▼"))
            {
                presetsOpen = !presetsOpen;
                // Collapsing or expanding the section clears the armed delete and the last notice.
                confirmDelete = null;
                presetNotice = "";
                if (presetsOpen) presetNames = Settings.PresetNames();
            }
            // With the section collapsed the name field is not drawn, so the key lock is released
            // here.
            if (!presetsOpen) { SetPresetKeyLock(false); return; }

            // Clicks are recorded in these and acted on after all rows are drawn, so `presetNames`
            // is not changed while the loop is still reading it.
            string load = null, remove = null;
            bool resetDefaults = false;

            GUILayout.BeginHorizontal();
            GUILayout.Label("Defaults");
            if (GUILayout.Button("Load", GUILayout.Width(70f))) resetDefaults = true;
            GUILayout.Space(70f); // lines up with the Delete column of the preset rows
            GUILayout.EndHorizontal();

            for (int i = 0; i < presetNames.Count; i++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(presetNames[i]);
                if (GUILayout.Button("Load", GUILayout.Width(70f))) load = presetNames[i];
                // Comparing with the armed name means that clicking Delete on another row moves
                // the arming there instead of deleting anything.
                bool armed = confirmDelete == presetNames[i];
                if (GUILayout.Button(armed ? "Sure?" : "Delete", GUILayout.Width(70f)))
                {
                    if (armed) remove = presetNames[i]; else confirmDelete = presetNames[i];
                }
                GUILayout.EndHorizontal();
            }

            GUILayout.BeginHorizontal();
            GUI.SetNextControlName("RSI_PresetName");
            // The name field takes at most MaxPresetNameLength characters; CleanPresetName then
            // decides the final name, and an empty result is refused with a notice.
            presetName = GUILayout.TextField(presetName, Settings.MaxPresetNameLength);
            if (GUILayout.Button("Save as preset", GUILayout.Width(120f)))
            {
                string name = Settings.CleanPresetName(presetName);
                if (name.Length == 0) presetNotice = "Type a name for the preset first.";
                else if (Settings.SavePreset(name))
                {
                    presetNotice = "Saved \"" + name + "\".";
                    presetNames = Settings.PresetNames();
                    presetName = "";
                }
                else presetNotice = "Could not save the preset.";
            }
            GUILayout.EndHorizontal();
            // Lock the game's keys while the name field has the focus
            SetPresetKeyLock(GUI.GetNameOfFocusedControl() == "RSI_PresetName");

            if (presetNotice.Length > 0) GUILayout.Label(presetNotice);

            // Applied after the rows are drawn
            if (resetDefaults)
            {
                // Restoring the defaults goes through the same per-tab reset code as the "Reset
                // this tab" button, then recaptures the icons and resizes the window as a preset
                // load does.
                ResetAllTabs();
                AfterSettingsReplaced();
                presetNotice = "Loaded the defaults.";
            }
            if (load != null)
            {
                presetNotice = Settings.LoadPreset(load) ? "Loaded \"" + load + "\"." : "Could not load \"" + load + "\".";
                // Icons are recaptured and the window resized even when loading fails, so the
                // display follows whatever Settings now holds.
                AfterSettingsReplaced();
            }
            if (remove != null)
            {
                Settings.DeletePreset(remove);
                presetNames = Settings.PresetNames();
                confirmDelete = null;
                presetNotice = "Deleted \"" + remove + "\".";
            }
        }

        private void CloseWindow()
        {
            SetPresetKeyLock(false);
            open = false;
            // Turns the toolbar button off so it matches the closed window; passing false keeps
            // its off callback from running.
            if (button != null) button.SetFalse(false);
        }

        /// <summary>
        /// Marks settings as changed and moves the save one second ahead; Update writes them once
        /// changes stop.
        /// </summary>
        private void Touch()
        {
            settingsDirty = true;
            saveAt = Time.unscaledTime + 1f;
        }

        /// <summary>
        /// Treats slider values closer than 0.004 as equal, which is below the 0.01 step kept by
        /// Round.
        /// </summary>
        private static bool Changed(float a, float b) { return Mathf.Abs(a - b) > 0.004f; }
        private static float Round(float v) { return Mathf.Round(v * 100f) / 100f; }

        // ------------------------------------------------------------------
        // The toolbar icon, drawn in code
        private static Color Over(Color under, Color over)
        {
            float a = over.a + under.a * (1f - over.a);
            if (a <= 0f) return new Color(0f, 0f, 0f, 0f);
            Color c = (over * over.a + under * under.a * (1f - over.a)) / a;
            c.a = a;
            return c;
        }

        /// <summary>
        /// Gives the icon colour at one point of an n-sized tile. Layers are added back to front: a
        /// rounded-square background, the far half of a tilted orbit ring, the ship with fins and
        /// exhaust, the near half of the ring, then a dot on the ring.
        /// </summary>
        private static Color IconSample(float x, float y, float n)
        {
            Vector2 center = new Vector2(n * 0.5f, n * 0.5f);
            Vector2 p = new Vector2(x, y) - center; // y up matches Unity textures
            // With n = 38 the tile's half-width is 17.8 px, with 7 px corner radius.
            float hw = n * 0.5f - 1.2f, r = 7f;
            Vector2 q = new Vector2(Mathf.Abs(p.x), Mathf.Abs(p.y)) - new Vector2(hw - r, hw - r);
            // Signed distance from the point to the rounded square: negative inside, zero on the
            // edge.
            float dist = new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude
                + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - r;
            if (dist > 0.5f) return new Color(0f, 0f, 0f, 0f); // outside the tile

            // background: soft vertical gradient with a light rim
            float t = Mathf.Clamp01(y / n);
            Color bg = Color.Lerp(new Color(0.07f, 0.11f, 0.2f), new Color(0.17f, 0.36f, 0.58f), t);
            // Alpha falls from 1 to 0 as the distance goes from −0.5 to 0.5, giving a one-pixel
            // soft edge.
            bg.a = Mathf.Clamp01(0.5f - dist);
            if (dist > -1.3f) bg = Color.Lerp(bg, new Color(0.65f, 0.85f, 1.0f, bg.a), 0.55f);

            // orbit ellipse, rotated by -28° about the tile center
            float a = -28f * Mathf.Deg2Rad;
            float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
            // Rotates the point into the ring's own frame, where the ring is an axis-aligned
            // ellipse.
            Vector2 u = new Vector2(p.x * cos + p.y * sin, -p.x * sin + p.y * cos);

            // Gives 1 exactly on the ellipse with semi-axes 15.5 and 5.8.
            float ell = Mathf.Sqrt(u.x / 15.5f * (u.x / 15.5f) + u.y / 5.8f * (u.y / 5.8f));
            // The ring is bright where `ell` is within about 0.9/5.8 of 1, which is about 0.9 px
            // across the short axis.
            float band = Mathf.Clamp01(1.0f - Mathf.Abs(ell - 1f) * 5.8f / 0.9f);
            Color ring = new Color(0.55f, 0.88f, 1.0f, band * 0.95f);
            bool below = u.y < 0f;
            // The ring half with u.y ≥ 0 is drawn before the ship and the other half after it, so
            // the ring passes behind the ship on one side and in front on the other.
            if (!below) bg = Over(bg, ring);

            // ship body along a 45° axis; negative v lies behind it
            float shipAngle = 45f * Mathf.Deg2Rad;
            Vector2 shipAxis = new Vector2(Mathf.Cos(shipAngle), Mathf.Sin(shipAngle));
            Vector2 sideAxis = new Vector2(-shipAxis.y, shipAxis.x);
            // Projects the point onto the ship's axis: `v` is the distance along it, `sideways` the
            // offset across it.
            float v = Vector2.Dot(p, shipAxis);         // + forward, - back
            float sideways = Vector2.Dot(p, sideAxis);
            float bodyHalf = 0f, cover = 0f;
            Color bodyColor = new Color(0.95f, 0.97f, 1f, 1f);
            Color red = new Color(1f, 0.38f, 0.28f, 1f);
            // The exhaust colour blends from orange at v = −12 to yellow at v = −7.
            Color orange = Color.Lerp(new Color(1f, 0.55f, 0.1f), new Color(1f, 0.92f, 0.35f), Mathf.Clamp01((v + 12f) / 5f));
            Color shipColor = bodyColor;
            // The body is 3.1 px wide from v = −7 to 3.5, then narrows along a quarter ellipse to
            // a point at v = 10.
            if (v >= -7f && v <= 3.5f) { bodyHalf = 3.1f; }
            else if (v > 3.5f && v <= 10f)
            {
                float taper = (v - 3.5f) / (10f - 3.5f);
                bodyHalf = 3.1f * Mathf.Sqrt(Mathf.Max(0f, 1f - taper * taper));
            }
            // Coverage is 1 well inside the half-width and falls to 0 about half a pixel beyond
            // it.
            if (bodyHalf > 0f) cover = Mathf.Clamp01(bodyHalf - Mathf.Abs(sideways) + 0.5f);
            if (v >= -8f && v < -2.5f)
            {
                // The fins widen toward the back, from 3.1 at v = −2.5 to about 6.1 at v = −8.
                // They count only outside 2.4 px sideways, and only where they cover more than the
                // body.
                float finHalf = 3.1f + (-2.5f - v) * 0.55f;
                float finCover = Mathf.Clamp01(finHalf - Mathf.Abs(sideways) + 0.5f);
                if (Mathf.Abs(sideways) > 2.4f && finCover > cover) { cover = finCover; shipColor = red; }
            }
            // exhaust flame behind the body
            if (v < -7f && v >= -12.5f)
            {
                // The exhaust narrows from half-width 2.2 at v = −7 to zero at v = −12.5.
                float exhaustHalf = 2.2f * (1f - (-7f - v) / 5.5f);
                float exhaustCover = Mathf.Clamp01(exhaustHalf - Mathf.Abs(sideways) + 0.5f);
                if (exhaustCover > cover) { cover = exhaustCover; shipColor = orange; }
            }
            if (cover > 0f)
            {
                // A disc of radius 1.9 centred at v = 2.2 tints only the body colour blue; fins
                // and exhaust keep their colours.
                float core = Mathf.Clamp01(1.9f - new Vector2(v - 2.2f, sideways).magnitude + 0.5f);
                if (core > 0f && shipColor == bodyColor) shipColor = Color.Lerp(bodyColor, new Color(0.25f, 0.55f, 0.9f), core);
                shipColor.a = cover;
                bg = Over(bg, shipColor);
            }
            if (below) bg = Over(bg, ring);

            // yellow dot on the orbit ellipse
            float dotAngle = 38f * Mathf.Deg2Rad;
            // Point at parameter 38° on the ellipse in the ring's frame; the next line rotates it
            // back to tile space, the inverse of the rotation used for `u`.
            Vector2 dotRing = new Vector2(15.5f * Mathf.Cos(dotAngle), 5.8f * Mathf.Sin(dotAngle));
            Vector2 dot = new Vector2(dotRing.x * cos - dotRing.y * sin, dotRing.x * sin + dotRing.y * cos); // ellipse is tilted
            float dotDist = (p - dot).magnitude;
            // Solid within about 2.4 px of that point, fading over one pixel.
            float dotCover = Mathf.Clamp01(2.4f - dotDist + 0.5f);
            if (dotCover > 0f) bg = Over(bg, new Color(1f, 0.72f, 0.2f, dotCover));
            return bg;
        }

        /// <summary>
        /// Builds the 38×38 toolbar texture once. Each texel averages 16 samples of IconSample,
        /// with rows running bottom to top as SetPixels32 expects.
        /// </summary>
        private static Texture2D MakeIcon()
        {
            Texture2D icon = new Texture2D(38, 38, TextureFormat.ARGB32, false);
            icon.name = "RSI_ToolbarIcon";
            Color32[] px = new Color32[38 * 38];

            // 4x4 supersampling per texel; colour is weighted by alpha.
            for (int y = 0; y < 38; y++)
            {
                for (int x = 0; x < 38; x++)
                {
                    Color acc = Color.clear;
                    float weight = 0f;
                    for (int dy = 0; dy < 4; dy++)
                    {
                        for (int dx = 0; dx < 4; dx++)
                        {
                            // The samples sit at the centres of a 4×4 grid inside the texel, at
                            // offsets 0.125, 0.375, 0.625 and 0.875.
                            Color s = IconSample(x + (dx + 0.5f) / 4f, y + (dy + 0.5f) / 4f, 38f);
                            // Colour is weighted by alpha so transparent samples do not darken
                            // edges: eight opaque white samples out of 16 give white at alpha 0.5,
                            // not grey.
                            acc += new Color(s.r * s.a, s.g * s.a, s.b * s.a, 0f);
                            weight += s.a;
                        }
                    }
                    float count = 16f;
                    float aAvg = weight / count;
                    Color outPx = aAvg > 0f ? new Color(acc.r / count / aAvg,
                            acc.g / count / aAvg,
                            acc.b / count / aAvg, aAvg)
                        : new Color(0f, 0f, 0f, 0f);
                    // The Color is converted to Color32 on assignment.
                    px[y * 38 + x] = outPx;
                }
            }
            icon.SetPixels32(px);
            // Uploads the pixels without mipmaps and keeps the texture readable.
            icon.Apply(false, false);
            return icon;
        }
    }
}
