/*
 * Plain data structs with no behavior: a per-frame actor record, leg joint records in double and
 * float precision, timed pose and weight keys, a four-value double record, a disposable provider
 * of role banks, and fixed hash pins. Nothing here validates or links its fields; the code that
 * fills and reads these types keeps any rules about them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// Being a struct with many fields, every assignment or by-value pass copies the whole record.
    /// </summary>
    internal struct LightstormOwnerFrame019
    {
        internal object ActorIdentity;
        internal int Frame;
        internal double DeltaSeconds;
        internal double ActualDeltaX;
        internal double ActualDeltaY;
        internal double ActualPhaseAtEntry;
        internal double ActualRootX;
        internal double ActualRootY;
        internal double ActionElapsed;
        internal double ActualWindup;
        internal double ActualRecovery;
        internal double ProjectedAimX;
        internal double ProjectedAimY;
        internal string Kind;
        internal string View;
        internal string State;
        internal bool IsCurrentPlayer;
        internal bool OffensiveAction;
        internal bool Dead;
        internal bool Hurt;
        internal bool HitPaused;
        internal bool Dash;
        internal bool Form;
        internal bool Channel;
        internal int SemanticSlot;
        internal double Scale;
        internal double Stride;
    }

    /// <summary>
    /// Holds the same joint set as DariusLeg004 but through RigPoint019 and doubles, without the
    /// two angle fields.
    /// </summary>
    internal struct RigLeg019
    {
        internal RigPoint019 Hip;
        internal RigPoint019 Knee;
        internal RigPoint019 Ankle;
        internal RigPoint019 Sole;
        internal double Pitch;
        internal double Margin;
        internal double Residual;
        internal bool Planted;
    }

    internal struct DariusKey004
    {
        /// <summary>
        /// Nothing in the struct keeps keys sorted by Time; any ordering is up to the code building
        /// a list of them.
        /// </summary>
        internal float Time;
        internal float FlexDegrees;
        internal float TorsoDegrees;
        internal float ShiftX;
        internal float Crouch;
        internal Vector2 Wrist;
    }

    internal struct DariusWeight008
    {
        internal float Time;
        internal float Torso, Pelvis, Shift, Crouch, Head, Shield, ClothNear, ClothFar;
    }

    internal struct DariusLeg004
    {
        internal Vector2 Hip, Knee, Ankle, Sole;
        internal float Pitch, UpperAngle, LowerAngle, Residual, Margin;
        internal bool Planted;
    }

    internal struct StaffAffine029
    {
        internal double C;
        internal double S;
        internal double X;
        internal double Y;
    }

    /// <summary>
    /// Extends IDisposable, so whoever obtains a provider must dispose it when finished.
    /// </summary>
    internal interface ILightstormRoleProvider029 : IDisposable
    {
        string CoverageOwner { get; }
        string SourceManifestSha { get; }
        string SourceAtlasSha { get; }
        IReadOnlyList<StaffRoleBank029> Banks { get; }
    }

    internal static class DariusPackagePins004
    {
        /// <summary>
        /// Each constant is a fixed 64-character hex string, the length of a SHA-256 digest.
        /// </summary>
        internal const string ManifestSha256 = "d4117c19c4d600f5183b24a9fef65fb966673cd0f5490b5105cd6619d9752d5a";
        internal const string LocomotionManifestSha256 = "779dbc9fa18d46a4691c1f5c047b36d30071c7d3a88c28299aeeb5f7b1ffc0b8";
        internal const string StudyInventorySha256 = "e888fbaaca43cffda82faf9dbd200871bab6aa194f739fce42a4f52cf98b1746";
        internal const string SourceInventorySha256 = "5d6e46d3baf4b308da3f7f36b1466bcf6ea17c2f175da7d03d9f7f33051e748d";
    }
}
