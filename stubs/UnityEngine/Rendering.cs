// Stand-in for the Unity engine (UnityEngine.dll): cameras, lights, renderers, meshes, materials,
// textures, render textures, sprites, GL and the rendering enums. Camera.Render is a plain
// software renderer: each renderer is painted as the flat screen rectangle of its bounds.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox, Flat }

    public enum ShadowCastingMode { Off, On }

    public enum BlendMode { SrcAlpha, OneMinusSrcAlpha }

    public enum CullMode { Off }

    public enum CompareFunction { Always }
}

namespace Unity.Collections
{
    // A copy of native memory; only what the callers read.
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] items;

        internal NativeArray(T[] items) { this.items = items; }

        public void CopyTo(T[] array)
        {
            if (array == null || array.Length != items.Length)
                throw new ArgumentException("NativeArray.CopyTo needs an array of the same length");
            Array.Copy(items, array, items.Length);
        }
    }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;
    using Unity.Collections;

    public enum CameraClearFlags { Skybox, SolidColor }

    public enum LightType { Point, Directional }

    public enum LightShadows { None }

    public enum TextureFormat { ARGB32, RGBA32 }

    public enum RenderTextureFormat { ARGB32 }

    public enum RenderTextureReadWrite { Default }

    public sealed class Camera : Behaviour
    {
        public bool orthographic;
        public float orthographicSize = 5f;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public int cullingMask = -1;
        public Color backgroundColor = Color.black;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public RenderTexture targetTexture;
        public bool allowHDR = true;
        public bool allowMSAA = true;
        public bool useOcclusionCulling = true;

        // Follows the pixel size until set.
        private float aspectSet;

        public float aspect
        {
            get { return aspectSet > 0f ? aspectSet : (float)pixelWidth / pixelHeight; }
            set { aspectSet = value; }
        }

        public int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        public int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

        // Pixels from the bottom-left corner; z is the distance along the view direction.
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            return ViewToPixels(ToView(world), pixelWidth, pixelHeight);
        }

        // The point in the camera's frame: x right, y up, z along the view direction.
        private Vector3 ToView(Vector3 world)
        {
            return Quaternion.Inverse(transform.rotation) * (world - transform.position);
        }

        private Vector3 ViewToPixels(Vector3 v, int w, int h)
        {
            float halfH = orthographic ? orthographicSize : v.z * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfW = halfH * aspect;
            return new Vector3((v.x / halfW + 1f) * 0.5f * w, (v.y / halfH + 1f) * 0.5f * h, v.z);
        }

        // Clears the target texture, then paints every visible renderer far to near as the screen
        // rectangle of its bounds in its material colour. Without a target there is no screen
        // buffer to paint, so nothing happens.
        public void Render()
        {
            RenderTexture rt = targetTexture;
            if (rt == null) return;
            int w = rt.width, h = rt.height;
            if (clearFlags == CameraClearFlags.Skybox || clearFlags == CameraClearFlags.SolidColor)
            {
                Color32 bg = backgroundColor;
                for (int i = 0; i < rt.pixels.Length; i++) rt.pixels[i] = bg;
            }

            List<KeyValuePair<float, Renderer>> draw = new List<KeyValuePair<float, Renderer>>();
            Vector3[] corners = new Vector3[8];
            foreach (GameObject go in GameObject.Live)
            {
                if (!go.activeInHierarchy || (cullingMask & (1 << go.layer)) == 0) continue;
                foreach (Renderer r in go.GetComponents<Renderer>())
                {
                    if (!r.enabled || r.sharedMaterial == null) continue;
                    draw.Add(new KeyValuePair<float, Renderer>(ToView(r.bounds.center).z, r));
                }
            }
            // Far first, so nearer renderers paint over them.
            draw.Sort((a, b) => b.Key.CompareTo(a.Key));

            foreach (KeyValuePair<float, Renderer> item in draw)
            {
                item.Value.WorldCorners(corners);
                float minZ = float.MaxValue, maxZ = float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    corners[i] = ToView(corners[i]);
                    minZ = Mathf.Min(minZ, corners[i].z);
                    maxZ = Mathf.Max(maxZ, corners[i].z);
                }
                if (maxZ < nearClipPlane || minZ > farClipPlane) continue;

                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 v = corners[i];
                    // A corner in front of the near plane is taken at the near plane.
                    if (v.z < nearClipPlane) v.z = nearClipPlane;
                    Vector3 p = ViewToPixels(v, w, h);
                    x0 = Mathf.Min(x0, p.x); x1 = Mathf.Max(x1, p.x);
                    y0 = Mathf.Min(y0, p.y); y1 = Mathf.Max(y1, p.y);
                }
                Color c = item.Value.sharedMaterial.color;
                c.a = 1f;
                Fill(rt, x0, y0, x1, y1, c);
            }
        }

        // Paints the pixels whose centres lie inside [x0, x1) x [y0, y1).
        private static void Fill(RenderTexture rt, float x0, float y0, float x1, float y1, Color32 c)
        {
            if (float.IsNaN(x0) || float.IsNaN(y0) || float.IsNaN(x1) || float.IsNaN(y1)) return;
            int w = rt.width, h = rt.height;
            int px0 = (int)Math.Ceiling(Mathf.Clamp(x0, -1f, w + 1f) - 0.5f);
            int px1 = (int)Math.Ceiling(Mathf.Clamp(x1, -1f, w + 1f) - 0.5f);
            int py0 = (int)Math.Ceiling(Mathf.Clamp(y0, -1f, h + 1f) - 0.5f);
            int py1 = (int)Math.Ceiling(Mathf.Clamp(y1, -1f, h + 1f) - 0.5f);
            px0 = Math.Max(px0, 0); py0 = Math.Max(py0, 0);
            px1 = Math.Min(px1, w); py1 = Math.Min(py1, h);
            for (int y = py0; y < py1; y++)
                for (int x = px0; x < px1; x++)
                    rt.pixels[y * w + x] = c;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f;
        public Color color = Color.white;
        public LightShadows shadows = LightShadows.None;
        public int cullingMask = -1;
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        public Material sharedMaterial
        {
            get { return materials.Length > 0 ? materials[0] : null; }
            set
            {
                if (materials.Length == 0) materials = new Material[1];
                materials[0] = value;
            }
        }

        // World-space box around the mesh bounds as placed by the transform.
        public Bounds bounds
        {
            get
            {
                Vector3[] c = new Vector3[8];
                WorldCorners(c);
                Bounds b = new Bounds(c[0], Vector3.zero);
                for (int i = 1; i < 8; i++) b.Encapsulate(c[i]);
                return b;
            }
        }

        internal virtual Mesh RenderedMesh { get { return null; } }

        // The eight corners of the mesh's local bounds through the transform; without a mesh,
        // all at the object's position.
        internal void WorldCorners(Vector3[] corners)
        {
            Mesh mesh = RenderedMesh;
            if (mesh == null)
            {
                for (int i = 0; i < 8; i++) corners[i] = transform.position;
                return;
            }
            Vector3 c = mesh.bounds.center, e = mesh.bounds.extents;
            Matrix4x4 l2w = transform.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                corners[i] = l2w.MultiplyPoint3x4(new Vector3(
                    c.x + ((i & 1) == 0 ? -e.x : e.x),
                    c.y + ((i & 2) == 0 ? -e.y : e.y),
                    c.z + ((i & 4) == 0 ? -e.z : e.z)));
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh RenderedMesh
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                return mf != null ? mf.sharedMesh : null;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;

        // Drawn unskinned, in the pose of the mesh itself.
        internal override Mesh RenderedMesh { get { return sharedMesh; } }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();

        // Every name resolves; the stand-in has no shader code to miss.
        public static Shader Find(string name)
        {
            Shader s;
            if (!Found.TryGetValue(name, out s) || s == null)
            {
                s = new Shader();
                s.name = name;
                Found[name] = s;
            }
            return s;
        }
    }

    public class Material : Object
    {
        public Color color = Color.white;

        public Material(Shader shader)
        {
            name = shader != null ? shader.name : "";
        }

        // Nothing reads the value back in the stand-in.
        public void SetInt(string name, int value) { }

        // Nothing to bind in the stand-in; the pass always exists.
        public bool SetPass(int pass) { return pass == 0; }
    }

    public class Texture : Object
    {
        internal Color32[] pixels;

        public int width { get; protected set; }
        public int height { get; protected set; }

        internal Texture(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }
    }

    // Pixels are held bottom row first, as the engine stores them.
    public sealed class Texture2D : Texture
    {
        private readonly TextureFormat format;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height)
        {
            this.format = format;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("SetPixels32 needs width * height colours");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }

        // The stand-in reads and writes the same pixels the GPU would see, so there is nothing
        // to upload.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Copies a block of RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null)
            {
                Debug.LogError("ReadPixels: no active render texture");
                return;
            }
            int sx = (int)source.x, sy = (int)source.y;
            int sw = (int)source.width, sh = (int)source.height;
            for (int y = 0; y < sh; y++)
            {
                int fy = sy + y, ty = destY + y;
                if (fy < 0 || fy >= src.height || ty < 0 || ty >= height) continue;
                for (int x = 0; x < sw; x++)
                {
                    int fx = sx + x, tx = destX + x;
                    if (fx < 0 || fx >= src.width || tx < 0 || tx >= width) continue;
                    pixels[ty * width + tx] = src.pixels[fy * src.width + fx];
                }
            }
        }

        // The pixel bytes in the texture's format (RGBA32: r, g, b, a; ARGB32: a, r, g, b),
        // read as T.
        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            byte[] raw = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                if (format == TextureFormat.ARGB32)
                {
                    raw[i * 4] = c.a; raw[i * 4 + 1] = c.r; raw[i * 4 + 2] = c.g; raw[i * 4 + 3] = c.b;
                }
                else
                {
                    raw[i * 4] = c.r; raw[i * 4 + 1] = c.g; raw[i * 4 + 2] = c.b; raw[i * 4 + 3] = c.a;
                }
            }
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(raw).ToArray());
        }
    }

    public sealed class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new List<RenderTexture>();

        public static RenderTexture active;

        public int depth { get; private set; }
        public RenderTextureFormat format { get; private set; }
        public int antiAliasing { get; private set; }

        private RenderTexture(int w, int h, int depth, RenderTextureFormat format, int antiAliasing) : base(w, h)
        {
            this.depth = depth;
            this.format = format;
            this.antiAliasing = antiAliasing;
        }

        // A released texture of the same description is handed out again, old pixels and all.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer,
            RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            for (int i = 0; i < Pool.Count; i++)
            {
                RenderTexture rt = Pool[i];
                if (rt.width == width && rt.height == height && rt.depth == depthBuffer
                    && rt.format == format && rt.antiAliasing == antiAliasing)
                {
                    Pool.RemoveAt(i);
                    return rt;
                }
            }
            RenderTexture made = new RenderTexture(width, height, depthBuffer, format, antiAliasing);
            made.name = "TempBuffer";
            return made;
        }

        public static void ReleaseTemporary(RenderTexture rt)
        {
            if (rt != null && !Pool.Contains(rt)) Pool.Add(rt);
        }
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static Color ambientLight = new Color(0.2f, 0.2f, 0.2f);
        public static AmbientMode ambientMode = AmbientMode.Skybox;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            Sprite s = new Sprite();
            s.texture = texture;
            s.name = texture != null ? texture.name : "";
            return s;
        }
    }

    // Immediate-mode drawing. The stand-in draws nothing; it counts what was drawn so the host
    // can see it.
    public static class GL
    {
        public const int TRIANGLE_STRIP = 5;
        public const int QUADS = 7;

        public struct Counts
        {
            public int Strips;
            public int Quads;
            public int Vertices;
        }

        private static Counts counts;
        private static int mode = -1;
        private static int groupVertices;
        private static int matrixDepth;

        public static void Begin(int m)
        {
            mode = m;
            groupVertices = 0;
        }

        public static void End()
        {
            if (mode == TRIANGLE_STRIP) counts.Strips++;
            else if (mode == QUADS) counts.Quads += groupVertices / 4;
            counts.Vertices += groupVertices;
            mode = -1;
            groupVertices = 0;
        }

        public static void Vertex3(float x, float y, float z)
        {
            if (mode >= 0) groupVertices++;
        }

        public static void Color(Color c) { }

        public static void PushMatrix() { matrixDepth++; }

        public static void PopMatrix()
        {
            if (matrixDepth == 0) throw new InvalidOperationException("GL.PopMatrix without PushMatrix");
            matrixDepth--;
        }

        public static void LoadPixelMatrix() { }

        // Stand-in only: the counts since the last read, then zero.
        public static Counts Read()
        {
            Counts c = counts;
            counts = new Counts();
            return c;
        }
    }
}
