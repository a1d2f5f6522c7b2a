/*
 * Runs the gear renderer fixture, audits what it leaves behind, and checks that reassigning HUD
 * controls changes only the control layout. GearRendererTests004 drives the gear trial through a
 * hand-run iterator stack, then clears gates, registries, the level and actor fields in a finally
 * block. After two frames it writes JSON reports of leftover render targets, surfaces, atlas
 * leases and gates, then quits with exit code 0 or 1 from the shared failures count. The HUD data
 * and UI checks compare build and serialized layout strings before and after each swap, and the UI
 * check restores the tree and input devices in a finally block. The remaining helpers sample GPU
 * rasters and pose caching, and revoke per-hero atlas coverage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// The stack flattens nested coroutines into one loop so every MoveNext runs inside a
        /// try/catch. C# does not allow a yield return inside a try that has a catch clause, so the
        /// iterators are stepped by hand here instead of being yielded straight to Unity.
        /// </summary>
        IEnumerator GearRendererTests004()
        {
            // The Prefs path is captured before any trial runs so the audit after cleanup can
            // confirm that the fixture namespace was restored.
            string fixtureNamespace015 = Prefs.FilePath;
            Stack<IEnumerator> pending005 = new Stack<IEnumerator>();
            pending005.Push(GearSelectedTrial005());
            bool stopped005 = false;
            try
            {
                while (pending005.Count > 0 && !stopped005)
                {
                    // Only the top of the stack is stepped. A nested iterator finishes before its
                    // parent resumes, which keeps the same order Unity would use.
                    IEnumerator current005 = pending005.Peek(); bool advanced005 = false; object yielded005 = null;
                    // An exception from any depth is reported through Check and stops the whole
                    // run. The finally block below still closes everything.
                    try { advanced005 = current005.MoveNext(); if (advanced005) yielded005 = current005.Current; }
                    catch (Exception exception005) { Check(false, "Gear005 fixture exception closes safely: " + exception005); stopped005 = true; }
                    if (stopped005) break;
                    // A finished iterator is popped and disposed. A failure during disposal is
                    // treated like a trial exception and ends the loop.
                    if (!advanced005) { pending005.Pop(); try { if (current005 is IDisposable disposable005) disposable005.Dispose(); } catch (Exception exception005) { Check(false, "Gear005 completed iterator disposal: " + exception005); stopped005 = true; } continue; }
                    // Nested IEnumerators, for example the result of Frames(2), are pushed and run
                    // here. Any other value, such as null or a yield instruction, is passed up to
                    // Unity to wait on.
                    if (yielded005 is IEnumerator nested005) pending005.Push(nested005); else yield return yielded005;
                }
            }
            finally
            {
                // Every native fixture gate is closed and human atlas coverage is revoked whether
                // the trial passed, threw or stopped early. The later gate checks depend on this.
                GearReviewGate004.NativeFixtureApproved = false; PaladinGearGate005.NativeFixtureApproved = false; HumanGearGate005.NativeFixtureApproved = false; HumanGearGate005.NativeFixtureHero = null; RevokeHumanFixtureCoverage005(); AngelaGearGate005.NativeFixtureApproved = false;
                GearRendererRegistry004.Revoke("lightstorm.roles029/angela005/da38a4c1"); GearRendererRegistry004.Revoke("paladin.modular005/747a3f25");
                mode = GameMode.Menu;
                // If ClearLevel throws, the inner finally still detaches hero and companion and
                // clears saveDirty.
                try { ClearLevel(); } catch (Exception exception005) { Check(false, "Gear005 cleanup: " + exception005); }
                finally { hero = null; companion = null; saveDirty = false; }
                // Iterators left on the stack after an early stop are disposed from top to bottom,
                // which runs their pending finally blocks. Each disposal has its own try, so one
                // failure does not skip the rest.
                while (pending005.Count > 0) try { if (pending005.Pop() is IDisposable disposable005) disposable005.Dispose(); } catch (Exception exception005) { Check(false, "Gear005 interrupted iterator disposal: " + exception005); }
                // The mode and actor fields are set again because the disposals above run iterator
                // finally blocks, which could have changed them after the first reset.
                mode = GameMode.Menu; hero = null; companion = null; saveDirty = false;
            }
            // Waiting two frames lets objects destroyed during cleanup, which Unity removes at the
            // end of a frame, disappear before anything is counted.
            yield return Frames(2);
            Dictionary<string, object> cleanup015 = GearResourceLease004.NativeCleanupSnapshot015();
            int ownedCreatedRenderTargets015 = 0;
            // FindObjectsOfTypeAll also returns inactive and non-scene objects, so a leaked gear
            // target is counted even when nothing references it. Only targets whose GPU storage is
            // still created are counted.
            foreach (RenderTexture target015 in Resources.FindObjectsOfTypeAll<RenderTexture>()) if (target015 && (target015.name == "Gear004 premul" || target015.name == "Gear004 straight") && target015.IsCreated()) ownedCreatedRenderTargets015++;
            // A gear target left as the global active render target counts as a leak even when its
            // storage has been released.
            RenderTexture activeRenderTarget015 = RenderTexture.active; bool activeTargetOwned015 = activeRenderTarget015 && (activeRenderTarget015.name == "Gear004 premul" || activeRenderTarget015.name == "Gear004 straight");
            bool prefsRestored015 = string.Equals(Prefs.FilePath, fixtureNamespace015, StringComparison.Ordinal);
            // failures is read before the cleanup assertions below run, so the report shows the
            // state of the trial itself. intended_fault_requested only records whether the
            // injection flag was on the command line.
            Dictionary<string, object> report015 = new Dictionary<string, object>{{"phase","post-finally-after-two-frames"},{"intended_fault_requested",Array.IndexOf(Environment.GetCommandLineArgs(),"--gear-renderer-inject-failure005")>=0},{"failures_before_cleanup_assertions",failures},{"pending_iterators",pending005.Count},{"hero_detached",!hero},{"companion_detached",!companion},{"save_dirty",saveDirty},{"mode",mode.ToString()},{"prefs_namespace_restored",prefsRestored015},{"prefs_path_before",fixtureNamespace015},{"prefs_path_after",Prefs.FilePath},{"gear_surface_live_count",GearSurface004.LiveSurfaces},{"gear_surface_live_capacity",GearSurface004.LiveCapacity},{"owned_created_render_targets",ownedCreatedRenderTargets015},{"global_active_render_target",activeRenderTarget015 ? activeRenderTarget015.GetEntityId().ToString() : null},{"global_active_render_target_name",activeRenderTarget015 ? activeRenderTarget015.name : null},{"active_render_target_is_owned_gear",activeTargetOwned015},{"atlas_registry",cleanup015},{"native_gear_gate",GearReviewGate004.NativeFixtureApproved},{"native_paladin_gate",PaladinGearGate005.NativeFixtureApproved},{"native_human_gate",HumanGearGate005.NativeFixtureApproved},{"native_human_hero",HumanGearGate005.NativeFixtureHero},{"scope","Actual diagnostic closure counters only; intended injected fault remains exit1 and is never fixture PASS0."}};
            File.WriteAllText(Path.Combine(OutDir(), "gear_cleanup015.json"), Json.Write(report015));
            Check(pending005.Count==0&&!hero&&!companion&&!saveDirty&&mode==GameMode.Menu&&prefsRestored015,"015 actual post-finally actor detachment and private Prefs namespace restored");
            Check(GearSurface004.LiveSurfaces==0&&GearSurface004.LiveCapacity==0&&ownedCreatedRenderTargets015==0&&!activeTargetOwned015,"015 actual post-finally owned GPU targets/surfaces zero");
            // capacity goes through Convert.ToInt64 so the comparison works whatever boxed numeric
            // type the snapshot holds.
            Check(J.I(cleanup015,"pages")==0&&J.I(cleanup015,"leases")==0&&Convert.ToInt64(J.Get(cleanup015,"capacity"))==0,"015 actual post-finally atlas registry zero");
            Check(!GearReviewGate004.NativeFixtureApproved&&!PaladinGearGate005.NativeFixtureApproved&&!HumanGearGate005.NativeFixtureApproved&&HumanGearGate005.NativeFixtureHero==null,"015 actual post-finally native fixture gates closed");
            int createdStaffRenderTargets = 0; bool activeStaffRenderTarget = false;
            // The same created-target audit is repeated for the full-staff render targets, which
            // are matched by their own two names.
            foreach (RenderTexture target in Resources.FindObjectsOfTypeAll<RenderTexture>()) if (target && (target.name == "Lightstorm029:premultiplied" || target.name == "Lightstorm029:wholeFigure") && target.IsCreated()) createdStaffRenderTargets++;
            if (RenderTexture.active) activeStaffRenderTarget = RenderTexture.active.name == "Lightstorm029:premultiplied" || RenderTexture.active.name == "Lightstorm029:wholeFigure";
            Dictionary<string,object> staffLease = StaffResourceLease029.Snapshot(), authored=AngelaGearProvider005.NativeSnapshot();
            Dictionary<string,object> report = new Dictionary<string,object>{{"phase","after-exact-cleanup015-finally-and-two-frames"},{"created_staff_targets",createdStaffRenderTargets},{"active_staff_target",activeStaffRenderTarget},{"default_staff_lease",staffLease},{"authored_provider",authored},{"angela_gate",AngelaGearGate005.NativeFixtureApproved},{"resource_gate",LightstormCompleteResourceGate029.NativeResourceFixtureApproved},{"roles_gate",LightstormCompleteResourceGate029.NativeRolesFixtureApproved}};
            File.WriteAllText(Path.Combine(OutDir(),"gear_roster_cleanup004.json"), Json.Write(report));
            // All staff targets, staff lease pages and authored providers must be zero, and the
            // Angela gate must be closed after the finally block.
            Check(createdStaffRenderTargets==0&&!activeStaffRenderTarget&&J.I(staffLease,"pages")==0&&J.I(authored,"live_providers")==0&&!AngelaGearGate005.NativeFixtureApproved,"Roster004 actual full-staff/provider/default-page closure zero");
            Log("LIMIT: Gear005 compositor trial and seeded gear; no earned progress, all-roster art or production approval");
            Log(failures==0?"GEAR_RENDERER_TEST_PASS":"GEAR_RENDERER_TEST_FAIL failures="+failures);
            // The log is closed before Quit so the final PASS or FAIL line is flushed. The exit
            // code is 1 whenever any Check failed.
            log?.Close(); Application.Quit(failures==0?0:1);
        }

        /// <summary>
        /// The first frame of the exact idle clip is rendered twice with the same slot bits. The
        /// second render must leave render_count unchanged. Changing the last argument from 0 to 1
        /// must raise the count by exactly one.
        /// </summary>
        void GearPoseCacheChecks005(SpriteSet source005)
        {
            Clip walk005;
            Check(source005.TryGetExact("idle",Dirs.Names[0],out walk005)&&walk005.frames.Length>0,"Gear005 exact idle source for cache check");
            // If the lookup failed, the method returns after the Check instead of reading
            // frames[0] on a null or empty clip.
            if (walk005==null || walk005.frames.Length==0) return; Sprite frame005 = walk005.frames[0];
            Check(hero.NativeGearRender004(frame005,null,0,0),"Gear005 first actual GPU baseline sample");
            // The baseline count is read after the first render, so any draw made by that first
            // render is excluded from the comparisons below.
            long beforeRepeat005 = Convert.ToInt64(J.Get(hero.NativeGearSnapshot004(),"render_count"));
            Check(hero.NativeGearRender004(frame005,null,0,0),"Gear005 repeated actual GPU baseline sample");
            Check(Convert.ToInt64(J.Get(hero.NativeGearSnapshot004(),"render_count"))==beforeRepeat005,"Gear005 repeated identical pose performs no additional GPU draw");
            Check(hero.NativeGearRender004(frame005,null,0,1),"Gear005 changed slot bits render actual weapon");
            Check(Convert.ToInt64(J.Get(hero.NativeGearSnapshot004(),"render_count"))==beforeRepeat005+1,"Gear005 changed slot bits invalidate cache once");
        }

        /// <summary>
        /// The image is scanned for pixels with alpha of at least 16, and their count and bounding
        /// box are reported. The box uses top-down rows with exclusive right and bottom edges.
        /// </summary>
        Dictionary<string,object> GearRasterObservation005(Texture2D image005, string address005, int bits005)
        {
            Color32[] pixels = image005.GetPixels32(); int left=image005.width,top=image005.height,right=-1,bottom=-1,count=0;
            // GetPixels32 stores the bottom row first, so each row index is flipped. For a 4x4
            // image with one opaque pixel at x=1 in row y=0, top and bottom both become 3 and the
            // box is [1,3,2,4].
            for(int y=0;y<image005.height;y++)for(int x=0;x<image005.width;x++)if(pixels[y*image005.width+x].a>=16){count++;left=Mathf.Min(left,x);right=Mathf.Max(right,x);top=Mathf.Min(top,image005.height-1-y);bottom=Mathf.Max(bottom,image005.height-1-y);}
            // With no opaque pixels the box stays inverted as [width,height,0,0], and this Check
            // fails.
            Check(count>0,"Gear005 nonempty actual GPU raster "+address005+" bits="+bits005);
            return new Dictionary<string,object>{{"type","raster_observation005"},{"address",address005},{"bits",bits005},{"alpha_threshold",16},{"opaque_pixels",count},{"alpha_bbox_top_left",new int[]{left,top,right+1,bottom+1}},{"proxy_canvas",new int[]{image005.width,image005.height}},{"touches_canvas_edge",left==0||top==0||right==image005.width-1||bottom==image005.height-1},{"scope","Actual GPU alpha observation only; not automatic anatomy/art approval or physics bounds"}};
        }

        // Rank and branch state belong to the existing serialized build and
        // must remain independent of HUD layout.
        static string HudBuildState004(SkillTree tree)
        {
            // hud_order is removed so a control swap does not change this string, while any change
            // to ranks or branches does.
            Dictionary<string,object> state = tree.Snapshot(); state.Remove("hud_order"); return Json.Write(state);
        }

        /// <summary>
        /// For each class, a level 30 tree with two purchases and one core upgrade tries all 49
        /// source and target pairs. Each pair starts from a reset HUD order.
        /// </summary>
        void HudDirectAssignmentDataChecks004()
        {
            foreach (string kind in GameData.Classes.Keys)
            {
                SkillTree tree = new SkillTree(kind){ level = 30 };
                tree.Buy(0, 0); tree.Buy(1, 1); tree.UpgradeCore(0);
                string build = HudBuildState004(tree);
                // Pairs where source equals target are included. A control assigned to itself must
                // also succeed and leave the permutation unchanged.
                for(int source=0; source<7; source++) for(int target=0; target<7; target++)
                {
                    // Source and target fixtures are independent; a successful
                    // swap must keep every serialized identity one-for-one.
                    tree.ResetHudOrder();
                    Act previousControl = SkillHudLayout.ControlAt(source), targetControl = SkillHudLayout.ControlAt(target);
                    Check(tree.AssignHudAction(previousControl,targetControl), kind+" direct HUD assignment accepts every combat control");
                    Check(tree.ControlFor(previousControl)==targetControl && tree.AbilityFor(targetControl)==previousControl && tree.ControlFor(targetControl)==previousControl && new HashSet<Act>(tree.HudOrder).Count==7,kind+" direct HUD assignment swaps exactly two abilities without duplicates "+source+"/"+target);
                    // Every control outside the pair must still map to its default ability. That
                    // is five bystanders per pair, or six when source equals target.
                    for(int bystander=0; bystander<7; bystander++) if(bystander!=source && bystander!=target) Check(tree.AbilityFor(SkillHudLayout.ControlAt(bystander))==SkillHudLayout.ControlAt(bystander),kind+" direct assignment retains other controls");
                    Check(HudBuildState004(tree)==build,kind+" direct assignment preserves ranks, equipped branches and earned progression");
                    // The snapshot goes through a JSON write and parse before Restore, so the
                    // saved permutation format is checked against its text form, not the live
                    // object.
                    SkillTree restored = new SkillTree(kind){ level=30 }; restored.Restore(J.Obj(Json.Parse(Json.Write(tree.Snapshot()))));
                    Check(Json.Write(SkillHudLayout.Snapshot(restored.HudOrder))==Json.Write(SkillHudLayout.Snapshot(tree.HudOrder)),kind+" direct assignment retains the existing saved permutation format");
                }
                string beforeInvalid = Json.Write(tree.Snapshot());
                // The tree still holds the last pair's layout here. Both invalid requests must be
                // refused and leave the snapshot byte-for-byte the same.
                Check(!tree.AssignHudAction(Act.Inventory,Act.Core) && !tree.AssignHudAction(Act.Core,Act.Pause) && Json.Write(tree.Snapshot())==beforeInvalid,kind+" invalid utility targets cannot alter the combat layout");
            }
            Log("HUD_DIRECT_DATA all five heroes / 245 source-target pairs / exact swaps / build and serialized layout preservation checked");
        }

        Button HudAssignmentButton004(HudLayoutScreen screen, string name)
        {
            // Inactive children are included in the search, but only a button that is active in
            // the hierarchy is returned. The first match wins, and null means none is visible.
            foreach (Button candidate in screen.GetComponentsInChildren<Button>(true)) if (candidate.name==name && candidate.gameObject.activeInHierarchy) return candidate;
            return null;
        }

        /// <summary>
        /// Opens the Core reassignment picker the way the screen width dictates, checks its
        /// targets, cancels it with Escape and then B, and applies one swap through gamepad A. It
        /// then verifies that build, points, resource, cost, cooldowns and the saved loadout match
        /// the expected values.
        /// </summary>
        IEnumerator HudDirectAssignmentUiChecks004(HudLayoutScreen screen, Vector2Int size)
        {
            string context = hero.kind+" direct HUD "+size.x+"x"+size.y;
            Dictionary<string,object> original = hero.tree.Snapshot();
            string build = HudBuildState004(hero.tree); int points = hero.tree.Points();
            // The cooldowns are cloned so the baseline does not follow later changes to the live
            // array.
            float resource=hero.resource, cost=hero.CoreConfigured(hero.CoreSelected).cost; float[] cooldowns=(float[])hero.cooldowns.Clone();
            // Virtual keyboard and gamepad devices are added for the queued events. Mouse and
            // touch devices are added only for their widths, and all of them are removed in
            // finally.
            Keyboard keyboard = InputSystem.AddDevice<Keyboard>(); Gamepad pad = InputSystem.AddDevice<Gamepad>(); Mouse mouse = null; Touchscreen touch=null;
            bool previousMobile = Controls.CompactMobile; BotInput savedBot = Controls.Bot;
            try
            {
                Controls.Bot = null;
                Button assign = HudAssignmentButton004(screen,"Reassign_core");
                Check(assign!=null && assign.IsInteractable(),context+" Core offers an accessible direct reassignment button");
                // The yield break still runs the finally block, so devices, bot input and the tree
                // are restored.
                if(assign==null) yield break;
                // A normalized position of 0 scrolls the ledger to the bottom before the button is
                // pressed.
                screen.GetComponentInChildren<ScrollRect>().verticalNormalizedPosition = 0;
                yield return Frames(3); Canvas.ForceUpdateCanvases();
                // Width 2560 opens the picker with a queued mouse click, and width 640 switches to
                // browser mobile and taps. Any other size calls the button callback directly.
                if(size.x==2560)
                {
                    mouse = InputSystem.AddDevice<Mouse>();
                    yield return PremiumCompactMouse003(mouse,assign.transform as RectTransform,UnityEngine.InputSystem.LowLevel.MouseButton.Left);
                }
                else if(size.x==640)
                {
                    Controls.SetBrowserMobile(true); touch=InputSystem.AddDevice<Touchscreen>(); yield return PremiumUiTap001(touch,assign.transform as RectTransform);
                }
                else assign.onClick.Invoke();
                yield return Frames(3); Canvas.ForceUpdateCanvases();
                CoreUiPanelBounds(screen.transform.Find("SafeArea/LayoutPanel") as RectTransform,context+" picker");
                int options = 0;
                foreach(Button candidate in screen.GetComponentsInChildren<Button>(true))
                    if(candidate.gameObject.activeInHierarchy && candidate.name.StartsWith("AssignTarget_")) { options++; Rect bounds=Hud.RenderedBounds(candidate.transform as RectTransform); Check(bounds.height>=44,context+" control target has at least 44 physical pixels"); Check(candidate.GetComponentInChildren<Text>().text.Contains("PC ") && candidate.GetComponentInChildren<Text>().text.Contains("PAD "),context+" target shows both device controls"); }
                Check(options==7,context+" picker includes all seven combat controls");
                ScrollRect ledgerScroll = screen.GetComponentInChildren<ScrollRect>();
                Check(ledgerScroll!=null && ledgerScroll.verticalScrollbar!=null,context+" picker provides the existing visible overflow scrollbar");
                Check(screen.HandleControllerInput(),context+" modal consumes parent tree shortcuts");
                yield return Shot("hud_assign_picker_"+hero.kind+"_"+size.x+"x"+size.y,true);
                if(size.x==2560)
                {
                    // Resize while this exact target is modal. Ownership, focus,
                    // reachable text and the unchanged build must survive.
                    string beforeResize = Json.Write(hero.tree.Snapshot());
                    // The resolution is changed to 844x390 while the picker is open. Ownership,
                    // focus and assignments must stay the same, and the original size is restored
                    // afterwards.
                    Screen.SetResolution(844,390,false); yield return Frames(8); Canvas.ForceUpdateCanvases();
                    Check(HudLayoutScreen.Active==screen && EventSystem.current?.currentSelectedGameObject!=null && EventSystem.current.currentSelectedGameObject.transform.IsChildOf(screen.transform),context+" resize retains picker ownership and modal focus");
                    Check(HudAssignmentButton004(screen,"AssignTarget_core")!=null && Json.Write(hero.tree.Snapshot())==beforeResize,context+" resize retains current picker and leaves assignments unchanged");
                    CoreUiPanelBounds(screen.transform.Find("SafeArea/LayoutPanel") as RectTransform,context+" resized picker");
                    Screen.SetResolution(size.x,size.y,false); yield return Frames(8); Canvas.ForceUpdateCanvases();
                }
                string unchanged = Json.Write(hero.tree.Snapshot());
                // Escape is pressed and then released through a default state, so a held key does
                // not carry into the next Tick.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Escape)); InputSystem.Update(); Controls.Tick();
                Check(screen.HandleControllerInput() && HudLayoutScreen.Active==screen,context+" Escape cancels the picker and keeps the layout editor open");
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState)); InputSystem.Update(); Controls.Tick(); yield return Frames(3);
                Check(Json.Write(hero.tree.Snapshot())==unchanged && EventSystem.current?.currentSelectedGameObject?.name=="Reassign_core",context+" cancel keeps assignments and restores the ability focus");
                // B cancels the picker without closing the layout or mutating the tree.
                HudAssignmentButton004(screen,"Reassign_core").onClick.Invoke(); yield return Frames(3);
                InputSystem.QueueStateEvent(pad, new GamepadState().WithButton(GamepadButton.B,true)); InputSystem.Update(); Controls.Tick();
                Check(screen.HandleControllerInput() && HudLayoutScreen.Active==screen,context+" controller B cancels only the picker");
                InputSystem.QueueStateEvent(pad, new GamepadState()); InputSystem.Update(); Controls.Tick(); yield return Frames(3);
                // Exercise focused-button confirmation rather than calling the
                // target directly, then apply the actual chosen occupied control.
                HudAssignmentButton004(screen,"Reassign_core").onClick.Invoke(); yield return Frames(3);
                // The target is Skill1 unless Core already uses Skill1, in which case it is
                // Skill2. This way the target always differs from the current control and holds
                // another ability, which is recorded as displaced.
                Act previous = hero.tree.ControlFor(Act.Core), targetControl = previous==Act.Skill1 ? Act.Skill2 : Act.Skill1, displaced = hero.tree.AbilityFor(targetControl);
                Button target = HudAssignmentButton004(screen,"AssignTarget_"+SkillHudLayout.Id(targetControl));
                Check(target!=null && target.IsInteractable(),context+" explicit target is selectable"); if(target==null) yield break;
                EventSystem.current?.SetSelectedGameObject(target.gameObject);
                // A is held for two frames and then released while the target is selected, so the
                // assignment goes through UI submission, not a direct call.
                yield return Frames(3); InputSystem.QueueStateEvent(pad, new GamepadState().WithButton(GamepadButton.A,true)); yield return Frames(2); InputSystem.QueueStateEvent(pad, new GamepadState()); yield return Frames(3);
                Check(hero.tree.ControlFor(Act.Core)==targetControl && hero.tree.ControlFor(displaced)==previous,context+" selection directly swaps the chosen occupied control");
                Check(HudLayoutScreen.Active==screen && EventSystem.current?.currentSelectedGameObject?.name=="Reassign_core",context+" applied assignment returns focus to the selected ability");
                Check(HudBuildState004(hero.tree)==build && hero.tree.Points()==points && hero.resource==resource && hero.CoreConfigured(hero.CoreSelected).cost==cost,context+" selection preserves build, points and cost");
                bool cooldownsUnchanged=true; for(int i=0;i<cooldowns.Length;i++) cooldownsUnchanged &= cooldowns[i]==hero.cooldowns[i]; Check(cooldownsUnchanged,context+" cooldown ownership is unchanged");
                // The tree is rebuilt from the stored loadout, so the check reads what was saved,
                // not the live tree.
                SkillTree reloaded = new SkillTree(hero.kind){ level=hero.level }; reloaded.Restore(J.Obj(J.Obj(Prefs.loadouts,hero.kind),"tree"));
                Check(Prefs.LastSaveSucceeded && reloaded.ControlFor(Act.Core)==targetControl,context+" existing immediate loadout save stores the new assignment");
                yield return Shot("hud_assign_applied_"+hero.kind+"_"+size.x+"x"+size.y,true);
                Log("HUD_DIRECT_UI "+context+" "+(size.x==2560?"queued mouse opening + live resize":size.x==640?"queued touch opening":"button-callback opening")+", queued Escape/B cancel and A selection, production assignment/save and focus checked; no hardware acceptance");
            }
            finally
            {
                InputSystem.RemoveDevice(keyboard); InputSystem.RemoveDevice(pad); Controls.Bot=savedBot;
                if(mouse!=null) InputSystem.RemoveDevice(mouse); if(touch!=null) InputSystem.RemoveDevice(touch); Controls.SetBrowserMobile(previousMobile);
                // The original tree is restored and saved again, so the swap does not stay in the
                // loadout. If the screen is still active, Build is invoked on it with a single
                // null argument.
                hero.tree.Restore(original); SaveLoadout(true); hud.Refresh(); if(HudLayoutScreen.Active==screen) CoreUiInvoke(screen,"Build",new object[1]);
            }
        }

        /// <summary>
        /// Each hero's key is formed from the first eight characters of its pin. A null pin or a
        /// pin whose length is not 64 is skipped, and nothing is revoked for that hero.
        /// </summary>
        void RevokeHumanFixtureCoverage005()
        {
            // Revocation removes stale atlas coverage; it is not approval.
            foreach(string kind005 in new[]{"codebreaker","lyra"}) { string pin005 = HumanGearGate005.PinFor(kind005); if(pin005!=null && pin005.Length==64) GearRendererRegistry004.Revoke(kind005+".modular005/"+pin005.Substring(0,8)); }
        }

        string HumanGearPhysical005(Hero h)
        {
            // Motion, facing, combat timing and health fields are gathered together with the
            // full-frame flag from the native gear snapshot.
            Dictionary<string,object> snapshot005=new Dictionary<string,object>{{"position",new[]{h.Position.x,h.Position.y}},{"velocity",new[]{h.velocity.x,h.velocity.y}},{"facing",new[]{h.facing.x,h.facing.y}},{"attack_facing",new[]{h.attackFacing.x,h.attackFacing.y}},{"cast_origin",new[]{h.CastOrigin.x,h.CastOrigin.y}},{"hp",h.hp},{"max_hp",h.maxHp},{"armor",h.armor},{"radius",h.radius},{"dead",h.dead},{"attack_anim",h.attackAnim},{"attack_length",h.attackLength},{"release_fraction",h.releaseFraction},{"stagger",h.stagger},{"impact_pause",h.impactPause},{"physical_full_frame",h.NativeHumanGearSnapshot005()["physical_full_frame"]}};
            // The result is a single JSON string, so two snapshots can be compared with ordinary
            // string equality.
            return Json.Write(snapshot005);
        }
    }
}
