/*
 * Spawns combat effects (bursts, cast flashes, afterimages, damage numbers, toasts) under limits
 * on live sparks and local crowding, saves the loadout after a short delay or at once, and reacts
 * to quit, focus loss and destroy. It also holds an automated capture run. AttackVfxCapture1496
 * points Prefs at a throwaway file and drives AttackVfxBody1496 through PreviewPump033. It then
 * restores the saved state in a finally block, writes a JSON report and quits with an exit code
 * set by the failure count. The gear helpers read the hero's 256px render texture, save PNGs and
 * compare alpha against a bits-0 baseline. The source-guide helpers call private HostileVfx
 * samplers through reflection to write reference PNGs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using System.Reflection;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    /// <summary>
    /// The diagnostic hook runs before any limit check, so it fires even when no spark is spawned.
    /// Spawning is skipped when 45 or more sparks are live, when there is no combat root, or when
    /// the area is crowded. The directional staff flag only passes through when the hero kind is
    /// "angela".
    /// </summary>
    public void Burst(Vector2 pos, float radius, Color color, float duration, int tile = 2, float angle = 0, bool directionalStaff3458 = false, bool paintedRing3934 = false) {
      DiagnosticStaffBurst012(pos, radius, duration, tile, angle);
      if (Spark.live >= 45 || combatRoot == null) return;
      int count = 0;
      // The ++count sits inside the && chain, so only non-null sparks within 80 units (squared
      // distance under 6400) are counted. It returns on the fourth match: three nearby sparks
      // still allow a spawn, and four block it.
      foreach (var spark in sparks) if (spark != null && (((Vector2)spark.transform.position) - pos).sqrMagnitude < 80f * 80f && ++count >= 4) return;
      sparks.Add(Spark.Create(this, combatRoot, pos, radius, color, duration, tile, angle, false, null, Vector2.zero, directionalStaff3458 && hero != null && hero.kind == "angela", paintedRing3934));
    }
    /// <summary>
    /// Uses the same limits and crowding rule as Burst, but spawns through CreateDariusMotes4423
    /// and also passes protocolActivation.
    /// </summary>
    internal void BurstDariusMotes4423(Vector2 pos, float radius, Color color, float duration, int tile = 2, float angle = 0, bool directionalStaff3458 = false, bool paintedRing3934 = false, bool protocolActivation = false) {
      DiagnosticStaffBurst012(pos, radius, duration, tile, angle);
      if (Spark.live >= 45 || combatRoot == null) return;
      int count = 0;
      foreach (var spark in sparks) if (spark != null && (((Vector2)spark.transform.position) - pos).sqrMagnitude < 80f * 80f && ++count >= 4) return;
      sparks.Add(Spark.CreateDariusMotes4423(this, combatRoot, pos, radius, color, duration, tile, angle, false, null, Vector2.zero, directionalStaff3458 && hero != null && hero.kind == "angela", paintedRing3934, protocolActivation));
    }
    public void CastEffect(Vector2 pos, Vector2 aim, string who, float time, Actor caster) {
      // Cast flashes use a higher live-spark limit (90) than bursts (45) and skip the crowding
      // check.
      if (Spark.live >= 90 || combatRoot == null) return;
      // Picks tile 5 instead of 4 below. Because "angela" is tested first in the colour choice,
      // the shared ultimate colour only applies to "lyra".
      bool ultimate = who == "angela" || who == "lyra";
      // The offset is relative to pos, and the spark is placed at pos + origin. Without a caster
      // it falls back to aim scaled by 20 and raised by 61: an aim of (1,0) gives (20,61).
      var origin = caster != null ? caster.CastOrigin - pos : aim * 20f + new Vector2(0, 61f);
      Color color = who == "angela" ? V.Hex("80eaff") : who == "paladin" ? new Color(1f, .78f, .38f) : ultimate ? new Color(.65f, .5f, 1f) : new Color(1f, .48f, .12f);
      // With motion effects on, the hero's own feedback colour replaces the fixed "angela" colour.
      if (who == "angela" && caster is Hero angelaHero && Prefs.motionEffects) color = angelaHero.LightstormFeedbackColor3458;
      // "wolf" and "bear" get radius 22 and every other kind gets 34. The duration is padded by
      // 0.04 beyond the cast time.
      sparks.Add(Spark.Create(this, combatRoot, pos + origin, who == "wolf" || who == "bear" ? 22 : 34, color, time + 0.04f, ultimate ? 5 : 4, 0, true, caster, origin));
    }
    public void Afterimage(Actor actor) {
      // Nothing is spawned when motion effects are off, or when the actor has no "Body" child with
      // a sprite.
      if (!Prefs.motionEffects) return;
      var s = actor.transform.Find("Body")?.GetComponent<SpriteRenderer>(); if (s == null || s.sprite == null) return;
      // Heroes are tinted with their stats accent and other actors with a fixed colour, both at
      // alpha .45.
      echoes.Add(SeltaVik.Afterimage.Create(combatRoot, s, V.A(actor is Hero h ? h.stats.accent : new Color(1f, .5f, .25f), .45f)));
    }
    public void DamageNumber(Vector2 pos, int amount, bool critical, bool friendly, bool heavy, EntityId actorId) => labels.Spawn(pos, amount, critical, friendly, heavy, actorId);
    public void Toast(string message) => hud.Toast(EndgamePreview.DisplayText(message));

    /// <summary>
    /// Calls with immediate false only mark the loadout dirty. The 2 second timer starts on the
    /// first dirty call only, so repeated calls do not push the save back. Calls with immediate
    /// true write the snapshot under the chosen class and save. While BrowserCommitBusy002 is true,
    /// both paths return before doing anything.
    /// </summary>
    public void SaveLoadout(bool immediate = false) {
      if (BrowserCommitBusy002) return;
      if (hero == null) return;
      if (!immediate) {
        if (!saveDirty) saveTimer = 2f;
        saveDirty = true;
        return;
      }
      saveDirty = false;
      Prefs.loadouts[chosen] = hero.Snapshot();
      Prefs.chosenClass = chosen;
      Prefs.Save(false);
    }
    /// <summary>
    /// Releases the lightstorm owner while resolving the current baseline. The loadout is flushed
    /// at once unless the game is in the menu.
    /// </summary>
    void OnApplicationQuit() { hero?.ReleaseLightstormOwner019(resolveCurrentBaseline: true); StopRumble(); if (hero != null && mode != GameMode.Menu) SaveLoadout(true); }
    void OnApplicationFocus(bool focused) {
      if (focused) return;
      StopRumble();
      // Automated runs are never paused by losing focus, so a capture keeps going in the
      // background.
      if (!automated && mode == GameMode.Play) ShowPause();
    }
    /// <summary>
    /// Unlike quit, the release here does not resolve the current baseline.
    /// </summary>
    void OnDestroy() { hero?.ReleaseLightstormOwner019(resolveCurrentBaseline: false); }
    void OnDisable() { StopRumble(); }

    /// <summary>
    /// Serialises the hero's physical and attack state to JSON, with each vector written as a
    /// two-element float array.
    /// </summary>
    string AngelaGearPhysical005(Hero h) => Json.Write(new Dictionary<string, object> {
      ["position"]=new float[]{h.Position.x,h.Position.y},["velocity"]=new float[]{h.velocity.x,h.velocity.y},
      ["facing"]=new float[]{h.facing.x,h.facing.y},["attack_facing"]=new float[]{h.attackFacing.x,h.attackFacing.y},["cast_origin"]=new float[]{h.CastOrigin.x,h.CastOrigin.y},
      ["hp"]=h.hp,["max_hp"]=h.maxHp,["armor"]=h.armor,["radius"]=h.radius,["dead"]=h.dead,
      ["attack_anim"]=h.attackAnim,["attack_length"]=h.attackLength,["release_fraction"]=h.releaseFraction,["stagger"]=h.stagger,["impact_pause"]=h.impactPause,
      ["physical_full_frame"]=h.NativeAngelaPhysicalFrame005
    });
    void AngelaGearBindingChecks005(string label) {
      var s=hero.CompleteStaff029SnapshotForReview();
      // Missing keys read as false, so a snapshot without a key fails the check. The exception is
      // "separate_legs_visible", which is negated and therefore passes when absent.
      Check(J.B(s,"visible",false)&&J.B(s,"body_bound_owned_rt",false)&&J.B(s,"outline_same_owned_rt",false)&&J.B(s,"shadow_same_owned_rt",false)&&!J.B(s,"separate_legs_visible",false),label+" existing full-staff surface body/outline/shadow and no duplicate legs");
    }
    void AngelaGearSelectBits005(int bits) {
      // Bit 0 selects the weapon look and bit 1 the body look, and 0 means the default appearance.
      // The default setting is only changed when it differs from what is wanted.
      if(hero.EquipmentAppearanceDefault001!=(bits==0))Check(hero.SetEquipmentDefaultAppearance001(bits==0),"Angela005 actual default choice bits"+bits);
      if(bits==0){return;}
      Check(bits==1||bits==2||bits==3,"Angela005 fixed independent combination");
      var before=hero.EquipmentAppearancePlan001();
      // The selection is made only when the planned key differs. When the bit is clear, any
      // transmog selection is reverted to the equipped look.
      if((bits&1)!=0){if(before["weapon"].RenderableKey!="gear-look.v1/angela/weapon/staff/angela")Check(hero.SelectEquipmentAppearance001("weapon","gear-look.v1/angela/weapon/staff/angela"),"Angela005 actual weapon choice bits"+bits);}
      else if(hero.HasEquipmentTransmogSelection001("weapon"))Check(hero.UseEquippedAppearance001("weapon"),"Angela005 actual equipped weapon choice bits"+bits);
      if((bits&2)!=0){if(before["body"].RenderableKey!="gear-look.v1/angela/body/armor/angela")Check(hero.SelectEquipmentAppearance001("body","gear-look.v1/angela/body/armor/angela"),"Angela005 actual body choice bits"+bits);}
      else if(hero.HasEquipmentTransmogSelection001("body"))Check(hero.UseEquippedAppearance001("body"),"Angela005 actual equipped body choice bits"+bits);
      var after=hero.CompleteStaff029SnapshotForReview();
      // Example: with bits 2, the expected weapon key is "" and the body key is the armor path.
      // Bits 0 has already returned, so this check never runs for the default.
      Check(J.S(after,"appearance_weapon_key","")==((bits&1)!=0?"gear-look.v1/angela/weapon/staff/angela":"")&&J.S(after,"appearance_body_key","")==((bits&2)!=0?"gear-look.v1/angela/body/armor/angela":""),"Angela005 real plan selects expected independent role banks");
    }
    static bool AngelaRoleSha017(string value)
        => value != null && value.Length == 64 && value.ToCharArray().All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
    void AngelaSelectedRolesCheck017(object raw, int sourceView, int bank, int bits, Dictionary<string,string> hashes, string address) {
      var roles = raw as IList;
      Check(roles != null && roles.Count == 5, "Angela017 exactly five actual selected role records " + address + " bits" + bits);
      if (roles == null || roles.Count != 5) return;
      string prefix = LightstormCompleteCatalog029.Views[sourceView], base005=prefix+":body:"+bank;
      // The order matters: the index in the loop below picks the role, so body must be at 0 and
      // weapon at 3.
      string[] required = { base005, prefix+":upper", prefix+":fore", prefix+":weapon", prefix+":grip" };
      HashSet<string> seen = new HashSet<string>();
      for (int i=0;i<5;i++) {
        var row=J.Obj(roles[i]); string name=J.S(row,"name",""), defaultSha=J.S(row,"default_logical_rgba_sha256",""), selectedSha=J.S(row,"selected_logical_rgba_sha256","");
        Check(name==required[i]&&seen.Add(name), "Angela017 exact unique ordered actual source role " + address + " index" + i);
        Check(AngelaRoleSha017(defaultSha)&&AngelaRoleSha017(selectedSha), "Angela017 nonempty actual original/selected SHA256 " + address + " " + name);
        // The body (index 0) changes when bit 1 is set, and the weapon (index 3) when bit 0 is
        // set. Unchanged roles must keep their default hash.
        bool changed=(i==0&&(bits&2)!=0)||(i==3&&(bits&1)!=0); string expected=defaultSha;
        // A changed role needs a valid authored hash in hashes. If there is none, a failure is
        // recorded and the comparison for that role is skipped.
        if(changed){string expectedAuthored=null; bool known=hashes!=null&&hashes.TryGetValue(name,out expectedAuthored)&&AngelaRoleSha017(expectedAuthored); Check(known,"Angela017 required authored role oracle exists "+address+" "+name); if(!known)continue;expected=expectedAuthored;}
        Check(selectedSha==expected,"Angela017 immutable actual selected role hash "+address+" "+name+" bits"+bits);
      }
    }
    byte[] AngelaGearCapture005(int view,int bank,int row,int bits,byte[] baseline,Dictionary<string,string> hashes,List<object> records) {
      // A missing pose or surface returns null, so no baseline is produced for that call.
      var sample=hero.NativeAngelaGearSample005(view,bank,row); Check(sample!=null,"Angela005 actual fixed pose available "+view+"/"+bank+"/"+row); if(sample==null)return null;
      var ms=hero.NativeAngelaGearSurface005; Check(ms&&ms.width==256&&ms.height==256,"Angela005 existing256px surface"); if(!ms)return null;
      string name=LightstormCompleteCatalog029.Views[view]+"_bank"+bank+"_row"+row.ToString("00"),directory=Path.Combine(OutDir(), "angela_roles_gpu005");Directory.CreateDirectory(directory);
      // The active render texture is saved so it can be restored in the finally block; ReadPixels
      // reads from whatever texture is active.
      var previous=RenderTexture.active;var tex=new Texture2D(256,256,TextureFormat.RGBA32,false,false);Color32[] pixels=null;
      try{RenderTexture.active=ms;tex.ReadPixels(new Rect(0,0,256,256),0,0);tex.Apply();pixels=tex.GetPixels32();File.WriteAllBytes(Path.Combine(directory, name+"_bits"+bits+".png"),tex.EncodeToPNG());
        var obs=GearRasterObservation005(tex,name,bits);sample["raster005"]=obs;Check(!J.B(obs,"touches_canvas_edge",false),"Angela005 actual whole-staff raster stays within original canvas "+name+" bits"+bits);
        // Alpha may differ by at most 1 per pixel: baseline 200 against 201 passes, but 203 fails.
        // With no baseline the comparison is skipped and the record stores null.
        int maxDelta=0; if(baseline!=null){Check(baseline.Length==pixels.Length,"Angela005 actual baseline pixel count"); for(int p=0;p<pixels.Length;p++)maxDelta=Math.Max(maxDelta,Math.Abs(pixels[p].a-baseline[p])); Check(maxDelta<=1,"Angela005 actual authored role alpha/silhouette equals original "+name+" bits"+bits);} sample["maximum_alpha_delta_from_actual_default"]=baseline==null?(object)null:maxDelta;
      }finally{RenderTexture.active=previous;UnityEngine.Object.Destroy(tex);} int catalogView = StaffSourceAssociation029.CatalogView(view,bank);Check(J.S(sample,"catalog_source_view","")==LightstormCompleteCatalog029.Views[catalogView],"Angela005 unchanged corrected032 source association "+name);AngelaSelectedRolesCheck017(J.Get(sample,"selected_modules"),catalogView,bank,bits,hashes,name);sample["bits"]=bits;sample["file"]="angela_roles_gpu005/"+name+"_bits"+bits+".png";records.Add(sample);
      // Only the bits-0 capture returns its alpha channel as the baseline for later captures of
      // the same pose. Every other call returns null.
      if(bits!=0)return null;var baselineArray=new byte[pixels.Length];for(int i=0;i<pixels.Length;i++)baselineArray[i]=pixels[i].a;return baselineArray;
    }
    IEnumerator AttackVfxCapture1496() {
      // Waits five frames before switching into automated mode.
      yield return Frames(5);
      automated = true;
      // Refuses to run against the normal save file name, and quits with exit code 1 before
      // anything is changed.
      if (Path.GetFileName(Prefs.FilePath) == "seltavik_save.json") { Check(false, "1496 requires isolated early test dispatch"); log?.Close(); Application.Quit(1); yield break; }
      string root = Path.Combine(OutDir(), "vfx1496");
      Directory.CreateDirectory(root);
      // The prefs, random state, bot, touch controls and rumble are captured here so the finally
      // block can restore them after the run.
      var savedPrefs = NgCapturePrefs001();
      var savedRandom = UnityEngine.Random.state;
      var savedBot = Controls.Bot;
      int savedTouchControls = Prefs.touchControls;
      bool savedRumble = Prefs.rumble;
      var report = new Dictionary<string, object> {
        ["schema"] = "attack_vfx_capture1496",
        ["build_guid"] = Application.buildGUID,
        ["motion_effects"] = Prefs.motionEffects,
        ["fixture_kind"] = "transparent state/capture fixture (1520): production Hero/Foe actions are called directly, the Cyclone route holds Act.Core through BotInput, the ultimate cooldown is cleared for its recast; not ordinary-input combat, a manual clear or a performance result",
        ["manual_gates"] = new List<object> {
          "route stills: hybrid sheets read as painted 2D/3D bodies on the shipped footprint, tinted by element",
          "route stills: pending atlas/procedural layers are acceptable for this release or are queued for art",
          "persisting fields/drones/mech layers listed under persisting are intended durations"
        }
      };
      try {
        // A new GUID file name keeps each run's prefs apart from earlier runs and from real saves.
        Prefs.UseFile(Path.Combine(OutDir(), "vfx1496_" + Guid.NewGuid().ToString("N") + ".json"));
        // Progression, loadouts and unlock flags are emptied so the fixture starts from a fresh
        // profile.
        Prefs.campaignProgression = new Dictionary<string, object>();
        Prefs.loadouts = new Dictionary<string, object>();
        Prefs.endgame = new Dictionary<string, object>();
        Prefs.gateway = new Dictionary<string, object>();
        Prefs.seeds = new Dictionary<string, object>();
        Prefs.narrative = new Dictionary<string, object>();
        Prefs.claimed = new HashSet<string>();
        Prefs.overclockUnlocked = Prefs.infernoUnlocked = Prefs.fullCampaignCompleted = Prefs.campaignComplete = Prefs.hasRun = false;
        Prefs.loadedVersion = 4;
        Prefs.difficulty = 1;
        Prefs.touchControls = 0;
        Prefs.rumble = false;
        // An exception inside the body is turned into a failed check and a log line, so the report
        // and the quit below still happen.
        yield return PreviewPump033(AttackVfxBody1496(root, report), error => { Check(false, "1496 attack VFX fixture exception: " + error.Message); Log("ATTACK_VFX1496_EXCEPTION " + error); });
      } finally {
        // The finally block resets the level, mode, bot and prefs even when the body throws.
        ClearLevel();
        mode = GameMode.Menu;
        Controls.Bot = savedBot;
        Prefs.touchControls = savedTouchControls;
        Prefs.rumble = savedRumble;
        NgRestorePrefs001(savedPrefs);
        UnityEngine.Random.state = savedRandom;
      }
      report["failures"] = failures;
      File.WriteAllText(Path.Combine(root, "attack_vfx1496.json"), Json.Write(report));
      Log(failures == 0 ? "ATTACK_VFX1496_PASS" : "ATTACK_VFX1496_FAIL failures=" + failures);
      log?.Close();
      // The exit code is 0 only when no failures were counted.
      Application.Quit(failures != 0 ? 1 : 0);
    }
    void VfxSourceGuides2093(string root, Dictionary<string, object> report) {
      string dir = Path.Combine(root, "source_guides2093");
      // Throws if the guide directory already exists, so earlier guides are never overwritten.
      if (Directory.Exists(dir)) throw new IOException("2093 source guide output already exists");
      Directory.CreateDirectory(dir);
      // The samplers are private static methods, so both binding flags are needed to find them.
      const BindingFlags bindings = BindingFlags.Static | BindingFlags.NonPublic;
      var crescentMethod = typeof(HostileVfx).GetMethod("Crescent", bindings);
      var smoothMethod = typeof(HostileVfx).GetMethod("Smooth", bindings);
      if (crescentMethod == null || smoothMethod == null) throw new MissingMethodException("2093 original HostileVfx sampler missing");
      // CreateDelegate throws if a sampler's signature does not match these five-float and
      // three-float function types.
      var crescent = (Func<float, float, float, float, float, float>)Delegate.CreateDelegate(typeof(Func<float, float, float, float, float, float>), crescentMethod);
      var smooth = (Func<float, float, float, float>)Delegate.CreateDelegate(typeof(Func<float, float, float, float>), smoothMethod);
      var guides = new List<object>();
      guides.Add(VfxSourceGuide2093(dir, "hostile_slash", 256, (u, v) => crescent(u, v, .035f, .14f, 1.25f), HostileVfx.Slash));
      guides.Add(VfxSourceGuide2093(dir, "hostile_slash_core", 256, (u, v) => crescent(u, v, .01f, .035f, 1.6f), HostileVfx.SlashCore));
      // A Gaussian falloff across u, times a smooth fade over |v|, times noise scaled into about
      // .75 to 1.
      guides.Add(VfxSourceGuide2093(dir, "hostile_pillar", 128, (u, v) => Mathf.Exp(-u * u * 22) * smooth(1, .55f, Mathf.Abs(v)) * (.75f + .25f * Mathf.PerlinNoise(u * 3, v * 9 + 2)), HostileVfx.Pillar));
      report["source_guides2093"] = new Dictionary<string, object> { ["kind"] = "original native Unity samplers, static8bit source-art references", ["production_hostile_vfx_unchanged"] = true, ["painted_animation_or_gameplay_acceptance"] = false, ["guides"] = guides };
    }
    Dictionary<string, object> VfxSourceGuide2093(string directory, string name, int size, Func<float, float, float> alpha, Sprite original) {
      // The original sprite must be square at this size, cover the full texture, have a centred
      // pivot and use 1 pixel per unit. Otherwise the guide would not line up with it.
      if (original == null || original.texture.width != size || original.texture.height != size || original.rect != new Rect(0, 0, size, size) || original.pivot != new Vector2(size * .5f, size * .5f) || original.pixelsPerUnit != 1f) throw new InvalidOperationException("2093 original sprite registration changed: " + name);
      var pixels = new Color32[size * size];
      for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
        // Pixel centres are mapped to -1..1. For size 256, x=0 gives about -0.996 and x=255 about
        // 0.996.
        float sx = (x + .5f) / size * 2f - 1f, sy = (y + .5f) / size * 2f - 1f;
        // RGB is always white. Alpha is clamped to 0..1 before rounding, so out-of-range sampler
        // values cannot wrap the byte.
        pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha(sx, sy)) * 255f));
      }
      var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
      // FileMode.CreateNew throws if the PNG already exists. Flush(true) pushes the data to disk,
      // and the texture is destroyed even if writing fails.
      try { texture.SetPixels32(pixels); texture.Apply(false, false); byte[] data = texture.EncodeToPNG(); using (var file = new FileStream(Path.Combine(directory, name + ".png"), FileMode.CreateNew, FileAccess.Write)) { file.Write(data, 0, data.Length); file.Flush(true); } } finally { UnityEngine.Object.Destroy(texture); }
      return new Dictionary<string, object> { ["file"] = name + ".png", ["width"] = size, ["height"] = size, ["pivot_pixels"] = new List<object> { original.pivot.x, original.pivot.y }, ["pixels_per_unit"] = original.pixelsPerUnit, ["filter"] = original.texture.filterMode.ToString(), ["wrap"] = original.texture.wrapMode.ToString(), ["phase"] = "static source", ["pixel_rule"] = "original Make cell centres; white RGB; round(clamp01(alpha)*255)" };
    }
}
}
