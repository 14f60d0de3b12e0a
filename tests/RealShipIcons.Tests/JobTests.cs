// One test per job in JOBS.md, each run from the job's start as the host plays the game: a scene
// entered, the plug-in's add-ons created, steps driving them, and the job's outcome checked.
using System;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RealShipIcons.Tests
{
    public class JobTests
    {
        private static string PluginData(Session s, string file)
        {
            return Path.Combine(s.Root, "GameData", "RealShipIcons", "PluginData", file);
        }

        private static bool WindowShown()
        {
            return GUIHost.Controls.Any(c => c.Kind == "window" && c.Text == "Real Ship Icons");
        }

        // The picture in a vessel's map node.
        private static Image MapPicture(Session s, string vessel)
        {
            return s.VesselNamed(vessel).mapObject.uiNode.GetComponentsInChildren<Image>(true).Single();
        }

        // Job 1: config nodes not applied in order, values not clamped, or the user file not winning.
        [Fact]
        public void Settings_ConfigNodesInOrderThenUserFile()
        {
            using (Session s = Support.NewSession())
            {
                string extra = Path.Combine(s.Root, "GameData", "zzExtra", "extra.cfg");
                Directory.CreateDirectory(Path.GetDirectoryName(extra));
                File.WriteAllText(extra, "REAL_SHIP_ICONS_SETTINGS\n{\n iconSize = 9999\n viewYaw = 50\n mapIconScale = 2\n}\n");
                Directory.CreateDirectory(Path.GetDirectoryName(PluginData(s, "user.settings")));
                File.WriteAllText(PluginData(s, "user.settings"), "mapIconScale = 9\nhoverGrow = False\n");
                GameDatabase.Instance.Load();

                s.Run("scene SpaceCentre");

                Assert.Equal(512, Settings.IconSize);        // clamped
                Assert.Equal(50f, Settings.ViewYaw);         // the later node over the shipped 35
                Assert.Equal(5f, Settings.MapIconScale);     // the user file over the node's 2, clamped
                Assert.False(Settings.HoverGrow);
            }
        }

        // Job 2: the toolbar not opening the window, a click not changing its setting, the save not
        // coming a second later, or Close not closing.
        [Fact]
        public void SettingsWindow_OpenClickSaveClose()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                s.Run("map on");
                s.Run("toolbar");
                Assert.True(WindowShown());

                s.Run("click Enlarge icon on hover");
                Assert.False(Settings.HoverGrow);
                string user = PluginData(s, "user.settings");
                Assert.False(File.Exists(user));
                s.Run("wait 1.5");
                Assert.Contains("hoverGrow = False", File.ReadAllText(user));

                s.Run("click Close");
                Assert.False(WindowShown());
                Assert.False(KSP.UI.Screens.ApplicationLauncher.Instance.Buttons.Single().IsOn);
            }
        }

        // Job 3: a preset not saved under its cleaned name, not listed, not loaded (and kept as the
        // user file), or not deleted after the confirming click.
        [Fact]
        public void Presets_SaveListLoadDelete()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                s.Run("map on");
                s.Run("toolbar");
                s.Run("type My Preset!");
                s.Run("click Save as preset");
                string file = PluginData(s, Path.Combine("Presets", "My Preset.cfg"));
                Assert.True(File.Exists(file));
                Assert.Contains(GUIHost.Controls, c => c.Kind == "label" && c.Text == "My Preset");

                s.Run("click Enlarge icon on hover");
                Assert.False(Settings.HoverGrow);
                s.Run("click Load @ My Preset");
                Assert.True(Settings.HoverGrow);
                Assert.Contains("hoverGrow = True", File.ReadAllText(PluginData(s, "user.settings")));

                s.Run("click Delete @ My Preset");
                Assert.True(File.Exists(file));
                s.Run("click Sure? @ My Preset");
                Assert.False(File.Exists(file));
                Assert.DoesNotContain(GUIHost.Controls, c => c.Kind == "label" && c.Text == "My Preset");
            }
        }

        // Job 4: the camera tab's yaw not kept in views.cfg, the icon not retaken with it, or Reset
        // this tab not removing it.
        [Fact]
        public void CameraAngle_KeptPerVesselAndIconRetaken()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                s.Run("map on");
                s.Run("wait 1.5");
                Guid id = s.VesselNamed("Comet Explorer").id;
                SnapshotResult before;
                Assert.True(IconCache.TryGet(id, out before));

                s.Run("toolbar");
                s.Run("click Camera");
                s.Run("slide Camera yaw 60");
                string views = Path.Combine(s.Root, "saves", "demo", "RealShipIcons", "views.cfg");
                Assert.False(File.Exists(views));            // half a second later, not at once
                s.Run("wait 1");
                string text = File.ReadAllText(views);
                Assert.Contains(id.ToString("N"), text);
                Assert.Contains("yaw = 60", text);
                SnapshotResult after;
                Assert.True(IconCache.TryGet(id, out after));
                Assert.NotSame(before, after);
                Assert.NotEqual(before.Rot.w, after.Rot.w);

                s.Run("click Reset this tab");
                Assert.DoesNotContain(id.ToString("N"), File.ReadAllText(views));
            }
        }

        // Job 5: the map opening not making the active vessel the first one photographed, or the
        // photograph not reaching the cache file.
        [Fact]
        public void Capture_MapOpeningPhotographsActiveVesselFirst()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                Log.Verbose = true;
                // Sky Hopper comes second in the list; without the map's urgency the first would go first.
                s.Run("active Sky Hopper");
                s.Run("map on");
                int from = UnityEngine.Debug.Lines.Count;
                s.Run("wait 2");
                string[] shots = UnityEngine.Debug.Lines.Skip(from).Where(l => l.Contains("Photographed '")).ToArray();
                Assert.True(shots.Length >= 2);
                Assert.Contains("'Sky Hopper'", shots[0]);
                Assert.True(s.Held(s.VesselNamed("Sky Hopper").id));
            }
        }

        // Job 6: a render of a loaded vessel without a covered and an empty area, sized other than
        // by its extent, or without its nose.
        [Fact]
        public void Rendering_LoadedVesselGivesMattedPictureSizedByExtent()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                Settings.MinSizeScale = 3f;                 // a size scale of 3 at least: a bigger bitmap
                SnapshotResult r = SnapshotRenderer.Render(s.VesselNamed("Comet Explorer"));
                Assert.NotNull(r);
                Assert.Equal(r.Width * r.Height, r.Pixels.Length);
                Assert.Contains(r.Pixels, p => p.a > 0);
                Assert.Contains(r.Pixels, p => p.a == 0);
                Assert.True(r.Extent > 0f);
                Assert.Equal(Settings.LongSideFor(Settings.SizeScaleFor(r.Extent)), Math.Max(r.Width, r.Height));
                Assert.True(Math.Max(r.Width, r.Height) > Settings.LongSideFor(1f));
                Assert.True(r.HasNose);
                Assert.True(r.NoseDir.sqrMagnitude > 0.5f);
            }
        }

        // Job 7: unloaded vessels of the save not given icons on disk from the space centre, or a
        // flag given one.
        [Fact]
        public void Backfill_SpaceCentrePhotographsSavedVessels()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene SpaceCentre");
                s.Run("wait 4");
                var protos = HighLogic.CurrentGame.flightState.protoVessels;
                foreach (ProtoVessel pv in protos)
                    Assert.True(s.Held(pv.vesselID) == (pv.vesselType != VesselType.Flag), pv.vesselName);
            }
        }

        // Job 8: the cache not telling a changed picture, not writing one file per vessel, not
        // reading it back after a save switch, or not dropping it on invalidate.
        [Fact]
        public void IconCache_StoreFlushReadBackInvalidate()
        {
            using (Session s = Support.NewSession())
            {
                Guid id = Guid.NewGuid();
                Func<byte, SnapshotResult> shot = a => new SnapshotResult
                {
                    Width = 2, Height = 1, Extent = 3f,
                    Pixels = new[] { new Color32(10, 20, 30, a), new Color32(0, 0, 0, 0) }
                };
                Assert.True(IconCache.Store(id, shot(255)));
                Assert.False(IconCache.Store(id, shot(255)));
                Assert.True(IconCache.Store(id, shot(128)));
                string file = Path.Combine(s.Root, "saves", "demo", "RealShipIcons", id.ToString("N") + ".icon");
                Assert.False(File.Exists(file));
                IconCache.FlushDirty(true);
                Assert.True(File.Exists(file));

                HighLogic.SaveFolder = "other";
                Assert.False(IconCache.HasCurrent(id));
                HighLogic.SaveFolder = Session.SaveName;
                SnapshotResult back;
                Assert.True(IconCache.TryGet(id, out back));
                Assert.Equal(128, back.Pixels[0].a);
                Assert.Equal(3f, back.Extent);

                IconCache.Invalidate(id);
                Assert.False(File.Exists(file));
                Assert.False(IconCache.HasCurrent(id));
            }
        }

        // Job 9: the map nodes keeping their stock pictures while icons are held, or the stock
        // picture, tint and size not put back when the plug-in is switched off.
        [Fact]
        public void IconSwapping_IconsShownThenStockPutBack()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                s.Run("map on");
                s.Run("wait 1.5");
                Image pic = MapPicture(s, "Comet Explorer");
                Sprite stock = VesselIconSprite.StockSprite(VesselType.Ship);
                Assert.NotSame(stock, pic.sprite);
                Assert.Equal(Color.white, pic.color);
                Assert.True(pic.rectTransform.sizeDelta.y != 24f || pic.rectTransform.sizeDelta.x != 24f);

                Settings.Enabled = false;
                s.Run("wait 0.1");
                Assert.Same(stock, pic.sprite);
                Assert.Equal(VesselIconSprite.StockTint(VesselType.Ship), pic.color);
                Assert.Equal(24f, pic.rectTransform.sizeDelta.x);
                Assert.Equal(24f, pic.rectTransform.sizeDelta.y);
            }
        }

        // Job 10: trails on not hiding the stock lines of unselected vessels or drawing no trails,
        // a vessel switched to kept without its line, or trails off not putting the lines back.
        [Fact]
        public void OrbitTrails_HideStockLinesDrawTrailsAndPutBack()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                s.Run("map on");
                Settings.OrbitTrails = true;
                GL.Read();
                s.Run("wait 0.5");
                Assert.True(GL.Read().Strips > 0);
                Vessel active = s.VesselNamed("Comet Explorer"), other = s.VesselNamed("Relay One"), flag = s.VesselNamed("First Flag");
                Assert.Equal(OrbitRendererBase.DrawMode.OFF, other.orbitRenderer.drawMode);
                Assert.Equal(OrbitRendererBase.DrawMode.REDRAW_AND_RECALCULATE, active.orbitRenderer.drawMode);
                Assert.Equal(OrbitRendererBase.DrawMode.REDRAW_AND_RECALCULATE, flag.orbitRenderer.drawMode);
                // A vessel switched to gets its stock line back.
                s.Run("active Relay One");
                s.Run("wait 0.1");
                Assert.Equal(OrbitRendererBase.DrawMode.REDRAW_AND_RECALCULATE, other.orbitRenderer.drawMode);

                GL.Read();
                Settings.OrbitTrails = false;
                s.Run("wait 0.1");
                Assert.Equal(0, GL.Read().Strips);
                Assert.All(FlightGlobals.Vessels, v => Assert.Equal(OrbitRendererBase.DrawMode.REDRAW_AND_RECALCULATE, v.orbitRenderer.drawMode));
            }
        }

        // Job 11: the Labels and Label Sorter tabs not changing the label modes and topics, or
        // those not saved and read back.
        [Fact]
        public void LabelSettings_TabsChangeModesAndTopicsSavedAndReadBack()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                s.Run("map on");
                s.Run("toolbar");
                s.Run("click Labels");
                s.Run("click Hover @ Ship");           // Ship's Name: Hover to Always
                s.Run("click Hover @ Target");         // the target's Telemetry: Hover to Always
                s.Run("click Label Sorter");
                s.Run("click Biome");
                s.Run("click ▲ @ ─── Telemetry+");     // the first topic below the split joins the top
                Assert.Equal(2, Settings.LabelModeFor(VesselType.Ship, Settings.LabelName));
                Assert.Equal(2, Settings.RoleModeFor(false, Settings.LabelTel));
                Assert.False(Settings.AdvTopicOn(Settings.AdvBiome));
                Assert.Equal(5, Settings.AdvSplit);
                s.Run("wait 1.5");

                Support.ResetStatics();
                Assert.Equal(1, Settings.LabelModeFor(VesselType.Ship, Settings.LabelName));
                Settings.EnsureLoaded();
                Assert.Equal(2, Settings.LabelModeFor(VesselType.Ship, Settings.LabelName));
                Assert.Equal(1, Settings.LabelModeFor(VesselType.Plane, Settings.LabelName));
                Assert.Equal(2, Settings.RoleModeFor(false, Settings.LabelTel));
                Assert.Equal(1, Settings.RoleModeFor(true, Settings.LabelTel));
                Assert.False(Settings.AdvTopicOn(Settings.AdvBiome));
                Assert.Equal(5, Settings.AdvSplit);
            }
        }

        // Job 12: pins, expanded flags or notes not kept in PluginData/marks.cfg, or not read back
        // in another save.
        [Fact]
        public void VesselMarks_KeptInMarksFileAcrossSaves()
        {
            using (Session s = Support.NewSession())
            {
                Guid a = Guid.NewGuid(), b = Guid.NewGuid();
                VesselMarks.SetPinned(a, true);
                VesselMarks.SetExpanded(a, true);
                VesselMarks.SetNote(b, "  fuel\nlow ");
                Assert.Equal("fuel low", VesselMarks.GetNote(b));
                Assert.True(File.Exists(PluginData(s, "marks.cfg")));

                Support.ResetStatics();
                HighLogic.SaveFolder = "other";
                Assert.True(VesselMarks.IsPinned(a));
                Assert.True(VesselMarks.IsExpanded(a));
                Assert.Equal("fuel low", VesselMarks.GetNote(b));
                Assert.False(VesselMarks.IsPinned(b));
                HighLogic.SaveFolder = Session.SaveName;
            }
        }

        // Job 13: the locator not finding the stock picture in a map node, or the tree dump not
        // reaching the log.
        [Fact]
        public void IconLocator_FindsPictureAndDumpsTree()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                GameObject node = s.VesselNamed("Relay One").mapObject.uiNode.gameObject;
                Graphic found = IconLocator.Find(node, "");
                Assert.Same(MapPicture(s, "Relay One"), found);

                int from = UnityEngine.Debug.Lines.Count;
                IconLocator.DumpTree(node, "map node");
                string dump = string.Join("\n", UnityEngine.Debug.Lines.Skip(from));
                Assert.Contains("UI tree for map node:", dump);
                Assert.Contains("\n  - VesselIcon [Image VesselIconSprite ] sprite=stock Relay", dump);
            }
        }
    }
}
