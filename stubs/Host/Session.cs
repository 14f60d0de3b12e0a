// Stand-in for the game's executable: one session of the console host. It lays out an install
// folder in a scratch folder, loads the config database and the demo save, enters scenes (creating
// the plug-in's add-ons as the game does), runs frames and follows steps.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public sealed class Session : IDisposable
    {
        public const string SaveName = "demo";

        public readonly string RepoRoot;
        // The install folder (KSPUtil.ApplicationRootPath).
        public readonly string Root;
        public TextWriter Out = Console.Out;
        public GameScenes Scene { get; private set; } = GameScenes.LOADING;

        private static int count;
        private readonly bool ownRoot;
        private readonly List<GameObject> sceneObjects = new List<GameObject>();
        private readonly List<GameObject> addons = new List<GameObject>();
        private readonly HashSet<Type> createdOnce = new HashSet<Type>();
        private Vessel hoverVessel;

        public Session(string repoRoot, string scratch = null)
        {
            RepoRoot = Path.GetFullPath(repoRoot);
            ownRoot = scratch == null;
            Root = Path.GetFullPath(scratch ?? Path.Combine(Path.GetTempPath(),
                "rsi-host-" + Environment.ProcessId + "-" + Interlocked.Increment(ref count)));
            string inRepo = Path.GetRelativePath(RepoRoot, Root);
            if (!inRepo.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(inRepo))
                throw new ArgumentException("The install folder must not be inside the checkout: " + Root);

            LayOut();
            ResetGame();
            KSPUtil.ApplicationRootPath = Root + Path.DirectorySeparatorChar;
            HighLogic.SaveFolder = SaveName;
            HighLogic.Skin = new GUISkin();
            GameDatabase.Instance.Load();
            PartLoader.LoadParts();
            FlightGlobals.Bodies.Add(new CelestialBody { name = "Home", position = Vector3d.zero, Radius = 500000, gravParameter = 3.0e12 });

            string saveFile = Path.Combine(Root, "saves", SaveName, "persistent.sfs");
            ConfigNode save = ConfigNode.Load(saveFile);
            if (save == null || save.GetNode("GAME") == null) throw new FileNotFoundException("No GAME in the save", saveFile);
            HighLogic.CurrentGame = new Game(save.GetNode("GAME"));
            Planetarium.UniversalTime = HighLogic.CurrentGame.flightState.universalTime;
            Print("install folder " + Root + ": " + PartLoader.LoadedPartsList.Count + " part definitions, save '"
                + SaveName + "' with " + HighLogic.CurrentGame.flightState.protoVessels.Count + " vessels.");
        }

        // The plug-in's GameData folder from the checkout, and the demo parts and save.
        private void LayOut()
        {
            Copy(Path.Combine(RepoRoot, "GameData", "RealShipIcons"), Path.Combine(Root, "GameData", "RealShipIcons"));
            Copy(Path.Combine(RepoRoot, "stubs", "demo", "GameData"), Path.Combine(Root, "GameData"));
            Copy(Path.Combine(RepoRoot, "stubs", "demo", "saves"), Path.Combine(Root, "saves"));
        }

        private static void Copy(string from, string to)
        {
            if (!Directory.Exists(from)) throw new DirectoryNotFoundException(from);
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        // Clears the game state a previous session may have left.
        private static void ResetGame()
        {
            FlightGlobals.Vessels.Clear();
            FlightGlobals.Bodies.Clear();
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.fetch = null;
            FlightGlobals.ready = false;
            MapView.MapIsEnabled = false;
            CameraManager.Instance = null;
            InputLockManager.Locks.Clear();
            HighLogic.CurrentGame = null;
            HighLogic.LoadedScene = GameScenes.LOADING;
            Planetarium.UniversalTime = 0;
        }

        public void Dispose()
        {
            if (Scene != GameScenes.LOADING) LeaveScene(GameScenes.MAINMENU);
            foreach (AvailablePart p in PartLoader.LoadedPartsList)
                if (p.partPrefab != null) UnityEngine.Object.Destroy(p.partPrefab.gameObject);
            PartLoader.LoadedPartsList.Clear();
            ResetGame();
            if (ownRoot && Directory.Exists(Root)) Directory.Delete(Root, true);
        }

        private void Print(string line)
        {
            Out.WriteLine(line);
            Out.Flush();
        }

        // ---- scenes ----

        public void EnterScene(GameScenes scene)
        {
            if (Scene != GameScenes.LOADING) LeaveScene(scene);
            bool flight = scene == GameScenes.FLIGHT, station = scene == GameScenes.TRACKSTATION;
            HighLogic.LoadedScene = scene;
            Scene = scene;
            FlightGlobals.fetch = new FlightGlobals();
            FlightGlobals.ready = flight;
            // The tracking station is a map view.
            MapView.MapIsEnabled = station;
            CameraManager.Instance = flight ? new CameraManager() : null;

            if (flight || station)
            {
                BuildVessels(flight);
                BuildMap(station);
            }
            if (station)
            {
                GameObject go = new GameObject("SpaceTracking");
                go.AddComponent<SpaceTracking>().Build(FlightGlobals.Vessels);
                sceneObjects.Add(go);
            }
            CreateAddons(flight ? KSPAddon.Startup.Flight : station ? KSPAddon.Startup.TrackingStation : KSPAddon.Startup.SpaceCentre);
            Frame();

            // The toolbar comes up after the scene's add-ons have started.
            GameObject launcher = new GameObject("ApplicationLauncher");
            ApplicationLauncher.Instance = launcher.AddComponent<ApplicationLauncher>();
            ApplicationLauncher.Ready = true;
            sceneObjects.Add(launcher);
            GameEvents.onGUIApplicationLauncherReady.Fire();
            Frame();
        }

        private void LeaveScene(GameScenes next)
        {
            Print("leaving " + Scene);
            GameEvents.onGameSceneLoadRequested.Fire(next);
            if (ApplicationLauncher.Instance != null) GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            foreach (GameObject go in addons) if (go != null) UnityEngine.Object.Destroy(go);
            addons.Clear();
            foreach (GameObject go in sceneObjects) if (go != null) UnityEngine.Object.Destroy(go);
            sceneObjects.Clear();
            foreach (ProtoVessel pv in HighLogic.CurrentGame.flightState.protoVessels) pv.vesselRef = null;
            FlightGlobals.Vessels.Clear();
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.fetch = null;
            FlightGlobals.ready = false;
            MapView.MapIsEnabled = false;
            CameraManager.Instance = null;
            ApplicationLauncher.Instance = null;
            ApplicationLauncher.Ready = false;
            hoverVessel = null;
            Scene = GameScenes.LOADING;
        }

        // Every saved vessel gets its object; in flight the active one and those marked loaded
        // get their parts.
        private void BuildVessels(bool flight)
        {
            FlightState fs = HighLogic.CurrentGame.flightState;
            for (int i = 0; i < fs.protoVessels.Count; i++)
            {
                ProtoVessel pv = fs.protoVessels[i];
                Vessel v = pv.Load();
                sceneObjects.Add(v.gameObject);
                FlightGlobals.Vessels.Add(v);
                if (flight && (i == fs.activeVesselIdx || pv.loadedInFlight)) v.Load();
            }
            if (flight && fs.activeVesselIdx >= 0 && fs.activeVesselIdx < FlightGlobals.Vessels.Count)
            {
                FlightGlobals.ActiveVessel = FlightGlobals.Vessels[fs.activeVesselIdx];
                FlightGlobals.ActiveVessel.state = Vessel.State.ACTIVE;
            }
        }

        // The map camera, looking down at the body from far enough to see every orbit, and the
        // map view with a node per vessel.
        private void BuildMap(bool station)
        {
            double reach = 0;
            foreach (Vessel v in FlightGlobals.Vessels)
                if (v.orbit != null && v.orbit.eccentricity < 1)
                    reach = Math.Max(reach, v.orbit.semiMajorAxis * (1 + v.orbit.eccentricity));
            float r = (float)(Math.Max(reach, 1e6) / ScaledSpace.ScaleFactor);

            GameObject camGo = new GameObject("PlanetariumCamera");
            Camera cam = camGo.AddComponent<Camera>();
            cam.fieldOfView = 60f;
            float distance = r / (float)Math.Tan(Math.PI / 6) * 1.2f;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = distance * 4f;
            Vector3 at = new Vector3(0f, distance * Mathf.Sin(35f * Mathf.Deg2Rad), -distance * Mathf.Cos(35f * Mathf.Deg2Rad));
            camGo.transform.position = at;
            camGo.transform.rotation = Quaternion.LookRotation(-at, Vector3.up);
            cam.enabled = station || MapView.MapIsEnabled;
            PlanetariumCamera.fetch = camGo.AddComponent<PlanetariumCamera>();
            PlanetariumCamera.Camera = cam;
            sceneObjects.Add(camGo);

            GameObject mapGo = new GameObject("MapView");
            mapGo.AddComponent<MapView>().Build(FlightGlobals.Vessels);
            sceneObjects.Add(mapGo);
            if (FlightGlobals.ActiveVessel != null) PlanetariumCamera.fetch.target = FlightGlobals.ActiveVessel.mapObject;
        }

        // Every non-abstract add-on class of the plug-in for that scene, each on its own object.
        private void CreateAddons(KSPAddon.Startup startup)
        {
            Type[] types = typeof(RealShipIcons.IconSwapper).Assembly.GetTypes();
            foreach (Type t in types.OrderBy(x => x.FullName, StringComparer.Ordinal))
            {
                if (t.IsAbstract || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                KSPAddon a = t.GetCustomAttribute<KSPAddon>(false);
                // Matching here is by the exact startup value of the entered scene, or EveryScene.
                // The game also starts add-ons marked for a group of scenes that includes the
                // current one, so such an add-on is never created by this host.
                if (a == null || (a.startup != startup && a.startup != KSPAddon.Startup.EveryScene)) continue;
                // The set of once add-ons belongs to this Session. A later Session in the same
                // process creates them again, while in the game a once add-on is made a single
                // time per run of the program.
                if (a.once && !createdOnce.Add(t)) continue;
                GameObject go = new GameObject(t.Name);
                go.AddComponent(t);
                addons.Add(go);
            }
            Print("entered " + Scene + ": " + string.Join(", ", addons.Select(g => g.name)));
        }

        // One frame: the universal time moves on with it, and a hovered icon keeps the mouse.
        private void Frame()
        {
            // Unlike the game, where universal time follows elapsed game time and time warp, it
            // moves here by a fixed Engine.FrameSeconds per frame. So a wait step, which is
            // rounded to whole frames, always moves the clock by the same amount however long the
            // frame takes.
            Planetarium.UniversalTime += Engine.FrameSeconds;
            if (hoverVessel != null && NodeOf(hoverVessel) != null && NodeOf(hoverVessel).activeInHierarchy)
                Input.mousePosition = NodeOf(hoverVessel).transform.position;
            // Frames run only when the host calls Engine.RunFrame, not continuously as in a Unity
            // player loop. Nothing in the plug-in updates between steps, and every step that needs
            // the game to react calls Frame itself.
            Engine.RunFrame();
        }

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        // ---- steps ----

        public void RunFile(string path)
        {
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                try { Run(lines[i]); }
                catch (Exception e) { throw new ArgumentException(path + ":" + (i + 1) + ": " + e.Message, e); }
            }
        }

        // One step. Blank lines and lines starting with # are skipped.
        public void Run(string step)
        {
            string line = (step ?? "").Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) return;
            Print("> " + line);
            int sp = line.IndexOf(' ');
            string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (cmd)
            {
                case "scene": EnterScene(SceneNamed(arg)); break;
                case "wait": Frames(Math.Max(1, (int)Math.Round(Number(arg) / Engine.FrameSeconds))); break;
                case "map": Map(OnOff(arg)); break;
                case "active": Activate(VesselNamed(arg)); break;
                case "target":
                    NeedVessels();
                    FlightGlobals.fetch.VesselTarget = arg.Equals("none", StringComparison.OrdinalIgnoreCase) ? null : VesselNamed(arg);
                    break;
                case "select": Select(arg); break;
                case "thrust": Thrust(OnOff(arg)); break;
                case "modify": Modify(VesselNamed(arg)); break;
                case "rails": Rails(VesselNamed(arg)); break;
                case "hover": Hover(arg); break;
                case "mouse": Mouse(arg); break;
                case "toolbar": Toolbar(); break;
                case "click":
                    {
                        int at = arg.IndexOf(" @ ", StringComparison.Ordinal);
                        if (at < 0) GUIHost.Click(arg);
                        else GUIHost.Click(arg.Substring(0, at).Trim(), arg.Substring(at + 3).Trim());
                        Feed(line);
                        break;
                    }
                case "slide":
                    {
                        int last = arg.LastIndexOf(' ');
                        if (last < 0) throw new ArgumentException("slide needs a label and a value");
                        GUIHost.Slide(arg.Substring(0, last).Trim(), (float)Number(arg.Substring(last + 1)));
                        Feed(line);
                        break;
                    }
                case "type": GUIHost.Type(arg); Feed(line); break;
                case "show": Out.Write(Show()); Out.Flush(); break;
                default: throw new ArgumentException("unknown step: " + line);
            }
        }

        private static GameScenes SceneNamed(string name)
        {
            switch (name.Replace(" ", "").ToLowerInvariant())
            {
                case "flight": return GameScenes.FLIGHT;
                case "trackingstation": return GameScenes.TRACKSTATION;
                case "spacecentre":
                case "spacecenter": return GameScenes.SPACECENTER;
            }
            throw new ArgumentException("unknown scene '" + name + "' (Flight, TrackingStation, SpaceCentre)");
        }

        private static double Number(string text)
        {
            double d;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                throw new ArgumentException("not a number: '" + text + "'");
            return d;
        }

        private static bool OnOff(string text)
        {
            if (text.Equals("on", StringComparison.OrdinalIgnoreCase)) return true;
            if (text.Equals("off", StringComparison.OrdinalIgnoreCase)) return false;
            throw new ArgumentException("expected on or off, not '" + text + "'");
        }

        private void NeedVessels()
        {
            if (FlightGlobals.fetch == null || FlightGlobals.Vessels.Count == 0)
                throw new InvalidOperationException("no vessels in this scene (" + Scene + ")");
        }

        private void NeedFlight(string what)
        {
            if (Scene != GameScenes.FLIGHT) throw new InvalidOperationException(what + " works in flight only");
        }

        // A vessel by its name, or by the start of it when only one vessel's name starts so.
        public Vessel VesselNamed(string name)
        {
            NeedVessels();
            Vessel exact = FlightGlobals.Vessels.FirstOrDefault(v => v.vesselName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            List<Vessel> starts = FlightGlobals.Vessels.Where(v => v.vesselName.StartsWith(name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (starts.Count == 1) return starts[0];
            throw new ArgumentException("no single vessel named '" + name + "'");
        }

        private void Map(bool on)
        {
            if (Scene == GameScenes.TRACKSTATION) { Print("the tracking station always shows the map"); return; }
            NeedFlight("map");
            MapView.MapIsEnabled = on;
            if (PlanetariumCamera.Camera != null) PlanetariumCamera.Camera.enabled = on;
            if (CameraManager.Instance != null)
                CameraManager.Instance.currentCameraMode = on ? CameraManager.CameraMode.Map : CameraManager.CameraMode.Flight;
        }

        private void Activate(Vessel v)
        {
            NeedFlight("active");
            if (FlightGlobals.ActiveVessel != null) FlightGlobals.ActiveVessel.state = Vessel.State.INACTIVE;
            if (!v.loaded) v.Load();
            v.state = Vessel.State.ACTIVE;
            FlightGlobals.ActiveVessel = v;
            if (PlanetariumCamera.fetch != null) PlanetariumCamera.fetch.target = v.mapObject;
        }

        private void Select(string name)
        {
            if (Scene != GameScenes.TRACKSTATION || SpaceTracking.Instance == null)
                throw new InvalidOperationException("select works in the tracking station only");
            SpaceTracking.Instance.Select(name.Equals("none", StringComparison.OrdinalIgnoreCase) ? null : VesselNamed(name));
        }

        private void Thrust(bool on)
        {
            NeedFlight("thrust");
            Vessel v = FlightGlobals.ActiveVessel;
            int n = 0;
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                    if (m is ModuleEngines e) { e.EngineIgnited = on; n++; }
            Print(v.vesselName + ": " + n + " engine(s) " + (on ? "ignited" : "shut down"));
        }

        // The vessel loses its last part, and the game says it was modified.
        private void Modify(Vessel v)
        {
            NeedFlight("modify");
            if (!v.loaded) throw new InvalidOperationException(v.vesselName + " is not loaded");
            Part lost = v.parts.LastOrDefault(p => p != v.rootPart);
            if (lost != null)
            {
                v.parts.Remove(lost);
                UnityEngine.Object.Destroy(lost.gameObject);
                Print(v.vesselName + " loses its part " + lost.partInfo.name);
            }
            GameEvents.onVesselWasModified.Fire(v);
        }

        // The vessel goes on rails, then unloads.
        private void Rails(Vessel v)
        {
            NeedFlight("rails");
            if (!v.loaded) throw new InvalidOperationException(v.vesselName + " is not loaded");
            if (v == FlightGlobals.ActiveVessel) throw new InvalidOperationException("the active vessel stays loaded");
            GameEvents.onVesselGoOnRails.Fire(v);
            v.Unload();
            Print(v.vesselName + " is on rails and unloaded");
        }

        private static GameObject NodeOf(Vessel v)
        {
            return v != null && v.mapObject != null && v.mapObject.uiNode != null ? v.mapObject.uiNode.gameObject : null;
        }

        // The mouse over a vessel's map icon, following it until another hover or mouse step.
        private void Hover(string name)
        {
            if (name.Equals("none", StringComparison.OrdinalIgnoreCase)) { hoverVessel = null; return; }
            Vessel v = VesselNamed(name);
            GameObject node = NodeOf(v);
            if (node == null || !node.activeInHierarchy) throw new InvalidOperationException(v.vesselName + " has no icon on screen");
            hoverVessel = v;
            Input.mousePosition = node.transform.position;
            Print("mouse at " + Fmt(Input.mousePosition.x) + ", " + Fmt(Input.mousePosition.y));
        }

        private void Mouse(string arg)
        {
            string[] xy = arg.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (xy.Length != 2) throw new ArgumentException("mouse needs X Y");
            hoverVessel = null;
            Input.mousePosition = new Vector3((float)Number(xy[0]), (float)Number(xy[1]), 0f);
        }

        // Clicks the plug-in's toolbar button shown in this view.
        private void Toolbar()
        {
            ApplicationLauncher l = ApplicationLauncher.Instance;
            if (l == null) throw new InvalidOperationException("no toolbar in this scene");
            ApplicationLauncher.AppScenes now = Scene == GameScenes.TRACKSTATION ? ApplicationLauncher.AppScenes.TRACKSTATION
                : Scene == GameScenes.SPACECENTER ? ApplicationLauncher.AppScenes.SPACECENTER
                : MapView.MapIsEnabled ? ApplicationLauncher.AppScenes.MAPVIEW : ApplicationLauncher.AppScenes.FLIGHT;
            ApplicationLauncherButton b = l.Buttons.FirstOrDefault(x => (x.VisibleInScenes & now) != 0);
            if (b == null) throw new InvalidOperationException("no toolbar button in this view (" + now + ")");
            b.Click();
            Print("toolbar button " + (b.IsOn ? "on" : "off"));
            Frame();
        }

        // Runs frames until the window has taken the scripted input, then one more to redraw. The
        // mouse is pressed over the window meanwhile and stays there, as a player's would.
        private void Feed(string line)
        {
            GUIHost.Control window = GUIHost.Controls.FirstOrDefault(c => c.Kind == "window");
            if (window != null)
            {
                hoverVessel = null;
                Input.mousePosition = new Vector3(window.Rect.center.x, Screen.height - window.Rect.center.y, 0f);
            }
            // Unity gives a script no way to press a mouse button. This host holds button 0 down
            // through the frames in which the window takes the scripted input, for at most ten
            // frames, then releases it.
            Input.SetMouseButton(0, true);
            for (int i = 0; i < 10 && GUIHost.Pending; i++) Frame();
            Input.SetMouseButton(0, false);
            if (GUIHost.Pending) throw new InvalidOperationException("nothing on screen took '" + line + "'");
            Frame();
        }

        // ---- show ----

        // The window's controls, each vessel's icon and orbit line, the GL counts since the last
        // show, and the locks.
        public string Show()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("== ").Append(Scene).Append(", map ").Append(MapView.MapIsEnabled ? "on" : "off")
                .Append(", UT ").Append(Fmt(Planetarium.GetUniversalTime())).Append(", frame ").Append(Time.frameCount).Append('\n');

            sb.Append("window:").Append(GUIHost.Controls.Count == 0 ? " (not drawn)" : "").Append('\n');
            foreach (GUIHost.Control c in GUIHost.Controls)
            {
                sb.Append("  ").Append(c.Kind.PadRight(7)).Append(c.Text);
                if (c.Kind == "toggle") sb.Append(c.Value > 0.5f ? " [x]" : " [ ]");
                else if (c.Kind == "grid" && c.Value > 0.5f) sb.Append(" *");
                else if (c.Kind == "slider") sb.Append(" = ").Append(Fmt(c.Value));
                if (!c.Enabled) sb.Append(" (disabled)");
                sb.Append('\n');
            }

            sb.Append("vessels:\n");
            if (FlightGlobals.Vessels.Count > 0)
            {
                foreach (Vessel v in FlightGlobals.Vessels)
                {
                    sb.Append("  ").Append(v.vesselName.PadRight(16)).Append(v.vesselType.ToString().PadRight(7))
                        .Append(v.loaded ? " loaded  " : " unloaded").Append(Held(v.id) ? " held" : " -   ")
                        .Append(" | map ").Append(Picture(NodeOf(v), v.vesselType))
                        .Append(" | orbit ").Append(v.orbitRenderer != null ? v.orbitRenderer.drawMode.ToString() : "none")
                        .Append('\n');
                }
                if (SpaceTracking.Instance != null)
                {
                    // The rows are private to the list, as in the game.
                    FieldInfo f = typeof(SpaceTracking).GetField("vesselWidgets", BindingFlags.Instance | BindingFlags.NonPublic);
                    List<TrackingStationWidget> rows = (List<TrackingStationWidget>)f.GetValue(SpaceTracking.Instance);
                    foreach (TrackingStationWidget w in rows)
                        sb.Append("  ").Append(w.vessel.vesselName.PadRight(16)).Append("list row: ")
                            .Append(Picture(w.gameObject, w.vessel.vesselType)).Append('\n');
                }
            }
            else
            {
                foreach (ProtoVessel pv in HighLogic.CurrentGame.flightState.protoVessels)
                    sb.Append("  ").Append(pv.vesselName.PadRight(16)).Append(pv.vesselType.ToString().PadRight(7))
                        .Append(" saved   ").Append(Held(pv.vesselID) ? " held" : " -").Append('\n');
            }

            GL.Counts gl = GL.Read();
            sb.Append("GL since last show: strips ").Append(gl.Strips).Append(", quads ").Append(gl.Quads)
                .Append(", vertices ").Append(gl.Vertices).Append('\n');
            ApplicationLauncher l = ApplicationLauncher.Instance;
            if (l != null)
                sb.Append("toolbar: ").Append(l.Buttons.Count == 0 ? "no button" : string.Join(", ",
                    l.Buttons.Select(b => b.VisibleInScenes + (b.IsOn ? " on" : " off")))).Append('\n');
            sb.Append("locks: ").Append(InputLockManager.Locks.Count == 0 ? "none" : string.Join(", ",
                InputLockManager.Locks.Select(k => k.Key + " (" + k.Value + ")"))).Append('\n');
            return sb.ToString();
        }

        // Whether the plug-in's cache holds an icon file for the vessel.
        public bool Held(Guid id)
        {
            return File.Exists(Path.Combine(Root, "saves", SaveName, "RealShipIcons", id.ToString("N") + ".icon"));
        }

        // The picture of a node or row: shown (a picture other than the stock one, enabled and
        // on screen), its size on screen, its turn and its tint.
        private static string Picture(GameObject root, VesselType type)
        {
            if (root == null) return "none";
            Sprite stock = VesselIconSprite.StockSprite(type);
            Graphic pic = null;
            bool custom = false;
            foreach (Graphic g in root.GetComponentsInChildren<Graphic>(true))
            {
                Image img = g as Image;
                RawImage raw = g as RawImage;
                if (img == null && raw == null) continue;
                bool isCustom = img != null ? img.sprite != null && img.sprite != stock
                    : raw.texture != null && raw.texture != stock.texture;
                if (pic == null || (isCustom && !custom)) { pic = g; custom = isCustom; }
            }
            if (pic == null) return "no picture";
            string state = !root.activeInHierarchy ? "no (off screen)" : !custom ? "no (stock)"
                : !pic.enabled || !pic.gameObject.activeInHierarchy ? "no (hidden)" : "yes";
            RectTransform rt = pic.rectTransform;
            Vector3 lossy = rt.lossyScale;
            float turn = Mathf.DeltaAngle(0f, rt.localEulerAngles.z);
            Color c = pic.color;
            return "shown " + state + ", size " + Fmt(rt.rect.width * Mathf.Abs(lossy.x)) + "x" + Fmt(rt.rect.height * Mathf.Abs(lossy.y))
                + ", turn " + Fmt(turn) + ", tint " + Fmt(c.r) + " " + Fmt(c.g) + " " + Fmt(c.b) + " " + Fmt(c.a);
        }

        private static string Fmt(double d)
        {
            return d.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
