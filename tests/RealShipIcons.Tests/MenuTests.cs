// The settings window's rules beyond its settings: the input locks, the click blocker, the
// toolbar icon, the tabs of each scene and Reset this tab.
using System.Linq;
using System.Reflection;
using Host;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace RealShipIcons.Tests
{
    public class MenuTests
    {
        private static bool Locked(string id)
        {
            return InputLockManager.Locks.ContainsKey(id);
        }

        // Catches: no camera lock while clicking over the window, or one that outlasts the click;
        // the game's keys not locked while the preset name is typed, or left locked; the blocker
        // not over the window or left up after it closes; the toolbar icon not drawn.
        [Fact]
        public void Menu_LocksBlockerAndToolbarIcon()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                s.Run("map on");
                s.Run("toolbar");
                s.Run("click Icons");
                Assert.True(Locked("RealShipIcons_Menu"));
                s.Run("wait 0.5");
                Assert.False(Locked("RealShipIcons_Menu"));
                Assert.DoesNotContain(GUIHost.Controls, c => c.Text.StartsWith("List Icon Scale"));

                s.Run("type fast");
                Assert.True(Locked("RealShipIcons_PresetName"));
                s.Run("click Labels");
                Assert.False(Locked("RealShipIcons_PresetName"));

                Rect window = GUIHost.Controls.First(c => c.Kind == "window").Rect;
                GameObject blocker = (GameObject)typeof(IconMenu)
                    .GetField("blocker", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Support.Addon<IconMenu>());
                RectTransform sheet = (RectTransform)blocker.transform.GetChild(0);
                Assert.True(blocker.activeSelf);
                Assert.Equal(new Vector2(window.x, Screen.height - window.y - window.height), sheet.anchoredPosition);
                Assert.Equal(new Vector2(window.width, window.height), sheet.sizeDelta);

                s.Run("click Close");
                Assert.False(blocker.activeSelf);

                Color32[] icon = ((Texture2D)ApplicationLauncher.Instance.Buttons.Single().texture).GetPixels32();
                Assert.Equal(38 * 38, icon.Length);
                Assert.Equal(0, icon[0].a);
                Assert.True(icon[19 * 38 + 19].a > 200);
            }
        }

        // Catches: the tracking station showing the Camera tab or lacking its list icon scale, or
        // Reset this tab resetting another tab's settings or not its own.
        [Fact]
        public void Menu_TrackingStationTabsAndResetThisTab()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene TrackingStation");
                s.Run("toolbar");
                Assert.Equal(new[] { "Icons", "Labels", "Label Sorter", "Orbits" },
                    GUIHost.Controls.Where(c => c.Kind == "grid").Take(4).Select(c => c.Text));
                Assert.DoesNotContain(GUIHost.Controls, c => c.Text == "Camera");

                s.Run("slide List Icon Scale 3");
                Assert.Equal(3f, Settings.ListIconScale);
                s.Run("click Orbits");
                s.Run("click Orbit trails - longer trails = more performance cost");
                Assert.True(Settings.OrbitTrails);
                s.Run("click Reset this tab");
                Assert.False(Settings.OrbitTrails);
                Assert.Equal(3f, Settings.ListIconScale);

                s.Run("click Icons");
                s.Run("click Reset this tab");
                Assert.Equal(1f, Settings.ListIconScale);
            }
        }
    }
}
