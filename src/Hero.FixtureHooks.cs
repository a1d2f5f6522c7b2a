using UnityEngine;

namespace SeltaVik
{
    public partial class Hero : Actor
    {
        /// <summary>
        /// Velocity over speed, as the paladin gear fixture sets it before a tick. Nothing else in
        /// the hero reads it.
        /// </summary>
        public float stepTimer;
        /// <summary>The hero's gameplay position as a fixture recorded it.</summary>
        public Vector2 gameplayPosition0122;

        /// <summary>
        /// Starts the standard 0.23 s dash along the direction. The clock reading is not needed:
        /// the dash runs on dashTime.
        /// </summary>
        public void slide(float now, Vector2 direction)
        {
            dashVector = direction.normalized;
            dashTime = 0.23f;
        }

        /// <summary>Returns from a menu to play in the same life.</summary>
        public void Play() { game.Resume(); }

        /// <summary>
        /// Clears every saved look of the hero and turns the default look off, then saves.
        /// </summary>
        public void RestoreEquipmentAppearanceDefaults001(string hero)
        {
            EquipmentAppearance001 state = EquipmentAppearance001.Restore(Prefs.gearAppearance);
            bool changed = state.SetDefault(hero, false);
            foreach (string slot in EquipmentAppearance001.Slots) changed |= state.UseEquipped(hero, slot);
            if (changed) StoreAppearance001(state, true);
        }

        HeroAnimation animation;
        /// <summary>The hero's animation as the gear fixtures read and drive it.</summary>
        internal HeroAnimation Animation { get { return animation ??= new HeroAnimation(this); } }

        internal sealed class HeroAnimation
        {
            readonly Hero hero;
            internal HeroAnimation(Hero hero) { this.hero = hero; }
            /// <summary>The physical frame behind the display.</summary>
            internal Sprite MainSprite { get { return hero.FullFrame; } }
            /// <summary>The frame the body renderer shows.</summary>
            internal Sprite DisplaySprite { get { return hero.body ? hero.body.sprite : null; } }
            /// <summary>Samples the standing pose; the physical clocks are left alone.</summary>
            internal void SetIdle()
            {
                hero.travelVelocity = Vector2.zero;
                hero.UpdateAnimation(0f);
            }
            /// <summary>
            /// Turns the hero to the direction and samples the pose; without moving, travel stops
            /// first.
            /// </summary>
            internal void FaceDirection(Vector2 direction, bool moving = true)
            {
                if (!moving) hero.travelVelocity = Vector2.zero;
                if (direction.sqrMagnitude > 0f) hero.facing = direction.normalized;
                hero.UpdateAnimation(0f);
            }
            /// <summary>
            /// Resamples the paladin gear from the frames now shown, as standing or moving.
            /// </summary>
            internal void DisplaySourceForState(bool moving)
            {
                if (!moving) hero.travelVelocity = Vector2.zero;
                hero.UpdateAnimation(0f);
                hero.RefreshPaladinGear005();
            }
        }
    }
}
