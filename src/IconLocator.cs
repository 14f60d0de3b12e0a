using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace RealShipIcons
{
    // Locates the vessel type image inside a (possibly renamed) part icon prefab, and can dump
    // the prefab's UI tree into the log so the hierarchy can be inspected when a mod package
    // uses a different layout than the stock ones.
    internal static class IconLocator
    {
        // Names a typical part-icon prefab uses for its vessel type image.
        private static readonly string[] LikelyNames = { "icon", "vesselicon", "iconimage", "typeicon", "image", "sprite" };

        // The picture we want is an Image (sprite) or a RawImage (texture).
        public static bool IsPicture(Graphic g)
        {
            return g is Image || g is RawImage;
        }

        /// <summary>
        /// Searches from the most specific marker to the least and returns the first match, or null
        /// when nothing fits. Inactive children are included, so a hidden image can still be
        /// picked.
        /// </summary>
        public static Graphic Find(GameObject root, string forcedName)
        {
            if (root == null) return null;

            // A name mentioned in config always wins.
            Graphic[] graphics = root.GetComponentsInChildren<Graphic>(true);
            // An empty or null name skips this pass. Names compare case-insensitively, and only
            // Image or RawImage graphics can match.
            if (!string.IsNullOrEmpty(forcedName))
            {
                foreach (Graphic g in graphics)
                {
                    if (IsPicture(g) && string.Equals(g.name, forcedName, System.StringComparison.OrdinalIgnoreCase))
                        return g;
                }
            }

            // The stock icon script is the most authoritative marker of all.
            foreach (Graphic g in graphics)
            {
                if (IsPicture(g) && HasComponentNamed(g.gameObject, "VesselIconSprite"))
                    return g;
            }

            // Likely names regardless of component (modders do this even without the stock script).
            foreach (string likely in LikelyNames)
            {
                foreach (Graphic g in graphics)
                {
                    if (IsPicture(g) && string.Equals(g.name, likely, System.StringComparison.OrdinalIgnoreCase))
                        return g;
                }
            }

            // Any image whose name mentions "icon".
            foreach (Graphic g in graphics)
            {
                if (IsPicture(g) && g.name.IndexOf("icon", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return g;
            }

            // Last resort: the only picture graphic in the prefab.
            Graphic only = null;
            // Two or more pictures with no better marker give null instead of an arbitrary choice.
            int pictures = 0;
            foreach (Graphic g in graphics)
            {
                if (!IsPicture(g)) continue;
                only = g;
                pictures++;
            }
            return pictures == 1 ? only : null;
        }

        // Checks by type name rather than by a direct type reference.
        private static bool HasComponentNamed(GameObject go, string typeName)
        {
            Component[] comps = go.GetComponents<Component>();
            foreach (Component c in comps)
            {
                // A component whose script cannot be loaded comes back as null in Unity, so such
                // entries are skipped instead of dereferenced.
                if (c != null && c.GetType().Name == typeName) return true;
            }
            return false;
        }

        /// <summary>
        /// Logs the whole hierarchy with each node's components and picture details. It also lists
        /// the prefab's siblings, so a wrongly chosen root shows up.
        /// </summary>
        public static void DumpTree(GameObject root, string label)
        {
            if (root == null) return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("UI tree for " + label + ":");
            DumpNode(root.transform, 0, sb);

            // Also show the siblings around the prefab root.
            Transform parent = root.transform.parent;
            if (parent != null)
            {
                sb.AppendLine("Parent '" + parent.name + "' has " + parent.childCount + " children; first ones:");
                // Only the first 12 siblings are listed, so a large parent does not flood the log.
                for (int i = 0; i < parent.childCount && i < 12; i++)
                    sb.AppendLine("  * " + parent.GetChild(i).name);
            }
            Log.Info(sb.ToString());
        }

        /// <summary>
        /// Recursive. Each depth level indents two spaces, so the log shows the nesting.
        /// </summary>
        private static void DumpNode(Transform t, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append("- ").Append(t.name);
            if (!t.gameObject.activeSelf) sb.Append(" (inactive)");
            sb.Append(" [");
            foreach (Component c in t.GetComponents<Component>())
            {
                // Every node has a Transform, so listing it would add nothing.
                if (c == null || c is Transform) continue;
                sb.Append(c.GetType().Name).Append(' ');
            }
            sb.Append("]");

            Graphic graphic = t.GetComponent<Graphic>();
            if (graphic != null)
            {
                Image image = graphic as Image;
                RawImage raw = graphic as RawImage;
                if (image != null) sb.Append(" sprite=").Append(image.sprite != null ? image.sprite.name : "null");
                else if (raw != null) sb.Append(" texture=").Append(raw.texture != null ? raw.texture.name : "null");
                sb.Append(" alpha=").Append(graphic.color.a.ToString("0.##"));
                sb.Append(" size=").Append(graphic.rectTransform.rect.size.ToString());
                sb.Append(" enabled=").Append(graphic.enabled);
            }
            sb.AppendLine();

            for (int i = 0; i < t.childCount; i++)
                DumpNode(t.GetChild(i), depth + 1, sb);
        }

        /// <summary>
        /// A flat list of every graphic, inactive ones included, without the hierarchy that
        /// DumpTree shows.
        /// </summary>
        public static void Dump(GameObject root, string label)
        {
            if (root == null) return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("UI dump for " + label + " (root '" + root.name + "'):");
            foreach (Graphic g in root.GetComponentsInChildren<Graphic>(true))
            {
                string kind = "";
                Image img = g as Image;
                RawImage raw = g as RawImage;
                if (img != null) kind = "Image sprite=" + (img.sprite != null ? img.sprite.name : "null");
                else if (raw != null) kind = "RawImage texture=" + (raw.texture != null ? raw.texture.name : "null");
                else kind = g.GetType().Name;
                sb.AppendLine("  - " + g.name + " [" + kind + "]");
            }
            Log.Info(sb.ToString());
        }
    }
}
