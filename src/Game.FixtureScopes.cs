using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    // The Whirlwind input fixture's owned devices and live touches, passed by ref to its helpers.
    struct WhirlwindInputFixture {
        public Keyboard keyboard;
        public Mouse mouse;
        public Gamepad pad;
        public Touchscreen screen;
        public Dictionary<int, Vector2> fingers;
        public Vector2 origin;
    }
    // The Darius reversal capture's per-segment sole extents, filled by RecordSoleBounds.
    struct DariusReversalCapture {
        public Game bom;
        public Dictionary<string, object>[] soleBounds;
    }
    // The Wonderwalk side op as its fixture reads it: Runner is the park's finish. No mechanic
    // name creates it, so a fixture that casts run.mech to it gets null.
    internal abstract class WonderwalkOp : SideOpMechanic {
        internal Pickup Runner;
    }
}
}
