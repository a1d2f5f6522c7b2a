/*
 * Skins Unity UI panels, buttons, item cells, skill nodes and portrait stages with crops cut from
 * a painted texture per theme, which is loaded from Resources and cached by theme Kind. Parts
 * loads and slices the texture. Panel, MajorButton002 and Cell add child frame objects under their
 * target and find them again by name or component, so repeated passes reuse them instead of
 * stacking copies. ApplyTree picks targets by object name and takes the theme from a portrait
 * sprite found nearby. PremiumUiScope001 reruns ApplyTree in LateUpdate after it is enabled or its
 * children change. When Enabled is false, or the texture is missing or not 1024 square, most entry
 * points fall back to flat colouring or stop early.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object=UnityEngine.Object;

namespace SeltaVik
{
    /// <summary>
    /// Production skin: one pinned aspect-preserving backplate per Hero,
    /// with exact corner, rail, cell and button crops. Flat UI remains the safe
    /// fallback if the painted resource cannot be loaded.
    /// </summary>
    public static class PremiumUi001
    {
        /// <summary>
        /// Only successful loads are counted, because Parts returns before Cache.Add on a missing
        /// or wrongly sized texture.
        /// </summary>
        public static int LoadedThemeCount => Cache.Count;
        /// <summary>
        /// A fixed formula of 1024×1024 pixels at four bytes each per cached theme, not read from
        /// the textures: three themes give 3 × 4,194,304 = 12,582,912 bytes.
        /// </summary>
        public static long EstimatedTextureBytes => Cache.Count * 1024L * 1024L * 4L;

        /// <summary>
        /// Holds one theme's texture and its ten crops: Full is the whole sheet, Centre the middle
        /// square, and the corners and rails come from the edges.
        /// </summary>
        sealed class PaintedParts
        {
            public Texture2D Texture;
            public Sprite Centre, Full, TL, TR, BL, BR, Top, Bottom, Left, Right;
        }

        /// <summary>
        /// Keyed by theme.Kind rather than theme.Resource, so themes sharing a Kind share the first
        /// parts loaded. Entries are never removed, and failed loads are not stored, so every call
        /// retries Resources.Load.
        /// </summary>
        static readonly Dictionary<string, PaintedParts> Cache=new Dictionary<string,PaintedParts>();
        /// <summary>
        /// Switching this off stops later styling passes, but frames that were already built stay
        /// in place.
        /// </summary>
        public static bool Enabled=true;

        /// <summary>
        /// The rect is in texture pixels measured from the bottom-left corner. Every call makes a
        /// new Sprite, which is why Parts caches its crops instead of cutting them per call.
        /// </summary>
        static Sprite Crop(Texture2D texture, float x, float y, float width, float height)
        {
            Sprite sprite=Sprite.Create(texture,new Rect(x,y,width,height),new Vector2(0.5f,0.5f),100);
            sprite.name="PremiumCrop:"+texture.name+":"+x+":"+y;
            return sprite;
        }

        static PaintedParts Parts(HeroUiTheme001 theme)
        {
            PaintedParts cached;
            if(Cache.TryGetValue(theme.Kind,out cached)) return cached;
            Texture2D texture=Resources.Load<Texture2D>(theme.Resource);
            if(texture==null) return null;
            // Every crop rectangle below is written for a 1024-pixel sheet, so any other size
            // would cut the wrong regions.
            if(texture.width!=1024 || texture.height!=1024)
            {
                Debug.LogError("Premium UI backplate dimensions differ from the pinned 1024 resource: "+theme.Resource);
                return null;
            }
            PaintedParts created=new PaintedParts{Texture=texture};
            // Y runs upward, so the y=800 corners are the top pair (800+224=1024). Top spans y
            // 920–1000 and Bottom 24–104, each 24 px in from its edge. Centre spans 320–704 on
            // both axes.
            created.Full=Crop(texture,0,0,1024,1024);
            created.Centre=Crop(texture,320,320,384,384);
            created.TL=Crop(texture,0,800,224,224);
            created.TR=Crop(texture,800,800,224,224);
            created.BL=Crop(texture,0,0,224,224);
            created.BR=Crop(texture,800,0,224,224);
            created.Top=Crop(texture,256,920,96,80);
            created.Bottom=Crop(texture,256,24,96,80);
            created.Left=Crop(texture,24,448,80,128);
            created.Right=Crop(texture,920,448,80,128);
            Cache.Add(theme.Kind,created);
            return created;
        }

        /// <summary>
        /// A white tint multiplies by one, so the crop shows its painted colours as they are.
        /// </summary>
        static Image Decorative(Transform parent,Sprite sprite,string name)
        {
            return UI.Image(parent,sprite,Color.white,name,false);
        }

        /// <summary>Overlay an ornate frame without covering its text.</summary>
        public static void Panel(Image image,HeroUiTheme001 theme,bool ornate=true)
        {
            // Colour and outline are set on every call, but the early return below means the frame
            // keeps the crops of whichever theme first built it.
            if(!Enabled || image==null) return;
            image.color=theme.Ink;
            Outline o=image.GetComponent<Outline>();
            // The 1 px offset down and to the right keeps the outline a thin edge rather than a
            // halo.
            if(o!=null) {o.effectColor=V.A(theme.Edge,0.48f);o.effectDistance=new Vector2(1,-1);}
            if(image.transform.Find("PremiumFrame001")!=null) return;
            PaintedParts parts=Parts(theme);
            if(parts==null) return;

            RectTransform frame=UI.Rect(image.transform,"PremiumFrame001");
            UI.Fill(frame,0);
            // Later siblings draw on top in Unity UI, so moving the frame first keeps it behind
            // the panel's existing children.
            frame.SetAsFirstSibling();
            UI.Fill(Decorative(frame,parts.Centre,"PremiumInterior001").rectTransform,8);
            // This shade is added after the Centre crop, so it darkens the interior with 38% of
            // the theme's Ink colour.
            UI.Fill(UI.Image(frame,Art.Square,V.A(theme.Ink,0.38f),"PremiumInteriorShade001",false).rectTransform,8);

            // Detail panels pass ornate=false from ApplyTree and get 28 px corners and 8 px rails
            // instead of 56 and 13.
            float corner=ornate ? 56 : 28;
            float rail=ornate ? 13 : 8;
            UI.Place(Decorative(frame,parts.TL,"PremiumCornerTL001").rectTransform,new Vector2(0,1),Vector2.zero,Vector2.one*corner);
            UI.Place(Decorative(frame,parts.TR,"PremiumCornerTR001").rectTransform,new Vector2(1,1),Vector2.zero,Vector2.one*corner);
            UI.Place(Decorative(frame,parts.BL,"PremiumCornerBL001").rectTransform,new Vector2(0,0),Vector2.zero,Vector2.one*corner);
            UI.Place(Decorative(frame,parts.BR,"PremiumCornerBR001").rectTransform,new Vector2(1,0),Vector2.zero,Vector2.one*corner);
            // The two flags are horizontal and high: Top is horizontal/high, Bottom
            // horizontal/low, Left vertical/low and Right vertical/high.
            Rail(frame,parts.Top,"PremiumRailTop001",true,true,corner,rail);
            Rail(frame,parts.Bottom,"PremiumRailBottom001",true,false,corner,rail);
            Rail(frame,parts.Left,"PremiumRailLeft001",false,false,corner,rail);
            Rail(frame,parts.Right,"PremiumRailRight001",false,true,corner,rail);
        }

        /// <summary>
        /// Stretches a rail along one edge between the corners. For the top rail, the anchors span
        /// the full width at y=1 and the ends are inset by corner, so a 300 px frame with 56 px
        /// corners gets a 188 px rail. The thickness grows inward, from -thickness up to the edge.
        /// </summary>
        static void Rail(RectTransform parent,Sprite sprite,string name,bool horizontal,bool high,float corner,float thickness)
        {
            RectTransform r=Decorative(parent,sprite,name).rectTransform;
            if(horizontal)
            {
                r.anchorMin=new Vector2(0,high ? 1 : 0);
                r.anchorMax=new Vector2(1,high ? 1 : 0);
                r.pivot=new Vector2(0.5f,high ? 1 : 0);
                r.offsetMin=new Vector2(corner,high ? -thickness : 0);
                r.offsetMax=new Vector2(-corner,high ? 0 : thickness);
            }
            else
            {
                r.anchorMin=new Vector2(high ? 1 : 0,0);
                r.anchorMax=new Vector2(high ? 1 : 0,1);
                r.pivot=new Vector2(high ? 1 : 0,0.5f);
                r.offsetMin=new Vector2(high ? -thickness : 0,corner);
                r.offsetMax=new Vector2(high ? 0 : thickness,-corner);
            }
        }

        /// <summary>Flat major/secondary buttons that remain subordinate to Hero art.</summary>
        public static void Button(Button button,HeroUiTheme001 theme,bool primary=false)
        {
            // This flat style stays close to Ink: a primary button moves 18% toward Accent, a
            // secondary one only 3.5% toward Edge.
            if(!Enabled || button==null) return;
            ColorBlock colours=button.colors;
            colours.normalColor=primary ? Color.Lerp(theme.Ink,theme.Accent,0.18f) : Color.Lerp(theme.Ink,theme.Edge,0.035f);
            colours.highlightedColor=colours.selectedColor=Color.Lerp(theme.Ink,theme.Accent,0.28f);
            colours.pressedColor=Color.Lerp(theme.Ink,theme.Accent,primary ? 0.42f : 0.31f);
            colours.disabledColor=V.A(theme.Ink,0.62f);
            colours.fadeDuration=0.06f;
            SetCurrentColors001(button,colours);
            Outline outline=button.GetComponent<Outline>();
            if(outline!=null) {outline.effectColor=V.A(theme.Edge,primary ? 0.9f : 0.48f);outline.effectDistance=new Vector2(1,-1);}
            foreach(Text text in button.GetComponentsInChildren<Text>())
            {
                text.color=primary ? theme.Paper : theme.Edge;
                text.font=Art.Body;
            }
            // The underline is created once, and its colour is set only then, so later calls with
            // another theme or primary flag leave it as it was. Anchors at 12%–88% of the width
            // with y offsets 2 to 3 give a 1 px line sitting 2 px above the bottom.
            if(button.transform.Find("PremiumButtonLine001")==null)
            {
                Image line=UI.Image(button.transform,Art.Square,V.A(theme.Accent,primary ? 0.65f : 0.25f),"PremiumButtonLine001",false);
                line.rectTransform.anchorMin=new Vector2(0.12f,0);
                line.rectTransform.anchorMax=new Vector2(0.88f,0);
                line.rectTransform.pivot=new Vector2(0.5f,0);
                line.rectTransform.offsetMin=new Vector2(0,2);line.rectTransform.offsetMax=new Vector2(0,3);
            }
        }

        /// <summary>
        /// Dress a colour-tinted button with the painted corner, rail and centre
        /// crops; its tint moves to a separate focus graphic.
        /// </summary>
        public static void MajorButton002(Button button,HeroUiTheme001 theme,bool primary=false)
        {
            if(!Enabled || button==null) return;
            PaintedParts parts=Parts(theme);
            Image graphic=button.GetComponent<Image>();
            // The painted dressing works by redirecting the colour tint onto a separate overlay,
            // so without parts, an Image or ColorTint the flat style is used instead.
            if(parts==null || graphic==null || button.transition!=Selectable.Transition.ColorTint)
            {
                Button(button,theme,primary);
                return;
            }
            // Primary is stored on the component so ApplyTree can later reapply the same variant.
            PremiumMajorButton002 custom=button.GetComponent<PremiumMajorButton002>();
            if(custom==null) custom=button.gameObject.AddComponent<PremiumMajorButton002>();
            custom.Primary=primary;
            // The frame is built only once, but the sprites are reassigned below on every call, so
            // unlike Panel a theme change reaches the crops here.
            if(custom.Frame==null)
            {
                custom.Frame=UI.Rect(button.transform,"PremiumMajorFrame002");
                UI.Fill(custom.Frame,0);
                custom.Frame.SetAsFirstSibling();
                custom.Corners=new[]
                {
                    Decorative(custom.Frame,parts.TL,"MajorCornerTL002"),
                    Decorative(custom.Frame,parts.TR,"MajorCornerTR002"),
                    Decorative(custom.Frame,parts.BL,"MajorCornerBL002"),
                    Decorative(custom.Frame,parts.BR,"MajorCornerBR002")
                };
                Vector2[] anchors={new Vector2(0,1),new Vector2(1,1),new Vector2(0,0),new Vector2(1,0)};
                // Corners are anchored at zero size here and the rails get no placement; Layout is
                // called only after everything is assigned.
                for(int i=0;i<4;i++) UI.Place(custom.Corners[i].rectTransform,anchors[i],Vector2.zero,Vector2.zero);
                custom.Rails=new[]
                {
                    Decorative(custom.Frame,parts.Top,"MajorRailTop002"),
                    Decorative(custom.Frame,parts.Bottom,"MajorRailBottom002"),
                    Decorative(custom.Frame,parts.Left,"MajorRailLeft002"),
                    Decorative(custom.Frame,parts.Right,"MajorRailRight002")
                };
                // Focus is added after Frame has moved to first sibling, so it draws above the
                // painted frame. Its raycasts are off so it never intercepts clicks.
                RectTransform focus=UI.Rect(button.transform,"PremiumMajorFocus002");
                UI.Fill(focus,0);
                custom.Focus=focus.gameObject.AddComponent<PremiumMajorFocus002>();
                custom.Focus.raycastTarget=false;
                custom.Focus.color=Color.white;
            }
            custom.Corners[0].sprite=parts.TL;custom.Corners[1].sprite=parts.TR;
            custom.Corners[2].sprite=parts.BL;custom.Corners[3].sprite=parts.BR;
            custom.Rails[0].sprite=parts.Top;custom.Rails[1].sprite=parts.Bottom;
            custom.Rails[2].sprite=parts.Left;custom.Rails[3].sprite=parts.Right;
            graphic.sprite=parts.Centre;
            graphic.color=Color.white;
            // A zero-duration cross-fade clears any tint the ColorTint transition left on this
            // image while it was the target graphic; without it the Centre crop could stay tinted.
            graphic.CrossFadeColor(Color.white,0,true,true);
            Outline outline=graphic.GetComponent<Outline>();
            if(outline!=null) outline.enabled=false;
            // The flat underline from an earlier Button pass is hidden rather than destroyed.
            Transform oldUnderline=button.transform.Find("PremiumButtonLine001");
            if(oldUnderline!=null) oldUnderline.gameObject.SetActive(false);
            button.targetGraphic=custom.Focus;
            ColorBlock c=button.colors;
            // Now that the tint drives the Focus overlay, a secondary button's overlay is
            // invisible at rest (alpha 0) and a primary's shows 18% Accent, rising to 95% on
            // highlight.
            c.normalColor=V.A(theme.Accent,primary ? 0.18f : 0f);
            c.highlightedColor=c.selectedColor=V.A(theme.Accent,0.95f);
            c.pressedColor=theme.Paper;
            c.disabledColor=V.A(theme.Muted,0.2f);
            c.fadeDuration=0.06f;
            SetCurrentColors001(button,c);
            foreach(Text text in button.GetComponentsInChildren<Text>())
            {
                text.color=theme.Paper;
                text.font=Art.Body;
                // Moving each label last keeps it drawn above the Focus overlay.
                text.transform.SetAsLastSibling();
            }
            custom.Layout();
        }

        /// <summary>
        /// Assign the colours once with no fade so the current colour snaps to
        /// the new state, then assign them again with the real fade duration.
        /// </summary>
        static void SetCurrentColors001(Button button,ColorBlock colors)
        {
            // ColorBlock is a struct, so changes to colors touch only this copy until it is
            // assigned back to the button.
            float fade=colors.fadeDuration;
            colors.fadeDuration=0;
            button.colors=colors;
            colors.fadeDuration=fade;
            button.colors=colors;
        }

        public static void Cell(Image image,HeroUiTheme001 theme,Item item=null,string slot="")
        {
            if(!Enabled || image==null) return;
            image.color=theme.Ink;
            Outline outline=image.GetComponent<Outline>();
            // Cells holding an item keep whatever outline colour they already have; only empty
            // cells get the muted Edge outline.
            if(outline!=null && item==null) {outline.effectColor=V.A(theme.Edge,0.35f);outline.effectDistance=new Vector2(1,-1);}
            PaintedParts parts=Parts(theme);
            if(parts==null) return;
            image.sprite=parts.Centre;
            Transform existing=image.transform.Find("PremiumCellFrame003");
            // A new frame is built whenever the named child is missing or lacks a PremiumCell003.
            // Configure runs on every call, so theme, item and slot changes reach an existing
            // frame.
            PremiumCell003 spriteGraphic=existing!=null ? existing.GetComponent<PremiumCell003>() : null;
            if(spriteGraphic==null)
            {
                RectTransform frame=UI.Rect(image.transform,"PremiumCellFrame003");
                UI.Fill(frame,1.5f);frame.SetAsFirstSibling();
                spriteGraphic=frame.gameObject.AddComponent<PremiumCell003>();
            }
            spriteGraphic.Configure(parts.Texture,parts.Centre,new[]{parts.TL,parts.TR,parts.BL,parts.BR},new[]{parts.Top,parts.Bottom,parts.Left,parts.Right},theme,item,slot);
            Transform oldBevel=image.transform.Find("PremiumCellBevel001");
            // A bevel from an earlier pass is only hidden, not removed.
            if(oldBevel!=null) oldBevel.gameObject.SetActive(false);
        }

        public static void SkillNode(Button button,HeroUiTheme001 theme,bool available,bool owned,bool equipped)
        {
            if(!Enabled || button==null) return;
            ColorBlock colours=button.colors;
            // The highest state wins: equipped 22% toward Accent, else owned 12%, else available
            // 5%, else pure Ink. An owned and equipped node gets 0.22.
            colours.normalColor=Color.Lerp(theme.Ink,theme.Accent,equipped ? 0.22f : owned ? 0.12f : available ? 0.05f : 0);
            colours.highlightedColor=colours.selectedColor=Color.Lerp(theme.Ink,theme.Accent,0.29f);
            colours.pressedColor=Color.Lerp(theme.Ink,theme.Accent,0.31f);
            SetCurrentColors001(button,colours);
            Outline outline=button.GetComponent<Outline>();
            if(outline!=null) {outline.effectColor=equipped ? theme.Accent : V.A(theme.Edge,owned ? 0.6f : 0.28f);outline.effectDistance=new Vector2(equipped?2:1,equipped?-2:-1);}
        }

        /// <summary>A stable, larger Hero stage that cannot depend on a PNG's transparent border.</summary>
        public static Image PortraitStage(Transform parent,string kind,Vector2 size,Vector2 anchor,Vector2 position)
        {
            // There is no Enabled check here: the stage and portrait are always built, and only
            // the backplate depends on the painted parts loading.
            PaintedParts parts=Parts(HeroUiTheme001.For(kind));
            RectTransform stage=UI.Place(UI.Rect(parent,"PremiumPortraitStage001"),anchor,position,size);
            if(parts!=null)
            {
                Image backplate=Decorative(stage,parts.Full,"PremiumPortraitBackplate001");
                UI.Fill(backplate.rectTransform,0);
                backplate.preserveAspect=true;
            }
            // CardTheme looks for this object name to find a theme for the surrounding card.
            Image portrait=UI.Image(stage,Art.Portrait(kind),Color.white,"AcceptedPortrait001",false);
            portrait.preserveAspect=true;
            // The portrait is inset by 10.5% of the smaller side: a 200×300 stage gives a 21 px
            // inset.
            UI.Fill(portrait.rectTransform,Mathf.Min(size.x,size.y)*0.105f);
            return portrait;
        }

        public static Text Caption(Transform parent,string value,HeroUiTheme001 theme,int size,string name)
        {
            Text caption=UI.Text(parent,value,size,theme.Edge,TextAnchor.MiddleLeft,false,name);
            UI.Shadowed(caption);
            return caption;
        }

        public static void ScrollAffordance(ScrollRect scroll,HeroUiTheme001 theme,float width=4)
        {
            // All of the work is delegated to MenuScrollbars003.Attach with the theme.
            MenuScrollbars003.Attach(scroll,theme);
        }

        internal static HeroUiTheme001 CardTheme(Transform node,HeroUiTheme001 fallback)
        {
            // Inactive children are searched too. The first portrait whose sprite maps to a theme
            // wins, otherwise the fallback is returned.
            foreach(Image image in node.GetComponentsInChildren<Image>(true))
                if(image.name=="Portrait" || image.name=="AcceptedPortrait001")
                {
                    HeroUiTheme001 more=HeroUiTheme001.ForPortrait(image.sprite);
                    if(more!=null) return more;
                }
            return fallback;
        }

        public static void ApplyTree(Transform root,HeroUiTheme001 fallback)
        {
            if(!Enabled || root==null) return;
            foreach(Image image in root.GetComponentsInChildren<Image>(true))
            {
                string name=image.name;
                // Each matching panel takes its theme from a portrait inside itself; only Detail
                // gets the smaller, non-ornate frame.
                if(name=="Card" || name.StartsWith("Hero:",StringComparison.Ordinal) || name=="Panel" || name=="Detail" || name=="BagPanel" || name=="Equipped" || name=="Inspector")
                    Panel(image,CardTheme(image.transform,fallback),name!="Detail");
            }
            foreach(Button button in root.GetComponentsInChildren<Button>(true))
            {
                // Inventory item buttons and buttons with an Icon child are left unstyled.
                if(button.name.StartsWith("Inventory:item:",StringComparison.Ordinal) || button.transform.Find("Icon")!=null) continue;
                Transform n=button.transform;
                while(n.parent!=null && n!=root && n.name!="Card" && n.name!="Panel" && !n.name.StartsWith("Hero:",StringComparison.Ordinal)) n=n.parent;
                PremiumMajorButton002 major=button.GetComponent<PremiumMajorButton002>();
                // A button already dressed as a major button keeps that style with its stored
                // Primary; every other button gets the flat secondary style.
                if(major!=null) MajorButton002(button,CardTheme(n,fallback),major.Primary);
                else Button(button,CardTheme(n,fallback));
            }
            // Scroll rects always use the fallback theme, not a portrait theme.
            foreach(ScrollRect scroll in root.GetComponentsInChildren<ScrollRect>(true))
                ScrollAffordance(scroll,fallback);
        }

        public static void InstallScope(RectTransform root,Func<string> identity)
        {
            // Only the first install on a root takes effect, so a later call cannot replace its
            // identity function.
            if(root==null || root.GetComponent<PremiumUiScope001>()!=null) return;
            PremiumUiScope001 scope=root.gameObject.AddComponent<PremiumUiScope001>();
            scope.Identity=identity;
        }
    }

    /// <summary>Reapplies the premium pass after the legacy builders finish.</summary>
    public sealed class PremiumUiScope001 : MonoBehaviour
    {
        /// <summary>
        /// Called on each reapply to pick the fallback theme; when it is null, HeroUiTheme001.For
        /// receives null.
        /// </summary>
        internal Func<string> Identity;
        /// <summary>
        /// Starts true so the first LateUpdate styles the tree.
        /// </summary>
        bool dirty=true;
        void OnEnable() {dirty=true;}
        /// <summary>
        /// Unity raises this only when direct children change, so changes deeper in the tree do not
        /// mark the scope dirty.
        /// </summary>
        void OnTransformChildrenChanged() {dirty=true;}
        void LateUpdate()
        {
            // LateUpdate runs after every Update, so builders that work in Update have finished
            // first. While Enabled is false, dirty stays set and the pass runs once it is switched
            // back on.
            if(!dirty || !PremiumUi001.Enabled) return;
            dirty=false;
            PremiumUi001.ApplyTree(transform,HeroUiTheme001.For(Identity==null ? null : Identity()));
        }
    }
}
