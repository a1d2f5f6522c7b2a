/*
 * Declares field-only structs nested in the partial Game class. They are value types, so they
 * share state with their helpers only through a ref parameter; a by-value copy would leave the
 * caller's fields unchanged.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    // The captured locals of lifted local functions, which take them as a ref scope parameter.
    struct ga {
        public string kind;
        public CampaignEchoDefinition001 echo;
        public string commitment, full, progression, account;
        public Dictionary<string, string> files;
    }

    struct gc {
        public string[] args;
        public bool numbersValid;
    }

    struct bf {
        /// <summary>
        /// The @ prefix only escapes the identifier, so the field is named set.
        /// </summary>
        public SpriteSet @set;
    }

    struct bs {
        public Foe echo;
    }

    struct cl {
        public Foe echo;
        public MirrorOp mirror;
    }

    struct cu {
        public Rect safe, heroBody;
        public float scale;
        public RectTransform[] fixtureRects4448;
        public (Vector2, Vector2, bool)[] fixtureState4448;
    }

    struct cw {
        public List<object> entries;
    }

    struct cz {
        public Game bfw;
        public string context;
        public Foe target;
        public RectTransform panel, bar;
    }

    struct da {
        public string context;
    }

    struct bo {
        public Game bdg;
        public List<Key> keys;
        /// <summary>
        /// MouseState is the Input System's low-level mouse state struct, held here by value.
        /// </summary>
        public MouseState mouse;
    }
}
}
