/*
 * Runs one real paladin slot-0 cast and records what its tagged Spark and five motes do into the
 * nested result dictionary, raising Check failures along the way. The coroutine resets the arena,
 * casts through the normal hero path, and waits for the new tagged Spark. It then samples every
 * mote each frame until the Spark leaves sparks or the time budget runs out, pausing once for
 * three frames to confirm nothing changes and capturing one world image in the mid-phase window.
 * An inactive child object is created for the sampler and destroyed on every exit, and the saved
 * global state is restored last.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game
    {
        /// <summary>
        /// Must run as a coroutine; after sampling, result["world_preview"] is read by direct key
        /// and cast to a dictionary.
        /// </summary>
        private IEnumerator VfxTileDarius4440(Dictionary<string, object> result, Texture2D texture, string directory)
        {
            // Entry snapshot that the finally block puts back, so even an early yield break leaves
            // mode, bot control, random sequence and motion preference as they were.
            GameMode modeBefore = mode;
            BotInput original = Controls.Bot;
            UnityEngine.Random.State rngBefore = UnityEngine.Random.state;
            bool motionBeforeFirst = Prefs.motionEffects;
            var factory = new Dictionary<string, object>
            {
                ["schema"] = "darius_mote_production4440",
                ["route"] = "paladin/slot0_base",
                ["request"] = "normal Hero.Cast(0), await committed release; no direct creator/phase setter",
                ["tag_timing"] = "observed from Game.sparks after creator returns; old Build/firstDraw/diagnostic callback precede tag",
                ["native_only"] = "Quaternion/libm Pow, source factory call-stack provenance, and composite expectedPoint/Scale/Color evaluation remain source-pinned native assertions. Complete independent native operands are saved-checked exactly; no independent offline reconstruction of un-emitted JIT/libm stages, pixel-causality or tiny projected usefulness proof."
            };
            result["production_factory"] = factory;
            // carriers is attached before it is filled, so a run that stops early still reports an
            // empty list.
            var carriers = new List<object>();
            factory["carriers"] = carriers;
            // Declared outside try so finally can destroy it at whatever stage the run stopped; it
            // stays null if the Spark is never found.
            GameObject reference = null;
            // Its false and zero defaults are what gets reported when an early exit skips creating
            // the reference.
            var storage = new Dictionary<string, object>
            {
                ["schema"] = "owned_reference4530",
                ["created_count"] = 0,
                ["entity64"] = "",
                ["owner64"] = "",
                ["component_count"] = 0,
                ["inactive_rendererless"] = false,
                ["nonidentity_roundtrip_observed"] = false,
                ["cleanup_complete"] = false,
                ["negative_controls"] = new Dictionary<string, object>()
            };
            factory["reference_storage4530"] = storage;
            // Limits the world capture to at most one per run.
            bool worldCaptured = false;
            try
            {
                Prefs.motionEffects = true;
                NewGame("paladin"); yield return Frames(2);
                menus.PendingContinue();
                mode = GameMode.Pause;
                menus.Clear();
                yield return Frames(3);
                inputGuard = 0; CoreClearActors(); encounter = beats.Count;
                // Without a free lane the cast can't be set up, so the run records false and ends,
                // with finally still restoring state.
                bool open = CoreFindOpenOrigin(out Vector2 opened);
                Check(open, "4440 Darius open lane");
                factory["open_lane"] = open;
                if (!open) yield break;
                CorePrepare(opened, 0, 0); CoreLine(3);
                Controls.Bot = new BotInput();
                mode = GameMode.Play; inputGuard = 0;
                yield return Frames(2);
                // Only sparks absent from this snapshot count as created by the cast.
                var before = new HashSet<Spark>(sparks);
                bool accepted = hero.Cast(0);
                factory["accepted_cast"] = accepted;
                Check(accepted, "4440 normal paladin slot0 accepted");
                if (!accepted) yield break;
                Spark source = null;
                // Shared start for both budgets: 2 seconds to find the Spark and 6 seconds
                // overall, so a Spark found at 0.5 s leaves about 5.5 s of sampling.
                float sameBirthSince = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - sameBirthSince < 2f && source == null)
                {
                    yield return new WaitForEndOfFrame();
                    int changedCount = 0;
                    foreach (Spark candidate in sparks)
                    {
                        // A candidate must be new and carry a true dariusMote4423 flag; the last
                        // match in enumeration order becomes source.
                        if (candidate != null && !before.Contains(candidate) && VfxMoteField4440<bool>(candidate, "dariusMote4423"))
                        {
                            source = candidate;
                            changedCount++;
                        }
                    }
                    // Checked only on frames where something matched, so empty polling frames
                    // don't fail.
                    if (changedCount > 0) Check(changedCount == 1, "4440 exactly one new same-birth tagged wide Spark");
                }
                // A timeout leaves source null and fails here.
                bool committed = source != null && hero.kind == "paladin" && sparks.Contains(source);
                factory["committed_same_birth"] = committed;
                Check(committed, "4440 committed wide creator actually returned a tagged Spark");
                if (!committed) yield break;
                List<SpriteRenderer> motes = VfxMoteField4440<List<SpriteRenderer>>(source, "motes");
                List<Vector2> directions = VfxMoteField4440<List<Vector2>>(source, "moteDirections");
                var childMotes = new List<SpriteRenderer>();
                // The true argument includes inactive children, so motes hidden right now still
                // count.
                foreach (SpriteRenderer mote in source.GetComponentsInChildren<SpriteRenderer>(true))
                    if (mote.gameObject.name == "Mote") childMotes.Add(mote);
                // Five retained motes, five directions and five children named Mote must agree,
                // and each retained mote must be one of those children.
                bool fiveSameBirth = motes.Count == 5 && directions.Count == 5 && childMotes.Count == 5;
                foreach (SpriteRenderer mote in motes) fiveSameBirth &= childMotes.Contains(mote);
                factory["five_same_birth_motes"] = fiveSameBirth;
                Check(fiveSameBirth, "4440 five retained Tile7 mote references belong to the actual birth");
                if (!fiveSameBirth) yield break;
                float duration = VfxMoteField4440<float>(source, "duration");
                float radius = VfxMoteField4440<float>(source, "radius");
                // Exact float comparisons against duration 0.35, radius 170 and angle 0.
                Check(duration == 0.35f && radius == 170f && VfxMoteField4440<float>(source, "angle") == 0f,
                    "4440 actual slot0 wide source170/.35/default angle");

                // Deactivated before parenting, and SetParent with false keeps its local transform
                // at identity under source.
                reference = new GameObject("OwnedMoteRotationReference4530");
                reference.SetActive(false);
                reference.transform.SetParent(source.transform, false);
                storage["created_count"] = 1;
                storage["entity64"] = VfxMoteId4440(reference.transform);
                storage["owner64"] = VfxMoteId4440(source);
                storage["component_count"] = reference.GetComponents<Component>().Length;
                // A bare GameObject holds only its Transform, so a count of 1 plus inactive means
                // no renderer was added.
                storage["inactive_rendererless"] =
                    !reference.activeSelf && reference.GetComponents<Component>().Length == 1;
                Check((bool)storage["inactive_rendererless"] &&
                    reference.transform.parent == source.transform,
                    "4530 one independent inactive rendererless same-owner reference created");
                storage["negative_controls"] =
                    VfxMoteNegativeControls4530(reference.transform, directions[4]);

                var starts = new string[5];
                var samples = new int[5];
                var first = new Dictionary<string, object>[5];
                var last = new Dictionary<string, object>[5];
                // Starting ids, compared after the pause to catch a replaced mote.
                for (int i = 0; i < 5; ++i) starts[i] = VfxMoteId4440(motes[i]);
                string sourceId = VfxMoteId4440(source);
                factory["spark_entity64"] = sourceId;
                bool pausedSeen = false;
                bool pausedStable = false;
                bool resumedAgeProgressed = false;
                float pausedAge = -1f;
                float firstResumedAge = -1f;
                // Leaving because the Spark retired, rather than by the 6 second cap, is what
                // makes retired true below.
                while (source != null && sparks.Contains(source) &&
                    Time.realtimeSinceStartup - sameBirthSince < 6f)
                {
                    // After the pause, age is read each frame until it exceeds the paused value,
                    // showing the clock resumed by itself.
                    if (pausedSeen && !resumedAgeProgressed)
                    {
                        firstResumedAge = VfxMoteField4440<float>(source, "age");
                        resumedAgeProgressed = firstResumedAge > pausedAge;
                    }
                    bool visible = true;
                    foreach (SpriteRenderer mote in motes)
                        visible &= mote != null && mote.enabled && mote.gameObject.activeInHierarchy;
                    // Samples are taken only when all five motes are enabled and active and age is
                    // positive, so none is taken at age zero.
                    if (visible && VfxMoteField4440<float>(source, "age") > 0f)
                    {
                        for (int i = 0; i < 5; ++i)
                        {
                            // storage is passed in, and nothing else in this method sets
                            // nonidentity_roundtrip_observed, so the check after the loop relies
                            // on the sampler recording it.
                            var sample = VfxMoteSample4440(source, motes[i], directions[i], i, texture, reference.transform,
                                storage, true, true);
                            if (first[i] == null) first[i] = sample;
                            last[i] = sample;
                            samples[i]++;
                        }
                        // Phase comes from mote 0's latest sample; 0.3 triggers the capture, while
                        // 0.2 or 0.75 do not.
                        float proofPhase = (float)((Dictionary<string, object>)last[0]["phase"])["value"];
                        if (!worldCaptured && proofPhase >= 0.25f && proofPhase < 0.75f)
                        {
                            worldCaptured = true;
                            // last is copied into a new list so the capture keeps this frame's
                            // samples after later frames replace array slots.
                            VfxDariusWorld4456(directory, result, source, motes, new List<Dictionary<string, object>>(last));
                        }
                        // Runs once, on the first frame that produced samples, after that frame's
                        // capture decision.
                        if (!pausedSeen)
                        {
                            pausedSeen = true;
                            pausedAge = VfxMoteField4440<float>(source, "age");
                            var colors = new string[5];
                            // Serialised optical state plus source value, so any change across the
                            // pause shows as a string mismatch.
                            for (int i = 0; i < 5; ++i)
                                colors[i] = Json.Write(VfxOpticalState2408(motes[i])) + "|" + VfxDariusMoteSource4440(motes[i]);
                            mode = GameMode.Pause;
                            yield return Frames(3);
                            // Age is compared through VfxDariusMoteBits4440 on both values, and
                            // each mote must keep its starting id and serialised string.
                            pausedStable = source != null && sparks.Contains(source) && VfxMoteId4440(source) == sourceId &&
                                VfxDariusMoteBits4440(VfxMoteField4440<float>(source, "age")) == VfxDariusMoteBits4440(pausedAge);
                            for (int i = 0; i < 5; ++i) pausedStable &= motes[i] != null && VfxMoteId4440(motes[i]) == starts[i] &&
                                colors[i] == Json.Write(VfxOpticalState2408(motes[i])) + "|" + VfxDariusMoteSource4440(motes[i]);
                            Check(pausedStable, "4440 five actual nonzero visible motes freeze across three paused frames");
                            // The next loop pass begins the age-progress check.
                            mode = GameMode.Play;
                        }
                    }
                    yield return new WaitForEndOfFrame();
                }
                Check((bool)storage["nonidentity_roundtrip_observed"],
                    "4530 actual reference roundtrip has a nonidentity raw/stored witness");
                // False when the 6 second cap ended the loop with the Spark still in sparks.
                bool motesRetired = source == null || !sparks.Contains(source);
                for (int i = 0; i < 5; ++i)
                {
                    // Every carrier records the same retired flag, since the motes retire with
                    // their Spark.
                    Check(samples[i] > 0, "4440 each mote has a nonvacuous optical sample " + i);
                    carriers.Add(new Dictionary<string, object>
                    {
                        ["index"] = i,
                        ["mote_entity64"] = starts[i],
                        ["samples"] = samples[i],
                        ["first"] = first[i],
                        ["last"] = last[i],
                        ["retired"] = motesRetired
                    });
                }
                // Both ages stay at the -1 sentinel when no pause or no progress happened.
                factory["paused_age"] = VfxMoteScalar4440(pausedAge);
                factory["first_resumed_age"] = VfxMoteScalar4440(firstResumedAge);
                factory["nonzero_pause_3frames"] = pausedSeen && pausedStable;
                factory["resumed_age_progressed"] = resumedAgeProgressed;
                factory["retired"] = motesRetired;
                var preview = (Dictionary<string, object>)result["world_preview"];
                Check(preview.TryGetValue("captured", out object worldCapturedValue) &&
                    worldCapturedValue is bool worldCapturedPass && worldCapturedPass,
                    "4456 exactly one observed .25<=phase<.75 tagged five-mote ordinary-world PNG; missed sample is a failure");
                Check(pausedSeen && pausedStable && resumedAgeProgressed && motesRetired,
                    "4440 real Spark local lifetime pauses/resumes and retires without forcing its clock");
            }
            finally
            {
                // The inner try keeps the state restore running even if this cleanup check throws.
                try
                {
                    // DestroyImmediate removes the object at once, and Unity's overloaded equality
                    // then makes reference compare equal to null, which cleanup_complete records;
                    // a never-created reference also counts as complete.
                    if (reference != null) UnityEngine.Object.DestroyImmediate(reference);
                    storage["cleanup_complete"] = reference == null;
                    Check((bool)storage["cleanup_complete"],
                        "4530 owned reference is gone on every production-witness exit");
                }
                finally
                {
                    mode = modeBefore;
                    Controls.Bot = original;
                    Prefs.motionEffects = motionBeforeFirst;
                    UnityEngine.Random.state = rngBefore;
                }
            }
        }
    }
}
