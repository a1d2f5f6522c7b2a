using System;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    /// <summary>
    /// Builds uGUI objects in code: canvases, rects, images, texts, buttons, bars and sliders,
    /// plus the shared palette. Texts use Art.Body.
    /// </summary>
    public static class UI
    {
        public static readonly Color Gold = new Color(.96f, .78f, .42f);
        public static readonly Color Paper = new Color(.945f, .925f, .875f);
        public static readonly Color Muted = new Color(.7f, .71f, .76f);
        public static readonly Color Ink = new Color(.03f, .028f, .035f, .92f);
        public static readonly Color Brass = new Color(.78f, .62f, .36f);
        public static readonly Color Red = new Color(.86f, .16f, .12f);
        public static readonly Color Panel = new Color(.035f, .035f, .05f, .94f);

        /// <summary>
        /// A screen-space overlay canvas sorted by order. It scales from a 1600×900 reference,
        /// matching its width (the scaler's default match): scale 1 at 1600×1000, 1.2 at
        /// 1920×1080, 0.4 at 640×360, 0.5275 at 844×390, 1.6 at 2560×1250, so wide screens get a
        /// shorter canvas and the inventory goes compact at 844×390. Declared on the name as an
        /// extension so that files with "using static SeltaVik.UI" still reach UnityEngine.Canvas
        /// by its simple name (Canvas.ForceUpdateCanvases()).
        /// </summary>
        public static Canvas Canvas(this string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1600, 900);
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        public static RectTransform Rect(Transform parent, string name)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>Anchors at one point, with the pivot on that same point.</summary>
        public static RectTransform Place(Transform t, Vector2 anchor, Vector2 position, Vector2 size)
        {
            return Place(t, anchor, position, size, anchor);
        }

        public static RectTransform Place(Transform t, Vector2 anchor, Vector2 position, Vector2 size, Vector2 pivot)
        {
            var rt = (RectTransform)t;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.sizeDelta = size;
            rt.anchoredPosition = position;
            return rt;
        }

        /// <summary>Stretches over the parent, inset on every side (a negative inset grows past it).</summary>
        public static RectTransform Fill(RectTransform rt, float inset = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
            return rt;
        }

        public static Image Image(Transform parent, Sprite sprite, Color color, string name = "Image", bool raycast = true)
        {
            var image = Rect(parent, name).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = raycast;
            return image;
        }

        /// <summary>A label in Art.Body that never takes raycasts; titles are bold.</summary>
        public static Text Text(Transform parent, string text, int size, Color color, TextAnchor anchor = TextAnchor.UpperLeft, bool title = false, string name = "Text")
        {
            var label = Rect(parent, name).gameObject.AddComponent<Text>();
            label.font = Art.Body;
            label.text = text;
            label.fontSize = size;
            label.color = color;
            label.alignment = anchor;
            label.fontStyle = title ? FontStyle.Bold : FontStyle.Normal;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>A dark outlined plate with a centred label child; onClick runs on each click.</summary>
        public static Button Button(Transform parent, string label, Action onClick, int size = 18, string name = "Button")
        {
            var image = Image(parent, Art.Square, new Color(.08f, .07f, .075f, .96f), name);
            Outlined(image, V.A(Gold, .5f), 1f);
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            if (onClick != null) button.onClick.AddListener(() => onClick());
            Fill(Text(image.transform, label, size, Paper, TextAnchor.MiddleCenter, false, "Label").rectTransform, 6f);
            return button;
        }

        public static void SetLabel(Button button, string label)
        {
            button.GetComponentInChildren<Text>(true).text = label;
        }

        /// <summary>A panel backdrop (Panel unless a colour is given) with a faint gold rim.</summary>
        public static Image PanelBox(Transform parent, Color? color = null, string name = "Panel")
        {
            var image = Image(parent, Art.Square, color ?? Panel, name);
            Outlined(image, V.A(Gold, .3f), 1f);
            return image;
        }

        /// <summary>
        /// A horizontal meter: the returned back plate holds fill, a child image filled from the
        /// left by fillAmount.
        /// </summary>
        public static Image Bar(Transform parent, Color back, Color fillColor, out Image fill, string name = "Bar")
        {
            var bar = Image(parent, Art.Square, back, name, false);
            fill = Image(bar.transform, Art.Square, fillColor, "Fill", false);
            Fill(fill.rectTransform);
            fill.type = UnityEngine.UI.Image.Type.Filled;
            fill.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
            fill.fillOrigin = (int)UnityEngine.UI.Image.OriginHorizontal.Left;
            fill.fillAmount = 1f;
            return bar;
        }

        /// <summary>A 0..1 slider starting at value; onChanged gets each new value.</summary>
        public static Slider Slider(Transform parent, float value, Action<float> onChanged, string name = "Slider")
        {
            var track = Image(parent, Art.Square, Ink, name);
            Outlined(track, V.A(Gold, .4f), 1f);
            var slider = track.gameObject.AddComponent<Slider>();
            var fillArea = Fill(Rect(track.transform, "Fill Area"), 4f);
            var fill = Image(fillArea, Art.Square, Gold, "Fill", false);
            Fill(fill.rectTransform);
            var handleArea = Fill(Rect(track.transform, "Handle Slide Area"));
            var handle = Image(handleArea, Art.Disc, Paper, "Handle");
            handle.rectTransform.sizeDelta = new Vector2(20f, 0f);
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.value = value;
            if (onChanged != null) slider.onValueChanged.AddListener(v => onChanged(v));
            return slider;
        }

        /// <summary>Sets the graphic's outline, adding one if it has none; the offset is (distance, -distance).</summary>
        public static void Outlined(Graphic graphic, Color color, float distance = 1f)
        {
            var outline = graphic.GetComponent<Outline>();
            if (outline == null) outline = graphic.gameObject.AddComponent<Outline>();
            outline.effectColor = color;
            outline.effectDistance = new Vector2(distance, -distance);
        }

        /// <summary>Adds a black drop shadow offset down and right.</summary>
        public static void Shadowed(Graphic graphic, float distance = 2f, float alpha = .75f)
        {
            var shadow = graphic.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, alpha);
            shadow.effectDistance = new Vector2(distance, -distance);
        }

        /// <summary>A screen point in the local coordinates of rt, which sits on an overlay canvas.</summary>
        public static Vector2 ScreenToCanvas(RectTransform rt, Vector2 screen)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screen, null, out Vector2 local);
            return local;
        }

        public static Vector2 WorldToCanvas(RectTransform rt, Camera camera, Vector2 world)
        {
            return ScreenToCanvas(rt, camera.WorldToScreenPoint(world));
        }
    }
}
