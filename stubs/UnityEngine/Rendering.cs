// Stand-in for Unity's meshes, renderers, colliders, physics raycasts and cameras. Meshes hold
// their vertices and triangles; renderers and materials only hold values (nothing is drawn);
// colliders report world bounds, which Physics.RaycastAll tests rays against. The camera is a
// pinhole camera whose WorldToScreenPoint and ScreenPointToRay agree.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private Vector3[] normalArray = new Vector3[0];
        private Vector2[] uvArray = new Vector2[0];
        private int[] triangleArray = new int[0];
        public Bounds bounds { get; set; }
        public bool isReadable { get; internal set; } = true;

        public Vector3[] vertices { get { return (Vector3[])vertexArray.Clone(); } set { vertexArray = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])normalArray.Clone(); } set { normalArray = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])uvArray.Clone(); } set { uvArray = (Vector2[])value.Clone(); } }
        public int[] triangles { get { return (int[])triangleArray.Clone(); } set { triangleArray = (int[])value.Clone(); RecalculateBounds(); } }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = new Bounds(); return; }
            Bounds b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (Vector3 v in vertexArray) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Each vertex gets the normalised sum of the face normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            Vector3[] sum = new Vector3[vertexArray.Length];
            for (int i = 0; i + 2 < triangleArray.Length; i += 3)
            {
                int a = triangleArray[i], b = triangleArray[i + 1], c = triangleArray[i + 2];
                Vector3 n = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
                sum[a] += n; sum[b] += n; sum[c] += n;
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normalArray = sum;
        }


        internal Mesh Copy()
        {
            Mesh m = new Mesh();
            m.name = name;
            m.vertexArray = (Vector3[])vertexArray.Clone();
            m.normalArray = (Vector3[])normalArray.Clone();
            m.uvArray = (Vector2[])uvArray.Clone();
            m.triangleArray = (int[])triangleArray.Clone();
            m.bounds = bounds;
            return m;
        }

        /// <summary>A box of the given size centred on the origin: 24 vertices, 12 triangles.</summary>
        internal static Mesh Box(Vector3 size)
        {
            Vector3 h = size * 0.5f;
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 n in axes)
            {
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 w = Vector3.Cross(n, u);
                int start = v.Count;
                foreach (Vector2 c in new[] { new Vector2(-1, -1), new Vector2(-1, 1), new Vector2(1, 1), new Vector2(1, -1) })
                    v.Add(Vector3.Scale(n + u * c.x + w * c.y, h));
                t.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            Mesh mesh = new Mesh();
            mesh.vertexArray = v.ToArray();
            mesh.triangleArray = t.ToArray();
            mesh.RecalculateBounds();
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && !instanced) { sharedMesh = sharedMesh.Copy(); instanced = true; }
                return sharedMesh;
            }
            set { sharedMesh = value; instanced = true; }
        }
        [NonSerialized] private bool instanced;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Unlike Unity, whose Shader.Find returns null for a shader name it does not know, this
        /// stub always returns a new Shader carrying whatever name it is given.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public enum TextureFormat { Alpha8 = 1, ARGB32 = 5, RGB24 = 3, RGBA32 = 4 }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public static Texture2D whiteTexture { get { return white ?? (white = new Texture2D(4, 4) { name = "UnityWhite" }); } }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; color = source.color; name = source.name; renderQueue = source.renderQueue; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        /// <summary>
        /// Unlike Unity, where reading material copies the shared material for this renderer alone,
        /// this getter hands back sharedMaterial itself, so changing its colour also changes every
        /// renderer that shares it.
        /// </summary>
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        /// <summary>
        /// Only one material is kept: the getter gives at most one element and the setter stores
        /// just the first. Unity keeps one material per submesh.
        /// </summary>
        public Material[] sharedMaterials
        {
            get { return sharedMaterial != null ? new[] { sharedMaterial } : new Material[0]; }
            set { sharedMaterial = value != null && value.Length > 0 ? value[0] : null; }
        }
        public Material[] materials { get { return sharedMaterials; } set { sharedMaterials = value; } }

        /// <summary>World bounds of the mesh beside it, or of the transform's position.</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null) return Physics.WorldBounds(transform, filter.sharedMesh.bounds);
                return new Bounds(transform.position, Vector3.zero);
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }
    /// <summary>
    /// Renderer.bounds looks only for a MeshFilter, so for this renderer it falls back to a
    /// zero-size box at the transform's position. Unity computes these bounds from the skinned
    /// mesh.
    /// </summary>
    public sealed class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }
    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true;
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public int positionCount { get { return points.Length; } set { Array.Resize(ref points, value); } }
        public void SetPosition(int index, Vector3 position) { points[index] = position; }
        public Vector3 GetPosition(int index) { return points[index]; }
    }

    public class PhysicMaterial : Object { }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicMaterial sharedMaterial;
        public float contactOffset = 0.01f;
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            float d;
            hit = new RaycastHit();
            // The ray is tested against the collider's axis-aligned world bounds, not its true
            // shape, and hit.normal is left unset. Unity tests the exact box, sphere, capsule or
            // mesh and fills in the normal.
            if (!enabled || !bounds.IntersectRay(ray, out d) || d > maxDistance) return false;
            hit.point = ray.GetPoint(d); hit.distance = d; hit.collider = this;
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
        public override Bounds bounds { get { return Physics.WorldBounds(transform, new Bounds(center, size)); } }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public override Bounds bounds { get { return Physics.WorldBounds(transform, new Bounds(center, Vector3.one * radius * 2f)); } }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        public override Bounds bounds
        {
            get
            {
                Vector3 size = Vector3.one * radius * 2f;
                size[direction] = Mathf.Max(height, radius * 2f);
                return Physics.WorldBounds(transform, new Bounds(center, size));
            }
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        public override Bounds bounds
        {
            get { return sharedMesh != null ? Physics.WorldBounds(transform, sharedMesh.bounds) : base.bounds; }
        }
    }

    public static class Physics
    {
        /// <summary>The axis-aligned world box around a local box's eight corners.</summary>
        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            Bounds result = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return result;
        }

        /// <summary>
        /// The default mask of -1 lets every layer through. In Unity the default is
        /// Physics.DefaultRaycastLayers, which leaves out the Ignore Raycast layer.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = -1)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                RaycastHit hit;
                if (c.Raycast(ray, out hit, maxDistance)) hits.Add(hit);
            }
            return hits.ToArray();
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = -1)
        {
            hitInfo = new RaycastHit();
            bool found = false;
            foreach (RaycastHit hit in RaycastAll(ray, maxDistance, layerMask))
                if (!found || hit.distance < hitInfo.distance) { hitInfo = hit; found = true; }
            return found;
        }
    }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> cameras = new List<Camera>();
        public float fieldOfView = 60f;
        public int cullingMask = -1;
        public float farClipPlane = 1000f;

        public Camera() { cameras.Add(this); }

        public static Camera main
        {
            get
            {
                foreach (Camera c in cameras) if (c != null && c.tag == "MainCamera" && c.isActiveAndEnabled) return c;
                return null;
            }
        }

        public static Camera[] allCameras { get { return cameras.FindAll(c => c != null && c.isActiveAndEnabled).ToArray(); } }
        public Rect pixelRect { get { return new Rect(0f, 0f, Screen.width, Screen.height); } }

        private float Focal { get { return Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); } }

        /// <summary>x, y in pixels from the bottom left; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float z = local.z;
            if (Mathf.Abs(z) < 1e-6f) z = 1e-6f;
            return new Vector3(Screen.width * 0.5f + local.x * Focal / z, Screen.height * 0.5f + local.y * Focal / z, local.z);
        }

        /// <summary>The screen point with x and y as fractions of the screen.</summary>
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            Vector3 s = WorldToScreenPoint(world);
            return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z);
        }


        public Ray ScreenPointToRay(Vector3 screen)
        {
            Vector3 dir = new Vector3((screen.x - Screen.width * 0.5f) / Focal, (screen.y - Screen.height * 0.5f) / Focal, 1f);
            // The ray starts at the camera's own position and its direction has z = 1 before
            // rotation. Unity starts a perspective camera's ray on the near clipping plane.
            return new Ray(transform.position, transform.rotation * dir);
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        }
    }
}
