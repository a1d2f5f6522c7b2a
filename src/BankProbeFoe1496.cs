/*
 * Test double for an enemy that lets a probe pose it directly instead of through the normal
 * update. It exposes the sprite set, renderers, scale, stride and death timers read-only, and can
 * override the attack state name. ResetPose sets a clean starting frame, ResolveStep moves through
 * world collision and advances the animation, and PresentHurt or PresentDeath jump straight to
 * those poses; each ends with UpdateAnimation so the renderers match the new state.
 */
using System.Security.Cryptography;
using UnityEngine;

namespace SeltaVik
{
    // Enemy presentation probe: can override the attack state and poses the
    // foe directly for movement, hurt and death frames.
    internal sealed class BankProbeFoe1496 : Foe
    {
        /// <summary>
        /// When non-null this name replaces the base attack state; setting it back to null restores
        /// the base behaviour.
        /// </summary>
        internal string ProbeAttackState3447;
        protected override string AttackState
        { get { return ProbeAttackState3447 ?? base.AttackState; } }
        internal SpriteSet Bank { get { return sprites; } }
        internal SpriteRenderer Body { get { return body; } }
        internal SpriteRenderer FloorShadow { get { return shadow; } }
        internal SpriteRenderer CastShadowBody { get { return castShadow; } }
        internal float Scale { get { return baseScale; } }
        internal float Phase { get { return stridePhase; } }
        internal float Cycle { get { return strideLength; } }
        internal float CorpseAge { get { return deathAge; } }
        internal float CorpseHold3573 { get { return DeathHold; } }
        internal void ResetPose(Vector2 origin, Vector2 direction, float phase)
        {
            Position = origin; dead = false; hp = maxHp; deathAge = 0f;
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
            // dt is floored at 0.0001 so a zero frame cannot divide by zero; e.g. a step of (2,0)
            // over 0.02 s gives velocity (100,0).
            velocity = requested / Mathf.Max(dt, .0001f);
            // A step shorter than 0.001 units leaves the previous facing in place rather than
            // normalizing a near-zero vector.
            if (requested.sqrMagnitude > .000001f) facing = requested.normalized;
            Position = game.world.Move(before, requested, radius);
            Vector2 actual = Position - before;
            TrackTravel(actual, dt);
            UpdateAnimation(dt);
            return actual;
        }
        internal void PresentHurt(float seconds)
        {
            attackAnim = 0f; stagger = seconds;
            velocity = travelVelocity = Vector2.zero;
            UpdateAnimation(0f);
        }
        internal void PresentDeath()
        {
            dead = true; hp = 0f; attackAnim = stagger = impactPause = 0f;
            velocity = travelVelocity = recoil = knock = Vector2.zero;
            UpdateAnimation(0f);
        }
    }
}
