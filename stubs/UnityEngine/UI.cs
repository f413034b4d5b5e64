// Stand-in for the engine's UI layout parts and TextMesh Pro's text.
namespace UnityEngine.UI
{
    public class VerticalLayoutGroup : Behaviour
    {
        public float spacing { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>The last layout marked for rebuild.</summary>
        public static RectTransform marked { get; private set; }
        public static void MarkLayoutForRebuild(RectTransform rect) => marked = rect;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
    }
}
