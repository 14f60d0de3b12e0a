// The rules of Settings: config values kept and added up, the user file, capture types,
// orientation names, the topic order, label modes, icon sizing and presets.
using System;
using System.IO;
using System.Linq;
using Host;
using Xunit;

namespace RealShipIcons.Tests
{
    public class SettingsTests
    {
        private static string UserFile(Session s)
        {
            return Path.Combine(s.Root, "GameData", "RealShipIcons", "PluginData", "user.settings");
        }

        private static void Write(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        private static void Call(string name, params object[] args)
        {
            Support.Call(typeof(Settings), null, name, args);
        }

        // Catches: an unreadable value wiping the earlier node's value, or hideObjects of one node
        // replacing another's instead of adding up.
        [Fact]
        public void EnsureLoaded_BadValueKeptAndHideObjectsAddUp()
        {
            using (Session s = Support.NewSession())
            {
                Write(Path.Combine(s.Root, "GameData", "zz1", "a.cfg"),
                    "REAL_SHIP_ICONS_SETTINGS\n{\n viewPitch = 12\n hideObjects = Alpha, \n}\n");
                Write(Path.Combine(s.Root, "GameData", "zz2", "b.cfg"),
                    "REAL_SHIP_ICONS_SETTINGS\n{\n viewPitch = steep\n hideObjects = Beta\n}\n");
                GameDatabase.Instance.Load();

                Settings.EnsureLoaded();

                Assert.Equal(12f, Settings.ViewPitch);
                Assert.True(Settings.IsHideListed("alpha"));
                Assert.True(Settings.IsHideListed("Beta"));
            }
        }

        // Catches: a menu setting the user file does not write or read back the same.
        [Fact]
        public void UserFile_SaveUserThenLoadRoundTrips()
        {
            using (Session s = Support.NewSession())
            {
                Settings.MapIconScale = 1.75f; Settings.ListIconScale = 0.5f; Settings.SizeGrowth = 1.3f;
                Settings.MinSizeScale = 1.5f; Settings.Animated = true; Settings.Enabled = false; Settings.Quality = 2;
                Settings.OrbitTrails = true; Settings.HoverGrow = false; Settings.IconOutline = false;
                Settings.NotesEnabled = true; Settings.HoverArea = 1.2f; Settings.DropdownOpen = true;
                Settings.NotesMode = 1; Settings.PinnedEnabled = true; Settings.AdvTopics = 12345;
                Settings.AdvSplit = 7; Settings.MoveAdvTopic(0, 1); Settings.TrailLength = 0.6f;
                Settings.LabelScale = 1.4f; Settings.LabelBox = false; Settings.Exposure = 1.6f;
                Settings.ShowDebris = false; Settings.Orientation = IconOrientation.Fixed;
                Settings.SetTypeEnabled(VesselType.Rover, false);
                Settings.SetLabelMode(VesselType.Probe, Settings.LabelAdv, 2);
                Settings.SetPinnedMode(Settings.LabelTel, 1);
                Settings.SetRoleMode(false, Settings.LabelFuel, 2);
                int[] order = (int[])Settings.AdvOrder.Clone();

                Settings.SaveUser();
                Support.ResetStatics();
                Settings.EnsureLoaded();

                Assert.Equal(1.75f, Settings.MapIconScale); Assert.Equal(0.5f, Settings.ListIconScale);
                Assert.Equal(1.3f, Settings.SizeGrowth); Assert.Equal(1.5f, Settings.MinSizeScale);
                Assert.True(Settings.Animated); Assert.False(Settings.Enabled); Assert.Equal(2, Settings.Quality);
                Assert.True(Settings.OrbitTrails); Assert.False(Settings.HoverGrow); Assert.False(Settings.IconOutline);
                Assert.True(Settings.NotesEnabled); Assert.Equal(1.2f, Settings.HoverArea); Assert.True(Settings.DropdownOpen);
                Assert.Equal(1, Settings.NotesMode); Assert.True(Settings.PinnedEnabled); Assert.Equal(12345, Settings.AdvTopics);
                Assert.Equal(7, Settings.AdvSplit); Assert.Equal(order, Settings.AdvOrder); Assert.Equal(0.6f, Settings.TrailLength);
                Assert.Equal(1.4f, Settings.LabelScale); Assert.False(Settings.LabelBox); Assert.Equal(1.6f, Settings.Exposure);
                Assert.False(Settings.ShowDebris); Assert.Equal(IconOrientation.Fixed, Settings.Orientation);
                Assert.False(Settings.IsTypeEnabled(VesselType.Rover)); Assert.True(Settings.IsTypeEnabled(VesselType.Ship));
                Assert.Equal(2, Settings.LabelModeFor(VesselType.Probe, Settings.LabelAdv));
                Assert.Equal(1, Settings.PinnedModeFor(Settings.LabelTel));
                Assert.Equal(2, Settings.RoleModeFor(false, Settings.LabelFuel));
            }
        }

        // Catches: unknown type names not dropped, a list of typos clearing every type, flags
        // captured, debris not following showDebris, or "None" not clearing the saved set.
        [Fact]
        public void CaptureTypes_ParsedAndNoneClearsAll()
        {
            using (Session s = Support.NewSession())
            {
                Call("ParseTypes", "probe, Nonsense , Relay");
                Assert.True(Settings.IsTypeEnabled(VesselType.Probe));
                Assert.True(Settings.IsTypeEnabled(VesselType.Relay));
                Assert.False(Settings.IsTypeEnabled(VesselType.Ship));
                Call("ParseTypes", "typo, other");
                Assert.True(Settings.IsTypeEnabled(VesselType.Probe));

                Settings.SetTypeEnabled(VesselType.Flag, true);
                Settings.SetTypeEnabled(VesselType.Debris, false);
                Assert.False(Settings.ShouldCapture(VesselType.Flag));
                Assert.True(Settings.ShouldCapture(VesselType.Debris));

                foreach (VesselType t in Enum.GetValues(typeof(VesselType))) Settings.SetTypeEnabled(t, false);
                Settings.SaveUser();
                Assert.Contains("vesselTypes = None", File.ReadAllText(UserFile(s)));
                Settings.SetTypeEnabled(VesselType.Ship, true);
                Call("LoadUser");
                Assert.False(Settings.IsTypeEnabled(VesselType.Ship));
            }
        }

        // Catches: an orientation alias not recognised, or unknown text changing the orientation.
        [Fact]
        public void Orientation_AliasesAndUnknownText()
        {
            Support.ResetStatics();
            Call("ReadOrientation", "Upright");
            Assert.Equal(IconOrientation.Fixed, Settings.Orientation);
            Call("ReadOrientation", " real direction ");
            Assert.Equal(IconOrientation.RealDirection, Settings.Orientation);
            Call("ReadOrientation", "FIXED");
            Call("ReadOrientation", "sideways");
            Assert.Equal(IconOrientation.Fixed, Settings.Orientation);
            Call("ReadOrientation", "Orbit");
            Assert.Equal(IconOrientation.RealDirection, Settings.Orientation);
        }

        // Catches: a bad topic list taken in part, Kerbal level not put in after Status (or at
        // the end without Status), or missing topics not appended in ascending order.
        [Fact]
        public void AdvOrderFromString_RejectsInsertsAndAppends()
        {
            Support.ResetStatics();
            int[] before = (int[])Settings.AdvOrder.Clone();
            Call("AdvOrderFromString", "1,2,x");
            Call("AdvOrderFromString", "1,2,28");
            Call("AdvOrderFromString", "3,3");
            Assert.Equal(before, Settings.AdvOrder);

            Call("AdvOrderFromString", "0,1,7,2,3,4,5,6,8,9,10,12");
            Assert.Equal(new[] { 0, 1, 7, 11, 2, 3, 4, 5, 6, 8, 9, 10, 12 }.Concat(Enumerable.Range(13, 15)), Settings.AdvOrder);
            Call("AdvOrderFromString", "0,1,2,3,4,5,6,8,9,10,12");
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 8, 9, 10, 12, 11, 7 }.Concat(Enumerable.Range(13, 15)), Settings.AdvOrder);
            Call("AdvOrderFromString", "5,3");
            Assert.Equal(new[] { 5, 3, 0, 1, 2, 4 }.Concat(Enumerable.Range(6, 22)), Settings.AdvOrder);
        }

