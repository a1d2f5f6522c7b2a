/*
 * Plain field holders for a hero class and an enemy stat profile; neither type validates or
 * derives anything.
 */
using UnityEngine;

namespace SeltaVik
{
    // A playable hero class: base stats, skills and presentation.
    public class HeroClass
    {
        public string key, name, role, tag, description;
        public string resource;
        public float health, attack, spell, speed, armor, crit, critDamage, rate, regen, onHit, primaryScale;
        public string[] skills;
        public float[] costs, cooldowns;
        public string[] skillCopy;
        public Color accent;
        public int[] baseAttributes, growth;
        public string primaryAttribute;
        public bool usesAttack, melee;
        public string portrait, element;
    }

    // Stat profile for an enemy type.
    public class FoeProfile
    {
        public string name, sprite, role;
        public float hp, speed, reach, windup, damage, armor;
        public int xp;
        public bool ranged;
        /// <summary>
        /// Defaults to white when a profile assigns no color, while the other fields start at their
        /// type's zero or null.
        /// </summary>
        public Color color = Color.white;
    }
}
