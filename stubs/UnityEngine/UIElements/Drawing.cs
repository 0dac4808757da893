// Part of the stand-in for the Unity engine: UI Toolkit custom drawing (generateVisualContent); it only holds what is drawn, nothing is rendered.
namespace UnityEngine.UIElements
{
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Bevel, Round }
    public enum FillRule { NonZero, OddEven }
    public enum ArcDirection { Clockwise, CounterClockwise }

    public struct Vertex
    {
        public const float nearZ = -1f;
        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
    }

    public sealed class MeshWriteData
    {
        readonly Vertex[] _vertices;
        readonly ushort[] _indices;
        int _nextVertex, _nextIndex;

        internal MeshWriteData(int vertexCount, int indexCount)
        {
            _vertices = new Vertex[vertexCount];
            _indices = new ushort[indexCount];
        }

        public int vertexCount => _vertices.Length;
        public int indexCount => _indices.Length;
        public void SetNextVertex(Vertex vertex) => _vertices[_nextVertex++] = vertex;
        public void SetNextIndex(ushort index) => _indices[_nextIndex++] = index;
    }

    /// <summary>A vector pen: the paths it is given are not rasterised.</summary>
    public sealed class Painter2D
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 point) { }
        public void LineTo(Vector2 point) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
    }

    public sealed class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element) { visualElement = element; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
        /// <summary>
        /// The texture argument is ignored in this stub, unlike Unity, which binds the allocated
        /// mesh to that texture.
        /// </summary>
        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null) => new MeshWriteData(vertexCount, indexCount);
        /// <summary>
        /// This has an empty body in this stub, so no text reaches the mesh, unlike Unity, which
        /// adds the text to the element's generated geometry.
        /// </summary>
        public void DrawText(string text, Vector2 pos, float fontSize, Color color) { }
    }
}
