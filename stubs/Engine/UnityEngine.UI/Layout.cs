// Stand-in of the Unity UI package: the layout components (LayoutGroup and its kinds,
// LayoutElement) hold their settings; LayoutRebuilder's rebuild lines up a horizontal or vertical
// group's children (no other layout pass runs).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();

        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }

        public bool childForceExpandWidth { get; set; } = true;

        public bool childForceExpandHeight { get; set; } = true;

        public bool childControlWidth { get; set; } = true;

        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint
        {
            Flexible = 0,
            FixedColumnCount = 1,
            FixedRowCount = 2
        }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);

        public Vector2 spacing { get; set; } = Vector2.zero;

        public Constraint constraint { get; set; } = Constraint.Flexible;

        public int constraintCount { get; set; } = 2;
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public float preferredWidth { get; set; } = -1f;

        public float preferredHeight { get; set; } = -1f;
    }

    public static class LayoutRebuilder
    {
        /// <summary>A horizontal or vertical group lines its active children up from its start edge: the padding, then each child's size and the spacing.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            HorizontalOrVerticalLayoutGroup group = layoutRoot != null ? layoutRoot.GetComponent<HorizontalOrVerticalLayoutGroup>() : null;
            if (group == null)
            {
                return;
            }
            bool horizontal = group is HorizontalLayoutGroup;
            Rect area = layoutRoot.rect;
            float at = horizontal ? area.xMin + group.padding.left : area.yMax - group.padding.top;
            for (int i = 0; i < layoutRoot.childCount; i++)
            {
                if (!(layoutRoot.GetChild(i) is RectTransform child) || !child.gameObject.activeSelf)
                {
                    continue;
                }
                // Children keep their own sizes and their positions on the other axis. Unlike
                // Unity, childAlignment and the control and force-expand flags have no effect, and
                // nested groups are not rebuilt.
                Rect size = child.rect;
                Vector2 position = child.anchoredPosition;
                if (horizontal)
                {
                    position.x = at + size.width * child.pivot.x;
                    at += size.width + group.spacing;
                }
                else
                {
                    position.y = at - size.height * (1f - child.pivot.y);
                    at -= size.height + group.spacing;
                }
                child.anchoredPosition = position;
            }
        }

        /// <summary>
        /// Empty here: Unity queues the rectangle for its next layout pass, but nothing is marked
        /// or rebuilt.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }
    }
}
