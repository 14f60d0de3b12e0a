// The icon swapping on the map and in the tracking station's list (IconSwapper), and the orbit
// trails' handling of the stock lines and their ring search (OrbitTrails).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Host;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RealShipIcons.Tests
{
    public class SwapTests
    {
        private static Image MapPicture(Vessel v)
        {
            return v.mapObject.uiNode.gameObject.GetComponentsInChildren<Image>(true)[0];
        }

        private static void AssertStock(Image pic, VesselType type)
        {
            Assert.Same(VesselIconSprite.StockSprite(type), pic.sprite);
            Assert.Equal(VesselIconSprite.StockTint(type), pic.color);
            Assert.Equal(new Vector2(24f, 24f), pic.rectTransform.sizeDelta);
            Assert.Equal(0f, Mathf.DeltaAngle(0f, pic.rectTransform.localEulerAngles.z), 3);
            Assert.True(pic.enabled);
        }

        private static Vector2 OnScreen(Image pic)
        {
            Vector3 lossy = pic.transform.lossyScale;
            return new Vector2(pic.rectTransform.sizeDelta.x * lossy.x, pic.rectTransform.sizeDelta.y * lossy.y);
        }

        private static float Turn(Image pic)
        {
            return Mathf.DeltaAngle(0f, pic.rectTransform.localEulerAngles.z);
        }

        private static SnapshotResult Icon(float noseAngle = 0f, bool hasNose = false)
        {
            return new SnapshotResult {
                Width = 64, Height = 32, Extent = 40f, Comp = 1.5f, HasNose = hasNose, NoseLocal = Vector3.up,
                NoseAngle = noseAngle, Pixels = Enumerable.Repeat(new Color32(200, 90, 40, 255), 64 * 32).ToArray()
            };
        }

        // Catches: a stock picture not given back its sprite, tint, size, turn or state when the
        // map closes, the vessel loses its icon or the swapper goes with its scene.
        [Fact]
        public void Swap_PutsBackStockWhenMapOffIconGoneOrSceneGone()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                s.Run("map on");
                s.Run("wait 3");
                Vessel comet = FlightGlobals.ActiveVessel;
                Image pic = MapPicture(comet);
                Assert.NotSame(VesselIconSprite.StockSprite(VesselType.Ship), pic.sprite);

                s.Run("map off");
                s.Run("wait 0.1");
                AssertStock(pic, VesselType.Ship);
                s.Run("map on");
                s.Run("wait 0.1");
                Assert.NotSame(VesselIconSprite.StockSprite(VesselType.Ship), pic.sprite);
                IconCache.Invalidate(comet.id);
                s.Run("wait 0.1");
                AssertStock(pic, VesselType.Ship);

                Image hopper = MapPicture(s.VesselNamed("Sky Hopper"));
                Assert.NotSame(VesselIconSprite.StockSprite(VesselType.Plane), hopper.sprite);
                UnityEngine.Object.Destroy(Support.Addon<IconSwapper>().gameObject);
                AssertStock(hopper, VesselType.Plane);
            }
        }

        // Catches: an icon not sized BaseIconPx x MapIconScale x SizeScaleFor x Comp along its long
        // side, the short side not following its aspect, a Fixed turn not FixedRotation, a turn
        // lost where the nose cannot be told, NoseAngle not taken off the turn, or no growth
        // under the mouse.
        [Fact]
        public void Swap_SizeTurnAndHoverGrowth()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                Vessel probe = s.VesselNamed("Scout Probe");
                IconCache.Store(probe.id, Icon());
                Settings.MapIconScale = 2f;
                s.Run("map on");
                s.Run("wait 0.1");
                Image pic = MapPicture(probe);
                float px = 24f * 2f * Settings.SizeScaleFor(40f) * 1.5f;
                Assert.Equal(24f, IconSwapper.BaseIconPx);
                Assert.Equal(px, OnScreen(pic).x, 2);
                Assert.Equal(px / 2f, OnScreen(pic).y, 2);
                Assert.Equal(0f, Turn(pic), 3);

                Settings.Orientation = IconOrientation.Fixed;
                s.Run("wait 0.1");
                Assert.Equal(-20f, Turn(pic), 3);
                Settings.Orientation = IconOrientation.RealDirection;
                s.Run("wait 0.1");
                Assert.Equal(-20f, Turn(pic), 3);
                IconCache.Store(probe.id, Icon(90f, true));
                s.Run("wait 0.1");
                float upright = Turn(pic);
                IconCache.Store(probe.id, Icon(60f, true));
                s.Run("wait 0.1");
                Assert.Equal(30f, Mathf.DeltaAngle(upright, Turn(pic)), 2);

                s.Run("hover Scout Probe");
                s.Run("wait 0.1");
                Assert.Equal(px * 1.4f, OnScreen(pic).x, 2);
                Settings.HoverGrow = false;
                s.Run("wait 0.1");
                Assert.Equal(px, OnScreen(pic).x, 2);
            }
        }

        // Catches: a picture whose node or own name is in the config's hideObjects still swapped,
        // or the others left stock, on the map and in the tracking station's list.
        [Fact]
        public void Swap_HideListedLeftAlone()
        {
            using (Session s = Support.NewSession())
            {
                string cfg = Path.Combine(s.Root, "GameData", "zz", "hide.cfg");
                Directory.CreateDirectory(Path.GetDirectoryName(cfg));
                File.WriteAllText(cfg, "REAL_SHIP_ICONS_SETTINGS\n{\n hideObjects = Icon, Sky Hopper\n}\n");
                GameDatabase.Instance.Load();
                s.Run("scene TrackingStation");
                s.Run("wait 4");

                Assert.NotSame(VesselIconSprite.StockSprite(VesselType.Ship), MapPicture(s.VesselNamed("Comet Explorer")).sprite);
                AssertStock(MapPicture(s.VesselNamed("Sky Hopper")), VesselType.Plane);
                FieldInfo f = typeof(SpaceTracking).GetField("vesselWidgets", BindingFlags.Instance | BindingFlags.NonPublic);
                foreach (TrackingStationWidget row in (List<TrackingStationWidget>)f.GetValue(SpaceTracking.Instance))
                    AssertStock(row.GetComponentsInChildren<Image>(true)[0], row.vessel.vesselType);
            }
        }

        // Catches: Exposure not scaling the icon's brightness, no dark rim round its covered
        // pixels (or one over them), a new picture not fading in, or the stock tint kept or lost
        // against KeepStockTint.
        [Fact]
        public void Swap_ExposureOutlineFadeAndTint()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                Vessel probe = s.VesselNamed("Scout Probe");
                Color32[] px = new Color32[8 * 8];
                for (int y = 2; y < 6; y++)
                    for (int x = 2; x < 6; x++) px[y * 8 + x] = new Color32(100, 50, 20, 255);
                IconCache.Store(probe.id, new SnapshotResult { Width = 8, Height = 8, Extent = 1f, Pixels = px });
                Settings.Exposure = 2f;
                s.Run("map on");
                s.Run("wait 0.05");
                Image pic = MapPicture(probe);
                Assert.True(pic.color.a < 0.5f);
                s.Run("wait 0.3");
                Assert.Equal(Color.white, pic.color);
                Color32[] shown = pic.sprite.texture.GetPixels32();
                Assert.Equal(new Color32(200, 100, 40, 255), shown[3 * 8 + 3]);
                Assert.Equal(new Color32(16, 16, 20, 220), shown[1 * 8 + 1]);
                Assert.Equal(0, shown[0].a);

                Settings.KeepStockTint = true;
                s.Run("wait 0.1");
                Assert.Equal(VesselIconSprite.StockTint(VesselType.Probe), pic.color);
            }
        }

        // Catches: an icon overlapping the target's not hidden (or counted as shown), the target
        // itself hidden, a hidden picture not shown again once the target goes, or the setting
        // ignored.
        [Fact]
        public void Swap_OverlapHiddenWithTarget()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                s.Run("map on");
                Vessel scout = s.VesselNamed("Scout Probe"), relay = s.VesselNamed("Relay One");
                relay.orbitDriver.orbit = scout.orbitDriver.orbit;
                s.Run("target Scout Probe");
                s.Run("wait 0.1");
                Assert.True(MapPicture(scout).enabled);
                Assert.False(MapPicture(relay).enabled);
                Assert.Contains(scout.id, IconSwapper.ShownIds);
                Assert.DoesNotContain(relay.id, IconSwapper.ShownIds);

                s.Run("target none");
                s.Run("wait 0.1");
                Assert.True(MapPicture(relay).enabled);
                Settings.HideOverlappingIcons = false;
                s.Run("target Scout Probe");
                s.Run("wait 0.1");
                Assert.True(MapPicture(relay).enabled);
            }
        }

        // Catches: the target's stock line switched off, a line put back in another mode than it
        // had, a line already off turned on, or lines not put back when the map closes.
        [Fact]
        public void Trails_DrawModesHiddenAndPutBack()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                s.Run("map on");
                Func<string, OrbitRendererBase> line = name => s.VesselNamed(name).orbitRenderer;
                line("Relay One").drawMode = OrbitRendererBase.DrawMode.REDRAW_ONLY;
                line("Spent Stage").drawMode = OrbitRendererBase.DrawMode.OFF;
                Settings.OrbitTrails = true;
                s.Run("wait 0.1");
                Assert.Equal(OrbitRendererBase.DrawMode.OFF, line("Relay One").drawMode);

                s.Run("target Relay One");
                s.Run("wait 0.1");
                Assert.Equal(OrbitRendererBase.DrawMode.REDRAW_ONLY, line("Relay One").drawMode);
                s.Run("target none");
                s.Run("wait 0.1");
                Assert.Equal(OrbitRendererBase.DrawMode.OFF, line("Relay One").drawMode);

                Settings.OrbitTrails = false;
                s.Run("wait 0.1");
                Assert.Equal(OrbitRendererBase.DrawMode.REDRAW_ONLY, line("Relay One").drawMode);
                Assert.Equal(OrbitRendererBase.DrawMode.REDRAW_AND_RECALCULATE, line("Scout Probe").drawMode);
                Assert.Equal(OrbitRendererBase.DrawMode.OFF, line("Spent Stage").drawMode);
                Settings.OrbitTrails = true;
                s.Run("wait 0.1");
                s.Run("map off");
                s.Run("wait 0.1");
                Assert.Equal(OrbitRendererBase.DrawMode.REDRAW_AND_RECALCULATE, line("Scout Probe").drawMode);
            }
        }

        // Catches: LowerBound not giving the first ring point at or after a time (before the
        // periapsis time, across cycles, past the last point of a cycle) or Unwrap not turning
        // the index back into its cycle and slot, negative indices too.
        [Fact]
        public void Trails_LowerBoundAndUnwrap()
        {
            Type ringType = typeof(OrbitTrails).GetNestedType("Ring", BindingFlags.NonPublic);
            object ring = Activator.CreateInstance(ringType, true);
            const double tPeri = 500, period = 6000;
            ringType.GetField("TPeri").SetValue(ring, tPeri);
            ringType.GetField("Period").SetValue(ring, period);
            double[] tOff = (double[])ringType.GetField("TOff").GetValue(ring);
            for (int k = 0; k < tOff.Length; k++)
            {
                double e = 2 * Math.PI * k / tOff.Length;
                tOff[k] = (e - 0.5 * Math.Sin(e)) / (2 * Math.PI) * period;
            }
            Func<double, long> lowerBound = t => (long)Support.Call(typeof(OrbitTrails), null, "LowerBound", ring, t);
            Func<long, double> timeOf = j =>
            {
                object[] a = { j, 0L, 0 };
                Support.Call(typeof(OrbitTrails), null, "Unwrap", a);
                Assert.InRange((int)a[2], 0, tOff.Length - 1);
                return tPeri + (long)a[1] * period + tOff[(int)a[2]];
            };

            for (double t = tPeri - 2.5 * period; t < tPeri + 2.5 * period; t += 37.3)
            {
                long j = lowerBound(t);
                Assert.True(timeOf(j) >= t && timeOf(j - 1) < t, "t = " + t);
            }
            Assert.Equal(256 + 10, lowerBound(tPeri + period + tOff[10] - 0.001));
            Assert.Equal(256, lowerBound(tPeri + period - 0.001));
            Assert.Equal(tPeri - period + tOff[255], timeOf(-1));
        }
    }
}
