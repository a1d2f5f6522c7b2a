/*
 * Plays one story scene as a full-screen overlay. Play builds the UI under a canvas, loads the
 * scene's dialogue lines and a validated list of art frames, then shows one line at a time. Update
 * runs the typewriter reveal, the crossfade and slow zoom of the background art, and keyboard and
 * gamepad input, and re-runs the layout when the screen changes. Advance first completes a partly
 * revealed line and then moves on. Finish runs from the last line, the skip button or a held skip
 * key, and invokes the completion callback once. Internal capture methods let a caller reveal,
 * advance or skip a line and verify the layout before a screenshot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace SeltaVik
{
/// <summary>
/// Switches between a desktop layout and a compact side-panel layout with a scrollable body,
/// depending on screen size.
/// </summary>
public class Cutscene : MonoBehaviour
{
    Game game;
    string storyId;
    Action done;
    List<Dictionary<string, object>> lines;
    /// <summary>
    /// Pairs of the dialogue index where a frame starts and its resource name without extension, in
    /// strictly ascending line order; empty when the scene falls back to per-line shots.
    /// </summary>
    List<(int line,string file)> frames;
    int index;
    /// <summary>
    /// reveal counts visible characters as a float. guard is a time in seconds during which Advance
    /// is ignored. artAge is the time in seconds since the current art arrived and drives the slow
    /// zoom.
    /// </summary>
    float reveal, guard = 0.35f, artAge;
    /// <summary>
    /// Alpha of artA from 0 to 1; it starts at 1 so art shown without a transition is fully
    /// visible.
    /// </summary>
    float crossfade = 1f;
    /// <summary>
    /// Seconds the skip key or button has been held without release; reaching 0.8 finishes the
    /// scene.
    /// </summary>
    float skipHold;
    /// <summary>
    /// Set once the scene ends, so Update stops and Finish cannot invoke the callback twice.
    /// </summary>
    bool ended;
    /// <summary>
    /// Shared by all instances and loaded on the first Frames call only.
    /// </summary>
    static Dictionary<string, object> manifest;
    /// <summary>
    /// artA holds the current plate and artB the previous one, which fades out behind it.
    /// </summary>
    RawImage artA,artB;
    Image portrait;
    Text title,speaker,body,progress,hint;
    Button next,skip016;
    RectTransform stage016,bodyViewport016,bodyContent016;
    Image dialogue016;
    Canvas layoutCanvas016;
    ScrollRect bodyScroll016;
    ButtonGlyph009 padGlyphA016,padGlyphB016;
    Text padContinue016,padSkip016;
    /// <summary>
    /// padHintLayoutDirty016 starts true so the first SetPadHints016 call always applies its state.
    /// </summary>
    bool compact016,layoutReady016,touchHint016,padHintsVisible016,padHintLayoutDirty016 = true;
    /// <summary>
    /// Screen size, safe area and canvas scale from the last layout pass, used to detect changes.
    /// </summary>
    Vector2Int layoutSize016;
    Rect layoutSafe016;
    float layoutScale016;
    string currentArt="";
    string sceneTitle="";
    public string SceneId{get{return storyId;}}

    /// <summary>
    /// Clamps the start line into range; with no lines, Max(0,-1) gives index 0 and Finish runs
    /// without ShowLine. Frames is computed after lines because anchors search them, and Build must
    /// run before ShowLine writes into the texts.
    /// </summary>
    public static Cutscene Play(Game g,Transform canvas,string id,int startLine,Action onDone)
    {
        var rt=UI.Rect(canvas,"Cutscene");
        UI.Fill(rt);var c=rt.gameObject.AddComponent<Cutscene>();
        c.game=g;c.storyId=id;c.done=onDone;c.lines=NarrativeCatalog.Scene(id,g.chosen);c.index=Mathf.Clamp(startLine,0,Mathf.Max(0,c.lines.Count-1));c.frames=Frames(id,g.chosen,c.lines);
        c.Build(rt);
        if(c.lines.Count==0)c.Finish();else c.ShowLine();
        return c;
    }

    /// <summary>
    /// Picks the route branch by hero ("skypoint" for codebreaker, otherwise "main") and then by
    /// scene id. Any failure returns an empty list, so ArtFor falls back to each line's own shot.
    /// </summary>
    public static List<(int line,string file)> Frames(string id,string hero,List<Dictionary<string,object>> dialogue)
    {
        var result=new List<(int line,string file)>();
        if(manifest==null)manifest=J.Obj(Json.LoadAny("story/cinematic50/frames"));
        var route=J.Obj(J.Obj(J.Obj(manifest,"routes"),hero=="codebreaker"?"skypoint":"main"),id);
        // A route flagged for review yields no frames for heroes missing from its reviewed list.
        if(J.B(route,"require_visual_review",false)&&!J.Strings(J.Get(route,"reviewed_heroes")).Contains(hero))return result;
        // "seltavik" and "codebreaker" share the route's frames. Every other hero needs its
        // own entry under "variants".
        foreach(object entry in (hero=="seltavik"||hero=="codebreaker")?J.Arr(route,"frames"):J.Arr(J.Obj(route,"variants"),hero))
        {
            // Entries without an anchor keep their stored line number as it is.
            var f=J.Obj(entry);int line=J.I(f,"line",-1);
            // An anchor discards the stored line and takes the first dialogue line that meets
            // every condition given: the hero as speaker, a named speaker, a shot, or a text
            // prefix.
            if(J.Has(f,"anchor")){var a=J.Obj(f,"anchor");line=-1;
                for(int i=0;i<dialogue.Count;i++){var d=dialogue[i];
                    if(J.B(a,"selected_hero",false)&&J.S(d,"who","")!=hero)continue;
                    if(J.Has(a,"speaker")&&J.S(d,"who","")!=J.S(a,"speaker",""))continue;
                    if(J.Has(a,"shot")&&J.S(d,"shot","")!=J.S(a,"shot",""))continue;
                    if(J.Has(a,"text_prefix")&&!J.S(d,"text","").StartsWith(J.S(a,"text_prefix","")))continue;
                    line=i;break;
                }
                // An anchor that matches nothing is skipped when optional; otherwise the whole
                // frame list is dropped.
                if(line<0){if(J.B(f,"optional",false))continue;return new List<(int,string)>();}
            }
            // The extension is stripped because Resources.Load paths omit it.
            result.Add((line,J.S(f,"file","").Replace(".png","")));
        }
        if(result.Count<2||(result[0].line!=0&&id!="prologue"))return new List<(int,string)>();
        for(int i=1;i<result.Count;i++)if(result[i].line<=result[i-1].line)return new List<(int,string)>();
        return result;
    }

    string ArtFor(int line)
    {
        if(frames.Count>0){string selected="";foreach(var f in frames)if(f.line<=line)selected=f.file;
            if(selected=="prologue58_everyday_city")return "story/cast_consistency/"+selected;
            if(selected.Length>0)return "story/cinematic50/"+selected;}
        // When no frame applies, the line's shot is used; without a shot the current art stays on
        // screen.
        string shot=J.S(lines[line],"shot","");
        return shot.Length>0?"story/"+shot:currentArt;
    }

    /// <summary>
    /// Builds the desktop arrangement directly, then forces a layout pass so a compact screen
    /// switches at once.
    /// </summary>
    void Build(RectTransform root)
    {
        layoutCanvas016=root.GetComponentInParent<Canvas>();
        touchHint016=Controls.CompactMobile||Prefs.touchControls==1;
        var info=NarrativeCatalog.SceneInfo(storyId);Color accent=V.Hex(J.S(info,"accent","e5bb79"));
        UI.Fill(UI.Image(root,Art.Square,V.Hex("05090e"),"Shade",true).rectTransform);
        var stage=stage016=UI.Rect(root,"Stage");
        stage.anchorMin=new Vector2(0,.25f);stage.anchorMax=new Vector2(1,.92f);
        stage.offsetMin=new Vector2(24,0);stage.offsetMax=new Vector2(-24,0);
        // artB is created first so that artA, the later sibling, draws on top of it.
        artB=Raw(stage,"ArtB");artA=Raw(stage,"ArtA");
        sceneTitle=J.S(info,"title",storyId.ToUpperInvariant());
        title=UI.Text(root,sceneTitle,30,accent,TextAnchor.MiddleLeft,true,"Title");
        UI.Place(title.rectTransform,new Vector2(0,1),new Vector2(46,-16),new Vector2(1400,50),new Vector2(0,1));
        UI.Outlined(title,new Color(0,0,0,.9f),2);
        var box=dialogue016=UI.Image(root,Art.Square,new Color(.035f,.04f,.055f,.94f),"Dialogue",false);
        box.rectTransform.anchorMin=new Vector2(0,0);box.rectTransform.anchorMax=new Vector2(1,.24f);
        box.rectTransform.offsetMin=new Vector2(28,16);box.rectTransform.offsetMax=new Vector2(-28,-6);
        UI.Outlined(box,V.A(UI.Gold,.45f),1.5f);
        portrait=UI.Image(box.transform,null,Color.white,"Portrait",false);portrait.preserveAspect=true;
        UI.Place(portrait.rectTransform,new Vector2(0,.5f),new Vector2(18,6),new Vector2(120,120),new Vector2(0,.5f));
        speaker=UI.Text(box.transform,"",24,UI.Gold,TextAnchor.UpperLeft,true,"Speaker");
        speaker.rectTransform.anchorMin=new Vector2(0,1);speaker.rectTransform.anchorMax=new Vector2(1,1);
        speaker.rectTransform.pivot=new Vector2(0,1);speaker.rectTransform.offsetMin=new Vector2(156,-46);speaker.rectTransform.offsetMax=new Vector2(-300,-12);
        body=UI.Text(box.transform,"",24,V.Hex("f0e6d7"),TextAnchor.UpperLeft,false,"Body");
        body.rectTransform.anchorMin=new Vector2(0,0);body.rectTransform.anchorMax=new Vector2(1,1);
        body.rectTransform.offsetMin=new Vector2(156,44);body.rectTransform.offsetMax=new Vector2(-300,-50);
        progress=UI.Text(box.transform,"",16,UI.Muted,TextAnchor.LowerLeft,false,"Progress");
        UI.Place(progress.rectTransform,new Vector2(0,0),new Vector2(156,12),new Vector2(160,26),new Vector2(0,0));
        hint=UI.Text(box.transform,"",15,UI.Muted,TextAnchor.LowerLeft,false,"Hint");
        UI.Place(hint.rectTransform,new Vector2(0,0),new Vector2(330,12),new Vector2(560,26),new Vector2(0,0));
        skip016=UI.Button(box.transform,"SKIP SCENE",Finish,18,"Skip");
        UI.Place(skip016.transform as RectTransform,new Vector2(1,0),new Vector2(-250,18),new Vector2(200,50),new Vector2(1,0));
        next=UI.Button(box.transform,"CONTINUE",Advance,20,"Next");
        UI.Place(next.transform as RectTransform,new Vector2(1,0),new Vector2(-24,18),new Vector2(210,50),new Vector2(1,0));
        // Gives keyboard and gamepad navigation a starting selection.
        EventSystem.current?.SetSelectedGameObject(next.gameObject);
        RefreshLayout016(true);
    }

    bool Compact016 { get { return Controls.CompactMobile||Screen.width<1100||Screen.height<620; } }
    /// <summary>
    /// Converts screen pixels to canvas units by dividing by the canvas scale; at scale 2 this
    /// gives 0.5, so Font016(16) is 8. The tiny floor avoids division by zero.
    /// </summary>
    float Units016 { get { return 1f/Mathf.Max(.0001f,layoutCanvas016!=null?layoutCanvas016.scaleFactor:1f); } }
    int Font016(int pixels) { return Mathf.CeilToInt(pixels*Units016); }
    /// <summary>
    /// Takes a rect in screen pixels with a bottom-left origin and places it from the top-left:
    /// with Screen.height 720 and yMax 700, the offset y is -20 pixels before scaling.
    /// </summary>
    void PlaceScreen016(RectTransform rt,Rect pixels){float s=Units016;UI.Place(rt,new Vector2(0,1),new Vector2(pixels.x,pixels.yMax-Screen.height)*s,pixels.size*s,new Vector2(0,1));}
    /// <summary>
    /// Positions from the parent's top-left corner, with all values given in screen pixels.
    /// </summary>
    void PlaceLocal016(RectTransform rt,float x,float top,float width,float height){float s=Units016;UI.Place(rt,new Vector2(0,1),new Vector2(x,-top)*s,new Vector2(width,height)*s,new Vector2(0,1));}

    /// <summary>
    /// Runs every frame but returns early unless compact mode, size, safe area or scale changed, or
    /// force is set.
    /// </summary>
    void RefreshLayout016(bool force=false)
    {
        bool compact=Compact016;
        var size=new Vector2Int(Screen.width,Screen.height);
        var safe=Screen.safeArea;
        float scale=layoutCanvas016!=null?layoutCanvas016.scaleFactor:1;
        if(!force&&layoutReady016&&compact==compact016&&size==layoutSize016&&safe==layoutSafe016&&Mathf.Approximately(scale,layoutScale016))return;
        layoutReady016=true;compact016=compact;layoutSize016=size;layoutSafe016=safe;layoutScale016=scale;
        // Any relayout moves the dialogue box, so the pad glyph row must be placed again.
        padHintLayoutDirty016=true;
        if(!compact){DesktopLayout016();return;}
        // An empty safe area falls back to the whole screen, and the next line clips it to the
        // screen.
        if(safe.width<1||safe.height<1)safe=new Rect(0,0,Screen.width,Screen.height);
        safe=Rect.MinMaxRect(Mathf.Max(0,safe.xMin),Mathf.Max(0,safe.yMin),Mathf.Min(Screen.width,safe.xMax),Mathf.Min(Screen.height,safe.yMax));
        // Leaves 12 pixels at each side; the height leaves 10 at the bottom and room for the
        // 26-pixel title row at the top.
        float total=safe.width-24,height=safe.height-52;
        // The panel takes 40% of the width within 292 to 350, then is capped so the stage keeps
        // 100 pixels, though never below 240. With a total of 800, 320 is used.
        float dialogueWidth=Mathf.Clamp(total*0.4f,292f,350f);
        dialogueWidth=Mathf.Min(dialogueWidth,Mathf.Max(240,total-100));
        Rect db=new Rect(safe.xMax-12-dialogueWidth,safe.yMin+10,dialogueWidth,height);
        PlaceScreen016(title.rectTransform,new Rect(safe.xMin+12,safe.yMax-34,total,26));
        title.fontSize=Font016(18);title.alignment=TextAnchor.MiddleLeft;title.verticalOverflow=VerticalWrapMode.Truncate;
        // The stage fills the width left of the panel, minus a 12-pixel gap.
        PlaceScreen016(stage016,new Rect(safe.xMin+12,safe.yMin+10,Mathf.Max(1,total-dialogueWidth-12),height));
        PlaceScreen016(dialogue016.rectTransform,db);
        PlaceLocal016(portrait.rectTransform,12,12,56,56);
        PlaceLocal016(speaker.rectTransform,80,12,dialogueWidth-92,38);
        speaker.fontSize=Font016(14);speaker.verticalOverflow=VerticalWrapMode.Truncate;
        PlaceLocal016(progress.rectTransform,80,50,dialogueWidth-92,20);
        progress.fontSize=Font016(12);progress.alignment=TextAnchor.MiddleLeft;
        // In compact mode the body lives inside a scroll view, because long lines may not fit the
        // narrow panel.
        EnsureBodyScroll016();
        bodyViewport016.gameObject.SetActive(true);
        body.transform.SetParent(bodyContent016,false);
        // The viewport starts 78 pixels down and ends 96 above the panel bottom, which leaves room
        // for the hint row and the buttons.
        PlaceLocal016(bodyViewport016,12,78,dialogueWidth-24,Mathf.Max(20,height-174));
        body.fontSize=Font016(16);body.verticalOverflow=VerticalWrapMode.Overflow;
        RefreshBodyExtent016(true);
        PlaceLocal016(hint.rectTransform,12,height-88,dialogueWidth-24,24);
        hint.fontSize=Font016(12);hint.alignment=TextAnchor.MiddleLeft;
        // Two buttons with 12-pixel margins and an 8-pixel gap exactly fill the panel width: 32
        // plus twice half.
        float half=(dialogueWidth-32)*0.5f;
        PlaceLocal016(skip016.transform as RectTransform,12,height-54,half,42);
        PlaceLocal016(next.transform as RectTransform,20+half,height-54,half,42);
        skip016.GetComponentInChildren<Text>().fontSize=Font016(16);next.GetComponentInChildren<Text>().fontSize=Font016(16);
        RefreshInputHint016();
    }

    /// <summary>
    /// Every property that the compact layout changes is reset here to the fixed values Build uses.
    /// </summary>
    void DesktopLayout016()
    {
        // Restore desktop geometry when resizing from mobile back to a large window.
        if(bodyViewport016!=null)bodyViewport016.gameObject.SetActive(false);
        // The body leaves the scroll content and goes back into the dialogue box.
        body.transform.SetParent(dialogue016.transform,false);
        stage016.anchorMin=new Vector2(0,.25f);stage016.anchorMax=new Vector2(1,.92f);
        stage016.offsetMin=new Vector2(24,0);stage016.offsetMax=new Vector2(-24,0);
        UI.Place(title.rectTransform,new Vector2(0,1),new Vector2(46,-16),new Vector2(1400,50),new Vector2(0,1));
        title.fontSize=30;title.verticalOverflow=VerticalWrapMode.Overflow;
        var box=dialogue016.rectTransform;
        box.anchorMin=new Vector2(0,0);box.anchorMax=new Vector2(1,.24f);
        box.offsetMin=new Vector2(28,16);box.offsetMax=new Vector2(-28,-6);
        UI.Place(portrait.rectTransform,new Vector2(0,.5f),new Vector2(18,6),new Vector2(120,120),new Vector2(0,.5f));
        speaker.rectTransform.anchorMin=new Vector2(0,1);speaker.rectTransform.anchorMax=new Vector2(1,1);
        speaker.rectTransform.pivot=new Vector2(0,1);speaker.rectTransform.offsetMin=new Vector2(156,-46);speaker.rectTransform.offsetMax=new Vector2(-300,-12);
        speaker.fontSize=24;speaker.verticalOverflow=VerticalWrapMode.Overflow;
        body.rectTransform.anchorMin=new Vector2(0,0);body.rectTransform.anchorMax=new Vector2(1,1);body.rectTransform.pivot=new Vector2(.5f,.5f);
        body.rectTransform.offsetMin=new Vector2(156,44);body.rectTransform.offsetMax=new Vector2(-300,-50);body.fontSize=24;
        UI.Place(progress.rectTransform,new Vector2(0,0),new Vector2(156,12),new Vector2(160,26),new Vector2(0,0));
        progress.fontSize=16;progress.alignment=TextAnchor.LowerLeft;
        UI.Place(hint.rectTransform,new Vector2(0,0),new Vector2(330,12),new Vector2(560,26),new Vector2(0,0));
        hint.fontSize=15;hint.alignment=TextAnchor.LowerLeft;
        UI.Place(skip016.transform as RectTransform,new Vector2(1,0),new Vector2(-250,18),new Vector2(200,50),new Vector2(1,0));
        UI.Place(next.transform as RectTransform,new Vector2(1,0),new Vector2(-24,18),new Vector2(210,50),new Vector2(1,0));
        skip016.GetComponentInChildren<Text>().fontSize=18;next.GetComponentInChildren<Text>().fontSize=20;
        SetPadHints016(false);
    }

    /// <summary>
    /// Creates the scroll view once and reuses it. The clear image stays a raycast target so touch
    /// drags reach the ScrollRect, and RectMask2D clips the overflow.
    /// </summary>
    void EnsureBodyScroll016()
    {
        if(bodyViewport016!=null)return;
        var viewportImage=UI.Image(dialogue016.transform,Art.Square,Color.clear,"StoryBodyViewport016",true);
        bodyViewport016=viewportImage.rectTransform;
        bodyViewport016.gameObject.AddComponent<RectMask2D>();
        bodyContent016=UI.Rect(bodyViewport016,"StoryBodyContent016");
        bodyScroll016=bodyViewport016.gameObject.AddComponent<ScrollRect>();
        bodyScroll016.viewport=bodyViewport016;
        bodyScroll016.content=bodyContent016;
        bodyScroll016.horizontal=false;
        bodyScroll016.vertical=true;
        bodyScroll016.movementType=ScrollRect.MovementType.Clamped;
        bodyScroll016.inertia=false;
        bodyScroll016.scrollSensitivity=24f*Units016;
        MenuScrollbars003.Attach(bodyScroll016,HeroUiTheme001.For(game.chosen));
    }

    /// <summary>
    /// Only acts in compact mode. The width is set first so that preferredHeight is measured at the
    /// final wrapping width.
    /// </summary>
    void RefreshBodyExtent016(bool reset)
    {
        if(!compact016||bodyViewport016==null||bodyContent016==null)return;
        float u=Units016,contentWidth=Mathf.Max(1,bodyViewport016.rect.width-14*u);
        UI.Place(body.rectTransform,new Vector2(0,1),Vector2.zero,new Vector2(contentWidth,1),new Vector2(0,1));
        float preferred=body.preferredHeight;
        // With a 200-pixel viewport, a preferred height of 260 gives 262-pixel content and enables
        // scrolling; a height of 150 keeps the content at 200 and disables it.
        bool needsScroll=preferred>bodyViewport016.rect.height+.5f*u;
        float contentHeight=needsScroll?preferred+2*u:bodyViewport016.rect.height;
        UI.Place(bodyContent016,new Vector2(0,1),Vector2.zero,new Vector2(contentWidth,contentHeight),new Vector2(0,1));
        body.rectTransform.sizeDelta=new Vector2(contentWidth,contentHeight);
        bodyScroll016.enabled=needsScroll;
        if(bodyScroll016.verticalScrollbar!=null)bodyScroll016.verticalScrollbar.interactable=bodyScroll016.enabled;
        // A normalized position of 1 is the top, so each new line starts scrolled up.
        if(reset)bodyScroll016.verticalNormalizedPosition=1;
    }

    /// <summary>
    /// Skips the work when visibility is unchanged and no relayout has happened. The glyph objects
    /// are created only the first time they are shown.
    /// </summary>
    void SetPadHints016(bool visible)
    {
        if(padHintsVisible016==visible&&!padHintLayoutDirty016)return;
        padHintsVisible016=visible;padHintLayoutDirty016=false;
        if(padGlyphA016==null&&visible)
        {
            Text a=UI.Text(dialogue016.transform,"A",16,UI.Gold,TextAnchor.MiddleCenter,false,"StoryPadA016");
            Text q=UI.Text(dialogue016.transform,"B",16,UI.Gold,TextAnchor.MiddleCenter,false,"StoryPadB016");
            padGlyphA016=ButtonGlyph009.Attach(a);padGlyphB016=ButtonGlyph009.Attach(q);
            padContinue016=UI.Text(dialogue016.transform,"Continue",14,UI.Muted,TextAnchor.MiddleLeft,false,"StoryPadContinue016");
            padSkip016=UI.Text(dialogue016.transform,"Hold to skip",14,UI.Muted,TextAnchor.MiddleLeft,false,"StoryPadSkip016");
        }
        if(padGlyphA016==null)return;
        var objects=new Graphic[]{padGlyphA016.Label,padGlyphA016.Background,padGlyphB016.Label,padGlyphB016.Background,padContinue016,padSkip016};
        for(int i=0;i<objects.Length;i++)objects[i].gameObject.SetActive(visible);
        if(!visible)return;
        // The row sits 88 pixels above the panel bottom, in the place of the hint text that
        // RefreshInputHint016 hides while this row shows.
        float width=dialogue016.rectTransform.rect.width/Units016,top=dialogue016.rectTransform.rect.height/Units016-88f;
        PlaceLocal016(padGlyphA016.Label.rectTransform,12,top,24,24);PlaceLocal016(padContinue016.rectTransform,42,top,width*.5f-48,24);
        float half=width*.5f;PlaceLocal016(padGlyphB016.Label.rectTransform,half,top,24,24);PlaceLocal016(padSkip016.rectTransform,half+30,top,width-half-42,24);
        padContinue016.fontSize=padSkip016.fontSize=Font016(14);
        padGlyphA016.Row("A",Font016(16),Units016);padGlyphB016.Row("B",Font016(16),Units016);
    }

    /// <summary>
    /// The touch wording is sticky: recent touch turns it on, and a key or mouse press without a
    /// pad turns it off.
    /// </summary>
    void RefreshInputHint016()
    {
        bool pad=Controls.UsingPhysicalPad||(Controls.Bot!=null&&Controls.Bot.displayPad);
        if(Controls.TouchRecent)touchHint016=true;
        else if(!pad&&((Keyboard.current!=null&&Keyboard.current.anyKey.wasPressedThisFrame)||(Mouse.current!=null&&Mouse.current.leftButton.wasPressedThisFrame)))touchHint016=false;
        if(compact016){
            // In compact mode with a pad, the glyph row replaces the text hint.
            SetPadHints016(pad);hint.enabled=!pad;
            hint.text=touchHint016?"Tap CONTINUE or SKIP SCENE":"Enter / Space: continue. Hold Esc: skip.";
        }else{
            SetPadHints016(false);hint.enabled=true;
            hint.text=pad?"A  Continue  /  Hold B to skip":"Enter / Space  Continue  /  Hold Esc to skip";
        }
    }

    /// <summary>
    /// Setting reveal to the full length makes the next Update draw the whole line.
    /// </summary>
    internal void RevealForCapture016(){reveal=J.S(lines[index],"text","").Length;}
    internal void ContinueForCapture016(){next.onClick.Invoke();}
    internal void SkipForCapture016(){skip016.onClick.Invoke();}
    internal int CharacterCount016{get{return J.S(lines[index],"text","").Length;}}

    /// <summary>
    /// The callback receives a pass flag and a message for each check. The layout is refreshed
    /// first so the checks see the current geometry.
    /// </summary>
    internal void CheckCaptureLayout016(Action<bool,string> check)
    {
        Canvas.ForceUpdateCanvases();RefreshLayout016();
        // The loaded texture name must equal the last path segment of the art chosen for the
        // current line.
        check(artA.texture!=null&&artA.texture.name==ArtFor(index).Substring(ArtFor(index).LastIndexOf('/')+1),"story016 actual loaded texture matches current line resource "+ArtFor(index));
        check(artA.color.a>=.999f&&crossfade>=.999f,"story016 final current plate crossfade is fully visible");
        check(reveal>=J.S(lines[index],"text","").Length,"story016 full subtitle revealed before screenshot");
        Rect sz=Screen.safeArea;RectTransform[] actions=new RectTransform[]{next.transform as RectTransform,skip016.transform as RectTransform};
        foreach(var a in actions){
            Rect r=Hud.RenderedBounds(a);
            // Bounds may exceed the safe area by 1 pixel to allow for rounding.
            check(r.xMin>=sz.xMin-1&&r.yMin>=sz.yMin-1&&r.xMax<=sz.xMax+1&&r.yMax<=sz.yMax+1,
                "story016 actual action safe bounds "+a.name+" "+r);
            check(a.GetComponent<Image>().raycastTarget&&a.GetComponent<Button>().interactable,
                "story016 actual action raycast/interactable "+a.name);
            EventSystem es=EventSystem.current;
            if(es!=null){
                var data=new PointerEventData(es){position=r.center};
                var hits=new List<RaycastResult>();es.RaycastAll(data,hits);
                // The top raycast hit at the button centre must belong to that same button, so
                // nothing covers it.
                check(hits.Count>0&&hits[0].gameObject.GetComponentInParent<Button>()==a.GetComponent<Button>(),
                    "story016 actual top UI raycast reaches action centre "+a.name);
            }else check(false,"story016 actual EventSystem available");
            if(compact016)check(r.height>=41.9f,"story016 compact action >=42px "+a.name);
        }
        if(compact016){
            check(body.fontSize/Units016>=15.9f,"story016 compact subtitle >=16px");
            check(!body.raycastTarget&&bodyViewport016.GetComponent<Image>().raycastTarget,
                "story016 subtitle remains passive and real overflow viewport accepts touch dragging");
            check(body.preferredHeight<=bodyViewport016.rect.height+.5f*Units016||bodyScroll016.enabled,
                "story016 subtitle fully visible or scrollable at real font size");
            check(!Hud.RenderedBounds(next.transform as RectTransform).Overlaps(Hud.RenderedBounds(skip016.transform as RectTransform)),
                "story016 compact actions do not overlap");
            RectTransform[] content=new RectTransform[]{stage016,dialogue016.rectTransform,title.rectTransform,portrait.rectTransform,bodyViewport016};
            foreach(var r in content){Rect b=Hud.RenderedBounds(r);
                check(b.xMin>=sz.xMin-1&&b.yMin>=sz.yMin-1&&b.xMax<=sz.xMax+1&&b.yMax<=sz.yMax+1,"story016 actual compact content safe bounds "+r.name+" "+b);}
        }
    }

    /// <summary>
    /// The image starts transparent and centred, and Fit sizes it every frame.
    /// </summary>
    static RawImage Raw(RectTransform parent,string name)
    {
        var go=new GameObject(name,typeof(RectTransform));go.transform.SetParent(parent,false);
        var raw=go.AddComponent<RawImage>();raw.raycastTarget=false;var rt=(RectTransform)go.transform;
        rt.anchorMin=rt.anchorMax=new Vector2(.5f,.5f);raw.color=new Color(1,1,1,0);
        return raw;
    }

    /// <summary>
    /// The texture is reloaded only when the art path changes. A failed load still records the
    /// path, so it is not retried on every line and the old plate stays visible.
    /// </summary>
    void ShowLine()
    {
        var line=lines[index];
        string art=ArtFor(index);
        if(art!=currentArt){var tex=Resources.Load<Texture2D>(art);
            if(tex!=null){
                // The replaced background stays behind as the second playing transition buffer.
                artB.texture=artA.texture;artB.color=Color.white;artA.texture=tex;
                // Restarting the crossfade and the zoom makes the new plate fade in over the old
                // one.
                crossfade=0;artAge=0;
            }
            currentArt=art;
        }
        title.text=J.S(line,"title",sceneTitle);
        string who=J.S(line,"who","narrator");
        portrait.sprite=NarrativeCatalog.Portrait(who);portrait.enabled=portrait.sprite!=null;
        speaker.text=NarrativeCatalog.Speaker(who);body.text=J.S(line,"text","");
        // The short guard stops a press that is still held from skipping the new line. The
        // progress text reads, for example, "03  /  12".
        reveal=0;guard=.16f;progress.text=(index+1).ToString("00")+"  /  "+lines.Count.ToString("00");
        // The last line gets a scene-specific label, and the index is stored in Prefs.storyLine.
        UI.SetLabel(next,index<lines.Count-1?"CONTINUE":ContinueLabel());Prefs.storyLine=index;
        RefreshBodyExtent016(true);
    }

    /// <summary>
    /// Fixed scene ids are checked first, then the game's own label, then the resume flag; the
    /// default is "NEXT CHAPTER".
    /// </summary>
    string ContinueLabel()
    {
        switch(storyId){case "ending":return "VIEW CREDITS";case "credits":return "CONTINUE";case "overclock_unlock":return "FINISH";}
        string meeting=game!=null?game.ContinueLabel1634(storyId):null;
        if(meeting!=null)return meeting;
        if(J.B(NarrativeCatalog.SceneInfo(storyId),"resume",false)||storyId=="carnage_intro")return "RETURN TO GAME";
        return "NEXT CHAPTER";
    }

    /// <summary>
    /// Fits the texture inside its parent while keeping its aspect: a 2000x1000 texture in a
    /// 1000x500 stage gets fit 0.5 and measures 1000x500 before scale.
    /// </summary>
    void Fit(RawImage image,float scale)
    {
        if(image.texture==null)return;var max=((RectTransform)image.transform.parent).rect.size;
        float fit=Mathf.Min(max.x/image.texture.width,max.y/image.texture.height);
        image.rectTransform.sizeDelta=new Vector2(image.texture.width,image.texture.height)*fit*scale;
    }

    void Update()
    {
        // The layout still follows screen changes while portrait mode is blocked, but the timers,
        // the reveal and the input stay frozen.
        if(ended)return;RefreshLayout016();if(game.MobilePortraitBlocked)return;
        // Unscaled time keeps the scene running even while the game's time scale is zero.
        float dt=Time.unscaledDeltaTime;guard=Mathf.Max(0,guard-dt);artAge+=dt;
        // At 2.5 per second the crossfade completes in 0.4 seconds.
        crossfade=Mathf.Min(1,crossfade+dt*2.5f);
        // A smoothstep over 3.2 seconds eases the zoom from 0.975 to 1; with motion effects off,
        // the scale stays at 1.
        float slowZoom=Prefs.motionEffects?Mathf.Clamp01(artAge/3.2f):1;slowZoom=slowZoom*slowZoom*(3-2*slowZoom);
        Fit(artA,.975f+.025f*slowZoom);Fit(artB,1);
        artA.color=new Color(1,1,1,crossfade);artB.color=new Color(1,1,1,artB.texture!=null?1-crossfade*.999f:0);
        // Reveals 48 characters per second, capped at the text length.
        if(body.text.Length>0){reveal=Mathf.Min(body.text.Length,reveal+dt*48);
            // The text is rebuilt from the line data, because body.text still holds last frame's
            // colour tag.
            body.text=J.S(lines[index],"text","");
            string whole=body.text;int visible=Mathf.FloorToInt(reveal);
            // The unrevealed tail stays in the text in a transparent colour, so wrapping and
            // measured height do not change as characters appear.
            body.text=visible<whole.Length?whole.Substring(0,visible)+"<color=#00000000>"+whole.Substring(visible)+"</color>":whole;}
        var pad=Controls.UsingPhysicalPad?Controls.ActivePad:null;RefreshInputHint016();
        // The right stick scrolls the compact body past a 0.22 deadzone, at up to one full scroll
        // height per second.
        if(compact016&&bodyScroll016!=null&&bodyScroll016.enabled&&pad!=null){float stick=pad.rightStick.ReadValue().y;
            if(Mathf.Abs(stick)>.22f)bodyScroll016.verticalNormalizedPosition=Mathf.Clamp01(bodyScroll016.verticalNormalizedPosition+stick*dt);}
        var kb=Keyboard.current;if(kb!=null&&(kb.enterKey.wasPressedThisFrame||kb.spaceKey.wasPressedThisFrame||kb.fKey.wasPressedThisFrame))Advance();
        if(pad!=null&&pad.buttonSouth.wasPressedThisFrame)Advance();
        // Releasing the skip key resets the timer, so only a continuous hold of 0.8 seconds
        // finishes the scene.
        bool skip=(kb!=null&&kb.escapeKey.isPressed)||(pad!=null&&pad.buttonEast.isPressed);skipHold=skip?skipHold+dt:0;
        if(skipHold>=.8f)Finish();
    }
    public int Index{get{return index;}}
    /// <summary>
    /// Jumps straight to a line and shows it in full layout, without a transition guard on the old
    /// line.
    /// </summary>
    public void Jump(int line){index=Mathf.Clamp(line,0,lines.Count-1);ShowLine();}
    public void Skip(){Finish();}
    /// <summary>
    /// Ends and removes the scene without invoking the completion callback.
    /// </summary>
    public void Abort(){ended=true;Destroy(gameObject);}

    /// <summary>
    /// A first press completes a partly revealed line and sets a short guard; the next press moves
    /// on, or finishes after the last line.
    /// </summary>
    void Advance()
    {
        if(ended||guard>0)return;string whole=J.S(lines[index],"text","");
        if(reveal<whole.Length){reveal=whole.Length;guard=.12f;return;}
        index++;if(index>=lines.Count){Finish();return;}ShowLine();
    }

    /// <summary>
    /// ended is set before Destroy and the callback, so re-entrant calls from the callback or from
    /// input in the same frame are ignored.
    /// </summary>
    void Finish()
    {
        if(ended)return;ended=true;Destroy(gameObject);done?.Invoke();
    }
}
}
