/*
 * Checks that preview items meet fixed endgame loadout rules, and supplies an enemy probe that
 * exposes sprite and stride state and drives pose and movement directly. The probe can also swap
 * in a baseline sprite set after invoking a non-public Actor method by reflection.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    internal static class PreviewFixtureItems
    {
        /// <summary>
        /// Returns true for an empty collection and false at the first item that breaks a rule.
        /// Every item needs level 30, signature version 1 and compatibility with its own perk
        /// class; set-slot items must be rarity 4 in the class's first set with no perk, and every
        /// other item rarity 3 with no set, named after the class's legendary signature for its
        /// kind and carrying that signature's perk.
        /// </summary>
        internal static bool TrueForAllPreviewItems(this Dictionary<string, Item>.ValueCollection items)
        {
            foreach (Item item in items)
            {
                if (item.itemLevel != 30 ||
                    item.signatureVersion != 1 ||
                    !ItemCatalog.Compatible(item, item.perkClass)) return false;
                if (EndgameLoot.SetSlot(item.slot))
                {
                    var sets = EndgameLoot.SetsFor(item.perkClass);
                    if (sets.Count == 0 || item.rarity != 4 || item.setId != J.S(sets[0], "id") ||
                        ItemCatalog.PerkOf(item, item.perkClass) != null) return false;
                    continue;
                }
                SignatureCatalog.Entry signature = SignatureCatalog.Legendary(item.perkClass, item.kind);
                if (item.rarity != 3 || item.setId.Length != 0 || signature == null ||
                    item.name != signature.name || ItemCatalog.PerkOf(item, item.perkClass)?.id != signature.id)
                    return false;
            }
            return true;
        }
    }

    // ---------------------------------------------------------------
    // Enemy-animation probe: exposes a foe's sprite and stride state and
    // drives its pose and movement directly.
    // ---------------------------------------------------------------
    internal sealed class EnemyMotionProbeFoe015 : Foe
    {
        internal SpriteSet Bank { get { return sprites; } }
        internal SpriteRenderer Body { get { return body; } }
        internal float Scale { get { return baseScale; } }
        internal float Phase { get { return stridePhase; } }
        internal float Cycle { get { return strideLength; } }
        internal Vector2 Travel { get { return travelVelocity; } }
        internal void UseOriginalBank015(SpriteSet baseline)
        {
            // Actor must declare this non-public instance method, otherwise GetMethod returns null
            // and the call throws. It runs before the sprite set is replaced, and UpdateAnimation
            // then redraws with a stride length of 104.
            typeof(Actor)
                .GetMethod("ReleaseEnemyWalk015", System.Reflection.BindingFlags.NonPublic |
                                                  System.Reflection.BindingFlags.Instance)
                .Invoke(this, null);
            sprites = baseline;
            strideLength = 104f;
            UpdateAnimation(0f);
        }
        internal void ResetPose(Vector2 origin, Vector2 direction, float phase)
        {
            Position = origin; dead = false; hp = maxHp;
            attackAnim = stagger = impactPause = poseRecovery = 0f;
            velocity = recoil = knock = travelVelocity = Vector2.zero;
            facing = attackFacing = direction;
            visualDirection = V.DirIndex(direction);
            stridePhase = phase;
            UpdateAnimation(0f);
        }
        internal Vector2 ResolveStep(Vector2 requested, float dt)
        {
            Vector2 before = Position;
            // dt is floored so a zero frame cannot divide by zero; Travel afterwards reports what
            // TrackTravel recorded for the step the world actually allowed.
            velocity = requested / Mathf.Max(dt, .0001f);
            if (requested.sqrMagnitude > .000001f) facing = requested.normalized;
            Position = game.world.Move(before, requested, radius);
            Vector2 actual = Position - before;
            TrackTravel(actual, dt);
            UpdateAnimation(dt);
            return actual;
        }
    }
}
