/*
 * Lists the states an enemy's behavior can be in.
 */
using UnityEngine;

namespace SeltaVik
{
    public enum FoeState
    {
        Idle, Chase, Position, Attack, Recover
    }
}
