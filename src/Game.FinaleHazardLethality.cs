/*
 * Test fixtures for the finale's one-shot hazards and for the forward clear carry.
 * Finale022Measure1496 probes a hazard's lethal geometry and compares it with how far its warning
 * art visibly reaches. Finale022Lethal1496 then casts real hazards on a mortal hero: one in the
 * lit sector that must leave hp unchanged, and one in the danger region that must kill from full
 * life. Finale022Retry1496 needs that death and presses TRY AGAIN on the death screen.
 * ForwardCarryMechanism027 stages a carry checkpoint in a throwaway save file, reloads it, clears
 * once and compares the XP with ForwardCarryExpectedProgress029, restoring prefs and random state
 * afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Path = System.IO.Path;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Fills row with measurements for one hazard and raises Check failures. Each shape picks
        /// its own lethal boundary and warning art, and all shapes share the final comparison.
        /// </summary>
        void Finale022Measure1496(FinaleHazard h, Dictionary<string, object> row)
        {
            // c is the hazard centre and b its lethal radius. ex is the aim the lit sector and
            // probe angles are measured from. d holds the one-shot art layers and e the glow.
            Vector2 c = h.transform.position; float b = Field1496<float>(h, typeof(FinaleHazard), "radius"); Vector2 ex = Field1496<Vector2>(h, typeof(FinaleHazard), "aim");
            var d = Field1496<List<SpriteRenderer>>(h, typeof(FinaleHazard), "oneShotArt022"); SpriteRenderer e = Field1496<SpriteRenderer>(h, typeof(FinaleHazard), "glow");
            row["radius"] = b; row["art_layers"] = d.Count; int probes = 0, sightless = 0;
            // Returns false only when the caster has no clear sight of the point, and counts it as
            // sightless. A failed safety Check still returns true, so callers chaining probes with
            // && stop only on blocked sight.
            bool Probe(Vector2 dx, bool lethal, string what) { if (!world.ClearSight(c, dx)) { sightless++; return false; } probes++;
                Check(h.IsSafe022(dx) == !lethal, "1496 " + h.shape + " " + what + " is " + (lethal ? "lethal" : "safe")); return true; }
            // Defaults: edge stays -1 until measured, the compared boundary is the lethal radius,
            // and the art's full-charge alpha is 1. Shapes other than the three handled leave art
            // null, so the comparison below fails.
            float edge = -1f, bound = b, alpha = 1f; SpriteRenderer art = null;
            if (h.shape == "purge")
            {
                float ds = Field1496<float>(h, typeof(FinaleHazard), "safeHalfDeg022"); row["safe_half_deg"] = ds;
                Check(d.Count == 6, "1496 purge draws four danger wedges, the lit sector and its rim");
                // Each layer's world half-width may fall short of b by under half a unit. With b =
                // 300 a half-width of 299.6 passes and 299.4 fails.
                for (int i = 0; i < d.Count && i < 6; i++) Check(Finale022Half1496(d[i]) >= b - 0.5f,
                    "1496 purge layer " + i.ToString() + " is fitted to at least the lethal radius (1412)");
                bool straddle = false;
                // Sweeps turns from 8 degrees past the lit sector's half-angle round to 8 degrees
                // before it on the other side, in 4 degree steps. It stops at the first turn where
                // both probes 2 units inside and outside the radius get sight.
                for (float a = ds + 8f; a <= 360f - ds - 8f && !straddle; a += 4f)
                {
                    // The multipliers convert between radians and degrees, so the turn a is added
                    // to the aim heading in degrees.
                    Vector2 ray = V.FromAngle((V.Angle(ex) * 57.29578f + a) * 0.017453292f);
                    Vector2 inner = c + ray * (b - 2f), outer = c + ray * (b + 2f);
                    // edge_probe_turn_deg is overwritten at every candidate that passes this
                    // filter, so it records the last turn tried.
                    if (world.Walkable(inner) && world.Walkable(outer) && world.ClearSight(c, outer))
                    { straddle = Probe(inner, true, "danger region just inside the lethal radius") && Probe(outer, false, "danger region just outside the lethal radius"); row["edge_probe_turn_deg"] = a; }
                }
                Check(straddle, "1496 purge: an in-sight floor probe across the lethal edge exists");
                // Tries 350 units first and falls back to 250 when any of the three probes lacks
                // sight.
                foreach (float dist in new[] { 350f, 250f })
                {
                    // p1 sits 4 degrees inside the lit sector's half-angle and p2 4 degrees
                    // outside it, both measured from the aim.
                    Vector2 centre = c + ex * dist, p1 = c + V.FromAngle((V.Angle(ex) * 57.29578f + ds - 4f) * 0.017453292f) * dist, p2 = c + V.FromAngle((V.Angle(ex) * 57.29578f + ds + 4f) * 0.017453292f) * dist;
                    if (Probe(centre, false, "lit sector centre") && Probe(p1, false, "lit sector edge (-4 deg)") && Probe(p2, true, "just outside the lit sector (+4 deg)")) break;
                }
                // The first layer is compared at a full-charge alpha of 0.48.
                art = d.Count > 0 ? d[0] : null; alpha = 0.48f;
            }
            else if (h.shape == "lock")
            {
                Check(d.Count == 6 && Finale022Half1496(d[0]) >= b - 0.5f, "1496 lock reticle ring is fitted to at least the lethal radius once locked");
                // Probes the four axis directions 2 units either side of the radius. Each inside
                // point must be lethal and each outside point safe.
                foreach (var at in new Vector2[] { Vector2.right, Vector2.left, Vector2.up, Vector2.down }) { Probe(c + at * (b - 2f), true, "just inside the lock"); Probe(c + at * (b + 2f), false, "just outside the lock"); }
                // Asks for an escape point starting one unit right of the centre. It must exist
                // and itself test as safe.
                var do_ = h.SafePoint022(c + Vector2.right); Check(do_.HasValue && h.IsSafe022(do_.Value), "1496 lock: the advertised escape point is safe");
                art = d.Count > 0 ? d[0] : null; alpha = 1f;
            }
            else if (h.shape == "deletion")
            {
                var cov = Field1496<List<Vector2>>(h, typeof(FinaleHazard), "cover022"); var hav = Field1496<List<Vector2>>(h, typeof(FinaleHazard), "havens022");
                row["cover_points"] = cov == null ? 0 : cov.Count; row["havens"] = hav == null ? 0 : hav.Count;
                // In the realm the deletion must have at least one cover point and a null haven
                // list.
                Check(cov != null && cov.Count > 0 && hav == null, "1496 deletion in the realm uses monolith cover, not havens");
                Check(Finale022Half1496(e) >= b - 0.5f, "1496 deletion danger bed is fitted to at least the lethal radius (1412)");
                // Every cover point must be safe and also hidden from the caster's line of sight.
                if (cov != null) foreach (Vector2 pt in cov) Check(h.IsSafe022(pt) && !world.ClearSight(c, pt), "1496 deletion: each cover point is out of the caster's sight");
                // Probes the hero's spot first. If the caster cannot see it, falls back to the
                // walkable floor nearest an offset of (160, -40) from the caster.
                if (!Probe(hero.Position, true, "the open floor where the hero stands")) Probe(world.NearestWalkable(c + new Vector2(160f, -40f), hero.radius), true, "open floor beside the caster");
                float far = 0f; int rimCells = 0, rimInSight = 0;
                // far becomes the greatest distance to any rim cell in sight, capped at the lethal
                // radius b.
                foreach (Vector2Int rim in world.RealmRimCells022) { Vector2 rp = Iso.World(rim); rimCells++; if (world.ClearSight(c, rp)) { rimInSight++; far = Mathf.Max(far, Mathf.Min(b, Vector2.Distance(c, rp))); } }
                row["farthest_visible_floor"] = far; row["rim_cells"] = rimCells; row["rim_cells_in_sight"] = rimInSight;
                Check(rimCells > 0 && rimInSight > 0 && far > 0f, "1496 deletion: the realm rim is sampled with a positive in-sight reach (" + rimInSight + "/" + rimCells + " cells, reach " + far + ")");
                // For deletion the compared boundary is the farthest visible floor rather than the
                // radius, and the glow is read at alpha 0.36.
                bound = far; art = e; alpha = 0.36f;
            }
            row["probes"] = probes; row["sightless_probes"] = sightless;
            // The comparison needs art, a positive boundary and at least one in-sight probe.
            // Otherwise it is recorded invalid and fails outright.
            bool comparable = art != null && bound > 0f && probes > 0; row["edge_comparison_valid"] = comparable;
            Check(probes > 0, "1496 " + h.shape + " has at least one valid in-sight geometry probe");
            if (!comparable)
                Check(false, "1496 " + h.shape + " warning-edge comparison has no positive sampled boundary, probe or art; it is a failure, not a pass");
            else
            {
                edge = Finale022VisibleEdge1496(art, alpha, out float u);
                row["visible_edge_world"] = edge; row["visible_edge_texture_u"] = u; row["full_charge_alpha"] = alpha;
                row["lethal_boundary"] = bound; row["hero_radius"] = hero.radius;
                // The visible edge may fall short of the boundary by up to the hero's radius. With
                // boundary 300 and radius 20, any edge of 280 or more passes.
                Check(edge >= bound - hero.radius, "1496 " + h.shape + " visible warning reaches the lethal boundary: visible=" + edge + " boundary=" + bound + " hero_radius=" + hero.radius);
            }
        }
        /// <summary>
        /// World half-width is sprite pixel width times the absolute world x-scale, halved. A
        /// 512-pixel sprite at scale 0.5 gives 128. Returns -1 with no renderer or sprite.
        /// </summary>
        static float Finale022Half1496(SpriteRenderer r) { return r == null || r.sprite == null ? -1f : r.sprite.rect.width * Mathf.Abs(r.transform.lossyScale.x) * .5f; }
        /// <summary>
        /// Scans the sprite's middle pixel row from its centre to its right edge. It returns how
        /// far out the last visibly warm pixel lies, in world units.
        /// </summary>
        float Finale022VisibleEdge1496(SpriteRenderer r, float maxAlpha, out float textureU)
        {
            textureU = 0f;
            if (r == null || r.sprite == null) return -1f;
            Texture2D tex = r.sprite.texture; Rect rect = r.sprite.rect; Color32[] px = EnemyAtlasPixels015(tex);
            // y is the middle row, and x0..x1 runs from the centre column to the rect's right edge
            // (exclusive).
            int y = Mathf.FloorToInt(rect.y + rect.height * .5f), x0 = Mathf.FloorToInt(rect.x + rect.width * .5f), x1 = Mathf.FloorToInt(rect.x + rect.width);
            // Keeps the last column whose alpha byte, scaled by maxAlpha, reaches 8. At 0.36 an
            // alpha of 23 passes (8.28) and 20 fails (7.2). Gaps do not stop the scan.
            int bestX = -1; for (int x = x0; x < x1; x++) if (px[y * tex.width + x].a * maxAlpha >= 8) bestX = x;
            // A row with no qualifying pixel gives 0, not -1, so the later edge check fails
            // instead of erroring.
            if (bestX < 0) return 0f;
            // Fraction of the half-width, counting the found pixel fully. With rect.x 0 and width
            // 256, bestX 191 gives (192 - 128) / 128 = 0.5.
            textureU = (bestX + 1 - (rect.x + rect.width * .5f)) / (rect.width * .5f);
            return textureU * Finale022Half1496(r);
        }
        /// <summary>
        /// Steps the hazard in BotStep increments. The mode is forced to Play for each Tick and put
        /// back to Pause only if still Play, so a mode the tick set, such as Dead, is kept. It
        /// stops early when Tick returns false or the hero dies.
        /// </summary>
        void Finale022Tick1496(FinaleHazard h, float seconds)
        { for (float t = 0f; t < seconds && h != null; t += BotStep) { mode = GameMode.Play; bool alive = h.Tick(BotStep); if (mode == GameMode.Play) mode = GameMode.Pause; if (!alive || hero.dead) break; } }
        IEnumerator Finale022Lethal1496(Dictionary<string, object> report)
        {
            var lethal = new Dictionary<string, object>(); report["lethal"] = lethal;
            // Makes the hero mortal at full life so any damage shows and a kill must come from one
            // hit.
            hero.godMode = false; hero.invincible = 0f; hero.hp = hero.maxHp;
            // h stays null unless the guarded cast assigns it, and the check below then ends the
            // routine.
            FinaleHazard h = null; float warning = 0f; CoreGuarded(() => h = Finale022Cast1496(2, out warning), "1496 lit-sector control cast");
            if (h == null) yield break;
            Vector2 c = h.transform.position, aim = Field1496<Vector2>(h, typeof(FinaleHazard), "aim"); float lifetime = Field1496<float>(h, typeof(FinaleHazard), "lifetime");
            // Searches along the aim at 380, 300, then 220 units for walkable floor that is in
            // sight, safe and clear for the hero's body.
            Vector2? safe = null; foreach (float dist in new[] { 380f, 300f, 220f }) { Vector2 p = world.NearestWalkable(c + aim * dist, hero.radius); if (world.ClearSight(c, p) && h.IsSafe022(p) && world.BodyClear(p, hero.radius)) { safe = p; break; } }
            Check(safe.HasValue, "1496 the lit sector has open floor in the caster's sight"); if (!safe.HasValue) yield break;
            hero.Position = safe.Value;
            // Runs through the warning plus the hazard lifetime with 0.2 s to spare, so the whole
            // purge resolves.
            float hp = hero.hp; CoreGuarded(() => Finale022Tick1496(h, warning + lifetime + .2f), "1496 lit-sector control tick");
            lethal["lit_sector_hp_before"] = hp; lethal["lit_sector_hp_after"] = hero.hp;
            // hp must be exactly unchanged. Pause shows the tick loop restored the mode, so
            // nothing switched it to Dead.
            Check(!hero.dead && hero.hp == hp && mode == GameMode.Pause, "1496 standing in the lit sector survives the real purge untouched");
            // Clears the first hazard's threats and waits a frame before the second cast.
            ClearHostileThreats(boss); yield return Frames(1);
            hero.hp = hero.maxHp; hero.invincible = 0f; h = null; CoreGuarded(() => h = Finale022Cast1496(2, out warning), "1496 lethal purge cast"); if (h == null) yield break;
            c = h.transform.position; aim = Field1496<Vector2>(h, typeof(FinaleHazard), "aim"); float half = Field1496<float>(h, typeof(FinaleHazard), "safeHalfDeg022");
            Vector2? lethalPoint = null;
            // Sweeps at 420 units from 25 degrees past the lit sector's half-angle round the back
            // in 10 degree steps. It stops at the first visible, unsafe, body-clear floor.
            for (float a = half + 25f; a <= 360f - half - 25f && !lethalPoint.HasValue; a += 10f) { Vector2 p = world.NearestWalkable(c + V.FromAngle((V.Angle(aim) * 57.29578f + a) * 0.017453292f) * 420f, hero.radius); if (world.ClearSight(c, p) && !h.IsSafe022(p) && world.BodyClear(p, hero.radius)) lethalPoint = p; }
            Check(lethalPoint.HasValue, "1496 the purge danger region has open floor in the caster's sight"); if (!lethalPoint.HasValue) yield break;
            hero.Position = lethalPoint.Value; lethal["lethal_hp_before"] = hero.hp; lethal["lethal_max_hp"] = hero.maxHp;
            CoreGuarded(() => Finale022Tick1496(h, warning + lifetime + .2f), "1496 lethal purge tick");
            lethal["lethal_dead"] = hero.dead; lethal["mode_after"] = mode.ToString();
            // Dead mode survives the tick loop because it is no longer Play when the loop checks.
            Check(hero.dead && mode == GameMode.Dead, "1496 one-shot: a single purge hit kills the hero from full life");
        }
        // TRY AGAIN goes through the production death-screen callback; no
        // one-shot hazard may survive it.
        IEnumerator Finale022Retry1496(int bossBeat, Dictionary<string, object> report)
        {
            // Only runs after the lethal test has left the hero dead.
            if (mode != GameMode.Dead) yield break;
            yield return Seconds(2f); Button retry = null;
            // Finds the button by its label text. If several match, the last one found wins.
            foreach (var b in menuCanvas.GetComponentsInChildren<Button>()) { var t = b.GetComponentInChildren<Text>(); if (t != null && t.text == "TRY AGAIN") retry = b; }
            Check(retry != null, "1496 the death screen offers TRY AGAIN"); if (retry == null) yield break;
            // Keeps the old world so the check below can show TRY AGAIN built a new one.
            yield return Shot("finale022_1496_death_screen", true); World oldWorld = world; retry.onClick.Invoke(); yield return Frames(3);
            Check(world != null && world != oldWorld, "1496 TRY AGAIN rebuilds the chapter world");
            Check(world.HasRealm022 && !Finale022Fixture1496.RealmActive22Safe1496(world) && UnityEngine.Object.FindAnyObjectByType<FennoriaRealm022>() == null,
                "1496 TRY AGAIN returns to the boardroom with the realm closed and reserved again");
            Check(UnityEngine.Object.FindObjectsByType<FinaleHazard>(FindObjectsSortMode.None).Length == 0, "1496 no one-shot hazard survives TRY AGAIN");
            Check(mode == GameMode.Play && hero != null && !hero.dead && hero.hp == hero.maxHp && encounter == bossBeat,
                "1496 TRY AGAIN revives the hero with full life at the finale checkpoint");
            report["retry"] = new Dictionary<string, object> { ["death_notice"] = DeathExperienceNotice, ["encounter"] = encounter };
            yield return Finale022Begin1496(bossBeat, "restarted");
            // A fight restarted before fusion must resume at finale tier 0.
            Check(boss != null && boss.IsFinale && boss.finaleTier == 0, "1496 pre-fusion restart: the fight resumes at Chaos, not inside the realm");
            yield return Shot("finale022_1496_after_try_again", true);
        }
        bool OriginalForwardCarryActive024 {
            // Every one of these conditions must hold for carry to be read or consumed.
            get { return !ReplayRemixActive && !EndgamePreview.Active && hero != null && hero.kind == chosen && Prefs.chosenClass == chosen
                    && J.I(chapter, "original_schema", 0) == 2 && !CampaignProgression.IsInferno(chosen) && !CampaignProgression.HasFarmingRun(chosen); }
        }
        int OriginalForwardClearCarry024(Dictionary<string, object> beat)
        {
            // Yields 0 whenever carry is inactive, so callers can add it unconditionally.
            return OriginalForwardCarryActive024 ? CampaignForwardCarry024.Read024(Prefs.narrative, chosen, stage, chapterSeed, J.I(beat, "authored_index", -1), encounter) : 0;
        }
        void ConsumeOriginalForwardClearCarry024(Dictionary<string, object> beat, int paid)
        {
            if (!OriginalForwardCarryActive024) return;
            // Read024 is keyed by encounter but this passes encounter - 1. The two address the
            // same slot only if encounter advanced by one in between.
            CampaignForwardCarry024.Consume024(Prefs.narrative, chosen, stage, chapterSeed, J.I(beat, "authored_index", -1), encounter - 1, paid);
        }
        void ForwardCarryResumeCheckpoint027()
        {
            // Reloads prefs and continues through the ordinary menu path. Throws unless that
            // reaches a stage card with a pending continue, then plays through it into a paused
            // stage.
            Prefs.Load(); mode = GameMode.Menu; ContinueHeroCampaign(Prefs.chosenClass);
            if (mode != GameMode.StageCard || menus.PendingContinue == null) throw new InvalidOperationException("024 fixture resume did not reach its ordinary stage card");
            menus.PendingContinue.Invoke(); mode = GameMode.Pause; menus.Clear();
        }
        /// <summary>
        /// Computes the expected level and XP from cumulative totals. Example with assumed needs of
        /// 100, 150 and 200 for levels 1-3: level 2, xp 50 and 220 earned gives total 370, which
        /// passes 100 and 250 but not 450, so level 3 with 120 XP.
        /// </summary>
        static void ForwardCarryExpectedProgress029(int startingLevel, int startingXp, int earned, out int expectedLevel, out int expectedXp)
        {
            // Rejects levels outside 1..30 and negative XP or earnings.
            if (startingLevel < 1 || startingLevel > 30 || startingXp < 0 || earned < 0)
                throw new InvalidOperationException("Invalid carry fixture XP oracle input");
            long total = startingXp; for (int l = 1; l < startingLevel; l++) total += GameData.XpNeeded(l);
            // A hero already at level 30 earns nothing.
            if (startingLevel < 30) total += earned;
            long start = 0; expectedLevel = 1; expectedXp = 0;
            for (int l = 1; l < 30; l++) {
                long next = start + GameData.XpNeeded(l);
                // checked throws if the XP within a level does not fit an int.
                if (total < next) { expectedLevel = l; expectedXp = checked((int)(total - start)); return; }
                start = next;
            }
            // Totals past level 29's threshold cap at level 30 with 0 XP.
            expectedLevel = 30; expectedXp = 0;
        }
        IEnumerator ForwardCarryMechanism027()
        {
            yield return Frames(5);
            automated = true;
            // Refuses to run against the default save file.
            if (Path.GetFileName(Prefs.FilePath) == "seltavik_save.json") { Check(false, "024 requires isolated early test dispatch"); yield break; }
            // Captures prefs and random state, which the finally block restores even when a step
            // throws.
            var saved024 = NgCapturePrefs001(); var random024 = UnityEngine.Random.state;
            try
            {
                // Each run writes to a fresh uniquely named file under the output directory.
                Prefs.UseFile(Path.Combine(OutDir(), "carry024_" + Guid.NewGuid().ToString("N") + ".json"));
                Prefs.campaignProgression = new Dictionary<string, object>(); Prefs.loadouts = new Dictionary<string, object>(); Prefs.endgame = new Dictionary<string, object>();
                Prefs.gateway = new Dictionary<string, object>(); Prefs.seeds = new Dictionary<string, object>(); Prefs.narrative = new Dictionary<string, object>();
                Prefs.claimed = new HashSet<string>(); bool ginf = false; Prefs.infernoUnlocked = ginf; Prefs.fullCampaignCompleted = ginf; Prefs.campaignComplete = ginf; Prefs.hasRun = ginf; Prefs.loadedVersion = 4;
                Prefs.difficulty = 1;
                // Repeats the full stage, reload, clear and reload sequence for difficulties 1 and
                // 2.
                foreach (int difficulty024 in new[] { 1, 2 })
                {
                NewGame("seltavik"); yield return Frames(2); menus.PendingContinue.Invoke(); mode = GameMode.Pause; menus.Clear();
                CampaignProgression.SetNormalDifficulty(chosen, difficulty024); stage = Prefs.stage = 2; Prefs.seeds["2"] = 1229; BuildStage(); mode = GameMode.Pause; menus.Clear();
                DifficultyPrepareLevel(6, 0); DifficultyXpResetFraction013(); SaveLoadout(true);
                var prefix = CampaignProgression.CaptureContext();
                // Snapshots the context, owned gear and account data so the projection below can
                // be shown to mutate none of them.
                prefix["encounter"] = 1; string before = Json.Write(prefix), gear024 = StorageOwned(hero), account024 = Json.Write(EndgameAccount.Data());
                var declared = CampaignForwardCarry024.ProjectLegacyContext024(prefix, 1229, chosen);
                Check(Json.Write(prefix) == before && StorageOwned(hero) == gear024 && hero.xp == 0,
                    "024 pure checkpoint staging changes no old context, owned gear or earned XP");
                CampaignProgression.Record(chosen)["normal_route_schema017"] = 2;
                CampaignProgression.RestoreContext(declared); SaveLoadout(true);
                Check(Prefs.LastSaveSucceeded, "024 private staged carry saves");
                ForwardCarryResumeCheckpoint027();
                // Carry is read after a real reload, so it reflects what was saved.
                int encounter024 = encounter, carry024 = OriginalForwardClearCarry024(Beat);
                int baseXp = J.I(Beat, "xp", 0);
                string claimedBefore = Json.Write(new List<string>(Prefs.claimed));
                // The 1e-5 keeps a product like 89.99999 from flooring to 89. Base 40 plus carry
                // 20 at multipliers 1 and 1.5 earns 90.
                int earnedXp024 = Mathf.FloorToInt((baseXp + carry024) * 1f * GameData.OpeningXpMultiplier(hero.level)
                    * Difficulty.ExperienceMultiplier(chosen) + 1e-5f);
                int expectedLevel024, expectedXp024;
                ForwardCarryExpectedProgress029(hero.level, hero.xp, earnedXp024, out expectedLevel024, out expectedXp024);
                Check(carry024 > 0 && hero.level == 6 && hero.xp == 0,
                    "024 actual private reload keeps unpaid carry and exact original build XP");
                // Clears the encounter directly, with no combat.
                ClearEncounter();
                Check(hero.level == expectedLevel024 && hero.xp == expectedXp024 && !J.Has(Prefs.narrative, "forward_clear_carry024") && encounter == encounter024 + 1,
                    "024 actual ClearEncounter awards base+carry once then advances and consumes");
                Check(Json.Write(new List<string>(Prefs.claimed)) == claimedBefore && StorageOwned(hero) == gear024 && Json.Write(EndgameAccount.Data()) == account024,
                    "024 actual carry clear claims no cache, changes no gear/account records");
                Check(Prefs.LastSaveSucceeded && !CampaignProgression.OriginalComplete(chosen), "024 actual private award checkpoint succeeds without campaign completion");
                // Reloads again to show the award and the consumed carry were saved together.
                ForwardCarryResumeCheckpoint027();
                Check(hero.level == expectedLevel024 && hero.xp == expectedXp024 && Prefs.encounter == encounter024 + 1 && !J.Has(Prefs.narrative, "forward_clear_carry024"),
                    "024 actual private loadout/context reload keeps awarded XP and consumed one-shot carry together");
                Log("FORWARD_CARRY024_MECHANISM_FIXTURE difficulty=" + difficulty024 + " base=" + baseXp + " carry=" + carry024 + " earned=" + earnedXp024
                    + " expected_level=" + expectedLevel024 + " expected_xp=" + expectedXp024 + " actual_level=" + hero.level
                    + " actual_xp=" + hero.xp + " direct_ClearEncounter=1 genuine_combat_clear=0 migration_ACK_claim=0");
                }
            }
            finally { Game g = this; g.ClearLevel(); g.mode = GameMode.Menu; NgRestorePrefs001(saved024); UnityEngine.Random.state = random024; }
        }
    }
}
