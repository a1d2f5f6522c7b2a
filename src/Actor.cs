/*
 * Drives a combat character's state and its sprite presentation. TickActor counts down the hit,
 * stagger, attack and burn timers; TakeDamage applies armor, reactions and lethal launches; Die
 * and TickCorpse fly a body off, fade it and finally destroy it. Each update, UpdateAnimation
 * picks a state, direction and frame from the SpriteSet. It may split an attack over walking legs
 * or swap in a composite frame, then offers the frame to a chain of optional presentation owners
 * (Lightstorm, complete staff, NightFire, paladin and human gear, human and enemy walk), any of
 * which may replace body.sprite. ApplyPresentation then adds procedural motion, tint, sorting,
 * glow, silhouette and cast shadow, and ends with each owner's Sync step binding or restoring its
 * textures. Every owner captures the sprites it replaces and restores them on rejection or
 * release, and the internal snapshot methods expose that state as dictionaries or JSON.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public abstract class Actor : MonoBehaviour
    {
        /// <summary>
        /// Shared game services. TakeDamage, Die, Revive, TickCorpse and the player silhouette
        /// check all dereference it, so it must be assigned before an actor can be hit, killed or
        /// presented.
        /// </summary>
        public Game game;
        public string kind = "wolf";
        public float hp = 100f;
        public float maxHp = 100f;
        public float armor;
        public float radius = 19f;
        /// <summary>
        /// isPlayer must be set before SetupVisuals, because only then are the silhouette renderer
        /// and fog eraser created. boss softens recoil, bounce, lean and sway, and makes an enemy
        /// skip stagger, knockback and the death launch.
        /// </summary>
        public bool dead, isPlayer, boss;
        public Vector2 velocity;
        public Vector2 facing = Vector2.down;
        /// <summary>
        /// invincible, stagger, hitFlash and reactionLock are countdowns in seconds that TickActor
        /// lowers by dt and floors at zero. impactPause is counted down by UpdateAnimation instead,
        /// during a hit pause.
        /// </summary>
        public float invincible, stagger, hitFlash, reactionLock, impactPause;
        /// <summary>
        /// burning is the remaining burn time and burnTick the countdown to the next 0.5 s tick;
        /// each tick deals burnDamage as "burn" damage through TakeDamage.
        /// </summary>
        public float burning, burnTick, burnDamage = 7f;
        /// <summary>
        /// hunterMarks is cleared by TickActor on every tick where hunterTimer has reached zero.
        /// </summary>
        public int emberHits, hunterMarks;
        public float hunterTimer;
        /// <summary>
        /// recoil is a small visual offset that decays at 65 units/s and feeds the lunge in
        /// ApplyPresentation. knock is set by TakeDamage and decays at 900 units/s.
        /// </summary>
        public Vector2 recoil, knock;
        /// <summary>
        /// chill only tints the body blue here. attackAnim counts down from attackLength.
        /// releaseFraction is the share of the action before the visible release, so the release
        /// frame shows once attackAnim falls to attackLength × (1 − releaseFraction).
        /// </summary>
        public float chill, attackAnim, attackLength = 0.3f, releaseFraction = 0.35f;
        public Vector2 attackFacing = Vector2.down;
        protected float poseRecovery;
        /// <summary>
        /// Actual displacement per second recorded by TrackTravel, as distinct from the requested
        /// velocity field. Frame choice, lean, cadence and PresentationMoving all read this one.
        /// </summary>
        protected Vector2 travelVelocity;
        /// <summary>
        /// Index into Dirs.Names. It starts at 2 and is updated through V.StableDir from its
        /// previous value, so the view is carried between updates.
        /// </summary>
        protected int visualDirection = 2;
        /// <summary>
        /// Walk progress in [0, 1). TrackTravel advances it by distance over strideLength. It picks
        /// walk frames, drives the bounce and is passed to the presentation owners.
        /// </summary>
        protected float stridePhase;
        /// <summary>
        /// Pixels of travel per full walk cycle. BindEnemyWalk015 replaces it with the rig's stride
        /// and resets it to 104 on any rejection.
        /// </summary>
        protected float strideLength = 104f;
        protected float moveSpeedForAnim = 100f;
        protected SpriteSet sprites;
        protected SpriteRenderer body, shadow, burnVisual;
        SpriteRenderer readability;
        /// <summary>
        /// Optional animated burn frames. When present, ApplyPresentation steps through them
        /// instead of showing the single tile.
        /// </summary>
        Sprite[] burnFrames1343;
        // FX004 cast-only dimming plus LegsSplit/Storm attribution (3310 R4).
        SpriteRenderer fxEraserBody3310R4;
        MaterialPropertyBlock fxEraserBlock3310R4;
        float fxCoverage3310R4, fxDim3310R4;
        string fxDimBlock3310R4 = "";
        protected float baseScale = 1f;
        protected Color tint = Color.white;
        string clipName = "";
        float clipTime;
        int debugFrame;
        Sprite groundFrame;
        protected float shadowSize = 65f, glowStrength = 0.9f;
        protected float deathAge;
        /// <summary>
        /// -1 means not yet drawn. The first GetInstanceHash call picks it once, so each actor
        /// keeps a fixed phase offset for sway and glow pulse.
        /// </summary>
        int hashSeed = -1;
        protected SpriteRenderer legs;
        /// <summary>
        /// Per-update frame roles. fullFrame is the undivided action frame when a split or
        /// composite replaced body.sprite, legsSprite the lower crop, movingCompositeFrame a
        /// prebaked moving attack, and dariusCompositeFrame the preview frame. UpdateAnimation
        /// clears them each pass.
        /// </summary>
        Sprite fullFrame, legsSprite, movingCompositeFrame, dariusCompositeFrame;
        bool dariusCompositeLocomotion;
        /// <summary>
        /// Equivalence classes used by PaladinBankClip2743. Frames with equal class numbers must be
        /// the same painted frame, and frames with different numbers must differ. The walk has
        /// eight distinct frames; the action has three painted frames, with frames 0–1, 2–5 and 6–7
        /// each repeating one.
        /// </summary>
        static readonly int[] PaladinOne2743 = new int[1];
        static readonly int[] PaladinWalk2743 = { 0, 1, 2, 3, 4, 5, 6, 7 };
        static readonly int[] PaladinAction2743 = { 0, 0, 1, 1, 1, 1, 2, 2 };
        /// <summary>
        /// Cache of the last set that PaladinBank2743 scanned, plus its two verdicts. A different
        /// set triggers a full rescan that overwrites all three.
        /// </summary>
        static SpriteSet paladinBankChecked2725;
        static bool paladinBankRecognized2725, paladinBankIntent2743;
        // Narrow Stream 2725 bridge only; true identity/seam proof stays separate.
        static readonly Dictionary<int, Sprite> paladinCompositeFrames = new Dictionary<int, Sprite>();
        /// <summary>
        /// Loaded on first use in TryPaladinMovingFrame. If either load returns null, every later
        /// call fails without a retry.
        /// </summary>
        static Texture2D paladinCompositeAtlas, paladinCompositeSource;
        static bool paladinCompositeLoaded;
        /// <summary>
        /// Hip height of the walk step last used for a split. The glow crops its emissive frame at
        /// the same height so it lines up with the torso.
        /// </summary>
        float splitHip;
        /// <summary>
        /// Latched direction of the moving-attack stride. It is updated only when travel and aim
        /// are clearly aligned or opposed, so near-perpendicular movement keeps the previous
        /// choice.
        /// </summary>
        bool backstep;
        // Articulated walk presentation for the human heroes.
        HumanWalkPresentation005 humanWalk005;
        Sprite humanWalkPhysical005;
        float humanWalkPhase005;
        bool humanWalkUnavailable005;

        protected SpriteRenderer blend, glow, burnLight, castShadow;

        /// <summary>
        /// Presentation-only state. leanAngle is smoothed toward a target, impactPunch and
        /// hitSquash decay toward zero, and presentationClock advances with dt for sway and glow
        /// pulse.
        /// </summary>
        float leanAngle, impactPunch, hitSquash, presentationClock;
        bool struck;
        Sprite blendSprite;
        float blendAlpha;

        Vector2 lastHitOrigin;
        bool lastHitHeavy, exploded;
        float overkill = 0f;
        float deathLift, deathLiftSpeed, deathSpin;
        Vector2 deathVelocity;

        EnemyWalkPresentation015 enemyWalk015;
        /// <summary>
        /// Sprite identities or kinds whose enemy walk rig was rejected once. The set is shared by
        /// all actors, so later enemies with the same identity skip the rig and the warning is
        /// logged only once.
        /// </summary>
        static readonly HashSet<string> unavailableEnemyWalk015 = new HashSet<string>();
        /// <summary>
        /// Command-line results for complete staff 029. They are shared by all actors and filled
        /// once, on the first read of CompleteStaff029Requested.
        /// </summary>
        static bool complete029ArgumentsRead, complete029Requested, complete029ArgumentsRejected;
        static string complete029Directory, complete029ArgumentStatus = "not_requested";
        LightstormCompleteCatalog029 complete029Catalog;
        WholeFigureSurface029 complete029Surface;
        LightstormMotion016 complete029Motion;
        LightstormRoleController029 complete029Roles;
        Hero complete029RoleHero;
        /// <summary>
        /// Reset to -1 on release so that the next comparison in TryCompleteStaff029 sees a change
        /// and renders.
        /// </summary>
        long complete029RenderedRoleRevision = -1L;
        float complete029RenderedWalkBlend = -1f;
        SpriteSet complete029Set;
        Sprite complete029BaselineBody, complete029PhysicalFrame;
        Sprite lightstormCompleteFrame029;
        string complete029Status = "not_requested";
        bool complete029Rejected;
        bool complete029Visible, complete029Moving;
        bool complete029TextureBound;
        long complete029Begins, complete029Releases;
        /// <summary>
        /// The last rendered view, source view, physical view, bank and row. Any difference from
        /// the next selection forces a render, and all are -1 after release.
        /// </summary>
        int complete029View = -1, complete029SourceView = -1, complete029PhysicalSourceView = -1, complete029Bank = -1, complete029Row = -1;
        /// <summary>
        /// Time.frameCount stamped by ReleaseCompleteStaffAction029. Comparing it with the current
        /// frame marks only the release frame itself; BeginCompleteStaffAction029 resets it to -1.
        /// </summary>
        int complete029ReleaseFrame = -1;
        MaterialPropertyBlock complete029RestoreBlock;
        // Lightstorm owner 019: a separately owned visible frame plus the captured
        // baseline it restores on exit.
        AnimationLightstormOwner019 lightstormOwner019;
        Sprite lightstormFrame019;
        Sprite owner019BaselineBody, owner019BaselinePresentation, owner019BaselineFull;
        Sprite owner019BaselineGround, owner019BaselineLegs, owner019BaselineComposite;
        bool owner019BaselineFlip;
        /// <summary>
        /// owner019Attempted makes owner creation a one-time try per actor. owner019Suspended
        /// blocks sampling while a baseline is being restored.
        /// </summary>
        bool owner019Attempted, owner019Suspended;
        Vector2 owner019TravelDelta;
        /// <summary>
        /// Frame stamp for owner019TravelDelta, so a delta recorded in an earlier frame is never
        /// passed to the owner.
        /// </summary>
        int owner019TravelFrame = -1;
        LightstormOwnerFrame019 owner019LastInput;
        string owner019ExitStatus;
        /// <summary>
        /// Set once the owner has bound, or needed an exit. From then on,
        /// SyncLightstormBaselineTextures019 rewrites baseline textures whenever the owner is not
        /// visible.
        /// </summary>
        bool owner019HadExplicitBinding;
        MaterialPropertyBlock owner019BaselineTextureBlock;
        // NightFire004 player-only modular presentation. Its private frame lifetime
        // is managed exclusively while the registered independent action is CB057
        // visible; every failure restores only the captured body/shadow sprite.
        NightFireGearOwner004 gearOwner004;
        Sprite gearOriginalFrame004, gearVisualFrame004;
        Sprite gearBaselineFrame004, gearBaselinePresentation004, gearBaselineLegs004;
        Sprite gearLastAction004, gearLastGait004;
        float gearLastHip004;
        bool gearMoving004, gearBaselineFlip004;
        // HumanGear 005 owns the single modular presentation while the adopted
        // action is visible.  Failed gait modules must reject the complete frame
        // rather than inheriting hand, weapon, shadow, or sheath black.
        HumanGearOwner005 humanGear005;
        Sprite humanGearPhysical005, humanGearVisual005;
        Sprite humanGearBaseline005, humanGearPresentation005, humanGearLegs005;
        Sprite humanGearLastAction005, humanGearLastGait005;
        float humanGearLastHip005;
        bool humanGearMoving005, humanGearFlip005;
        // PaladinGear 005 is another single-owner authored path: a selected action
        // must resolve once to all-or-none action+gait references, never merging the
        // six independent swords with the eight base walkers.
        PaladinGearOwner005 paladinGear005;
        Sprite paladinGearPhysical005, paladinGearVisual005;
        Sprite paladinGearBaseline005, paladinGearPresentation005, paladinGearLegs005;
        Sprite paladinGearLastPhysical005, paladinGearLastDisplay005;
        bool paladinGearMoving005, paladinGearLastMoving005, paladinGearFlip005;

        /// <summary>
        /// While the enemy walk rig is shown, its own bounds replace body.bounds. The player's
        /// silhouette test intersects these bounds with the hero's body.
        /// </summary>
        public Bounds VisualBounds { get { return EnemyWalkVisible015 ? enemyWalk015.VisualBounds : body.bounds; } }
        /// <summary>
        /// True whenever a moving owner is shown, a split, composite or preview stance is active,
        /// or a walk clip was last chosen. ApplyPresentation treats it as authored motion and drops
        /// the bounce, lunge and lean.
        /// </summary>
        public bool WalkingPose { get { return EnemyWalkVisible015 || HumanWalkVisible005 || CompleteStaff029Moving || HumanGearMoving005 || PaladinGearMoving005 || GearMoving004 || LightstormOwner019Moving || dariusCompositeLocomotion || movingCompositeFrame != null || legsSprite != null || clipName.StartsWith("walk_"); } }
        /// <summary>
        /// Moving means actual travel faster than 10 units/s. A displacement of (6, 8) over one
        /// second is exactly 10 and counts as still, and dead actors never count as moving.
        /// </summary>
        internal bool PresentationMoving { get { return travelVelocity.magnitude > 10f && !dead; } }
        /// <summary>
        /// World-space height of the planted foot above the root, or NaN when the current ground
        /// frame has no recorded offset.
        /// </summary>
        public float VisualFootHeight
        {
            get
            {
                // The rig's support point is taken through the body transform, so lean, lunge and
                // scale are included in the height.
                if (EnemyWalkVisible015) return (body.transform.TransformPoint(EnemyWalkSupportLocal015).y - Position.y);
                if (HumanWalkVisible005)
                {
                    // Uses the stance foot's offset from its grounded position in local space,
                    // choosing the left or right foot from the rig's current stance.
                    Vector3 local = new Vector3(0f, humanWalk005.LeftStance ?
                        humanWalk005.LeftGroundFoot.y - humanWalk005.LeftFoot.y :
                        humanWalk005.RightGroundFoot.y - humanWalk005.RightFoot.y, 0f);
                    return body.transform.TransformPoint(local).y - Position.y;
                }
                // Offsets are keyed by groundFrame, which during a hip split is the walk step
                // rather than the visible torso crop.
                return groundFrame != null &&
                    sprites.groundOffsets.TryGetValue(groundFrame, out float p)
                    ? body.transform.TransformPoint(new Vector3(0, p, 0)).y - Position.y
                    : float.NaN;
            }
        }
        // On-screen readout of the animation system.
        public string AnimDebug
        {
            get
            {
                // Stride phase shows two decimals; the trailing ground value reads NaN when
                // VisualFootHeight has no offset.
                return clipName + " f" + debugFrame + " ph" + stridePhase.ToString("0.00")
                    + " v" + travelVelocity.magnitude.ToString("0")
                    + (blendSprite != null ? " blend" + blendAlpha.ToString("0.00") : "")
                    + (legsSprite != null ? " legs" : "")
                    + (movingCompositeFrame != null ? " composite" : "")
                    + (HumanWalkVisible005 ? " articulated" : "")
                    + " ground" + VisualFootHeight.ToString("0.00");
            }
        }

        /// <summary>
        /// The setter drops any z, so actors always stay on z = 0.
        /// </summary>
        public Vector2 Position { get { return transform.position; } set { transform.position = new Vector3(value.x, value.y, 0f); } }
        /// <summary>
        /// Center sits 61 units above the foot root; CastOrigin extends 20 units from it along
        /// attackFacing, so facing right gives Center + (20, 0).
        /// </summary>
        public Vector2 Center { get { return Position + new Vector2(0, 61f); } }
        public virtual Vector2 CastOrigin { get { return Center + attackFacing * 20f; } }

        /// <summary>Hook for subclasses to present equipment on the body.</summary>
        protected virtual void PresentEquipment() { }

        /// <summary>
        /// Builds the renderer hierarchy. It must run before UpdateAnimation can draw, because that
        /// method returns while body or sprites is null. The body is created first because the cast
        /// shadow, blend and legs reuse its shared material.
        /// </summary>
        protected void SetupVisuals(string spriteKind, float scale)
        {
            sprites = SpriteLibrary.Get(spriteKind);
            baseScale = scale;
            presentationClock = Time.time;
            body = Art.Renderer(transform, "Body", null,
                Art.CharacterMaterial(spriteKind, sprites.lumaKey), 0);
            body.transform.localScale = Vector3.one * baseScale;
            // The ground shadow sorts at a fixed -30990, just below the cast shadow at -30988,
            // instead of by foot depth like the body.
            shadow = Art.Renderer(transform, "Shadow", Art.Glow, Art.SpriteMat, -30990);
            shadow.color = new Color(0, 0, 0, 0.8f);
            Art.Fit(shadow, new Vector2(shadowSize, shadowSize * 0.45f));
            burnVisual = Art.Renderer(transform, "Burn", Art.Tile(7), Art.AdditiveMat, 0);
            Art.Fit(burnVisual, new Vector2(65, 95));
            burnVisual.transform.localPosition = new Vector3(0, 43);
            burnVisual.enabled = false;
            // When GroundBodies1343 supplies frames for tile 7, the burn sprite switches to the
            // first frame and to its own sprite material and placement. Otherwise the additive
            // single tile stays.
            burnFrames1343 = GroundBodies1343.For(7);
            if (burnFrames1343 != null)
            {
                burnVisual.sprite = burnFrames1343[0];
                burnVisual.sharedMaterial = Art.SpriteMat; // owned here; body's is shared
                GroundBodies1343.Place(burnVisual, 7, new Vector2(65, 95), new Vector3(0, 43), 0f);
            }
            burnLight = Lights.Attach(transform, new Color(1, 0.45f, 0.15f), 130f, 0.75f,
                new Vector2(0, 40));
            burnLight.enabled = false;
            // The cast shadow hangs under a root flattened to 40% height and is itself turned
            // -50°, which skews the body silhouette onto the ground. Its own scale later tracks
            // the body's.
            var castRoot = new GameObject("CastShadowRoot").transform;
            castRoot.SetParent(transform, false);
            castRoot.localScale = new Vector3(1f, 0.4f, 1f);
            castShadow = Art.Renderer(castRoot, "CastShadow", null,
                body.sharedMaterial, -30988);
            castShadow.transform.localRotation = Quaternion.Euler(0, 0, -50f);
            castShadow.transform.localScale = Vector3.one * baseScale;
            // Blend, glow and legs are children of the body, so they inherit its lean, lunge and
            // scale. Their small z offsets place blend and glow just in front of the body and legs
            // just behind.
            blend = Art.Renderer(body.transform, "Blend", null, body.sharedMaterial, 0);
            blend.transform.localPosition = new Vector3(0f, 0f, -0.01f);
            blend.enabled = false;
            glow = Art.Renderer(body.transform, "Emissive", null, Art.AdditiveMat, 0);
            glow.transform.localPosition = new Vector3(0, 0, -0.02f);
            glow.enabled = false;
            legs = Art.Renderer(body.transform, "Legs", null, body.sharedMaterial, 0);
            legs.transform.localPosition = new Vector3(0, 0, 0.01f);
            legs.enabled = false;
            if (isPlayer)
            {
                // Readability silhouette: shown only when the hero is obscured.
                readability = Art.Renderer(body.transform, "PlayerSilhouette", null,
                    Art.PlayerSilhouetteMat, 29999);
                Lights.SetLayerRecursive(readability.gameObject, Presentation.FxLayer);
                readability.enabled = false;
                fxEraserBody3310R4 = FxEraser3310R4.Create(body.transform);
            }
            // Samples once at zero dt so the body has a frame before its first tick.
            UpdateAnimation(0f);
        }

        /// <summary>
        /// The physical, undivided frame. It is the first visible owner's recorded source, else a
        /// composite moving frame, else the full frame saved during a split, else body.sprite.
        /// </summary>
        protected Sprite FullFrame
        {
            get
            {
                if (HumanWalkVisible005) return humanWalkPhysical005;
                if (CompleteStaff029Visible) return CompleteStaff029PhysicalFrame;
                if (HumanGearVisible005) return humanGearPhysical005;
                if (PaladinGearVisible005) return paladinGearPhysical005;
                if (GearVisible004) return gearOriginalFrame004;
                if (LightstormOwner019Visible) return lightstormOwnedFrame019;
                return AnimationRigPreview002.IsComposite(movingCompositeFrame) ? movingCompositeFrame
                    : (fullFrame != null ? fullFrame : body.sprite);
            }
        }
        /// <summary>
        /// The frame that the silhouette and cast shadow copy. Unlike FullFrame, it returns each
        /// owner's visible output and prefers preview and moving composite frames over the physical
        /// frame.
        /// </summary>
        Sprite PresentationFrame
        {
            get
            {
                if (HumanWalkVisible005) return humanWalk005.Visual;
                if (CompleteStaff029Visible) return CompleteStaff029Visible ? CompleteStaff029Visual : null;
                if (HumanGearVisible005) return humanGearVisual005;
                if (PaladinGearVisible005) return paladinGearVisual005;
                if (GearVisible004) return gearVisualFrame004;
                if (LightstormOwner019Visible) return lightstormOwnedFrame019;
                return dariusCompositeFrame != null ? dariusCompositeFrame
                    : (movingCompositeFrame != null ? movingCompositeFrame : FullFrame);
            }
        }
        /// <summary>
        /// Source pixels per human walk cycle: 128 for "lyra" and 144 otherwise. TrackTravel
        /// divides travel by this times baseScale, so a codebreaker at scale 1 covering 72 px
        /// advances humanWalkPhase005 by 0.5.
        /// </summary>
        float HumanWalkCyclePixels005 { get { return kind == "lyra" ? 128f : 144f; } }
        bool HumanWalkVisible005 { get { return humanWalk005 != null && humanWalk005.Visible; } }
        internal HumanWalkPresentation005 HumanWalkReview005 { get { return humanWalk005; } }
        /// <summary>
        /// Lets the articulated human walk replace body.sprite for a player "lyra" or
        /// "codebreaker". Every early exit leaves humanWalkPhysical005 null, so FullFrame and
        /// PresentationFrame stop reporting this owner.
        /// </summary>
        void SampleHumanWalk005(string state, string dir, bool moving, bool attacking, Sprite original)
        {
            // Single source of truth: no direct body/physical fields composed with the
            // portable owner.  Release references on every non-human path, otherwise a
            // timing/dash/form rejection could leave a stale RT mixed into either actor.
            humanWalkPhysical005 = null;
            // Painted heroes carry their own frames, so the adapter and its render texture are
            // released entirely rather than only cleared.
            if (sprites != null && sprites.PaintedHero027) { ReleaseHumanWalk005(); return; }
            // A failure latched in the catch below keeps later calls out until ReleaseHumanWalk005
            // clears the latch.
            if (!isPlayer || (kind != "lyra" && kind != "codebreaker") || humanWalkUnavailable005) return;
            // Human gear with nonzero bits owns the frame, and a mech form hides the human body.
            // In both cases the adapter's output is only cleared, not disposed.
            if (HumanGearVisible005 && humanGear005.Bits != 0) { humanWalk005?.Clear(); return; }
            var hero = this as Hero;
            if (hero != null && hero.InMech) { humanWalk005?.Clear(); return; }
            try
            {
                if (humanWalk005 == null) humanWalk005 = new HumanWalkPresentation005(kind, sprites);
                GearAtlasRef004 action = new GearAtlasRef004();
                GearFrame004 correctedAction;
                // When default human gear is visible during an attack, the gear package's
                // corrected action continuation goes to the walk renderer; otherwise an empty
                // reference is passed.
                if (attacking && HumanGearVisible005 &&
                    humanGear005.Bits == 0 &&
                    humanGear005.Package.TryFrame(sprites, original, false, out correctedAction))
                    action = correctedAction.Select(0).ActionContinuation016;
                // Legs animate only while moving, unstaggered and alive. A false return leaves the
                // physical frame that UpdateAnimation chose on the body.
                if (!humanWalk005.RenderSample(state, dir,
                        moving && stagger <= 0f && !dead, attacking, original,
                        humanWalkPhase005, attacking && backstep,
                        HipPixels(original), action, travelVelocity.normalized,
                        HumanWalkCyclePixels005)) return;
                // Records the physical source so FullFrame still reports the undivided frame while
                // the walk visual is shown. Clearing legsSprite lets the separate legs renderer
                // hide.
                humanWalkPhysical005 = original;
                body.sprite = humanWalk005.Visual;
                body.flipX = false; // The two emitted directions are exact full sprites.
                legsSprite = null;
            }
            catch (System.Exception x)
            {
                // Failure latches only the human articulation for this atlas; the
                // complete authored directional frame remains the closed fallback.
                humanWalk005?.Clear(); humanWalkUnavailable005 = true;
                Debug.LogWarning("Human walking presentation unavailable: " + x.Message);
            }
        }
        /// <summary>
        /// Returns each renderer still showing the walk visual to the physical frame. It then
        /// clears the adapter and binds it back to the original textures, keeping the adapter for
        /// reuse.
        /// </summary>
        void SuspendHumanWalk005()
        {
            if (humanWalk005 == null) return;
            if (HumanWalkVisible005 && humanWalkPhysical005 != null)
            {
                if (body != null && body.sprite == humanWalk005.Visual) body.sprite = humanWalkPhysical005;
                if (readability != null && readability.sprite == humanWalk005.Visual) readability.sprite = humanWalkPhysical005;
                if (castShadow != null && castShadow.sprite == humanWalk005.Visual) castShadow.sprite = humanWalkPhysical005;
            }
            humanWalk005.Clear();
            humanWalk005.Bind(body, readability, castShadow); // explicit original textures, no stale RT
            humanWalkPhysical005 = null;
        }
        /// <summary>
        /// Full teardown: after suspending, the adapter is disposed and the failure latch cleared,
        /// so a new sprite set gets a fresh attempt.
        /// </summary>
        void ReleaseHumanWalk005()
        {
            SuspendHumanWalk005();
            humanWalk005?.Dispose();
            humanWalk005 = null;
            humanWalkPhysical005 = null;
            humanWalkUnavailable005 = false;
        }


        // Intentionally the clean Stream 2725 bank only.  Never accept a bare
        // moving_attack name; three historical probes reused it with mismatched
        // attacks/stances.  Future Stream 2743 may emit its own named clean bank.
        internal static bool PaladinMovingBank2725(SpriteSet set)
        {
            // Needs the last scan to have found moving_attack intent and an exact layout. Both
            // verdicts are static fields written by PaladinBank2743.
            return PaladinBank2743(set) && paladinBankIntent2743 && paladinBankRecognized2725;
        }
        /// <summary>
        /// True for any set whose scan found moving_attack clips or rendered pages, exact or not.
        /// For paladins, UpdateAnimation then bypasses the older composite and crop paths.
        /// </summary>
        internal static bool PaladinNewBankIntent2743(SpriteSet set)
        {
            return PaladinBank2743(set) && paladinBankIntent2743;
        }
        /// <summary>The exact bank's frames: 8 views × 83 (see PaladinBank2743).</summary>
        internal const int TiledPaladinBankCells2725 = 664;
        /// <summary>
        /// True when the cell, in the tiled source order of the last bank scanned, is a frame of a
        /// moving_attack clip.
        /// </summary>
        internal static bool PaladinMovingBankCell2733(int cell)
        {
            // Works against the last scanned bank, so PaladinBank2743 must have run first. An
            // index outside the tiled source list returns false.
            Sprite[] cells = NativeAppearance.TiledPaladinSources2725(paladinBankChecked2725);
            if (cells == null || cell < 0 || cell >= cells.Length) return false;
            foreach (KeyValuePair<string, Clip> x in paladinBankChecked2725.clips)
                if (x.Key.StartsWith("moving_attack", System.StringComparison.Ordinal) && x.Value != null && x.Value.frames != null
                    && System.Array.IndexOf(x.Value.frames, cells[cell]) >= 0) return true;
            return false;
        }
        /// <summary>
        /// Scans a set once and caches the verdicts in statics. It returns true for every non-null
        /// set, so callers read paladinBankIntent2743 and paladinBankRecognized2725 for the answer.
        /// </summary>
        static bool PaladinBank2743(SpriteSet set)
        {
            if (set == null) return false;
            if (set == paladinBankChecked2725) return true;
            // Intent also counts when the set reports rendered pages, even without any
            // moving_attack clip.
            bool any = set.renderedPages2743, exact = true; int names = 0, frames = 0;
            foreach (KeyValuePair<string, Clip> x in set.clips)
            {
                bool moving = x.Key.StartsWith("moving_attack", System.StringComparison.Ordinal);
                any |= moving;
                // Strips the text after the last underscore, so a key "walk_N" counts under
                // "walk". A key whose only underscore is its first character, or that has none, is
                // compared whole.
                int us = x.Key.LastIndexOf('_'); string state = us > 0 ? x.Key.Substring(0, us) : x.Key;
                if (moving || (state == "idle" || state == "walk" || state == "attack" || state == "hurt" || state == "death"))
                {
                    names++; frames += x.Value != null && x.Value.frames != null ? x.Value.frames.Length : 0;
                }
            }
            // Per view, an exact bank has 13 counted clips: idle, hurt and death with one frame
            // each, walk and attack with eight each, and eight moving_attack clips of eight. That
            // is 83 frames per view, and 8 views give 104 clips and 664 frames. Anything else
            // fails before the per-view checks.
            exact = any && names == 104 && frames == 664;
            foreach (string view in Dirs.Names)
            {
                if (!exact) break;
                exact = PaladinBankClip2743(set, "idle", view, PaladinOne2743, 6f, true)
                    && PaladinBankClip2743(set, "hurt", view, PaladinOne2743, 6f, false)
                    && PaladinBankClip2743(set, "death", view, PaladinOne2743, 6f, false)
                    && PaladinBankClip2743(set, "walk", view, PaladinWalk2743, 14.8f, true)
                    && PaladinBankClip2743(set, "attack", view, PaladinAction2743, 24f, false);
                // Each view must hold moving_attack0 through moving_attack7, each matching the
                // action class pattern at 24 fps without looping.
                for (int i = 0; i < 8 && exact; i++)
                    exact = PaladinBankClip2743(set, "moving_attack" + i, view, PaladinAction2743, 24f, false);
            }
            // The verdict is cached even when it fails, so an unrecognized set is not rescanned
            // until a different set arrives.
            paladinBankChecked2725 = set; paladinBankIntent2743 = any; paladinBankRecognized2725 = exact;
            return true;
        }
        /// <summary>
        /// A clip passes only with the exact frame count, fps and loop flag and a contact field of
        /// -1. After that, every frame pair must be the same painted frame exactly when their
        /// classes are equal. With the action pattern, frames 2 and 5 must match while frames 1 and
        /// 2 must differ.
        /// </summary>
        static bool PaladinBankClip2743(SpriteSet set, string state, string view, int[] classes, float fps, bool loop)
        {
            Clip clip;
            if (!set.TryGetExact(state, view, out clip) || clip == null || clip.frames == null || clip.frames.Length != classes.Length || clip.fps != fps || clip.loop != loop || clip.contact != -1)
                return false;
            for (int i = 0; i < classes.Length; i++)
            {
                if (clip.frames[i] == null) return false;
                for (int j = 0; j < i; j++)
                    if (SpriteSet.SamePaintedFrame(clip.frames[i], clip.frames[j]) != (classes[i] == classes[j])) return false;
            }
            // Eight-frame, non-looping clips must also report Contact 2. Looping and one-frame
            // clips need nothing more.
            return classes.Length != 8 || loop || clip.Contact == 2;
        }
        /// <summary>
        /// Maps a paladin walk step and attack cell, both cut from one fixed-size source atlas, to
        /// a prebaked moving-attack cell in a second atlas. Any mismatch in texture, size, pivot,
        /// hip or layout returns false, and the caller falls back to a crop split.
        /// </summary>
        static bool TryPaladinMovingFrame(Sprite step, Sprite action, float hip, out Sprite result)
        {
            result = null;
            // The flag is set before loading, so a missing resource is never looked up again.
            if (!paladinCompositeLoaded)
            {
                paladinCompositeLoaded = true;
                paladinCompositeSource = Resources.Load<Texture2D>("characters/rendered/paladin/atlas");
                paladinCompositeAtlas = Resources.Load<Texture2D>("characters/compositor/paladin_moving");
            }
            if (paladinCompositeAtlas == null || paladinCompositeSource == null || step == null || action == null
                || step.texture != paladinCompositeSource || action.texture != paladinCompositeSource
                || paladinCompositeSource.width != 2048 || paladinCompositeSource.height != 3072
                || paladinCompositeAtlas.width != 2048 || paladinCompositeAtlas.height != 3072
                || Mathf.Abs(hip - 102.08f) > 0.01f)
                return false;
            Rect s = step.rect, a = action.rect;
            if (s.width != 256f || s.height != 256f || a.width != 256f || a.height != 256f
                || step.pivot != new Vector2(128f, 24f) || action.pivot != new Vector2(128f, 24f)
                || step.pixelsPerUnit != 1f || action.pixelsPerUnit != 1f || s.x != a.x) return false;
            // The column is x over 256. Rows count from the top of the 3072 px sheet: step cells
            // sit in rows 1–4 and action cells in rows 5–7. For s.y = 2560, (3072 − 2560 − 256) /
            // 256 = 1, and subtracting 1 gives stepRow 0. The step and the action must share a
            // column.
            int c = Mathf.RoundToInt(s.x / 256f);
            int stepRow = Mathf.RoundToInt((3072f - s.y - 256f) / 256f) - 1;
            int actionRow = Mathf.RoundToInt((3072f - a.y - 256f) / 256f) - 5;
            if (c < 0 || c >= 8 || stepRow < 0 || stepRow >= 4 || actionRow < 0 || actionRow >= 3
                || s.x != c * 256 || s.y != 3072 - (stepRow + 2) * 256
                || a.y != 3072 - (actionRow + 6) * 256) return false;
            // Composite rows are action-major, with four step rows per action row, giving 3 × 4 =
            // 12 rows of 8 columns. actionRow 2, stepRow 3 and column 5 give row 11, index 93, and
            // a rect at y = 3072 − 12 × 256 = 0.
            int atlasRow = actionRow * 4 + stepRow;
            int index = atlasRow * 8 + c;
            if (!paladinCompositeFrames.TryGetValue(index, out result))
            {
                // Built once per index and kept in a static cache shared by all paladins. The
                // pivot sits 24 px above the cell bottom, matching the source cells' pivot.
                result = Sprite.Create(paladinCompositeAtlas,
                    new Rect(c * 256, 3072 - (atlasRow + 1) * 256, 256f, 256f),
                    new Vector2(.5f, 24f / 256f), 1f);
                result.name = "paladin_moving_" + c + "_" + actionRow + "_" + stepRow;
                paladinCompositeFrames[index] = result;
            }
            return true;
        }

        /// <summary>
        /// Uses the set's recorded hip height, else 44% of the height above the pivot. A 256 px
        /// cell pivoted at 24 gives 232 × 0.44 = 102.08.
        /// </summary>
        float HipPixels(Sprite s)
        {
            return sprites.hipPixels.TryGetValue(s, out float h) ? h
                : (s.rect.height - s.pivot.y) * 0.44f;
        }

        /// <summary>
        /// Keyed by source sprite, hip rounded to whole pixels, and half. The static cache is
        /// shared by all actors and keeps every crop it builds.
        /// </summary>
        static readonly Dictionary<(Sprite, int, bool), Sprite> crops = new Dictionary<(Sprite, int, bool), Sprite>();
        /// <summary>
        /// Cuts a sprite at the hip into an upper or lower part, each keeping the original pivot in
        /// world terms so the two line up at the same position. The parts overlap by 6 px around
        /// the cut. For a 256 px rect with pivot.y 24 and hip 102, virtualY is 126, the lower part
        /// is 129 px tall, and the upper part starts at 123 with its pivot at 24 − 123 = −99, below
        /// its own rect.
        /// </summary>
        static Sprite Crop(Sprite s, float hip, bool lower)
        {
            if (s == null) return null;
            var key = (s, Mathf.RoundToInt(hip), lower);
            if (crops.TryGetValue(key, out Sprite cached)) return cached;
            Rect r = s.rect;
            // The virtual pivot is below both the source rect and the finished
            // feet.  Clamping it to the actual rect (or to a texel before feet)
            // moved Angela's painted torso 32 artwork px. Bounding legs above the
            // hips keeps their origin on the feet, exactly where Unity's pivot is.
            float virtualY = Mathf.Clamp(s.pivot.y + hip, 2f, r.height - 2f);
            Sprite result;
            if (lower)
            {
                Rect rect = new Rect(r.x, r.y, r.width, Mathf.Min(r.height, virtualY + 3f));
                result = Sprite.Create(s.texture, rect,
                    new Vector2(s.pivot.x / rect.width, s.pivot.y / rect.height),
                    s.pixelsPerUnit);
            }
            else
            {
                float cut = Mathf.Max(0f, virtualY - 3f);
                Rect rect = new Rect(r.x, r.y + cut, r.width, r.height - cut);
                result = Sprite.Create(s.texture, rect,
                    new Vector2(s.pivot.x / rect.width, (s.pivot.y - cut) / rect.height),
                    s.pixelsPerUnit);
            }
            result.name = s.name;
            crops[key] = result;
            return result;
        }

        /// <summary>
        /// Fixed per actor after the first call: 0.00 to 6.27 in steps of 0.01, used as a phase
        /// offset for sway and glow pulse.
        /// </summary>
        float GetInstanceHash()
        {
            if (hashSeed < 0) hashSeed = Random.Range(0, 628);
            return hashSeed * 0.01f;
        }

        /// <summary>Swap the body's sprite set (evolution stands, weapon switch).
        /// Everything that keys off the set - pose clips, the glow
        /// frames, the side-facing flip - re-reads on the next update.</summary>
        protected void SwapSprites(SpriteSet set, float scale)
        {
            // Every owner is released before the set changes, so each restores a baseline drawn
            // from the old set. If a human walk adapter existed and no owner took the frame after
            // resampling, the renderers' source textures are restored explicitly.
            bool walkAdapter = humanWalk005 != null;
            ReleaseEnemyWalk015(); // before the old baseline is forgotten
            ReleaseHumanWalk005(); // this public baseline swap is the other lifetime release
            ReleaseCompleteStaff029();
            ReleaseLightstormOwner019(true);
            sprites = set;
            baseScale = scale;
            body.transform.localScale = Vector3.one * scale;
            if (castShadow != null) castShadow.transform.localScale = Vector3.one * scale;
            UpdateAnimation(0f);
            if (walkAdapter && !HumanWalkVisible005 && !HumanGearVisible005 && !CompleteStaff029Visible &&
                !LightstormOwner019Visible && !PaladinGearVisible005 && !GearVisible004)
                HumanWalkPresentation005.RestoreSources(body, readability, castShadow);
        }

        public virtual void TickActor(float dt)
        {
            // The base gameplay tick. Subclasses overriding it must still call it, or timers,
            // recoil and burning stop.
            invincible = Mathf.Max(0f, invincible - dt);
            stagger = Mathf.Max(0f, stagger - dt);
            attackAnim = Mathf.Max(0f, attackAnim - dt);
            // The player is held in the committed attack shape briefly after the
            // action ends. `poseRecovery` lives apart from `attackAnim` so nothing
            // damages or moves you during it.
            poseRecovery = Mathf.Max(0f, poseRecovery - dt);
            // Refreshing to 0.065 on every tick while the attack runs means recovery counts down
            // only after attackAnim reaches zero, holding the pose for 0.065 s.
            if (isPlayer && attackAnim > 0f) poseRecovery = 0.065f;
            hitFlash = Mathf.Max(0f, hitFlash - dt);
            reactionLock = Mathf.Max(0f, reactionLock - dt);
            recoil = Vector2.MoveTowards(recoil, Vector2.zero, 65f * dt);
            knock = Vector2.MoveTowards(knock, Vector2.zero, 900f * dt);
            hunterTimer = Mathf.Max(0f, hunterTimer - dt);
            if (hunterTimer <= 0f) hunterMarks = 0;
            // Each 0.5 s tick deals burnDamage through TakeDamage as "burn", so armor counts at
            // 35% and there is no recoil, squash or stagger. A burnTick at or below zero on entry
            // fires on the first tick.
            if (burning > 0f && !dead)
            {
                burning -= dt;
                burnTick -= dt;
                if (burnTick <= 0f)
                {
                    burnTick += 0.5f;
                    TakeDamage(burnDamage, Position, false, "burn");
                }
            }
        }

        // Begins an attack action: facing, length and release fraction are fixed
        // here, so all animation keys off the complete action rather than a
        // continuous gameplay timer.
        public void BeginAttack(Vector2 aim, float length, float windup, bool retainDirection = false)
        {
            // Aims shorter than about 0.03 keep the current facing. Length is at least 0.05 s, and
            // releaseFraction = windup / length is clamped to 0.05–0.85: length 0.4 with windup
            // 0.12 gives 0.3, and windup 0 gives 0.05. The preview, Lightstorm and staff hooks run
            // before the zero-dt sample, so that sample already sees the new action.
            AnimationStandingPreview003.BeginAction(this);
            attackFacing = aim.sqrMagnitude > 0.001f ? aim.normalized : facing;
            facing = attackFacing;
            attackLength = Mathf.Max(length, 0.05f);
            attackAnim = attackLength;
            releaseFraction = Mathf.Clamp(windup / attackLength, 0.05f, 0.85f);
            if (!retainDirection) visualDirection = V.DirIndex(attackFacing);
            AnimationDariusPreview004.BeginAction(this);
            BeginLightstormAction019();
            BeginCompleteStaffAction029();
            UpdateAnimation(0f);
        }

        /// <summary>
        /// Call after moving, with the actual displacement. travelVelocity is delta over dt, with
        /// dt floored at 0.0001 s. stridePhase advances by distance over strideLength, so 26 px at
        /// 104 is a quarter stride; dead actors keep their phase.
        /// </summary>
        protected void TrackTravel(Vector2 delta, float dt)
        {
            AnimationDariusPreview004.AdvanceTravel(this, delta);
            TrackLightstormOwner019(delta);
            travelVelocity = delta / Mathf.Max(dt, 0.0001f);
            if (!dead) stridePhase = Mathf.Repeat(stridePhase + delta.magnitude / strideLength, 1f);
            if (!dead && isPlayer && (kind == "lyra" || kind == "codebreaker"))
                humanWalkPhase005 = Mathf.Repeat(humanWalkPhase005 + delta.magnitude
                    / (HumanWalkCyclePixels005 * Mathf.Max(.01f, baseScale)), 1f);
        }

        /// <summary>
        /// Subclass hooks for the sampler: state names, the attack aim, whether an attack is
        /// planted, direct contact frame placement, the punch on contact, and the base tint.
        /// </summary>
        protected virtual string AttackState { get { return "attack"; } }
        protected virtual string LocoState(bool moving) { return moving ? "walk" : "idle"; }
        protected virtual Vector2 PresentationAttackAim { get { return attackFacing; } }
        protected virtual bool PlantedAttack { get { return false; } }
        protected virtual bool BlendAttackFrames { get { return true; } }
        protected virtual bool TryAttackFrame(Clip clip, out float position) { position = 0f; return false; }
        protected virtual bool AttackFramePunch { get { return true; } }
        protected virtual Color BodyColor { get { return tint; } }

        /// <summary>Visual update using the actual attack action rather than its
        /// remaining timer: the visible release (and its punch/recoil) lands when
        /// the committed attack reaches its release fraction.</summary>
        public void UpdateAnimation(float dt)
        {
            // Nothing is drawn until SetupVisuals has created the body and a sprite set exists.
            if (body == null || sprites == null) return;
            dt = Mathf.Max(0f, dt); // sampler pause/rewind guard
            game?.DiagnosticDariusPresentation009(this, dt, "entry");
            presentationClock += dt;
            // During a hit pause the source pose holds while the presentation
            // layer still advances; the sampler never rewinds either clock.
            if (impactPause > 0f && !dead)
            {
                ReleaseLightstormOwner019(false);
                impactPause = Mathf.Max(0f, impactPause - dt);
                ApplyPresentation(dt);
                game?.DiagnosticDariusPresentation009(this, dt, "impact_pause_return");
                return;
            }
            // Adapters are cleared before sampling, so only a sample made in this pass can own the
            // body.
            humanWalk005?.Clear();
            humanWalkPhysical005 = null; // every discarded texture branch loses lifetime ownership
            enemyWalk015?.Clear();
            // A player's pose recovery counts as attacking, so the last attack frame holds while
            // attackAnim is already zero.
            bool attacking = (attackAnim > 0f || (isPlayer && poseRecovery > 0f)) && !dead;
            // struck resets between actions and at the very first instant of a non-planted attack,
            // so the impact punch fires once per action.
            if (!attacking || (!PlantedAttack && attackAnim >= attackLength - 0.0001f))
                struck = false;
            Vector2 activeMove = travelVelocity;
            bool moving = AnimationStandingPreview003.ResolveReleaseMoving(this, PresentationMoving);
            // While attacking the view follows the attack aim. While moving and unstaggered it
            // follows the travel direction, and otherwise it follows facing.
            Vector2 aim = attacking ? PresentationAttackAim : (moving && stagger <= 0f ? activeMove.normalized : facing);
            visualDirection = V.StableDir(visualDirection, aim);
            string dirName = Dirs.Names[visualDirection];
            // State precedence is death, then attack, then hurt, then the locomotion state from
            // LocoState.
            string stateName = dead
                ? "death"
                : attacking
                    ? AttackState
                    : (stagger > 0f ? "hurt" : LocoState(moving));
            string key = stateName + "_" + dirName;
            Clip clip = sprites.Get(stateName, dirName);
            Clip authoredClip;
            // An authored clip from AnimationStandingPreview003 replaces the set's clip when one
            // exists.
            if (AnimationStandingPreview003.TryClip(sprites, stateName, dirName, moving, out authoredClip))
                clip = authoredClip;
            // A missing or empty clip ends the update before any presentation step, leaving the
            // previous frame on screen.
            if (clip == null || clip.frames.Length == 0) return;

            float frame;
            bool loop = clip.loop;
            int frameCount = clip.frames.Length;

            if (attacking)
            {
                // A contact position from the preview or the subclass places the frame directly
                // and punches once. Otherwise the curve below uses the clip's contact index.
                if (AnimationStandingPreview003.TryContactPosition(sprites, this, stateName, dirName, moving, clip, out frame)
                    || TryAttackFrame(clip, out frame))
                {
                    if (!struck && AttackFramePunch)
                    {
                        struck = true;
                        impactPunch = 1f;
                    }
                }
                else
                {
                // The visible release = runtime `attackAnim` reaching the release
                // fraction of attackLength.
                    var contactIndex = clip.Contact;
                // Before release, the frame eases in as q² × contact, kept just under contact;
                // after release, it eases out from contact to the last frame. With 5 frames,
                // contact 2 and releaseFraction 0.3, progress 0.15 gives q 0.5 and frame 0.5
                // (index 0). Progress 0.65 gives q 0.5 and 2 + 0.75 × 3 = 4.25, capped at 4.
                float progress = 1f - attackAnim / attackLength;
                // A zero attackAnim during pose recovery reads as progress 1, which selects the
                // last frame.
                if (attackAnim <= 0f) progress = 1f;
                if (progress < releaseFraction)
                {
                    float q = progress / releaseFraction;
                    frame = Mathf.Min(q * q * contactIndex,
                        Mathf.Max(0f, contactIndex - 0.001f));
                }
                else
                {
                    float q = (progress - releaseFraction) / Mathf.Max(0.001f, 1f - releaseFraction);
                    frame = Mathf.Min(contactIndex +
                        (1f - (1f - q) * (1f - q)) * (frameCount - contactIndex),
                        frameCount - 1f);
                    if (!struck) { struck = true; impactPunch = 1f; }
                }
                }
                // Attacks never loop and leave clipTime at zero.
                loop = false;
                clipName = key;
                clipTime = 0f;
            }
            else if (stateName == "walk")
            {
                // Walk frames follow distance travelled (stridePhase), not clip time.
                frame = stridePhase * frameCount;
                // Frames come from floor(stridePhase × count): with 8 frames and stridePhase 0.4
                // the frame is 3.2, so index 3.
                loop = true;
                clipName = key;
            }
            else
            {
                // clipTime resets only when the state changes, not the direction, so turning while
                // idle continues the cycle.
                if (clipName != key)
                {
                    if (!clipName.StartsWith(stateName + "_")) clipTime = 0f;
                    clipName = key;
                }
                float speed = stateName == "walk"
                    ? Mathf.Clamp(velocity.magnitude / Mathf.Max(moveSpeedForAnim, 1f), 0.25f, 1.6f)
                    : 1f;
                clipTime += dt * speed;
                frame = clipTime * clip.fps;
                // Looping clips wrap; other clips hold on their last frame.
                frame = loop ? Mathf.Repeat(frame, frameCount) : Mathf.Min(frame, frameCount - 1f);
            }

            int idx = Mathf.Clamp(Mathf.FloorToInt(frame), 0, frameCount - 1);
            debugFrame = idx;
            body.sprite = clip.frames[idx];
            Sprite splitSource = body.sprite;
            Sprite splitStep = null;
            float splitSourceHip = 0f;
            groundFrame = body.sprite;
            // A rendered attack is never mirrored: that turns left/right hands and
            // weapons into the wrong body. Only the unrendered titan attack flips.
            body.flipX = !sprites.rendered
                && kind == "patchwork_titan" && stateName == "attack"
                && (dirName == "W" || dirName == "NW" || dirName == "SW");
            // These frame roles are rebuilt on every pass. Any left over from the last update
            // would keep a stale split or composite.
            movingCompositeFrame = null;
            fullFrame = null;
            legsSprite = null;

            // A player attacking while moving keeps walking legs under the
            // attack: either an authored moving-attack frame or a hip split of
            // the action over the current walk step.
            Clip travelWalk = isPlayer && attacking && moving
                && !dead && stagger <= 0f
                ? sprites.Get("walk", dirName) : null;
            // Only a player who is attacking, moving and not staggered gets walking legs under the
            // attack, and the walk clip needs at least two frames.
            if (travelWalk != null && travelWalk.frames.Length >= 2)
            {
                // Select the walk step nearest travel; a step against the aim plays
                // the stride backwards. Frames are copied, never interpolated.
                float alignment = Vector2.Dot(activeMove.normalized,
                    PresentationAttackAim.normalized);
                // Dot products beyond ±0.15 update backstep. Moving left while aiming right gives
                // −1, so a stride at phase 0.3 plays as 0.7.
                if (Mathf.Abs(alignment) > .15f) backstep = alignment < 0f;
                float authoredStride = backstep ? 1f - stridePhase : stridePhase;
                int walkIdx = Mathf.Clamp(Mathf.FloorToInt(authoredStride * travelWalk.frames.Length),
                    0, travelWalk.frames.Length - 1);
                Sprite step = travelWalk.frames[walkIdx];
                // Painted heroes use no hip split. The "seltavik" bank takes the action frame from
                // the clip for the current step. "codebreaker" uses the even-numbered step clip of
                // each pair, so step 5 maps to moving_attack4, and only when that clip's length
                // equals the attack's.
                if (sprites.PaintedHero027)
                {
                    fullFrame = body.sprite;
                    groundFrame = body.sprite;
                    int seam = Mathf.Clamp(Mathf.FloorToInt(authoredStride * travelWalk.frames.Length), 0,
                        travelWalk.frames.Length - 1);
                    if (sprites.PaintedHero027For("seltavik") &&
                        sprites.TryGetExact(
                            "moving_attack" + seam, dirName, out Clip painted028) && painted028.frames.Length == 5)
                    {
                        // The painted "seltavik" bank has one five-frame moving_attack clip
                        // per walk step, indexed by the action frame.
                        movingCompositeFrame = painted028.frames[Mathf.Clamp(idx, 0, painted028.frames.Length - 1)];
                        body.sprite = movingCompositeFrame; groundFrame = movingCompositeFrame;
                    }
                    else if (sprites.PaintedHero027For("codebreaker") && stateName == "attack" && travelWalk.frames.Length == 8)
                    {
                        Clip codePair;
                        if (sprites.TryGetExact("moving_attack" + (2 * (seam / 2)), dirName, out codePair) &&
                            codePair.frames.Length == frameCount)
                        {
                            movingCompositeFrame = codePair.frames[idx];
                            body.sprite = movingCompositeFrame; groundFrame = movingCompositeFrame;
                        }
                    }
                }
                else
                {
                // Unpainted sets cut at the walk step's hip. groundFrame becomes the step, so the
                // foot height follows the legs.
                groundFrame = step;
                float hip = splitHip = HipPixels(step);
                splitStep = step;
                splitSourceHip = hip;
                fullFrame = body.sprite;
                // For paladin sets with moving_attack intent, the separated frame is used only if
                // the bank is exact; otherwise the full action frame stays, without a split. The
                // composite atlas path applies only to paladins without that intent.
                if (kind == "paladin" && PaladinNewBankIntent2743(sprites))
                {
                    int seam = Mathf.Clamp(Mathf.FloorToInt(authoredStride * travelWalk.frames.Length), 0, travelWalk.frames.Length - 1);
                    Clip pair;
                    if (PaladinMovingBank2725(sprites)
                        && sprites.TryGetExact("moving_attack" + seam, dirName, out pair)
                        && pair.frames.Length != 0)
                    {
                        Sprite separated = pair.frames[Mathf.Clamp(idx, 0, pair.frames.Length - 1)];
                        if (separated != null) { movingCompositeFrame = separated; body.sprite = separated; }
                    }
                }
                else if (kind == "paladin" && TryPaladinMovingFrame(step, fullFrame, hip, out movingCompositeFrame))
                    body.sprite = movingCompositeFrame;
                else if (kind == "angela"
                    && AnimationRigPreview002.TryMovingFrame(step, fullFrame,
                        out movingCompositeFrame))
                {
                    // Angela's moving frame is the original action body plus the
                    // paired grounded anchor.
                    body.sprite = movingCompositeFrame;
                    groundFrame = movingCompositeFrame;
                }
                else
                {
                    // Default split: legs are cropped from the walk step below the hip and the
                    // torso from the action frame above it, both keeping the feet at the same
                    // pivot.
                    legsSprite = Crop(step, hip, true);
                    body.sprite = Crop(body.sprite, hip, false);
                }
                }
            }

            // Blend and preview outputs reset on each pass. The preview may then replace the
            // frame, keeping any physical frame already saved.
            blendSprite = null;
            blendAlpha = 0f;
            dariusCompositeFrame = null;
            dariusCompositeLocomotion = false;
            if (AnimationDariusPreview004.TryFrame(this, sprites, baseScale,
                    strideLength, stateName, dirName, moving, body.sprite,
                    PresentationFrame, PresentationFrame, out Sprite sx, dt))
            {
                fullFrame = fullFrame != null ? fullFrame : body.sprite;
                movingCompositeFrame = null;
                dariusCompositeFrame = sx;
                body.sprite = sx;
                body.flipX = false;
                dariusCompositeLocomotion = AnimationDariusPreview004.UsesMovingStance;
                legsSprite = null;
            }

            // Lightstorm owner 019 and the complete staff 029 are exclusive: the owner is tried
            // only when the staff is not requested.
            if (!CompleteStaff029Requested)
                TryLightstormOwner019(dt, stateName, dirName, attacking ? PresentationAttackAim : aim);
            TryCompleteStaff029(dt, stateName, dirName, moving);
            // Each owner receives the unsplit clip frame and, when a split happened, the walk step
            // and hip. Each captures the body's sprite at its own call as its baseline, and a
            // later owner that accepts replaces body.sprite again.
            SampleGear004(splitSource, splitStep, splitSourceHip);
            SamplePaladinGear005(splitSource, body.sprite, splitStep != null);
            SampleHumanGear005(splitSource, splitStep, splitSourceHip);
            SampleHumanWalk005(stateName, dirName, moving, attacking, splitSource);
            SampleEnemyWalk015(stateName, dirName, idx);
            ApplyPresentation(dt);
            game?.DiagnosticDariusPresentation009(this, dt, "sample", stateName, dirName, moving);
        }

        /// <summary>The per-frame presentation layer, decoupled from sprite
        /// selection so the death update can run it standalone.</summary>
        protected void ApplyPresentation(float dt)
        {
            // Rises by SmoothStep to 1 at release and falls back to 0 at the end; halfway through
            // the wind-up it is 0.5. It stays at zero whenever a walking pose is shown.
            float attackWeight = 0f;
            if (attackAnim > 0f && !dead && !WalkingPose)
            {
                float inAction = 1f - attackAnim / attackLength;
                attackWeight = inAction < releaseFraction
                    ? Mathf.SmoothStep(0f, 1f, inAction / releaseFraction)
                    : 1f - Mathf.SmoothStep(0f, 1f, (inAction - releaseFraction) / Mathf.Max(0.001f, 1f - releaseFraction));
            }
            // Local progress through the action: drives the wind-up crouch and
            // contact-open punch.
            float ct = attackAnim > 0f ? 1f - attackAnim / attackLength : 1f;
            // A sine bump over the wind-up, peaking halfway to release and zero afterwards. It
            // drives the crouch in scale and the backward pull of the lunge.
            float windup = attackAnim > 0f && ct < releaseFraction
                ? Mathf.Sin(ct / releaseFraction * Mathf.PI) : 0f;

            // ----- deterministic process locomotion ----------------------
            float cadence = Mathf.Clamp01(travelVelocity.magnitude / Mathf.Max(moveSpeedForAnim, 1f));
            // cadence is actual speed over moveSpeedForAnim, clamped to 0–1. |sin(4π ×
            // stridePhase)| peaks four times per stride cycle.
            float phase = Mathf.Sin(stridePhase * Mathf.PI * 4f);

            // Hand-drawn and owned frames already carry their own motion; the
            // procedural bounce, lean and squash stay off for them.
            bool proceduralDisabled = sprites.PaintedHero027 || EnemyWalkVisible015 || HumanWalkVisible005
                || CompleteStaff029Visible || LightstormOwner019Visible
                || AnimationStandingPreview003.IsFrame(body.sprite)
                || AnimationDariusPreview004.IsFrame(body.sprite);
            // Painted deaths (except painted "angela") and authored enemy deaths keep the body at
            // its origin, with no lift, spin, lean or squash.
            bool paintedDyingBody = dead && (sprites.PaintedHero027 && !sprites.PaintedHero027For("angela")
                || !isPlayer && sprites.authoredEnemyDeath3401);
            bool authoredMotion = (WalkingPose || PlantedAttack || proceduralDisabled) && !dead;
            // Bounce reaches 2.8 units (1.5 for bosses) at full cadence. It is off during attacks,
            // death and authored motion, and when motion effects are disabled.
            float bounce = authoredMotion || dead || attackAnim > 0f || !Prefs.motionEffects ? 0f
                : Mathf.Abs(phase) * cadence * (boss ? 1.5f : 2.8f);
            // Recoil plus a forward push at release minus a pull back during the wind-up. A
            // non-boss at full attackWeight shifts 9 units along attackFacing.
            Vector2 lungeOffset = authoredMotion ? Vector2.zero
                : recoil + attackFacing * (attackWeight * (boss ? 5f : 9f)
                    - windup * (boss ? 3 : 5));
            body.transform.localPosition = paintedDyingBody ? Vector3.zero
                : new Vector3(lungeOffset.x, lungeOffset.y + deathLift + bounce, 0f);

            // Death spin ramps up to its full angle over the first 0.35 s.
            float spin = dead && !paintedDyingBody ? deathSpin * Mathf.Clamp01(deathAge / 0.35f) : 0f;

            var moveVelocity = travelVelocity;
            // Leans against horizontal travel, up to 3° (1.5° for bosses), smoothed at an
            // exponential rate of 12 per second, so a change is about 70% done after 0.1 s.
            float lean = dead ? 0f
                : Mathf.Clamp(-moveVelocity.x / Mathf.Max(moveSpeedForAnim, 1f), -1f, 1f) * (boss ? 1.5f : 3f);
            // An authored motion or painted death never adds a lean.
            leanAngle = authoredMotion || paintedDyingBody ? 0f
                : Mathf.Lerp(leanAngle, lean, 1f - Mathf.Exp(-12f * dt));
            // A breathing sway of ±0.012 in scale, offset per actor and off while dead or
            // attacking.
            float sway = dead || attackAnim > 0f ? 0f
                : Mathf.Sin(presentationClock * (boss ? 1.6f : 2.4f) + GetInstanceHash()) * 0.012f;
            body.transform.localRotation = Quaternion.Euler(0, 0, spin + leanAngle);

            // Punch fades from 1 to zero in 1/7 s and squash in 1/9 s. Both are squared before
            // use, which gives a sharper falloff.
            impactPunch = Mathf.MoveTowards(impactPunch, 0f, dt * 7f);
            hitSquash = Mathf.MoveTowards(hitSquash, 0f, dt * 9f);
            float punch = impactPunch * impactPunch, squash = hitSquash * hitSquash;
            // A fresh punch of 1 widens the body by 6% and shortens it by 4.5%. A full hit squash
            // widens it by 5% and shortens it by 6%.
            float sxScale = 1f - sway * 0.5f + punch * 0.06f + squash * 0.05f + windup * 0.025f;
            float syScale = 1f + sway - punch * 0.045f - squash * 0.06f - windup * 0.025f;
            body.transform.localScale = proceduralDisabled || paintedDyingBody
                ? new Vector3(baseScale, baseScale, 1f)
                : new Vector3(baseScale * sxScale, baseScale * syScale, 1f);
            // A dead patchwork titan enemy sorts on a fixed low order, as do its glow and burn
            // layers, instead of by foot depth.
            bool bottomLayer = dead && !isPlayer && kind == "patchwork_titan";
            int bodyDepth = bottomLayer ? -30500 : Depth.Of(Position.y);
            // The ground shadow shrinks slightly with the bounce: 2.8 units of bounce reduce it by
            // about 3.4%.
            shadow.transform.localScale = new Vector3(shadowSize * (1f - bounce * .012f) / Art.Glow.bounds.size.x,
                shadowSize * .45f * (1f - bounce * .012f) /
                Art.Glow.bounds.size.y, 1);
            body.sortingOrder = bodyDepth;
            burnVisual.sortingOrder = bodyDepth + 1;
            burnVisual.enabled = burning > 0f && !dead;
            burnVisual.color = V.A(Color.white, isPlayer ? 0.3f : 0.48f);
            // Burn frames are indexed from the negative remaining burn time, so they advance as
            // burning runs down.
            if (burnFrames1343 != null && burnVisual.enabled)
            {
                burnVisual.sprite = burnFrames1343[GroundBodies1343.Loop(-burning)];
                burnVisual.color = V.A(ProjectileBodies1336.Tint(
                    new Color(1, 0.45f, 0.15f), 0.25f), isPlayer ? 0.3f : 0.48f);
            }

            // Tint priority is hit flash (only with screen flash enabled), then burn, then chill.
            // A dead body's alpha falls linearly over 1 s after DeathHold: DeathHold 1 and
            // deathAge 1.5 give 0.5.
            Color c = BodyColor;
            if (!dead && hitFlash > 0f && Prefs.screenFlash) c = new Color(1.4f, 1.28f, 1.15f);
            else if (burning > 0f && !dead) c = new Color(1.2f, 0.65f, 0.4f);
            else if (chill > 0f) c = new Color(0.55f, 0.8f, 1.4f);
            if (invincible > 0f && isPlayer) c.a = 0.55f;
            if (dead) c.a = Mathf.Clamp01(1f - Mathf.Max(0f, deathAge - DeathHold) / 1f);
            body.color = c;
            if (legs != null)
            {
                // Legs-band: the torso crop above already sets up at the hip,
                // so the legs sprite binds over the bare feet y=0.
                legs.enabled = legsSprite != null && c.a > 0.05f;
                if (legs.enabled)
                {
                    legs.sprite = legsSprite;
                    legs.sortingOrder = bodyDepth;
                    legs.color = c;
                }
            }
            if (glow != null)
            {
                // During a split, the full action's emissive frame is cropped at the same hip as
                // the torso; painted heroes use the body's own emissive frame. Glow stays off
                // under the complete staff and the Lightstorm owner.
                Sprite gs = fullFrame != null && !sprites.PaintedHero027 ? Crop(sprites.Emissive(fullFrame), splitHip, false)
                    : sprites.Emissive(body.sprite);
                glow.enabled = !CompleteStaff029Visible && !LightstormOwner019Visible && gs != null && c.a > 0.05f;
                if (glow.enabled)
                {
                    glow.sprite = gs;
                    glow.flipX = body.flipX;
                    glow.sortingOrder = bottomLayer ? bodyDepth + 1 : Depth.Of(Position.y) + 1;
                    // The pulse swings between 0.64 and 1.0, offset per actor.
                    float pulse = 0.82f + 0.18f * Mathf.Sin(presentationClock * 3.1f + GetInstanceHash() * 9f);
                    glow.color = new Color(1f, 1f, 1f, Mathf.Clamp01(glowStrength * pulse * c.a));
                }
            }
            if (blend != null)
            {
                blend.enabled = blendSprite != null && blendAlpha > 0.01f && c.a > 0.05f;
                if (blend.enabled)
                {
                    blend.sprite = blendSprite;
                    blend.flipX = body.flipX;
                    blend.sortingOrder = bodyDepth;
                    var bc = c;
                    bc.a *= blendAlpha;
                    blend.color = bc;
                }
            }
            PresentEquipment();
            if (readability != null)
            {
                // The static silhouette is ON while the hero is burning (the
                // flame canopy would lose it), is ON in front of anything
                // that would otherwise hide him, and is OFF at normal
                // visibility. Ties (same foot-line depth) go behind the figure.
                bool needed = burning > 0f || (this is Hero hero && Spark.ObscuresHero(hero));
                // Any living enemy sorting at or in front of the hero's depth whose bounds overlap
                // the body turns the silhouette on. The scan stops at the first such enemy.
                if (!dead)
                    foreach (var e in game.Enemies())
                        if (!e.dead && Depth.Of(e.Position.y) >= bodyDepth &&
                            e.VisualBounds.Intersects(body.bounds)) { needed = true; break; }
                // The silhouette and cast shadow copy PresentationFrame, so owner output is
                // outlined and shadowed too.
                readability.sprite = PresentationFrame;
                readability.flipX = body.flipX;
                readability.enabled = !dead && needed;
            }
            // The ground shadow hides once a corpse is past DeathHold; the cast shadow fades over
            // the first second of death.
            shadow.enabled = !dead || deathAge < DeathHold;
            if (burnLight != null) burnLight.enabled = burning > 0f && !dead;
            if (castShadow != null)
            {
                castShadow.sprite = PresentationFrame;
                castShadow.flipX = body.flipX;
                castShadow.color = new Color(0, 0, 0, 0.34f * c.a * (dead ? Mathf.Clamp01(1f - deathAge) : 1f));
                castShadow.transform.localScale = body.transform.localScale;
            }
            // Owner bindings run last, after every renderer has its sprite, so each owner can
            // point body, silhouette and cast shadow at its own texture or restore the originals.
            AnimationDariusPreview004.SyncBindings(this, body, readability, castShadow);
            SyncLightstormOwner019();
            SyncGear004();
            SyncPaladinGear005();
            SyncHumanGear005();
            SyncCompleteStaff029();
            humanWalk005?.Bind(body, readability, castShadow);
            enemyWalk015?.Sync();
            SyncFxEraser3310R4(dt, c);
        }

        // FX004 (3310 R4): cast-only selective fog dimming of the player's plain
        // body sprite. Owned canvases, the lightning weapon family ("storm") and
        // the legs split are excluded and attributed in the block status; the dim
        // follows the measured pixel coverage and yields to protected guidance.
        void SyncFxEraser3310R4(float dt, Color c)
        {
            // The dim applies only to a living player's plain body sprite from a non-luma-key set,
            // with no lightning-weapon flag on the material, no legs split, and no owner or
            // preview frame.
            if (fxEraserBody3310R4 == null) return;
            Material bm = body.sharedMaterial;
            bool limbGuard = bm != null && bm.HasProperty("_LightningWeapon")
                && bm.GetFloat("_LightningWeapon") > .5f;
            bool legsSplit = legs != null && legs.enabled && legs.sprite != null;
            bool eligible = isPlayer && !dead && body.enabled && body.sprite != null
                && sprites != null && !sprites.lumaKey && !limbGuard && !legsSplit
                && !HumanWalkVisible005 && !CompleteStaff029Visible && !HumanGearVisible005
                && !PaladinGearVisible005 && !GearVisible004 && !LightstormOwner019Visible
                && dariusCompositeFrame == null;
            // Coverage is measured only on updates where time passes; ineligible frames read zero.
            if (!eligible) fxCoverage3310R4 = 0f;
            else if (dt > 0f) fxCoverage3310R4 = FxCoverage3310R4.Measure(this, body.bounds);
            // The dim moves at 4 per second toward 0.6 while coverage is at least 0.55, so full
            // dim takes 0.15 s; otherwise it fades back to zero.
            if (dt > 0f) fxDim3310R4 = Mathf.MoveTowards(fxDim3310R4,
                fxCoverage3310R4 >= 0.55f ? 0.6f : 0f,
                dt * 4f);
            // The block label records why the dim is off: "storm", "legs_split" or "unsupported".
            // "protected_guidance" overrides it when guidance overlaps the body.
            fxDimBlock3310R4 = eligible ? "" : (limbGuard ? "storm" : (legsSplit ? "legs_split" : "unsupported"));
            if (!eligible) fxDim3310R4 = 0f;
            if (fxDim3310R4 > 0f && FxGuidance3310R4.Overlaps(body.bounds))
            {
                fxDim3310R4 = 0f; fxDimBlock3310R4 = "protected_guidance";
            }
            // Final alpha scales with body alpha and never exceeds 0.6.
            MirrorFxEraser3310R4(fxEraserBody3310R4, body,
                Mathf.Clamp(fxDim3310R4 * c.a, 0f, 0.6f));
        }

        /// <summary>
        /// Copies sprite, flips and property block from the source only while on. Want runs either
        /// way, so the eraser also gets turned off.
        /// </summary>
        void MirrorFxEraser3310R4(SpriteRenderer eraser, SpriteRenderer source, float alpha)
        {
            if (eraser == null) return;
            bool on = alpha > .001f && source != null && source.enabled && source.sprite != null;
            if (on)
            {
                eraser.sprite = source.sprite;
                eraser.flipX = source.flipX; eraser.flipY = source.flipY;
                if (fxEraserBlock3310R4 == null) fxEraserBlock3310R4 = new MaterialPropertyBlock();
                source.GetPropertyBlock(fxEraserBlock3310R4); // byte-identical geometry
                eraser.SetPropertyBlock(fxEraserBlock3310R4);
                eraser.color = new Color(1f, 1f, 1f, alpha);
            }
            FxEraser3310R4.Want(eraser, on, source);
        }

        // Write-invisible observers for the pixel coverage measurement.
        internal float FxDim3310R4 { get { return fxDim3310R4; } }
        internal float FxCoverageReview3310R4 { get { return fxCoverage3310R4; } }
        internal string FxDimBlock3310R4 { get { return fxDimBlock3310R4; } }
        internal string FxGateBlock3310R4 { get { return FxEraser3310R4.GateBlock(fxEraserBody3310R4); } }

        /// <summary>Corpse display time: most actors remain through a readable
        /// 1.0 s afterglow; the patchwork titan and carnage remain through 2.4 s.
        /// Damage/removal remain immediate.</summary>
        protected float DeathHold { get { return kind == "patchwork_titan" || kind == "carnage" ? 2.4f : 1f; } }

        /// <summary>
        /// Armor subtracts in full from physical damage and at 35% from other types, with at least
        /// 1 taken, before IncomingMultiplier. 20 physical against 10 armor deals 10, and 20 burn
        /// deals 16.5. Dead or invincible actors take nothing.
        /// </summary>
        public virtual void TakeDamage(float amount, Vector2 origin, bool critical = false, string damageType = "physical")
        {
            if (dead || invincible > 0f) return;
            float taken = Mathf.Max(1f, amount - (damageType == "physical" ? armor : armor * 0.35f));
            taken *= IncomingMultiplier();
            hp -= taken;
            // Player rumble strength is three times the fraction of max hp taken, clamped to
            // 0.25–0.85.
            if (isPlayer) game.Rumble(0.4f, Mathf.Clamp(taken / maxHp * 3f, 0.25f, 0.85f), 0.17f);
            // The flash lasts 0.025 s for burn, 0.1 s for criticals and 0.065 s otherwise; burn
            // causes no squash.
            hitFlash = damageType == "burn" ? 0.025f : critical ? 0.1f : 0.065f;
            if (damageType != "burn") hitSquash = boss ? 0.5f : 1f;
            // A hit far above the hero's power uses the brighter damage-number
            // treatment so the player can tell a big hit from ordinary chip damage.
            bool bigHit = !isPlayer && game.hero != null && amount > game.hero.Power() * 1.35f;
            if (damageType != "burn")
            {
                // Direction away from the hit origin. An origin on the actor's own position gives
                // a zero vector, and so no recoil or knock.
                Vector2 away = (Position - origin).normalized;
                recoil = away * (boss ? 2 : bigHit ? 10 : critical ? 6 : 4);
                // Players always get a short stagger and knock. A hit above 12% of max hp shakes
                // the camera by 1.6 × the hp fraction, clamped to 0.2–0.45.
                if (isPlayer)
                {
                    stagger = 0.045f;
                    knock = away * 45f;
                    if (taken > maxHp * 0.12f)
                        game.ImpactShake(Mathf.Clamp(taken / maxHp * 1.6f, 0.2f, 0.45f));
                }
                else if (!boss && reactionLock <= 0f)
                {
                    // Non-boss enemies react only when reactionLock has run out, and each reaction
                    // sets it again, so rapid hits cannot chain full reactions.
                    stagger = bigHit ? 0.24f : critical ? 0.12f : 0.07f;
                    knock = away * (bigHit ? 260 : critical ? 120 : 60);
                    reactionLock = bigHit ? 0.42f : 0.28f;
                }
                // Enemy hit-stop is 35 ms on big hits and 25 ms on criticals, scaled by
                // Prefs.hitstop; UpdateAnimation holds the frame meanwhile.
                if (!isPlayer)
                {
                    impactPause = (bigHit ? .035f : critical ? .025f : 0f) * Prefs.hitstop;
                    if (bigHit) game.ImpactShake(0.18f);
                }
            }
            // Shows the rounded damage taken, 100 units above the root.
            game.DamageNumber(Position + new Vector2(0, 100), Mathf.RoundToInt(taken),
                critical, isPlayer, bigHit, GetEntityId());
            // Origin and weight are kept for Die, which derives the launch from them.
            lastHitOrigin = origin;
            lastHitHeavy = bigHit || critical;
            if (hp <= 0f && !Survive())
            {
                // Death launch: the angle is the shot-away direction (Die() computes
                // it from lastHitOrigin), the speed reads overkill as a fraction of
                // maxHp plus a heavy-kill bonus.
                overkill = Mathf.Max(0f, -hp) / Mathf.Max(1f, maxHp);
                // hp at −30 with max 100 gives overkill 0.3. Survive can veto death before this
                // point.
                Die();
            }
        }

        /// <summary>
        /// Subclass scaling of damage after armor; 1 by default.
        /// </summary>
        protected virtual float IncomingMultiplier() { return 1f; }

        /// <summary>Called when lethal damage lands; return true to survive.</summary>
        protected virtual bool Survive() { return false; }

        /// <summary>Revive at the given point with full HP and protection.
        /// Clears burning, stagger, attack and hit pause.</summary>
        public void Revive(Vector2 at, float protection)
        {
            dead = false;
            hp = maxHp;
            invincible = protection;
            // The respawn point is moved to the nearest walkable spot for the actor's radius.
            Position = game.world.NearestWalkable(at, radius);
            deathAge = deathLift = deathLiftSpeed = 0f;
            deathVelocity = velocity = travelVelocity = knock = recoil = Vector2.zero;
            burning = stagger = attackAnim = impactPause = 0f;
            UpdateAnimation(0f);
        }

        /// <summary>
        /// Runs once. It zeros timers and motion, launches ordinary enemies, then samples the death
        /// frame before notifying the game.
        /// </summary>
        public virtual void Die()
        {
            if (dead) return;
            dead = true;
            hp = 0f;
            attackAnim = impactPause = stagger = 0f;
            travelVelocity = velocity = Vector2.zero;
            if (!isPlayer && !boss)
            {
                // Shot-away, not exploded: the body flies off along the SHOT VECTOR
                // the hit arrived with, with overkill and heavy damage reading as
                // extra speed.
                Vector2 shot = Position - lastHitOrigin;
                Vector2 dir = shot.normalized;
                // A hit from the actor's own position gives no direction, so a random angle is
                // used.
                if (dir.sqrMagnitude < .01f) dir = V.FromAngle(Random.value * Mathf.PI * 2f);
                // Launch speed is 200, plus up to 420 for overkill up to 1, plus 160 for a heavy
                // hit. Overkill 0.5 on a heavy hit gives 570.
                float launch = 200f + Mathf.Clamp01(overkill) * 420f
                    + (lastHitHeavy ? 160 : 0);
                deathVelocity = dir * launch;
                // Lift speed for that case is 120 + 199.5 = 319.5. The spin below is negative
                // (clockwise) for corpses flying right and positive for those flying left, 18–32
                // degrees.
                deathLiftSpeed = 120f + launch * 0.35f;
                // Spin follows the flight, not coin flips.
                deathSpin = (dir.x >= 0f ? -1f : 1f) * Random.Range(18f, 32f);
                // Heavy overkill bursts the corpse.
                if (overkill > 0.45f || (lastHitHeavy && overkill > 0.2f))
                {
                    exploded = true;
                    game.Burst(Position + new Vector2(0, 55), 70, new Color(1, 0.3f, 0.15f),
                        0.5f, 2);
                    game.Burst(Position, 80, new Color(0.6f, 0.45f, 0.35f), 0.5f, 11);
                    game.ImpactShake(.08f);
                }
            }
            UpdateAnimation(0f);
            // The death frame is sampled before the game is told.
            game.ActorDied(this);
        }

        /// <summary>Animates a dead minion: flies off, then is removed.</summary>
        public bool TickCorpse(float dt)
        {
            // Returns false once the corpse is destroyed, so the caller drops it.
            deathAge += dt;
            // Slides through world collision while its speed decays by exp(−5t), losing about 39%
            // every 0.1 s.
            if (deathVelocity.sqrMagnitude > 1f)
            {
                Position = game.world.Move(Position, deathVelocity * dt, radius);
                deathVelocity *= Mathf.Exp(-5f * dt);
            }
            if (deathLiftSpeed > 0f || deathLift > 0f)
            {
                // Arcs up and back down under 1400 units/s² of gravity. A lift speed of 319.5
                // peaks near 36 units after about 0.23 s.
                deathLift = Mathf.Max(0f, deathLift + deathLiftSpeed * dt);
                deathLiftSpeed -= 1400f * dt;
                if (deathLift <= 0f) deathLiftSpeed = 0f;
            }
            // A busted corpse fades out faster.
            if (exploded) deathAge += dt * 2.5f;
            UpdateAnimation(dt);
            // Destroyed once deathAge passes DeathHold plus 1 s, when the fade has finished; an
            // exploded corpse ages 3.5 times as fast.
            if (deathAge > DeathHold + 1f)
            {
                Object.Destroy(gameObject);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Nested finally blocks make every release and destroy step run even if an earlier one
        /// throws.
        /// </summary>
        protected virtual void OnDestroy()
        {
            try
            {
                ReleaseEnemyWalk015();
                ReleaseHumanWalk005();
                ReleaseCompleteStaff029();
                ReleaseLightstormOwner019(false);
            }
            finally
            {
                try { AnimationDariusPreview004.Detach(this); }
                finally
                {
                    try { DestroyGear004(); }
                    finally
                    {
                        try { DestroyPaladinGear005(); }
                        finally { DestroyHumanGear005(); }
                    }
                }
            }
        }

        /// <summary>
        /// Instance id string of the saved full frame, or null when there is none.
        /// </summary>
        internal string NativeAngelaPhysicalFrame005 { get { return fullFrame ? fullFrame.GetEntityId().ToString() : null; } }
        internal RenderTexture NativeAngelaGearSurface005 { get { return complete029Surface?.Surface; } }
        /// <summary>
        /// Renders one catalog pose straight onto the complete staff surface for a given view, bank
        /// and row, bypassing the animation clock; every argument and state condition is checked
        /// first. The rendered revision is then reset to -1, so the next normal sample renders
        /// again.
        /// </summary>
        internal Dictionary<string, object> NativeAngelaGearSample005(int logicalView, int bank, int row)
        {
            if (!AngelaGearGate005.NativeFixtureApproved || kind != "angela" || !(this is Hero) ||
                !CompleteStaff029Visible || complete029Roles == null || complete029Catalog == null ||
                complete029Surface == null || logicalView < 0 || logicalView >= 8 ||
                bank < 0 || bank > 8 || row < 0 || row > 11) return null;
            int sourceView = StaffSourceAssociation029.CatalogView(logicalView, bank);
            StaffPose029 pose = complete029Catalog.Poses[sourceView, bank, row];
            complete029Roles.EnsureCompletePose();
            complete029Surface.Render(sourceView, pose, null);
            complete029RenderedRoleRevision = -1L;
            var result = new Dictionary<string, object>();
            result["logical_view"] = LightstormCompleteCatalog029.Views[logicalView];
            result["catalog_source_view"] = LightstormCompleteCatalog029.Views[sourceView];
            result["bank"] = bank; result["row"] = row;
            result["selected_modules"] = complete029Surface.SelectedRolesForReview(sourceView, pose);
            result["appearance_body_key"] = complete029Roles.BodyKey;
            result["appearance_weapon_key"] = complete029Roles.WeaponKey;
            result["tip"] = new[] { pose.Tip.x, pose.Tip.y };
            result["grip"] = new[] { pose.Grip.x, pose.Grip.y };
            result["cap"] = new[] { pose.Cap.x, pose.Cap.y };
            result["default_cap_pixels"] = pose.CapPixels;
            result["default_pose_rgba_sha256"] = pose.RgbaSha;
            result["scope"] = "Direct actual GPU source pose through existing029 surface; no animation clock or physical frame assignment";
            return result;
        }
        internal void NativeAngelaGearRelease005()
        {
            if (kind != "angela") return;
            // Restore exactly as the normal nonvisible path does; do not bypass
            // the invisibility guard and fabricate another composition/GPU event.
            ReleaseCompleteStaff029();
        }

        /// <summary>
        /// Null-safe pass-throughs: with no rig, the support point is zero and the stance is -1.
        /// </summary>
        internal bool EnemyWalkVisible015 { get { return enemyWalk015 != null && enemyWalk015.Visible; } }
        internal UnityEngine.Vector2 EnemyWalkSupportLocal015
        {
            get { return enemyWalk015 == null ? UnityEngine.Vector2.zero : enemyWalk015.SupportLocal; }
        }
        internal int EnemyWalkStance015 { get { return enemyWalk015 == null ? -1 : enemyWalk015.Stance; } }

        // Binds the reviewed enemy walk rig; any rejection keeps the baseline set.
        protected void BindEnemyWalk015(string spriteIdentity)
        {
            // Any existing rig is released first, and players never get one.
            ReleaseEnemyWalk015();
            if (isPlayer || sprites == null || body == null) return;
            EnemyLocomotion015.Metadata known;
            // The baseline comes from the candidate's metadata, so rebinding from an already
            // adapted set starts from the original set.
            var baseline = EnemyLocomotion015.TryMetadata(sprites, out known) ? known.Baseline : sprites;
            // An identity rejected before goes straight back to the baseline.
            if (unavailableEnemyWalk015.Contains(spriteIdentity)) { sprites = baseline; strideLength = 104f; return; }
            var candidate = EnemyLocomotion015.ForEnemy(spriteIdentity, baseline);
            strideLength = 104f; // temporary prior; a rejection keeps the baseline
            if (!EnemyLocomotion015.IsOwned(candidate)) { sprites = baseline; return; }
            try
            {
                // If the adapter cannot be built, sprites returns to the baseline and the identity
                // is recorded so the warning appears only once.
                var adapter = new EnemyWalkPresentation015(candidate, body, castShadow);
                sprites = candidate;
                // The stride comes from the rig and is scaled by baseScale.
                strideLength = EnemyLocomotion015.StridePixels(candidate) * Mathf.Max(.01f, baseScale);
                enemyWalk015 = adapter;
            }
            catch (System.Exception x)
            {
                sprites = baseline;
                if (unavailableEnemyWalk015.Add(spriteIdentity))
                    UnityEngine.Debug.LogWarning("ENEMY_WALK015_RIG_REJECT " + spriteIdentity + ": " + x.Message
                        + "; original animation retained.");
            }
        }
        /// <summary>
        /// Only a living enemy in the walk state samples the rig. A false result or an exception
        /// rejects the rig.
        /// </summary>
        void SampleEnemyWalk015(string state, string direction, int frame)
        {
            if (enemyWalk015 == null || state != "walk" || dead || isPlayer) return;
            try
            {
                if (!enemyWalk015.Sample(direction, stridePhase, travelVelocity.normalized,
                        strideLength / Mathf.Max(.01f, baseScale), body.sprite, frame))
                    RejectEnemyWalk015(direction, frame, "walking sample does not match its reviewed rig");
            }
            catch (System.Exception x) { RejectEnemyWalk015(direction, frame, x.Message); }
        }
        /// <summary>
        /// Falls back to the baseline set and picks its walk frame for the same stride phase, so
        /// the figure does not jump. The kind is recorded so the warning appears once.
        /// </summary>
        void RejectEnemyWalk015(string direction, int frame, string reason)
        {
            EnemyLocomotion015.Metadata known;
            if (!EnemyLocomotion015.TryMetadata(sprites, out known)) return;
            ReleaseEnemyWalk015();
            sprites = known.Baseline;
            strideLength = 104f;
            var clip = sprites.Get("walk", direction);
            if (clip != null && clip.frames.Length != 0)
                body.sprite = clip.frames[Mathf.Clamp(Mathf.FloorToInt(stridePhase * clip.frames.Length), 0, clip.frames.Length - 1)];
            if (unavailableEnemyWalk015.Add(known.Kind))
                UnityEngine.Debug.LogWarning("ENEMY_WALK015_SAMPLE_REJECT " + known.Kind + ": " + reason + "; original animation retained.");
        }
        /// <summary>
        /// The field is cleared before Dispose, so a throw cannot leave a disposed adapter in
        /// place.
        /// </summary>
        void ReleaseEnemyWalk015()
        {
            var old = enemyWalk015; enemyWalk015 = null;
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// Describes the player's visible frame as a texture plus a normalized UV rect for an
        /// inventory figure. For owner frames, the body's property block must actually point at the
        /// owner's surface. A rect of (256, 512, 256, 256) on a 2048 × 3072 texture gives UV
        /// (0.125, 0.1667, 0.125, 0.0833). Packed sprites and Lightstorm owner frames are refused.
        /// </summary>
        internal bool TryInventoryFigure017(MaterialPropertyBlock readBuffer, out InventoryFigureFrame017 result)
        {
            result = default(InventoryFigureFrame017);
            if (!isPlayer || !body || !body.enabled || !body.gameObject.activeInHierarchy) return false;
            var frame = PresentationFrame;
            if (!frame || !frame.texture || frame.packed) return false;
            if (LightstormOwner019Visible) return false;
            bool composite = HumanWalkVisible005 || CompleteStaff029Visible || HumanGearVisible005 || PaladinGearVisible005 || GearVisible004;
            RenderTexture surface = HumanWalkVisible005 ? humanWalk005.Surface : CompleteStaff029Visible ? complete029Surface?.Surface :
                (HumanGearVisible005 ? humanGear005?.Surface.Surface : (PaladinGearVisible005 ? paladinGear005?.Surface.Surface : (GearVisible004 ? gearOwner004?.Surface.Surface : null)));
            Texture source = frame.texture;
            if (composite)
            {
                if (!surface || readBuffer == null) return false;
                body.GetPropertyBlock(readBuffer);
                if (!surface.IsCreated() || body.sprite != frame ||
                    readBuffer.GetTexture("_MainTex") != surface) return false;
                source = surface;
            }
            Rect r = frame.rect;
            if (source.width <= 0 || source.height <= 0 || r.width <= 0f || r.height <= 0f ||
                r.xMin < 0f || r.yMin < 0f || r.xMax > source.width || r.yMax > source.height) return false;
            var uv = new Rect(r.x / source.width, r.y / source.height,
                r.width / source.width, r.height / source.height);
            result = new InventoryFigureFrame017(source, uv, r.size, body.flipX, body.flipY, surface != null);
            return true;
        }

        // ----- Lightstorm complete staff 029 ------------------------------

        internal static bool CompleteStaff029Requested
        {
            // Reads the command line once per process, and a failing directory argument latches
            // the rejection. The staff is requested either by the flag or by the resource gate.
            get
            {
                if (!complete029ArgumentsRead)
                {
                    complete029ArgumentsRead = true;
                    string[] args = System.Environment.GetCommandLineArgs();
                    complete029Requested = System.Array.IndexOf(args, "--lightstorm-complete-staff-review029") >= 0;
                    if (complete029Requested)
                    {
                        try
                        {
                            complete029Directory = LightstormCompleteRequest029.DirectoryFrom(args);
                            complete029ArgumentStatus = "requested_not_loaded";
                        }
                        catch (System.Exception x)
                        {
                            complete029ArgumentsRejected = true;
                            complete029ArgumentStatus = "arguments_rejected:" + x.Message;
                            Debug.LogWarning("LIGHTSTORM_COMPLETE029_REJECT: " + x.Message);
                        }
                    }
                }
                return complete029Requested || LightstormCompleteResourceGate029.Allowed;
            }
        }
        /// <summary>
        /// Visible only while the flag, the surface and the frame all exist.
        /// </summary>
        internal bool CompleteStaff029Visible { get { return complete029Visible && complete029Surface != null && lightstormCompleteFrame029 != null; } }
        internal bool CompleteStaff029Moving { get { return CompleteStaff029Visible && complete029Moving; } }
        internal Sprite CompleteStaff029Visual { get { return CompleteStaff029Visible ? lightstormCompleteFrame029 : null; } }
        internal RenderTexture CompleteStaff029SurfaceForReview { get { return CompleteStaff029Visible ? complete029Surface.Surface : null; } }
        protected Sprite CompleteStaff029PhysicalFrame { get { return complete029PhysicalFrame; } }

        /// <summary>
        /// An idle, hurt or death frame counts as an alias of the last attack frame when it is the
        /// same painted frame. For idle in NW, N and NE it also counts when both frames share one
        /// texture, the fixed rect for that view, and a sample pivot exactly 2 px lower.
        /// </summary>
        static bool PublishedQuietAlias030(Sprite sample, Sprite settled, string state, string view)
        {
            if (SpriteSet.SamePaintedFrame(sample, settled)) return true;
            if (state != "idle" || !sample || !settled) return false;
            Rect rect;
            if (view == "NW") rect = new Rect(1395f, 742f, 113f, 146f);
            else if (view == "N") rect = new Rect(1395f, 562f, 116f, 148f);
            else if (view == "NE") rect = new Rect(1395f, 386f, 113f, 146f);
            else return false;
            if (sample.texture == settled.texture && sample.rect == rect && settled.rect == rect
                && sample.pixelsPerUnit == 1f && settled.pixelsPerUnit == 1f)
                return (sample.pivot - (settled.pivot + new Vector2(0f, -2f))).sqrMagnitude < 1e-06f;
            return false;
        }

        /// <summary>
        /// Confirms the set still matches the layout the staff catalog expects. That means the
        /// scale, two resource textures of fixed sizes, and per view an eight-frame looping walk, a
        /// five-frame attack with contact 2, and one-frame idle, hurt and death aliases of the last
        /// attack frame. Each condition goes through LightstormCompleteCatalog029.Need with a
        /// message naming what changed.
        /// </summary>
        static void ValidateCompleteBaseline029(SpriteSet set)
        {
            LightstormCompleteCatalog029.Need(set != null && !set.rendered && !set.lumaKey && !SpriteLibrary.DisableFixes
                && Mathf.Abs(set.scale - 0.7715827f) < 1e-05f, "Published Lightstorm set/scale changed");
            Texture2D walk = Resources.Load<Texture2D>("characters/locomotion34/angela_walk");
            Texture2D attack = Resources.Load<Texture2D>("characters/expanded26/angela_attack");
            LightstormCompleteCatalog029.Need(walk && walk.width == 1048 && walk.height == 1240
                && attack && attack.width == 1592 && attack.height == 1424, "Published source resource changed");
            foreach (string view in LightstormCompleteCatalog029.Views)
            {
                Clip walkClip;
                LightstormCompleteCatalog029.Need(set.TryGetExact("walk", view, out walkClip) && walkClip.loop
                    && walkClip.frames.Length == 8
                    && CompleteStaffArray029.All029(walkClip.frames, s => s && s.texture == walk && s.pixelsPerUnit == 1f),
                    "Own-view gait changed: " + view);
                int viewIndex = System.Array.IndexOf(LightstormCompleteCatalog029.Views, view);
                for (int i = 0; i < 8; i++)
                    StaffSourceAssociation029.ValidateWalk(viewIndex, i, walkClip.frames[i]);
                Clip attackClip;
                LightstormCompleteCatalog029.Need(set.TryGetExact("attack", view, out attackClip)
                    && attackClip.frames.Length == 5 && attackClip.Contact == 2
                    && CompleteStaffArray029.All029(attackClip.frames, s => s && s.texture == attack && s.pixelsPerUnit == 1f),
                    "Own-view action changed: " + view);
                foreach (string state in new[] { "idle", "hurt", "death" })
                {
                    Clip quiet;
                    LightstormCompleteCatalog029.Need(set.TryGetExact(state, view, out quiet) && quiet.frames.Length == 1
                        && PublishedQuietAlias030(quiet.frames[0], attackClip.frames[4], state, view),
                        "Quiet alias changed: " + state + "/" + view);
                }
            }
        }

        /// <summary>
        /// Painted "angela" sets skip the staff, and release it if its surface is no longer on the
        /// body. Any other set returns false and proceeds.
        /// </summary>
        bool SkipPaintedCompleteStaff2878()
        {
            if (sprites == null || !sprites.PaintedHero027For("angela")) return false;
            if (complete029Surface != null && body && body.sprite == complete029Surface.Visual) return true;
            ReleaseCompleteStaff029();
            return true;
        }

        /// <summary>
        /// For the current player "angela", selects a catalog bank and row, samples continuous
        /// motion, and renders the whole figure to a surface that becomes body.sprite. The baseline
        /// and physical frames are captured first, so any early return or rejection leaves the
        /// sampled frame.
        /// </summary>
        void TryCompleteStaff029(float dt, string state, string view, bool moving)
        {
            if (SkipPaintedCompleteStaff2878()) return;
            if (!CompleteStaff029Requested)
            {
                if (complete029Surface != null) ReleaseCompleteStaff029();
                return;
            }
            var hero = this as Hero;
            if (hero == null || game == null || game.hero != this || !isPlayer || kind != "angela")
            {
                if (complete029Surface != null) ReleaseCompleteStaff029();
                return;
            }
            complete029BaselineBody = body.sprite;
            complete029PhysicalFrame = fullFrame != null ? fullFrame : body.sprite;
            complete029Visible = false;
            lightstormCompleteFrame029 = null;
            // Rejection is latched: complete029Rejected is private and only ever set true, so the
            // staff stays off for this actor from then on.
            if (complete029ArgumentsRejected || complete029Rejected)
            {
                complete029Status = complete029ArgumentsRejected ? complete029ArgumentStatus : complete029Status;
                return;
            }
            // Works only at exactly the published scale and stride; anything else keeps the
            // baseline.
            if (Mathf.Abs(baseScale - 0.7715827f) > 1e-05f || Mathf.Abs(strideLength - 90.09f) > 0.001f)
            {
                complete029Status = "baseline_scope:scale_or_stride";
                return;
            }
            try
            {
                // A new sprite set rebuilds everything: old resources are released, the set is
                // validated, and a catalog, role controller and surface are created.
                if (complete029Set != sprites)
                {
                    ReleaseCompleteStaff029();
                    ValidateCompleteBaseline029(sprites);
                    LightstormCompleteCatalog029 catalog = complete029Directory != null
                        ? LightstormCompleteCatalog029.Load(complete029Directory)
                        : LightstormCompleteCatalog029.LoadResources();
                    WholeFigureSurface029 surface = null;
                    LightstormRoleController029 roles = null;
                    try
                    {
                        AngelaGearProvider005.EnsureRegisteredForApprovedHero016(hero);
                        roles = new LightstormRoleController029(hero, catalog);
                        roles.Refresh(hero.EquipmentAppearancePlan001());
                        surface = new WholeFigureSurface029(catalog,
                            Resources.Load<Shader>("animation_review004/DariusContinuous004"), roles);
                    }
                    catch (System.Exception x)
                    {
                        // Resources built so far are disposed here and the exception is rethrown,
                        // so the outer catch latches the rejection.
                        try
                        {
                            roles?.Reject(x);
                            roles?.Dispose();
                        }
                        finally { catalog.Dispose(); }
                        throw;
                    }
                    complete029Catalog = catalog;
                    complete029Surface = surface;
                    complete029Motion = new LightstormMotion016();
                    complete029Roles = roles;
                    complete029RoleHero = hero;
                    // Appearance changes re-render the roles; ReleaseCompleteStaff029
                    // unsubscribes.
                    hero.EquipmentAppearanceChanged001 += RefreshCompleteStaffRoles029;
                    complete029Set = sprites;
                    complete029Status = "validated_not_yet_visible";
                }
                bool quietAlias = false;
                // Hurt and death count as quiet aliases when their single frame is the same
                // painted frame as the fifth attack frame.
                if (state == "hurt" || state == "death")
                {
                    Clip attackClip, quietClip;
                    if (sprites.TryGetExact("attack", view, out attackClip) && attackClip.frames.Length == 5
                        && sprites.TryGetExact(state, view, out quietClip) && quietClip.frames.Length == 1)
                        quietAlias = SpriteSet.SamePaintedFrame(quietClip.frames[0], attackClip.frames[4]);
                }
                bool actionActive; int slot;
                hero.ReadCompleteStaffAction029(out actionActive, out slot);
                bool back = moving && (state == "attack" || state == "cast") && backstep;
                int bank, row;
                // A false selection leaves the baseline frame and reports the state as out of
                // scope.
                if (!StaffFrameSelector029.TrySelect(true, view, state, quietAlias, dead, stagger > 0f,
                        hero.dashTime > 0f, hero.InMech || hero.InProtocol, hero.WhirlwindChanneling, moving,
                        actionActive, complete029ReleaseFrame == Time.frameCount, stridePhase, back,
                        attackAnim, attackLength, releaseFraction, out bank, out row))
                {
                    complete029Status = "baseline_scope:" + state;
                    return;
                }
                int viewIndex = System.Array.IndexOf(LightstormCompleteCatalog029.Views, view);
                int physicalView = StaffSourceAssociation029.CatalogView(viewIndex, bank);
                int sourceView = viewIndex;
                bool casting = (state == "attack" || state == "cast") && actionActive && !quietAlias && !dead && stagger <= 0f;
                // The release flag passed here is true only in the frame that
                // ReleaseCompleteStaffAction029 stamped.
                complete029Motion.Sample(complete029Catalog, sourceView, bank, row, moving && !quietAlias, casting,
                    stridePhase, travelVelocity, strideLength / baseScale, attackAnim, attackLength, releaseFraction,
                    complete029ReleaseFrame == Time.frameCount, dt);
                complete029Roles.EnsureCompletePose();
                // Rendering is skipped unless the motion asks for it, the walk blend moved by more
                // than 1e-5, the view, bank or row changed, or the role revision differs.
                if (complete029Motion.NeedsRender
                    || Mathf.Abs(complete029Motion.WalkBlend - complete029RenderedWalkBlend) > 1e-05f
                    || viewIndex != complete029View || sourceView != complete029SourceView
                    || bank != complete029Bank || row != complete029Row
                    || complete029RenderedRoleRevision != complete029Roles.Revision)
                {
                    complete029Surface.Render(sourceView, complete029Motion.Pose, complete029Motion);
                    complete029View = viewIndex;
                    complete029SourceView = sourceView;
                    complete029PhysicalSourceView = physicalView;
                    complete029Bank = bank;
                    complete029Row = row;
                    complete029RenderedRoleRevision = complete029Roles.Revision;
                    complete029RenderedWalkBlend = complete029Motion.WalkBlend;
                }
                complete029Visible = true;
                complete029Moving = moving && !quietAlias;
                lightstormCompleteFrame029 = complete029Surface.Visual;
                body.sprite = lightstormCompleteFrame029;
                body.flipX = false;
                legsSprite = null;
                movingCompositeFrame = null;
                complete029Status = "visible:" + view + "/" + bank + "/" + row + ":slot" + slot;
            }
            catch (System.Exception x)
            {
                // Any failure releases the staff, restoring the baseline, and latches the
                // rejection.
                complete029Roles?.Reject(x);
                ReleaseCompleteStaff029();
                complete029Rejected = true;
                complete029Status = "rejected_baseline_retained:" + x.Message;
                Debug.LogWarning("LIGHTSTORM_COMPLETE029_REJECT: " + x.Message);
            }
        }

        /// <summary>
        /// While the staff is visible, its surface binds to all three renderers. After any binding,
        /// a hidden staff restores each renderer's current texture on every update.
        /// </summary>
        void SyncCompleteStaff029()
        {
            if (SkipPaintedCompleteStaff2878()) return;
            if (CompleteStaff029Visible)
            {
                try
                {
                    complete029TextureBound = true;
                    complete029Surface.Bind(body, readability, castShadow);
                }
                catch (System.Exception x)
                {
                    complete029Roles?.Reject(x);
                    ReleaseCompleteStaff029();
                    complete029Rejected = true;
                    complete029Status = "binding_rejected:" + x.Message;
                }
            }
            else if (complete029TextureBound)
            {
                if (complete029RestoreBlock == null) complete029RestoreBlock = new MaterialPropertyBlock();
                WholeFigureSurface029.RestoreCurrent(body, complete029RestoreBlock);
                WholeFigureSurface029.RestoreCurrent(readability, complete029RestoreBlock);
                WholeFigureSurface029.RestoreCurrent(castShadow, complete029RestoreBlock);
            }
        }

        /// <summary>
        /// A new action clears the release stamp; begins are counted only for a requested "angela"
        /// player.
        /// </summary>
        internal void BeginCompleteStaffAction029()
        {
            complete029ReleaseFrame = -1;
            if (CompleteStaff029Requested && isPlayer && kind == "angela") complete029Begins++;
        }

        internal void ReleaseCompleteStaffAction029(int slot)
        {
            if (CompleteStaff029Requested && isPlayer && kind == "angela")
            {
                complete029ReleaseFrame = Time.frameCount;
                complete029Releases++;
            }
        }

        internal bool TryCompleteStaffTip029(out Vector3 local)
        {
            local = Vector3.zero;
            if (!CompleteStaff029Visible) return false;
            local = complete029Surface.LocalTip;
            return true;
        }

        /// <summary>
        /// Refreshes roles from the hero's appearance plan. If the revision moved while visible, it
        /// re-renders and rebinds at once.
        /// </summary>
        void RefreshCompleteStaffRoles029()
        {
            if (SkipPaintedCompleteStaff2878()) return;
            if (complete029Roles == null || !complete029RoleHero) return;
            try
            {
                complete029Roles.Refresh(complete029RoleHero.EquipmentAppearancePlan001());
                complete029Roles.EnsureCompletePose();
                if (CompleteStaff029Visible && complete029RenderedRoleRevision != complete029Roles.Revision)
                {
                    complete029Surface.Render(complete029SourceView, complete029Motion.Pose, complete029Motion);
                    complete029RenderedRoleRevision = complete029Roles.Revision;
                    SyncCompleteStaff029();
                }
            }
            catch (System.Exception x)
            {
                complete029Roles?.Reject(x);
                ReleaseCompleteStaff029();
                complete029Rejected = true;
                complete029Status = "appearance_rejected:" + x.Message;
            }
        }

        /// <summary>
        /// Unsubscribes, then returns a visible body to its baseline (painted sets keep their own
        /// frame) and points silhouette and shadow away from the surface. It restores textures and
        /// disposes surface, roles and catalog in that order even if one throws. The -1 sentinels
        /// force a render on the next build. complete029TextureBound is cleared only for painted
        /// sets, so otherwise SyncCompleteStaff029 keeps restoring textures.
        /// </summary>
        void ReleaseCompleteStaff029()
        {
            bool painted = sprites != null && sprites.PaintedHero027For("angela");
            if (complete029RoleHero) complete029RoleHero.EquipmentAppearanceChanged001 -= RefreshCompleteStaffRoles029;
            complete029RoleHero = null;
            bool wasVisible = CompleteStaff029Visible;
            complete029Visible = false;
            lightstormCompleteFrame029 = null;
            if (wasVisible && body && complete029BaselineBody && !painted) body.sprite = complete029BaselineBody;
            try
            {
                if (complete029TextureBound)
                {
                    if (complete029RestoreBlock == null) complete029RestoreBlock = new MaterialPropertyBlock();
                    if (readability && readability.sprite == complete029Surface?.Visual)
                        readability.sprite = painted && body ? body.sprite : complete029BaselineBody;
                    if (castShadow && castShadow.sprite == complete029Surface?.Visual)
                        castShadow.sprite = painted && body ? body.sprite : complete029BaselineBody;
                    WholeFigureSurface029.RestoreCurrent(body, complete029RestoreBlock);
                    WholeFigureSurface029.RestoreCurrent(readability, complete029RestoreBlock);
                    WholeFigureSurface029.RestoreCurrent(castShadow, complete029RestoreBlock);
                }
            }
            finally
            {
                try { complete029Surface?.Dispose(); }
                finally
                {
                    try { complete029Roles?.Dispose(); }
                    finally
                    {
                        try { complete029Catalog?.Dispose(); }
                        finally
                        {
                            complete029Surface = null;
                            complete029Motion = null;
                            complete029Roles = null;
                            complete029Catalog = null;
                            complete029Set = null;
                            complete029View = complete029SourceView = complete029PhysicalSourceView = complete029Bank = complete029Row = -1;
                            complete029RenderedRoleRevision = -1L;
                            complete029RenderedWalkBlend = -1f;
                            complete029Moving = false;
                            if (painted) complete029TextureBound = false;
                        }
                    }
                }
            }
        }

        internal LightstormMotion016 CompleteStaffMotionForReview016 { get { return CompleteStaff029Visible ? complete029Motion : null; } }
        internal WholeFigureSurface029 CompleteStaffOwnerForReview016 { get { return CompleteStaff029Visible ? complete029Surface : null; } }

        /// <summary>
        /// Renders a chosen view, phase and action row outside the animation clock. Rows up to 6
        /// reach releaseFraction by a square root; later rows ease toward 1. With releaseFraction
        /// 0.3, row 3 gives 0.212 and row 9 gives 0.505. The bank is 0 when still, else 1 plus one
        /// of eight stride steps.
        /// </summary>
        internal bool RenderCompleteStaffSampleForReview016(int view, float phase, Vector2 travel, bool moving, bool casting, float actionRow)
        {
            if (!CompleteStaff029Visible || view < 0 || view >= 8 || actionRow < 0f || actionRow > 11f) return false;
            float progress = actionRow < 6f
                ? releaseFraction * Mathf.Sqrt(actionRow / 6f)
                : releaseFraction + (1f - releaseFraction) * (1f - Mathf.Sqrt(1f - (actionRow - 6f) / 6f));
            float length = Mathf.Max(0.05f, attackLength);
            int bank = moving ? 1 + Mathf.Clamp(Mathf.FloorToInt(Mathf.Repeat(phase, 1f) * 8f), 0, 7) : 0;
            // The release flag is set only for a casting sample at exactly row 6.
            complete029Motion.Sample(complete029Catalog, view, bank, Mathf.RoundToInt(actionRow), moving, casting,
                phase, travel, strideLength / baseScale, (1f - progress) * length, length, releaseFraction,
                casting && actionRow == 6f, 0.2f);
            complete029Surface.Render(view, complete029Motion.Pose, complete029Motion);
            complete029View = complete029SourceView = view;
            complete029PhysicalSourceView = StaffSourceAssociation029.CatalogView(view, bank);
            complete029Bank = bank;
            complete029Row = Mathf.RoundToInt(actionRow);
            complete029RenderedRoleRevision = complete029Roles.Revision;
            complete029RenderedWalkBlend = complete029Motion.WalkBlend;
            body.sprite = complete029Surface.Visual;
            SyncCompleteStaff029();
            return true;
        }

        /// <summary>
        /// Drops the forced sample: fresh motion state, cleared indices, and a zero-dt resample
        /// from the live state.
        /// </summary>
        internal void RestoreCompleteStaffSampleAfterReview016()
        {
            if (complete029Catalog == null || complete029Surface == null) return;
            complete029Motion = new LightstormMotion016();
            complete029View = complete029SourceView = complete029PhysicalSourceView = complete029Bank = complete029Row = -1;
            complete029RenderedWalkBlend = -1f;
            UpdateAnimation(0f);
        }

        /// <summary>
        /// Diagnostic snapshot of the staff. Entries that need the surface, roles or motion appear
        /// only when those exist.
        /// </summary>
        internal Dictionary<string, object> CompleteStaff029SnapshotForReview()
        {
            var result = new Dictionary<string, object>();
            result["requested"] = CompleteStaff029Requested;
            result["production_approved"] = true;
            result["visible"] = CompleteStaff029Visible;
            result["status"] = complete029Status;
            result["view"] = complete029View >= 0 ? LightstormCompleteCatalog029.Views[complete029View] : null;
            result["catalog_source_view"] = complete029SourceView >= 0 ? LightstormCompleteCatalog029.Views[complete029SourceView] : null;
            result["source_row_association"] = "Physical032 moving SW/SE pair remains pinned; owned complete body0/limbs use logical settled own-view.";
            result["bank"] = complete029Bank;
            result["pose_row"] = complete029Row;
            result["frame"] = Time.frameCount;
            result["release_frame"] = complete029ReleaseFrame;
            result["actual_begin_callbacks"] = complete029Begins;
            result["actual_release_callbacks"] = complete029Releases;
            result["actual_phase"] = stridePhase;
            result["actual_backstep"] = backstep;
            result["actual_attack_anim"] = attackAnim;
            result["actual_attack_length"] = attackLength;
            result["actual_release_fraction"] = releaseFraction;
            result["actual_collision_velocity"] = new[] { travelVelocity.x, travelVelocity.y };
            result["actual_root"] = new[] { Position.x, Position.y };
            result["manifest_sha256"] = "5d9dab16e8bf065a38d61b40ed0762be4f9553019bdbc04838a108e1173f731e";
            result["atlas_sha256"] = "111d19c8117a7e67f8458ac05cb75180c4bb1d956e93e4f28160b6c286d9c291";
            result["scope"] = "Continuous painted-limb presentation016. Complete own-view body0 seed reuse; physical clocks/source pixels unchanged. Actual GPU/device/quality review required.";
            if (complete029Surface != null)
            {
                result["render_calls"] = complete029Surface.RenderCalls;
                result["bind_calls"] = complete029Surface.BindCalls;
                result["atlas_rgba_capacity"] = 8388608L;
                result["rt_rgba_capacity"] = 5570560L;
                result["geometry_proxy_rgba_capacity"] = 327680L;
            }
            result["physical_catalog_source_view"] = complete029PhysicalSourceView >= 0 ? LightstormCompleteCatalog029.Views[complete029PhysicalSourceView] : null;
            result["production_roles_approved"] = true;
            result["resource_leases"] = StaffResourceLease029.Snapshot();
            if (complete029Roles != null)
            {
                result["appearance_body_key"] = complete029Roles.BodyKey;
                result["appearance_weapon_key"] = complete029Roles.WeaponKey;
                result["appearance_revision"] = complete029Roles.Revision;
                result["extra_role_atlas_capacity"] = complete029Roles.ExtraAtlasCapacity;
            }
            if (CompleteStaff029Visible)
            {
                result["selected_role_modules"] = complete029Surface.SelectedRolesForReview(complete029SourceView, complete029Surface.Pose);
                result["composite_hash_scope"] = "Pinned source module hashes remain exact. Continuous live composite requires actual GPU capture hash.";
                StaffPose029 pose = complete029Surface.Pose;
                result["visible_tip_source"] = new[] { pose.Tip.x, pose.Tip.y };
                result["visible_cap_source"] = new[] { pose.Cap.x, pose.Cap.y };
                result["closed_grip_source"] = new[] { pose.Grip.x, pose.Grip.y };
                result["cap_source_pixels"] = pose.CapPixels;
                result["source_composite_rgba_sha256"] = pose.RgbaSha;
                Vector3 tip = body.transform.TransformPoint(complete029Surface.LocalTip);
                result["visible_tip_world"] = new[] { tip.x, tip.y };
                Vector3 cap = body.transform.TransformPoint(complete029Surface.LocalCap);
                result["visible_cap_world"] = new[] { cap.x, cap.y };
            }
            var block = new MaterialPropertyBlock();
            // Reads the texture a renderer actually binds through its property block, or null for
            // a missing renderer.
            Texture Main(SpriteRenderer r)
            {
                if (!r) return null;
                r.GetPropertyBlock(block);
                return block.GetTexture("_MainTex");
            }
            // Maps owned canvas coordinates with a top-left origin and pivot (128, 232) into world
            // space through the body transform.
            Vector3 World(Vector2 s)
            {
                return body.transform.TransformPoint(new Vector3(s.x - 128f, 232f - s.y, 0f));
            }
            if (CompleteStaff029Visible && complete029Motion != null)
            {
                LightstormMotion016 motion = complete029Motion;
                result["presentation_owner"] = "LightstormMotion016";
                result["visual_body_seed"] = "complete own-view body0";
                result["owned_canvas"] = new[] { 256, 320 };
                result["owned_pivot_top_origin"] = new[] { 128, 232 };
                result["continuous_action_position"] = motion.ActionPosition;
                result["continuous_stride_phase"] = motion.Phase;
                result["physical_stride_phase"] = motion.PhysicalPhase;
                result["visual_steps_per_physical_stride"] = 2;
                result["visual_cycle_source_pixels"] = motion.VisualCyclePixels;
                result["walking_transition_blend"] = motion.WalkBlend;
                result["support_leg"] = motion.Moving ? motion.SupportLeg : -1;
                result["shoulder_source"] = new[] { motion.Shoulder.x, motion.Shoulder.y };
                result["elbow_source"] = new[] { motion.Elbow.x, motion.Elbow.y };
                result["live_closed_grip_source"] = new[] { motion.Grip.x, motion.Grip.y };
                var sourceSoles = new object[2];
                var targetSoles = new object[2];
                var worldSoles = new object[2];
                for (int i = 0; i < 2; i++)
                {
                    Vector2 source = motion.SourceFeet[i];
                    Vector2 target = motion.TargetFeet[i];
                    Vector3 world = World(target);
                    sourceSoles[i] = new[] { source.x, source.y };
                    targetSoles[i] = new[] { target.x, target.y };
                    worldSoles[i] = new[] { world.x, world.y };
                }
                result["actual_body0_source_soles"] = sourceSoles;
                result["live_target_soles_source"] = targetSoles;
                result["live_target_soles_world"] = worldSoles;
                result["free_arm_turn_degrees"] = motion.FreeArmTurn * Mathf.Rad2Deg;
                result["staff_head_above_grip"] = complete029Surface.Pose.Tip.y < motion.Grip.y;
                Bounds paint = complete029Surface.LocalPaintBounds;
                result["owned_module_local_bounds"] = new[] { paint.min.x, paint.min.y, paint.max.x, paint.max.y };
                result["source_composite_rgba_sha256"] = complete029Catalog.Poses[complete029PhysicalSourceView, complete029Bank, complete029Row].RgbaSha;
                result["live_composite_rgba_sha256"] = null;
            }
            Texture bodyTexture = Main(body);
            result["body_bound_owned_rt"] = CompleteStaff029Visible && bodyTexture == complete029Surface.Surface;
            result["outline_same_owned_rt"] = CompleteStaff029Visible && Main(readability) == bodyTexture;
            result["shadow_same_owned_rt"] = CompleteStaff029Visible && Main(castShadow) == bodyTexture;
            result["separate_legs_visible"] = legs && legs.enabled;
            return result;
        }

        // ----- Lightstorm owner 019 -----------------------------------------

        protected Sprite lightstormOwnedFrame019 { get { return lightstormFrame019; } }
        /// <summary>
        /// The live owner's status, else the status saved at its last exit, else the bridge's
        /// status.
        /// </summary>
        internal string LightstormOwner019Status
        {
            get
            {
                if (lightstormOwner019 != null) return lightstormOwner019.Status;
                return owner019ExitStatus ?? AnimationLightstormOwnerBridge019.Status;
            }
        }
        internal bool LightstormOwner019Visible { get { return lightstormFrame019 != null && lightstormOwner019 != null && lightstormOwner019.OwnsVisibleFrame; } }
        internal bool LightstormOwner019Moving { get { return LightstormOwner019Visible && lightstormOwner019.MotionMode != "quiet"; } }

        /// <summary>
        /// Stores the collision delta with its frame, so only a delta from the same frame reaches
        /// the owner.
        /// </summary>
        void TrackLightstormOwner019(Vector2 actualDelta)
        {
            if (!AnimationLightstormOwnerBridge019.Requested || !isPlayer || kind != "angela") return;
            owner019TravelDelta = actualDelta;
            owner019TravelFrame = Time.frameCount;
        }

        /// <summary>
        /// Saved before each sample, so a failed or exiting owner can restore exactly what the
        /// sampler chose.
        /// </summary>
        void CaptureLightstormBaseline019()
        {
            owner019BaselineBody = body.sprite;
            owner019BaselinePresentation = PresentationFrame;
            owner019BaselineFull = fullFrame;
            owner019BaselineGround = groundFrame;
            owner019BaselineLegs = legsSprite;
            owner019BaselineComposite = movingCompositeFrame;
            owner019BaselineFlip = body.flipX;
        }

        void RestoreLightstormBaselineFields019()
        {
            lightstormFrame019 = null;
            if (body == null || owner019BaselineBody == null) return;
            body.sprite = owner019BaselineBody;
            body.flipX = owner019BaselineFlip;
            fullFrame = owner019BaselineFull;
            groundFrame = owner019BaselineGround;
            legsSprite = owner019BaselineLegs;
            movingCompositeFrame = owner019BaselineComposite;
        }

        /// <summary>
        /// Same rule as the staff: painted "angela" sets keep the owner only while its frame is on
        /// the body.
        /// </summary>
        bool SkipPaintedLightstormOwner2878()
        {
            if (sprites == null || !sprites.PaintedHero027For("angela")) return false;
            if (lightstormOwner019 != null && body &&
                (body.sprite == lightstormFrame019 || lightstormOwner019.IsFrame(body.sprite)))
                return true;
            ReleaseLightstormOwner019(false);
            return true;
        }

        /// <summary>
        /// Offers the frame to the Lightstorm owner for the current player "angela". Creation is
        /// tried only when facing due west, with no vertical aim and no death, hurt, hit pause,
        /// dash, form or channel. owner019Attempted is never cleared, so a null result is not
        /// retried.
        /// </summary>
        void TryLightstormOwner019(float dt, string state, string view, Vector2 resolvedAim)
        {
            if (SkipPaintedLightstormOwner2878()) return;
            var hero = this as Hero;
            if (!AnimationLightstormOwnerBridge019.Requested || hero == null || game == null
                || game.hero != this || kind != "angela") return;
            lightstormFrame019 = null;
            CaptureLightstormBaseline019();
            if (owner019Suspended) return;
            if (!owner019Attempted)
            {
                if (view != "W" || resolvedAim.x >= 0f || Mathf.Abs(resolvedAim.y) > 0.0001f || dead
                    || stagger > 0f || impactPause > 0f || hero.dashTime > 0f || hero.InMech
                    || hero.InProtocol || hero.WhirlwindChanneling) return;
                owner019Attempted = true;
                lightstormOwner019 = AnimationLightstormOwnerBridge019.Create(this, sprites);
            }
            if (lightstormOwner019 == null) return;
            // The travel delta is used only when time passes and the delta was recorded in this
            // frame.
            Vector2 delta = dt > 0f && owner019TravelFrame == Time.frameCount ? owner019TravelDelta : Vector2.zero;
            var input = new LightstormOwnerFrame019
            {
                ActorIdentity = this,
                Frame = Time.frameCount,
                DeltaSeconds = dt,
                ActualDeltaX = delta.x,
                ActualDeltaY = delta.y,
                ActualPhaseAtEntry = stridePhase,
                ActualRootX = Position.x,
                ActualRootY = Position.y,
                Kind = kind,
                View = view,
                State = state,
                IsCurrentPlayer = isPlayer && game.hero == this,
                Scale = baseScale,
                Stride = strideLength,
                ProjectedAimX = resolvedAim.x,
                ProjectedAimY = resolvedAim.y,
                Dead = dead,
                Hurt = stagger > 0f,
                HitPaused = impactPause > 0f,
                Dash = hero.dashTime > 0f,
                Form = hero.InMech || hero.InProtocol,
                Channel = hero.WhirlwindChanneling
            };
            hero.FillLightstormAction019(ref input);
            owner019LastInput = input;
            Sprite sampled;
            if (!lightstormOwner019.TrySample(input, out sampled)) return;
            // A zero-root stop ends ownership and restores the baseline.
            if (lightstormOwner019.Status == "quiet_after_zero_root_stop")
            {
                ReleaseLightstormOwner019(false);
                return;
            }
            // The owned frame replaces every frame role, so no split, composite or blend remains
            // under it.
            lightstormFrame019 = sampled;
            body.sprite = sampled;
            body.flipX = false;
            groundFrame = sampled;
            fullFrame = null;
            movingCompositeFrame = null;
            legsSprite = null;
            blendSprite = null;
            blendAlpha = 0f;
        }

        /// <summary>
        /// A failed binding while visible suspends the owner, restores the captured baseline and
        /// resamples; the suspended flag keeps that resample from offering the frame again. An
        /// exception releases the owner.
        /// </summary>
        void SyncLightstormOwner019()
        {
            if (SkipPaintedLightstormOwner2878()) return;
            if (lightstormOwner019 == null || owner019Suspended)
            {
                SyncLightstormBaselineTextures019();
                return;
            }
            bool visible = LightstormOwner019Visible;
            if (visible || lightstormOwner019.NeedsExit) owner019HadExplicitBinding = true;
            try
            {
                bool bound = lightstormOwner019.SyncBindings(body, owner019BaselineBody, readability,
                    owner019BaselinePresentation, castShadow, owner019BaselinePresentation);
                if (!bound && visible)
                {
                    owner019Suspended = true;
                    try
                    {
                        RestoreLightstormBaselineFields019();
                        UpdateAnimation(0f);
                    }
                    finally { owner019Suspended = false; }
                }
            }
            catch (System.Exception x)
            {
                Debug.LogWarning("LIGHTSTORM_OWNER019_BINDING_EXIT: " + x.Message);
                ReleaseLightstormOwner019(false);
                if (body != null && sprites != null) ApplyPresentation(0f);
            }
            SyncLightstormBaselineTextures019();
        }

        /// <summary>
        /// Once the owner has ever bound, whenever it is not visible each renderer's property block
        /// is pointed back at its own sprite's texture and texel size. A 1024 × 512 texture gives
        /// (1/1024, 1/512, 1024, 512).
        /// </summary>
        void SyncLightstormBaselineTextures019()
        {
            void Current(SpriteRenderer target)
            {
                if (!target || !target.sprite) return;
                Texture2D texture = target.sprite.texture;
                target.GetPropertyBlock(owner019BaselineTextureBlock);
                owner019BaselineTextureBlock.SetTexture("_MainTex", texture);
                owner019BaselineTextureBlock.SetVector("_MainTex_TexelSize",
                    new Vector4(1f / texture.width, 1f / texture.height, texture.width, texture.height));
                target.SetPropertyBlock(owner019BaselineTextureBlock);
            }
            if (!owner019HadExplicitBinding || LightstormOwner019Visible) return;
            if (owner019BaselineTextureBlock == null) owner019BaselineTextureBlock = new MaterialPropertyBlock();
            Current(body);
            Current(readability);
            Current(castShadow);
        }

        /// <summary>
        /// Passes the hero's semantic slot; non-hero actors do nothing.
        /// </summary>
        internal void BeginLightstormAction019()
        {
            if (lightstormOwner019 != null && this is Hero hero)
                lightstormOwner019.NotifyActualBegin(this, hero.LightstormSemanticSlot019);
        }

        internal void ReleaseLightstormAction019(int actualSlot)
        {
            lightstormOwner019?.NotifyActualRelease(this, actualSlot, Time.frameCount);
        }

        internal bool TryLightstormTip019(out Vector3 local)
        {
            local = Vector3.zero;
            return LightstormOwner019Visible && lightstormOwner019.TryLocalTip(this, out local);
        }

        internal bool TryLightstormDeclaredSoles019(out Vector3 front, out Vector3 rear)
        {
            front = rear = Vector3.zero;
            return LightstormOwner019Visible && lightstormOwner019.TryDeclaredLocalSoles(this, out front, out rear);
        }

        /// <summary>
        /// For painted "angela" during a hit pause, with the owned frame still shown and no
        /// baseline resolve asked for, the owner is kept. Otherwise the baseline is restored, with
        /// a resample when asked and not paused, and the owner is detached against the right
        /// sprites and disposed; each step runs even if the one before throws.
        /// </summary>
        internal void ReleaseLightstormOwner019(bool resolveCurrentBaseline = true)
        {
            if (lightstormOwner019 == null) return;
            bool painted = sprites != null && sprites.PaintedHero027For("angela");
            if (!resolveCurrentBaseline && painted && impactPause > 0f && !dead && body && body.sprite
                && (body.sprite == lightstormFrame019 || lightstormOwner019.IsFrame(body.sprite)))
                return;
            Sprite ownedFrame = lightstormFrame019;
            AnimationLightstormOwner019 owner = lightstormOwner019;
            owner019Suspended = true;
            owner019ExitStatus = owner.Status;
            try
            {
                if (!painted)
                {
                    RestoreLightstormBaselineFields019();
                    if (resolveCurrentBaseline && body != null && sprites != null && impactPause <= 0f)
                        UpdateAnimation(0f);
                }
                else if (body)
                {
                    if (readability && (readability.sprite == ownedFrame || owner.IsFrame(readability.sprite)))
                        readability.sprite = body.sprite;
                    if (castShadow && (castShadow.sprite == ownedFrame || owner.IsFrame(castShadow.sprite)))
                        castShadow.sprite = body.sprite;
                }
            }
            catch (System.Exception x)
            {
                Debug.LogWarning("LIGHTSTORM_OWNER019_BASELINE_REFRESH: " + x.Message);
            }
            finally
            {
                try
                {
                    owner.Detach(body, painted && body ? body.sprite : owner019BaselineBody,
                        readability, painted && readability ? readability.sprite : owner019BaselinePresentation,
                        castShadow, painted && castShadow ? castShadow.sprite : owner019BaselinePresentation);
                }
                catch (System.Exception x)
                {
                    Debug.LogWarning("LIGHTSTORM_OWNER019_DETACH: " + x.Message);
                }
                finally
                {
                    try { owner.Dispose(); }
                    finally
                    {
                        lightstormOwner019 = null;
                        lightstormFrame019 = null;
                        owner019Suspended = false;
                    }
                }
            }
        }

        /// <summary>
        /// Diagnostic snapshot. The private lastRow is read by reflection and reported as null if
        /// that field does not exist.
        /// </summary>
        internal Dictionary<string, object> Owner019SnapshotForReview()
        {
            var result = new Dictionary<string, object>();
            result["requested"] = AnimationLightstormOwnerBridge019.Requested;
            result["applied"] = lightstormOwner019 != null;
            result["visible"] = LightstormOwner019Visible;
            result["status"] = LightstormOwner019Status;
            result["current_frame"] = Time.frameCount;
            result["last_input_frame"] = owner019LastInput.Frame;
            result["actual_collision_delta"] = new double[] { owner019LastInput.ActualDeltaX, owner019LastInput.ActualDeltaY };
            result["actual_root"] = new double[] { owner019LastInput.ActualRootX, owner019LastInput.ActualRootY };
            result["existing_projected_aim"] = new double[] { owner019LastInput.ProjectedAimX, owner019LastInput.ProjectedAimY };
            result["semantic_slot"] = owner019LastInput.SemanticSlot;
            result["offensive"] = owner019LastInput.OffensiveAction;
            result["actual_action_elapsed"] = owner019LastInput.ActionElapsed;
            result["actual_windup"] = owner019LastInput.ActualWindup;
            result["actual_recovery"] = owner019LastInput.ActualRecovery;
            result["source_manifest_sha256"] = "aa252f0034f13ae9bfe057daec20ceee7b63f1439702663f175c8ed0c9e6f355";
            result["scope"] = "Source017 cardinal-W only; entry unbridged; position-only zero-root stop; metadata sole estimates not opaque planting.";
            var block = new MaterialPropertyBlock();
            Texture Bound(SpriteRenderer target)
            {
                if (target == null) return null;
                target.GetPropertyBlock(block);
                return block.GetTexture("_MainTex");
            }
            Texture bodyTexture = Bound(body);
            Texture outlineTexture = Bound(readability);
            Texture shadowTexture = Bound(castShadow);
            result["body_maintex_is_RT"] = bodyTexture is RenderTexture;
            result["body_maintex_matches_current_sprite"] = body != null && body.sprite != null && bodyTexture == body.sprite.texture;
            result["outline_maintex_matches_current_sprite"] = readability != null && readability.sprite != null && outlineTexture == readability.sprite.texture;
            result["shadow_maintex_matches_current_sprite"] = castShadow != null && castShadow.sprite != null && shadowTexture == castShadow.sprite.texture;
            result["outline_same_surface"] = bodyTexture != null && bodyTexture == outlineTexture;
            result["shadow_same_surface"] = bodyTexture != null && bodyTexture == shadowTexture;
            result["surface_name"] = bodyTexture != null ? bodyTexture.name : null;
            result["explicit_texture_binding_ever_attempted"] = owner019HadExplicitBinding;
            if (lightstormOwner019 == null) return result;
            result["phase"] = lightstormOwner019.Phase;
            result["motion_mode"] = lightstormOwner019.MotionMode;
            result["actual_release_callbacks"] = lightstormOwner019.ActualReleaseEvents;
            result["positive_advances"] = lightstormOwner019.PositiveAdvances;
            System.Reflection.FieldInfo rowField = typeof(AnimationLightstormOwner019).GetField("lastRow",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            result["actual_pose_row"] = rowField != null ? rowField.GetValue(lightstormOwner019) : null;
            Vector3 tip;
            if (TryLightstormTip019(out tip))
            {
                result["visible_local_tip"] = new[] { tip.x, tip.y };
                Vector3 worldTip = body.transform.TransformPoint(tip);
                result["visible_world_tip"] = new[] { worldTip.x, worldTip.y };
            }
            Vector3 front, rear;
            if (TryLightstormDeclaredSoles019(out front, out rear))
                result["declared_local_soles_not_opaque_proof"] = new[] { front.x, front.y, rear.x, rear.y };
            return result;
        }

        // ----- NightFire004 companion methods ------------------------------

        internal System.IDisposable NativeNightFireBeginSplit016(Sprite action, Sprite gait, float hip)
        {
            // Forces one action and gait pair through the NightFire owner and returns a scope that
            // restores the previous pair. If the pair does not bind as moving, the scope is
            // disposed and the error rethrown.
            if (!GearReviewGate004.NativeFixtureApproved || gearOwner004 == null || !action || !gait
                || float.IsNaN(hip) || float.IsInfinity(hip))
                throw new System.InvalidOperationException("NF016 fixed private source probe required");
            var scope = new NightFireSplitScope016(this);
            try
            {
                RestoreLocalGear004();
                SampleGear004(action, gait, hip);
                RefreshGear004();
                if (!GearVisible004 || !gearMoving004)
                    throw new System.InvalidOperationException("NF016 exact forced pair did not bind");
                return scope;
            }
            catch
            {
                scope.Dispose();
                throw;
            }
        }

        /// <summary>
        /// JSON of the last action and gait instance ids and the hip.
        /// </summary>
        internal string NativeNightFireSourceState017()
        {
            var state = new Dictionary<string, object>();
            state["action"] = gearLastAction004 ? gearLastAction004.GetEntityId().ToString() : null;
            state["gait"] = gearLastGait004 ? gearLastGait004.GetEntityId().ToString() : null;
            state["hip"] = gearLastHip004;
            return Json.Write(state);
        }

        /// <summary>
        /// Drives the owner through rejected samples, a failed bind and an appearance toggle and
        /// back. It then reports whether the failure latch held and whether the render and bind
        /// counts stayed the same.
        /// </summary>
        internal Dictionary<string, object> NativeNightFireStickyFallback017()
        {
            var hero = this as Hero;
            if (!GearReviewGate004.NativeFixtureApproved || gearOwner004 == null || hero == null)
                throw new System.InvalidOperationException("NF017 fixed private failure probe required");
            NightFireGearOwner004 owner = gearOwner004;
            SpriteSet source = owner.Package.Source;
            Clip attackClip, walkClip;
            if (!source.TryGetExact("attack", "W", out attackClip) || attackClip.frames.Length < 3
                || !source.TryGetExact("walk", "W", out walkClip) || walkClip.frames.Length < 2 || !gearLastAction004)
                throw new System.InvalidOperationException("NF017 actual supported source pair required");
            Sprite action = attackClip.frames[2];
            Sprite gait = walkClip.frames[1];
            // Same fallback as HipPixels.
            float hip = source.hipPixels.TryGetValue(gait, out float h) ? h : (gait.rect.height - gait.pivot.y) * 0.44f;
            long renders = owner.Surface.RenderCount;
            long binds = owner.Surface.BindCount;
            bool unsupportedRejected = !owner.Sample(sprites, null, gait, hip);
            bool movingRejected = !owner.Sample(sprites, action, gait, hip);
            bool fixtureRejected = !owner.FixtureSample(sprites, action, gait, hip, 0);
            bool bindingRejected = !owner.Bind(body, readability, castShadow);
            bool defaultChoice = hero.EquipmentAppearanceDefault001;
            bool planChanged = hero.SetEquipmentDefaultAppearance001(!defaultChoice) && hero.SetEquipmentDefaultAppearance001(defaultChoice);
            RefreshGear004();
            var result = new Dictionary<string, object>();
            result["scope"] = "Intentional unsupported source after all matrix captures; presentation-only negative probe, not combat failure";
            result["unsupported_rejected"] = unsupportedRejected;
            result["supported_moving_rejected"] = movingRejected;
            result["fixture_sample_rejected"] = fixtureRejected;
            result["binding_rejected"] = bindingRejected;
            result["plan_change_cannot_resume"] = planChanged && owner.Failed017 && !owner.Visible && owner.Bits == 0 && !GearVisible004;
            result["failure_latched"] = owner.Failed017;
            result["render_and_bind_counts_unchanged"] = renders == owner.Surface.RenderCount && binds == owner.Surface.BindCount;
            result["render_count"] = owner.Surface.RenderCount;
            result["bind_count"] = owner.Surface.BindCount;
            result["private_default_choice_restored"] = hero.EquipmentAppearanceDefault001 == defaultChoice;
            result["same_owned_surface_pending_existing_dispose"] = owner.Surface.Surface != null;
            return result;
        }

        bool GearVisible004 { get { return gearVisualFrame004 != null && gearOwner004 != null && gearOwner004.Visible; } }
        bool GearMoving004 { get { return GearVisible004 && gearMoving004; } }

        /// <summary>
        /// Painted sets turn NightFire gear off. When the set is painted for this kind, the gear is
        /// revoked and destroyed; for other painted sets it only restores. While the body still
        /// shows the gear visual, nothing more happens on this call.
        /// </summary>
        bool SkipPaintedNightFireGear2878()
        {
            if (sprites == null || !sprites.PaintedHero027) return false;
            if (gearOwner004 == null) return true;
            gearOwner004.Visible = false;
            if (sprites.PaintedHero027For(kind)) GearRendererRegistry004.Revoke("nightfire.modular004/13699399");
            Sprite visual = gearOwner004.Surface?.Visual;
            if (visual && body && body.sprite == visual) return true;
            if (visual && body)
            {
                if (readability && readability.sprite == visual) readability.sprite = body.sprite;
                if (castShadow && castShadow.sprite == visual) castShadow.sprite = body.sprite;
            }
            gearOriginalFrame004 = gearVisualFrame004 = null;
            gearMoving004 = false;
            if (sprites.PaintedHero027For(kind)) DestroyGear004();
            else gearOwner004.Restore(body, readability, castShadow);
            return true;
        }

        /// <summary>
        /// Only a "seltavik" hero with the gate open gets the owner. A construction failure logs
        /// and leaves the owner null, so every gear step is skipped.
        /// </summary>
        protected void SetupGear004()
        {
            if (SkipPaintedNightFireGear2878()) return;
            var hero = this as Hero;
            if (hero == null || kind != "seltavik" || !GearReviewGate004.Allowed) return;
            // Seeds the last action with the current frame so the first refresh has a source.
            gearLastAction004 = fullFrame ?? body.sprite;
            gearLastGait004 = null;
            gearLastHip004 = 0f;
            try
            {
                gearOwner004 = new NightFireGearOwner004(hero, sprites);
                RefreshGear004();
            }
            catch (System.Exception x)
            {
                Debug.LogWarning("Gear004 source unavailable: " + x.Message);
            }
        }

        /// <summary>
        /// Captures body, silhouette source, legs and flip as the baseline, records the pair for
        /// Refresh, and replaces the body only if the owner accepts.
        /// </summary>
        void SampleGear004(Sprite original, Sprite gait, float hip)
        {
            if (SkipPaintedNightFireGear2878()) return;
            if (gearOwner004 == null) return;
            gearOriginalFrame004 = null;
            gearVisualFrame004 = null;
            gearMoving004 = false;
            gearBaselineFrame004 = body.sprite;
            gearBaselinePresentation004 = PresentationFrame;
            gearBaselineLegs004 = legsSprite;
            gearBaselineFlip004 = body.flipX;
            gearLastAction004 = original;
            gearLastGait004 = gait;
            gearLastHip004 = hip;
            if (!gearOwner004.Sample(sprites, original, gait, hip)) return;
            gearOriginalFrame004 = original;
            gearVisualFrame004 = gearOwner004.Surface.Visual;
            gearMoving004 = gait != null;
            body.sprite = gearVisualFrame004;
            body.flipX = false;
            legsSprite = null;
        }

        /// <summary>
        /// Returns body, silhouette and shadow to the baseline only when a gear visual had been
        /// set.
        /// </summary>
        void RestoreLocalGear004()
        {
            if (gearVisualFrame004 != null)
            {
                if (body && gearBaselineFrame004)
                {
                    body.sprite = gearBaselineFrame004;
                    body.flipX = gearBaselineFlip004;
                }
                legsSprite = gearBaselineLegs004;
                if (readability && gearBaselinePresentation004)
                {
                    readability.sprite = gearBaselinePresentation004;
                    readability.flipX = gearBaselineFlip004;
                }
                if (castShadow && gearBaselinePresentation004)
                {
                    castShadow.sprite = gearBaselinePresentation004;
                    castShadow.flipX = gearBaselineFlip004;
                }
            }
            gearOriginalFrame004 = null;
            gearVisualFrame004 = null;
            gearMoving004 = false;
        }

        /// <summary>
        /// A bound composite already contains legs, blend and glow, so those renderers hide.
        /// Otherwise the baseline returns and the legs renderer is re-evaluated.
        /// </summary>
        void SyncGear004()
        {
            if (SkipPaintedNightFireGear2878()) return;
            if (gearOwner004 == null) return;
            if (GearVisible004 && gearOwner004.Bind(body, readability, castShadow))
            {
                if (legs) legs.enabled = false;
                if (blend) blend.enabled = false;
                if (glow) glow.enabled = false;
            }
            else
            {
                RestoreLocalGear004();
                gearOwner004.Restore(body, readability, castShadow);
                if (legs)
                {
                    legs.enabled = legsSprite != null && body.color.a > 0.05f;
                    if (legs.enabled)
                    {
                        legs.sprite = legsSprite;
                        legs.sortingOrder = body.sortingOrder;
                        legs.color = body.color;
                    }
                }
            }
        }

        /// <summary>
        /// Resamples the last recorded pair outside the animation pass, for example after an
        /// appearance change, then rebinds.
        /// </summary>
        internal void RefreshGear004()
        {
            if (SkipPaintedNightFireGear2878()) return;
            if (gearOwner004 == null || !body || gearLastAction004 == null) return;
            RestoreLocalGear004();
            SampleGear004(gearLastAction004, gearLastGait004, gearLastHip004);
            if (readability)
            {
                readability.sprite = PresentationFrame;
                readability.flipX = body.flipX;
            }
            if (castShadow)
            {
                castShadow.sprite = PresentationFrame;
                castShadow.flipX = body.flipX;
            }
            SyncGear004();
        }

        /// <summary>
        /// Restores the baseline before disposal; the finally clears every stored frame even if
        /// restoring throws.
        /// </summary>
        void DestroyGear004()
        {
            try
            {
                RestoreLocalGear004();
                if (body && gearOwner004 != null) gearOwner004.Restore(body, readability, castShadow);
            }
            finally
            {
                gearOwner004?.Dispose();
                gearOwner004 = null;
                gearLastAction004 = gearLastGait004 = null;
                gearBaselineFrame004 = gearBaselinePresentation004 = gearBaselineLegs004 = null;
            }
        }

        internal SpriteSet NativeGearSource004 { get { return GearReviewGate004.NativeFixtureApproved ? sprites : null; } }
        internal RenderTexture NativeGearSurface004 { get { return GearReviewGate004.NativeFixtureApproved ? gearOwner004?.Surface.Surface : null; } }

        /// <summary>
        /// Renders a given pair with chosen bits only when the native fixture gate is open and the
        /// owner exists.
        /// </summary>
        internal bool NativeGearRender004(Sprite action, Sprite gait, float hip, int bits)
        {
            return GearReviewGate004.NativeFixtureApproved && gearOwner004 != null
                && gearOwner004.FixtureSample(sprites, action, gait, hip, bits);
        }

        /// <summary>
        /// Snapshot of the NightFire owner and its bindings; null while the gate is closed.
        /// </summary>
        internal Dictionary<string, object> NativeGearSnapshot004()
        {
            if (!GearReviewGate004.NativeFixtureApproved) return null;
            NightFireGearOwner004 owner = gearOwner004;
            var result = new Dictionary<string, object>();
            result["present"] = owner != null;
            result["visible"] = GearVisible004;
            result["bits"] = owner?.Bits ?? 0;
            result["ever_bound"] = owner != null && owner.EverBound;
            result["original_action"] = gearLastAction004 ? gearLastAction004.GetEntityId().ToString() : null;
            result["original_gait"] = gearLastGait004 ? gearLastGait004.GetEntityId().ToString() : null;
            result["physical_full_frame"] = FullFrame ? FullFrame.GetEntityId().ToString() : null;
            result["hip"] = gearLastHip004;
            result["atlas_capacity"] = owner != null ? owner.Package.CapacityBytes : 0L;
            result["corrected_default_moving"] = owner != null && owner.Visible && owner.Bits == 0 && gearLastGait004;
            result["default_moving_source_owner"] = "Original NightFire walk erase/repair; original action old_weapon_tail continuation";
            result["surface_capacity"] = owner != null ? owner.Surface.CapacityBytes : 0L;
            result["render_count"] = owner != null ? owner.Surface.RenderCount : 0L;
            result["bind_count"] = owner != null ? owner.Surface.BindCount : 0L;
            result["actual_surface"] = owner != null ? owner.Surface.Surface : null;
            result["actual_visible_sprite"] = gearVisualFrame004;
            result["actual_original_sprite"] = gearLastAction004;
            result["global_resource_leases"] = GearResourceLease004.NativeSnapshot();
            result["global_surfaces"] = GearSurface004.LiveSurfaces;
            result["global_surface_capacity"] = GearSurface004.LiveCapacity;
            result["body_binding"] = NativeGearBinding004(body);
            result["outline_binding"] = NativeGearBinding004(readability);
            result["shadow_binding"] = NativeGearBinding004(castShadow);
            return result;
        }

        /// <summary>
        /// Reports a renderer's sprite, bound texture and resolved main texture (the block's
        /// texture if set, else the sprite's), plus its _AttireOn value.
        /// </summary>
        static Dictionary<string, object> NativeGearBinding004(SpriteRenderer r)
        {
            if (!r) return null;
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            Texture explicitMain = block.GetTexture("_MainTex");
            Texture2D spriteTexture = r.sprite ? r.sprite.texture : null;
            var result = new Dictionary<string, object>();
            result["renderer"] = r.GetEntityId().ToString();
            result["sprite"] = r.sprite ? r.sprite.GetEntityId().ToString() : null;
            result["sprite_texture"] = spriteTexture ? spriteTexture.GetEntityId().ToString() : null;
            result["explicit_main"] = explicitMain ? explicitMain.GetEntityId().ToString() : null;
            result["resolved_main"] = explicitMain ? explicitMain.GetEntityId().ToString()
                : (spriteTexture ? spriteTexture.GetEntityId().ToString() : null);
            result["attire_on"] = block.GetFloat("_AttireOn");
            result["enabled"] = r.enabled;
            return result;
        }

        internal Dictionary<string, object> NativeNightFireLegRepair017()
        {
            if (!GearReviewGate004.NativeFixtureApproved) return null;
            return gearOwner004?.Package.LegRepairSnapshot017();
        }

        internal Dictionary<string, object> BrowserGearSnapshot016()
        {
            return null;
        }

        // ----- HumanGear 005 -------------------------------------------------

        internal System.IDisposable NativeHumanGearBeginSplit016(Sprite action, Sprite gait)
        {
            // Human gear counterpart of the NightFire split. It needs a lower gait and always uses
            // a hip of 102.08.
            if (!HumanGearGate005.NativeFixtureApproved || humanGear005 == null
                || humanGear005.Package.LowerGait016 == null || !action || !gait)
                throw new System.InvalidOperationException("LowerGait016 private complete source probe required");
            var scope = new HumanLowerProbeScope016(this);
            try
            {
                RestoreLocalHumanGear005();
                SampleHumanGear005(action, gait, 102.08f);
                RefreshHumanGear005();
                if (!HumanGearVisible005 || !humanGearMoving005)
                    throw new System.InvalidOperationException("LowerGait016 exact forced pair did not bind");
                return scope;
            }
            catch
            {
                scope.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Each describe helper returns null when the gate is closed or no lower gait exists.
        /// </summary>
        internal object NativeHumanGearLowerFrame016(Sprite gait, int bits)
        {
            if (!HumanGearGate005.NativeFixtureApproved) return null;
            return humanGear005?.Package.LowerGait016?.DescribeFrame(gait, bits);
        }

        internal object NativeHumanGearActionFrame016(Sprite action, int bits)
        {
            if (!HumanGearGate005.NativeFixtureApproved) return null;
            return humanGear005?.Package.LowerGait016?.DescribeAction(action, bits);
        }

        internal object NativeHumanGearBodyJoin018(Sprite action, Sprite gait, int bits)
        {
            if (!HumanGearGate005.NativeFixtureApproved) return null;
            return humanGear005?.Package.LowerGait016?.DescribeJoin018(action, gait, bits);
        }

        internal string NativeHumanGearSourceState016()
        {
            var state = new Dictionary<string, object>();
            state["action"] = humanGearLastAction005 ? humanGearLastAction005.GetEntityId().ToString() : null;
            state["gait"] = humanGearLastGait005 ? humanGearLastGait005.GetEntityId().ToString() : null;
            state["hip"] = humanGearLastHip005;
            return Json.Write(state);
        }

        /// <summary>
        /// The same failure probe for human gear, using the package addresses "W_r02" and "W_r05".
        /// </summary>
        internal Dictionary<string, object> NativeHumanGearStickyFallback016()
        {
            var hero = this as Hero;
            if (!HumanGearGate005.NativeFixtureApproved || humanGear005 == null
                || humanGear005.Package.LowerGait016 == null || hero == null)
                throw new System.InvalidOperationException("LowerGait016 fixed private failure probe required");
            HumanGearOwner005 owner = humanGear005;
            Dictionary<string, Sprite> gaitAddresses = owner.Package.NativeAddresses005(true);
            Dictionary<string, Sprite> actionAddresses = owner.Package.NativeAddresses005(false);
            Sprite gait, action;
            if (!gaitAddresses.TryGetValue("W_r02", out gait) || !actionAddresses.TryGetValue("W_r05", out action)
                || !humanGearLastAction005)
                throw new System.InvalidOperationException("LowerGait016 actual supported failure probe pair required");
            long renders = owner.Surface.RenderCount;
            long binds = owner.Surface.BindCount;
            bool unsupportedRejected = !owner.Sample(sprites, null, gait, 102.08f);
            bool movingRejected = !owner.Sample(sprites, action, gait, 102.08f);
            bool fixtureRejected = !owner.FixtureSample(sprites, action, gait, 102.08f, 0);
            bool bindingRejected = !owner.Bind(body, readability, castShadow);
            bool defaultChoice = hero.EquipmentAppearanceDefault001;
            bool planChanged = hero.SetEquipmentDefaultAppearance001(!defaultChoice) && hero.SetEquipmentDefaultAppearance001(defaultChoice);
            RefreshHumanGear005();
            var result = new Dictionary<string, object>();
            result["scope"] = "Intentional unsupported source after matrix captures; presentation-only negative probe, not a gameplay combat failure";
            result["unsupported_rejected"] = unsupportedRejected;
            result["supported_moving_rejected"] = movingRejected;
            result["fixture_sample_rejected"] = fixtureRejected;
            result["binding_rejected"] = bindingRejected;
            result["plan_change_cannot_resume"] = planChanged && owner.Failed016 && !owner.Visible && owner.Bits == 0 && !HumanGearVisible005;
            result["failure_latched"] = owner.Failed016;
            result["render_and_bind_counts_unchanged"] = renders == owner.Surface.RenderCount && binds == owner.Surface.BindCount;
            result["render_count"] = owner.Surface.RenderCount;
            result["bind_count"] = owner.Surface.BindCount;
            result["private_default_choice_restored"] = hero.EquipmentAppearanceDefault001 == defaultChoice;
            result["same_owned_surface_pending_existing_dispose"] = owner.Surface.Surface != null;
            return result;
        }

        bool HumanGearVisible005 { get { return humanGearVisual005 != null && humanGear005 != null && humanGear005.Visible; } }
        bool HumanGearMoving005 { get { return HumanGearVisible005 && humanGearMoving005; } }

        /// <summary>
        /// Same painted-set rule as the NightFire gear, revoking the owner's own coverage entry.
        /// </summary>
        bool SkipPaintedHumanGear2878()
        {
            if (sprites == null || !sprites.PaintedHero027) return false;
            if (humanGear005 == null) return true;
            humanGear005.Visible = false;
            if (sprites.PaintedHero027For(kind)) GearRendererRegistry004.Revoke(humanGear005.CoverageOwner);
            Sprite visual = humanGear005.Surface?.Visual;
            if (visual && body && body.sprite == visual) return true;
            if (visual && body)
            {
                if (readability && readability.sprite == visual) readability.sprite = body.sprite;
                if (castShadow && castShadow.sprite == visual) castShadow.sprite = body.sprite;
            }
            humanGearPhysical005 = humanGearVisual005 = null;
            humanGearMoving005 = false;
            if (sprites.PaintedHero027For(kind)) DestroyHumanGear005();
            else humanGear005.Restore(body, readability, castShadow);
            return true;
        }

        /// <summary>
        /// HumanGearGate005.AllowedFor decides which hero kinds get the owner; a construction
        /// failure logs and leaves it null.
        /// </summary>
        protected void SetupHumanGear005()
        {
            if (SkipPaintedHumanGear2878()) return;
            var hero = this as Hero;
            if (hero == null || !HumanGearGate005.AllowedFor(kind)) return;
            humanGearLastAction005 = fullFrame ?? body.sprite;
            humanGearLastGait005 = null;
            humanGearLastHip005 = 0f;
            try
            {
                humanGear005 = new HumanGearOwner005(hero, sprites);
                RefreshHumanGear005();
            }
            catch (System.Exception x)
            {
                Debug.LogWarning("HumanGear005 source unavailable: " + x.Message);
            }
        }

        /// <summary>
        /// Mirrors SampleGear004: the baseline is captured, the pair recorded, and the body
        /// replaced only on acceptance.
        /// </summary>
        void SampleHumanGear005(Sprite original, Sprite gait, float hip)
        {
            if (SkipPaintedHumanGear2878()) return;
            if (humanGear005 == null) return;
            humanGearPhysical005 = null;
            humanGearVisual005 = null;
            humanGearMoving005 = false;
            humanGearBaseline005 = body.sprite;
            humanGearPresentation005 = PresentationFrame;
            humanGearLegs005 = legsSprite;
            humanGearFlip005 = body.flipX;
            humanGearLastAction005 = original;
            humanGearLastGait005 = gait;
            humanGearLastHip005 = hip;
            if (!humanGear005.Sample(sprites, original, gait, hip)) return;
            humanGearPhysical005 = original;
            humanGearVisual005 = humanGear005.Surface.Visual;
            humanGearMoving005 = gait != null;
            body.sprite = humanGearVisual005;
            body.flipX = false;
            legsSprite = null;
        }

        void RestoreLocalHumanGear005()
        {
            if (humanGearVisual005 != null)
            {
                if (body && humanGearBaseline005)
                {
                    body.sprite = humanGearBaseline005;
                    body.flipX = humanGearFlip005;
                }
                legsSprite = humanGearLegs005;
                if (readability && humanGearPresentation005)
                {
                    readability.sprite = humanGearPresentation005;
                    readability.flipX = humanGearFlip005;
                }
                if (castShadow && humanGearPresentation005)
                {
                    castShadow.sprite = humanGearPresentation005;
                    castShadow.flipX = humanGearFlip005;
                }
            }
            humanGearPhysical005 = null;
            humanGearVisual005 = null;
            humanGearMoving005 = false;
        }

        /// <summary>
        /// Mirrors SyncGear004 for the human gear owner.
        /// </summary>
        void SyncHumanGear005()
        {
            if (SkipPaintedHumanGear2878()) return;
            if (humanGear005 == null) return;
            if (HumanGearVisible005 && humanGear005.Bind(body, readability, castShadow))
            {
                if (legs) legs.enabled = false;
                if (blend) blend.enabled = false;
                if (glow) glow.enabled = false;
            }
            else
            {
                RestoreLocalHumanGear005();
                humanGear005.Restore(body, readability, castShadow);
                if (legs)
                {
                    legs.enabled = legsSprite != null && body.color.a > 0.05f;
                    if (legs.enabled)
                    {
                        legs.sprite = legsSprite;
                        legs.sortingOrder = body.sortingOrder;
                        legs.color = body.color;
                    }
                }
            }
        }

        /// <summary>
        /// Suspends the human walk first, so its surface no longer sits on any renderer before the
        /// gear rebinds.
        /// </summary>
        internal void RefreshHumanGear005()
        {
            if (SkipPaintedHumanGear2878()) return;
            if (humanGear005 == null || !body || humanGearLastAction005 == null) return;
            SuspendHumanWalk005();
            RestoreLocalHumanGear005();
            SampleHumanGear005(humanGearLastAction005, humanGearLastGait005, humanGearLastHip005);
            if (readability)
            {
                readability.sprite = PresentationFrame;
                readability.flipX = body.flipX;
            }
            if (castShadow)
            {
                castShadow.sprite = PresentationFrame;
                castShadow.flipX = body.flipX;
            }
            SyncHumanGear005();
        }

        void DestroyHumanGear005()
        {
            try
            {
                RestoreLocalHumanGear005();
                if (body && humanGear005 != null) humanGear005.Restore(body, readability, castShadow);
            }
            finally
            {
                humanGear005?.Dispose();
                humanGear005 = null;
                humanGearLastAction005 = humanGearLastGait005 = null;
                humanGearBaseline005 = humanGearPresentation005 = humanGearLegs005 = null;
            }
        }

        internal SpriteSet NativeHumanGearSource005 { get { return HumanGearGate005.NativeFixtureApproved ? sprites : null; } }

        internal Dictionary<string, Sprite> NativeHumanGearAddresses005(bool gait)
        {
            if (!HumanGearGate005.NativeFixtureApproved) return null;
            return humanGear005?.Package.NativeAddresses005(gait);
        }

        internal RenderTexture NativeHumanGearSurface005 { get { return HumanGearGate005.NativeFixtureApproved ? humanGear005?.Surface.Surface : null; } }

        internal bool NativeHumanGearRender005(Sprite action, Sprite gait, float hip, int bits)
        {
            return HumanGearGate005.NativeFixtureApproved && humanGear005 != null
                && humanGear005.FixtureSample(sprites, action, gait, hip, bits);
        }

        internal Dictionary<string, object> NativeHumanGearSnapshot005()
        {
            if (!HumanGearGate005.NativeFixtureApproved) return null;
            HumanGearOwner005 owner = humanGear005;
            var result = new Dictionary<string, object>();
            result["present"] = owner != null;
            result["visible"] = HumanGearVisible005;
            result["bits"] = owner?.Bits ?? 0;
            result["ever_bound"] = owner != null && owner.EverBound;
            result["original_action"] = humanGearLastAction005 ? humanGearLastAction005.GetEntityId().ToString() : null;
            result["original_gait"] = humanGearLastGait005 ? humanGearLastGait005.GetEntityId().ToString() : null;
            result["physical_full_frame"] = FullFrame ? FullFrame.GetEntityId().ToString() : null;
            result["hip"] = humanGearLastHip005;
            result["atlas_capacity"] = owner != null ? owner.Package.CapacityBytes : 0L;
            result["original_page_count"] = owner != null ? owner.Package.Pages.Length : 0;
            result["lower_gait016"] = owner != null ? owner.Package.LowerGait016?.Snapshot() : null;
            result["corrected_default_moving"] = owner != null && owner.Visible && owner.Bits == 0
                && humanGearLastGait005 && owner.Package.LowerGait016 != null;
            result["surface_capacity"] = owner != null ? owner.Surface.CapacityBytes : 0L;
            result["render_count"] = owner != null ? owner.Surface.RenderCount : 0L;
            result["bind_count"] = owner != null ? owner.Surface.BindCount : 0L;
            result["actual_surface"] = owner != null ? owner.Surface.Surface : null;
            result["actual_visible_sprite"] = humanGearVisual005;
            result["actual_original_sprite"] = humanGearLastAction005;
            result["global_resource_leases"] = GearResourceLease004.NativeSnapshot();
            result["global_surfaces"] = GearSurface004.LiveSurfaces;
            result["global_surface_capacity"] = GearSurface004.LiveCapacity;
            result["body_binding"] = NativeGearBinding004(body);
            result["outline_binding"] = NativeGearBinding004(readability);
            result["shadow_binding"] = NativeGearBinding004(castShadow);
            return result;
        }

        // ----- PaladinGear 005 -----------------------------------------------

        bool PaladinGearVisible005 { get { return paladinGearVisual005 != null && paladinGear005 != null && paladinGear005.Bits != 0; } }
        bool PaladinGearMoving005 { get { return PaladinGearVisible005 && paladinGearMoving005; } }

        /// <summary>
        /// Only paladin heroes with the gate open get the owner, and no painted-set skip applies.
        /// Unlike the other owners, PaladinGearVisible005 also needs nonzero Bits, so with default
        /// bits the paladin keeps its normal frames.
        /// </summary>
        protected void SetupPaladinGear005()
        {
            var hero = this as Hero;
            if (hero == null || kind != "paladin" || !PaladinGearGate005.Allowed) return;
            paladinGearLastPhysical005 = FullFrame;
            paladinGearLastDisplay005 = body.sprite;
            try
            {
                paladinGear005 = new PaladinGearOwner005(hero, sprites);
                RefreshPaladinGear005();
            }
            catch (System.Exception x)
            {
                Debug.LogWarning("PaladinGear005 source unavailable: " + x.Message);
            }
        }

        /// <summary>
        /// Samples the display frame, which may be a composite, rather than split parts; physical
        /// records the undivided source for FullFrame.
        /// </summary>
        void SamplePaladinGear005(Sprite physical, Sprite display, bool moving)
        {
            if (paladinGear005 == null) return;
            paladinGearPhysical005 = paladinGearVisual005 = null;
            paladinGearMoving005 = false;
            paladinGearBaseline005 = body.sprite;
            paladinGearPresentation005 = PresentationFrame;
            paladinGearLegs005 = legsSprite;
            paladinGearFlip005 = body.flipX;
            paladinGearLastPhysical005 = physical;
            paladinGearLastDisplay005 = display;
            paladinGearLastMoving005 = moving;
            if (!paladinGear005.Sample(sprites, display)) return;
            paladinGearPhysical005 = physical;
            paladinGearVisual005 = paladinGear005.Surface.Visual;
            paladinGearMoving005 = moving;
            body.sprite = paladinGearVisual005;
            body.flipX = false;
            legsSprite = null;
        }

        void RestoreLocalPaladinGear005()
        {
            if (paladinGearVisual005 != null)
            {
                if (body && paladinGearBaseline005)
                {
                    body.sprite = paladinGearBaseline005;
                    body.flipX = paladinGearFlip005;
                }
                legsSprite = paladinGearLegs005;
                if (readability && paladinGearPresentation005)
                {
                    readability.sprite = paladinGearPresentation005;
                    readability.flipX = paladinGearFlip005;
                }
                if (castShadow && paladinGearPresentation005)
                {
                    castShadow.sprite = paladinGearPresentation005;
                    castShadow.flipX = paladinGearFlip005;
                }
            }
            paladinGearPhysical005 = paladinGearVisual005 = null;
            paladinGearMoving005 = false;
        }

        /// <summary>
        /// Mirrors SyncGear004 for the paladin owner.
        /// </summary>
        void SyncPaladinGear005()
        {
            if (paladinGear005 == null) return;
            if (PaladinGearVisible005 && paladinGear005.Bind(body, readability, castShadow))
            {
                if (legs) legs.enabled = false;
                if (blend) blend.enabled = false;
                if (glow) glow.enabled = false;
            }
            else
            {
                RestoreLocalPaladinGear005();
                paladinGear005.Restore(body, readability, castShadow);
                if (legs)
                {
                    legs.enabled = legsSprite != null && body.color.a > 0.05f;
                    if (legs.enabled)
                    {
                        legs.sprite = legsSprite;
                        legs.sortingOrder = body.sortingOrder;
                        legs.color = body.color;
                    }
                }
            }
        }

        /// <summary>
        /// Needs both a physical and a display frame to have been recorded.
        /// </summary>
        internal void RefreshPaladinGear005()
        {
            if (paladinGear005 == null || !body || paladinGearLastPhysical005 == null || paladinGearLastDisplay005 == null) return;
            RestoreLocalPaladinGear005();
            SamplePaladinGear005(paladinGearLastPhysical005, paladinGearLastDisplay005, paladinGearLastMoving005);
            if (readability)
            {
                readability.sprite = PresentationFrame;
                readability.flipX = body.flipX;
            }
            if (castShadow)
            {
                castShadow.sprite = PresentationFrame;
                castShadow.flipX = body.flipX;
            }
            SyncPaladinGear005();
        }

        void DestroyPaladinGear005()
        {
            try
            {
                RestoreLocalPaladinGear005();
                if (body && paladinGear005 != null) paladinGear005.Restore(body, readability, castShadow);
            }
            finally
            {
                paladinGear005?.Dispose();
                paladinGear005 = null;
                paladinGearLastPhysical005 = paladinGearLastDisplay005 = null;
                paladinGearBaseline005 = paladinGearPresentation005 = paladinGearLegs005 = null;
            }
        }

        internal SpriteSet NativePaladinGearSource005 { get { return PaladinGearGate005.NativeFixtureApproved ? sprites : null; } }

        internal Dictionary<string, Sprite> NativePaladinGearAddresses005()
        {
            return paladinGear005.Package.NativeAddresses005();
        }

        internal RenderTexture NativePaladinGearSurface005 { get { return PaladinGearGate005.NativeFixtureApproved ? paladinGear005?.Surface.Surface : null; } }

        internal bool NativePaladinGearRender005(Sprite display, int bits)
        {
            return PaladinGearGate005.NativeFixtureApproved && paladinGear005 != null
                && paladinGear005.FixtureSample(sprites, display, bits);
        }

        internal Dictionary<string, object> NativePaladinGearSnapshot005()
        {
            if (!PaladinGearGate005.NativeFixtureApproved) return null;
            PaladinGearOwner005 owner = paladinGear005;
            var result = new Dictionary<string, object>();
            result["present"] = owner != null;
            result["visible"] = PaladinGearVisible005;
            result["bits"] = owner?.Bits ?? 0;
            result["physical_full_frame"] = FullFrame ? FullFrame.GetEntityId().ToString() : null;
            result["source_physical"] = paladinGearLastPhysical005 ? paladinGearLastPhysical005.GetEntityId().ToString() : null;
            result["source_display"] = paladinGearLastDisplay005 ? paladinGearLastDisplay005.GetEntityId().ToString() : null;
            result["moving"] = PaladinGearMoving005;
            result["atlas_capacity"] = owner != null ? owner.Package.CapacityBytes : 0L;
            result["surface_capacity"] = owner != null ? owner.Surface.CapacityBytes : 0L;
            result["render_count"] = owner != null ? owner.Surface.RenderCount : 0L;
            result["body_binding"] = NativeGearBinding004(body);
            result["outline_binding"] = NativeGearBinding004(readability);
            result["shadow_binding"] = NativeGearBinding004(castShadow);
            return result;
        }

        // ----- Quiet review 015 ----------------------------------------------

        internal string QuietInvariant015()
        {
            // JSON of values that quiet sampling must leave unchanged.
            var state = new Dictionary<string, object>();
            state["root"] = new[] { Position.x, Position.y };
            state["hp"] = hp;
            state["max_hp"] = maxHp;
            state["armor"] = armor;
            state["radius"] = radius;
            state["presentation_clock"] = presentationClock;
            state["stride_phase"] = stridePhase;
            state["attack_length"] = attackLength;
            state["release_fraction"] = releaseFraction;
            state["begin_callbacks"] = complete029Begins;
            state["release_callbacks"] = complete029Releases;
            state["release_frame"] = complete029ReleaseFrame;
            return Json.Write(state);
        }

        /// <summary>
        /// JSON of the invariants plus the transient state that QuietVisualScope015 saves and
        /// restores.
        /// </summary>
        internal string QuietRestoration015()
        {
            var state = new Dictionary<string, object>();
            state["invariants"] = QuietInvariant015();
            state["dead"] = dead;
            state["stagger"] = stagger;
            state["attack_anim"] = attackAnim;
            state["pose_recovery"] = poseRecovery;
            state["impact_pause"] = impactPause;
            state["hit_flash"] = hitFlash;
            state["death_age"] = deathAge;
            state["velocity"] = new[] { velocity.x, velocity.y };
            state["travel"] = new[] { travelVelocity.x, travelVelocity.y };
            state["facing"] = new[] { facing.x, facing.y };
            state["attack_facing"] = new[] { attackFacing.x, attackFacing.y };
            return Json.Write(state);
        }

        /// <summary>
        /// Saves the NightFire owner's last pair at construction and restores it on Dispose. The
        /// actor field is cleared first, so a second Dispose does nothing.
        /// </summary>
        sealed class NightFireSplitScope016 : System.IDisposable
        {
            Actor actor;
            readonly Sprite action;
            readonly Sprite gait;
            readonly float hip;

            internal NightFireSplitScope016(Actor owner)
            {
                actor = owner;
                action = owner.gearLastAction004;
                gait = owner.gearLastGait004;
                hip = owner.gearLastHip004;
            }

            public void Dispose()
            {
                Actor owner = actor;
                actor = null;
                if (!owner || owner.gearOwner004 == null) return;
                owner.RestoreLocalGear004();
                owner.gearLastAction004 = action;
                owner.gearLastGait004 = gait;
                owner.gearLastHip004 = hip;
                owner.RefreshGear004();
            }
        }

        /// <summary>
        /// The same for the human gear's last pair.
        /// </summary>
        sealed class HumanLowerProbeScope016 : System.IDisposable
        {
            Actor actor;
            readonly Sprite action;
            readonly Sprite gait;
            readonly float hip;

            internal HumanLowerProbeScope016(Actor owner)
            {
                actor = owner;
                action = owner.humanGearLastAction005;
                gait = owner.humanGearLastGait005;
                hip = owner.humanGearLastHip005;
            }

            public void Dispose()
            {
                Actor owner = actor;
                actor = null;
                if (!owner || owner.humanGear005 == null) return;
                owner.RestoreLocalHumanGear005();
                owner.humanGearLastAction005 = action;
                owner.humanGearLastGait005 = gait;
                owner.humanGearLastHip005 = hip;
                owner.RefreshHumanGear005();
            }
        }

        internal sealed class QuietVisualScope015 : System.IDisposable
        {
            /// <summary>
            /// Saves the sampler state of the current player "angela" with the staff requested.
            /// Sample forces a hurt or death pose in one view, and Dispose restores everything
            /// before a zero-dt resample.
            /// </summary>
            readonly Actor actor;
            readonly bool dead;
            readonly float stagger, attack, pose, pause, flash, age, clipTime;
            readonly Vector2 velocity, travel, facing, attackFacing;
            readonly int direction, debug;
            readonly string clip;
            readonly bool struck;

            internal QuietVisualScope015(Actor owner)
            {
                actor = owner;
                if (!(actor is Hero) || !actor.game || actor.game.hero != actor || actor.kind != "angela"
                    || !CompleteStaff029Requested)
                    throw new System.InvalidOperationException("015 private current full-staff hero required");
                dead = actor.dead;
                stagger = actor.stagger;
                attack = actor.attackAnim;
                pose = actor.poseRecovery;
                pause = actor.impactPause;
                flash = actor.hitFlash;
                age = actor.deathAge;
                velocity = actor.velocity;
                travel = actor.travelVelocity;
                facing = actor.facing;
                attackFacing = actor.attackFacing;
                direction = actor.visualDirection;
                clip = actor.clipName;
                clipTime = actor.clipTime;
                debug = actor.debugFrame;
                struck = actor.struck;
            }

            internal void Sample(string state, string view)
            {
                int dir = System.Array.IndexOf(Dirs.Names, view);
                if (dir < 0 || (state != "hurt" && state != "death"))
                    throw new System.ArgumentException("015 fixed quiet alias address required");
                // View index dir maps to the angle −dir × π/4 for both facings. Hurt uses a 0.25 s
                // stagger, and every other timer and motion is zeroed.
                actor.dead = state == "death";
                actor.stagger = state == "hurt" ? 0.25f : 0f;
                actor.attackAnim = actor.poseRecovery = actor.impactPause = actor.hitFlash = actor.deathAge = 0f;
                actor.velocity = actor.travelVelocity = Vector2.zero;
                actor.facing = actor.attackFacing = V.FromAngle(-dir * Mathf.PI / 4f);
                actor.visualDirection = dir;
                actor.UpdateAnimation(0f);
            }

            public void Dispose()
            {
                if (!actor) return;
                actor.dead = dead;
                actor.stagger = stagger;
                actor.attackAnim = attack;
                actor.poseRecovery = pose;
                actor.impactPause = pause;
                actor.hitFlash = flash;
                actor.deathAge = age;
                actor.velocity = velocity;
                actor.travelVelocity = travel;
                actor.facing = facing;
                actor.attackFacing = attackFacing;
                actor.visualDirection = direction;
                actor.clipName = clip;
                actor.clipTime = clipTime;
                actor.debugFrame = debug;
                actor.struck = struck;
                actor.UpdateAnimation(0f);
            }
        }
    }
}
