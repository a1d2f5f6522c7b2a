/*
 * Runs a live self-test of the desktop HUD and world labels against the current hero. It reads
 * private Hud and WorldLabels members by reflection and saves their texts, layouts, lists and
 * preview objects. It then stages a potion notice, a dialogue card and a temporary gear pickup,
 * checks several layout rules and writes a screenshot. Nested finally blocks write the saved
 * values back, so a failed check or a throwing Invoke still leaves the HUD and label state as it
 * was. The local Snapshot and Restore helpers pair up by index with the saved arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        private void ReadabilityUiChecks3162()
        {
            Check(hero!=null&&hud!=null&&labels!=null,"readability3162 current hero/UI fixture exists");
            // The test stops here because the reflection reads below would dereference a missing
            // fixture.
            if(hero==null||hud==null||labels==null) return;
            // Every name looked up with these flags must match a private instance member exactly;
            // a miss gives null, and the later GetValue or Invoke then throws.
            const BindingFlags hidden=BindingFlags.Instance|BindingFlags.NonPublic;
            var compactField=typeof(Hud).GetField("compact",hidden);
            var toastField=typeof(Hud).GetField("toastText",hidden);
            var commsField=typeof(Hud).GetField("commsText",hidden);
            var speakerField=typeof(Hud).GetField("commsSpeaker",hidden);
            var layoutComms=typeof(Hud).GetMethod("LayoutDesktopComms",hidden);
            var layoutToast=typeof(Hud).GetMethod("LayoutDesktopToast3162",hidden);
            var captureHud=typeof(WorldLabels).GetMethod("CaptureDesktopHud2653",hidden);
            var refreshPreview=typeof(WorldLabels).GetMethod("RefreshLootPreview",hidden);
            var captions=typeof(WorldLabels).GetField("captionBounds",hidden).GetValue(labels) as List<Rect>;
            bool compact=(bool)compactField.GetValue(hud);
            var toastText=(UnityEngine.UI.Text)toastField.GetValue(hud);
            var commsText=(UnityEngine.UI.Text)commsField.GetValue(hud);
            var speakerText=(UnityEngine.UI.Text)speakerField.GetValue(hud);
            string oldToast=toastText.text, oldComms=commsText.text, oldSpeaker=speakerText.text;
            Color oldToastColor=toastText.color;
            RectTransform toastPanel=hud.ToastPanel, commsPanel=hud.CommsPanel;
            var hudRects=new[]{toastPanel,commsPanel,commsText.rectTransform,speakerText.rectTransform};
            var hudLayout=hudRects.Select(Snapshot).ToArray();
            bool toastActive=toastPanel.gameObject.activeSelf, commsActive=commsPanel.gameObject.activeSelf;
            // The list is copied because the test clears and refills it; the copy is what the
            // finally block puts back.
            Rect[] oldCaptions=captions.ToArray();
            Pickup oldInspected=labels.InspectedLoot;
            var triggers=(List<Rect>)typeof(WorldLabels).GetField("desktopHudTriggers2653",hidden).GetValue(labels);
            var occupied=(List<Rect>)typeof(WorldLabels).GetField("desktopHudOccupied2653",hidden).GetValue(labels);
            Rect[] oldTriggers=triggers.ToArray(), oldOccupied=occupied.ToArray();
            var comparisons=(Dictionary<Pickup,GearCompare.Result>)typeof(WorldLabels).GetField("lootComparisons",hidden).GetValue(labels);
            var oldComparisons=comparisons.ToArray();
            // The preview references are kept by field name so the finally block can reassign the
            // original objects even if RefreshLootPreview swaps them.
            var previewFields=new[]{"lootPreview","lootPreviewTitle","lootPreviewBody"}.ToDictionary(n=>n,n=>typeof(WorldLabels).GetField(n,hidden));
            var previewValues=previewFields.ToDictionary(pair=>pair.Key,pair=>pair.Value.GetValue(labels));
            var preview=previewValues["lootPreview"] as UnityEngine.UI.Image;
            bool previewActive=preview!=null&&preview.gameObject.activeSelf;
            // Passing true includes inactive children, and the preview's own RectTransform is part
            // of the result, so its layout is saved too.
            RectTransform[] previewRects=preview!=null?preview.GetComponentsInChildren<RectTransform>(true):new RectTransform[0];
            var previewLayout=previewRects.Select(Snapshot).ToArray();
            UnityEngine.UI.Text[] previewTexts=preview!=null?preview.GetComponentsInChildren<UnityEngine.UI.Text>(true):new UnityEngine.UI.Text[0];
            var previewStyle=previewTexts.Select(text=>(content:text.text,size:text.fontSize,color:text.color)).ToArray();
            // The throwaway pickup copies the hero's equipped body item and stands at the hero's
            // position, so the comparison preview has real gear to show near the hero.
            var tempLoot=new GameObject("Readability3162TemporaryLoot");
            var pickup=tempLoot.AddComponent<Pickup>();
            pickup.kind="equipment";
            pickup.item=hero.equipped["body"];
            pickup.rarity=pickup.item.rarity;
            pickup.Position=hero.Position;
            // The timers are boxed before any layout call and compared later with object.Equals,
            // so layout methods must not touch them.
            var timers=new[]{"toastTime","commsTime"}.ToDictionary(n=>n,n=>typeof(Hud).GetField(n,hidden).GetValue(hud));
            try
            {
                compactField.SetValue(hud,false);
                toastText.color=V.A(toastText.color,1f);
                toastText.text="POTION USED / Health restored";
                commsText.text="Stay focused. The route is open; keep moving toward the next objective.";
                speakerText.text="LYRA";
                toastPanel.gameObject.SetActive(true);
                commsPanel.gameObject.SetActive(true);
                // The comms card is laid out first so its final bounds exist when the toast layout
                // runs.
                layoutComms.Invoke(hud,null);
                // The toast gets a fixed start position, so the overlap check depends on
                // LayoutDesktopToast3162 placing it, not on wherever it was before.
                toastPanel.anchoredPosition=new Vector2(0f,-144f);
                layoutToast.Invoke(hud,null);
                Check(!Hud.DesktopBounds3162(toastPanel).Overlaps(Hud.DesktopBounds3162(commsPanel)),"readability3162 potion notice clears dialogue");
                foreach(var timer in timers)
                    Check(object.Equals(typeof(Hud).GetField(timer.Key,hidden).GetValue(hud),timer.Value),"readability3162 layout preserves "+timer.Key);
                // Captions are emptied so the count check after the screenshot sees only what the
                // gear preview placement reserved.
                captions.Clear();
                captureHud.Invoke(labels,new object[]{false,hero,cam});
                refreshPreview.Invoke(labels,new object[]{pickup});
                var shownPreview=typeof(WorldLabels).GetField("lootPreview",hidden).GetValue(labels) as UnityEngine.UI.Image;
                bool previewClear=shownPreview!=null&&shownPreview.gameObject.activeSelf&&!Hud.DesktopBounds3162(shownPreview.rectTransform).Overlaps(Hud.DesktopBounds3162(commsPanel));
                Check(previewClear,"readability3162 actual gear comparison clears dialogue");
                // Canvas layout is flushed so the screenshot shows the staged texts and positions.
                Canvas.ForceUpdateCanvases();
                Texture2D shot=RenderScreenshot(true);
                try
                {
                    File.WriteAllBytes(Path.Combine(OutDir(),"readability031_notice_gear_dialogue.png"),shot.EncodeToPNG());
                }
                finally
                {
                    // The inner finally frees the texture even when encoding or writing the file
                    // throws.
                    Destroy(shot);
                }
                Log("CAPTURED readability031_notice_gear_dialogue");
                Check(captions.Count>0,"readability3162 actual gear placement reserves its final rectangle");
                bool heroVisible=hud.DesktopHeroBounds3699(out Rect heroScreen);
                Check(heroVisible,"desktop caption regression has a visible hero body");
                if(heroVisible)
                {
                    var canvas=(RectTransform)typeof(WorldLabels).GetField("canvas",hidden).GetValue(labels);
                    Vector2 min=UI.ScreenToCanvas(canvas,heroScreen.min);
                    Vector2 max=UI.ScreenToCanvas(canvas,heroScreen.max);
                    Rect heroRect=Rect.MinMaxRect(min.x,min.y,max.x,max.y);
                    Vector2 anchor=UI.WorldToCanvas(canvas,cam,hero.Position);
                    var size=new Vector2(144f,24f);
                    // Worked case: with size 144 by 24, desired y is anchor.y minus 14, so the
                    // first box spans anchor.y-26 to anchor.y-2.
                    var desired=new Vector2(heroRect.center.x,anchor.y-size.y*.5f-2f);
                    var first=new Rect(desired-size*.5f,size);
                    // The naive stack moves up by 24+6=30, to anchor.y+4 through anchor.y+28. The
                    // next check requires this to hit the hero, so the test only passes when
                    // PlaceCaption must actually avoid the body.
                    var stacked=new Rect(first.position+Vector2.up*(size.y+6f),size);
                    Check(stacked.Overlaps(heroRect),"ordinary upward stacking would cross the hero");
                    captions.Clear();
                    captions.Add(first);
                    // PlaceCaption sees the first box already reserved, so it must choose a second
                    // spot that clears both it and the hero.
                    var placed=(Vector2)typeof(WorldLabels).GetMethod("PlaceCaption",hidden).Invoke(labels,new object[]{desired,size.x,size.y,hero,cam,1f});
                    // A pass needs exactly one new reservation, clear of the hero, whose centre
                    // lies within 0.01 of the returned position.
                    bool clear=captions.Count==2&&!captions[1].Overlaps(heroRect)&&(captions[1].center-placed).sqrMagnitude<.0001f;
                    Check(clear,"desktop caption stacks clear of the projected hero and reserves the final box");
                }
                Vector2 commsSize=commsPanel.sizeDelta;
                try
                {
                    // The card is made twice the screen height in canvas units; for example, a
                    // 1080-pixel screen at scale factor 1 gives 2160. Mathf.Max keeps a zero scale
                    // factor from dividing by zero.
                    commsPanel.sizeDelta=new Vector2(commsPanel.sizeDelta.x,Screen.height/Mathf.Max(.01f,hud.root.GetComponentInParent<Canvas>().scaleFactor)*2f);
                    layoutToast.Invoke(hud,null);
                    float noticeBottom=Hud.DesktopBounds3162(toastPanel).yMin;
                    // Even with an overfull card, the notice's lower edge must stay about 8 units
                    // above the bottom of the safe area; 7.99 allows for float error.
                    Check(noticeBottom>=Screen.safeArea.yMin+7.99f,"readability3162 overfull layout retains visible notice");
                }
                finally
                {
                    commsPanel.sizeDelta=commsSize;
                }
                Quaternion commsRotation=commsPanel.localRotation;
                try
                {
                    // At 45 degrees the card's corners stick out past its unrotated rectangle, so
                    // the bounds must follow the rotation.
                    commsPanel.localRotation=Quaternion.Euler(0f,0f,45f);
                    Rect bounds=Hud.DesktopBounds3162(commsPanel);
                    var corners=new Vector3[4];
                    commsPanel.GetWorldCorners(corners);
                    foreach(var corner in corners)
                    {
                        // A null camera treats world positions as screen positions, matching a
                        // screen-space overlay canvas.
                        Vector2 screen=RectTransformUtility.WorldToScreenPoint(null,corner);
                        // Each of the four corners must fall inside the computed bounds, with 0.01
                        // of tolerance.
                        Check(screen.x>=bounds.xMin-.01f&&screen.x<=bounds.xMax+.01f&&screen.y>=bounds.yMin-.01f&&screen.y<=bounds.yMax+.01f,"readability3162 rotated card corner is enclosed");
                    }
                }
                finally
                {
                    commsPanel.localRotation=commsRotation;
                }
            }
            finally
            {
                // Destroy takes effect only at the end of the frame, so the object is deactivated
                // first to stop it acting in the meantime.
                tempLoot.SetActive(false);
                Destroy(tempLoot);
                try
                {
                    var currentPreview=previewFields["lootPreview"].GetValue(labels) as UnityEngine.UI.Image;
                    // With no preview before the test, any preview now present was built by the
                    // refresh and is removed rather than left behind.
                    if(preview==null&&currentPreview!=null)
                    {
                        currentPreview.gameObject.SetActive(false);
                        Destroy(currentPreview.gameObject);
                    }
                    foreach(var field in previewFields) field.Value.SetValue(labels,previewValues[field.Key]);
                    // Layouts and text styles are restored by index into the arrays captured at
                    // the start, so those arrays must stay in the same order.
                    for(int n=0;n<previewRects.Length;n++) Restore(previewRects[n],previewLayout[n]);
                    for(int n=0;n<previewTexts.Length;n++)
                    {
                        previewTexts[n].text=previewStyle[n].content;
                        previewTexts[n].fontSize=previewStyle[n].size;
                        previewTexts[n].color=previewStyle[n].color;
                    }
                    if(preview!=null) preview.gameObject.SetActive(previewActive);
                    // Restores the inspected loot that the preview refresh may have changed.
                    typeof(WorldLabels).GetProperty("InspectedLoot",hidden).SetValue(labels,oldInspected);
                }
                finally
                {
                    // This inner finally restores the HUD and the label lists even if the preview
                    // restore above throws.
                    compactField.SetValue(hud,compact);
                    toastText.text=oldToast;
                    commsText.text=oldComms;
                    speakerText.text=oldSpeaker;
                    toastText.color=oldToastColor;
                    for(int n=0;n<hudRects.Length;n++) Restore(hudRects[n],hudLayout[n]);
                    toastPanel.gameObject.SetActive(toastActive);
                    commsPanel.gameObject.SetActive(commsActive);
                    // The lists are cleared and refilled in place because WorldLabels keeps using
                    // these same list instances.
                    captions.Clear();
                    captions.AddRange(oldCaptions);
                    triggers.Clear();
                    triggers.AddRange(oldTriggers);
                    occupied.Clear();
                    occupied.AddRange(oldOccupied);
                    comparisons.Clear();
                    foreach(var entry in oldComparisons) comparisons.Add(entry.Key,entry.Value);
                }
            }
            Log("TEST: readability3162 current desktop notice/gear dialogue checks");

            (Vector2 anchorMin,Vector2 anchorMax,Vector2 pivot,Vector2 position,Vector2 size,Quaternion rotation) Snapshot(RectTransform rt)
            {
                // Captures the six properties that the layout calls and the test itself change on
                // a RectTransform.
                return (rt.anchorMin,rt.anchorMax,rt.pivot,rt.anchoredPosition,rt.sizeDelta,rt.localRotation);
            }

            void Restore(RectTransform rt,(Vector2 anchorMin,Vector2 anchorMax,Vector2 pivot,Vector2 position,Vector2 size,Quaternion rotation) saved)
            {
                // Anchors and pivot are set before position and size, because anchoredPosition and
                // sizeDelta are measured against them.
                rt.anchorMin=saved.anchorMin;
                rt.anchorMax=saved.anchorMax;
                rt.pivot=saved.pivot;
                rt.anchoredPosition=saved.position;
                rt.sizeDelta=saved.size;
                rt.localRotation=saved.rotation;
            }
        }
    }
}
