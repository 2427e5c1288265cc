/*
 * Stand-in for the Unity engine: a plain object model with only the members that the plugin, the
 * game stand-in and the example use. It draws nothing; it keeps hierarchies, components, meshes,
 * materials and texture sizes so the plugin's code runs as it would in the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }
}

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Only a null reference is false here; in Unity a destroyed object also tests false.
        /// </summary>
        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null); }

        /// <summary>Copies a GameObject with its children and components, or a Mesh with its data.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // Copies are shallow: a copied component's fields still point at the originals, where
            // Unity's Instantiate redirects references inside the copied hierarchy to the copies.
            var copy = (T)original.Copy();
            copy.name = original.name + "(Clone)";
            if (copy is GameObject root)
                foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                    MonoBehaviour.Wake(behaviour);
            return copy;
        }

        protected internal virtual Object Copy() { return (Object)MemberwiseClone(); }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        /// <summary>
        /// A settable field so the example can name an object's scene; in Unity GameObject.scene is
        /// read-only.
        /// </summary>
        public SceneManagement.Scene scene;
        public Transform transform { get { return (Transform)components[0]; } }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        /// <summary>Adds the component and runs its Awake, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var component = Attach((Component)Activator.CreateInstance(type));
            if (component is MonoBehaviour behaviour)
                MonoBehaviour.Wake(behaviour);
            return component;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        protected internal override Object Copy()
        {
            var copy = new GameObject(name) { scene = scene };
            foreach (var component in components.Skip(1))
                copy.Attach((Component)component.Copy());
            foreach (var child in transform.children)
                ((GameObject)child.gameObject.Copy()).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal static void Wake(MonoBehaviour behaviour)
        {
            var awake = behaviour.GetType().GetMethod("Awake",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // An exception in Awake reaches the caller of AddComponent or Instantiate here; Unity
            // logs it and returns the object.
            try { awake?.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = (Material[])value.Clone(); }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0], normalArray = new Vector3[0];
        private Vector4[] tangentArray = new Vector4[0];
        private BoneWeight[] weightArray = new BoneWeight[0];
        private Matrix4x4[] bindposeArray = new Matrix4x4[0];
        private List<int[]> subMeshes = new List<int[]>();
        public bool isReadable = true;
        public Bounds bounds;
        public int vertexCount { get { return vertexArray.Length; } }
        public int subMeshCount { get { return subMeshes.Count; } }
        public Vector3[] vertices { get { return (Vector3[])vertexArray.Clone(); } set { vertexArray = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])normalArray.Clone(); } set { normalArray = (Vector3[])value.Clone(); } }
        public Vector4[] tangents { get { return (Vector4[])tangentArray.Clone(); } set { tangentArray = (Vector4[])value.Clone(); } }
        public BoneWeight[] boneWeights { get { return (BoneWeight[])weightArray.Clone(); } set { weightArray = (BoneWeight[])value.Clone(); } }
        public Matrix4x4[] bindposes { get { return (Matrix4x4[])bindposeArray.Clone(); } set { bindposeArray = (Matrix4x4[])value.Clone(); } }
        public uint GetIndexCount(int submesh) { return (uint)subMeshes[submesh].Length; }
        public int[] GetTriangles(int submesh) { return (int[])subMeshes[submesh].Clone(); }

        /// <summary>
        /// calculateBounds is ignored, so bounds keep whatever was set; Unity recomputes them when
        /// it is true.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            while (subMeshes.Count <= submesh) subMeshes.Add(new int[0]);
            subMeshes[submesh] = triangles.ToArray();
        }

        protected internal override Object Copy()
        {
            var copy = (Mesh)base.Copy();
            copy.subMeshes = new List<int[]>(subMeshes);
            return copy;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids.Add(name, id = Ids.Count + 1);
                return id;
            }
        }

        /// <summary>
        /// Never null: any name gives a new shader, where Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    /// <summary>The shader's properties are the ones the material was given a value for.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, Texture> textures;
        private readonly Dictionary<int, float> floats;
        private readonly HashSet<string> keywords;
        public Shader shader { get; }

        public Material(Shader shader)
        {
            this.shader = shader;
            textures = new Dictionary<int, Texture>();
            floats = new Dictionary<int, float>();
            keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            textures = new Dictionary<int, Texture>(source.textures);
            floats = new Dictionary<int, float>(source.floats);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(int id) { return textures.ContainsKey(id) || floats.ContainsKey(id); }
        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        public Texture GetTexture(int id) { return textures.TryGetValue(id, out var t) ? t : null; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public void SetTexture(int id, Texture texture) { textures[id] = texture; }
        public void SetTexture(string name, Texture texture) { SetTexture(Shader.PropertyToID(name), texture); }
        /// <summary>
        /// Throws KeyNotFoundException for a float never set; Unity returns a value without
        /// throwing.
        /// </summary>
        public float GetFloat(string name) { return floats[Shader.PropertyToID(name)]; }
        public void SetFloat(string name, float value) { floats[Shader.PropertyToID(name)] = value; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public int anisoLevel { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Texture
    {
        /// <summary>
        /// format, mipChain and linear are ignored and only the size is kept, while Unity builds
        /// the texture with them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Takes the size from a PNG header; false when the data is no PNG.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data.Length < 24 || !data.Take(8).SequenceEqual(signature))
                return false;
            // Width and height are the big-endian words of the PNG IHDR chunk; no pixels are
            // decoded, markNonReadable is ignored, and JPG data, which Unity also loads, gives
            // false.
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture.name };
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }

        public void Normalize()
        {
            float length = (float)Math.Sqrt(sqrMagnitude);
            if (length > 1e-5f) { x /= length; y /= length; z /= length; }
            else x = y = z = 0f;
        }

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float square = planeNormal.sqrMagnitude;
            if (square < 1e-12f) return vector;
            float d = (vector.x * planeNormal.x + vector.y * planeNormal.y + vector.z * planeNormal.z) / square;
            return new Vector3(vector.x - planeNormal.x * d, vector.y - planeNormal.y * d, vector.z - planeNormal.z * d);
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float InverseLerp(float a, float b, float value)
        {
            return a == b ? 0f : Math.Clamp((value - a) / (b - a), 0f, 1f);
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    /// <summary>
    /// Holds no values, unlike Unity's matrix of sixteen floats, so bindposes here keep only their
    /// count.
    /// </summary>
    public struct Matrix4x4 { }
}
