/*
 * Lays out a hero's stats as bordered label/value cells in fixed rows, followed by a heading and
 * one cell per equipped perk, all under a Content rect sized to fit. The constructor creates the
 * stat cells and their row grouping once. Refresh writes the current values, grows the perk pool
 * as needed, then positions everything top-down and sets Content's height. Cell heights come from
 * the texts' preferred sizes, so layout runs after the texts are set in the same call.
 */
namespace SeltaVik {
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Stable, content-sized hero read-state table.
/// </summary>
internal sealed class InventoryStatTable020{
    internal readonly RectTransform Content;
    private readonly HeroUiTheme001 theme;
    private readonly int fontSize;
    private readonly float width;
    private readonly Text perkHeading;
    private readonly Cell level,experience,life,armor,power,critical,cooldown,strength,dexterity,intelligence,vitality,gold,potions;
    /// <summary>
    /// Each entry is one visual row, and the constructor's order fixes both row order and which
    /// cells share a row.
    /// </summary>
    private readonly List<Cell[]> rows=new();
    private readonly List<Text> perkNames=new();
    /// <summary>
    /// Parallel with perkNames by index. The pool only grows, and cells beyond the current count
    /// are deactivated.
    /// </summary>
    private readonly List<RectTransform> perkCells=new();

    internal InventoryStatTable020(RectTransform viewport,float width,int fontSize,HeroUiTheme001 theme){
        this.width=width;this.fontSize=fontSize;this.theme=theme;
        // Starts at viewport height; Refresh resizes it to the content.
        Content=UI.Place(UI.Rect(viewport,"HeroStatCells020"),new Vector2(0,1),Vector2.zero,new Vector2(width,viewport.rect.height),new Vector2(0,1));
        level=Add("Level");potions=Add("Potions");rows.Add(new[]{level,potions});
        experience=Add("Experience");rows.Add(new[]{experience});
        life=Add("Max life");armor=Add("Armor");rows.Add(new[]{life,armor});
        power=Add("Power");critical=Add("Critical");rows.Add(new[]{power,critical});
        cooldown=Add("Cooldown reduction");rows.Add(new[]{cooldown});
        strength=Add("STR");dexterity=Add("DEX");rows.Add(new[]{strength,dexterity});
        intelligence=Add("INT");vitality=Add("VIT");rows.Add(new[]{intelligence,vitality});
        gold=Add("Gold");rows.Add(new[]{gold});
        perkHeading=UI.Text(Content,"EQUIPPED PERKS",fontSize,theme.Accent,TextAnchor.MiddleLeft,false,"PerkHeading020");
    }

    private Cell Add(string name){
        var image=UI.Image(Content,Art.Square,Color.Lerp(theme.Ink,theme.Edge,.055f),"StatCell020_"+name,false);
        UI.Outlined(image,V.A(theme.Edge,.28f),.7f);
        var label=UI.Text(image.transform,name,fontSize,theme.Muted,TextAnchor.MiddleLeft,false,"StatLabel020");
        var value=UI.Text(image.transform,"",fontSize,theme.Paper,TextAnchor.MiddleRight,false,"StatValue020");
        return new Cell(image.rectTransform,label,value);
    }

