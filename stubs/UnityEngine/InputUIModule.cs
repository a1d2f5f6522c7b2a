// Stand-in for Unity's Input System UI module: each EventSystem update it reads the mouse, the touches,
// the keyboard and the gamepads and sends uGUI's pointer and navigation events, written from the game's calls.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        const float MoveDeadzone = 0.6f, MoveRepeatDelay = 0.5f, MoveRepeatRate = 0.1f;

        public InputActionReference move { get; set; }
        InputAction m_Submit, m_Cancel;

        // The mouse has one event data per button (left, right, middle); the left one tracks hovering.
        readonly PointerEventData[] m_Mouse = new PointerEventData[3];
        readonly Dictionary<TouchControl, PointerEventData> m_Touches = new Dictionary<TouchControl, PointerEventData>();
        MoveDirection m_MoveDir = MoveDirection.None;
        float m_NextMoveTime;

        // Navigate from the left and right sticks, the d-pad, WASD and the arrow keys; submit from Enter and
        // the south button; cancel from Escape and the east button.
        public void AssignDefaultActions()
        {
            var parts = new List<(string, string)>();
            foreach (var dir in new[] { "up", "down", "left", "right" })
            {
                parts.Add((dir, "<Gamepad>/leftStick/" + dir));
                parts.Add((dir, "<Gamepad>/rightStick/" + dir));
            }
            parts.Add((null, "<Gamepad>/dpad"));
            parts.Add(("up", "<Keyboard>/w")); parts.Add(("up", "<Keyboard>/upArrow"));
            parts.Add(("down", "<Keyboard>/s")); parts.Add(("down", "<Keyboard>/downArrow"));
            parts.Add(("left", "<Keyboard>/a")); parts.Add(("left", "<Keyboard>/leftArrow"));
            parts.Add(("right", "<Keyboard>/d")); parts.Add(("right", "<Keyboard>/rightArrow"));
            move = new InputActionReference { action = new InputAction("Navigate", parts.ToArray()) };
            m_Submit = new InputAction("Submit", (null, "<Keyboard>/enter"), (null, "<Keyboard>/numpadEnter"), (null, "<Gamepad>/buttonSouth"));
            m_Cancel = new InputAction("Cancel", (null, "<Keyboard>/escape"), (null, "<Gamepad>/buttonEast"));
        }

        public override void Process()
        {
            if (move == null || move.action == null) return;
            var mouse = Mouse.current;
            // Only the mouse and the touchscreen drive pointers in this stub, unlike the Input
            // System module, which also takes pen and tracked-device input.
            if (mouse != null && mouse.enabled) ProcessMouse(mouse);
            var touchscreen = Touchscreen.current;
            if (touchscreen != null && touchscreen.enabled) ProcessTouches(touchscreen);
            if (eventSystem.sendNavigationEvents) ProcessNavigation();
        }

        PointerEventData NewData(int pointerId, PointerEventData.InputButton button)
        {
            return new PointerEventData(eventSystem) { pointerId = pointerId, button = button };
        }

        void ProcessMouse(Mouse mouse)
        {
            if (m_Mouse[0] == null)
            {
                m_Mouse[0] = NewData(-1, PointerEventData.InputButton.Left);
                m_Mouse[1] = NewData(-2, PointerEventData.InputButton.Right);
                m_Mouse[2] = NewData(-3, PointerEventData.InputButton.Middle);
            }
            var position = mouse.position.ReadValue();
            var left = m_Mouse[0];
            Raycast(left, position, mouse.scroll.ReadValue());
            var buttons = new[] { mouse.leftButton, mouse.rightButton, mouse.middleButton };
            for (int i = 0; i < 3; i++)
            {
                var data = m_Mouse[i];
                if (i > 0) { data.position = left.position; data.delta = left.delta; data.scrollDelta = left.scrollDelta; data.pointerCurrentRaycast = left.pointerCurrentRaycast; }
                var over = data.pointerCurrentRaycast.gameObject;
                if (buttons[i].wasPressedThisFrame) Press(data, over);
                if (buttons[i].wasReleasedThisFrame) Release(data, over);
                if (i == 0) HandlePointerExitAndEnter(data, over);
                Drag(data);
            }
            Scroll(left);
        }

        // Each touch is its own pointer: it enters and presses when the finger goes down, and releases
        // and exits when it lifts.
        void ProcessTouches(Touchscreen touchscreen)
        {
            foreach (var touch in touchscreen.touches)
            {
                var press = touch.press;
                if (!press.isPressed && !press.wasReleasedThisFrame) continue;
                PointerEventData data;
                if (!m_Touches.TryGetValue(touch, out data) || press.wasPressedThisFrame)
                    m_Touches[touch] = data = NewData(touch.touchId.ReadValue(), PointerEventData.InputButton.Left);
                Raycast(data, touch.position.ReadValue(), Vector2.zero);
                if (press.wasPressedThisFrame) data.delta = Vector2.zero;
                var over = data.pointerCurrentRaycast.gameObject;
                if (press.wasPressedThisFrame) { HandlePointerExitAndEnter(data, over); Press(data, over); }
                if (press.wasReleasedThisFrame)
                {
                    Release(data, over);
                    HandlePointerExitAndEnter(data, null);
                    m_Touches.Remove(touch);
                    continue;
                }
                HandlePointerExitAndEnter(data, over);
                Drag(data);
            }
        }

        void Raycast(PointerEventData data, Vector2 position, Vector2 scroll)
        {
            data.delta = position - data.position;
            data.position = position;
            data.scrollDelta = scroll;
            eventSystem.RaycastAll(data, m_RaycastResultCache);
            data.pointerCurrentRaycast = FindFirstRaycast(m_RaycastResultCache);
            m_RaycastResultCache.Clear();
        }

        void Press(PointerEventData data, GameObject over)
        {
            // Click count and click time are never set in this stub, unlike the Input System
            // module, which counts repeated clicks on press so handlers can tell a double click.
            data.eligibleForClick = true;
            data.delta = Vector2.zero;
            data.dragging = false;
            data.useDragThreshold = true;
            data.pressPosition = data.position;
            data.pointerPressRaycast = data.pointerCurrentRaycast;
            // A press on anything that cannot take the selection clears it.
            if (ExecuteEvents.GetEventHandler<ISelectHandler>(over) != eventSystem.currentSelectedGameObject)
                eventSystem.SetSelectedGameObject(null, data);
            var pressed = ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.pointerDownHandler);
            if (pressed == null) pressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            data.pointerPress = pressed;
            data.rawPointerPress = over;
            data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
            if (data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
        }

        // A release over the pressed object clicks it, unless a drag made the press ineligible.
        static void Release(PointerEventData data, GameObject over)
        {
            var pressed = data.pointerPress;
            if (pressed != null)
            {
                ExecuteEvents.Execute(pressed, data, ExecuteEvents.pointerUpHandler);
                if (data.eligibleForClick && pressed == ExecuteEvents.GetEventHandler<IPointerClickHandler>(over))
                    ExecuteEvents.Execute(pressed, data, ExecuteEvents.pointerClickHandler);
            }
            data.eligibleForClick = false;
            data.pointerPress = null;
            data.rawPointerPress = null;
            // No drop event reaches the object under the pointer before the end-drag here, unlike
            // the Input System module, which sends drop up that object's hierarchy first.
            if (data.pointerDrag != null && data.dragging) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
            data.dragging = false;
            data.pointerDrag = null;
        }

        // A drag begins once the pointer has moved the drag threshold from where it was pressed; a
        // pressed object that is not the dragged one then gets its pointer-up and no click.
        void Drag(PointerEventData data)
        {
            if (data.pointerDrag == null || data.delta == Vector2.zero) return;
            if (!data.dragging)
            {
                float threshold = eventSystem.pixelDragThreshold;
                if (data.useDragThreshold && (data.position - data.pressPosition).sqrMagnitude < threshold * threshold) return;
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                data.dragging = true;
            }
            if (data.pointerPress != null && data.pointerPress != data.pointerDrag)
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                data.eligibleForClick = false;
                data.pointerPress = null;
                data.rawPointerPress = null;
            }
            if (data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
        }

        static void Scroll(PointerEventData data)
        {
            if (data.scrollDelta == Vector2.zero) return;
            var handler = ExecuteEvents.GetEventHandler<IScrollHandler>(data.pointerCurrentRaycast.gameObject);
            if (handler != null) ExecuteEvents.ExecuteHierarchy(handler, data, ExecuteEvents.scrollHandler);
        }

        // A move goes to the selected object when the navigate value leaves the dead zone or turns to a
        // new direction, and repeats while held: first after MoveRepeatDelay, then every MoveRepeatRate.
        void ProcessNavigation()
        {
            var vector = move.action.ReadVector2();
            var dir = DetermineMoveDirection(vector.x, vector.y, MoveDeadzone);
            float now = Time.unscaledTime;
            if (dir == MoveDirection.None) m_MoveDir = dir;
            else if (dir != m_MoveDir || now >= m_NextMoveTime)
            {
                m_NextMoveTime = now + (dir != m_MoveDir ? MoveRepeatDelay : MoveRepeatRate);
                m_MoveDir = dir;
                var selected = eventSystem.currentSelectedGameObject;
                if (selected != null) ExecuteEvents.Execute(selected, GetAxisEventData(vector.x, vector.y, MoveDeadzone), ExecuteEvents.moveHandler);
            }
            if (m_Submit.WasPressedThisFrame() && eventSystem.currentSelectedGameObject != null)
                ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, GetBaseEventData(), ExecuteEvents.submitHandler);
            if (m_Cancel.WasPressedThisFrame() && eventSystem.currentSelectedGameObject != null)
                ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, GetBaseEventData(), ExecuteEvents.cancelHandler);
        }
    }
}
