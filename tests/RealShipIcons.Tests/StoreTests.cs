// The stores: per-save camera angles (ViewOverrides), pins, flags and notes (VesselMarks), and
// the icon cache (IconCache).
using System;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace RealShipIcons.Tests
{
    public class StoreTests
    {
        private static readonly Guid A = new Guid("11111111111111111111111111111111");
        private static readonly Guid B = new Guid("22222222222222222222222222222222");
        private static readonly Guid C = new Guid("33333333333333333333333333333333");

        private static string SaveDir(Session s, string save)
        {
            return Path.Combine(s.Root, "saves", save, "RealShipIcons");
        }

        private static string MarksFile(Session s)
        {
            return Path.Combine(s.Root, "GameData", "RealShipIcons", "PluginData", "marks.cfg");
        }

        private static string IconFile(Session s, string save, Guid id)
        {
            return Path.Combine(SaveDir(s, save), id.ToString("N") + ".icon");
        }

        private static void Write(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        private static SnapshotResult Icon(byte shade, int w = 4, int h = 2)
        {
            SnapshotResult r = new SnapshotResult { Width = w, Height = h, Extent = 7f, Crop = 2f, Comp = 1.2f };
            r.Pixels = Enumerable.Repeat(new Color32(shade, 20, 30, 255), w * h).ToArray();
            return r;
        }

        // Catches: overrides of one save shown in another, a field not read back from the save's
        // file, or a removal not written.
        [Fact]
        public void ViewOverrides_ReloadPerSaveAndRoundTrip()
        {
            using (Session s = Support.NewSession())
            {
                ViewOverrides.Set(A, new ViewOverride { Yaw = 12.3f, Pitch = -5f, Roll = 3f, Layout = 2, Flip = true });
                ViewOverrides.Set(B, new ViewOverride { Yaw = 1f });

                HighLogic.SaveFolder = "other";
                ViewOverride o;
                Assert.False(ViewOverrides.TryGet(A, out o));
                HighLogic.SaveFolder = "demo";
                Assert.True(ViewOverrides.TryGet(A, out o));
                Assert.Equal(12.3f, o.Yaw, 3);
                Assert.Equal(-5f, o.Pitch);
                Assert.Equal(3f, o.Roll);
                Assert.Equal(2, o.Layout);
                Assert.True(o.Flip);

                ViewOverrides.Remove(B);
                HighLogic.SaveFolder = "other";
                Assert.False(ViewOverrides.TryGet(B, out o));
                HighLogic.SaveFolder = "demo";
                Assert.True(ViewOverrides.TryGet(A, out o));
                Assert.False(ViewOverrides.TryGet(B, out o));
            }
        }

        // Catches: an entry with a bad id read, a bad number failing the whole entry, or a
        // layout outside 0..2 taken as it is.
        [Fact]
        public void ViewOverrides_BadEntriesSkippedLayoutClamped()
        {
            using (Session s = Support.NewSession())
            {
                Write(Path.Combine(SaveDir(s, "demo"), "views.cfg"),
                    "VIEW\n{\n id = not-a-guid\n yaw = 5\n}\nVIEW\n{\n id = " + A.ToString("N")
                    + "\n yaw = wide\n pitch = 10\n layout = 7\n flip = maybe\n}\n");

                ViewOverride o;
                Assert.True(ViewOverrides.TryGet(A, out o));
                Assert.Equal(0f, o.Yaw);
                Assert.Equal(10f, o.Pitch);
                Assert.Equal(2, o.Layout);
                Assert.False(o.Flip);
                Assert.False(ViewOverrides.TryGet(Guid.Empty, out o));
            }
        }

        // Catches: unpinning keeping the vessel's expanded flag, in memory or in marks.cfg.
        [Fact]
        public void VesselMarks_UnpinDropsExpanded()
        {
            using (Session s = Support.NewSession())
            {
                VesselMarks.SetPinned(A, true);
                VesselMarks.SetExpanded(A, true);
                VesselMarks.SetPinned(A, false);
                Assert.False(VesselMarks.IsExpanded(A));
                Support.ResetStatics();
                Assert.False(VesselMarks.IsExpanded(A));
            }
        }

        // Catches: a bad id in the lists or a note without id or text taken in, or one bad entry
        // losing the good ones.
        [Fact]
        public void VesselMarks_BadIdsSkipped()
        {
            using (Session s = Support.NewSession())
            {
                Write(MarksFile(s), "pinned = junk, " + A + "\nexpanded = ," + B + ",x\n"
                    + "NOTE\n{\n id = nope\n text = hi\n}\nNOTE\n{\n id = " + C + "\n text = \n}\n"
                    + "NOTE\n{\n id = " + A + "\n text = keep\n}\n");

                Assert.True(VesselMarks.IsPinned(A));
                Assert.True(VesselMarks.IsExpanded(B));
                Assert.Equal("", VesselMarks.GetNote(C));
                Assert.Equal("keep", VesselMarks.GetNote(A));
            }
        }

        // Catches: line breaks kept in a note, no trim, a cut before trimming or past 140, a blank
        // note not clearing, or an unchanged note rewriting the file.
        [Fact]
        public void VesselMarks_NoteCleaning()
        {
            using (Session s = Support.NewSession())
            {
                VesselMarks.SetNote(A, "   ");
                Assert.False(File.Exists(MarksFile(s)));

                VesselMarks.SetNote(A, " dock\r\nhere \n");
                Assert.Equal("dock  here", VesselMarks.GetNote(A));
                VesselMarks.SetNote(A, "   " + new string('x', 200));
                Assert.Equal(new string('x', 140), VesselMarks.GetNote(A));
                VesselMarks.SetNote(A, " \n ");
                Assert.Equal("", VesselMarks.GetNote(A));
                Support.ResetStatics();
                Assert.Equal("", VesselMarks.GetNote(A));
            }
        }

        // Catches: a new size with the same pixel count missed, the caller's buffer held instead of
        // a copy, or a noseless animated frame losing the held nose.
        [Fact]
        public void IconCache_StoreTellsChangesAndKeepsACopy()
        {
            using (Session s = Support.NewSession())
            {
                SnapshotResult first = Icon(100);
                first.HasNose = true;
                first.NoseAngle = 90f;
                Assert.True(IconCache.Store(A, first));
                Assert.True(IconCache.Store(A, Icon(100, 2, 4)));
                Assert.True(IconCache.Store(A, first));

                SnapshotResult held;
                Assert.True(IconCache.TryGet(A, out held));
                first.Pixels[0] = new Color32(1, 2, 3, 4);
                Assert.Equal(100, held.Pixels[0].r);

                SnapshotResult frame = Icon(150);
                Assert.True(IconCache.Store(A, frame));
                Assert.True(IconCache.TryGet(A, out held));
                Assert.True(held.HasNose);
                Assert.Equal(90f, held.NoseAngle);
                Assert.Equal(150, held.Pixels[3].r);
            }
        }

        // Catches: an icon not yet written lost on a save switch or written to the new save's
        // folder, or one save's icon shown in another.
        [Fact]
        public void IconCache_SaveSwitchWritesToOwnFolder()
        {
            using (Session s = Support.NewSession())
            {
                SnapshotResult held;
                HighLogic.SaveFolder = "other";
                IconCache.Store(B, Icon(60));
                HighLogic.SaveFolder = "demo";
                Assert.False(IconCache.TryGet(B, out held));
                Assert.True(File.Exists(IconFile(s, "other", B)));
                Assert.False(File.Exists(IconFile(s, "demo", B)));
            }
        }

        // Catches: an unforced flush writing more often than every 5 s, or a forced one waiting.
        [Fact]
        public void IconCache_FlushWaitsUnlessForced()
        {
            using (Session s = Support.NewSession())
            {
                IconCache.Store(A, Icon(100));
                IconCache.FlushDirty(false);
                Assert.True(File.Exists(IconFile(s, "demo", A)));

                IconCache.Store(B, Icon(60));
                IconCache.FlushDirty(false);
                Assert.False(File.Exists(IconFile(s, "demo", B)));
                IconCache.FlushDirty(true);
                Assert.True(File.Exists(IconFile(s, "demo", B)));

                IconCache.Store(C, Icon(30));
                Engine.RunFor(5.1f);
                IconCache.FlushDirty(false);
                Assert.True(File.Exists(IconFile(s, "demo", C)));
            }
        }

        // Catches: a corrupt or cut-short icon file held, not logged, or read again on every ask.
        [Fact]
        public void IconCache_CorruptFileLoggedNotHeld()
        {
            using (Session s = Support.NewSession())
            {
                Write(IconFile(s, "demo", A), "not an icon");
                IconCache.Store(B, Icon(60));
                IconCache.FlushDirty(true);
                byte[] cut = File.ReadAllBytes(IconFile(s, "demo", B));
                File.WriteAllBytes(IconFile(s, "demo", B), cut.Take(cut.Length - 5).ToArray());
                Support.ResetStatics();
                int before = UnityEngine.Debug.Lines.Count;

                SnapshotResult held;
                Assert.False(IconCache.TryGet(A, out held));
                Assert.False(IconCache.TryGet(A, out held));
                Assert.False(IconCache.TryGet(B, out held));
                Assert.Equal(2, UnityEngine.Debug.Lines.Skip(before).Count(l => l.Contains("Could not read a vessel icon")));
            }
        }
    }
}
