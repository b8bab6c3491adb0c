// Stand-in for TextMeshPro: a world-space text component that holds what it would draw.
namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514 }

    public class TextMeshPro : UnityEngine.MonoBehaviour
    {
        public TextAlignmentOptions alignment;
        public float fontSize;
        public UnityEngine.Color color;
        public string text;
    }
}
