// Stand-in for Unity's graphics, asset and physics types (QualitySettings, textures, materials, renderers, camera, particles, colliders, URP volumes): state only, no rendering.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }

    public static class QualitySettings
    {
        // Unity's default six levels; a project may set its own.
        public static string[] names = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        private static int level = names.Length - 1;
        public static ShadowResolution shadowResolution;
        public static float shadowDistance = 150f, terrainTreeDistance = 5000f, lodBias = 1f;
        public static bool enableLODCrossFade;

        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);
        /// <summary>
        /// Only the level index changes here, clamped into range, and applyExpensiveChanges is
        /// ignored. Unity's SetQualityLevel also loads that level's settings, so shadowResolution,
        /// shadowDistance, lodBias and the rest keep their values in this stub.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => level = Mathf.Clamp(index, 0, names.Length - 1);
    }

    public class Texture2D : Object
    {
        public int width, height;

        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        // Takes the size from a PNG or JPEG header; pixels are not kept.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            int Be16(int i) => data[i] << 8 | data[i + 1];
            if (data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
            {
                tex.width = Be16(16) << 16 | Be16(18);
                tex.height = Be16(20) << 16 | Be16(22);
                return true;
            }
            if (data[0] != 0xFF || data[1] != 0xD8) return false;
            for (int i = 2; i + 8 < data.Length && data[i] == 0xFF; i += 2 + Be16(i + 2))
            {
                int m = data[i + 1];
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    tex.height = Be16(i + 5);
                    tex.width = Be16(i + 7);
                    return true;
                }
            }
            return false;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot argument is dropped in this stub, while a Unity sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => live.OfType<Shader>().FirstOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        public Color color = Color.white;

        /// <summary>
        /// The shader argument is dropped in this stub, while Unity's Material takes it as its
        /// shader.
        /// </summary>
        public Material(Shader shader) { }
    }

    public class Mesh : Object { }

    public class AudioClip : Object { }

    // A stand-in bundle file lists its assets' names, one a line; loading them yields the objects of those names,
    // made as loading a bundle does when none is loaded yet.
    public class AssetBundle : Object
    {
        private string[] names;
        private readonly List<Object> loaded = new List<Object>();

        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { names = File.ReadAllLines(path) } : null;

        public T[] LoadAllAssets<T>() where T : Object
        {
            foreach (string name in names.Where(n => !live.OfType<T>().Any(o => !(o is AssetBundle) && o.name == n)))
                ((T)Activator.CreateInstance(typeof(T))).name = name;
            T[] found = live.OfType<T>().Where(o => !(o is AssetBundle) && names.Contains(o.name)).ToArray();
            loaded.AddRange(found);
            return found;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object o in loaded) Destroy(o);
            Destroy(this);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        /// <summary>
        /// Reads and writes the shared material itself, whereas Unity's material getter makes a
        /// copy of it for this renderer on first use.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        // Copied on write: Instantiate copies a component field by field, so a clone must not share the table.
        private Dictionary<int, float> weights = new Dictionary<int, float>();

        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out float w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => weights = new Dictionary<int, float>(weights) { [index] = value };
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public float startWidth = 1f, endWidth = 1f;
        public bool useWorldSpace = true;
        public Color startColor = Color.white, endColor = Color.white;

        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public int pixelWidth = 1920, pixelHeight = 1080;

        // Perspective projection: pixels from the bottom left, z = depth along the view axis.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float f = pixelHeight * 0.5f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            return new Vector3(pixelWidth * 0.5f + p.x / p.z * f, pixelHeight * 0.5f + p.y / p.z * f, p.z);
        }
    }

    public class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public class Font : Object
    {
        public int fontSize;

        public Font(string name) { this.name = name; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
    }

    public class TextAsset : Object
    {
        public string text { get; }

        public TextAsset(string text) { this.text = text; }
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystem : Component
    {
        private MinMaxGradient startColor = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);

        // A handle onto the system, as Unity's: setting through a copy changes the system.
        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;

            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }

        // Cubic Hermite between the neighbouring keys; clamped outside them.
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                Keyframe a = keys[i - 1], b = keys[i];
                if (time > b.time) continue;
                float d = b.time - a.time, t = (time - a.time) / d, t2 = t * t, t3 = t2 * t;
                return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * d * a.outTangent
                    + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * d * b.inTangent;
            }
            return keys[keys.Length - 1].value;
        }
    }

    public struct RaycastHit { }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
    }

    public static class Physics
    {
        // Segment against the enabled, active box colliders on the mask's layers (slab test in each box's space).
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask)
        {
            // hitInfo stays default even on a hit, where Unity fills in the point, normal and
            // collider. A segment that starts inside a box also counts as a hit here, while
            // Unity's casts do not detect colliders they start inside.
            hitInfo = default;
            foreach (BoxCollider box in Object.live.OfType<BoxCollider>())
            {
                if (!box.enabled || !box.gameObject.activeInHierarchy || (layerMask & 1 << box.gameObject.layer) == 0) continue;
                Vector3 s = box.transform.InverseTransformPoint(start) - box.center, d = box.transform.InverseTransformPoint(end) - box.center - s;
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 3 && lo <= hi; i++)
                {
                    float o = i == 0 ? s.x : i == 1 ? s.y : s.z, v = i == 0 ? d.x : i == 1 ? d.y : d.z;
                    float h = 0.5f * (i == 0 ? box.size.x : i == 1 ? box.size.y : box.size.z);
                    if (Math.Abs(v) < 1e-12f) { if (Math.Abs(o) > h) hi = -1f; continue; }
                    float t1 = (-h - o) / v, t2 = (h - o) / v;
                    lo = Math.Max(lo, Math.Min(t1, t2));
                    hi = Math.Min(hi, Math.Max(t1, t2));
                }
                if (lo <= hi) return true;
            }
            return false;
        }
    }
}

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        protected T current;

        public virtual T value { get => current; set => current = value; }
        /// <summary>
        /// Only the value is set in this stub; Unity's Override also sets overrideState to true,
        /// and this stub has no such field.
        /// </summary>
        public void Override(T x) { value = x; }
    }

    public class MinFloatParameter : VolumeParameter<float>
    {
        public float min;

        public MinFloatParameter(float value, float min) { this.min = min; this.value = value; }
        public override float value { get => current; set => current = Math.Max(value, min); }
    }

    public class ClampedFloatParameter : VolumeParameter<float>
    {
        public float min, max;

        public ClampedFloatParameter(float value, float min, float max) { this.min = min; this.max = max; this.value = value; }
        public override float value { get => current; set => current = Mathf.Clamp(value, min, max); }
    }

    public class VolumeComponent : ScriptableObject { }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public class Volume : Behaviour
    {
        public VolumeProfile profile;
    }
}

namespace UnityEngine.Rendering.Universal
{
    // Default values are URP's.
    public class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f), intensity = new MinFloatParameter(0f, 0f);
    }

    public class ColorAdjustments : VolumeComponent
    {
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public class FilmGrain : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f), response = new ClampedFloatParameter(0.8f, 0f, 1f);
    }

    public class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }
}
