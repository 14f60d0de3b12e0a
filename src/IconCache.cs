/*
 * Holds the vessel icons of the save that is currently loaded, dropping them whenever
 * HighLogic.SaveFolder differs from the save last seen, as ViewOverrides does. Each icon is kept
 * in memory and in a plain binary file per vessel under saves/(save)/RealShipIcons/, so a vessel
 * photographed in flight keeps its icon in the other scenes and after a restart. Store copies the
 * pixels and marks the entry for writing; FlushDirty writes the marked entries, at most once every
 * few seconds unless forced. A failed read or write is only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RealShipIcons
{
    internal static class IconCache
    {
        private static readonly Dictionary<Guid, SnapshotResult> Items =
            new Dictionary<Guid, SnapshotResult>();
        /// <summary>
        /// Entries stored since they were last written.
        /// </summary>
        private static readonly HashSet<Guid> Dirty = new HashSet<Guid>();
        /// <summary>
        /// Ids looked for on disk and not found (or not readable), so the swapper asking every
        /// frame does not read the disk every frame; Store and a save switch clear it.
        /// </summary>
        private static readonly HashSet<Guid> Missing = new HashSet<Guid>();
        private static string currentSave;
        private static float nextFlush;

        private const float FlushInterval = 5f;
        private const int FileVersion = 1;

        private static string FileFor(Guid id)
        {
            if (string.IsNullOrEmpty(currentSave)) return null;
            // Builds root/saves/(save)/RealShipIcons/(id).icon.
            return Path.Combine(Path.Combine(Path.Combine(Path.Combine(
                KSPUtil.ApplicationRootPath, "saves"), currentSave), "RealShipIcons"), id.ToString("N") + ".icon");
        }

        private static void EnsureSave()
        {
            string now = HighLogic.SaveFolder;
            if (now == currentSave) return;
            // What the previous save still had unwritten goes to its own folder first.
            Write();
            currentSave = now;
            Items.Clear();
            Dirty.Clear();
            Missing.Clear();
        }

        /// <summary>
        /// The icon held for a vessel, read from its file the first time it is asked for.
        /// </summary>
        public static bool TryGet(Guid id, out SnapshotResult result)
        {
            EnsureSave();
            if (Items.TryGetValue(id, out result)) return true;
            if (Missing.Contains(id)) return false;
            result = Read(id);
            if (result == null) { Missing.Add(id); return false; }
            Items[id] = result;
            return true;
        }

        public static bool HasCurrent(Guid id)
        {
            SnapshotResult held;
            return TryGet(id, out held);
        }

        /// <summary>
        /// Keeps a copy of the result and returns whether its picture differs from the one held.
        /// An unchanged picture keeps the held entry and takes the new frame data; a changed one
        /// becomes a new entry, which is how the swapper tells it is new.
        /// </summary>
        public static bool Store(Guid id, SnapshotResult result)
        {
            if (result == null || result.Pixels == null) return false;
            SnapshotResult held;
            bool had = TryGet(id, out held);
            bool changed = !had || held.Width != result.Width || held.Height != result.Height
                || !SamePixels(held.Pixels, result.Pixels);
            SnapshotResult entry = changed ? new SnapshotResult() : held;
            // The animated path redraws the last full render's frame and carries no nose or frame
            // data of its own: those stay as they were.
            SnapshotResult frame = result.HasNose || !had ? result : held;
            entry.Width = result.Width;
            entry.Height = result.Height;
            entry.Extent = result.Extent;
            entry.HasNose = frame.HasNose;
            entry.NoseLocal = frame.NoseLocal;
            entry.NoseDir = frame.NoseDir;
            entry.NoseAngle = frame.NoseAngle;
            entry.CenterWorld = frame.CenterWorld;
            entry.Rot = frame.Rot;
            entry.HalfZ = frame.HalfZ;
            entry.Crop = frame.Crop;
            entry.Comp = frame.Comp;
            if (changed)
            {
                // RenderAnimated hands over a buffer it reuses: the cache keeps its own copy.
                entry.Pixels = (Color32[])result.Pixels.Clone();
                Items[id] = entry;
                Missing.Remove(id);
                Dirty.Add(id);
            }
            return changed;
        }

        /// <summary>
        /// Drops the icon in memory and on disk, so the vessel counts as never photographed.
        /// </summary>
        public static void Invalidate(Guid id)
        {
            EnsureSave();
            Items.Remove(id);
            Dirty.Remove(id);
            Missing.Add(id);
            try
            {
                string file = FileFor(id);
                if (file != null && File.Exists(file)) File.Delete(file);
            }
            catch (Exception e)
            {
                Log.Warn("Could not delete a vessel icon: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the entries stored since the last write; without force, at most once every
        /// FlushInterval seconds of real time.
        /// </summary>
        public static void FlushDirty(bool force)
        {
            EnsureSave();
            if (Dirty.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            if (!force && now < nextFlush) return;
            nextFlush = now + FlushInterval;
            Write();
        }

        private static void Write()
        {
            // An entry whose write fails stays marked, and the next flush tries it again.
            foreach (Guid id in new List<Guid>(Dirty))
            {
                SnapshotResult r;
                string file = FileFor(id);
                if (file == null || !Items.TryGetValue(id, out r)) { Dirty.Remove(id); continue; }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    using (BinaryWriter w = new BinaryWriter(File.Create(file)))
                    {
                        w.Write(FileVersion);
                        w.Write(r.Width);
                        w.Write(r.Height);
                        w.Write(r.HasNose);
                        WriteVector(w, r.NoseLocal);
                        WriteVector(w, r.NoseDir);
                        w.Write(r.NoseAngle);
                        WriteVector(w, r.CenterWorld);
                        w.Write(r.Rot.x); w.Write(r.Rot.y); w.Write(r.Rot.z); w.Write(r.Rot.w);
                        w.Write(r.HalfZ);
                        w.Write(r.Extent);
                        w.Write(r.Crop);
                        w.Write(r.Comp);
                        // Four bytes a pixel, rows bottom to top as the renderer gives them.
                        byte[] bytes = new byte[r.Pixels.Length * 4];
                        for (int i = 0; i < r.Pixels.Length; i++)
                        {
                            bytes[i * 4] = r.Pixels[i].r;
                            bytes[i * 4 + 1] = r.Pixels[i].g;
                            bytes[i * 4 + 2] = r.Pixels[i].b;
                            bytes[i * 4 + 3] = r.Pixels[i].a;
                        }
                        w.Write(bytes);
                    }
                    Dirty.Remove(id);
                }
                catch (Exception e)
                {
                    Log.Warn("Could not save a vessel icon: " + e.Message);
                }
            }
        }

        private static SnapshotResult Read(Guid id)
        {
            string file = FileFor(id);
            if (file == null || !File.Exists(file)) return null;
            try
            {
                using (BinaryReader rd = new BinaryReader(File.OpenRead(file)))
                {
                    if (rd.ReadInt32() != FileVersion) throw new IOException("unknown file version");
                    SnapshotResult r = new SnapshotResult();
                    r.Width = rd.ReadInt32();
                    r.Height = rd.ReadInt32();
                    // Sides are under 65536 wherever the renderer made them.
                    if (r.Width <= 0 || r.Height <= 0 || r.Width > 4096 || r.Height > 4096)
                        throw new IOException("bad size " + r.Width + "x" + r.Height);
                    r.HasNose = rd.ReadBoolean();
                    r.NoseLocal = ReadVector(rd);
                    r.NoseDir = ReadVector(rd);
                    r.NoseAngle = rd.ReadSingle();
                    r.CenterWorld = ReadVector(rd);
                    r.Rot = new Quaternion(rd.ReadSingle(), rd.ReadSingle(), rd.ReadSingle(), rd.ReadSingle());
                    r.HalfZ = rd.ReadSingle();
                    r.Extent = rd.ReadSingle();
                    r.Crop = rd.ReadSingle();
                    r.Comp = rd.ReadSingle();
                    int n = r.Width * r.Height;
                    byte[] bytes = rd.ReadBytes(n * 4);
                    if (bytes.Length != n * 4) throw new IOException("the pixels are cut short");
                    r.Pixels = new Color32[n];
                    for (int i = 0; i < n; i++)
                        r.Pixels[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);
                    return r;
                }
            }
            catch (Exception e)
            {
                Log.Warn("Could not read a vessel icon: " + e.Message);
                return null;
            }
        }

        private static bool SamePixels(Color32[] a, Color32[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i].r != b[i].r || a[i].g != b[i].g || a[i].b != b[i].b || a[i].a != b[i].a) return false;
            return true;
        }

        private static void WriteVector(BinaryWriter w, Vector3 v)
        {
            w.Write(v.x); w.Write(v.y); w.Write(v.z);
        }

        private static Vector3 ReadVector(BinaryReader rd)
        {
            return new Vector3(rd.ReadSingle(), rd.ReadSingle(), rd.ReadSingle());
        }
    }
}
