/*
 * Keeps per-vessel pins, an expanded flag and short notes in memory, shared across all saves and
 * loaded lazily from one marks.cfg in the add-on's PluginData folder on the first call to any
 * public method. Every change that actually alters something rewrites the whole file from memory.
 * Read and write failures are only logged as warnings and leave the in-memory state as it is.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RealShipIcons
{
    internal static class VesselMarks
    {
        private static readonly HashSet<Guid> pinned = new HashSet<Guid>();
        private static readonly Dictionary<Guid, string> notes = new Dictionary<Guid, string>();
        private static readonly HashSet<Guid> expanded = new HashSet<Guid>();
        /// <summary>
        /// Set before reading, so a missing or broken file is never read again in this session;
        /// marks parsed before a failure are kept.
        /// </summary>
        private static bool loaded;

        public const int MaxNoteLength = 140;

        private static string FileName
        {
            get
            {
                string root = KSPUtil.ApplicationRootPath;
                string dir = Path.Combine(root, "GameData/RealShipIcons/PluginData");
                return Path.Combine(dir, "marks.cfg");
            }
        }

        private static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;
            try
            {
                if (!File.Exists(FileName)) return;
                ConfigNode node = ConfigNode.Load(FileName);
                if (node == null) return;
                // A comma-separated list of ids; entries that do not parse are skipped, and an
                // empty value yields none.
                string list = node.GetValue("pinned");
                if (!string.IsNullOrEmpty(list))
                {
                    string[] parts = list.Split(',');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        Guid id;
                        if (Guid.TryParse(parts[i].Trim(), out id)) pinned.Add(id);
                    }
                }
                string exp = node.GetValue("expanded");
                if (!string.IsNullOrEmpty(exp))
                {
                    string[] parts = exp.Split(',');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        Guid id;
                        if (Guid.TryParse(parts[i].Trim(), out id)) expanded.Add(id);
                    }
                }
                ConfigNode[] noteNodes = node.GetNodes("NOTE");
                for (int i = 0; i < noteNodes.Length; i++)
                {
                    Guid id;
                    string text = noteNodes[i].GetValue("text");
                    // Notes with an unparsable id or empty text are dropped.
                    if (Guid.TryParse(noteNodes[i].GetValue("id") ?? "", out id) && !string.IsNullOrEmpty(text))
                        notes[id] = text;
                }
            }
            catch (Exception e)
            {
                Log.Warn("Could not read pins and notes: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the entire state each time; empty lists are written as empty values, which
        /// loading reads as none.
        /// </summary>
        private static void Save()
        {
            try
            {
                ConfigNode node = new ConfigNode("REAL_SHIP_ICONS_MARKS");
                string list = "";
                foreach (Guid id in pinned) list = list + (list.Length > 0 ? "," : "") + id.ToString();
                node.AddValue("pinned", list);
                string exp = "";
                foreach (Guid id in expanded) exp = exp + (exp.Length > 0 ? "," : "") + id.ToString();
                node.AddValue("expanded", exp);
                foreach (KeyValuePair<Guid, string> note in notes)
                {
                    ConfigNode child = node.AddNode("NOTE");
                    child.AddValue("id", note.Key.ToString());
                    child.AddValue("text", note.Value);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                node.Save(FileName);
            }
            catch (Exception e)
            {
                Log.Warn("Could not save pins and notes: " + e.Message);
            }
        }

        public static bool IsPinned(Guid id)
        {
            EnsureLoaded();
            return pinned.Contains(id);
        }

        public static void SetPinned(Guid id, bool on)
        {
            EnsureLoaded();
            // Save runs when the pinned set or the expanded flag changed, so an expanded flag
            // dropped here reaches the file too.
            bool changed = on ? pinned.Add(id) : pinned.Remove(id);
            if (!on && expanded.Remove(id)) changed = true;
            if (changed) Save();
        }

        public static bool IsExpanded(Guid id)
        {
            EnsureLoaded();
            return expanded.Contains(id);
        }

        public static void SetExpanded(Guid id, bool on)
        {
            EnsureLoaded();
            if (on ? expanded.Add(id) : expanded.Remove(id)) Save();
        }

        /// <summary>The pilot's private note about this vessel, exactly as written
        /// ("" when there is none).</summary>
        public static string GetNote(Guid id)
        {
            EnsureLoaded();
            string text;
            return notes.TryGetValue(id, out text) ? text : "";
        }

        /// <summary>Sanitises and stores a note; empty (or whitespace only) removes it.
        /// The file is rewritten only when the note actually changes.</summary>
        public static void SetNote(Guid id, string text)
        {
            EnsureLoaded();
            // Line breaks become spaces so the note stays one config value: "a\nb " becomes "a b".
            text = (text ?? "").Replace("\n", " ").Replace("\r", " ").Trim();
            // Cut after trimming, so a 200-character note keeps its first 140 characters.
            if (text.Length > MaxNoteLength) text = text.Substring(0, MaxNoteLength);
            string current;
            notes.TryGetValue(id, out current);
            // A missing note counts as "", so clearing a note that does not exist writes nothing.
            if ((current ?? "") == text) return;
            if (text.Length == 0) notes.Remove(id); else notes[id] = text;
            Save();
        }
    }
}
