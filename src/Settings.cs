/*
 * Holds every tunable value of the add-on as static fields with coded defaults, and loads, clamps
 * and saves them. EnsureLoaded runs once the game database is ready: it applies each
 * REAL_SHIP_ICONS_SETTINGS node in turn, then lets the menu's user file override a smaller set of
 * keys, so the precedence is code default, then config, then user file. Every read goes through
 * ReadBool, ReadInt or ReadFloat, which leave a field untouched when its key is missing or
 * unparsable and clamp numbers into range. SaveUserTo and LoadUserFrom share one key format, used
 * both for the user file and for named presets in the Presets folder. The rest are helpers for
 * icon sizing, capture filtering, info-label topic order and the label-mode tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RealShipIcons
{
    /// <summary>
    /// Settings are read once from the REAL_SHIP_ICONS_SETTINGS config nodes
    /// (e.g. GameData/RealShipIcons/RealShipIcons.cfg), then overridden by the
    /// menu's PluginData/user.settings file:
    ///     REAL_SHIP_ICONS_SETTINGS
    ///     {
    ///         iconSize = 128   // map icon texture size, in pixels
    ///         refreshSeconds = 20   // how often the captured icons refresh
    ///         captureLayer = 6   // camera layer used for capturing
    ///         padding = 1.03
    ///         viewYaw = 35   // camera angle
    ///         viewPitch = 25   // camera angle
    ///         sizeInfluence = 1
    ///         enabled = true   // master switch
    ///         backfill = true   // fill a stock icon into any row the addon misses
    ///         captureTypes = Ship, Plane, Probe, ...   // which vessel types get a custom icon
    ///         showDebris = true   // capture debris
    ///         keepStockTint = false   // keep stock vessel-type tint on the icons
    ///         hideOverlappingIcons = true
    ///         noseDirection = Auto
    ///         mapIconObject / listIconObject
    ///     }
    /// </summary>
    internal static class Settings
    {
        // Defaults; overridden by REAL_SHIP_ICONS_SETTINGS configs.
        public static int IconSize = 128;
        /// <summary>
        /// Upper bound for LongSideFor. EnsureLoaded clamps both this and IconSize to 32–512 px,
        /// and LongSideFor never lets the maximum drop below the base size.
        /// </summary>
        public static int MaxIconSize = 512;
        public static float RefreshSeconds = 20f;
        public static int CaptureLayer = 6;
        public static float Padding = 1.03f;
        public static float ViewYaw = 35f;
        public static float ViewPitch = 25f;
        public static NoseMode Nose = NoseMode.Auto;
        /// <summary>
        /// Extent at which the size ratio is 1 (the config key is sizeReferenceMeters).
        /// SizeScaleFor floors it at 0.5, so a tiny config value cannot blow up the ratio.
        /// </summary>
        public static float SizeReference = 5f;
        /// <summary>
        /// Power applied to the extent ratio, multiplied by SizeGrowth. A value of 0 makes every
        /// vessel scale 1 before clamping.
        /// </summary>
        public static float SizeExponent = 0.4f;
        public static float SizeGrowth = 1f;    // user "influence": scales how fast size grows with vessel scale
        public static float MinSizeScale = 1f;  // icon-size scale at the reference extent
        /// <summary>
        /// Ceiling for SizeScaleFor. If it is set below MinSizeScale, the minimum wins.
        /// </summary>
        public static float MaxSizeScale = 12f;
        public static int Quality = 1;          // 0 performance / 1 balanced / 2 quality: texture sizes + refresh cadence
        public static float TexMul { get { return Quality == 0 ? 0.75f : (Quality == 2 ? 1.5f : 1f); } }        // performance renders a bit smaller; quality a bit larger
        public static float RefreshMul { get { return Quality == 0 ? 2f : (Quality == 2 ? 0.5f : 1f); } }       // performance refreshes 2x less often; quality 2x more
        public static bool SpreadLabels = true;                          // push map labels off their icons' exact positions
        public static float SpreadRangeKm = 35f;                         // spread label radius
        public static bool OrbitTrails = false;                          // orbit-path arc at the start of vessel trajectories
        public static float TrailLength = 0.25f;                         // trail arc length
        public static bool CustomLabels = true;
        public static bool IconOutline = true;
        public static bool AccentStripes = false;
        // How integrated mode draws labels:  0 Hidden / 1 Name / 2 Advanced info.
        // DefaultLabelMode is the default; LabelModes overrides it per vessel type.
        // Advanced info topics: the ids index AdvTopicNames and the bits of AdvTopics.
        public const int AdvAp = 0;            // apoapsis
        public const int AdvPe = 1;            // periapsis
        public const int AdvInc = 2;           // inclination
        public const int AdvPeriod = 3;        // orbital period
        public const int AdvCrew = 4;          // crew count
        public const int AdvSoi = 5;           // SOI change
        public const int AdvManeuver = 6;      // maneuver node
        public const int AdvStatus = 7;        // status
        public const int AdvBiome = 8;         // biome
        public const int AdvMass = 9;          // vessel mass
        public const int AdvAge = 10;          // vessel age
        public const int AdvLevel = 11;        // kerbal level
        public const int AdvEcc = 12;          // orbital eccentricity
        public const int AdvNextApPe = 13;     // time to next Ap/Pe
        public const int AdvOrbitType = 14;    // orbit type
        public const int AdvParts = 15;        // part count
        public const int AdvSolar = 16;        // solar panel efficiency
        public const int AdvTwr = 17;          // thrust-to-weight
        public const int AdvDv = 18;           // delta-v
        public const int AdvTarget = 19;       // distance to target
        public const int AdvOrbits = 20;       // orbits completed
        public const int AdvSignal = 21;       // signal
        public const int AdvDims = 22;         // dimensions
        public const int AdvScience = 23;      // stored science
        public const int AdvFuel = 24;         // fuel bar
        public const int AdvVel = 25;          // velocity
        public const int AdvAlt = 26;          // altitude
        public const int AdvType = 27;         // vessel type
        public const int AdvTopicCount = 28;

        /// <summary>
        /// Mask with one bit for each topic id 0..27, i.e. 2^28 − 1. ReadAdvTopics clamps the
        /// stored mask to 0..this value.
        /// </summary>
        public const int AdvTopicsAll = (1 << AdvTopicCount) - 1;
        // Fresh-install default topics.
        public const int AdvTopicsDefault =
            (1 << AdvAlt) | (1 << AdvAp) | (1 << AdvPe) | (1 << AdvVel)
            | (1 << AdvInc) | (1 << AdvPeriod) | (1 << AdvCrew) | (1 << AdvSoi)
            | (1 << AdvManeuver) | (1 << AdvStatus) | (1 << AdvBiome) | (1 << AdvLevel)
            | (1 << AdvOrbitType) | (1 << AdvDv) | (1 << AdvTarget) | (1 << AdvFuel);
        public static int AdvTopics = AdvTopicsDefault;         // enabled topics (shared by all label modes)
        /// <summary>
        /// Default display order of topic ids. ResetAdvTopics copies it back into AdvOrder, so it
        /// must stay a permutation of all AdvTopicCount ids.
        /// </summary>
        private static readonly int[] AdvOrderDefault = { AdvVel, AdvAlt, AdvCrew, AdvLevel, AdvStatus,
            AdvType, AdvBiome, AdvOrbitType, AdvAp, AdvPe, AdvEcc, AdvInc, AdvPeriod, AdvNextApPe,
            AdvOrbits, AdvSoi, AdvManeuver, AdvParts, AdvDims, AdvMass, AdvTwr, AdvSolar, AdvSignal,
            AdvScience, AdvAge, AdvTarget, AdvDv, AdvFuel };
        /// <summary>
        /// Index into AdvOrder where the chord splits into two groups. MoveAdvTopic and
        /// ReadAdvTopics keep it within 0..AdvTopicCount.
        /// </summary>
        public static int AdvSplit = 4;                         // chord split: >= AdvSplit above, below
        /// <summary>
        /// Working copy of the default order, edited in place. It is a clone so the default
        /// survives for ResetAdvTopics, and its fixed length of AdvTopicCount is what
        /// AdvOrderFromString fills.
        /// </summary>
        public static readonly int[] AdvOrder = (int[])AdvOrderDefault.Clone();
        public static bool HoverGrow = true;                    // icon grows when the mouse is over it
        public static bool NotesEnabled = false;                // annotation lines per vessel
        public static float HoverArea = 0.6f;
        public static bool DropdownButton = true;
        public static bool DropdownOpen = false;
        /// <summary>
        /// Loaded clamped to 1..2 from both config and user file.
        /// </summary>
        public static int NotesMode = 2;
        public static bool PinnedEnabled = false;               // a pinned vessel's info stays on the map
        public static int DefaultLabelMode = 1;                 // 0 hidden / 1 name / 2 info
        /// <summary>
        /// Per-vessel-type overrides, each an array of four modes indexed by LabelName..LabelFuel.
        /// A type has no entry until SetLabelMode first touches it, or until a saved labelModes2
        /// entry is read.
        /// </summary>
        private static readonly Dictionary<VesselType, int[]> LabelModes = new Dictionary<VesselType, int[]>();
        public static float LabelScale = 1f;                    // advanced-info chord size multiplier
        public static bool LabelBox = true;                     // translucent background behind the advanced-info chords
        // Per-field label modes [Name, Tel, Adv, Fuel] for pinned vessels, the
        // current vessel and the target:  0 hidden / 1 name / 2 info.
        public const int LabelName = 0;
        public const int LabelTel = 1;
        public const int LabelAdv = 2;
        public const int LabelFuel = 3;
        /// <summary>
        /// Indexed by LabelName, LabelTel, LabelAdv and LabelFuel. ResetLabelModes restores these
        /// same values.
        /// </summary>
        private static readonly int[] PinnedModes = { 2, 2, 0, 0 };
        /// <summary>
        /// Reset value for the current and target tables: 2 for Name, 1 for Tel, 0 for Adv and
        /// Fuel, which equals their initial {2,1,0,0}.
        /// </summary>
        private static int RoleResetDefault(int field) { return field == LabelName ? 2 : (field >= LabelAdv ? 0 : 1); }
        private static readonly int[] CurrentModes = { 2, 1, 0, 0 };
        private static readonly int[] TargetModes = { 2, 1, 0, 0 };

        public static readonly string[] AdvTopicNames = {
            "Apoapsis", "Periapsis", "Inclination", "Period", "Crew",
            "SOI change", "Maneuver", "Status", "Biome", "Mass",
            "Vessel age", "Kerbal level", "Eccentricity", "Next Ap/Pe time",
            "Orbit type", "Part count", "Solar efficiency", "TWR", "Delta-v",
            "Distance to target", "Orbits completed", "Signal", "Dimensions",
            "Science stored", "Fuel bar", "Velocity", "Altitude", "Vessel type" }; // indexed by topic id (see the constants above)

        /// <summary>
        /// Same nine types as the default CaptureTypes set.
        /// </summary>
        public static readonly VesselType[] MenuTypes = {
            VesselType.Ship, VesselType.Plane, VesselType.Probe,
            VesselType.Lander, VesselType.Rover, VesselType.Station,
            VesselType.Base, VesselType.Relay, VesselType.EVA
        };
        public static bool Enabled = true;
        public static bool Backfill = true;
        public static IconOrientation Orientation = IconOrientation.RealDirection;
        /// <summary>
        /// Used when Orientation is Fixed; clamped to −180..180 when read from config.
        /// </summary>
        public static float FixedRotation = -20f;
        public static bool Animated = false;
        public static float AnimatedFps = 8f;
        public static float AnimatedBudget = 0.03f;  // target fraction of frame time
        public static float Exposure = 1f;           // icon render brightness multiplier (0.3–2.5)
        public static float FadeSeconds = 0.2f;      // fade duration (0 = hard swap)
        public static bool ShowDebris = true;        // capture debris vessels too
        public static float MapIconScale = 1f;       // map icon size multiplier (25-500%)
        public static float ListIconScale = 1f;      // tracking-station list icon size multiplier (25-500%)
        public static bool KeepStockTint = false;    // skip the stock icon's strong vessel-type tint
        public static bool HideOverlappingIcons = true; // hide overlapping non-target icons when a target is selected

        // object names hidden from listing (config "hideObjects")
        private static readonly HashSet<string> HideObjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Case-insensitive match against names gathered from every config node's hideObjects list.
        /// The Count check skips the lookup when nothing is configured.
        /// </summary>
        public static bool IsHideListed(string objectName)
        {
            return HideObjects.Count > 0 && HideObjects.Contains(objectName);
        }

        // empty = none
        public static string MapIconObject = "";
        /// <summary>
        /// Both names are set only from config and are trimmed. An empty or missing config value
        /// leaves the current string.
        /// </summary>
        public static string ListIconObject = "";

        // which vessel types get icons captured
        private static readonly HashSet<VesselType> CaptureTypes = new HashSet<VesselType> {
            VesselType.Ship, VesselType.Plane, VesselType.Probe,
            VesselType.Lander, VesselType.Rover, VesselType.Station,
            VesselType.Base, VesselType.Relay, VesselType.EVA
        };
        // Info labels apply to every vessel type except flags, space objects and unknown.
        public static bool LabelsApplyTo(VesselType type)
        {
            return type != VesselType.Flag && type != VesselType.SpaceObject
                && type != VesselType.Unknown;
        }
        /// <summary>
        /// Debris follows ShowDebris alone, whether or not Debris is in CaptureTypes. Flags are
        /// never captured even if listed, and every other type must be in the set.
        /// </summary>
        public static bool ShouldCapture(VesselType type)
        {
            if (type == VesselType.Debris) return ShowDebris;
            if (type == VesselType.Flag) return false;
            return CaptureTypes.Contains(type);
        }
        public static bool IsTypeEnabled(VesselType t) { return CaptureTypes.Contains(t); }
        /// <summary>
        /// The change persists only once SaveUser writes the set as the vesselTypes key.
        /// </summary>
        public static void SetTypeEnabled(VesselType t, bool on)
        {
            if (on) CaptureTypes.Add(t); else CaptureTypes.Remove(t);
        }

        /// <summary>
        /// Spaces are stripped before matching, so "Real Direction" is accepted. Fixed/Upright and
        /// RealDirection/Ship/Orbit are case-insensitive aliases, and any other text leaves
        /// Orientation unchanged.
        /// </summary>
        private static void ReadOrientation(string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            string t = value.Trim().Replace(" ", "");
            if (t.Equals("Fixed", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Upright", StringComparison.OrdinalIgnoreCase)) Orientation = IconOrientation.Fixed;
            else if (t.Equals("RealDirection", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Ship", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Orbit", StringComparison.OrdinalIgnoreCase)) Orientation = IconOrientation.RealDirection;
        }

        // replaces the enabled set (keeps current types if nothing readable)
        private static void ParseTypes(string types)
        {
            if (string.IsNullOrEmpty(types)) return;
            var parsed = new List<VesselType>();
            foreach (string t in types.Split(','))
            {
                VesselType vt;
                // Matching ignores case, and unknown names are dropped silently.
                if (Enum.TryParse(t.Trim(), true, out vt)) parsed.Add(vt);
            }
            // Clearing only after at least one name parsed means a list of typos keeps the
            // previous set instead of disabling every type. An explicit "None" is handled by
            // LoadUserFrom instead.
            if (parsed.Count == 0) return;
            CaptureTypes.Clear();
            foreach (VesselType vt in parsed) CaptureTypes.Add(vt);
        }

        private static string UserFile
        {
            get { return System.IO.Path.Combine(KSPUtil.ApplicationRootPath,
                "GameData/RealShipIcons/PluginData/user.settings"); }
        }

        // Overwrite PluginData/user.settings with the current settings.
        public static void SaveUser() { SaveUserTo(UserFile); }

        /// <summary>
        /// Writes the menu-editable subset under a REAL_SHIP_ICONS_USER root, using the key names
        /// LoadUserFrom reads; config-only values such as IconSize or CaptureLayer are not saved.
        /// Returns false after logging if any step throws, so callers can tell the file was not
        /// written.
        /// </summary>
        private static bool SaveUserTo(string file)
        {
            try
            {
                ConfigNode root = new ConfigNode("REAL_SHIP_ICONS_USER");
                // Uses the invariant culture with up to three decimals, e.g. 1.03 → "1.03".
                // ReadFloat parses with the same culture, so the file round-trips under any
                // locale.
                root.AddValue("mapIconScale", MapIconScale.ToString("0.###", CultureInfo.InvariantCulture));
                root.AddValue("listIconScale", ListIconScale.ToString("0.###", CultureInfo.InvariantCulture));
                root.AddValue("orientationMode", Orientation.ToString());
                root.AddValue("animatedMode", Animated.ToString());
                root.AddValue("enabled", Enabled.ToString());
                root.AddValue("quality", Quality.ToString(CultureInfo.InvariantCulture));
                root.AddValue("spreadLabels", SpreadLabels.ToString());
                root.AddValue("orbitTrails", OrbitTrails.ToString());
                root.AddValue("customLabels", CustomLabels.ToString());
                root.AddValue("hoverGrow", HoverGrow.ToString());
                root.AddValue("iconOutline", IconOutline.ToString());
                root.AddValue("accentStripes", AccentStripes.ToString());
                root.AddValue("notesEnabled", NotesEnabled.ToString());
                root.AddValue("dropdownButton", DropdownButton.ToString());
                root.AddValue("dropdownOpen", DropdownOpen.ToString());
                root.AddValue("hoverArea3", HoverArea.ToString("0.###", CultureInfo.InvariantCulture));
                // Tags the chord layout, so ReadAdvTopics ignores topic data written under a
                // different layout.
                root.AddValue("advVersion", AdvVersion);
                root.AddValue("advSplit", AdvSplit.ToString(CultureInfo.InvariantCulture));
                root.AddValue("notesMode", NotesMode.ToString(CultureInfo.InvariantCulture));
                root.AddValue("pinnedEnabled", PinnedEnabled.ToString());
                root.AddValue("advTopics4", AdvTopics.ToString(CultureInfo.InvariantCulture));
                root.AddValue("advOrder", AdvOrderToString());
                root.AddValue("labelScale", LabelScale.ToString("0.###", CultureInfo.InvariantCulture));
                root.AddValue("labelBox", LabelBox.ToString());
                root.AddValue("labelModes2", LabelModesToString());
                // An int plus a string concatenates, giving four digits such as "2200" in Name,
                // Tel, Adv, Fuel order. LoadUserFrom reads each back as a char minus '0'.
                root.AddValue("labelPinned", PinnedModes[0] + PinnedModes[1].ToString() + PinnedModes[2].ToString() + PinnedModes[3].ToString());
                root.AddValue("labelCurrent", CurrentModes[0] + CurrentModes[1].ToString() + CurrentModes[2].ToString() + CurrentModes[3].ToString());
                root.AddValue("labelTarget", TargetModes[0] + TargetModes[1].ToString() + TargetModes[2].ToString() + TargetModes[3].ToString());
                root.AddValue("trailLength", TrailLength.ToString("0.###", CultureInfo.InvariantCulture));
                root.AddValue("exposure", Exposure.ToString("0.###", CultureInfo.InvariantCulture));
                string sel = "";
                // The HashSet's iteration order decides the written order, which ParseTypes does
                // not depend on.
                foreach (VesselType t in CaptureTypes) sel += (sel.Length > 0 ? ", " : "") + t.ToString();
                // An empty set is written as "None" because ParseTypes keeps the current types on
                // an empty value. LoadUserFrom clears the set when it reads None.
                root.AddValue("vesselTypes", sel.Length > 0 ? sel : "None");
                root.AddValue("influence", SizeGrowth.ToString("0.###", CultureInfo.InvariantCulture));
                root.AddValue("minIconSize", MinSizeScale.ToString("0.###", CultureInfo.InvariantCulture));
                root.AddValue("showDebris", ShowDebris.ToString());
                // Creates PluginData or Presets on first save; existing directories are left as
                // they are.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                root.Save(file);
                return true;
            }
            catch (Exception e) { Log.Warn("Could not save menu settings: " + e.Message); return false; }
        }

        // ---- presets: named snapshots of the settings in PluginData/Presets ----
        private static string PresetDir
        {
            get
            {
                return System.IO.Path.Combine(KSPUtil.ApplicationRootPath,
                    "GameData/RealShipIcons/PluginData/Presets");
            }
        }

        public const int MaxPresetNameLength = 24;

        // keeps letters, digits, spaces, hyphens and underscores; at most
        // MaxPresetNameLength chars
        public static string CleanPresetName(string name)
        {
            string o = "";
            // Null is treated as empty, giving an empty name that SavePreset rejects.
            string text = name ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_') o += c;
            }
            o = o.Trim();                       // no trailing spaces
            // A 30-character name keeps its first 24 characters. Trimming again drops a space left
            // at the cut.
            return o.Length > MaxPresetNameLength ? o.Substring(0, MaxPresetNameLength).Trim() : o;
        }

        public static List<string> PresetNames()
        {
            var list = new List<string>();
            try
            {
                // A missing folder yields an empty list rather than an error.
                if (System.IO.Directory.Exists(PresetDir))
                    foreach (string f in System.IO.Directory.GetFiles(PresetDir, "*.cfg"))
                        list.Add(System.IO.Path.GetFileNameWithoutExtension(f));
                // Case-insensitive sort, so names list alphabetically regardless of
                // capitalisation.
                list.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception e) { Log.Warn("Could not list presets: " + e.Message); }
            return list;
        }

        // save the current settings under the cleaned `name`;
        // returns false without writing if empty
        public static bool SavePreset(string name)
        {
            name = CleanPresetName(name);
            // An existing preset with the same cleaned name is overwritten. A name that cleans to
            // nothing never reaches the disk.
            return name.Length > 0 && SaveUserTo(System.IO.Path.Combine(PresetDir, name + ".cfg"));
        }

        // load a named preset (keeps the menu open state; saves the result
        // like the in-game settings file does)
        public static bool LoadPreset(string name)
        {
            // LoadUserFrom also reads dropdownOpen, so the flag is kept here and restored
            // afterwards to leave the menu state as it was.
            bool open = DropdownOpen;
            // Only keys present in the preset change; anything it lacks keeps its current value.
            bool ok = LoadUserFrom(System.IO.Path.Combine(PresetDir, CleanPresetName(name) + ".cfg"));
            DropdownOpen = open;
            // Writing the loaded values to user.settings makes the preset survive the next start.
            if (ok) SaveUser();
            return ok;
        }

        public static void DeletePreset(string name)
        {
            try
            {
                // The name is cleaned the same way as when saving, so it maps to the same file. A
                // missing file is ignored.
                string file = System.IO.Path.Combine(PresetDir, CleanPresetName(name) + ".cfg");
                if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
            }
            catch (Exception e) { Log.Warn("Could not delete preset: " + e.Message); }
        }

        // Reads user.settings if present (the file is optional — every default is coded)
        private static void LoadUser() { LoadUserFrom(UserFile); }

        // Fills in only the values the file specifies (everything else keeps
        // its code default); returns false without changes if unreadable
        private static bool LoadUserFrom(string file)
        {
            try
            {
                // A missing file returns false with no change, which is the normal case on a fresh
                // install.
                if (!System.IO.File.Exists(file)) return false;
                ConfigNode cfg = ConfigNode.Load(file);
                if (cfg == null) return false;
                // Ranges match those in EnsureLoaded, so a hand-edited value outside them is
                // clamped, e.g. mapIconScale 9 becomes 5.
                ReadFloat(cfg, "mapIconScale", ref MapIconScale, 0.25f, 5f);
                ReadFloat(cfg, "listIconScale", ref ListIconScale, 0.25f, 5f);
                ReadFloat(cfg, "influence", ref SizeGrowth, 0.1f, 2.5f);
                ReadFloat(cfg, "minIconSize", ref MinSizeScale, 0.25f, 3f);
                ReadBool(cfg, "animatedMode", ref Animated);
                ReadBool(cfg, "enabled", ref Enabled);
                ReadInt(cfg, "quality", ref Quality, 0, 2);
                ReadBool(cfg, "spreadLabels", ref SpreadLabels);
                ReadBool(cfg, "orbitTrails", ref OrbitTrails);
                ReadBool(cfg, "customLabels", ref CustomLabels);
                ReadBool(cfg, "hoverGrow", ref HoverGrow);
                ReadBool(cfg, "iconOutline", ref IconOutline);
                ReadBool(cfg, "accentStripes", ref AccentStripes);
                ReadBool(cfg, "notesEnabled", ref NotesEnabled);
                ReadFloat(cfg, "hoverArea3", ref HoverArea, 0.2f, 2f);
                ReadBool(cfg, "dropdownButton", ref DropdownButton);
                ReadBool(cfg, "dropdownOpen", ref DropdownOpen);
                ReadInt(cfg, "notesMode", ref NotesMode, 1, 2);
                ReadBool(cfg, "pinnedEnabled", ref PinnedEnabled);
                // Skipped entirely unless advVersion matches.
                ReadAdvTopics(cfg);
                ReadFloat(cfg, "trailLength", ref TrailLength, 0.05f, 0.9f);
                ReadFloat(cfg, "labelScale", ref LabelScale, 0.1f, 2.5f);
                ReadBool(cfg, "labelBox", ref LabelBox);
                // Malformed entries are skipped one by one; valid ones add or update per-type
                // overrides.
                LabelModesFromString(cfg.GetValue("labelModes2"));
                // per-field pinned/role modes ("NTAF" chars); lines that are not
                // 4 chars long keep the current (default) modes
                string pv = cfg.GetValue("labelPinned");
                // Trimming before the length check lets surrounding spaces through. Each digit
                // outside 0..2 is skipped, and SetPinnedMode still pins Name to 2.
                if (pv != null && pv.Trim().Length == 4)
                    for (int i = 0; i < 4; i++) { int m = pv.Trim()[i] - '0'; if (m >= 0 && m <= 2) SetPinnedMode(i, m); }
                // Pass r = 0 reads the current-vessel table and r = 1 the target table.
                // SetRoleMode turns a 0 for Name or Tel into 1.
                for (int r = 0; r < 2; r++)
                {
                    string rv = cfg.GetValue(r == 0 ? "labelCurrent" : "labelTarget");
                    if (rv != null && rv.Trim().Length == 4)
                        for (int i = 0; i < 4; i++) { int m = rv.Trim()[i] - '0'; if (m >= 0 && m <= 2) SetRoleMode(r == 0, i, m); }
                }
                ReadBool(cfg, "showDebris", ref ShowDebris);
                ReadFloat(cfg, "exposure", ref Exposure, 0.3f, 2.5f);
                ReadOrientation(cfg.GetValue("orientationMode"));
                string types = cfg.GetValue("vesselTypes");
                // "None" empties the set, so no listed type is captured. Any other text goes to
                // ParseTypes, and a missing key leaves the set as configured.
                if (types != null && types.Trim().Equals("None", StringComparison.OrdinalIgnoreCase)) CaptureTypes.Clear();
                else ParseTypes(types);
                // True only means the file was read; individual bad values were silently ignored.
                return true;
            }
            catch (Exception e) { Log.Warn("Could not read menu settings: " + e.Message); return false; }
        }

        // apparent-size factor relative to the reference extent, growing
        // slowly with the vessel's extent (clamped)
        public static float SizeScaleFor(float extent)
        {
            // Zero, negative or near-zero extents get the neutral scale 1.
            if (extent <= 0.01f) return 1f;
            float ratio = extent / Mathf.Max(0.5f, SizeReference);
            // With the defaults (reference 5, exponent 0.4, growth 1), an extent of 40 gives ratio
            // 8 and 8^0.4 ≈ 2.30. An extent of 2 gives 0.4^0.4 ≈ 0.69, which the clamp raises to
            // MinSizeScale 1.
            float s = Mathf.Pow(ratio, SizeExponent * SizeGrowth);
            // The upper bound is never below the lower, so Mathf.Clamp always gets min ≤ max.
            return Mathf.Clamp(s, MinSizeScale, Mathf.Max(MinSizeScale, MaxSizeScale));
        }

        // long-side pixels for a vessel, scaling with its size up to MaxIconSize
        // (subtle gain, snapped to 32 px so icons rarely re-render)
        public static int LongSideFor(float sizeScale)
        {
            // Only 45% of the scale increase is kept, e.g. scale 2.30 gives gain 1.585.
            float gain = 1f + (sizeScale - 1f) * 0.45f;
            float basePx = IconSize * TexMul, maxPx = Mathf.Max(basePx, MaxIconSize * TexMul);
            // Rounding to a multiple of 32 means small changes in scale produce the same size. At
            // balanced quality, IconSize 128 × 1.585 = 202.9, which is 6.34 steps, rounded to 6,
            // so 192 px. At performance quality the base of 96 gives 152.2, which is 5 steps, so
            // 160 px.
            int px = Mathf.RoundToInt(basePx * gain / 32f) * 32;
            // The lower bound is the base size snapped to 32 (and at least 32), the upper is the
            // snapped maximum. With defaults at balanced quality, results stay within 128–512 px.
            return Mathf.Clamp(px, Mathf.Max(32, Mathf.RoundToInt(basePx / 32f) * 32),
                Mathf.RoundToInt(maxPx / 32f) * 32);
        }

        /// <summary>
        /// Set only once the database is ready, so early calls simply retry later.
        /// </summary>
        private static bool loaded;

        public static void EnsureLoaded()
        {
            if (loaded) return;
            // Before the game database finishes loading, this returns without marking loaded, so a
            // later call can still read the configs.
            if (GameDatabase.Instance == null || !GameDatabase.Instance.IsReady()) return;
            loaded = true;
            // Every matching node is applied in turn, so when several exist a key in a later node
            // overrides an earlier one. hideObjects is the exception and accumulates across all
            // nodes.
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("REAL_SHIP_ICONS_SETTINGS"))
            {
                // Values are clamped rather than rejected, e.g. iconSize 1024 becomes 512.
                ReadInt(n, "iconSize", ref IconSize, 32, 512);
                ReadInt(n, "maxIconSize", ref MaxIconSize, 32, 512);
                ReadFloat(n, "refreshSeconds", ref RefreshSeconds, 2f, 3600f);
                ReadInt(n, "captureLayer", ref CaptureLayer, 1, 31);
                ReadFloat(n, "padding", ref Padding, 1.0f, 2.0f);
                ReadFloat(n, "viewYaw", ref ViewYaw, -180f, 180f);
                ReadFloat(n, "viewPitch", ref ViewPitch, -80f, 80f);
                ReadFloat(n, "mapIconScale", ref MapIconScale, 0.25f, 5f);
                ReadFloat(n, "listIconScale", ref ListIconScale, 0.25f, 5f);
                ReadFloat(n, "sizeReferenceMeters", ref SizeReference, 0.5f, 500f);
                ReadFloat(n, "sizeExponent", ref SizeExponent, 0f, 2f);
                ReadFloat(n, "sizeInfluence", ref SizeGrowth, 0.1f, 2.5f);
                ReadBool(n, "enabled", ref Enabled);
                ReadInt(n, "quality", ref Quality, 0, 2);
                ReadBool(n, "spreadLabels", ref SpreadLabels);
                ReadFloat(n, "spreadRangeKm", ref SpreadRangeKm, 1f, 100000f);
                ReadBool(n, "orbitTrails", ref OrbitTrails);
                ReadBool(n, "customLabels", ref CustomLabels);
                ReadBool(n, "hoverGrow", ref HoverGrow);
                ReadBool(n, "iconOutline", ref IconOutline);
                ReadBool(n, "accentStripes", ref AccentStripes);
                ReadBool(n, "notesEnabled", ref NotesEnabled);
                ReadFloat(n, "hoverArea3", ref HoverArea, 0.2f, 2f);
                ReadBool(n, "dropdownButton", ref DropdownButton);
                ReadBool(n, "dropdownOpen", ref DropdownOpen);
                ReadInt(n, "notesMode", ref NotesMode, 1, 2);
                ReadBool(n, "pinnedEnabled", ref PinnedEnabled);
                ReadAdvTopics(n);
                ReadFloat(n, "trailLength", ref TrailLength, 0.05f, 0.9f);
                ReadInt(n, "labelMode", ref DefaultLabelMode, 0, 3);
                ReadFloat(n, "labelScale", ref LabelScale, 0.1f, 2.5f);
                ReadBool(n, "labelBox", ref LabelBox);
                ReadFloat(n, "minSizeScale", ref MinSizeScale, 0.25f, 3f);
                ReadFloat(n, "maxSizeScale", ref MaxSizeScale, 0.25f, 16f);
                // The debug key sets Log.Verbose directly.
                ReadBool(n, "debug", ref Log.Verbose);
                ReadBool(n, "backfill", ref Backfill);
                ReadBool(n, "showDebris", ref ShowDebris);
                ReadBool(n, "keepStockTint", ref KeepStockTint);
                ReadBool(n, "hideOverlappingIcons", ref HideOverlappingIcons);
                // Names are trimmed and empty entries dropped. The set is never cleared, so every
                // node adds to it.
                string ho = n.GetValue("hideObjects");
                if (!string.IsNullOrEmpty(ho))
                    foreach (string o in ho.Split(','))
                    {
                        string on = o.Trim();
                        if (on.Length > 0) HideObjects.Add(on);
                    }
                string nd = n.GetValue("noseDirection");
                NoseMode nm;
                // Takes a case-insensitive enum name; an unknown value keeps Nose as it was.
                if (!string.IsNullOrEmpty(nd) && Enum.TryParse(nd.Trim(), true, out nm)) Nose = nm;
                string obj = n.GetValue("mapIconObject");
                if (!string.IsNullOrEmpty(obj)) MapIconObject = obj.Trim();
                obj = n.GetValue("listIconObject");
                if (!string.IsNullOrEmpty(obj)) ListIconObject = obj.Trim();
                // The user file's vesselTypes is read later through LoadUser and wins over this.
                ParseTypes(n.GetValue("captureTypes"));
                ReadFloat(n, "iconExposure", ref Exposure, 0.3f, 2.5f);
                ReadFloat(n, "fadeSeconds", ref FadeSeconds, 0f, 3f);
                ReadOrientation(n.GetValue("orientation"));
                ReadFloat(n, "fixedRotation", ref FixedRotation, -180f, 180f);
                ReadBool(n, "animated", ref Animated);
                ReadFloat(n, "animatedFps", ref AnimatedFps, 1f, 30f);
                // The fraction is turned into a percent so the default survives a missing key,
                // e.g. 0.03 becomes 3, then back to 0.03.
                float budgetPercent = AnimatedBudget * 100f;
                ReadFloat(n, "animatedBudgetPercent", ref budgetPercent, 0.5f, 20f); // stored as %, used as fraction
                AnimatedBudget = budgetPercent / 100f;
            }
            // The user file runs after all config nodes, so menu choices override config values.
            LoadUser();
            Log.Info("Settings: icon " + IconSize + "-" + MaxIconSize + "px, view yaw " + ViewYaw
                + " pitch " + ViewPitch + ", backfill " + Backfill + ", capture layer " + CaptureLayer + ".");
        }

        private static void ReadBool(ConfigNode n, string key, ref bool field)
        {
            bool v;
            // A missing key gives a value that fails to parse and leaves the field as it was.
            if (bool.TryParse(n.GetValue(key), out v)) field = v;
        }

        private static void ReadInt(ConfigNode n, string key, ref int field, int min, int max)
        {
            int v;
            // Uses the invariant culture so digits parse the same under any locale. The result is
            // clamped to min..max rather than rejected.
            if (int.TryParse(n.GetValue(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                field = Math.Max(min, Math.Min(max, v));
        }

        private static void ReadFloat(ConfigNode n, string key, ref float field, float min, float max)
        {
            float v;
            // Fixed to the invariant culture, matching the "0.###" format SaveUserTo writes, so
            // "1.5" reads as 1.5 even where the locale uses a decimal comma.
            if (float.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                field = Math.Max(min, Math.Min(max, v));
        }

        // ---------- advanced info chords: enabled topics + segment order ----------
        // The enabled-topics mask (shared by all label modes) and the segment
        // order are persisted with the other settings.
        private const string AdvVersion = "7";

        /// <summary>
        /// Topic ids are bit positions in AdvTopics, e.g. AdvSoi (5) is the bit with value 32.
        /// </summary>
        public static bool AdvTopicOn(int topic) { return (AdvTopics & (1 << topic)) != 0; }

        public static void SetAdvTopic(int topic, bool on)
        {
            // Sets or clears a single bit; other topics are untouched.
            AdvTopics = on ? AdvTopics | (1 << topic) : AdvTopics & ~(1 << topic);
        }

        // moves the topic at `pos` by `delta`; at the split line the split
        // moves instead of the topic
        public static void MoveAdvTopic(int pos, int delta)
        {
            if (pos < 0 || pos >= AdvTopicCount) return;
            // With AdvSplit 4, moving position 4 up makes the split 5, so that topic joins the
            // first group with the order unchanged. Moving position 3 down makes the split 3.
            if (delta < 0 && pos == AdvSplit) AdvSplit++;
            else if (delta > 0 && pos == AdvSplit - 1) AdvSplit--;
            else
            {
                // Otherwise the topic swaps with its neighbour; a move past either end does
                // nothing.
                int other = pos + delta;
                if (other < 0 || other >= AdvTopicCount) return;
                int tmp = AdvOrder[pos];
                AdvOrder[pos] = AdvOrder[other];
                AdvOrder[other] = tmp;
            }
        }

        public static void ResetAdvTopics()
        {
            AdvTopics = AdvTopicsDefault;
            AdvSplit = 4;
            // Copies element by element because AdvOrder is a readonly field and cannot be given a
            // new array.
            for (int i = 0; i < AdvTopicCount; i++) AdvOrder[i] = AdvOrderDefault[i];
        }

        private static string AdvOrderToString()
        {
            string s = "";
            // Produces comma-separated ids in display order; the default order starts "25,26,4".
            for (int i = 0; i < AdvTopicCount; i++) s += (i > 0 ? "," : "") + AdvOrder[i].ToString();
            return s;
        }

        // accepts a list of distinct topic ids; a missing Kerbal level goes in
        // after Status, other missing ids are appended
        private static void AdvOrderFromString(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var order = new List<int>();
            foreach (string part in text.Split(','))
            {
                int id;
                // Any non-number, out-of-range or repeated id rejects the whole string, leaving
                // AdvOrder unchanged.
                if (!int.TryParse(part.Trim(), out id) || id < 0 || id >= AdvTopicCount || order.Contains(id)) return;
                order.Add(id);
            }
            // A list that has at least 11 ids but lacks Kerbal level gets it right after Status,
            // or at the end if Status is absent.
            if (order.Count < AdvTopicCount && order.Count >= AdvLevel && !order.Contains(AdvLevel))
            {
                int status = order.IndexOf(AdvStatus);
                order.Insert(status >= 0 ? status + 1 : order.Count, AdvLevel);
            }
            // Remaining missing ids are appended in ascending order until all 28 are present.
            for (int t = 0; t < AdvTopicCount && order.Count < AdvTopicCount; t++)
                if (!order.Contains(t)) order.Add(t);
            // Only a full permutation of 28 ids is copied in.
            if (order.Count != AdvTopicCount) return;
            for (int i = 0; i < AdvTopicCount; i++) AdvOrder[i] = order[i];
        }

        private static void ReadAdvTopics(ConfigNode n)
        {
            // A mismatched or missing version keeps all topic settings as they are.
            if (n.GetValue("advVersion") != AdvVersion) return;   // older/different chord layout
            if (n.HasValue("advTopics4")) ReadInt(n, "advTopics4", ref AdvTopics, 0, AdvTopicsAll);
            ReadInt(n, "advSplit", ref AdvSplit, 0, AdvTopicCount);
            AdvOrderFromString(n.GetValue("advOrder"));
        }

        public static int LabelModeFor(VesselType t, int field)
        {
            int[] m;
            // A type with overrides uses them for every field.
            if (LabelModes.TryGetValue(t, out m)) return m[field];
            if (field == LabelAdv || field == LabelFuel) return 0;
            // Without overrides, Adv and Fuel are hidden, and Name and Tel use DefaultLabelMode
            // forced into 1..2. A default of 0 acts as 1, and 3 acts as 2.
            return Math.Max(1, Math.Min(2, DefaultLabelMode));
        }
        public static void SetLabelMode(VesselType t, int field, int mode)
        {
            int[] m;
            if (!LabelModes.TryGetValue(t, out m))
            {
                // The first edit copies the inherited modes, so the other three fields keep their
                // current behaviour.
                m = new int[4];
                for (int i = 0; i < 4; i++) m[i] = LabelModeFor(t, i);  // start from the shared default
                LabelModes[t] = m;
            }
            bool detail = (field == LabelAdv || field == LabelFuel);  // Adv/Fuel may be hidden
            // Name and Tel stay at least 1, and all fields at most 2, e.g. setting Name to 0
            // stores 1.
            m[field] = Math.Max(detail ? 0 : 1, Math.Min(2, mode));
        }
        public static int PinnedModeFor(int field) { return PinnedModes[field]; }
        public static void SetPinnedMode(int field, int mode)
        {
            // Name for pinned vessels is always 2, whatever mode is requested.
            if (field == LabelName) PinnedModes[LabelName] = 2;
            else
            {
                bool detail = (field == LabelAdv || field == LabelFuel);
                PinnedModes[field] = Math.Max(detail ? 0 : 1, Math.Min(2, mode));
            }
        }
        public static int RoleModeFor(bool current, int field)
        {
            return (current ? CurrentModes : TargetModes)[field];
        }
        public static void SetRoleMode(bool current, int field, int mode)
        {
            int[] m = current ? CurrentModes : TargetModes;
            bool detail = (field == LabelAdv || field == LabelFuel);
            // A hidden request on Name or Tel becomes 1, so the current vessel and the target keep
            // a name.
            if (mode == 0 && !detail) mode = 1;
            m[field] = Math.Max(0, Math.Min(2, mode));
        }
        // A pinned vessel uses the pinned modes, then the current vessel,
        // then the target, otherwise the per-type modes.
        public static int ResolveMode(bool pinned, bool isCurrent, bool isTarget, VesselType t, int field)
        {
            // Precedence is pinned, then current, then target. A vessel that is both current and
            // target uses the current table.
            if (pinned) return PinnedModeFor(field);
            if (isCurrent) return CurrentModes[field];
            if (isTarget) return TargetModes[field];
            return LabelModeFor(t, field);
        }

        // Reverts the pinned, role and per-type label modes to their defaults.
        public static void ResetLabelModes()
        {
            for (int i = 0; i < 4; i++) {
                CurrentModes[i] = RoleResetDefault(i);
                TargetModes[i] = RoleResetDefault(i);
            }
            PinnedModes[LabelName] = 2;
            PinnedModes[LabelTel] = 2;
            PinnedModes[LabelAdv] = 0;
            PinnedModes[LabelFuel] = 0;
            // Drops every per-type override, so all types fall back to DefaultLabelMode.
            LabelModes.Clear();
            DefaultLabelMode = 1; // Name
        }

        private static string LabelModesToString()
        {
            string s = "";
            foreach (KeyValuePair<VesselType, int[]> p in LabelModes)
                s += (s.Length > 0 ? "," : "") + p.Key.ToString() + "=" + p.Value[0] + p.Value[1] + p.Value[2] + p.Value[3];
            return s;
        }
        private static void LabelModesFromString(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            foreach (string part in text.Split(','))
            {
                string[] kv = part.Split('=');
                // Entries without exactly one '=' or with an unknown type are skipped.
                VesselType t; if (kv.Length != 2 || !Enum.TryParse(kv[0].Trim(), true, out t)) continue;
                string digits = kv[1].Trim();
                if (digits.Length != 4) continue;
                // Each valid digit goes through SetLabelMode, so its floors apply. A bad digit
                // skips only that field.
                for (int i = 0; i < 4; i++) { int m = digits[i] - '0'; if (m >= 0 && m <= 2) SetLabelMode(t, i, m); }
            }
        }
    }
}
