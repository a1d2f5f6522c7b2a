// Stand-in for Unity's uGUI: selectables (Selectable, Button, Slider, Scrollbar) with navigation and colour
// states, and ScrollRect. Nothing is drawn; the values, selection and the content position are kept as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct Navigation : IEquatable<Navigation>
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation { get { return new Navigation { mode = Mode.Automatic }; } }
        public bool Equals(Navigation other)
        {
            return mode == other.mode && selectOnUp == other.selectOnUp && selectOnDown == other.selectOnDown
                && selectOnLeft == other.selectOnLeft && selectOnRight == other.selectOnRight;
        }
    }

    public struct ColorBlock : IEquatable<ColorBlock>
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    normalColor = new Color32(255, 255, 255, 255),
                    highlightedColor = new Color32(245, 245, 245, 255),
                    pressedColor = new Color32(200, 200, 200, 255),
                    selectedColor = new Color32(245, 245, 245, 255),
                    disabledColor = new Color32(200, 200, 200, 128),
                    colorMultiplier = 1,
                    fadeDuration = .1f,
                };
            }
        }
        public bool Equals(ColorBlock other)
        {
            return normalColor == other.normalColor && highlightedColor == other.highlightedColor && pressedColor == other.pressedColor
                && selectedColor == other.selectedColor && disabledColor == other.disabledColor
                && colorMultiplier == other.colorMultiplier && fadeDuration == other.fadeDuration;
        }
    }

    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        static readonly List<Selectable> s_Selectables = new List<Selectable>();
        bool m_Interactable = true, m_PointerInside, m_PointerDown, m_HasSelection;
        Graphic m_TargetGraphic;
        ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        Transition m_Transition = Transition.ColorTint;

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Transition transition { get { return m_Transition; } set { m_Transition = value; Refresh(); } }
        public ColorBlock colors { get { return m_Colors; } set { m_Colors = value; Refresh(); } }
        public Graphic targetGraphic { get { return m_TargetGraphic; } set { m_TargetGraphic = value; Refresh(); } }
        public Image image { get { return m_TargetGraphic as Image; } set { m_TargetGraphic = value; } }
        // Making the selected object non-interactable clears the selection.
        public bool interactable
        {
            get { return m_Interactable; }
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                Refresh();
            }
        }

        protected override void Awake()
        {
            base.Awake();
            if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>();
        }
        /// <summary>
        /// Unity's OnEnable also marks the selectable as selected again when the event system's
        /// current selection is this object, and it applies the tint at once. This stub leaves
        /// m_HasSelection false, and Refresh fades the tint in over fadeDuration.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            s_Selectables.Add(this);
            m_PointerDown = false;
            Refresh();
        }
        /// <summary>
        /// Unity also snaps a ColorTint target back to white when the selectable is disabled. This
        /// stub leaves the graphic's colour as the last Refresh set it.
        /// </summary>
        protected override void OnDisable()
        {
            s_Selectables.Remove(this);
            m_PointerInside = m_PointerDown = m_HasSelection = false;
            base.OnDisable();
        }

        // Interactable, and no enabled CanvasGroup above (up to one that ignores parent groups) forbids it.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (var group in t.GetComponents<CanvasGroup>())
                {
                    if (group.enabled && !group.interactable) return false;
                    if (group.ignoreParentGroups) stop = true;
                }
                if (stop) break;
            }
            return true;
        }

        SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                if (m_PointerDown) return SelectionState.Pressed;
                if (m_HasSelection) return SelectionState.Selected;
                if (m_PointerInside) return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }
        // The colour tint goes to the target graphic's renderer.
        void Refresh()
        {
            // In this stub only ColorTint has any effect. Unity also swaps the image's sprite for
            // SpriteSwap and sets the animator trigger for Animation. Unity uses a zero duration
            // for instant transitions, such as the one on enable, while here every change fades
            // over fadeDuration.
            if (!isActiveAndEnabled || m_Transition != Transition.ColorTint || m_TargetGraphic == null) return;
            Color tint;
            switch (currentSelectionState)
            {
                case SelectionState.Highlighted: tint = m_Colors.highlightedColor; break;
                case SelectionState.Pressed: tint = m_Colors.pressedColor; break;
                case SelectionState.Selected: tint = m_Colors.selectedColor; break;
                case SelectionState.Disabled: tint = m_Colors.disabledColor; break;
                default: tint = m_Colors.normalColor; break;
            }
            m_TargetGraphic.CrossFadeColor(tint * m_Colors.colorMultiplier, m_Colors.fadeDuration, true, true);
        }

        // The nearest interactable, navigable selectable in a direction from this one's edge, scored by distance
        // along the direction over squared distance.
        public Selectable FindSelectable(Vector3 dir)
        {
            dir = dir.normalized;
            Vector3 localDir = Quaternion.Inverse(transform.rotation) * dir;
            Vector3 pos = transform.TransformPoint(GetPointOnRectEdge(transform as RectTransform, localDir));
            float maxScore = float.NegativeInfinity;
            Selectable best = null;
            foreach (var sel in s_Selectables)
            {
                if (sel == this || sel == null || !sel.IsInteractable() || sel.navigation.mode == Navigation.Mode.None) continue;
                var selRect = sel.transform as RectTransform;
                Vector3 selCenter = selRect != null ? (Vector3)selRect.rect.center : Vector3.zero;
                Vector3 myVector = sel.transform.TransformPoint(selCenter) - pos;
                float dot = Vector3.Dot(dir, myVector);
                if (dot <= 0) continue;
                float score = dot / myVector.sqrMagnitude;
                if (score > maxScore) { maxScore = score; best = sel; }
            }
            return best;
        }
        static Vector3 GetPointOnRectEdge(RectTransform rect, Vector2 dir)
        {
            if (rect == null) return Vector3.zero;
            if (dir != Vector2.zero) dir /= Mathf.Max(Mathf.Abs(dir.x), Mathf.Abs(dir.y));
            Rect r = rect.rect;
            return r.center + Vector2.Scale(r.size, dir * .5f);
        }

        public virtual Selectable FindSelectableOnLeft()
        {
            if (navigation.mode == Navigation.Mode.Explicit) return navigation.selectOnLeft;
            return (navigation.mode & Navigation.Mode.Horizontal) != 0 ? FindSelectable(transform.rotation * Vector3.left) : null;
        }
        public virtual Selectable FindSelectableOnRight()
        {
            if (navigation.mode == Navigation.Mode.Explicit) return navigation.selectOnRight;
            return (navigation.mode & Navigation.Mode.Horizontal) != 0 ? FindSelectable(transform.rotation * Vector3.right) : null;
        }
        public virtual Selectable FindSelectableOnUp()
        {
            if (navigation.mode == Navigation.Mode.Explicit) return navigation.selectOnUp;
            return (navigation.mode & Navigation.Mode.Vertical) != 0 ? FindSelectable(transform.rotation * Vector3.up) : null;
        }
        public virtual Selectable FindSelectableOnDown()
        {
            if (navigation.mode == Navigation.Mode.Explicit) return navigation.selectOnDown;
            return (navigation.mode & Navigation.Mode.Vertical) != 0 ? FindSelectable(transform.rotation * Vector3.down) : null;
        }

        void Navigate(AxisEventData eventData, Selectable sel)
        {
            if (sel != null && sel.IsActive()) eventData.selectedObject = sel.gameObject;
        }
        public virtual void OnMove(AxisEventData eventData)
        {
            switch (eventData.moveDir)
            {
                case MoveDirection.Right: Navigate(eventData, FindSelectableOnRight()); break;
                case MoveDirection.Up: Navigate(eventData, FindSelectableOnUp()); break;
                case MoveDirection.Left: Navigate(eventData, FindSelectableOnLeft()); break;
                case MoveDirection.Down: Navigate(eventData, FindSelectableOnDown()); break;
            }
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            m_PointerDown = true;
            Refresh();
        }
        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_PointerDown = false;
            Refresh();
        }
        public virtual void OnPointerEnter(PointerEventData eventData) { m_PointerInside = true; Refresh(); }
        public virtual void OnPointerExit(PointerEventData eventData) { m_PointerInside = false; Refresh(); }
        public virtual void OnSelect(BaseEventData eventData) { m_HasSelection = true; Refresh(); }
        public virtual void OnDeselect(BaseEventData eventData) { m_HasSelection = false; Refresh(); }

        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }
        /// <summary>
        /// Unity's OnSubmit also shows the pressed tint and then fades back to the current state
        /// over fadeDuration. This stub only invokes onClick, behind the same active and
        /// interactable check.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData) { Press(); }
    }

    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }

        RectTransform m_FillRect, m_HandleRect;
        Direction m_Direction;
        float m_MinValue, m_MaxValue = 1, m_Value;
        bool m_WholeNumbers;
        Vector2 m_Offset;

        public RectTransform fillRect { get { return m_FillRect; } set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get { return m_HandleRect; } set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get { return m_Direction; } set { m_Direction = value; UpdateVisuals(); } }
        public float minValue { get { return m_MinValue; } set { m_MinValue = value; Set(m_Value); UpdateVisuals(); } }
        public float maxValue { get { return m_MaxValue; } set { m_MaxValue = value; Set(m_Value); UpdateVisuals(); } }
        public bool wholeNumbers { get { return m_WholeNumbers; } set { m_WholeNumbers = value; Set(m_Value); UpdateVisuals(); } }
        public virtual float value { get { return m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; } set { Set(value); } }
        public virtual void SetValueWithoutNotify(float input) { Set(input, false); }
        public float normalizedValue
        {
            get { return Mathf.Approximately(m_MinValue, m_MaxValue) ? 0 : Mathf.InverseLerp(m_MinValue, m_MaxValue, value); }
            set { this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value); }
        }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        int axis { get { return m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1; } }
        bool reverseValue { get { return m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom; } }
        float stepSize { get { return m_WholeNumbers ? 1 : (m_MaxValue - m_MinValue) * .1f; } }

        protected override void OnEnable()
        {
            base.OnEnable();
            Set(m_Value, false);
            UpdateVisuals();
        }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float newValue = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) newValue = Mathf.Round(newValue);
            if (m_Value == newValue) return;
            m_Value = newValue;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(newValue);
        }

        // The fill spans from the start to the value (or a Filled fill image shows it); the handle sits at the value.
        void UpdateVisuals()
        {
            float n = normalizedValue;
            if (m_FillRect != null)
            {
                var fillImage = m_FillRect.GetComponent<Image>();
                // For a Filled image, Unity still sets the fill rect's anchors to span its whole
                // parent, 0 to 1 on both axes. Here only fillAmount changes and the anchors stay
                // as they were.
                if (fillImage != null && fillImage.type == Image.Type.Filled) fillImage.fillAmount = n;
                else
                {
                    Vector2 anchorMin = Vector2.zero, anchorMax = Vector2.one;
                    if (reverseValue) anchorMin[axis] = 1 - n; else anchorMax[axis] = n;
                    m_FillRect.anchorMin = anchorMin;
                    m_FillRect.anchorMax = anchorMax;
                }
            }
            if (m_HandleRect != null)
            {
                Vector2 anchorMin = Vector2.zero, anchorMax = Vector2.one;
                anchorMin[axis] = anchorMax[axis] = reverseValue ? 1 - n : n;
                m_HandleRect.anchorMin = anchorMin;
                m_HandleRect.anchorMax = anchorMax;
            }
        }

        bool MayDrag(PointerEventData eventData) { return IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left; }

        void UpdateDrag(PointerEventData eventData, Camera cam)
        {
            RectTransform clickRect = (m_HandleRect != null ? m_HandleRect.parent : m_FillRect != null ? m_FillRect.parent : null) as RectTransform;
            if (clickRect == null || clickRect.rect.size[axis] <= 0) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(clickRect, eventData.position, cam, out Vector2 localCursor);
            localCursor -= clickRect.rect.position;
            float val = Mathf.Clamp01((localCursor - m_Offset)[axis] / clickRect.rect.size[axis]);
            normalizedValue = reverseValue ? 1 - val : val;
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            base.OnPointerDown(eventData);
            m_Offset = Vector2.zero;
            if (m_HandleRect != null && RectTransformUtility.RectangleContainsScreenPoint(m_HandleRect, eventData.pointerPressRaycast.screenPosition, eventData.enterEventCamera))
            {
                RectTransformUtility.ScreenPointToLocalPointInRectangle(m_HandleRect, eventData.pointerPressRaycast.screenPosition, eventData.pressEventCamera, out Vector2 localMousePos);
                m_Offset = localMousePos;
            }
            else UpdateDrag(eventData, eventData.pressEventCamera);
        }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            UpdateDrag(eventData, eventData.pressEventCamera);
        }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { eventData.useDragThreshold = false; }

        // Moving along the slider's axis changes the value by a tenth of the range (or 1 for whole numbers).
        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) { base.OnMove(eventData); return; }
            switch (eventData.moveDir)
            {
                case MoveDirection.Left:
                    if (axis == 0 && FindSelectableOnLeft() == null) Set(reverseValue ? value + stepSize : value - stepSize); else base.OnMove(eventData);
                    break;
                case MoveDirection.Right:
                    if (axis == 0 && FindSelectableOnRight() == null) Set(reverseValue ? value - stepSize : value + stepSize); else base.OnMove(eventData);
                    break;
                case MoveDirection.Up:
                    if (axis == 1 && FindSelectableOnUp() == null) Set(reverseValue ? value - stepSize : value + stepSize); else base.OnMove(eventData);
                    break;
                case MoveDirection.Down:
                    if (axis == 1 && FindSelectableOnDown() == null) Set(reverseValue ? value + stepSize : value - stepSize); else base.OnMove(eventData);
                    break;
            }
        }
        public override Selectable FindSelectableOnLeft() { return navigation.mode == Navigation.Mode.Automatic && axis == 0 ? null : base.FindSelectableOnLeft(); }
        public override Selectable FindSelectableOnRight() { return navigation.mode == Navigation.Mode.Automatic && axis == 0 ? null : base.FindSelectableOnRight(); }
        public override Selectable FindSelectableOnUp() { return navigation.mode == Navigation.Mode.Automatic && axis == 1 ? null : base.FindSelectableOnUp(); }
        public override Selectable FindSelectableOnDown() { return navigation.mode == Navigation.Mode.Automatic && axis == 1 ? null : base.FindSelectableOnDown(); }
    }

    public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }

        RectTransform m_HandleRect;
        Direction m_Direction;
        float m_Value, m_Size = .2f;
        Vector2 m_Offset;
        bool m_PointerDownAndNotDragging;

        public RectTransform handleRect { get { return m_HandleRect; } set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get { return m_Direction; } set { m_Direction = value; UpdateVisuals(); } }
        public float value { get { return m_Value; } set { Set(value); } }
        public virtual void SetValueWithoutNotify(float input) { Set(input, false); }
        public float size { get { return m_Size; } set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        int axis { get { return m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1; } }
        bool reverseValue { get { return m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom; } }
        RectTransform containerRect { get { return m_HandleRect != null ? m_HandleRect.parent as RectTransform : null; } }

        protected override void OnEnable()
        {
            base.OnEnable();
            Set(m_Value, false);
            UpdateVisuals();
        }

        // The value is kept unclamped (a scroll rect may overshoot); the handle is placed from the clamped value.
        void Set(float input, bool sendCallback = true)
        {
            float current = m_Value;
            m_Value = input;
            if (current == m_Value) return;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(m_Value);
        }

        void UpdateVisuals()
        {
            if (m_HandleRect == null) return;
            Vector2 anchorMin = Vector2.zero, anchorMax = Vector2.one;
            float movement = Mathf.Clamp01(m_Value) * (1 - m_Size);
            if (reverseValue) { anchorMin[axis] = 1 - movement - m_Size; anchorMax[axis] = 1 - movement; }
            else { anchorMin[axis] = movement; anchorMax[axis] = movement + m_Size; }
            m_HandleRect.anchorMin = anchorMin;
            m_HandleRect.anchorMax = anchorMax;
        }

        bool MayDrag(PointerEventData eventData) { return IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left; }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            m_PointerDownAndNotDragging = false;
            if (!MayDrag(eventData) || containerRect == null) return;
            m_Offset = Vector2.zero;
            Vector2 press = eventData.pointerPressRaycast.screenPosition;
            if (RectTransformUtility.RectangleContainsScreenPoint(m_HandleRect, press, eventData.enterEventCamera))
            {
                RectTransformUtility.ScreenPointToLocalPointInRectangle(m_HandleRect, press, eventData.pressEventCamera, out Vector2 localMousePos);
                m_Offset = localMousePos - m_HandleRect.rect.center;
            }
        }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!MayDrag(eventData) || containerRect == null) return;
            var container = containerRect;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(container, eventData.position, eventData.pressEventCamera, out Vector2 localCursor);
            Vector2 handleCenter = localCursor - m_Offset - container.rect.position;
            Vector2 handleCorner = handleCenter - (m_HandleRect.rect.size - m_HandleRect.sizeDelta) * .5f;
            float parentSize = axis == 0 ? container.rect.width : container.rect.height;
            float remaining = parentSize * (1 - m_Size);
            if (remaining <= 0) return;
            switch (m_Direction)
            {
                case Direction.LeftToRight: Set(Mathf.Clamp01(handleCorner.x / remaining)); break;
                case Direction.RightToLeft: Set(Mathf.Clamp01(1f - handleCorner.x / remaining)); break;
                case Direction.BottomToTop: Set(Mathf.Clamp01(handleCorner.y / remaining)); break;
                case Direction.TopToBottom: Set(Mathf.Clamp01(1f - handleCorner.y / remaining)); break;
            }
        }

        // Holding the pointer on the track pages toward it once per frame until released or dragged.
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            base.OnPointerDown(eventData);
            m_PointerDownAndNotDragging = true;
            StartCoroutine(ClickRepeat(eventData.pointerPressRaycast.screenPosition, eventData.enterEventCamera));
        }
        IEnumerator ClickRepeat(Vector2 screenPosition, Camera camera)
        {
            while (m_PointerDownAndNotDragging)
            {
                if (m_HandleRect != null && !RectTransformUtility.RectangleContainsScreenPoint(m_HandleRect, screenPosition, camera))
                {
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(m_HandleRect, screenPosition, camera, out Vector2 localMousePos);
                    float change = (axis == 0 ? localMousePos.x : localMousePos.y) < 0 ? m_Size : -m_Size;
                    value = Mathf.Round(Mathf.Clamp01(value + (reverseValue ? change : -change)) * 10000f) / 10000f;
                }
                yield return new WaitForEndOfFrame();
            }
        }
        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);
            m_PointerDownAndNotDragging = false;
        }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { eventData.useDragThreshold = false; }

        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) { base.OnMove(eventData); return; }
            switch (eventData.moveDir)
            {
                case MoveDirection.Left:
                    if (axis == 0 && FindSelectableOnLeft() == null) Set(Mathf.Clamp01(reverseValue ? value + .1f : value - .1f)); else base.OnMove(eventData);
                    break;
                case MoveDirection.Right:
                    if (axis == 0 && FindSelectableOnRight() == null) Set(Mathf.Clamp01(reverseValue ? value - .1f : value + .1f)); else base.OnMove(eventData);
                    break;
                case MoveDirection.Up:
                    if (axis == 1 && FindSelectableOnUp() == null) Set(Mathf.Clamp01(reverseValue ? value - .1f : value + .1f)); else base.OnMove(eventData);
                    break;
                case MoveDirection.Down:
                    if (axis == 1 && FindSelectableOnDown() == null) Set(Mathf.Clamp01(reverseValue ? value + .1f : value - .1f)); else base.OnMove(eventData);
                    break;
            }
        }
        public override Selectable FindSelectableOnLeft() { return navigation.mode == Navigation.Mode.Automatic && axis == 0 ? null : base.FindSelectableOnLeft(); }
        public override Selectable FindSelectableOnRight() { return navigation.mode == Navigation.Mode.Automatic && axis == 0 ? null : base.FindSelectableOnRight(); }
        public override Selectable FindSelectableOnUp() { return navigation.mode == Navigation.Mode.Automatic && axis == 1 ? null : base.FindSelectableOnUp(); }
        public override Selectable FindSelectableOnDown() { return navigation.mode == Navigation.Mode.Automatic && axis == 1 ? null : base.FindSelectableOnDown(); }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        internal static readonly List<ScrollRect> s_Active = new List<ScrollRect>();

        RectTransform m_Content, m_Viewport;
        Scrollbar m_HorizontalScrollbar, m_VerticalScrollbar;
        Vector2 m_Velocity, m_PointerStartLocalCursor, m_ContentStartPosition, m_PrevPosition;
        Bounds m_ContentBounds, m_ViewBounds, m_PrevContentBounds, m_PrevViewBounds;
        bool m_Dragging, m_Scrolling, m_HasRebuiltLayout;

        public RectTransform content { get { return m_Content; } set { m_Content = value; m_HasRebuiltLayout = false; } }
        public RectTransform viewport { get { return m_Viewport; } set { m_Viewport = value; m_HasRebuiltLayout = false; } }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = .1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = .135f;
        public float scrollSensitivity { get; set; } = 1;
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public Vector2 velocity { get { return m_Velocity; } set { m_Velocity = value; } }

        public Scrollbar horizontalScrollbar
        {
            get { return m_HorizontalScrollbar; }
            set
            {
                if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
                m_HorizontalScrollbar = value;
                if (m_HorizontalScrollbar != null && isActiveAndEnabled) m_HorizontalScrollbar.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
            }
        }
        public Scrollbar verticalScrollbar
        {
            get { return m_VerticalScrollbar; }
            set
            {
                if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                m_VerticalScrollbar = value;
                if (m_VerticalScrollbar != null && isActiveAndEnabled) m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            }
        }

        RectTransform viewRect { get { return m_Viewport != null ? m_Viewport : (RectTransform)transform; } }

        protected override void OnEnable()
        {
            base.OnEnable();
            s_Active.Add(this);
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            m_HasRebuiltLayout = false;
            CanvasUpdate.Hook();
        }
        protected override void OnDisable()
        {
            s_Active.Remove(this);
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
            m_Dragging = m_Scrolling = m_HasRebuiltLayout = false;
            m_Velocity = Vector2.zero;
            base.OnDisable();
        }

        // The post-layout step of the canvas update.
        internal void Rebuild()
        {
            UpdateBounds();
            UpdateScrollbars(Vector2.zero);
            UpdatePrevData();
            m_HasRebuiltLayout = true;
        }
        void EnsureLayoutHasRebuilt() { if (!m_HasRebuiltLayout) Canvas.ForceUpdateCanvases(); }

        public virtual void StopMovement() { m_Velocity = Vector2.zero; }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive()) return;
            EnsureLayoutHasRebuilt();
            UpdateBounds();
            Vector2 delta = data.scrollDelta;
            // Wheel up (positive y) moves the content down, toward its top.
            delta.y *= -1;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0;
            }
            if (data.IsScrolling()) m_Scrolling = true;
            Vector2 position = m_Content.anchoredPosition + delta * scrollSensitivity;
            if (movementType == MovementType.Clamped) position += CalculateOffset(position - m_Content.anchoredPosition);
            SetContentAnchoredPosition(position);
            UpdateBounds();
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Velocity = Vector2.zero;
        }
        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
            UpdateBounds();
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_PointerStartLocalCursor);
            m_ContentStartPosition = m_Content.anchoredPosition;
            m_Dragging = true;
        }
        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Dragging = false;
        }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out Vector2 localCursor);
            UpdateBounds();
            Vector2 position = m_ContentStartPosition + (localCursor - m_PointerStartLocalCursor);
            Vector2 offset = CalculateOffset(position - m_Content.anchoredPosition);
            position += offset;
            if (movementType == MovementType.Elastic)
            {
                if (offset.x != 0) position.x -= RubberDelta(offset.x, m_ViewBounds.size.x);
                if (offset.y != 0) position.y -= RubberDelta(offset.y, m_ViewBounds.size.y);
            }
            SetContentAnchoredPosition(position);
        }

        void SetContentAnchoredPosition(Vector2 position)
        {
            if (!horizontal) position.x = m_Content.anchoredPosition.x;
            if (!vertical) position.y = m_Content.anchoredPosition.y;
            if (position != m_Content.anchoredPosition)
            {
                m_Content.anchoredPosition = position;
                UpdateBounds();
            }
        }

        // Inertia, the elastic return and clamping; scrollbars and onValueChanged follow a moved content.
        protected virtual void LateUpdate()
        {
            if (m_Content == null) return;
            EnsureLayoutHasRebuilt();
            UpdateBounds();
            float deltaTime = Time.unscaledDeltaTime;
            Vector2 offset = CalculateOffset(Vector2.zero);
            if (deltaTime > 0)
            {
                if (!m_Dragging && (offset != Vector2.zero || m_Velocity != Vector2.zero))
                {
                    Vector2 position = m_Content.anchoredPosition;
                    for (int axis = 0; axis < 2; axis++)
                    {
                        if (movementType == MovementType.Elastic && offset[axis] != 0)
                        {
                            float speed = m_Velocity[axis];
                            float smoothTime = m_Scrolling ? elasticity * 3 : elasticity;
                            position[axis] = SmoothDamp(m_Content.anchoredPosition[axis], m_Content.anchoredPosition[axis] + offset[axis], ref speed, smoothTime, deltaTime);
                            if (Mathf.Abs(speed) < 1) speed = 0;
                            m_Velocity[axis] = speed;
                        }
                        else if (inertia)
                        {
                            m_Velocity[axis] *= Mathf.Pow(decelerationRate, deltaTime);
                            if (Mathf.Abs(m_Velocity[axis]) < 1) m_Velocity[axis] = 0;
                            position[axis] += m_Velocity[axis] * deltaTime;
                        }
                        else m_Velocity[axis] = 0;
                    }
                    if (movementType == MovementType.Clamped)
                    {
                        offset = CalculateOffset(position - m_Content.anchoredPosition);
                        position += offset;
                    }
                    SetContentAnchoredPosition(position);
                }
                if (m_Dragging && inertia)
                {
                    Vector2 newVelocity = (m_Content.anchoredPosition - m_PrevPosition) / deltaTime;
                    m_Velocity = Vector2.Lerp(m_Velocity, newVelocity, deltaTime * 10);
                }
            }
            if (m_ViewBounds != m_PrevViewBounds || m_ContentBounds != m_PrevContentBounds || m_Content.anchoredPosition != m_PrevPosition)
            {
                UpdateScrollbars(offset);
                onValueChanged.Invoke(normalizedPosition);
                UpdatePrevData();
            }
            UpdateScrollbarVisibility();
            m_Scrolling = false;
        }

        static float SmoothDamp(float current, float target, ref float velocity, float smoothTime, float deltaTime)
        {
            smoothTime = Mathf.Max(.0001f, smoothTime);
            float omega = 2f / smoothTime, x = omega * deltaTime;
            float exp = 1f / (1f + x + .48f * x * x + .235f * x * x * x);
            float change = current - target;
            float temp = (velocity + omega * change) * deltaTime;
            velocity = (velocity - omega * temp) * exp;
            float output = target + (change + temp) * exp;
            if (target - current > 0 == output > target) { output = target; velocity = (output - target) / deltaTime; }
            return output;
        }
        static float RubberDelta(float overStretching, float viewSize)
        {
            return (1 - 1 / (Mathf.Abs(overStretching) * .55f / viewSize + 1)) * viewSize * Mathf.Sign(overStretching);
        }

        void UpdatePrevData()
        {
            m_PrevPosition = m_Content != null ? m_Content.anchoredPosition : Vector2.zero;
            m_PrevViewBounds = m_ViewBounds;
            m_PrevContentBounds = m_ContentBounds;
        }

        void UpdateScrollbars(Vector2 offset)
        {
            if (m_HorizontalScrollbar != null)
            {
                m_HorizontalScrollbar.size = m_ContentBounds.size.x > 0 ? Mathf.Clamp01((m_ViewBounds.size.x - Mathf.Abs(offset.x)) / m_ContentBounds.size.x) : 1;
                m_HorizontalScrollbar.value = horizontalNormalizedPosition;
            }
            if (m_VerticalScrollbar != null)
            {
                m_VerticalScrollbar.size = m_ContentBounds.size.y > 0 ? Mathf.Clamp01((m_ViewBounds.size.y - Mathf.Abs(offset.y)) / m_ContentBounds.size.y) : 1;
                m_VerticalScrollbar.value = verticalNormalizedPosition;
            }
        }

        // AutoHide shows a scrollbar only while the content overflows the view; Permanent shows it while its axis scrolls.
        void UpdateScrollbarVisibility()
        {
            UpdateOneScrollbarVisibility(m_ContentBounds.size.y > m_ViewBounds.size.y + .01f, vertical, verticalScrollbarVisibility, m_VerticalScrollbar);
            UpdateOneScrollbarVisibility(m_ContentBounds.size.x > m_ViewBounds.size.x + .01f, horizontal, horizontalScrollbarVisibility, m_HorizontalScrollbar);
        }
        static void UpdateOneScrollbarVisibility(bool needed, bool axisEnabled, ScrollbarVisibility visibility, Scrollbar scrollbar)
        {
            if (scrollbar == null) return;
            // AutoHideAndExpandViewport acts like AutoHide in this stub. Unity also enlarges the
            // viewport over a hidden scrollbar and positions the scrollbars, while this only turns
            // the scrollbar objects on and off.
            bool show = visibility == ScrollbarVisibility.Permanent ? axisEnabled : needed;
            if (scrollbar.gameObject.activeSelf != show) scrollbar.gameObject.SetActive(show);
        }

        public Vector2 normalizedPosition
        {
            get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }
        public float horizontalNormalizedPosition
        {
            get { return NormalizedPosition(0); }
            set { SetNormalizedPosition(value, 0); }
        }
        public float verticalNormalizedPosition
        {
            get { return NormalizedPosition(1); }
            set { SetNormalizedPosition(value, 1); }
        }
        void SetHorizontalNormalizedPosition(float value) { SetNormalizedPosition(value, 0); }
        void SetVerticalNormalizedPosition(float value) { SetNormalizedPosition(value, 1); }

        // 0 when the content's start edge meets the view's, 1 at the other end (bottom or left at 0).
        float NormalizedPosition(int axis)
        {
            UpdateBounds();
            float content = m_ContentBounds.size[axis], view = m_ViewBounds.size[axis];
            if (content <= view || Mathf.Approximately(content, view)) return m_ViewBounds.min[axis] > m_ContentBounds.min[axis] ? 1 : 0;
            return (m_ViewBounds.min[axis] - m_ContentBounds.min[axis]) / (content - view);
        }
        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null) return;
            EnsureLayoutHasRebuilt();
            UpdateBounds();
            float hiddenLength = m_ContentBounds.size[axis] - m_ViewBounds.size[axis];
            float contentBoundsMinPosition = m_ViewBounds.min[axis] - value * hiddenLength;
            Vector3 localPosition = m_Content.localPosition;
            float newPosition = localPosition[axis] + contentBoundsMinPosition - m_ContentBounds.min[axis];
            if (Mathf.Abs(localPosition[axis] - newPosition) > .01f)
            {
                localPosition[axis] = newPosition;
                m_Content.localPosition = localPosition;
                m_Velocity[axis] = 0;
                UpdateBounds();
            }
        }

        // The view's rect and the content's corners in the view's space; content smaller than the view counts as
        // the view's size, placed by the content's pivot.
        void UpdateBounds()
        {
            Rect view = viewRect.rect;
            m_ViewBounds = new Bounds(view.center, view.size);
            if (m_Content == null) { m_ContentBounds = new Bounds(); return; }
            var bounds = RectTransformUtility.RelativeBounds(viewRect, new[] { m_Content });
            Vector3 size = bounds.size, center = bounds.center, excess = m_ViewBounds.size - size;
            Vector2 pivot = m_Content.pivot;
            if (excess.x > 0) { center.x -= excess.x * (pivot.x - .5f); size.x = m_ViewBounds.size.x; }
            if (excess.y > 0) { center.y -= excess.y * (pivot.y - .5f); size.y = m_ViewBounds.size.y; }
            bounds.size = size;
            bounds.center = center;
            m_ContentBounds = bounds;
        }

        Vector2 CalculateOffset(Vector2 delta)
        {
            Vector2 offset = Vector2.zero;
            if (movementType == MovementType.Unrestricted) return offset;
            Vector2 min = m_ContentBounds.min, max = m_ContentBounds.max;
            if (horizontal)
            {
                min.x += delta.x; max.x += delta.x;
                float maxOffset = m_ViewBounds.max.x - max.x, minOffset = m_ViewBounds.min.x - min.x;
                if (minOffset < -.001f) offset.x = minOffset;
                else if (maxOffset > .001f) offset.x = maxOffset;
            }
            if (vertical)
            {
                min.y += delta.y; max.y += delta.y;
                float maxOffset = m_ViewBounds.max.y - max.y, minOffset = m_ViewBounds.min.y - min.y;
                if (maxOffset > .001f) offset.y = maxOffset;
                else if (minOffset < -.001f) offset.y = minOffset;
            }
            return offset;
        }
    }
}
