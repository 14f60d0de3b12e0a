using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RealShipIcons
{
    // Values come from a config node with the type name "REAL_SHIP_ICONS_SETTINGS".
    // Defaults live here.
    //
    // Tuning, in order of how visible the effect is:
    //   sizeReferenceMeters / sizeExponent : turns vehicle size into an icon size growth, so small
    //     vessels stay small while big ones grow. 0 disables in-type scaling.
    //   orientation Fixed|RealDirection : screen-upright vs rolling with the ship's direction.
    //   declutter / labelScale / labelBox : overlap handling and text appearance.
    internal static class Settings
    {
        public static int IconSize = 128;          // base render resolution when scaling is on
        public static int MaxIconSize = 512;       // render resolution ceiling for grown icons
        public static float RefreshSeconds = 20f;  // per-vessel snapshot age limit
        public static int CaptureLayer = 6;        // render layer used for the capture
        public static float Padding = 1.03f;       // tight framing: the model must visibly reach every icon edge

        // Camera direction when the nose cannot be found, in degrees:
        public static float ViewYaw = 35f;    // rotation around the vertical axis
        public static float ViewPitch = 25f;  // positive = camera looks down at the ship from above

        // How the ship's nose direction is chosen.
        public static NoseMode Nose = NoseMode.Auto;

        // In-type size scaling: icon pixel budget grows with vehicle size, per type.
        public static bool SizeScaling = true;
        public static float SizeReference = 5f;   // metres; smaller vessels keep the base size
        public static float SizeExponent = 0.4f;  // exponent applied to (size / reference)
        public static float SizeGrowth = 1f;      // multiplier in the exponent — the icon-'influence' menu slider
        public static float MinSizeScale = 1f;    // multiplier on the base pixel budget
        public static float MaxSizeScale = 12f;

        // Menu-controlled extensions.
        public static int Quality = 1;            // 0 Low, 1 Medium, 2 High — cost/detail trade-off
        public static bool Declutter = true;      // mutual overlap push
        public static bool OrbitTrails = false;    // ghost icons along the orbit
        public static float TrailLength = 0.25f;  // fraction of the orbit the icons span
        public static bool CustomLabels = true;    // our renderer vs the stock label
        public static bool IconOutline = true;     // dark rim around the icon body
        public static bool AccentStripes = false;  // draw the vessel's own markings
        public static bool HoverGrow = true;       // enlarge + force labels under the cursor
        public static int DefaultLabelMode = 1;    // 0 off, 1 on-hover, 2 always — when no per-type rule applies
        private static readonly Dictionary<VesselType, int[]> LabelModes = new Dictionary<VesselType, int[]>();
        public static float LabelScale = 1f;
        public static bool LabelBox = true;
        public static bool Enabled = true;
        public static bool Backfill = true;

        // Texture resolution multiplier for the quality level.
        public static float TexMul
        {
            // Any value other than 0 or 2 counts as Medium. With the default IconSize of 128, Low
            // renders at 96 px and High at 192 px.
            get { return Quality == 0 ? 0.75f : Quality == 2 ? 1.5f : 1f; }
        }

        // Refresh interval multiplier for the quality level.
        public static float RefreshMul
        {
            // Low doubles the refresh interval and High halves it, so 20 s becomes 40 s or 10 s.
            get { return Quality == 0 ? 2f : Quality == 2 ? 0.5f : 1f; }
        }

        // Per-type label modes for every individual field (instead of one type-wide mode).
        public static int LabelModeFor(VesselType t, int field)
        {
            int[] modes;
            // A stored per-type array always wins. The field must be 0..3, or the array index
            // throws.
            if (LabelModes.TryGetValue(t, out modes)) return modes[field];
            if (field == LabelAdv || field == LabelFuel) return 0;
            // The config accepts 0..3, but the fallback is clamped to 1..2. So 0 acts as on-hover
            // and 3 acts as always.
            int fallback = Math.Max(1, Math.Min(2, DefaultLabelMode));
            return fallback;
        }

        public static void SetLabelMode(VesselType t, int field, int mode)
        {
            int[] modes;
            if (!LabelModes.TryGetValue(t, out modes))
            {
                // The first change for a type copies the current effective modes of all fields, so
                // the untouched fields keep behaving as before.
                modes = new int[FieldCount];
                for (int i = 0; i < FieldCount; i++) modes[i] = LabelModeFor(t, i);
                LabelModes[t] = modes;
            }
            bool detail = field == LabelAdv || field == LabelFuel;
            // Name and telemetry cannot drop below on-hover. Only the two detail fields can be
            // switched off.
            modes[field] = Math.Max(detail ? 0 : 1, Math.Min(2, mode));
        }

        // Fields of the vessel label.
        public const int LabelName = 0;   // the vessel name
        public const int LabelTel = 1;    // telemetry
        public const int LabelAdv = 2;    // default off
        public const int LabelFuel = 3;   // default off
        private const int FieldCount = 4;

        public static void ResetLabelModes()
        {
            LabelModes.Clear();
            DefaultLabelMode = 1;
        }

        private static string LabelModesToString()
        {
            string s = "";
            // Saved as "Type=dddd", one digit per field in constant order. For example "Ship=1200"
            // means name on-hover, telemetry always, and detail and fuel off.
            foreach (KeyValuePair<VesselType, int[]> kv in LabelModes)
                s += (s.Length > 0 ? "," : "") + kv.Key + "=" + kv.Value[0] + kv.Value[1] + kv.Value[2] + kv.Value[3];
            return s;
        }

        private static void LabelModesFromString(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            foreach (string entry in text.Split(','))
            {
                string[] kv = entry.Split('=');
                VesselType t;
                if (kv.Length != 2 || !Enum.TryParse(kv[0].Trim(), true, out t)) continue;
                string digits = kv[1].Trim();
                // Entries without exactly four digits are dropped whole. A digit outside 0..2
                // leaves only that field unchanged.
                if (digits.Length != FieldCount) continue;
                for (int i = 0; i < FieldCount; i++)
                {
                    int m = digits[i] - '0';
                    if (m >= 0 && m <= 2) SetLabelMode(t, i, m);
                }
            }
        }

        // Object names whose icons are left alone, read as a comma-separated list.
        private static readonly HashSet<string> HideObjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static bool IsHideListed(string objectName)
        {
            return HideObjects.Count > 0 && HideObjects.Contains(objectName);
        }

        public static float MapIconScale = 1f;     // scale factor for map icons
        public static float ListIconScale = 1f;    // scale factor for list icons
        public static bool KeepStockTint = false;  // keep the stock tint of the icon
        public static bool HideOverlappingIcons = true;  // handle icons that overlap on screen

        // Optional object names of the icon image in the map and list widgets (empty = auto-detect).
        public static string MapIconObject = "";
        public static string ListIconObject = "";

        public static readonly VesselType[] MenuTypes = {
            VesselType.Ship, VesselType.Plane, VesselType.Probe, VesselType.Lander, VesselType.Rover,
            VesselType.Station, VesselType.Base, VesselType.Relay, VesselType.EVA
        };

        /// <summary>
        /// Starts equal to MenuTypes. Debris and Flag are decided in ShouldCapture and never
        /// through this set.
        /// </summary>
        private static readonly HashSet<VesselType> CaptureTypes = new HashSet<VesselType>
        {
            VesselType.Ship, VesselType.Plane, VesselType.Probe, VesselType.Lander,
            VesselType.Rover, VesselType.Station, VesselType.Base, VesselType.Relay, VesselType.EVA
        };

        public static bool ShowDebris = true;  // capture debris too

        public static bool LabelsApplyTo(VesselType type)
        {
            return type != VesselType.Flag && type != VesselType.SpaceObject && type != VesselType.Unknown;
        }

        public static bool ShouldCapture(VesselType type)
        {
            // Debris follows ShowDebris whether or not it is in the type set. Flags are never
            // captured.
            if (type == VesselType.Debris) return ShowDebris;
            if (type == VesselType.Flag) return false;
            return CaptureTypes.Contains(type);
        }

        public static bool IsTypeEnabled(VesselType t)
        {
            return CaptureTypes.Contains(t);
        }

        public static void SetTypeEnabled(VesselType t, bool on)
        {
            if (on) CaptureTypes.Add(t); else CaptureTypes.Remove(t);
        }

        private static void ReadOrientation(string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            // Spaces are removed so "Real Direction" matches. Unrecognised values leave
            // Orientation as it was.
            string v = value.Trim().Replace(" ", "");
            if (v.Equals("Fixed", StringComparison.OrdinalIgnoreCase) || v.Equals("Upright", StringComparison.OrdinalIgnoreCase))
                Orientation = IconOrientation.Fixed;
            else if (v.Equals("RealDirection", StringComparison.OrdinalIgnoreCase) || v.Equals("Ship", StringComparison.OrdinalIgnoreCase)
                     || v.Equals("Orbit", StringComparison.OrdinalIgnoreCase))
                Orientation = IconOrientation.RealDirection;
        }

        private static void ParseTypes(string types)
        {
            if (string.IsNullOrEmpty(types)) return;
            List<VesselType> parsed = new List<VesselType>();
            foreach (string part in types.Split(','))
            {
                VesselType t;
                if (Enum.TryParse(part.Trim(), true, out t)) parsed.Add(t);
            }
            // If no entry parses, the current set is kept. A list of misspellings therefore cannot
            // switch every type off. Clearing goes through "None" in LoadUser.
            if (parsed.Count == 0) return;
            CaptureTypes.Clear();
            foreach (VesselType t in parsed) CaptureTypes.Add(t);
        }

        // ---- Icon orientation -------------------------------------------
        public static IconOrientation Orientation = IconOrientation.RealDirection;
        public static float FixedRotation = -20f;   // degrees, for the Fixed orientation

        // ---- Animated mode ------------------------------------------------
        public static bool Animated = false;
        public static float AnimatedFps = 8f;
        public static float AnimatedBudget = 0.03f; // seconds of frame time (30 ms) the animation may take

        public static float Exposure = 1f;   // texture gain
        public static float FadeSeconds = 0.2f; // cross-fade duration

        // ---- Menu extensions ---------------------------------------------
        private static string UserFile
        {
            get { return System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/RealShipIcons/PluginData/user.settings"); }
        }

        // Persists the menu settings between sessions.
        public static void SaveUser()
        {
            try
            {
                ConfigNode n = new ConfigNode("REAL_SHIP_ICONS_USER");
                n.AddValue("mapIconScale", MapIconScale.ToString("0.###", CultureInfo.InvariantCulture));
                n.AddValue("listIconScale", ListIconScale.ToString("0.###", CultureInfo.InvariantCulture));
                n.AddValue("orientationMode", Orientation.ToString());
                n.AddValue("animatedMode", Animated.ToString());
                n.AddValue("enabled", Enabled.ToString());
                n.AddValue("quality", Quality.ToString(CultureInfo.InvariantCulture));
                n.AddValue("declutter", Declutter.ToString());
                n.AddValue("orbitTrails", OrbitTrails.ToString());
                n.AddValue("customLabels", CustomLabels.ToString());
                n.AddValue("hoverGrow", HoverGrow.ToString());
                n.AddValue("iconOutline", IconOutline.ToString());
                n.AddValue("accentStripes", AccentStripes.ToString());
                n.AddValue("labelScale", LabelScale.ToString("0.###", CultureInfo.InvariantCulture));
                n.AddValue("labelBox", LabelBox.ToString());
                n.AddValue("labelModes2", LabelModesToString());
                n.AddValue("trailLength", TrailLength.ToString("0.###", CultureInfo.InvariantCulture));
                n.AddValue("exposure", Exposure.ToString("0.###", CultureInfo.InvariantCulture));
                string types = "";
                foreach (VesselType t in CaptureTypes) types += (types.Length > 0 ? ", " : "") + t;
                // An empty set is written as "None", because an empty value would be ignored on
                // load and the old types would come back.
                n.AddValue("vesselTypes", types.Length > 0 ? types : "None");
                n.AddValue("sizeScaling", SizeScaling.ToString());
                n.AddValue("influence", SizeGrowth.ToString("0.###", CultureInfo.InvariantCulture));
                n.AddValue("showDebris", ShowDebris.ToString());
                // The PluginData folder may not exist on first save, and Save needs it.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(UserFile));
                n.Save(UserFile);
            }
            catch (Exception ex)
            {
                Log.Warn("Could not save menu settings: " + ex.Message);
            }
        }

        // Loaded after the stock config, so it overrides it for anything it contains.
        private static void LoadUser()
        {
            try
            {
                if (!System.IO.File.Exists(UserFile)) return;
                ConfigNode n = ConfigNode.Load(UserFile);
                if (n == null) return;
                // The ranges match those in EnsureLoaded, so a hand-edited user file cannot go
                // past what the config allows.
                ReadFloat(n, "mapIconScale", ref MapIconScale, 0.25f, 5f);
                ReadFloat(n, "listIconScale", ref ListIconScale, 0.25f, 5f);
                ReadFloat(n, "influence", ref SizeGrowth, 0.5f, 2.5f);
                ReadBool(n, "animatedMode", ref Animated);
                ReadBool(n, "enabled", ref Enabled);
                ReadInt(n, "quality", ref Quality, 0, 2);
                ReadBool(n, "declutter", ref Declutter);
                ReadBool(n, "orbitTrails", ref OrbitTrails);
                ReadBool(n, "customLabels", ref CustomLabels);
                ReadBool(n, "hoverGrow", ref HoverGrow);
                ReadBool(n, "iconOutline", ref IconOutline);
                ReadBool(n, "accentStripes", ref AccentStripes);
                ReadFloat(n, "trailLength", ref TrailLength, 0.05f, 0.9f);
                ReadFloat(n, "labelScale", ref LabelScale, 0.6f, 2.5f);
                ReadBool(n, "labelBox", ref LabelBox);
                LabelModesFromString(n.GetValue("labelModes2"));
                ReadBool(n, "sizeScaling", ref SizeScaling);
                ReadBool(n, "showDebris", ref ShowDebris);
                ReadFloat(n, "exposure", ref Exposure, 0.3f, 2.5f);
                ReadOrientation(n.GetValue("orientationMode"));
                string types = n.GetValue("vesselTypes");
                // "None" clears every type. A missing or empty value keeps the types from the
                // stock config.
                if (types != null && types.Trim().Equals("None", StringComparison.OrdinalIgnoreCase)) CaptureTypes.Clear();
                else ParseTypes(types);
            }
            catch (Exception ex)
            {
                Log.Warn("Could not read menu settings: " + ex.Message);
            }
        }

        // Icon size growth factor for a vehicle of the given size inside its type.
        public static float SizeScaleFor(float extent)
        {
            // A reference of 5, exponent 0.4 and growth 1 turn a 40 m vessel into 8^0.4 ≈ 2.30.
            // Anything at or below the reference gives 1 because of the Max(1) floor.
            if (!SizeScaling || extent <= 0.01f) return 1f;
            // The 0.5 m floor on the reference keeps the division away from zero.
            float raw = Mathf.Pow(Mathf.Max(1f, extent / Mathf.Max(0.5f, SizeReference)), SizeExponent * SizeGrowth);
            // The upper bound is kept at or above MinSizeScale, so a config with max below min
            // still yields MinSizeScale.
            return Mathf.Clamp(raw, MinSizeScale, Mathf.Max(MinSizeScale, MaxSizeScale));
        }

        // Long icon side in pixels: the base size for normal vehicles, on a small ladder above it for big ones.
        public static int LongSideFor(float sizeScale)
        {
            // Only 45 % of the growth reaches the pixel size. At Medium with a base of 128, a
            // scale of 2.30 gives 128 × 1.585 ≈ 203, which rounds to 192 px.
            float gain = 1f + (sizeScale - 1f) * 0.45f;
            float baseSide = IconSize * TexMul;
            // The cap never falls below the base side. A maxIconSize smaller than iconSize then
            // cannot invert the clamp.
            float cap = Math.Max(baseSide, MaxIconSize * TexMul);
            int q = Mathf.RoundToInt(baseSide * gain / 32f) * 32;
            // Both bounds and q are multiples of 32, so the result always is too. It is never
            // smaller than the base side, nor smaller than 32.
            return Mathf.Clamp(q, Mathf.Max(32, Mathf.RoundToInt(baseSide / 32f) * 32), Mathf.RoundToInt(cap / 32f) * 32);
        }

        private static bool loaded;

        public static void EnsureLoaded()
        {
            if (loaded) return;
            // Returns without setting loaded while the database is not ready, so a later call
            // tries again.
            if (GameDatabase.Instance == null || !GameDatabase.Instance.IsReady()) return;
            loaded = true;

            // Every matching node is applied in turn. A later node overrides only the keys it
            // contains.
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("REAL_SHIP_ICONS_SETTINGS"))
            {
                ReadInt(n, "iconSize", ref IconSize, 32, 512);
                ReadInt(n, "maxIconSize", ref MaxIconSize, 32, 512);
                ReadFloat(n, "refreshSeconds", ref RefreshSeconds, 2f, 3600f);
                ReadInt(n, "captureLayer", ref CaptureLayer, 1, 31);
                ReadFloat(n, "padding", ref Padding, 1.00f, 2.00f);
                ReadFloat(n, "viewYaw", ref ViewYaw, -180f, 180f);
                ReadFloat(n, "viewPitch", ref ViewPitch, -80f, 80f);
                ReadFloat(n, "mapIconScale", ref MapIconScale, 0.25f, 5f);
                ReadFloat(n, "listIconScale", ref ListIconScale, 0.25f, 5f);
                ReadFloat(n, "sizeReferenceMeters", ref SizeReference, 0.5f, 500f);
                ReadFloat(n, "sizeExponent", ref SizeExponent, 0f, 2f);
                ReadFloat(n, "sizeInfluence", ref SizeGrowth, 0.5f, 2.5f);
                ReadBool(n, "enabled", ref Enabled);
                ReadInt(n, "quality", ref Quality, 0, 2);
                ReadBool(n, "declutter", ref Declutter);
                ReadBool(n, "orbitTrails", ref OrbitTrails);
                ReadBool(n, "customLabels", ref CustomLabels);
                ReadBool(n, "hoverGrow", ref HoverGrow);
                ReadBool(n, "iconOutline", ref IconOutline);
                ReadBool(n, "accentStripes", ref AccentStripes);
                ReadFloat(n, "trailLength", ref TrailLength, 0.05f, 0.9f);
                // 0..3 is accepted here, but LabelModeFor narrows the fallback to 1..2.
                ReadInt(n, "labelMode", ref DefaultLabelMode, 0, 3);
                ReadFloat(n, "labelScale", ref LabelScale, 0.6f, 2.5f);
                ReadBool(n, "labelBox", ref LabelBox);
                ReadFloat(n, "minSizeScale", ref MinSizeScale, 0.25f, 4f);
                ReadFloat(n, "maxSizeScale", ref MaxSizeScale, 0.25f, 16f);
                ReadBool(n, "debug", ref Log.Verbose);
                ReadBool(n, "sizeScaling", ref SizeScaling);
                ReadBool(n, "backfill", ref Backfill);
                ReadBool(n, "showDebris", ref ShowDebris);
                ReadBool(n, "keepStockTint", ref KeepStockTint);
                ReadBool(n, "hideOverlappingIcons", ref HideOverlappingIcons);
                string refresh = n.GetValue("hideObjects");
                // Names add up across nodes and are never removed, so several config files can
                // each extend the hide list.
                if (!string.IsNullOrEmpty(refresh))
                    foreach (string p in refresh.Split(','))
                    {
                        string s = p.Trim();
                        if (s.Length > 0) HideObjects.Add(s);
                    }
                NoseMode nm;
                string nose = n.GetValue("noseDirection");
                if (!string.IsNullOrEmpty(nose) && Enum.TryParse(nose.Trim(), true, out nm)) Nose = nm;
                string mapObj = n.GetValue("mapIconObject");
                if (!string.IsNullOrEmpty(mapObj)) MapIconObject = mapObj.Trim();
                string listObj = n.GetValue("listIconObject");
                if (!string.IsNullOrEmpty(listObj)) ListIconObject = listObj.Trim();

                ParseTypes(n.GetValue("captureTypes"));
                ReadFloat(n, "iconExposure", ref Exposure, 0.3f, 2.5f);
                ReadFloat(n, "fadeSeconds", ref FadeSeconds, 0f, 3f);
                ReadOrientation(n.GetValue("orientation"));
                ReadFloat(n, "fixedRotation", ref FixedRotation, -180f, 180f);
                ReadBool(n, "animated", ref Animated);
                ReadFloat(n, "animatedFps", ref AnimatedFps, 1f, 30f);
                // The key is in hundredths of the stored value. The default 0.03 reads as 3, and
                // the 0.5..20 range stores as 0.005..0.2.
                float budgetPct = AnimatedBudget * 100f;
                ReadFloat(n, "animatedBudgetPercent", ref budgetPct, 0.5f, 20f);
                AnimatedBudget = budgetPct / 100f;
            }

            // Runs after all config nodes, so menu choices override the config for every key the
            // user file contains.
            LoadUser();

            Log.Info("Settings: icon " + IconSize + "-" + MaxIconSize + "px, view yaw " + ViewYaw + " pitch " + ViewPitch +
                ", size scaling " + SizeScaling + ", backfill " + Backfill + ", capture layer " + CaptureLayer + ".");
        }

        private static void ReadBool(ConfigNode n, string key, ref bool field)
        {
            bool v;
            // A missing key returns null, which fails TryParse and leaves the default in place.
            if (bool.TryParse(n.GetValue(key), out v)) field = v;
        }

        private static void ReadInt(ConfigNode n, string key, ref int field, int min, int max)
        {
            int v;
            // Invariant culture makes "1.5" parse the same in every locale. Values outside the
            // range are clamped, not rejected.
            if (int.TryParse(n.GetValue(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                field = Math.Max(min, Math.Min(max, v));
        }

        private static void ReadFloat(ConfigNode n, string key, ref float field, float min, float max)
        {
            float v;
            if (float.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                field = Math.Max(min, Math.Min(max, v));
        }
    }

    internal enum IconOrientation { Fixed, RealDirection }

    // How the ship's nose direction is chosen.
    internal enum NoseMode { Auto, East, West }
}
