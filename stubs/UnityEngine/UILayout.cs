// Stand-in for Unity's uGUI auto layout: RectOffset, VerticalLayoutGroup, ContentSizeFitter, AspectRatioFitter and
// LayoutRebuilder. Layout runs in the canvas update and in ForceRebuildLayoutImmediate: first every controller's
// widths, then heights, parents before children; sizes are read from the children's min/preferred/flexible values.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
    }
}

namespace UnityEngine.UI
{
    // The layout values of an object: from its enabled layout elements, the highest priority winning and the
    // largest value among equals; negative values are unset.
    internal static class LayoutUtility
    {
        static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
        {
            if (rect == null) return 0;
            float value = defaultValue;
            int maxPriority = int.MinValue;
            foreach (var c in rect.GetComponents<Component>())
            {
                if (!(c is ILayoutElement element) || c is Behaviour b && !b.isActiveAndEnabled) continue;
                int priority = element.layoutPriority;
                if (priority < maxPriority) continue;
                float prop = property(element);
                if (prop < 0) continue;
                if (priority > maxPriority) { value = prop; maxPriority = priority; }
                else if (prop > value) value = prop;
            }
            return value;
        }
        internal static float GetMinSize(RectTransform rect, int axis)
        {
            return axis == 0 ? GetLayoutProperty(rect, e => e.minWidth, 0) : GetLayoutProperty(rect, e => e.minHeight, 0);
        }
        internal static float GetPreferredSize(RectTransform rect, int axis)
        {
            return axis == 0 ? Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0), GetLayoutProperty(rect, e => e.preferredWidth, 0))
                : Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0), GetLayoutProperty(rect, e => e.preferredHeight, 0));
        }
        internal static float GetFlexibleSize(RectTransform rect, int axis)
        {
            return axis == 0 ? GetLayoutProperty(rect, e => e.flexibleWidth, 0) : GetLayoutProperty(rect, e => e.flexibleHeight, 0);
        }
    }

    public class LayoutRebuilder
    {
        internal static readonly List<UIBehaviour> s_Controllers = new List<UIBehaviour>();

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { Rebuild(layoutRoot); }

        // Lays out the enabled controllers under root (all of them when root is null).
        internal static void Rebuild(RectTransform root)
        {
            var controllers = new List<(int depth, int order, UIBehaviour c)>();
            foreach (var c in s_Controllers)
            {
                if (c == null || !c.isActiveAndEnabled || root != null && !c.transform.IsChildOf(root)) continue;
                int depth = 0;
                for (var t = c.transform.parent; t != null; t = t.parent) depth++;
                controllers.Add((depth, c is LayoutGroup ? 1 : 0, c));
            }
            controllers.Sort((a, b) => a.depth != b.depth ? a.depth.CompareTo(b.depth) : a.order.CompareTo(b.order));
            for (int axis = 0; axis < 2; axis++)
                foreach (var (_, _, c) in controllers)
                {
                    if (c is ContentSizeFitter fitter) fitter.SetLayout(axis);
                    else if (c is AspectRatioFitter aspect) { if (axis == 0) aspect.SetLayout(); }
                    else if (c is LayoutGroup group) group.SetChildrenAlongAxis(axis);
                }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        protected RectTransform rectTransform { get { return transform as RectTransform; } }

        protected override void OnEnable()
        {
            base.OnEnable();
            LayoutRebuilder.s_Controllers.Add(this);
            CanvasUpdate.Hook();
        }
        protected override void OnDisable()
        {
            LayoutRebuilder.s_Controllers.Remove(this);
            base.OnDisable();
        }

        // The active children that are laid out.
        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                // Unity also leaves out any child whose ILayoutIgnorer component, such as a
                // LayoutElement, has ignoreLayout set. This stub lays out every active
                // RectTransform child, so such a child is still sized and placed by the group.
                foreach (var child in transform.ChildList) if (child is RectTransform rt && child.gameObject.activeInHierarchy) list.Add(rt);
                return list;
            }
        }

        internal abstract void CalcAlongAxis(int axis, out float min, out float preferred, out float flexible);
        internal abstract void SetChildrenAlongAxis(int axis);

        float Total(int axis, int which)
        {
            CalcAlongAxis(axis, out float min, out float preferred, out float flexible);
            return which == 0 ? min : which == 1 ? preferred : flexible;
        }
        /// <summary>
        /// CalcAlongAxis computes these totals afresh on each read. Unity returns the totals cached
        /// by the group's last CalculateLayoutInputHorizontal or CalculateLayoutInputVertical call,
        /// so a read there between rebuilds can give an older value.
        /// </summary>
        public virtual float minWidth { get { return Total(0, 0); } }
        public virtual float preferredWidth { get { return Total(0, 1); } }
        public virtual float flexibleWidth { get { return Total(0, 2); } }
        public virtual float minHeight { get { return Total(1, 0); } }
        public virtual float preferredHeight { get { return Total(1, 1); } }
        public virtual float flexibleHeight { get { return Total(1, 2); } }
        public virtual int layoutPriority { get { return 0; } }

        protected float GetAlignmentOnAxis(int axis)
        {
            return axis == 0 ? (int)childAlignment % 3 * .5f : (int)childAlignment / 3 * .5f;
        }
        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float requiredSpace = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            float surplus = rectTransform.rect.size[axis] - requiredSpace;
            return (axis == 0 ? padding.left : padding.top) + surplus * GetAlignmentOnAxis(axis);
        }
        // Places a child from the parent's left (x) or top (y) edge, anchoring it to that edge.
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect == null) return;
            rect.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size);
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        internal abstract bool isVertical { get; }

        void GetChildSizes(RectTransform child, int axis, bool controlSize, bool forceExpand, out float min, out float preferred, out float flexible)
        {
            if (!controlSize) { min = child.sizeDelta[axis]; preferred = min; flexible = 0; }
            else
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            if (forceExpand) flexible = Mathf.Max(flexible, 1);
        }

        // Along the group's direction the children's sizes add up with spacing; across it the largest counts.
        internal override void CalcAlongAxis(int axis, out float totalMin, out float totalPreferred, out float totalFlexible)
        {
            float combinedPadding = axis == 0 ? padding.horizontal : padding.vertical;
            bool controlSize = axis == 0 ? childControlWidth : childControlHeight;
            bool forceExpand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            totalMin = combinedPadding; totalPreferred = combinedPadding; totalFlexible = 0;
            bool alongOtherAxis = isVertical ^ (axis == 1);
            var children = rectChildren;
            foreach (var child in children)
            {
                GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                if (alongOtherAxis)
                {
                    totalMin = Mathf.Max(min + combinedPadding, totalMin);
                    totalPreferred = Mathf.Max(preferred + combinedPadding, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + spacing;
                    totalPreferred += preferred + spacing;
                    totalFlexible += flexible;
                }
            }
            if (!alongOtherAxis && children.Count > 0) { totalMin -= spacing; totalPreferred -= spacing; }
            totalPreferred = Mathf.Max(totalMin, totalPreferred);
        }

        internal override void SetChildrenAlongAxis(int axis)
        {
            float size = rectTransform.rect.size[axis];
            bool controlSize = axis == 0 ? childControlWidth : childControlHeight;
            bool forceExpand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float alignmentOnAxis = GetAlignmentOnAxis(axis);
            bool alongOtherAxis = isVertical ^ (axis == 1);
            var children = rectChildren;
            if (alongOtherAxis)
            {
                float innerSize = size - (axis == 0 ? padding.horizontal : padding.vertical);
                foreach (var child in children)
                {
                    GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                    float requiredSpace = Mathf.Clamp(innerSize, min, flexible > 0 ? size : preferred);
                    float startOffset = GetStartOffset(axis, requiredSpace);
                    if (controlSize) SetChildAlongAxis(child, axis, startOffset, requiredSpace);
                    else SetChildAlongAxis(child, axis, startOffset + (requiredSpace - child.sizeDelta[axis]) * alignmentOnAxis, child.sizeDelta[axis]);
                }
                return;
            }
            CalcAlongAxis(axis, out float totalMin, out float totalPreferred, out float totalFlexible);
            float pos = axis == 0 ? padding.left : padding.top;
            float itemFlexibleMultiplier = 0, surplus = size - totalPreferred;
            if (surplus > 0)
            {
                if (totalFlexible == 0) pos = GetStartOffset(axis, totalPreferred - (axis == 0 ? padding.horizontal : padding.vertical));
                else if (totalFlexible > 0) itemFlexibleMultiplier = surplus / totalFlexible;
            }
            float minMaxLerp = totalMin != totalPreferred ? Mathf.Clamp01((size - totalMin) / (totalPreferred - totalMin)) : 0;
            foreach (var child in children)
            {
                GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                float childSize = Mathf.Lerp(min, preferred, minMaxLerp) + flexible * itemFlexibleMultiplier;
                if (controlSize) SetChildAlongAxis(child, axis, pos, childSize);
                else SetChildAlongAxis(child, axis, pos + (childSize - child.sizeDelta[axis]) * alignmentOnAxis, child.sizeDelta[axis]);
                pos += childSize + spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool isVertical { get { return true; } }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        protected override void OnEnable()
        {
            base.OnEnable();
            LayoutRebuilder.s_Controllers.Add(this);
            CanvasUpdate.Hook();
        }
        protected override void OnDisable()
        {
            LayoutRebuilder.s_Controllers.Remove(this);
            base.OnDisable();
        }

        // Sizes the object on an axis to its own min or preferred size.
        internal void SetLayout(int axis)
        {
            FitMode fit = axis == 0 ? horizontalFit : verticalFit;
            if (fit == FitMode.Unconstrained) return;
            var rt = (RectTransform)transform;
            float size = fit == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis);
            rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        AspectMode m_AspectMode;
        float m_AspectRatio = 1;

        public AspectMode aspectMode { get { return m_AspectMode; } set { m_AspectMode = value; if (isActiveAndEnabled) SetLayout(); } }
        public float aspectRatio { get { return m_AspectRatio; } set { m_AspectRatio = value; if (isActiveAndEnabled) SetLayout(); } }

        protected override void OnEnable()
        {
            base.OnEnable();
            LayoutRebuilder.s_Controllers.Add(this);
            CanvasUpdate.Hook();
            SetLayout();
        }
        protected override void OnDisable()
        {
            LayoutRebuilder.s_Controllers.Remove(this);
            base.OnDisable();
        }

        // Fit and envelope stretch over the parent and keep the ratio, fitting inside or covering it.
        internal void SetLayout()
        {
            var rt = (RectTransform)transform;
            switch (m_AspectMode)
            {
                case AspectMode.HeightControlsWidth: rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.height * m_AspectRatio); break;
                case AspectMode.WidthControlsHeight: rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt.rect.width / m_AspectRatio); break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    if (!(rt.parent is RectTransform)) break;
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.anchoredPosition = Vector2.zero;
                    Vector2 sizeDelta = Vector2.zero, parentSize = rt.ParentSize();
                    if ((parentSize.y * m_AspectRatio < parentSize.x) ^ (m_AspectMode == AspectMode.FitInParent))
                        sizeDelta.y = parentSize.x / m_AspectRatio - parentSize.y;
                    else
                        sizeDelta.x = parentSize.y * m_AspectRatio - parentSize.x;
                    rt.sizeDelta = sizeDelta;
                    break;
            }
        }
    }
}
