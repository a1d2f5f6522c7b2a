// Stand-in for Unity's uGUI: RectTransform (anchors, pivot, offsets and the computed rect) and RectTransformUtility.
// Screen-space canvases keep world coordinates equal to screen pixels, so a null camera maps world to screen directly.
namespace UnityEngine
{
    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }

        internal Vector2 m_AnchorMin = new Vector2(.5f, .5f), m_AnchorMax = new Vector2(.5f, .5f), m_Pivot = new Vector2(.5f, .5f);
        internal Vector2 m_AnchoredPosition, m_SizeDelta = new Vector2(100, 100);
        // The Canvas on this object, if any: a root screen-space canvas sizes this transform to the screen.
        internal Canvas m_Canvas;

        void Sync() { if ((object)m_Canvas != null) m_Canvas.SyncRoot(this); }

        public Vector2 anchorMin { get { Sync(); return m_AnchorMin; } set { m_AnchorMin = value; } }
        public Vector2 anchorMax { get { Sync(); return m_AnchorMax; } set { m_AnchorMax = value; } }
        public Vector2 pivot { get { Sync(); return m_Pivot; } set { m_Pivot = value; } }
        public Vector2 anchoredPosition { get { Sync(); return m_AnchoredPosition; } set { m_AnchoredPosition = value; } }
        public Vector2 sizeDelta { get { Sync(); return m_SizeDelta; } set { m_SizeDelta = value; } }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
            }
        }

        Rect ParentRect()
        {
            var p = parent as RectTransform;
            return p != null ? p.rect : default(Rect);
        }
        internal Vector2 ParentSize() { return ParentRect().size; }

        public Rect rect
        {
            get
            {
                Sync();
                Vector2 ps = ParentSize();
                float w = ps.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x, h = ps.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y;
                return new Rect(-m_Pivot.x * w, -m_Pivot.y * h, w, h);
            }
        }

        // The pivot's place in the parent's rect: the anchor reference point plus anchoredPosition.
        Vector2 AnchorReference()
        {
            Rect r = ParentRect();
            return new Vector2(r.x + r.width * Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x),
                r.y + r.height * Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
        }
        public override Vector3 localPosition
        {
            get
            {
                Sync();
                Vector2 p = AnchorReference() + m_AnchoredPosition;
                return new Vector3(p.x, p.y, base.localPosition.z);
            }
            set
            {
                m_AnchoredPosition = (Vector2)value - AnchorReference();
                base.localPosition = new Vector3(0, 0, value.z);
            }
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 d = sizeDelta;
            d[i] = size - ParentSize()[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = d;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1 : 0;
            m_AnchorMin[axis] = anchor;
            m_AnchorMax[axis] = anchor;
            m_SizeDelta[axis] = size;
            m_AnchoredPosition[axis] = end ? -inset - size * (1 - m_Pivot[axis]) : inset + size * m_Pivot[axis];
        }
    }

    public sealed class RectTransformUtility
    {
        RectTransformUtility() { }

        static Vector3 ScreenToWorld(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (cam == null) return new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            float depth = rect.position.z - cam.transform.position.z;
            return cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, depth));
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Unity intersects the camera's ray with the rect's plane and returns false when it
            // misses. Here the point is put at the rect's world z, or at that depth from the
            // camera, and the result is always true. So for a rect turned out of the screen plane,
            // or a camera not facing along z, the local point differs from Unity's.
            localPoint = rect.InverseTransformPoint(ScreenToWorld(rect, screenPoint, cam));
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) { return RectangleContainsScreenPoint(rect, screenPoint, null); }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local);
            return rect.rect.Contains(local);
        }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            return cam.WorldToScreenPoint(worldPoint);
        }

        public static Bounds CalculateRelativeRectTransformBounds(Transform trans) { return CalculateRelativeRectTransformBounds(trans, trans); }
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            RectTransform[] rects = child.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            return RelativeBounds(root, rects);
        }
        // The bounds of the rects' world corners in root's local space.
        internal static Bounds RelativeBounds(Transform root, RectTransform[] rects)
        {
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            var corners = new Vector3[4];
            foreach (var r in rects)
            {
                r.GetWorldCorners(corners);
                for (int j = 0; j < 4; j++)
                {
                    Vector3 v = root.InverseTransformPoint(corners[j]);
                    min = Vector3.Min(v, min);
                    max = Vector3.Max(v, max);
                }
            }
            var b = new Bounds(min, Vector3.zero);
            b.Encapsulate(max);
            return b;
        }
    }
}
