/*
 * Holds fixed-view camera overrides per vessel for the save that is currently loaded, reloading
 * them from that save's views.cfg whenever HighLogic.SaveFolder differs from the save last seen.
 * Every public call checks the save first, so a save switch drops the old entries before the new
 * file is read. Set and Remove rewrite the whole file from memory, and a failed read or write is
 * only logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace RealShipIcons
{
    /// <summary>Which icon a ship shows.</summary>
    internal enum IconOrientation
    {
        /// <summary>Real direction (default): whichever way the ship faces.</summary>
        RealDirection,

        /// <summary>Fixed view: one direction for every ship, so stacked icons are
        /// all pointing the same way.</summary>
        Fixed
    }

    internal enum NoseMode
    {
        Auto,
        Up,
        Right
    }

    /// <summary>
    /// A per-vessel camera override for the fixed view: yaw, pitch and roll,
    /// a layout and a flip of the nose.
    /// </summary>
    internal struct ViewOverride
    {
        public float Yaw;        // degrees
        public float Pitch;      // degrees
        public float Roll;       // degrees
        public int Layout;       // 0 to 2
        public bool Flip;        // 180° flip
    }

    /// <summary>
    /// Per-save overrides for the fixed view, kept in
    /// saves/(save)/RealShipIcons/views.cfg so they ride along with the save.
    /// </summary>
    internal static class ViewOverrides
    {
        private static readonly Dictionary<Guid, ViewOverride> Items =
            new Dictionary<Guid, ViewOverride>();
        /// <summary>
        /// Starts null; a null or empty save folder yields no file, so nothing is loaded and
        /// changes stay in memory only.
        /// </summary>
        private static string currentSave;

        private static string FileFor(string save)
        {
            if (string.IsNullOrEmpty(save)) return null;
            // Builds root/saves/(save)/RealShipIcons/views.cfg.
            return Path.Combine(Path.Combine(Path.Combine(Path.Combine(
                KSPUtil.ApplicationRootPath, "saves"), save), "RealShipIcons"), "views.cfg");
        }

        private static void EnsureSave()
        {
            string now = HighLogic.SaveFolder;
            if (now == currentSave) return;
            currentSave = now;
            // Cleared before reading, so a failed read leaves no entries instead of those of the
            // previous save.
            Items.Clear();
            try
            {
                string file = FileFor(now);
                if (file == null || !File.Exists(file)) return;
                var node = ConfigNode.Load(file);
                if (node == null) return;
                foreach (var child in node.GetNodes("VIEW"))
                {
                    Guid id;
                    // Entries with a bad id are skipped; a missing or unparsable field keeps its
                    // default of 0 or false.
                    if (!Guid.TryParse(child.GetValue("id"), out id)) continue;
                    var o = new ViewOverride();
                    float f;
                    // The invariant culture matches the writer, so the decimal point does not
                    // depend on the player's locale.
                    if (float.TryParse(child.GetValue("yaw"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out f)) o.Yaw = f;
                    if (float.TryParse(child.GetValue("pitch"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out f)) o.Pitch = f;
                    if (float.TryParse(child.GetValue("roll"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out f)) o.Roll = f;
                    int layout;
                    if (int.TryParse(child.GetValue("layout"), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out layout)) o.Layout = UnityEngine.Mathf.Clamp(layout, 0, 2);
                    bool flip;
                    if (bool.TryParse(child.GetValue("flip"), out flip)) o.Flip = flip;
                    Items[id] = o;
                }
            }
            catch (Exception e)
            {
                Log.Warn("Could not read vessel camera overrides: " + e.Message);
            }
        }

        public static bool TryGet(Guid id, out ViewOverride o)
        {
            EnsureSave();
            return Items.TryGetValue(id, out o);
        }

        public static void Set(Guid id, ViewOverride o)
        {
            EnsureSave();
            Items[id] = o;
            Save();
        }

        public static void Remove(Guid id)
        {
            EnsureSave();
            if (Items.Remove(id)) Save();
        }

        private static void Save()
        {
            try
            {
                string file = FileFor(currentSave);
                if (file == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                var node = new ConfigNode();
                foreach (var kv in Items)
                {
                    var child = node.AddNode("VIEW");
                    // The "N" format writes 32 hex digits without hyphens, which Guid.TryParse
                    // reads back.
                    child.AddValue("id", kv.Key.ToString("N"));
                    // "0.#" keeps at most one decimal, so 12.34 is saved as 12.3 and comes back
                    // slightly changed after a reload.
                    child.AddValue("yaw", kv.Value.Yaw.ToString("0.#", CultureInfo.InvariantCulture));
                    child.AddValue("pitch", kv.Value.Pitch.ToString("0.#", CultureInfo.InvariantCulture));
                    child.AddValue("roll", kv.Value.Roll.ToString("0.#", CultureInfo.InvariantCulture));
                    child.AddValue("layout", kv.Value.Layout.ToString(CultureInfo.InvariantCulture));
                    // Written as "True" or "False", which bool.TryParse accepts on loading.
                    child.AddValue("flip", kv.Value.Flip.ToString());
                }
                node.Save(file);
            }
            catch (Exception e)
            {
                Log.Warn("Could not save vessel camera overrides: " + e.Message);
            }
        }
    }
}
