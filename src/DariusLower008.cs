using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// Lower-body state of the Darius lifecycle, in source pixels (y down) and radians. A class,
    /// so Constrain can change it in place; Copy gives an independent snapshot.
    /// </summary>
    internal sealed class DariusLower008
    {
        internal Vector2 Near, Far, Pivot, Wrist;
        internal float NearPitch, FarPitch;
        internal bool NearPlanted, FarPlanted;
        internal float Lean, PelvisLean, HeadCounter, Flex, Brace, Cloth, ClothNear, ClothFar;
        internal DariusLower008 Copy(){return (DariusLower008)MemberwiseClone();}
    }
}