        // Catches: a label mode below its floor or above 2, a first per-type edit not copying the
        // inherited modes, or ResolveMode taking the tables in the wrong order.
        [Fact]
        public void LabelModes_FloorsAndResolveModePrecedence()
        {
            Support.ResetStatics();
            Settings.DefaultLabelMode = 0;
            Assert.Equal(1, Settings.LabelModeFor(VesselType.Ship, Settings.LabelName));
            Assert.Equal(0, Settings.LabelModeFor(VesselType.Ship, Settings.LabelAdv));
            Settings.DefaultLabelMode = 3;
            Assert.Equal(2, Settings.LabelModeFor(VesselType.Ship, Settings.LabelTel));

            Settings.SetLabelMode(VesselType.Ship, Settings.LabelAdv, 7);
            Assert.Equal(2, Settings.LabelModeFor(VesselType.Ship, Settings.LabelTel));
            Assert.Equal(2, Settings.LabelModeFor(VesselType.Ship, Settings.LabelAdv));
            Settings.SetLabelMode(VesselType.Ship, Settings.LabelName, 0);
            Settings.SetLabelMode(VesselType.Ship, Settings.LabelAdv, 1);
            Settings.SetLabelMode(VesselType.Ship, Settings.LabelFuel, 0);
            Assert.Equal(1, Settings.LabelModeFor(VesselType.Ship, Settings.LabelName));
            Assert.Equal(0, Settings.LabelModeFor(VesselType.Ship, Settings.LabelFuel));

            Settings.SetPinnedMode(Settings.LabelName, 0);
            Settings.SetPinnedMode(Settings.LabelTel, 0);
            Settings.SetPinnedMode(Settings.LabelAdv, 1);
            Settings.SetRoleMode(true, Settings.LabelName, 0);
            Settings.SetRoleMode(true, Settings.LabelAdv, 2);
            Assert.Equal(2, Settings.PinnedModeFor(Settings.LabelName));
            Assert.Equal(1, Settings.PinnedModeFor(Settings.LabelTel));
            Assert.Equal(1, Settings.RoleModeFor(true, Settings.LabelName));

            // Adv: pinned 1, current 2, target 0 (default), Ship 1.
            Assert.Equal(1, Settings.ResolveMode(true, true, true, VesselType.Ship, Settings.LabelAdv));
            Assert.Equal(2, Settings.ResolveMode(false, true, true, VesselType.Ship, Settings.LabelAdv));
            Assert.Equal(0, Settings.ResolveMode(false, false, true, VesselType.Ship, Settings.LabelAdv));
            Assert.Equal(1, Settings.ResolveMode(false, false, false, VesselType.Ship, Settings.LabelAdv));
        }

