using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    // A Comic-Con event prop (console or bulkhead) placed by Game.ComicPropAt.
    public class ComicProp : MonoBehaviour
    {
        public SpriteRenderer visual, statusLight;
        public MeshRenderer curtain;
        // The grid cells this prop blocks; OpenShutter releases them.
        public List<Vector2Int> cells = new List<Vector2Int>();
        public bool open;
    }
}
