// The capture of loaded vessels (VesselCapturer), the backfill of unloaded ones
// (SnapshotBackfill) and the rendering rules (SnapshotRenderer).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Host;
using UnityEngine;
using Xunit;

namespace RealShipIcons.Tests
{
    public class CaptureTests
    {

        private static Dictionary<Guid, float> Times(VesselCapturer cap, string name)
        {
            return (Dictionary<Guid, float>)typeof(VesselCapturer)
                .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cap);
        }

        private static float Score(VesselCapturer cap, Vessel v, float now)
        {
            return (float)Support.Call(typeof(VesselCapturer), cap, "Score", v, now);
        }

        private static bool Eligible(Vessel v)
        {
            return (bool)Support.Call(typeof(VesselCapturer), null, "Eligible", v);
        }

        private static ProtoVessel Saved(string name)
        {
            return HighLogic.CurrentGame.flightState.protoVessels.First(p => p.vesselName == name);
        }

        // The screen angle of the vessel's nose in a rendered picture, from the camera rotation.
        private static float PictureNoseAngle(SnapshotResult r)
        {
            Vector3 nose = r.NoseDir;
            return Mathf.Atan2(Vector3.Dot(nose, r.Rot * Vector3.up), Vector3.Dot(nose, r.Rot * Vector3.right)) * Mathf.Rad2Deg;
        }

        // Catches: a vessel scored before it has settled, the urgent, never-photographed or
        // overdue tiers out of order, other vessels not ageing three times slower, or an
        // unloaded, dead, unlisted or IVA-viewed vessel taken as eligible.
        [Fact]
        public void Score_TiersAndEligibility()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                VesselCapturer cap = Support.Addon<VesselCapturer>();
                foreach (string d in new[] { "firstSeen", "lastCapture", "urgentAt" }) Times(cap, d).Clear();
                Vessel active = FlightGlobals.ActiveVessel, other = s.VesselNamed("Sky Hopper");
                const float t = 1000f;

                Assert.Equal(0f, Score(cap, active, t));
                Score(cap, other, t);
                Assert.Equal(0f, Score(cap, active, t + 0.5f));
                Assert.Equal(500f, Score(cap, active, t + 1f));
                Times(cap, "lastCapture")[active.id] = t + 1f;
                Times(cap, "lastCapture")[other.id] = t + 1f;
                Assert.Equal(0f, Score(cap, active, t + 20f));
                Assert.Equal(2f, Score(cap, active, t + 41f));
                Assert.Equal(0f, Score(cap, other, t + 41f));
                Assert.Equal(2f, Score(cap, other, t + 121f));
                Times(cap, "urgentAt")[other.id] = t + 130f;
                Assert.True(Score(cap, other, t + 125f) < 1000f);
                Assert.Equal(1002f, Score(cap, other, t + 132f));