        // Catches: the size ratio not raised to the exponent times the influence, the reference
        // not floored at 0.5 m, or the clamp letting a maximum below the minimum win.
        [Fact]
        public void SizeScaleFor_FloorsAndClamps()
        {
            Support.ResetStatics();
            Assert.Equal(2.2974f, Settings.SizeScaleFor(40f), 3);
            Assert.Equal(1f, Settings.SizeScaleFor(2f));
            Assert.Equal(1f, Settings.SizeScaleFor(0f));
            Settings.SizeGrowth = 2f;
            Assert.Equal(5.278f, Settings.SizeScaleFor(40f), 2);
            Settings.SizeGrowth = 1f;
            Settings.SizeReference = 0.1f;
            Assert.Equal(2.2974f, Settings.SizeScaleFor(4f), 3);
            Settings.MaxSizeScale = 2f;
            Assert.Equal(2f, Settings.SizeScaleFor(1000f));
            Settings.MaxSizeScale = 0.5f;
            Assert.Equal(1f, Settings.SizeScaleFor(1000f));
        }

        // Catches: pixel sizes off the 32 px ladder, below the base size, past the maximum, the
        // quality factor ignored, or a maximum below the base inverting the clamp.
        [Fact]
        public void LongSideFor_SnapsBetweenBaseAndMax()
        {
            Support.ResetStatics();
            Assert.Equal(128, Settings.LongSideFor(1f));
            Assert.Equal(128, Settings.LongSideFor(0.5f));
            Assert.Equal(192, Settings.LongSideFor(2.2974f));
            Assert.Equal(512, Settings.LongSideFor(100f));
            Settings.Quality = 0;
            Assert.Equal(160, Settings.LongSideFor(2.2974f));
            Settings.Quality = 1;
            Settings.MaxIconSize = 64;
            Assert.Equal(128, Settings.LongSideFor(100f));
        }

        // Catches: unsafe characters kept in a preset name, no trim, or a name longer than 24.
        [Fact]
        public void CleanPresetName_KeepsSafeCharactersAndCuts()
        {
            Assert.Equal("MyPreset1_a-b", Settings.CleanPresetName("  My/Preset:*1_a-b  "));
            Assert.Equal("", Settings.CleanPresetName(null));
            Assert.Equal("abcdefghijklmnopqrstuvw", Settings.CleanPresetName("abcdefghijklmnopqrstuvw tail"));
        }

        // Catches: a name that cleans to nothing written, names not sorted regardless of case, a
        // load losing the menu's open state, a missing preset loaded, or a delete by the raw name.
        [Fact]
        public void Presets_EmptyNameSortingAndMenuState()
        {
            using (Session s = Support.NewSession())
            {
                Assert.False(Settings.SavePreset("?!"));
                Assert.Empty(Settings.PresetNames());

                Settings.MapIconScale = 2f;
                Settings.DropdownOpen = true;
                Assert.True(Settings.SavePreset("beta: fast"));
                Settings.MapIconScale = 3f;
                Assert.True(Settings.SavePreset("Alpha"));
                Assert.Equal(new[] { "Alpha", "beta fast" }, Settings.PresetNames());

                Settings.DropdownOpen = false;
                Settings.MapIconScale = 1f;
                Assert.True(Settings.LoadPreset("beta: fast"));
                Assert.Equal(2f, Settings.MapIconScale);
                Assert.False(Settings.DropdownOpen);
                Assert.False(Settings.LoadPreset("missing"));
                Assert.Equal(2f, Settings.MapIconScale);

                Settings.DeletePreset("beta: fast");
                Settings.DeletePreset("nope");
                Assert.Equal(new[] { "Alpha" }, Settings.PresetNames());
            }
        }
    }
}
