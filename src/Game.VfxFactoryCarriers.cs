/*
 * Runs coroutine diagnostics that drive real hostile VFX factories and enemy attacks, sample their
 * sprite renderers and material property blocks frame by frame, and record the results as
 * dictionaries in a report while registering pass/fail checks. The factory test spawns each
 * effect, follows its Pillar layer through a three-frame pause and a resume until retirement, and
 * restores the game mode, bot input, god mode and both random states afterwards. The enemy route
 * spawns one foe beside the hero, counts its attack wind-ups and releases, and captures a still
 * and a one-second freeze control. The freeze and still helpers are shared by both, and every
 * timing uses real time, so pausing the game does not stop the measurement clock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        IEnumerator VfxFactoryCarriers2411(string root, Dictionary<string, object> report)
        {
            var rows = new List<object>();
            // The rows list goes into the report before it is filled, so rows already added stay
            // visible even when the coroutine exits early.
            report["production_factory_carriers2411"] = rows;
            var savedMode = mode;
            var savedBot = Controls.Bot;
            var savedRandom = UnityEngine.Random.state;
            var savedGod = hero.godMode;
            // Kept outside the loop so the finally block can retire whatever layers the last
            // factory left behind.
            HostileVfxRunner ownedRunner = null;
            List<HostileVfxRunner.L> ownedLive = null;
            // A private static field read by reflection; its value is saved here and written back
            // at the end so these runs leave the visual RNG as they found it.
            var visualField = typeof(HostileVfx).GetField("visualRandomState221", BindingFlags.NonPublic | BindingFlags.Static);
            var savedVisual = visualField != null ? visualField.GetValue(null) : null;
            Check(visualField != null, "2411 visual-only factory RNG state is restorable");
            try
            {
                Controls.Bot = new BotInput();
                hero.godMode = true;
                string[] actual = { "slam", "nova", "blink_departure", "blink_arrival" };
                foreach (string factory in actual)
                {
                    // Pausing before spawning keeps the new layers from ageing before the runner's
                    // list is read.
                    mode = GameMode.Pause;
                    Check(HostileVfx.Live == 0, "2411 " + factory + " begins with no pre-existing Runner layers");
                    // This exits the whole coroutine, not just this factory, because layers left
                    // by earlier effects would be mistaken for this one's.
                    if (HostileVfx.Live != 0) yield break;
                    var center = hero.Position + Vector2.right * 180f;
                    if (factory == "slam") HostileVfx.Slam(center, 120f, Color.white, 1f, 1f);
                    else if (factory == "nova") HostileVfx.Nova(center, 120f, Color.white, 1f);
                    else HostileVfx.Blink(center, Color.white, factory == "blink_arrival");
                    var runner = HostileVfxRunner.Get();
                    // The private list is read by reflection; since it is a List, the same object
                    // the runner keeps is returned, so later Count and Contains calls see its
                    // retirements live.
                    var liveField = typeof(HostileVfxRunner).GetField("live", BindingFlags.NonPublic | BindingFlags.Instance);
                    var live = runner != null && liveField != null ? (List<HostileVfxRunner.L>)liveField.GetValue(runner) : null;
                    ownedRunner = runner;
                    ownedLive = live;
                    HostileVfxRunner.L pillar = null;
                    // If several layers use the Pillar sprite, the last one in the list is kept.
                    if (live != null) foreach (var l in live) if (l.r != null && l.r.sprite == HostileVfx.Pillar) pillar = l;
                    if (factory == "slam")
                    {
                        HostileVfxRunner.L flare = null;
                        if (live != null) foreach (var l in live) if (l.r != null && l.r.sprite == HostileVfx.Flare) flare = l;
                        // Only slam also emits a Flare; both layers must have fx unset, sit on
                        // layer 0 and carry these exact sorting orders.
                        Check(flare != null && !flare.fx && flare.r != null && flare.r.gameObject.layer == 0 && flare.r.sortingOrder == -30732 && pillar != null && !pillar.fx && pillar.r != null && pillar.r.gameObject.layer == 0 && pillar.r.sortingOrder == -30731, "2411 slam cosmetic Flare/Pillar retain exact world0 Ground268/269 routing");
                    }
                    // Blink departure and arrival share 0.32; the comparison below is exact float
                    // equality, so the factory must store this literal unchanged.
                    float expectedLife = factory == "slam" ? 0.22f : factory == "nova" ? 0.26f : 0.32f;
                    Check(pillar != null && pillar.life == expectedLife && pillar.motionSurface2401 && pillar.motionFamily2401 == VfxMotion2400.Family.Pillar, "2411 " + factory + " creates its real opt-in Pillar with the original lifetime");
                    if (pillar == null || live == null) yield break;
                    var trace = new List<object>();
                    var row = new Dictionary<string, object> { {"factory", factory}, {"diagnostic_not_ordinary_AI", true}, {"lifetime", pillar.life}, {"source_start_size", new List<object>{pillar.s0.x, pillar.s0.y}}, {"source_end_size", new List<object>{pillar.s1.x, pillar.s1.y}}, {"trace", trace}, {"phase_sampling", "Actual Runner age/life at end-of-frame; no .1/.5/.9 phase injection or guaranteed bands"} };
                    rows.Add(row);
                    bool paused = false;
                    bool progressed = false;
                    float beforeResume = -1f;
                    // Real time is used because the loop pauses the game, and a scaled clock would
                    // stall during the pause test.
                    float started = Time.realtimeSinceStartup;
                    var block = new MaterialPropertyBlock();
                    mode = GameMode.Play;
                    // The loop ends after six real seconds or once every layer in the runner's
                    // list has retired; later samples whose phase exceeds the paused phase set
                    // progressed.
                    while (Time.realtimeSinceStartup - started < 6f && live.Count > 0)
                    {
                        // Sampling after the frame has rendered reads the property block the
                        // runner actually left bound for that frame.
                        yield return new WaitForEndOfFrame();
                        // Other layers may outlive the Pillar, so frames after its retirement are
                        // skipped rather than ending the loop.
                        if (!live.Contains(pillar)) continue;
                        var s = pillar.r;
                        if (s == null || !s.enabled || !s.gameObject.activeInHierarchy) continue;
                        s.GetPropertyBlock(block);
                        float phase = block.GetFloat("_VfxPhase2400");
                        var material = s.sharedMaterial;
                        var rect = s.sprite != null ? s.sprite.rect : Rect.zero;
                        trace.Add(new Dictionary<string, object> { {"age", pillar.age}, {"phase", phase}, {"source_age_over_life", pillar.age / pillar.life}, {"family", block.GetFloat("_VfxFamily2400")}, {"strength", block.GetFloat("_VfxStrength2400")}, {"material", material != null && material.shader != null ? material.shader.name : "none"}, {"phase_texture_on", material != null ? material.GetFloat("_VfxPhaseOn2400") : 0f}, {"source_rect", new List<object>{rect.x, rect.y, rect.width, rect.height}}, {"scale", new List<object>{s.transform.localScale.x, s.transform.localScale.y}}, {"source_mask_is_Pillar", s.sprite == HostileVfx.Pillar} });
                        // The phase is compared bit for bit with age/life, so any rounding or
                        // remapping fails; for example age 0.11 with life 0.22 must give exactly
                        // the float 0.11f/0.22f, and it must lie strictly between 0 and 1.
                        Check(s.sprite == HostileVfx.Pillar && BitConverter.ToInt32(BitConverter.GetBytes(phase),0)==BitConverter.ToInt32(BitConverter.GetBytes(pillar.age/pillar.life),0) && phase > 0f && phase < 1f && block.GetFloat("_VfxFamily2400")==4f && block.GetFloat("_VfxStrength2400")>0f && material != null && material.shader != null && material.shader.name == "Inferno/MotionAdditive2400" && material.GetFloat("_VfxPhaseOn2400") == 1f, "2411 " + factory + " visible live production Pillar has real local phase and authored material bound");
                        // The pause test runs once, on the first visible sample; every later
                        // sample only checks for progress past the captured phase.
                        if (!paused)
                        {
                            paused = true;
                            beforeResume = phase;
                            var beforeSprite = s.sprite;
                            var beforeColor = s.color;
                            var beforePos = s.transform.position;
                            var beforeScale = s.transform.localScale;
                            var beforeRot = s.transform.rotation;
                            float beforeAge = pillar.age;
                            int liveBefore = live.Count;
                            // Everything about the Pillar is captured first, then three frames
                            // pass in Pause, and all of it must match exactly, including age, list
                            // size and the four property-block values.
                            mode = GameMode.Pause;
                            yield return Frames(3);
                            var block2 = new MaterialPropertyBlock();
                            if (s != null) s.GetPropertyBlock(block2);
                            bool stable = s != null && live.Contains(pillar) && s.enabled && s.gameObject.activeInHierarchy && live.Count == liveBefore && pillar.age == beforeAge && s.sharedMaterial == material && s.sprite == beforeSprite && s.color == beforeColor && s.transform.position == beforePos && s.transform.localScale == beforeScale && s.transform.rotation == beforeRot && block2.GetFloat("_VfxPhase2400") == phase && block2.GetFloat("_VfxFamily2400") == block.GetFloat("_VfxFamily2400") && block2.GetFloat("_VfxStrength2400") == block.GetFloat("_VfxStrength2400") && block2.GetVector("_VfxSpriteRect2400") == block.GetVector("_VfxSpriteRect2400");
                            row["nonzero_live_optical_pause_3frames"] = stable;
                            Check(stable, "2411 " + factory + " nonzero actual live Pillar identity/material/MPB/transform/color freeze for three paused frames");
                            string file = "vfx1496_factory2411_" + factory + ".jpg";
                            row["still"] = file;
                            row["still_actual_phase"] = phase;
                            // The still is taken while the game is still paused, so the image
                            // shows the same frozen phase recorded in still_actual_phase.
                            yield return VfxStill1496(Path.Combine(root, file));
                            // Resuming play lets later samples prove the phase advances again
                            // after the pause.
                            mode = GameMode.Play;
                        }
                        else if (phase > beforeResume) progressed = true;
                    }
                    // Pausing before the next factory keeps stray updates from running between
                    // iterations.
                    mode = GameMode.Pause;
                    row["observed_samples"] = trace.Count;
                    row["resumed_phase_progressed"] = progressed;
                    row["pillar_retired"] = !live.Contains(pillar);
                    row["all_owned_layers_retired"] = live.Count == 0;
                    // Requiring at least one sample, a pause and progress keeps the check from
                    // passing when the Pillar was never seen.
                    Check(paused && trace.Count > 0 && progressed && !live.Contains(pillar), "2411 " + factory + " has non-vacuous production optical pause, resumed progress and original retirement");
                    Check(live.Count == 0, "2411 " + factory + " all production-factory layers retire through the real Runner");
                    // Leftover layers end the run here; the finally block then retires them
                    // through the runner.
                    if (live.Count > 0) yield break;
                    pillar = null;
                }
            }
            finally
            {
                // The nested try ensures the saved state is restored even if retiring a layer
                // throws.
                try
                {
                    if (ownedRunner != null && ownedLive != null && ownedLive.Count > 0)
                    {
                        var retire = typeof(HostileVfxRunner).GetMethod("Retire", BindingFlags.NonPublic | BindingFlags.Instance);
                        // A copy is iterated because items are removed from the runner's list
                        // inside the loop.
                        foreach (var item in new List<HostileVfxRunner.L>(ownedLive))
                        {
                            retire.Invoke(ownedRunner, new object[] { item });
                            ownedLive.Remove(item);
                        }
                    }
                }
                finally
                {
                    mode = savedMode;
                    Controls.Bot = savedBot;
                    hero.godMode = savedGod;
                    UnityEngine.Random.state = savedRandom;
                    if (visualField != null) visualField.SetValue(null, savedVisual);
                }
            }
        }
        /// <summary>
        /// Spawns one enemy of the given kind beside the hero at the given lane, plays up to seven
        /// real seconds while counting attack starts and releases and sampling VFX layers, then
        /// kills every actor, samples one more second, drains remaining layers and writes a summary
        /// row; routes, enemySeen and persisting collect results across calls, and a null
        /// freezeControl skips the freeze control.
        /// </summary>
        IEnumerator VfxEnemyRoute1496(string kind,bool asBoss,Vector2 lane,string root,List<object>routes,List<VfxSeen1496>enemySeen,Dictionary<string,object>freezeControl,List<object>persisting)
        {
            string route="enemy/"+kind+(asBoss?"_boss":"");
            var row=new Dictionary<string,object>{{"route",route},{"actor",kind},{"boss",asBoss}};
            routes.Add(row);
            Foe foe=null;
            // These kinds are spawned inside their own reach and must show a real production
            // release; every other kind keeps the 240-unit offset and passes setup by default.
            bool close2411 = kind == "corporate_enforcer" || kind == "masked_usher" || kind == "patchwork_fighter" || kind == "purge_hound" || kind == "arcade_brawler" || kind == "bleed_enforcer" || kind == "bleed_gamer" || kind == "fanatic_bear" || kind == "forge_crawler" || kind == "patchforge_sentry" || kind == "wolf";
            bool setup2411 = !close2411;
            // For close kinds the foe is placed at 65% of its profile reach, e.g. reach 100 puts
            // it 65 units right of the lane; setup is valid only if the bodies do not overlap, the
            // distance is inside reach, both bodies are clear, sight is open and the foe can reach
            // the hero.
            CoreGuarded(()=>{CoreClearActors();hero.Position=lane;hero.godMode=true;hero.hp=hero.maxHp;hero.invincible=0;hero.facing=Vector2.right;float offset=close2411?GameData.Profile(kind).reach*0.65f:240;var position=lane+Vector2.right*offset;foe=SpawnEnemy(kind,position,asBoss);if(GameData.IsMiniBoss(kind))foe.LockArena();if(close2411){float actual=Vector2.Distance(hero.Position,foe.Position);setup2411=actual>hero.radius+foe.radius && actual<foe.profile.reach && world.BodyClear(hero.Position,hero.radius) && world.BodyClear(foe.Position,foe.radius) && world.ClearSight(foe.Position,hero.Position) && world.Reachable(hero.Position,foe.Position);row["fixture_setup2411"]=new Dictionary<string,object>{{"original_offset",240},{"requested_offset",offset},{"actual_separation",actual},{"profile_reach",foe.profile.reach},{"profile_role",foe.profile.role},{"hero",new List<object>{hero.Position.x,hero.Position.y}},{"foe",new List<object>{foe.Position.x,foe.Position.y}},{"valid_open_in_reach",setup2411},{"AI_timers_stats_unchanged",true}};Check(setup2411,"2411 "+route+" real body-clear reachable sightline starts strictly inside original reach");}},"1496 "+route+" spawn");
            // A failed spawn or an invalid close setup ends the route before any play time runs.
            if(foe==null || !setup2411)yield break;
            // Two frames of play with inputGuard cleared let the foe begin acting before the
            // baseline of enabled renderers is taken.
            mode=GameMode.Play;inputGuard=0;yield return Frames(2);
            var baseline=VfxEnabled1496();var seen=new Dictionary<string,VfxSeen1496>();float start=Time.realtimeSinceStartup;float maxDt=0;float secondAttack=-1;int attacks=0;bool attacking=false;bool still=false;int releases2411=0;bool runnerRelease2411=false;var previousState2411=foe.state;bool previousCharge2411=foe.Charging;
            while(Time.realtimeSinceStartup-start<7f && foe!=null && !foe.dead)
            {
                // maxDt keeps the longest unscaled frame seen, which goes into the route row as a
                // hitch measure.
                yield return null;float t=Time.realtimeSinceStartup-start;maxDt=Mathf.Max(maxDt,Time.unscaledDeltaTime);
                // An attack is counted on the rising edge of attack-or-charge, so a long attack
                // spanning many frames counts once; the second start time is kept for the early
                // stop below.
                bool observing=foe.state==FoeState.Attack||foe.Charging;if(observing&&!attacking){attacks++;if(attacks==2)secondAttack=t;}attacking=observing;
                // A release is an Attack-to-Recover change or the start of a charge.
                if((previousState2411==FoeState.Attack && foe.state==FoeState.Recover) || (!previousCharge2411 && foe.Charging)) releases2411++;
                previousState2411=foe.state;previousCharge2411=foe.Charging;
                var d=hero.Position-foe.Position;
                // The angle passed is from foe to hero in degrees.
                VfxSample1496(seen,baseline,route,t,Mathf.Atan2(d.y,d.x)*Mathf.Rad2Deg);
                // Once any release has happened, a visible layer owned by the runner anywhere in
                // the seen set marks the runner release as observed.
                if(close2411 && releases2411>0)
                    foreach(var ev in seen.Values)
                        if(ev.owner=="HostileVfxRunner" && ev.r!=null && ev.r.enabled && ev.r.gameObject.activeInHierarchy) runnerRelease2411=true;
                // The still is taken only once, at the first frame where an attack has started and
                // hostile VFX are live.
                if(!still&&attacks>0&&HostileVfx.Live>0){still=true;yield return VfxStill1496(Path.Combine(root,VfxFile1496(route)+".jpg"));}
                // The freeze control runs at most once per control dictionary, because
                // VfxFreeze1496 writes the play_only_clock key it checks.
                if(freezeControl!=null&&attacks>0&&HostileVfx.Live>0&&!freezeControl.ContainsKey("play_only_clock"))yield return VfxFreeze1496(freezeControl);
                // Sampling stops 1.5 real seconds after the second attack began.
                if(secondAttack>=0&&t-secondAttack>1.5f)break;
            }
            // After KillAll the route keeps sampling one more second so death and retirement
            // effects are also recorded.
            row["attacks_started"]=attacks;KillAll();float deathStart=Time.realtimeSinceStartup;while(Time.realtimeSinceStartup-deathStart<1f){yield return null;VfxSample1496(seen,baseline,route,Time.realtimeSinceStartup-start,0);}
            if(attacks==0)row["coverage_gap"]="no attack started within 7 s (support/positioning role or arena behaviour)";
            Check(attacks==0||seen.Count>0,"1496 "+route+" attack shows at least one VFX layer");
            if(close2411)
            {
                row["production_releases2411"]=releases2411;row["production_runner_seen2411"]=runnerRelease2411;
                // Close kinds get no waiver for zero attacks, unlike the general check above.
                Check(attacks>0 && releases2411>0 && runnerRelease2411 && still,"2411 "+route+" real AI wind-up, production release and visible Runner/still are required (no zero-attack waiver)");
            }
            yield return VfxDrain1496(seen,baseline,route,start,Time.realtimeSinceStartup-start,row,persisting);
            VfxRouteRow1496(row,seen,maxDt);enemySeen.AddRange(seen.Values);mode=GameMode.Pause;
        }
        /// <summary>
        /// Snapshots enabled hostile VFX renderers and active projectiles, pauses for one second,
        /// then counts anything that vanished or changed and restores Play; results go under
        /// optical_pause2408 and play_only_clock in control.
        /// </summary>
        IEnumerator VfxFreeze1496(Dictionary<string,object>control)
        {
            var layers=new List<(SpriteRenderer r,Vector3 p,Color c,Vector3 s,Sprite t)>();
            var root=world!=null?world.transform.Find("HostileVfx"):null;
            // Only enabled renderers under the world's HostileVfx child are captured; inactive
            // objects are excluded by the false argument.
            if(root!=null)foreach(var r in root.GetComponentsInChildren<SpriteRenderer>(false))if(r.enabled)layers.Add((r,r.transform.position,r.color,r.transform.localScale,r.sprite));
            var shots=new List<(Projectile p,Vector3 pos)>();foreach(var p in projectiles)if(p!=null&&p.active&&p.gameObject.activeInHierarchy)shots.Add((p,p.transform.position));
            var optical=new List<(SpriteRenderer r,Material m,float phase,float family,float strength)>();
            // Only layers with a positive motion strength count as optical layers, so a run with
            // none produces a zero-layer observation rather than a failure.
            foreach(var l in layers){var block=new MaterialPropertyBlock();l.r.GetPropertyBlock(block);if(block.GetFloat("_VfxStrength2400")>0f)optical.Add((l.r,l.r.sharedMaterial,block.GetFloat("_VfxPhase2400"),block.GetFloat("_VfxFamily2400"),block.GetFloat("_VfxStrength2400")));}
            int live=HostileVfx.Live;
            mode=GameMode.Pause;
            yield return Seconds(1f);
            // A layer that disappeared is counted as vanished and is not also tested for change.
            int layersVanished=0,layersChanged=0;foreach(var e in layers){if(e.r==null||!e.r.enabled||!e.r.gameObject.activeInHierarchy){layersVanished++;continue;}if(e.r.transform.position!=e.p||e.r.color!=e.c||e.r.transform.localScale!=e.s||e.r.sprite!=e.t)layersChanged++;}
            int shotsVanished=0,shotsMoved=0;foreach(var e in shots){if(e.p==null||!e.p.active||!e.p.gameObject.activeInHierarchy){shotsVanished++;continue;}if(e.p.transform.position!=e.pos)shotsMoved++;}
            int opticalChanged=0;foreach(var e in optical) {
                // A disappeared optical layer counts as changed, since its phase can no longer be
                // confirmed frozen.
                if(e.r==null||!e.r.enabled||!e.r.gameObject.activeInHierarchy){opticalChanged++;continue;}
                var block=new MaterialPropertyBlock();e.r.GetPropertyBlock(block);
                if(e.r.sharedMaterial!=e.m||block.GetFloat("_VfxPhase2400")!=e.phase||block.GetFloat("_VfxFamily2400")!=e.family||block.GetFloat("_VfxStrength2400")!=e.strength)opticalChanged++;
            }
            control["optical_pause2408"]=new Dictionary<string,object>{{"observed_motion_layers",optical.Count},{"changed",opticalChanged},{"limit","zero motion layers is no production-phase observation; existing identity/clock checks remain independent"}};
            Check(opticalChanged==0,"2408 retained production optical material/local phases unchanged outside Play");
            int afterLive=HostileVfx.Live;
            mode=GameMode.Play;
            // Frozen also requires at least one captured layer, so an empty capture never passes.
            bool frozen=layers.Count>0&&afterLive==live&&layersVanished==0&&layersChanged==0&&shotsVanished==0&&shotsMoved==0;
            control["play_only_clock"]=new Dictionary<string,object>{{"layers",layers.Count},{"shots",shots.Count},{"live_before",live},{"live_after",afterLive},{"layers_vanished",layersVanished},{"layers_changed",layersChanged},{"shots_vanished",shotsVanished},{"shots_moved",shotsMoved},{"frozen",frozen}};
            Check(frozen,"1496 control: retained live hostile layers and shots stay live and unchanged outside play ("+layers.Count+" layers, "+shots.Count+" shots; vanished "+layersVanished+"/"+shotsVanished+", changed "+layersChanged+"/"+shotsMoved+")");
        }
        IEnumerator VfxStill1496(string path)
        {
            // The frame end wait lets the screenshot include the fully rendered frame; the texture
            // is destroyed even if encoding or writing fails, and quality 85 is the JPEG setting.
            yield return new WaitForEndOfFrame();var tex=RenderScreenshot(true);try{File.WriteAllBytes(path,tex.EncodeToJPG(85));}finally{Destroy(tex);}
        }
        /// <summary>
        /// Slashes become underscores, e.g. "enemy/wolf_boss" gives "vfx1496_enemy_wolf_boss".
        /// </summary>
        static string VfxFile1496(string route)=>"vfx1496_"+route.Replace('/','_');
        /// <summary>
        /// World children count as VFX roots only if they carry some MonoBehaviour and no Pickup;
        /// either fixed root is skipped when null.
        /// </summary>
        List<Transform>VfxRoots1496(){var roots=new List<Transform>();if(combatRoot!=null)roots.Add(combatRoot);if(actorsRoot!=null)roots.Add(actorsRoot);if(world!=null)foreach(Transform child in world.transform)if(child.GetComponent<MonoBehaviour>()!=null&&child.GetComponent<Pickup>()==null)roots.Add(child);return roots;}
        /// <summary>
        /// The baseline holds renderer entity ids as strings, covering only enabled renderers on
        /// active objects under those roots.
        /// </summary>
        HashSet<string>VfxEnabled1496(){var enabled=new HashSet<string>();foreach(var root in VfxRoots1496())foreach(var sr in root.GetComponentsInChildren<SpriteRenderer>(false))if(sr.enabled)enabled.Add(sr.GetEntityId().ToString());return enabled;}
    }
}