                Assert.True(Eligible(active));
                Assert.False(Eligible(s.VesselNamed("Scout Probe")));
                CameraManager.Instance.currentCameraMode = CameraManager.CameraMode.IVA;
                Assert.False(Eligible(active));
                Assert.True(Eligible(other));
                Settings.SetTypeEnabled(VesselType.Plane, false);
                Assert.False(Eligible(other));
                s.VesselNamed("Ada on EVA").state = Vessel.State.DEAD;
                Assert.False(Eligible(s.VesselNamed("Ada on EVA")));
            }
        }

        // Catches: a trigger that does not photograph its vessel when it should (a refresh request,
        // half a second after a modification, ignition, going on rails) or leaving flight not
        // photographing just the vessels not taken in the last two seconds.
        [Fact]
        public void Capture_Triggers()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                s.Run("wait 3");
                VesselCapturer cap = Support.Addon<VesselCapturer>();
                Dictionary<Guid, float> last = Times(cap, "lastCapture");
                Vessel active = FlightGlobals.ActiveVessel, hopper = s.VesselNamed("Sky Hopper");
                Vessel stage = s.VesselNamed("Spent Stage"), ada = s.VesselNamed("Ada on EVA");
                Assert.Equal(4, last.Count);

                s.Run("map on");
                s.Run("wait 0.1");
                float before = last[ada.id];
                VesselCapturer.RequestRefresh(ada.id);
                s.Run("wait 0.1");
                Assert.True(last[ada.id] > before);

                before = last[hopper.id];
                s.Run("modify Sky Hopper");
                s.Run("wait 0.3");
                Assert.Equal(before, last[hopper.id]);
                s.Run("wait 0.6");
                Assert.True(last[hopper.id] > before);

                Settings.Animated = true;
                s.Run("wait 0.3");
                before = last[active.id];
                s.Run("thrust on");
                s.Run("wait 1");
                Assert.True(last[active.id] > before);

                before = last[stage.id];
                s.Run("rails Spent Stage");
                Assert.True(last[stage.id] > before);

                s.Run("wait 2.5");
                VesselCapturer.RequestRefresh(ada.id);
                s.Run("wait 0.1");
                float adaLast = last[ada.id], hopperLast = last[hopper.id];
                s.Run("scene SpaceCentre");
                Assert.Equal(adaLast, last[ada.id]);
                Assert.True(last[hopper.id] > hopperLast);
            }
        }

        // Catches: the idle crop not remembered, the compensation not crop over idle crop, not
        // floored below 1.05 or capped at 3, or kept after the part count changed.
        [Fact]
        public void CompFor_IdleCropAgainstThrusting()
        {
            using (Session s = Support.NewSession())
            {
                s.Run("scene Flight");
                VesselCapturer cap = Support.Addon<VesselCapturer>();
                Vessel v = FlightGlobals.ActiveVessel;
                ModuleEngines engine = v.parts.SelectMany(p => p.Modules).OfType<ModuleEngines>().First();
                Func<float, float> comp = crop =>
                    (float)Support.Call(typeof(VesselCapturer), cap, "CompFor", v, new SnapshotResult { Crop = crop });

                Assert.Equal(1f, comp(2f));
                engine.EngineIgnited = true;
                engine.finalThrust = 200f;
                Assert.Equal(1.3f, comp(2.6f), 3);
                Assert.Equal(1f, comp(2.05f));
                Assert.Equal(3f, comp(10f));
                Assert.Equal(1f, comp(0f));
                v.parts.RemoveAt(1);
                Assert.Equal(1f, comp(2.6f));
            }
        }

        // Catches: a failed attempt retried in the same save (in another scene too), ResetAttempted
        // not letting it retry, or the attempts of one save holding back another.
        [Fact]
        public void Backfill_AttemptsPerSave()
        {
            using (Session s = Support.NewSession())
            {
                List<ProtoVessel> saved = HighLogic.CurrentGame.flightState.protoVessels;
                Guid probe = Saved("Scout Probe").vesselID;
                s.Run("scene SpaceCentre");
                s.Run("wait 4");
                Assert.True(IconCache.HasCurrent(probe));

                IconCache.Invalidate(probe);
                s.Run("scene TrackingStation");
                s.Run("wait 3");
                Assert.False(IconCache.HasCurrent(probe));
                SnapshotBackfill.ResetAttempted();
                s.Run("wait 0.5");
                Assert.True(IconCache.HasCurrent(probe));

                HighLogic.SaveFolder = "other";
                s.Run("scene SpaceCentre");
                s.Run("wait 4");
                Assert.Equal(6, saved.Count(p => IconCache.HasCurrent(p.vesselID)));
            }
        }

        // Catches: a bitmap side off the 16 px steps, an aspect past 0.4..2.5, or a frame not
        // centred and tight on the vessel.
        [Fact]
        public void Render_FramingAspectClampAndSnap()
        {
            using (Session s = Support.NewSession())
            {
                Assert.Equal(32, (int)Support.Call(typeof(SnapshotRenderer), null, "Snap", 10f));
                Assert.Equal(96, (int)Support.Call(typeof(SnapshotRenderer), null, "Snap", 100f));
                // A long side of 160 px and a side view of the 4.2 x 1.25 m stack: aspect 0.34 unclamped.
                Settings.SizeReference = 1f;
                ProtoVessel comet = Saved("Comet Explorer");
                ViewOverrides.Set(comet.vesselID, new ViewOverride());

                SnapshotResult r = SnapshotRenderer.RenderProto(comet);

                Assert.Equal(4.2f, r.Extent, 3);
                Assert.Equal(160, r.Height);
                Assert.Equal(64, r.Width);
                int top = -1, bottom = r.Height, left = r.Width, right = -1;
                for (int y = 0; y < r.Height; y++)
                    for (int x = 0; x < r.Width; x++)
                        if (r.Pixels[y * r.Width + x].a > 128)
                        {
                            top = Math.Max(top, y); bottom = Math.Min(bottom, y);
                            left = Math.Min(left, x); right = Math.Max(right, x);
                        }
                Assert.InRange(bottom, 1, 12);
                Assert.InRange(r.Height - 1 - top - bottom, -1, 1);
                Assert.InRange(r.Width - 1 - right - left, -1, 1);
            }
        }

        // Catches: landing gear not put at the bottom of a flat vessel's picture, EVA kerbals and
        // flags not upright, a saved layout not winning, or a NoseAngle that is not where the
        // nose points in the picture under a per-vessel roll, or a flip.
        [Fact]
        public void Render_GearLayoutAndOverrides()
        {
            using (Session s = Support.NewSession())
            {
                string text = "VESSEL\n{\n pid = 44444444444444444444444444444444\n type = Plane\n refTransform = 1\n";
                int id = 1;
                foreach (float y in new[] { -2f, 0f, 2f })
                    foreach (float x in new[] { -1.25f, 0f, 1.25f })
                        text += " PART\n {\n name = tank\n flightID = " + id++ + "\n position = " + x + ", " + y + ", 0\n }\n";
                text += " PART\n {\n name = wheel\n position = 0, 1.5, -0.9\n }\n PART\n {\n name = wheel\n position = 0, -1.5, -0.9\n }\n}\n";
                ProtoVessel flat = new ProtoVessel(ConfigNode.Parse(text).GetNode("VESSEL"));
                ViewOverrides.Set(flat.vesselID, new ViewOverride());
                SnapshotResult r = SnapshotRenderer.RenderProto(flat);
                Assert.True(r.Width > r.Height);
                float wheelRows = 0, wheels = 0, tankRows = 0, tanks = 0;
                for (int i = 0; i < r.Pixels.Length; i++)
                {
                    Color32 c = r.Pixels[i];
                    if (c.a < 200) continue;
                    if (c.r < 60) { wheelRows += i / r.Width; wheels++; }
                    else if (c.r > 200) { tankRows += i / r.Width; tanks++; }
                }
                Assert.True(wheels > 0 && wheelRows / wheels < tankRows / tanks);

                Settings.Nose = NoseMode.Right;
                Assert.Equal(0f, SnapshotRenderer.RenderProto(Saved("Comet Explorer")).NoseAngle);
                Assert.Equal(90f, SnapshotRenderer.RenderProto(Saved("First Flag")).NoseAngle);
                ProtoVessel ada = Saved("Ada on EVA");
                r = SnapshotRenderer.RenderProto(ada);
                Assert.Equal(90f, r.NoseAngle);
                Assert.True(r.Height > r.Width);
                ViewOverrides.Set(ada.vesselID, new ViewOverride { Yaw = 35f, Pitch = 25f, Layout = 2 });
                Assert.Equal(0f, SnapshotRenderer.RenderProto(ada).NoseAngle);

                Settings.Nose = NoseMode.Auto;
                ProtoVessel comet = Saved("Comet Explorer");
                foreach (ViewOverride o in new[] {
                    new ViewOverride { Yaw = 35f, Pitch = 25f, Roll = 30f },
                    new ViewOverride { Yaw = 35f, Pitch = 25f, Flip = true },
                    new ViewOverride { Yaw = 35f, Pitch = 25f, Roll = 30f, Flip = true } })
                {
                    ViewOverrides.Set(comet.vesselID, o);
                    r = SnapshotRenderer.RenderProto(comet);
                    Assert.Equal(0f, Mathf.DeltaAngle(PictureNoseAngle(r), r.NoseAngle), 0);
                }
            }
        }

        // Catches: the black/white un-mix giving a wrong alpha or colour, or empty pixels not
        // taking the average colour of the more-than-half covered ones (black when none is).
        [Fact]
        public void Matte_OpaqueHalfAndEmpty()
        {
            Func<Color32[], Color32[], Color32[]> matte = (b, w) =>
                (Color32[])Support.Call(typeof(SnapshotRenderer), null, "Matte", b, w);
            // Opaque (200, 100, 50), half covered (0, 200, 100), empty.
            Color32[] black = { new Color32(200, 100, 50, 255), new Color32(0, 100, 50, 255), new Color32(0, 0, 0, 255) };
            Color32[] white = { new Color32(200, 100, 50, 255), new Color32(128, 228, 178, 255), new Color32(255, 255, 255, 255) };

            Color32[] m = matte(black, white);

            Assert.Equal(new Color32(200, 100, 50, 255), m[0]);
            Assert.InRange(m[1].a, 126, 129);
            Assert.InRange(m[1].r, 0, 2);
            Assert.InRange(m[1].g, 198, 202);
            Assert.Equal(new Color32(200, 100, 50, 0), m[2]);
            Assert.Equal(new Color32(0, 0, 0, 0), matte(new[] { black[2] }, new[] { white[2] })[0]);
        }
    }
}
