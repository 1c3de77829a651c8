// Stand-in for Unity's TextMesh (UnityEngine): 3D text that keeps its values and draws nothing.
namespace UnityEngine
{
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "Hello World";
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public FontStyle fontStyle { get; set; }
    }
}
