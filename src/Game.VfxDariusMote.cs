/*
 * Two coroutine probes on the partial Game class, each driving real VFX code and recording results
 * in report dictionaries and Check calls. The first spawns an actual Slam through HostileVfxRunner
 * and finds its trail-tagged carriers. It samples each carrier's shader phase against age/life
 * every frame, holds a three-frame pause once any carrier is visible, and then waits up to six
 * real seconds for every layer to retire. The second renders Tile7 through an isolated layer-31
 * camera into a 128x128 render texture, comparing the analytic Flare, Darius mote, zero-strength,
 * paused, reset and Tile3 paths by pixel readback before handing off to two further probes. Both
 * save global state up front and restore it through nested finally blocks, so one failing restore
 * cannot skip the later ones.
 */
namespace SeltaVik {
    public partial class Game {
        /// <summary>
        /// Runs one real Slam and audits its fourteen trail carriers; the texture argument must be
        /// the one the carriers' material binds as _VfxPhaseTex2400. Findings are written into
        /// result["production_factory"]. Every early yield break still passes through the finally
        /// block, which restores mode, bot, godMode and both random states, and retires any layers
        /// this probe spawned.
        /// </summary>
        private System.Collections.IEnumerator VfxSlamTrailCarriers4369(
            System.Collections.Generic.Dictionary<string, object> result, UnityEngine.Texture2D texture) {
            GameMode savedMode = mode;
            BotInput savedBot = Controls.Bot;
            UnityEngine.Random.State savedRandom = UnityEngine.Random.state;
            bool savedGod = hero.godMode;
            HostileVfxRunner ownedRunner = null;
            System.Collections.Generic.List<HostileVfxRunner.L> ownedLive = null;
            // Private static field read by reflection; if it is missing, visualField is null, the
            // Check below fails and the method exits before spawning anything, since its state
            // could not be restored afterwards.
            System.Reflection.FieldInfo visualField = typeof(HostileVfx).GetField(
                "visualRandomState221", System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.NonPublic);
            object savedVisual = visualField != null ? visualField.GetValue(null) : null;
            Check(visualField != null, "4369 visual factory RNG state restorable");
            // The factory dictionary holds a reference to this list, so the per-carrier entries
            // appended after the loop show up in result without being assigned again.
            System.Collections.Generic.List<object> info = new System.Collections.Generic.List<object>();
            System.Collections.Generic.Dictionary<string, object> factory =
                new System.Collections.Generic.Dictionary<string, object> {
                    { "factory", "Slam" }, { "strength", 1 },
                    { "diagnostic_not_ordinary_AI", true }, { "carriers", info },
                    { "limit", "actual short local lifetimes only; each carrier "
                      + "need not visit all eight cells; not battle/performance/art "
                      + "acceptance" }
                };
            result["production_factory"] = factory;
            try {
                // A fresh BotInput and godMode keep the hero's input and health from changing
                // while carriers are being watched; the saved values are put back in finally.
                Controls.Bot = new BotInput();
                hero.godMode = true;
                // Pause stays in effect while the Slam is spawned and its carriers are inspected;
                // Play only starts at the sampling loop, so every carrier is still at age zero
                // during the identity checks.
                mode = GameMode.Pause;
                bool clear = HostileVfx.Live == 0;
                Check(clear, "4369 Slam starts with zero pre-existing Runner layers");
                factory["zero_preexisting_layers"] = clear;
                // Requiring zero live layers means every layer later found in the runner's list
                // belongs to this Slam.
                if (!clear || visualField == null) {
                    yield break;
                }
                HostileVfxRunner runner = HostileVfxRunner.Get();
                // The runner's private list is fetched once, and the same object is read each
                // frame, so its Count and Contains reflect retirements as they happen.
                System.Reflection.FieldInfo liveField = typeof(HostileVfxRunner).GetField(
                    "live", System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic);
                System.Collections.Generic.List<HostileVfxRunner.L> live = runner != null &&
                    liveField != null ? (System.Collections.Generic.List<HostileVfxRunner.L>)
                    liveField.GetValue(runner) : null;
                Check(live != null && live.Count == 0,
                    "4369 actual Runner list available and empty before own factory");
                if (live == null || live.Count != 0) {
                    yield break;
                }
                // Ownership is recorded only after the list has been confirmed empty, so the
                // cleanup in finally retires nothing that existed before this probe.
                ownedRunner = runner;
                ownedLive = live;
                HostileVfx.Slam(hero.Position + UnityEngine.Vector2.right * 180f,
                    120f, UnityEngine.Color.white, 1f, 1f);
                System.Collections.Generic.List<HostileVfxRunner.L> carriers =
                    new System.Collections.Generic.List<HostileVfxRunner.L>();
                // Spark-sprite Trail-family layers are counted separately from layers tagged
                // motionTrail4366. Both counts must equal fourteen, so an untagged spark trail or
                // a tagged non-spark layer fails the identity check.
                int sparkTrail = 0;
                foreach (HostileVfxRunner.L l in live) {
                    if (l.r != null && l.r.sprite == HostileVfx.Spark
                        && l.motionSurface2401
                        && l.motionFamily2401 == VfxMotion2400.Family.Trail) {
                        sparkTrail++;
                    }
                    if (l.motionTrail4366) {
                        carriers.Add(l);
                    }
                }
                // Lifetimes are captured before any frame runs, so later comparisons can detect
                // any change to life during playback, pause or resume.
                float[] originalLives = new float[carriers.Count];
                bool exactCarrier = carriers.Count == 14 && sparkTrail == 14;
                for (int i = 0; i < carriers.Count; i++) {
                    HostileVfxRunner.L carrier = carriers[i];
                    originalLives[i] = carrier.life;
                    // Checks each carrier's spawn-time configuration: no delay, zero age, life
                    // within 0.35–0.65, the listed stretch/gravity/drag, the Fx layer, the sorting
                    // order, and a renderer that is still disabled before its first update.
                    exactCarrier &=
                        carrier.r != null && carrier.r.sprite == HostileVfx.Spark &&
                        carrier.motionTrail4366 && carrier.motionSurface2401 &&
                        carrier.motionFamily2401 == VfxMotion2400.Family.Trail &&
                        carrier.fx && carrier.additive && !carrier.isLight &&
                        !carrier.keepScale && carrier.delay == 0f &&
                        carrier.age == 0f &&
                        carrier.life >= 0.35f && carrier.life <= 0.65f &&
                        carrier.stretch &&
                        carrier.stretchSize.Equals(new UnityEngine.Vector2(28f, 7f)) &&
                        carrier.gravity == -1200f && carrier.drag == 1.4f &&
                        carrier.r.gameObject.layer == Presentation.FxLayer &&
                        carrier.r.sortingOrder == 26020 && !carrier.r.enabled;
                }
                factory["carrier_identity_exact"] = exactCarrier;
                factory["tagged_count"] = carriers.Count;
                factory["spark_trail_count"] = sparkTrail;
                Check(exactCarrier,
                    "4369 actual Slam makes exactly fourteen tagged additive Fx9 "
                    + "Spark64 Trail8 carriers with original per-L life/delay/"
                    + "stretch/gravity/drag");
                if (!exactCarrier) {
                    yield break;
                }
                // Per-carrier accumulators. minPhase starts at 2 and maxPhase at -1, both outside
                // 0–1, so the first real sample replaces them; when a carrier is never sampled
                // they are reported as -1.
                int[] samples = new int[carriers.Count];
                bool[] exact = new bool[carriers.Count];
                bool[] bound = new bool[carriers.Count];
                int[] cells = new int[carriers.Count];
                float[] minPhase = new float[carriers.Count];
                float[] maxPhase = new float[carriers.Count];
                bool[] atPause = new bool[carriers.Count];
                float[] pausedAge = new float[carriers.Count];
                float[] resumedAge = new float[carriers.Count];
                for (int i = 0; i < carriers.Count; i++) {
                    exact[i] = bound[i] = true;
                    minPhase[i] = 2f;
                    maxPhase[i] = -1f;
                }
                // paused becomes true on the first frame any carrier is visible, and resumed on
                // the frame after that pause block. progressed then requires every carrier that
                // was visible at pause to have a larger age.
                bool paused = false;
                bool frozen = false;
                bool resumed = false;
                bool progressed = false;
                // Real time keeps counting while mode is Pause, so the six-second cap covers the
                // three paused frames as well.
                float started = UnityEngine.Time.realtimeSinceStartup;
                UnityEngine.MaterialPropertyBlock block =
                    new UnityEngine.MaterialPropertyBlock();
                mode = GameMode.Play;
                // The loop ends as soon as the runner's list is empty, or after six real seconds
                // if layers are still alive.
                while (UnityEngine.Time.realtimeSinceStartup - started < 6f &&
                    live.Count > 0) {
                    // Sampling happens at end of frame, after that frame's runner update and
                    // rendering.
                    yield return new UnityEngine.WaitForEndOfFrame();
                    // This branch runs on the first frame after the pause block has set mode back
                    // to Play, and captures that frame's ages as the first resumed ages.
                    if (paused && !resumed) {
                        resumed = true;
                        progressed = true;
                        bool anyVisible = false;
                        for (int i = 0; i < carriers.Count; i++) {
                            resumedAge[i] = carriers[i].age;
                            if (atPause[i]) {
                                anyVisible = true;
                                progressed &= resumedAge[i] > pausedAge[i];
                            }
                        }
                        // When no carrier was visible at pause, progressed is false, so a resume
                        // with nothing to compare cannot pass.
                        progressed &= anyVisible;
                    }
                    bool visible = false;
                    for (int i = 0; i < carriers.Count; i++) {
                        HostileVfxRunner.L l = carriers[i];
                        UnityEngine.SpriteRenderer sr = l.r;
                        // Life and delay are rechecked on every frame, including for carriers no
                        // longer drawn, so a mutation after retirement is still caught.
                        exact[i] &= VfxSlamTrailBits4369(l.life) ==
                            VfxSlamTrailBits4369(originalLives[i]) &&
                            l.delay == 0f && l.motionTrail4366;
                        // Only carriers still in the runner's list with an enabled, active
                        // renderer count as samples; hidden or retired ones skip the phase and
                        // binding checks.
                        if (!live.Contains(l) || sr == null || !sr.enabled ||
                            !sr.gameObject.activeInHierarchy) {
                            continue;
                        }
                        visible = true;
                        samples[i]++;
                        sr.GetPropertyBlock(block);
                        float phase = block.GetFloat("_VfxPhase2400");
                        UnityEngine.Material material = sr.sharedMaterial;
                        // The phase in the property block must equal age/life under
                        // VfxSlamTrailBits4369 and lie strictly between 0 and 1, with family 8 and
                        // strength 1 set alongside it.
                        exact[i] &= VfxSlamTrailBits4369(phase) ==
                            VfxSlamTrailBits4369((float)(l.age / l.life)) &&
                            phase > 0f && phase < 1f &&
                            block.GetFloat("_VfxFamily2400") == 8f &&
                            block.GetFloat("_VfxStrength2400") == 1f;
                        // The material must be the additive motion shader with phase sampling on
                        // and the probe's texture bound; a null texture argument fails this for
                        // every carrier.
                        bound[i] &= sr.sprite == HostileVfx.Spark &&
                            sr.gameObject.layer == Presentation.FxLayer && material != null &&
                            material.shader != null &&
                            material.shader.name == "Inferno/MotionAdditive2400" &&
                            material.GetFloat("_VfxPhaseOn2400") == 1f &&
                            texture != null &&
                            material.GetTexture("_VfxPhaseTex2400") == texture;
                        // Bucket index is floor(phase*7) clamped to 0–7, kept as a bitmask. For
                        // example, phase 0.5 gives 3.5, so bit 3, and phase 0.93 gives 6.51, so
                        // bit 6.
                        cells[i] |= 1 << UnityEngine.Mathf.Clamp(
                            (int)(phase * 7f), 0, 7);
                        minPhase[i] = UnityEngine.Mathf.Min(minPhase[i], phase);
                        maxPhase[i] = UnityEngine.Mathf.Max(maxPhase[i], phase);
                    }
                    // The pause is taken once, on the first frame with a visible carrier.
                    // Identity, age, material, sprite and a JSON snapshot of optical state plus
                    // source are captured for each carrier first.
                    if (!paused && visible) {
                        paused = true;
                        int count = live.Count;
                        string[] states = new string[carriers.Count];
                        UnityEngine.Material[] materials =
                            new UnityEngine.Material[carriers.Count];
                        UnityEngine.SpriteRenderer[] renderers =
                            new UnityEngine.SpriteRenderer[carriers.Count];
                        UnityEngine.Sprite[] sprites =
                            new UnityEngine.Sprite[carriers.Count];
                        for (int i = 0; i < carriers.Count; i++) {
                            HostileVfxRunner.L l = carriers[i];
                            UnityEngine.SpriteRenderer sr = l.r;
                            // A carrier not visible at this moment still has its age and renderer
                            // checked across the pause, but not its material, sprite or optical
                            // state.
                            atPause[i] = live.Contains(l) && sr != null &&
                                sr.enabled && sr.gameObject.activeInHierarchy;
                            pausedAge[i] = l.age;
                            renderers[i] = sr;
                            if (atPause[i]) {
                                materials[i] = sr.sharedMaterial;
                                sprites[i] = sr.sprite;
                                states[i] = Json.Write(VfxOpticalState2408(sr)) + "|" +
                                    VfxSlamTrailSource4369(sr);
                            }
                        }
                        // Pause, then three frames; the runner's list count, every age and life,
                        // and for visible carriers the material, sprite and state string must all
                        // be unchanged afterwards.
                        mode = GameMode.Pause;
                        yield return Frames(3);
                        frozen = live.Count == count;
                        for (int i = 0; i < carriers.Count; i++) {
                            HostileVfxRunner.L l = carriers[i];
                            UnityEngine.SpriteRenderer sr = l.r;
                            frozen &= sr == renderers[i] &&
                                VfxSlamTrailBits4369(l.age) ==
                                VfxSlamTrailBits4369(pausedAge[i]) &&
                                VfxSlamTrailBits4369(l.life) ==
                                VfxSlamTrailBits4369(originalLives[i]);
                            if (atPause[i]) {
                                frozen &= live.Contains(l) && sr != null &&
                                    sr.enabled && sr.gameObject.activeInHierarchy &&
                                    sr.sharedMaterial == materials[i] &&
                                    sr.sprite == sprites[i] &&
                                    states[i] == Json.Write(VfxOpticalState2408(sr)) +
                                        "|" + VfxSlamTrailSource4369(sr);
                            }
                        }
                        Check(frozen,
                            "4369 actual nonzero visible carriers preserve identity/"
                            + "age/life/material/MPB/source for three paused frames");
                        // Back to Play inside the loop; the next iteration takes the resumed
                        // branch above.
                        mode = GameMode.Play;
                    }
                }
                // Pause again so nothing advances while per-carrier results are gathered.
                mode = GameMode.Pause;
                bool every = true;
                for (int i = 0; i < carriers.Count; i++) {
                    bool retired = !live.Contains(carriers[i]);
                    every &= retired;
                    bool lifeUnchanged = VfxSlamTrailBits4369(carriers[i].life) ==
                        VfxSlamTrailBits4369(originalLives[i]);
                    // Each carrier passes only if it was sampled at least once, every sample
                    // matched age/life, its resources stayed bound, and its life never changed.
                    Check(samples[i] > 0 && exact[i] && bound[i] && lifeUnchanged,
                        "4369 real Slam carrier local lifetime/resource " + i);
                    System.Collections.Generic.List<object> observed =
                        new System.Collections.Generic.List<object>();
                    // Turns the bucket bitmask back into a list of bucket indices; bitmask
                    // 0b1001000 becomes [3, 6].
                    for (int c = 0; c < 8; c++) {
                        if ((cells[i] & (1 << c)) != 0) {
                            observed.Add(c);
                        }
                    }
                    info.Add(new System.Collections.Generic.Dictionary<string, object> {
                        { "index", i }, { "original_life", originalLives[i] },
                        { "original_life_bits", VfxSlamTrailBits4369(originalLives[i]) },
                        { "life_unchanged", lifeUnchanged },
                        { "samples", samples[i] }, { "local_age_exact", exact[i] },
                        { "resource_bound", bound[i] }, { "observed_cells", observed },
                        { "min_phase", samples[i] > 0 ? minPhase[i] : -1f },
                        { "max_phase", samples[i] > 0 ? maxPhase[i] : -1f },
                        { "visible_at_pause", atPause[i] },
                        { "paused_age", pausedAge[i] },
                        { "first_resumed_age",
                            resumed ? resumedAge[i] : -1f },
                        { "resumed_age_increased",
                            atPause[i] && resumed && resumedAge[i] > pausedAge[i] },
                        { "retired", retired }
                    });
                }
                factory["nonzero_live_optical_pause_3frames"] = paused && frozen;
                factory["resumed_age_progressed"] = resumed && progressed;
                factory["carriers_retired"] = every;
                factory["all_owned_layers_retired"] = live.Count == 0;
                // A vacuous run fails here: it needs an actual pause with visible carriers, a
                // resume with advanced ages, and all fourteen carriers retired.
                Check(paused && frozen && resumed && progressed && every,
                    "4369 nonvacuous live pause/resume and all fourteen original "
                    + "lifetimes retire");
                Check(live.Count == 0, "4369 all own Slam layers retire through real Runner");
            } finally {
                // After a timeout or a failure after the Slam, the probe's own layers are retired
                // through the runner's private Retire. The loop walks a copy because each Remove
                // changes ownedLive.
                try {
                    if (ownedRunner != null && ownedLive != null &&
                        ownedLive.Count > 0) {
                        System.Reflection.MethodInfo retire =
                            typeof(HostileVfxRunner).GetMethod("Retire",
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.NonPublic);
                        foreach (HostileVfxRunner.L l in
                            new System.Collections.Generic.List<HostileVfxRunner.L>(ownedLive)) {
                            retire.Invoke(ownedRunner, new object[] { l });
                            ownedLive.Remove(l);
                        }
                    }
                } finally {
                    // Each restore is wrapped in its own finally, so an exception in one still
                    // lets the random state and the visual RNG field be restored.
                    try {
                        mode = savedMode;
                        Controls.Bot = savedBot;
                        hero.godMode = savedGod;
                    } finally {
                        try {
                            UnityEngine.Random.state = savedRandom;
                        } finally {
                            if (visualField != null) {
                                visualField.SetValue(null, savedVisual);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes PNGs under root/darius_mote4440 and fills report["darius_mote4440"], then yields
        /// two follow-on probes that receive the same result, texture and directory.
        /// </summary>
        private System.Collections.IEnumerator VfxDariusMote4440(
            string root, System.Collections.Generic.Dictionary<string, object> report) {
            string directory = System.IO.Path.Combine(root, "darius_mote4440");
            // The run refuses to reuse an existing output directory, and throws before any game
            // state has been changed, so earlier images are never overwritten.
            if (System.IO.Directory.Exists(directory)) {
                throw new System.IO.IOException("4440 Darius-mote output already exists");
            }
            System.IO.Directory.CreateDirectory(directory);
            System.Collections.Generic.List<object> rows =
                new System.Collections.Generic.List<object>();
            System.Collections.Generic.List<object> controls =
                new System.Collections.Generic.List<object>();
            System.Collections.Generic.Dictionary<string, object> result =
                new System.Collections.Generic.Dictionary<string, object> {
                    { "kind", "isolated exact combat_atlas Tile7 optional Darius "
                      + "mote wrapper GPU probe; not art/gameplay acceptance" },
                    { "resource", "vfx/attack_mote_flare_motion4423" },
                    { "native_contract", "4423:1774x887 normalized4x2, PNG RGBA8 "
                      + "checked separately by Root; runtime format descriptive" },
                    { "cell_rule", "eight k/7 one-shot samples, same-phase ON/OFF; "
                      + "existing2414 >=2 RGB bytes in max(4,ceil(1% visible)); "
                      + "original composited alpha exact; eight distinct complete "
                      + "ON RGBA readbacks" },
                    { "endpoint_rule", "one-shot t*7; actual wrapper clamps -1,-1/65536 "
                      + "to t0 and 2,1+1/65536 to t1; no loop promise" },
                    { "rows", rows }, { "controls", controls },
                    { "source_mask", "combat_atlas Tile7 original alpha/UV" },
                    { "raw_art_sha256", "b09ee59068428515561972accb4a34cf48e30c69a19077ae3d9ef687cd3eba30" }
                };
            report["darius_mote4440"] = result;
            // The world-preview entry starts as not attempted and not captured.
            result["world_preview"] = new System.Collections.Generic.Dictionary<string, object> {
                { "schema", "darius_world_preview4456" }, { "attempted", false },
                { "captured", false }
            };
            UnityEngine.Texture2D texture = UnityEngine.Resources.Load<UnityEngine.Texture2D>(
                "vfx/attack_mote_flare_motion4423");
            // Exact dimensions, Bilinear filtering, Clamp wrapping and a single mip level are
            // required; a missing or different texture still lets the probe run, but every later
            // bound check fails because it includes installed.
            bool installed = texture != null && texture.width == 1774 &&
                texture.height == 887 &&
                texture.filterMode == UnityEngine.FilterMode.Bilinear &&
                texture.wrapMode == UnityEngine.TextureWrapMode.Clamp &&
                texture.mipmapCount == 1;
            Check(installed, "4440 actual optional Spark material installed at "
                + "exact4423 native1774x887 Bilinear Clamp mip1");
            result["installed"] = installed;
            result["runtime_format"] = texture != null ? texture.format.ToString() : "missing";
            UnityEngine.Sprite sprite = Art.Tile(7);
            // Tile7 must come from a 1448x1086 atlas at the given rect with PPU 1 and a centered
            // pivot; 358/2 is 179 and 333/2 is 166.5.
            bool spriteExact = sprite != null && sprite.texture.width == 1448 &&
                sprite.texture.height == 1086 &&
                sprite.textureRect.Equals(new UnityEngine.Rect(1088f, 415f, 358f, 333f)) &&
                sprite.pixelsPerUnit == 1f && sprite.pivot.Equals(new UnityEngine.Vector2(179f, 166.5f));
            Check(spriteExact, "4440 exact combat_atlas Tile7 rect1088,415,358,333 "
                + "center PPU1 source identity");
            // The active render texture, sRGB write, mode and motionEffects are saved here and
            // restored in finally; motionEffects is forced on for the probe.
            UnityEngine.RenderTexture previous = UnityEngine.RenderTexture.active;
            bool srgb = UnityEngine.GL.sRGBWrite;
            GameMode savedMode = mode;
            bool savedMotion4440 = Prefs.motionEffects;
            Prefs.motionEffects = true;
            UnityEngine.GameObject cameraObject = null;
            UnityEngine.GameObject rendererObject = null;
            UnityEngine.RenderTexture target = null;
            UnityEngine.Texture2D pixels = null;
            UnityEngine.Material source = null;
            UnityEngine.Material unsupported = null;
            try {
                // 128x128 ARGB32 with a 16-bit depth buffer; if Create fails, the throw still runs
                // the cleanup chain in finally.
                target = new UnityEngine.RenderTexture(128, 128, 16,
                    UnityEngine.RenderTextureFormat.ARGB32);
                if (!target.Create()) {
                    throw new System.InvalidOperationException("4440 render texture creation failed");
                }
                pixels = new UnityEngine.Texture2D(128, 128, UnityEngine.TextureFormat.RGBA32, false);
                cameraObject = new UnityEngine.GameObject("VFX4440 isolated Tile7 camera");
                UnityEngine.Camera camera = cameraObject.AddComponent<UnityEngine.Camera>();
                // The camera is disabled, so Unity never renders it on its own schedule.
                camera.enabled = false;
                camera.orthographic = true;
                camera.aspect = 1f;
                camera.clearFlags = UnityEngine.CameraClearFlags.SolidColor;
                camera.backgroundColor = UnityEngine.Color.clear;
                // The culling mask contains only layer 31, which the renderer is placed on below,
                // so the probe renderer is the only object this camera draws.
                camera.cullingMask = 1 << 31;
                camera.nearClipPlane = 0.01f;
                camera.farClipPlane = 100f;
                camera.targetTexture = target;
                rendererObject = new UnityEngine.GameObject("VFX4440 exact Tile7 renderer");
                rendererObject.layer = 31;
                UnityEngine.SpriteRenderer renderer = rendererObject.AddComponent
                    <UnityEngine.SpriteRenderer>();
                // A non-white, partly transparent tint, later checked to survive Reset unchanged.
                renderer.color = new UnityEngine.Color(0.45f, 0.35f, 0.25f, 0.6f);
                UnityEngine.Material[] bases = new UnityEngine.Material[] {
                    Art.SpriteMat, Art.AdditiveMat
                };
                string[] names = new string[] { "sprite", "additive" };
                // Each pass (sprite, then additive) repeats the same sequence on a fresh copy of
                // that base material, destroyed at the end of the pass.
                for (int blend = 0; blend < 2; blend++) {
                    // A private copy makes material identity meaningful: Darius and analytic
                    // materials can be told apart from the source by reference.
                    source = new UnityEngine.Material(bases[blend]);
                    renderer.sharedMaterial = source;
                    VfxFrame3078(renderer, camera, sprite);
                    // Sentinel value in the renderer's property block; reading 0.625 back later
                    // shows that the motion calls and Reset preserved unrelated block entries.
                    UnityEngine.MaterialPropertyBlock sentinel = new UnityEngine.MaterialPropertyBlock();
                    sentinel.SetFloat("_VfxProbeSentinel2408", 0.625f);
                    renderer.SetPropertyBlock(sentinel);
                    UnityEngine.Color tint = renderer.color;
                    UnityEngine.Color32[] baseline = VfxRead2408(camera, target, pixels);
                    VfxPng2408(System.IO.Path.Combine(directory, names[blend] + "_original.png"), pixels);
                    // Analytic Flare at phase 0.5; its material and pixels are kept to check later
                    // that the Darius path does not alter this cached result.
                    bool analytic = VfxMotion2400.Apply(renderer, 0.5f, VfxMotion2400.Family.Flare);
                    UnityEngine.Material analyticMaterial = renderer.sharedMaterial;
                    UnityEngine.Color32[] analyticPixels = VfxRead2408(camera, target, pixels);
                    VfxMotion2400.Reset(renderer);
                    bool dariusApplied = VfxMotion2400.ApplyDariusMote4423(
                        renderer, 0.5f, true);
                    UnityEngine.Material microMaterial = renderer.sharedMaterial;
                    // Binding passes only if the Darius material is new (neither source nor
                    // analytic), uses the blend's motion shader, has phase sampling on, and has
                    // the loaded texture bound.
                    bool bound = installed && analytic && dariusApplied &&
                        microMaterial != null && microMaterial != source &&
                        microMaterial != analyticMaterial && microMaterial.shader != null &&
                        microMaterial.shader.name == (blend == 1
                            ? "Inferno/MotionAdditive2400" : "Inferno/MotionSprite2400") &&
                        microMaterial.GetFloat("_VfxPhaseOn2400") == 1f &&
                        microMaterial.GetTexture("_VfxPhaseTex2400") == texture;
                    Check(bound, "4440 " + names[blend] + " new isolated Tile7 material "
                        + "actually binds resource, not analytic fallback");
                    System.Collections.Generic.Dictionary<string, object> row =
                        new System.Collections.Generic.Dictionary<string, object> {
                            { "material", names[blend] }, { "source_identity", "Art.Tile7" },
                            { "source_sprite", VfxSpriteKey1496(renderer) },
                            { "bound", bound }, { "runtime_format", result["runtime_format"] },
                            { "source_rgba_fnv1a", VfxHash2408(baseline) }
                        };
                    rows.Add(row);
                    // The phase, zero-strength and pause checks run only when the resource
                    // actually bound; otherwise the row records only its identity fields.
                    if (bound) {
                        row["phases"] = VfxDariusMoteCells4440(renderer, camera, target, pixels,
                            baseline, directory, names[blend]);
                        // The current block is read back first so the sentinel and other entries
                        // survive; only phase and strength are overwritten, and strength 0 must
                        // reproduce the baseline pixels exactly.
                        renderer.GetPropertyBlock(sentinel);
                        sentinel.SetFloat("_VfxPhase2400", 0.5f);
                        sentinel.SetFloat("_VfxStrength2400", 0f);
                        renderer.SetPropertyBlock(sentinel);
                        bool zeroExact = VfxEqual2408(baseline, VfxRead2408(camera,
                            target, pixels));
                        Check(zeroExact, "4440 zero strength retains original pixels "
                            + names[blend]);
                        row["zero_strength_original"] = zeroExact;
                        VfxPng2408(System.IO.Path.Combine(directory, names[blend]
                            + "_zero_strength.png"), pixels);
                        // Reapplied at 0.5; material, phase, pixels and optical state are then
                        // compared across three paused frames.
                        VfxMotion2400.ApplyDariusMote4423(renderer, 0.5f, true);
                        var held = VfxOpticalState2408(renderer);
                        UnityEngine.Color32[] heldPixels = VfxRead2408(camera, target, pixels);
                        UnityEngine.Material heldMaterial = renderer.sharedMaterial;
                        mode = GameMode.Pause;
                        yield return Frames(3);
                        bool pausedFrozen = renderer.sharedMaterial == heldMaterial &&
                            VfxPhase2408(renderer) == 0.5f &&
                            VfxEqual2408(heldPixels, VfxRead2408(camera, target, pixels)) &&
                            Json.Write(held) == Json.Write(VfxOpticalState2408(renderer));
                        Check(pausedFrozen, "4440 local phase remains frozen across "
                            + "paused frames " + names[blend]);
                        row["paused_fixed_phase"] = pausedFrozen;
                        mode = savedMode;
                    }
                    // Reset must return the source material and tint, keep the sentinel, leave
                    // strength and phase reading 0, and render the baseline again.
                    VfxMotion2400.Reset(renderer);
                    renderer.GetPropertyBlock(sentinel);
                    bool resetOriginal = renderer.sharedMaterial == source &&
                        renderer.color.Equals(tint) &&
                        sentinel.GetFloat("_VfxProbeSentinel2408") == 0.625f &&
                        sentinel.GetFloat("_VfxStrength2400") == 0f &&
                        sentinel.GetFloat("_VfxPhase2400") == 0f &&
                        VfxEqual2408(baseline, VfxRead2408(camera, target, pixels));
                    Check(resetOriginal, "4440 reset restores source RGBA/material and sentinel "
                        + names[blend]);
                    row["reset_original"] = resetOriginal;
                    // Reapplying Flare must give back the same analytic material from the first
                    // application, with phase sampling off and identical pixels.
                    VfxMotion2400.Apply(renderer, 0.5f, VfxMotion2400.Family.Flare);
                    bool old = renderer.sharedMaterial == analyticMaterial &&
                        renderer.sharedMaterial.GetFloat("_VfxPhaseOn2400") == 0f &&
                        VfxEqual2408(analyticPixels, VfxRead2408(camera, target, pixels));
                    Check(old, "4440 direct old Flare cache remains byte-observable exact "
                        + names[blend]);
                    row["old_cache_isolated"] = old;
                    VfxMotion2400.Reset(renderer);
                    // Switching to Tile3: a Darius request at 0.375 must resolve to the same
                    // analytic Flare material and pixels as a direct Flare call.
                    VfxFrame3078(renderer, camera, Art.Tile(3));
                    VfxMotion2400.Apply(renderer, 0.375f, VfxMotion2400.Family.Flare);
                    UnityEngine.Color32[] tile3 = VfxRead2408(camera, target, pixels);
                    UnityEngine.Material tile3Material = renderer.sharedMaterial;
                    VfxMotion2400.Reset(renderer);
                    VfxMotion2400.ApplyDariusMote4423(renderer, 0.375f, true);
                    bool analyticTile3 = renderer.sharedMaterial == tile3Material &&
                        renderer.sharedMaterial.GetFloat("_VfxPhaseOn2400") == 0f &&
                        VfxEqual2408(tile3, VfxRead2408(camera, target, pixels));
                    Check(analyticTile3, "4440 Tile3 identity never borrows new Tile7 phases "
                        + names[blend]);
                    row["nonTile7_analytic_exact"] = analyticTile3;
                    row["additional_controls"] = VfxDariusMoteControls4440(renderer,
                        camera, target, pixels);
                    row["role_controls"] = VfxDariusMoteRoleControls4440(renderer,
                        camera, target, pixels, texture);
                    // The renderer is moved to the shared SpriteMat before the source is released
                    // and destroyed, so it never references a destroyed material; source is nulled
                    // so finally does not destroy it again.
                    VfxMotion2400.Reset(renderer);
                    renderer.sharedMaterial = Art.SpriteMat;
                    VfxReleaseDariusMoteProbe4440(source);
                    UnityEngine.Object.Destroy(source);
                    source = null;
                }
                // One fallback control per base material, given the installed flag so each can
                // compare against the loaded resource.
                for (int i = 0; i < 2; i++) {
                    controls.Add(VfxDariusMoteFallback4440(renderer, camera, target, pixels,
                        installed, bases[i]));
                }
                // The control shader must exist and be supported. ApplyDariusMote4423 must then
                // return false and leave material, sentinel, optical state and pixels unchanged.
                UnityEngine.Shader missing = UnityEngine.Shader.Find("Sprites/Default");
                bool supported = missing != null && missing.isSupported;
                Check(supported, "4440 unsupported shader control available");
                if (supported) {
                    unsupported = new UnityEngine.Material(missing);
                    renderer.sharedMaterial = unsupported;
                    VfxFrame3078(renderer, camera, sprite);
                    UnityEngine.MaterialPropertyBlock sentinel = new UnityEngine.MaterialPropertyBlock();
                    sentinel.SetFloat("_VfxProbeSentinel2408", 0.625f);
                    renderer.SetPropertyBlock(sentinel);
                    UnityEngine.Color32[] original = VfxRead2408(camera, target, pixels);
                    string state = Json.Write(VfxOpticalState2408(renderer));
                    bool rejected = VfxMotion2400.ApplyDariusMote4423(renderer, 0.9f, true);
                    renderer.GetPropertyBlock(sentinel);
                    bool exact = !rejected && renderer.sharedMaterial == unsupported &&
                        sentinel.GetFloat("_VfxProbeSentinel2408") == 0.625f &&
                        state == Json.Write(VfxOpticalState2408(renderer)) &&
                        VfxEqual2408(original, VfxRead2408(camera, target, pixels));
                    Check(exact, "4440 unsupported material retains original pixels/material/MPB");
                    controls.Add(new System.Collections.Generic.Dictionary<string, object> {
                        { "unsupported_original", exact }
                    });
                    renderer.sharedMaterial = Art.SpriteMat;
                    UnityEngine.Object.Destroy(unsupported);
                    unsupported = null;
                }
            } finally {
                // Restores run in order, and each resource is destroyed inside its own finally, so
                // a failure releasing one object does not leak the ones after it.
                mode = savedMode;
                Prefs.motionEffects = savedMotion4440;
                UnityEngine.RenderTexture.active = previous;
                UnityEngine.GL.sRGBWrite = srgb;
                try {
                    if (rendererObject != null) {
                        try {
                            VfxMotion2400.Reset(rendererObject.GetComponent
                                <UnityEngine.SpriteRenderer>());
                        } finally {
                            try {
                                rendererObject.SetActive(false);
                            } finally {
                                UnityEngine.Object.Destroy(rendererObject);
                            }
                        }
                    }
                } finally {
                    try {
                        if (source != null) {
                            try {
                                VfxReleaseDariusMoteProbe4440(source);
                            } finally {
                                UnityEngine.Object.Destroy(source);
                            }
                        }
                    } finally {
                        try {
                            if (unsupported != null) {
                                UnityEngine.Object.Destroy(unsupported);
                            }
                        } finally {
                            try {
                                if (cameraObject != null) {
                                    try {
                                        // The camera's target is cleared before the camera object
                                        // and the render texture are destroyed.
                                        UnityEngine.Camera camera = cameraObject.GetComponent<UnityEngine.Camera>();
                                        if (camera != null) {
                                            camera.targetTexture = null;
                                        }
                                    } finally {
                                        UnityEngine.Object.Destroy(cameraObject);
                                    }
                                }
                            } finally {
                                try {
                                    if (target != null) {
                                        try {
                                            target.Release();
                                        } finally {
                                            UnityEngine.Object.Destroy(target);
                                        }
                                    }
                                } finally {
                                    if (pixels != null) {
                                        UnityEngine.Object.Destroy(pixels);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            result["row_count"] = rows.Count;
            result["new_originals"] = 53;
            result["isolated_originals"] = 52;
            result["eligibility_limit"] = "isolated wrapper plus same-birth five-mote "
                + "normal paladin Cast(0) committed release; tiny projected "
                + "usefulness remains unproved";
            // The follow-on probes run only after this probe's own cleanup has finished, and share
            // the same result dictionary and output directory.
            yield return VfxTileDarius4440(result, texture, directory);
            yield return VfxDariusMoteCreationControls4440(result);
        }
    }
}
