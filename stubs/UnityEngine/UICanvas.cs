// Stand-in for Unity's uGUI: Canvas, CanvasGroup, CanvasRenderer, CanvasScaler, GraphicRaycaster and the canvas update.
// Nothing is drawn. A root screen-space canvas covers the screen: its world coordinates are screen pixels and its
// scale is the scale factor.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Enabling a canvas adds it to a shared list and, the first time, hooks CanvasUpdate.Run into
    /// the player's before-frame event; the canvas update and the event system's raycast both walk
    /// that list. Each update rebuilds layout, then scroll rects, then sends size-change messages,
    /// and last rebuilds the graphics in the shared dirty set, which it empties first. A root
    /// screen-space canvas gets its size and scale from the screen and its scaler when SyncRoot is
    /// called with its rect.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        internal static readonly List<Canvas> s_Enabled = new List<Canvas>();
        float m_ScaleFactor = 1;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100;

        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }
        internal Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) root = c; }
                return root;
            }
        }

        // A root canvas with an enabled CanvasScaler takes its scale from the scaler; nested canvases use the root's.
        public float scaleFactor
        {
            get
            {
                var root = rootCanvas;
                if (root != this) return root.scaleFactor;
                var scaler = GetComponent<CanvasScaler>();
                if (scaler != null && scaler.enabled && renderMode != RenderMode.WorldSpace) return scaler.ComputeScale();
                return m_ScaleFactor;
            }
            set { m_ScaleFactor = value; }
        }

        internal override void CallEnable()
        {
            base.CallEnable();
            if (transform is RectTransform rt) rt.m_Canvas = this;
            if (!s_Enabled.Contains(this)) s_Enabled.Add(this);
            CanvasUpdate.Hook();
        }
        internal override void CallDisable()
        {
            base.CallDisable();
            s_Enabled.Remove(this);
        }

        internal void SyncRoot(RectTransform rt)
        {
            if (m_Destroyed || renderMode == RenderMode.WorldSpace || !isRootCanvas) return;
            float s = scaleFactor, w = Screen.width, h = Screen.height;
            rt.m_AnchorMin = rt.m_AnchorMax = Vector2.zero;
            rt.m_Pivot = new Vector2(.5f, .5f);
            rt.m_SizeDelta = new Vector2(w / s, h / s);
            rt.m_AnchoredPosition = new Vector2(w * .5f, h * .5f);
            var scale = new Vector3(s, s, s);
            if (rt.localScale != scale) rt.localScale = scale;
        }

        public static void ForceUpdateCanvases() { CanvasUpdate.Run(); }
    }

    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) { return blocksRaycasts; }
    }

    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;
        public void SetColor(Color color) { m_Color = color; }
        public Color GetColor() { return m_Color; }
        public void SetAlpha(float alpha) { m_Color.a = alpha; }
        public float GetAlpha() { return m_Color.a; }
    }

    // Not Unity API: what Unity's canvas update does before rendering. It runs at the start of every frame and on
    // Canvas.ForceUpdateCanvases: layout, the scroll rects' post-layout step, OnRectTransformDimensionsChange for
    // behaviours whose rect size changed, and the meshes of dirty graphics.
    internal static class CanvasUpdate
    {
        static bool s_Hooked, s_Running;
        internal static readonly HashSet<Graphic> s_DirtyGraphics = new HashSet<Graphic>();
        static readonly Dictionary<Type, bool> s_DimensionListeners = new Dictionary<Type, bool>();
        static readonly Dictionary<MonoBehaviour, Vector2> s_Sizes = new Dictionary<MonoBehaviour, Vector2>();
        static readonly VertexHelper s_Mesh = new VertexHelper();

        internal static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            StandInPlayer.BeforeFrame += Run;
        }

        internal static void Run()
        {
            if (s_Running) return;
            s_Running = true;
            try
            {
                LayoutRebuilder.Rebuild(null);
                foreach (var s in ScrollRect.s_Active.ToArray()) if (s != null && s.IsActive()) s.Rebuild();
                SendDimensionChanges();
                RebuildGraphics();
            }
            finally { s_Running = false; }
        }

        static void SendDimensionChanges()
        {
            foreach (var key in new List<MonoBehaviour>(s_Sizes.Keys)) if (key.m_Destroyed) s_Sizes.Remove(key);
            foreach (var canvas in Canvas.s_Enabled.ToArray()) if (canvas != null && canvas.isRootCanvas) Walk(canvas.transform);
        }
        static void Walk(Transform t)
        {
            if (!t.gameObject.activeSelf) return;
            var components = t.gameObject.ComponentList;
            if (t is RectTransform rt)
                for (int i = 0; i < components.Count; i++)
                {
                    if (!(components[i] is MonoBehaviour mb) || !ListensToDimensions(mb.GetType()) || !mb.enabled || !mb.m_EnableCalled) continue;
                    Vector2 size = rt.rect.size;
                    s_Sizes.TryGetValue(mb, out Vector2 last);
                    if (last == size) continue;
                    s_Sizes[mb] = size;
                    mb.Send("OnRectTransformDimensionsChange");
                }
            var children = t.ChildList;
            for (int i = 0; i < children.Count; i++) Walk(children[i]);
        }
        static bool ListensToDimensions(Type type)
        {
            if (!s_DimensionListeners.TryGetValue(type, out bool listens))
                s_DimensionListeners[type] = listens = MonoBehaviour.FindMessage(type, "OnRectTransformDimensionsChange") != null;
            return listens;
        }

        static void RebuildGraphics()
        {
            if (s_DirtyGraphics.Count == 0) return;
            var dirty = new List<Graphic>(s_DirtyGraphics);
            s_DirtyGraphics.Clear();
            foreach (var g in dirty)
            {
                if (g == null || !g.IsActive()) continue;
                try { g.Rebuild(s_Mesh); }
                catch (Exception e) { Debug.LogException(e, g); }
            }
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1;

        internal float ComputeScale()
        {
            // ConstantPhysicalSize returns scaleFactor here, the same as ConstantPixelSize; in
            // Unity that mode's scale comes from Screen.dpi and the scaler's physical-unit
            // settings.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(w, h);
                case ScreenMatchMode.Shrink: return Mathf.Max(w, h);
                default: return Mathf.Pow(2, Mathf.Lerp(Mathf.Log(w, 2), Mathf.Log(h, 2), matchWidthOrHeight));
            }
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        // Screen-space canvases keep world coordinates in screen pixels, so raycasts need no camera.
        public override Camera eventCamera { get { return null; } }
    }
}
