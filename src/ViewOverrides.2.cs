using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace RealShipIcons
{
    /// <summary>
    /// Camera-angle and layout overrides per vessel, kept per save in
    /// saves/(save)/RealShipIcons/views.cfg.
    /// </summary>
    internal static class ViewOverrides
    {
        private static readonly Dictionary<Guid, ViewOverride> Items = new Dictionary<Guid, ViewOverride>();
        /// <summary>
        /// Null until the first access, which triggers the first load.
        /// </summary>
        private static string currentSave;

        private static string FileFor(string save)
        {
            // Without a save folder there is no file; nothing is read or written.
            if (string.IsNullOrEmpty(save)) return null;
            return Path.Combine(Path.Combine(Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "saves"), save), "RealShipIcons"), "views.cfg");
        }

        private static void EnsureSave()
        {
            string save = HighLogic.SaveFolder;
            if (save == currentSave) return;
            // Set before reading, so a failed read is not retried for the same save.
            currentSave = save;
            // Cleared first so one save's overrides never carry into another.
            Items.Clear();
            try
            {
                string path = FileFor(save);
                if (path == null || !File.Exists(path)) return;
                ConfigNode root = ConfigNode.Load(path);
                if (root == null) return;
                foreach (ConfigNode n in root.GetNodes("VIEW"))
                {
                    Guid id;
                    // Entries without a parsable id are dropped; missing or bad fields keep 0 or
                    // false.
                    if (!Guid.TryParse(n.GetValue("id"), out id)) continue;
                    ViewOverride o = new ViewOverride();
                    float f;
                    if (float.TryParse(n.GetValue("yaw"), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) o.Yaw = f;
                    if (float.TryParse(n.GetValue("pitch"), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) o.Pitch = f;
                    if (float.TryParse(n.GetValue("roll"), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) o.Roll = f;
                    int i;
                    if (int.TryParse(n.GetValue("layout"), NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) o.Layout = Mathf.Clamp(i, 0, 2);
                    bool b;
                    if (bool.TryParse(n.GetValue("flip"), out b)) o.Flip = b;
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
            // Every change rewrites the whole file.
            Save();
        }

        public static void Remove(Guid id)
        {
            EnsureSave();
            // The file is written only when an entry was actually removed.
            if (Items.Remove(id)) Save();
        }

        private static void Save()
        {
            try
            {
                string path = FileFor(currentSave);
                if (path == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                ConfigNode root = new ConfigNode();
                foreach (KeyValuePair<Guid, ViewOverride> kv in Items)
                {
                    ConfigNode n = root.AddNode("VIEW");
                    // "N" writes 32 hex digits without hyphens, which Guid.TryParse reads back.
                    n.AddValue("id", kv.Key.ToString("N"));
                    // "0.#" keeps one decimal: 12.34 is stored as 12.3, so angles round-trip to
                    // 0.1.
                    n.AddValue("yaw", kv.Value.Yaw.ToString("0.#", CultureInfo.InvariantCulture));
                    n.AddValue("pitch", kv.Value.Pitch.ToString("0.#", CultureInfo.InvariantCulture));
                    n.AddValue("roll", kv.Value.Roll.ToString("0.#", CultureInfo.InvariantCulture));
                    n.AddValue("layout", kv.Value.Layout.ToString(CultureInfo.InvariantCulture));
                    // Written as True or False, which bool.TryParse accepts on load.
                    n.AddValue("flip", kv.Value.Flip.ToString());
                }
                root.Save(path);
            }
            catch (Exception e)
            {
                Log.Warn("Could not save vessel camera overrides: " + e.Message);
            }
        }
    }
}
