// Stand-in for Unity's rendering, lighting, audio, physics and navigation parts (UnityEngine,
// UnityEngine.Rendering, UnityEngine.Rendering.HighDefinition, UnityEngine.AI). They hold their
// data and render, mix and steer nothing; Physics.Linecast tests enabled box colliders, axis-aligned.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 min, max;
    }

    public class Mesh : Object
    {
        List<int>[] _triangles = new List<int>[0];
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Bounds bounds;
        public IndexFormat indexFormat;

        public int subMeshCount
        {
            get => _triangles.Length;
            set => _triangles = Enumerable.Range(0, value).Select(i => i < _triangles.Length ? _triangles[i] : new List<int>()).ToArray();
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// Unity recalculates bounds here by default and logs an error for a submesh index beyond
        /// subMeshCount; this stub leaves bounds unchanged and throws.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) => _triangles[submesh] = new List<int>(triangles);

        // Each vertex gets the normalized sum of the normals of the triangles that use it.
        public void RecalculateNormals()
        {
            var sum = new Vector3[vertices.Length];
            foreach (var tris in _triangles)
                for (int i = 0; i + 2 < tris.Count; i += 3)
                {
                    Vector3 a = vertices[tris[i]], n = Vector3.Cross(vertices[tris[i + 1]] - a, vertices[tris[i + 2]] - a);
                    sum[tris[i]] += n; sum[tris[i + 1]] += n; sum[tris[i + 2]] += n;
                }
            normals = sum.Select(n => n.normalized).ToArray();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            bounds.min = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
            bounds.max = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
        }
    }

    public class Shader : Object
    {
        // The game's render pipeline ships HDRP/Lit; these are the properties of it that are used here.
        static readonly Shader HdrpLit = new Shader
        {
            name = "HDRP/Lit",
            properties = { "_BaseColor", "_Smoothness", "_Metallic", "_EmissiveColor", "_UseEmissiveIntensity", "_EmissiveExposureWeight" },
        };
        internal readonly HashSet<string> properties = new HashSet<string>();

        /// <summary>
        /// Only HDRP/Lit is known, so any other name gives null here, even one that Unity would
        /// find.
        /// </summary>
        public static Shader Find(string name) => name == HdrpLit.name ? HdrpLit : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }

        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
        public void SetColor(string name, Color value) => _values[name] = value;
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) ? (Color)v : default;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Renderer : Behaviour
    {
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float spotAngle = 30f, range = 10f, intensity = 1f;
        public Color color = new Color(1f, 1f, 1f);
        public LightShadows shadows;
    }

    public class Camera : Behaviour { }

    public class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, _data, offsetSamples * channels, System.Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true;
        public float volume = 1f, pitch = 1f, time, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying { get; private set; }
        // What PlayOneShot played, in order, with its volume scale.
        public readonly List<(AudioClip clip, float volumeScale)> oneShots = new List<(AudioClip, float)>();

        /// <summary>
        /// isPlaying never turns false here, whereas in Unity it does once a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => oneShots.Add((clip, volumeScale));
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Behaviour
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
    }

    public static class Physics
    {
        // True when the segment meets an enabled box collider of an active object on the mask's
        // layers; a box is taken axis-aligned, at its world centre and scale.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                Vector3 c = box.transform.TransformPoint(box.center), half = Vector3.Scale(box.size, box.transform.lossyScale) * 0.5f;
                if (SegmentHitsBox(start, end - start, c - half, c + half)) return true;
            }
            return false;
        }

        static bool SegmentHitsBox(Vector3 p, Vector3 d, Vector3 min, Vector3 max)
        {
            // Because enter starts at 0, a segment whose start lies inside a box counts as a hit
            // here, unlike Unity, whose linecast misses a collider that contains its start point.
            float enter = 0f, exit = 1f;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? p.x : axis == 1 ? p.y : p.z, dir = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float lo = axis == 0 ? min.x : axis == 1 ? min.y : min.z, hi = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
                if (Mathf.Abs(dir) < 1E-9f) { if (o < lo || o > hi) return false; continue; }
                float t0 = (lo - o) / dir, t1 = (hi - o) / dir;
                enter = Mathf.Max(enter, Mathf.Min(t0, t1));
                exit = Mathf.Min(exit, Mathf.Max(t0, t1));
                if (enter > exit) return false;
            }
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }

    // The render pipeline's extra light data; it sets the Light beside it.
    public class HDAdditionalLightData : MonoBehaviour
    {
        public bool affectsVolumetric;
        public LightUnit lightUnit;
        Light Light => GetComponent<Light>();

        /// <summary>
        /// innerSpotPercent is ignored here, while HDRP also sets the inner cone from it.
        /// </summary>
        public void SetSpotAngle(float angle, float innerSpotPercent) => Light.spotAngle = angle;
        public void SetIntensity(float intensity, LightUnit unit) { lightUnit = unit; Light.intensity = intensity; }
        public void SetRange(float range) => Light.range = range;
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour { }
}
