// Stand-in for the Unity engine (data): camera, materials, meshes, renderers, particles; data only, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Camera : Behaviour
    {
        float? aspectValue;
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        // Follows the target (or the screen) until set.
        public float aspect
        {
            get => aspectValue ?? (targetTexture ? targetTexture.width / (float)targetTexture.height : Screen.width / (float)Screen.height);
            set => aspectValue = value;
        }

        // Camera space: the transform's position and rotation, looking down +z.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfH = orthographic ? orthographicSize : p.z * MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            return new Vector3(0.5f + p.x / (halfH * aspect) / 2f, 0.5f + p.y / halfH / 2f, p.z);
        }
    }

    public sealed partial class Shader : Object
    {
        /// <summary>
        /// This stub returns a new Shader named after any string it is given, whereas Unity's
        /// Shader.Find returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public Material(Shader shader) { name = shader ? shader.name : ""; }
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
    }

    public partial class Mesh : Object
    {
        Vector3[] positions = Array.Empty<Vector3>();
        public Vector3[] vertices { get => (Vector3[])positions.Clone(); set => positions = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        /// <summary>
        /// Unlike vertices, triangles and colors32 here hand back and keep the caller's own array,
        /// and triangles accepts any indices. In Unity both getters return a copy, and assigning
        /// triangles that point past the vertex count is rejected with an error.
        /// </summary>
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Color32[] colors32 { get; set; } = Array.Empty<Color32>();
        public int vertexCount => positions.Length;
        public Bounds bounds
        {
            get
            {
                if (positions.Length == 0) return default;
                var b = new Bounds(positions[0], Vector3.zero);
                foreach (var p in positions) b.Encapsulate(p);
                return b;
            }
        }
        public void Clear() { positions = Array.Empty<Vector3>(); triangles = Array.Empty<int>(); colors32 = Array.Empty<Color32>(); }
    }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class ParticleSystem : Component
    {
        public partial struct Particle
        {
            public Vector3 position, velocity;
            public uint randomSeed;
        }
        // Nothing is emitted here: no particle is ever alive.
        readonly Particle[] particles = Array.Empty<Particle>();
        bool playing; float startedAt, stoppedTime;
        public bool isPlaying => playing;
        public float time => playing ? Time.unscaledTime - startedAt : stoppedTime;
        public int particleCount => particles.Length;
        public int GetParticles(Particle[] buffer) { var n = Math.Min(buffer.Length, particles.Length); Array.Copy(particles, buffer, n); return n; }
        public void Play() { if (!playing) startedAt = Time.unscaledTime; playing = true; }
        public void Stop() { stoppedTime = time; playing = false; }
    }

    public partial struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }
}
