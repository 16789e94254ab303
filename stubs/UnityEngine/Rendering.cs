// Stand-in for the Unity engine's rendering objects (UnityEngine.Mesh, MeshFilter, Renderer,
// MeshRenderer, Camera, LineRenderer, TextMesh, Material, Shader, Font, Resources and
// UnityEngine.Rendering's enums). Nothing is drawn: each object holds the data it is given, so a
// host or test can read what would be shown.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A component type that AddComponent adds first when it is missing.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    /// <summary>Vertices and their bounds; the bounds follow the vertices when they are set.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];

        /// <summary>A mesh imported without read/write access gives no vertices to scripts.</summary>
        public bool isReadable { get; set; } = true;

        public Bounds bounds { get; private set; }

        public Vector3[] vertices
        {
            get
            {
                if (!isReadable)
                {
                    Debug.LogError("Not allowed to access vertices on mesh '" + name + "' (isReadable is false)");
                    return new Vector3[0];
                }
                return (Vector3[])m_Vertices.Clone();
            }
            set
            {
                m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                RecalculateBounds();
            }
        }

        void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; }

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    /// <summary>A view into the scene; here its transform is the eye's pose.</summary>
    public sealed class Camera : Behaviour { }

    /// <summary>A strip of points drawn as a line, in world space or the object's own.</summary>
    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool useWorldSpace { get; set; } = true;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float widthMultiplier { get; set; } = 1f;

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public Vector3 GetPosition(int index) => m_Positions[index];

        /// <summary>Sets the first positionCount points from the array.</summary>
        public void SetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(positions, m_Positions, n);
        }
    }

    /// <summary>Text in the scene; drawn by the MeshRenderer the engine adds beside it.</summary>
    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "Hello World";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public Color color { get; set; } = Color.white;
    }

    /// <summary>A shader by name; only the engine's built-in shaders are found.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_BuiltIn = new Dictionary<string, Shader>();

        static readonly string[] BuiltInNames =
        {
            "Unlit/Color", "Sprites/Default", "GUI/Text Shader", "Hidden/Internal-Colored"
        };

        Shader(string name) { this.name = name; }

        /// <summary>The shader of that name, or null when there is none.</summary>
        public static Shader Find(string name)
        {
            if (Array.IndexOf(BuiltInNames, name) < 0) return null;
            if (!s_BuiltIn.TryGetValue(name, out Shader s)) s_BuiltIn[name] = s = new Shader(name);
            return s;
        }
    }

    /// <summary>A shader with the values set on it.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, int> m_Ints = new Dictionary<string, int>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }

        public void SetInt(string name, int value) => m_Ints[name] = value;
    }

    /// <summary>A font and the material its glyphs are drawn with.</summary>
    public sealed class Font : Object
    {
        internal Font(string name)
        {
            this.name = name;
            material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
        }

        public Material material { get; set; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_BuiltIn = new Dictionary<string, Object>();

        /// <summary>One shared instance per built-in resource; the engine ships the Arial font.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!s_BuiltIn.TryGetValue(path, out Object o))
            {
                if (typeof(T) == typeof(Font) && path == "Arial.ttf") o = new Font("Arial");
                else throw new ArgumentException("The resource " + path + " could not be loaded from the resource file!");
                s_BuiltIn[path] = o;
            }
            return (T)o;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10
    }
}
