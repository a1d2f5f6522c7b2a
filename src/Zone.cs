using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// A named place on the level grid. at is its centre cell; size is the room's extent in cells,
    /// zero when the zone has no room.
    /// </summary>
    public class Zone
    {
        public string name = "";
        public Vector2 at;
        public Vector2 size;
    }
}
