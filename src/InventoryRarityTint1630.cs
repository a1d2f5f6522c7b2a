namespace SeltaVik {
using UnityEngine;
using UnityEngine.UI;

/// <summary>Presentation-only rarity encoding for an inventory cell: an item-color wash, a gradient underglow, a base line, inner edge pips for high rarities and an outline in the item's color.</summary>
internal static class InventoryRarityTint1630 {
    internal const float WashAlpha=.12f;
    /// <summary>
    /// Indexed by rarity 0–6. Higher rarities use the last entry.
    /// </summary>
    private static readonly float[] GlowAlpha1930={.2f,.5f,.55f,.62f,.66f,.66f,.72f};
    internal const float BorderWidth=2.5f;
    private const int InnerFrameFrom1930=4;
    private static Sprite glow1930;

    /// <summary>
    /// This is clamped separately against the catalog's colour list, whose length can differ from
    /// the glow table.
    /// </summary>
    internal static Color Of(Item item)=>ItemCatalog.Colors[Mathf.Clamp(item.rarity,0,ItemCatalog.Colors.Length-1)];

    /// <summary>
    /// Built once and shared by every cell: a white 4×64 alpha gradient that each cell tints.
    /// </summary>
    private static Sprite Glow1930(){
        if(glow1930!=null)return glow1930;
        var t=new Texture2D(4,64,TextureFormat.RGBA32,false);
        t.wrapMode=TextureWrapMode.Clamp;t.filterMode=FilterMode.Bilinear;
        var p=new Color32[256];
        for(int y=0;y<64;y++){
            // Alpha falls from 255 at row 0 to 0 at row 63, and row 31 gets about 75. Texture row
            // 0 is the bottom, so the glow rises from the cell's lower edge.
            byte a=(byte)Mathf.RoundToInt(255f*Mathf.Pow(1f-y/63f,1.8f));
            for(int x=0;x<4;x++)p[y*4+x]=new Color32(255,255,255,a);
        }
        t.SetPixels32(p);t.Apply();
        return glow1930=Sprite.Create(t,new Rect(0,0,4,64),new Vector2(.5f,.5f),1f,0,SpriteMeshType.FullRect);
    }

    /// <summary>
    /// Inserting at a rising index keeps the layers in call order, each one above the previous and
    /// below the cell's later children.
    /// </summary>
    private static Image Layer1930(Transform cell,Sprite sprite,Color color,string name,ref int index){
        var added=UI.Image(cell,sprite,color,name,false);
        added.transform.SetSiblingIndex(index++);
        return added;
    }

    private static void Band1930(RectTransform rt,Vector2 min,Vector2 max,Vector2 offMin,Vector2 offMax){
        rt.anchorMin=min;rt.anchorMax=max;rt.pivot=new Vector2(.5f,.5f);
        rt.offsetMin=offMin;rt.offsetMax=offMax;
    }

    /// <summary>Applies rarity encoding to an inventory cell image. <paramref name="border"/>, when supplied, is the outline that gets the item's color; otherwise the cell's own outline is used, added if missing.</summary>
    internal static void Apply(Image cell,Item item,Outline border){
        if(cell==null||item==null)return;
        var color=Of(item);
        int rarity=Mathf.Clamp(item.rarity,0,GlowAlpha1930.Length-1);
        bool premium=cell.transform.Find("PremiumCellFrame003")!=null;
        // With a PremiumCellFrame003 child, layers start at index 1, so whatever sits at index 0
        // stays beneath them.
        int sib=premium?1:0;
        var wash=Art.Square;
        // Each call adds a fresh set of layers and removes none from earlier calls.
        UI.Fill(Layer1930(cell.transform,wash,V.A(color,WashAlpha),"RarityWash1630",ref sib).rectTransform,2);
        UI.Fill(Layer1930(cell.transform,Glow1930(),V.A(color,GlowAlpha1930[rarity]),"RarityGlow1930",ref sib).rectTransform,2);
        // Adds the color base-line (dim common, near full otherwise) and high-rarity inner edge pips.
        Band1930(((Graphic)Layer1930(cell.transform,wash,V.A(V.Lighten(color,.25f),rarity==0?.55f:.95f),"RarityBaseLine1930",ref sib)).rectTransform,Vector2.zero,new Vector2(1,0),new Vector2(2,2),new Vector2(-2,5));
        if(rarity>=InnerFrameFrom1930){
            var pipIn=V.A(V.Lighten(color,.35f),.75f);
            // Pips are 1.5 px bands inset 4 px from each side.
            Band1930(((Graphic)Layer1930(cell.transform,wash,pipIn,"RarityInner1930_0",ref sib)).rectTransform,new Vector2(0,1),Vector2.one,new Vector2(4,-5.5f),new Vector2(-4,-4));
            Band1930(((Graphic)Layer1930(cell.transform,wash,pipIn,"RarityInner1930_1",ref sib)).rectTransform,Vector2.zero,new Vector2(1,0),new Vector2(4,4),new Vector2(-4,5.5f));
            Band1930(((Graphic)Layer1930(cell.transform,wash,pipIn,"RarityInner1930_2",ref sib)).rectTransform,Vector2.zero,new Vector2(0,1),new Vector2(4,4),new Vector2(5.5f,-4));
            Band1930(((Graphic)Layer1930(cell.transform,wash,pipIn,"RarityInner1930_3",ref sib)).rectTransform,new Vector2(1,0),Vector2.one,new Vector2(-5.5f,4),new Vector2(-4,-4));
        }
        // Cell border in the item's rarity color.
        if(border==null)border=cell.GetComponent<Outline>();
        if(border==null)border=cell.gameObject.AddComponent<Outline>();
        border.effectColor=color;
        // Outline draws copies at ±2.5 px on both axes, so the negative y does not push the border
        // to one side.
        border.effectDistance=new Vector2(BorderWidth,-BorderWidth);
    }
}
}
