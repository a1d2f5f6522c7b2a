/*
 * Plain data holder for a perk's id, name, value and text lines.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public class Perk
    {
        public string id, name;
        public int value;
        public string[] lines;
    }
}
