// Stand-in for the engine (UnityEngine): shaders, materials, textures, meshes, renderers, cameras, lights and animation.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32, ARGB32, RGB24 }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum CameraClearFlags { Skybox, SolidColor, Depth, Nothing }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public static class RenderSettings { public static bool fog; }

    public class Shader : Object
    {
        // One table for the whole process, so a name always maps to the same id and back.
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly List<string> Names = new List<string> { null };
        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (Ids)
            {
                if (Ids.TryGetValue(name, out int id)) return id;
                Names.Add(name);
                return Ids[name] = Names.Count - 1;
            }
        }
        internal static string NameOf(int id) { lock (Ids) return id > 0 && id < Names.Count ? Names[id] : "#" + id; }
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        // Values keyed by property id; the order list keeps printing in the order properties were set.
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly List<int> order = new List<int>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (int id in source.order) Set(id, source.values[id]);
        }

        void Set(int id, object value) { if (!values.ContainsKey(id)) order.Add(id); values[id] = value; }
        T Get<T>(int id) => values.TryGetValue(id, out object v) && v is T t ? t : default;

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => values.ContainsKey(id);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => Get<Color>(id);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => Set(id, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => Get<Texture>(id);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => Set(id, value);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>Stand-in only: the names of the properties this material has, for printing.</summary>
        public IEnumerable<string> PropertyNames => order.Select(Shader.NameOf).ToList();
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly List<int> order = new List<int>();
        public bool isEmpty => colors.Count == 0;
        public void Clear() { colors.Clear(); order.Clear(); }
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) { if (!colors.ContainsKey(id)) order.Add(id); colors[id] = value; }
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : default;

        /// <summary>Stand-in only: the colours set on this block, by property name, for printing.</summary>
        public IEnumerable<KeyValuePair<string, Color>> Colors => order.Select(id => new KeyValuePair<string, Color>(Shader.NameOf(id), colors[id])).ToList();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            if (other != null) foreach (int id in other.order) SetColor(id, other.colors[id]);
        }
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); b.CopyFrom(this); return b; }
    }

    public class Texture : Object
    {
        public virtual int width => 0;
        public virtual int height => 0;
        /// <summary>The pixels the GPU would sample, row 0 at the bottom; null when there are none.</summary>
        internal virtual Color32[] GpuPixels => null;
    }

    public class Texture2D : Texture
    {
        int w, h;
        // The engine keeps a CPU copy (read and written by Get/SetPixels32, ReadPixels) and uploads it on
        // Apply; the stand-in keeps both so a forgotten Apply shows, and a non-readable texture still draws.
        Color32[] cpu, gpu;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Reinitialize(width, height);
        }

        public override int width => w;
        public override int height => h;
        internal override Color32[] GpuPixels => gpu;

        public bool Reinitialize(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"Texture size {width}x{height} is not positive");
            w = width; h = height;
            cpu = new Color32[w * h];
            gpu = new Color32[w * h];
            return true;
        }

        void CheckReadable() { if (cpu == null) throw new InvalidOperationException($"Texture '{name}' is not readable"); }

        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])cpu.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != cpu.Length)
                throw new ArgumentException($"SetPixels32 on '{name}' needs {cpu.Length} pixels, got {colors?.Length ?? 0}");
            Array.Copy(colors, cpu, cpu.Length);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            Array.Copy(cpu, gpu, cpu.Length);
            // Dropping the CPU copy is what makes the texture non-readable from here on.
            if (makeNoLongerReadable) cpu = null;
        }

        /// <summary>Copies a pixel rectangle of RenderTexture.active into the CPU copy (row 0 at the bottom).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            RenderTexture from = RenderTexture.active;
            // With no active render texture the engine reads the screen, which the stand-in does not have.
            if (!from) throw new InvalidOperationException("ReadPixels needs RenderTexture.active: the stand-in has no screen to read");
            Color32[] pixels = from.Pixels();
            int sx0 = Mathf.RoundToInt(source.x), sy0 = Mathf.RoundToInt(source.y);
            int sw = Mathf.RoundToInt(source.width), sh = Mathf.RoundToInt(source.height);
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    int sx = sx0 + x, sy = sy0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height || dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    cpu[dy * w + dx] = pixels[sy * from.width + sx];
                }
        }

        /// <summary>The uploaded colour at (x, y), clamped to the edges; reads the GPU side so it works when non-readable.</summary>
        public Color GetPixel(int x, int y) => gpu[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];

        // Filled directly (no CPU round trip) by LoadImage, which also uploads.
        internal void Load(int width, int height, Color32[] pixels, bool readable)
        {
            Reinitialize(width, height);
            Array.Copy(pixels, gpu, gpu.Length);
            if (readable) Array.Copy(pixels, cpu, cpu.Length); else cpu = null;
        }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                white.Apply(false, false);
                return white;
            }
        }
    }

    public class RenderTexture : Texture
    {
        readonly int w, h;
        Color32[] pixels;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"RenderTexture size {width}x{height} is not positive");
            w = width; h = height;
        }

        public override int width => w;
        public override int height => h;
        internal override Color32[] GpuPixels => pixels;

        public static RenderTexture active { get; set; }

        public bool Create() { if (pixels == null) pixels = new Color32[w * h]; return true; }
        public bool IsCreated() => pixels != null;
        public void Release() { pixels = null; }
        // Drawing into or reading from a texture that is not created creates it first, as the engine does.
        internal Color32[] Pixels() { Create(); return pixels; }

        public static RenderTexture GetTemporary(int width, int height)
        {
            var rt = new RenderTexture(width, height, 0, RenderTextureFormat.Default) { name = "TempBuffer " + width + "x" + height };
            rt.Create();
            return rt;
        }
        // No pool: a released temporary is gone, so any later use of it shows up as a destroyed object.
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (!temp) return;
            temp.Release();
            Destroy(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>Draws source over the whole of dest, sampling the nearest source pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (!source) throw new ArgumentNullException(nameof(source), "Blit needs a live source texture");
            if (!dest) throw new ArgumentNullException(nameof(dest), "Blit to the screen is not supported by the stand-in");
            Color32[] from = source is RenderTexture rt ? rt.Pixels() : source.GpuPixels, to = dest.Pixels();
            int sw = source.width, sh = source.height, dw = dest.width, dh = dest.height;
            for (int y = 0; y < dh; y++)
            {
                int sy = Math.Min(sh - 1, (int)((y + 0.5f) * sh / dh));
                for (int x = 0; x < dw; x++)
                {
                    int sx = Math.Min(sw - 1, (int)((x + 0.5f) * sw / dw));
                    to[y * dw + x] = from == null || sw == 0 || sh == 0 ? default : from[sy * sw + sx];
                }
            }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (or other image StbImageSharp reads) into tex, resizing it; false on bad data.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (!tex || data == null || data.Length == 0) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image?.Data == null || image.Width <= 0 || image.Height <= 0) return false;
            int w = image.Width, h = image.Height;
            var pixels = new Color32[w * h];
            // The file's first row is the top of the picture; the engine's row 0 is the bottom.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = ((h - 1 - y) * w + x) * 4;
                    pixels[y * w + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            tex.Load(w, h, pixels, !markNonReadable);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // Not packed into an atlas, so the sprite's place in its texture is its own rect.
        public Rect textureRect => rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0f || rect.y < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException($"Sprite rect {rect} lies outside texture '{texture.name}' ({texture.width}x{texture.height})");
            return new Sprite { texture = texture, rect = rect, name = texture.name };
        }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        public Bounds bounds { get; set; }
        /// <summary>Setting the vertices recalculates the bounds around them; get returns a copy.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                verts = (Vector3[])(value ?? new Vector3[0]).Clone();
                if (verts.Length == 0) { bounds = default; return; }
                var b = new Bounds(verts[0], Vector3.zero);
                foreach (Vector3 v in verts) b.Encapsulate(v);
                bounds = b;
            }
        }
        internal void CopyFrom(Mesh source) { vertices = source.verts; bounds = source.bounds; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        Material[] shared = new Material[0];
        // The instances this renderer made; not copied by Instantiate, so a copy instances again for itself.
        [NonSerialized] HashSet<Material> instances;
        // Replaced whole on each SetPropertyBlock, never edited in place, so an Instantiate copy that shares it is safe.
        MaterialPropertyBlock[] blocks = new MaterialPropertyBlock[0];

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = (Material[])(value ?? new Material[0]).Clone();
        }
        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set => SetFirst(value);
        }
        /// <summary>Each shared material is replaced by this renderer's own copy the first time; later gets return those copies.</summary>
        public Material[] materials
        {
            get
            {
                if (instances == null) instances = new HashSet<Material>();
                for (int i = 0; i < shared.Length; i++)
                {
                    Material m = shared[i];
                    if (!m || instances.Contains(m)) continue;
                    var copy = new Material(m) { name = m.name + " (Instance)" };
                    instances.Add(copy);
                    shared[i] = copy;
                }
                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }
        public Material material
        {
            get { Material[] all = materials; return all.Length > 0 ? all[0] : null; }
            set => SetFirst(value);
        }
        void SetFirst(Material value)
        {
            if (shared.Length == 0) shared = new Material[1];
            shared[0] = value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            properties.CopyFrom(materialIndex >= 0 && materialIndex < blocks.Length ? blocks[materialIndex] : null);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (materialIndex < 0) throw new ArgumentOutOfRangeException(nameof(materialIndex));
            var next = new MaterialPropertyBlock[Math.Max(blocks.Length, materialIndex + 1)];
            Array.Copy(blocks, next, blocks.Length);
            next[materialIndex] = properties == null || properties.isEmpty ? null : properties.Copy();
            blocks = next;
        }
        /// <summary>Stand-in only: a copy of the property block stored for a material index, or null, for printing.</summary>
        public MaterialPropertyBlock PropertyBlock(int materialIndex) =>
            materialIndex >= 0 && materialIndex < blocks.Length ? blocks[materialIndex]?.Copy() : null;

        /// <summary>The mesh whose local bounds this renderer draws.</summary>
        internal virtual Mesh DrawnMesh => null;

        /// <summary>World-space box around the eight corners of the mesh's local bounds.</summary>
        public virtual Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh;
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Matrix4x4 toWorld = transform.localToWorldMatrix;
                Bounds world = default;
                bool first = true;
                for (int x = -1; x <= 1; x += 2)
                    for (int y = -1; y <= 1; y += 2)
                        for (int z = -1; z <= 1; z += 2)
                        {
                            Vector3 p = toWorld.MultiplyPoint(local.center + Vector3.Scale(local.extents, new Vector3(x, y, z)));
                            if (first) { world = new Bounds(p, Vector3.zero); first = false; } else world.Encapsulate(p);
                        }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh { get { var f = GetComponent<MeshFilter>(); return f ? f.sharedMesh : null; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override Mesh DrawnMesh => sharedMesh;
        /// <summary>Copies the current pose into mesh; the stand-in has no bones, so that is the shared mesh itself.</summary>
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (sharedMesh) mesh.CopyFrom(sharedMesh); else mesh.vertices = null;
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>Stand-in only: one renderer the camera would have drawn, as it was at render time.</summary>
        public sealed class DrawnRenderer
        {
            public string path;
            public Material[] materials;
            public MaterialPropertyBlock[] blocks;
        }

        public bool orthographic;
        public float orthographicSize = 5f;
        public float nearClipPlane = 0.3f, farClipPlane = 1000f;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool useOcclusionCulling = true;
        public RenderTexture targetTexture;
        float? aspectSet;
        /// <summary>Width over height: the value set, else the target texture's, else 1.</summary>
        public float aspect
        {
            get => aspectSet ?? (targetTexture ? (float)targetTexture.width / targetTexture.height : 1f);
            set => aspectSet = value;
        }

        /// <summary>Stand-in only: what this camera's last Render would have drawn.</summary>
        [NonSerialized] public List<DrawnRenderer> drawn = new List<DrawnRenderer>();
        /// <summary>Stand-in only: what the last Render of any camera would have drawn, kept after the camera is gone.</summary>
        public static List<DrawnRenderer> lastDrawn = new List<DrawnRenderer>();
        public static string lastCameraName;

        /// <summary>
        /// Draws nothing but records each live, enabled renderer on a layer in cullingMask, with copies of its
        /// materials and property blocks as they are now; a solid-colour camera clears its target to the background.
        /// </summary>
        public void Render()
        {
            if (clearFlags == CameraClearFlags.SolidColor && targetTexture && targetTexture.IsCreated())
            {
                Color32 clear = backgroundColor;
                Color32[] pixels = targetTexture.Pixels();
                for (int i = 0; i < pixels.Length; i++) pixels[i] = clear;
            }
            drawn = new List<DrawnRenderer>();
            foreach (Renderer r in FindObjectsOfType<Renderer>())
            {
                if (!r.enabled || (cullingMask & (1 << r.gameObject.layer)) == 0) continue;
                Material[] mats = r.sharedMaterials.Select(m => m ? new Material(m) : null).ToArray();
                drawn.Add(new DrawnRenderer
                {
                    path = Path(r.transform),
                    materials = mats,
                    blocks = Enumerable.Range(0, mats.Length).Select(r.PropertyBlock).ToArray(),
                });
            }
            lastDrawn = drawn;
            lastCameraName = name;
        }

        static string Path(Transform t) => t.parent ? Path(t.parent) + "/" + t.name : t.name;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public float spotAngle = 30f;
        public LightShadows shadows = LightShadows.None;
        public int cullingMask = -1;
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
    }

    public class RuntimeAnimatorController : Object
    {
        AnimationClip[] clips = new AnimationClip[0];
        public AnimationClip[] animationClips { get => (AnimationClip[])clips.Clone(); set => clips = (AnimationClip[])(value ?? new AnimationClip[0]).Clone(); }
    }

    public class AnimationClip : Object
    {
        /// <summary>Poses go from the clip's curves; the stand-in's clips hold none, so nothing changes.</summary>
        public void SampleAnimation(GameObject go, float time) { }
    }
}