    internal void Refresh(Hero hero,IEnumerable<Perk>strongestPerks){
        if(Content==null||hero==null)return;
        var a=hero.attributes;
        level.Set("Level",hero.level.ToString());
        experience.Set("Experience",hero.xp+" / "+GameData.XpNeeded(hero.level)+" XP");
        life.Set("Max life",Mathf.CeilToInt(hero.maxHp).ToString());
        armor.Set("Armor",hero.armor.ToString("0.0"));
        power.Set(hero.stats.usesAttack?"Attack power":"Spell power",hero.Power().ToString("0"));
        critical.Set("Critical",Mathf.RoundToInt(hero.crit*100f)+"%");
        // cooldownFactor is a multiplier, so 0.85 shows as 15%.
        cooldown.Set("Cooldown reduction",Mathf.RoundToInt((1f-hero.cooldownFactor)*100f)+"%");
        strength.Set("STR",a["strength"].ToString());
        dexterity.Set("DEX",a["dexterity"].ToString());
        intelligence.Set("INT",a["intelligence"].ToString());
        vitality.Set("VIT",a["vitality"].ToString());
        gold.Set("Gold",hero.gold.ToString());potions.Set("Potions",hero.potions+" / "+hero.maxPotions);
        int count=0;
        foreach(var perk in strongestPerks){
            EnsurePerk(count);perkNames[count].text=perk.name;
            perkNames[count].color=perk.value==2?V.Hex("cc73ff"):V.Hex("ff9234");count++;
        }
        // With no perks, one muted placeholder entry is shown, and count becomes 1 so that it gets
        // laid out.
        if(count==0){EnsurePerk(0);perkNames[0].text="No equipped perks";perkNames[0].color=theme.Muted;count=1;}
        for(int i=0;i<perkCells.Count;i++)perkCells[i].gameObject.SetActive(i<count);
        float y=4,pad=12;
        foreach(var row in rows){
            // Cells share the width minus 12 padding and 6-unit gaps: width 300 with two cells
            // gives (300-12-6)/2 = 141 each, placed at x=4 and x=151.
            float each=(width-pad-(row.Length-1)*6)/row.Length;
            float rowHeight=0;
            // Each cell lays itself out and returns its height; the tallest sets the row height.
            for(int i=0;i<row.Length;i++)rowHeight=Mathf.Max(rowHeight,row[i].Layout(4+i*(each+6),y,each,fontSize));
            // Stretches every cell in the row to the shared height so neighbours line up, keeping
            // the 8-unit text inset.
            foreach(var stat in row){
                stat.Rect.sizeDelta=new Vector2(stat.Rect.sizeDelta.x,rowHeight);
                stat.Label.rectTransform.sizeDelta=new Vector2(stat.Label.rectTransform.sizeDelta.x,rowHeight-8);
                stat.Value.rectTransform.sizeDelta=new Vector2(stat.Value.rectTransform.sizeDelta.x,rowHeight-8);
            }
            y+=rowHeight+4;
        }
        UI.Place(perkHeading.rectTransform,new Vector2(0,1),new Vector2(8,-y),new Vector2(width-pad-8,fontSize+12),new Vector2(0,1));
        y+=fontSize+14;
        for(int i=0;i<count;i++){
            var entry=perkNames[i];
            // Places the text at its final width first, so preferredHeight reflects wrapping
            // before the cell is sized.
            UI.Place(entry.rectTransform,new Vector2(0,1),new Vector2(8,-4),new Vector2(width-pad-16,fontSize+4),new Vector2(0,1));
            float height=Mathf.Max(30,entry.preferredHeight+8);
            UI.Place(perkCells[i],new Vector2(0,1),new Vector2(4,-y),new Vector2(width-pad,height),new Vector2(0,1));
            entry.rectTransform.sizeDelta=new Vector2(width-pad-16,height-8);
            y+=height+4;
        }
        // Never shorter than the viewport, so a short table still fills it; the +4 is a bottom
        // margin.
        Content.sizeDelta=new Vector2(width,Mathf.Max(((RectTransform)Content.parent).rect.height,y+4));
    }

    /// <summary>
    /// Adds at most one cell per call; callers ask for indices in increasing order from 0, which
    /// keeps the pool aligned.
    /// </summary>
    private void EnsurePerk(int index){
        if(index<perkNames.Count)return;
        var cell=UI.Image(Content,Art.Square,Color.Lerp(theme.Ink,theme.Edge,.055f),"PerkCell020_"+index,false);
        UI.Outlined(cell,V.A(theme.Edge,.20f),.7f);
        perkCells.Add(cell.rectTransform);
        perkNames.Add(UI.Text(cell.transform,"",fontSize,theme.Paper,TextAnchor.MiddleLeft,false,"PerkName020"));
    }

    private sealed class Cell{
        internal readonly RectTransform Rect;
        internal readonly Text Label,Value;
        internal Cell(RectTransform rect,Text label,Text value){Rect=rect;Label=label;Value=value;}
        internal void Set(string label,string value){Label.text=label;Value.text=value;}
        internal float Layout(float x,float y,float width,int font){
            // The value column gets its text width plus 2, at least 48 and at most 60% of the
            // cell, so width 141 caps it at 84.6. The label takes the rest minus 24 of margins,
            // never under 1.
            float valueWidth=Mathf.Min(width*.6f,Mathf.Max(48,Value.preferredWidth+2));
            float labelWidth=Mathf.Max(1,width-valueWidth-24);
            UI.Place(Label.rectTransform,new Vector2(0,1),new Vector2(8,-4),new Vector2(labelWidth,font+4),new Vector2(0,1));
            UI.Place(Value.rectTransform,new Vector2(1,1),new Vector2(-8,-4),new Vector2(valueWidth,font+4),new Vector2(1,1));
            // Height is the taller text plus 8, with a minimum of 30.
            float height=Mathf.Max(30,Mathf.Max(Label.preferredHeight,Value.preferredHeight)+8);
            UI.Place(Rect,new Vector2(0,1),new Vector2(x,-y),new Vector2(width,height),new Vector2(0,1));
            Label.rectTransform.sizeDelta=new Vector2(labelWidth,height-8);
            Value.rectTransform.sizeDelta=new Vector2(valueWidth,height-8);
            return height;
        }
    }
}
}
