/*
 * Turns a parsed manifest tree of dictionaries, lists and boxed scalars into a Bank of atlas pages
 * and named animation clips, or returns false with a message naming the first rule that failed.
 * TryValidate works top-down: hero identity and the death flag, the page list, scale and pixels
 * per unit, then every clip with its frames and optional staff tips. Number, Integer and Positive
 * turn boxed values into numbers and check finiteness, range and exactness for all of these reads.
 * Painted hero banks are then held to a fixed per-identity clip table through HeroContract and
 * ContractRows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace SeltaVik
{
/// <summary>Immutable page-aware production of the rendered character art.  Each clip owns its fixed measured crops, contact frame, cadence, and loop; runtime selection cannot alter which hand poses are displayed.</summary>
internal static class RenderedAtlasPages001
{
    /// <summary>
    /// Sets the message and returns false, so each check can fail with a single return statement.
    /// </summary>
    static bool Reject(string reason, out string error) { error = reason; return false; }
    // Raw floating coordinates are validated by range before conversion.  Only boxed numeric
    // values are accepted; anything else, NaN, infinity, or values outside float range is rejected.
    static bool Number(object raw,out double value){value=0;if(raw is double d){value=d;}else if(raw is float f){value=f;}else if(raw is int i){value=i;}else if(raw is long l){value=l;}else return false;return !double.IsNaN(value)&&!double.IsInfinity(value)&&value>=-3.4028234663852886E+38&&value<=3.4028234663852886E+38;}
    /// <summary>
    /// Bounds are inclusive and the value must be whole after widening to double: 3.0 gives 3,
    /// while 2.5 or minimum-1 is rejected. The cast to int happens only after the range check.
    /// </summary>
    static bool Integer(object raw,int minimum,int maximum,out int value){value=0;double d;if(!Number(raw,out d)||d<minimum||d>maximum||d!=Math.Truncate(d))return false;value=(int)d;return true;}
    /// <summary>
    /// Positivity is checked twice, once as a double and again after narrowing to float. A tiny
    /// double such as 1e-50 passes the first test, rounds to 0f, and is rejected by the second.
    /// </summary>
    static bool Positive(object raw,out float value){value=0;double d;if(!Number(raw,out d)||d<=0)return false;value=(float)d;return value>0;}

    /// <summary>
    /// On success error is empty and bank is set. On failure bank stays null and error names the
    /// rule. deviceCap bounds page sizes together with 4096, defaultScale is used when the manifest
    /// has no scale, and expectedKind selects which painted_hero_bank identity is allowed.
    /// </summary>
    internal static bool TryValidate(object raw,int deviceCap,float defaultScale,out Bank bank,out string error,string expectedKind=null)
    {
        // Both outputs are assigned first, so every early Reject leaves bank null.
        bank=null;error="";
        var o=raw as Dictionary<string,object>;
        if(o==null) return Reject("manifest must be an object",out error);
        string paintedHeroBank=null;object bankRaw;
        if(o.TryGetValue("painted_hero_bank",out bankRaw))
        {
            string id=bankRaw as string;
            // RecognizedHero needs a matching expectedKind, so when the caller passes null any
            // painted_hero_bank entry is rejected.
            if(id==null||!RecognizedHero(id,expectedKind))
                return Reject("painted_hero_bank must match an approved character/form identity",out error);
            paintedHeroBank=id;
        }
        // An optional field.  A character bank can carry authored death rows while every
        // bank that omits the field keeps its existing death handling.
        bool authoredDeath=false;object deathRaw;
        if(o.TryGetValue("authored_death",out deathRaw)){if(!(deathRaw is bool death))return Reject("authored_death must be boolean",out error);authoredDeath=death;}
        // Checked before pages are read, so the cap computed below is at least 1 and every page
        // dimension range is nonempty.
        if(deviceCap<=0) return Reject("device texture cap unavailable",out error);
        object pagesRaw;if(!o.TryGetValue("atlas_pages",out pagesRaw)||!(pagesRaw is List<object> rawPages)||rawPages.Count==0)return Reject("atlas_pages must be a nonempty array",out error);
        // For example, a device cap of 2048 gives 2048 and a cap of 8192 gives 4096.
        int cap=Math.Min(4096,deviceCap);
        var pages=new Page[rawPages.Count];
        for(int p=0;p<pages.Length;p++)
        {
            // Page names are positional: index 0 must be "atlas" and index 2 must be "atlas_2".
            // Count!=3 rejects any key beyond name, width and height.
            var pa=rawPages[p] as Dictionary<string,object>;string expected=p==0?"atlas":"atlas_"+p;object v;
            if(pa==null||pa.Count!=3||!pa.TryGetValue("name",out v)||!(v is string name)||name!=expected||!pa.TryGetValue("width",out v)||!Integer(v,1,cap,out int width)||!pa.TryGetValue("height",out v)||!Integer(v,1,cap,out int height))return Reject("page "+p+" requires canonical name "+expected+" and integer dimensions within cap "+cap,out error);
            pages[p]=new Page(name,width,height);
        }

        float scale=defaultScale;
        // defaultScale is validated even when the manifest supplies its own scale. A present
        // "scale" key then overwrites the value taken from defaultScale.
        if(!Positive(defaultScale,out scale)|| (o.TryGetValue("scale",out object ov)&&!Positive(ov,out scale)))return Reject("scale must be finite and positive",out error);
        // Left at 1 when the key is absent. Integer with range 1..2 rejects 1.5 as well as 3.
        int pixelsPerUnit=1;if(o.TryGetValue("pixels_per_unit",out ov)&&!Integer(ov,1,2,out pixelsPerUnit))return Reject("pixels_per_unit must be exactly 1 or 2",out error);
        if(paintedHeroBank!=null&&pixelsPerUnit!=2)return Reject("painted hero banks require pixels_per_unit 2",out error);

        if(!o.TryGetValue("clips",out object clipsRaw)||!(clipsRaw is Dictionary<string,object> rawClips)||rawClips.Count==0)return Reject("clips must be a nonempty object",out error);
        var clips=new Dictionary<string,ClipPlan>();
        foreach(var item in rawClips)
        {
            string label="clip "+item.Key;
            // Whitespace-only clip names are rejected together with a missing, empty or wrongly
            // typed frames list.
            if(string.IsNullOrWhiteSpace(item.Key)||!(item.Value is Dictionary<string,object> rc)||!rc.TryGetValue("frames",out object fv)||!(fv is List<object> rf)||rf.Count==0)return Reject(label+" requires nonempty frames",out error);
            // Defaults for absent keys: 8 fps, no looping, and -1 meaning the clip has no contact
            // frame.
            float fps=8;bool loop=false;int contact=-1;
            if(rc.TryGetValue("fps",out object cv)&&!Positive(cv,out fps))return Reject(label+" fps must be finite and positive",out error);
            if(rc.TryGetValue("loop",out cv)){if(!(cv is bool parsedLoop))return Reject(label+" loop must be boolean",out error);loop=parsedLoop;}
            // The range depends on this clip's frame count; with five frames only -1 through 4
            // pass.
            if(rc.TryGetValue("contact",out cv)&&!Integer(cv,-1,rf.Count-1,out contact))return Reject(label+" contact must be -1 or an exact frame index",out error);
            var frames=new Frame[rf.Count];
            for(int i=0;i<rf.Count;i++)
            {
                // The layout is x, y, width, height, pivotX, pivotY, with an optional seventh
                // entry giving the page index.
                string flabel=label+" frame "+i;var a=rf[i] as List<object>;if(a==null||(a.Count!=6&&a.Count!=7))return Reject(flabel+" requires six coordinates and optional page index",out error);
                // Frames without a seventh entry use page 0, which always exists because the page
                // list is nonempty.
                int page=0;if(a.Count==7&&!Integer(a[6],0,pages.Length-1,out page))return Reject(flabel+" page must be an exact declared index",out error);
                var nums=new double[6];for(int n=0;n<nums.Length;n++)if(!Number(a[n],out nums[n]))return Reject(flabel+" coordinates must be finite numbers",out error);
                var pg=pages[page];
                // The rectangle must fit the chosen page, and the pivot lies within the frame's
                // own size. On a page 256 wide, x=200 with width 56 ends exactly at 256 and
                // passes, while width 57 fails.
                if(nums[0]<0||nums[1]<0||nums[2]<=0||nums[3]<=0||nums[0]+nums[2]>pg.Width||nums[1]+nums[3]>pg.Height||nums[4]<0||nums[4]>nums[2]||nums[5]<0||nums[5]>nums[3])return Reject(flabel+" rectangle/pivot exceeds page "+page,out error);
                var f=new Frame((float)nums[0],(float)nums[1],(float)nums[2],(float)nums[3],(float)nums[4],(float)nums[5],page);
                // The converted floats are the authority Unity uses.  Large xMax=2^24
                // values are finite and within the old bound, but rounding makes the exact rect end
                // one texel after the page.  Returning such input as an "atlas" would force every Unity
                // consumer to discover that contradiction independently.
                if(f.Width<=0||f.Height<=0||(double)f.X+f.Width>pg.Width||(double)f.Y+f.Height>pg.Height||f.PivotX>f.Width||f.PivotY>f.Height)return Reject(flabel+" coordinates cannot form a valid float rectangle",out error);
                frames[i]=f;
            }
            Tip[] staffTips=null;
            // The block also runs for the Angela bank when the key is absent; tipRaw is then null,
            // so that bank is rejected.
            if(rc.TryGetValue("staff_tips",out object tipRaw)||paintedHeroBank=="hero_art027/angela")
            {
                // This is an all-or-nothing optional metadata contract, required for the Angela bank.
                // Clips without it keep no staff tips; malformed or incomplete staff geometry
                // still rejects the complete manifest.
                var rt=tipRaw as List<object>;
                // Tips pair with frames by index; a five-frame clip needs exactly five pairs.
                if(rt==null||rt.Count!=rf.Count)return Reject(label+" requires one measured staff tip per frame",out error);
                staffTips=new Tip[rt.Count];
                for(int i=0;i<rt.Count;i++)
                {
                    var pair=rt[i] as List<object>;double x,y;
                    // Both components must lie in the inclusive range 0..1.
                    if(pair==null||pair.Count!=2||!Number(pair[0],out x)||!Number(pair[1],out y)||x<0||x>1||y<0||y>1)
                        return Reject(label+" staff tips must be finite normalized pairs",out error);
                    staffTips[i]=new Tip((float)x,(float)y);
                }
            }
            // Clip names come from the source dictionary's keys, which are already unique.
            // StaffTips stays null when the clip gave none.
            clips.Add(item.Key,new ClipPlan(fps,loop,contact,frames,staffTips));
        }
        // Painted hero_art027 banks must match the complete reviewed clip order.  Compare
        // every state and view so a wrong count, rate, state, or direction cannot enter runtime.
        if(paintedHeroBank!=null&&!HeroContract(paintedHeroBank,clips))return Reject("painted hero clips do not match the complete reviewed contract",out error);
        // Only the presence of death_S through death_SE is checked here, not their frame count or
        // rate.
        if(authoredDeath)foreach(string view in new[]{"S","SW","W","NW","N","NE","E","SE"})if(!clips.ContainsKey("death_"+view))return Reject("authored_death requires a death clip in all eight views",out error);
        // The Bank takes the page array and clip dictionary built above as they are.
        bank=new Bank(pages,clips,scale,pixelsPerUnit,paintedHeroBank,authoredDeath);return true;
    }
    /// <summary>
    /// The kind must be one of five names and the identity must be exactly "hero_art027/" plus that
    /// kind. For example, kind "lyra" accepts "hero_art027/lyra" but not "hero_art027/lyra_mech".
    /// </summary>
    static bool RecognizedHero(string identity,string kind)
    {
        if(kind!="seltavik"&&kind!="angela"&&kind!="lyra"&&kind!="lyra_mech"&&kind!="codebreaker")return false;
        return identity=="hero_art027/"+kind;
    }
    /// <summary>
    /// lyra_mech and codebreaker each have two accepted layouts: the rows checked first here, then
    /// the switch table below if those fail. Any identity not in the switch returns false.
    /// </summary>
    static bool HeroContract(string identity,Dictionary<string,ClipPlan> clips){
        // This alternate lyra_mech layout needs 5 states times 8 views, 40 clips, with attack's
        // contact on frame 1.
        if(identity=="hero_art027/lyra_mech"&&ContractRows(clips,
            new[]{"idle","walk","attack","hurt","death"},new[]{2,8,4,1,2},new[]{2f,10f,10f,7f,7f},new[]{-1,-1,1,-1,-1}))return true;
        // This alternate codebreaker layout has 11 states, so ContractRows requires exactly 88
        // clips.
        if(identity=="hero_art027/codebreaker"&&ContractRows(clips,
            // The four moving-attack rows are eight frames each at 24 FPS in eight directions.
            new[]{"idle","walk","combo","parry","death","attack","hurt","moving_attack0","moving_attack2","moving_attack4","moving_attack6"},
            new[]{1,8,5,5,5,8,1,8,8,8,8},new[]{6f,14.8f,7f,7f,7f,24f,6f,24f,24f,24f,24f},new[]{-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1}))return true;
        // Clip totals for these layouts are seltavik 80, angela 40, lyra 64, lyra_mech 40 and
        // codebreaker 56.
        string[] states;int[] counts;float[] rates;int[] contacts;
        switch(identity){
            case "hero_art027/seltavik":
                // The four moving-attack rows are exact five-frame contracts at 12 FPS.
                states=new[]{"idle","walk","attack","rapid_fire","hurt","death","moving_attack0","moving_attack1","moving_attack2","moving_attack3"};
                // The arrays are parallel by index; for example, attack at index 2 means five
                // frames at 12 fps with contact frame 2.
                counts=new[]{1,4,5,4,1,2,5,5,5,5};rates=new[]{8f,9f,12f,12f,8f,8f,12f,12f,12f,12f};
                // Single-frame rows such as idle and hurt use contact 0, which is the only index a
                // one-frame clip allows.
                contacts=new[]{0,0,2,2,0,0,2,2,2,2};
                break;
            case "hero_art027/angela":
                states=new[]{"idle","walk","attack","hurt","death"};counts=new[]{1,8,5,1,1};
                // Angela's walk has contact frame 3 of 8 and attack contact frame 2 of 5; the
                // other rows have none.
                rates=new[]{6f,14.8f,24f,6f,6f};contacts=new[]{-1,3,2,-1,-1};break;
            case "hero_art027/lyra":
                states=new[]{"idle","walk","attack","cast","deploy","dash","hurt","death"};
                counts=new[]{1,6,6,1,1,1,1,1};rates=new[]{2f,12f,12f,10f,10f,10f,10f,6f};
                contacts=new[]{-1,-1,-1,-1,-1,-1,-1,-1};break;
            case "hero_art027/lyra_mech":
                states=new[]{"idle","walk","attack","hurt","death"};counts=new[]{2,6,2,1,2};rates=new[]{2f,8f,7f,7f,7f};contacts=new[]{-1,-1,-1,-1,-1};break;
            case "hero_art027/codebreaker":
                states=new[]{"idle","walk","combo","parry","death","attack","hurt"};counts=new[]{1,8,5,5,5,8,1};
                rates=new[]{6f,14.8f,7f,7f,7f,24f,6f};contacts=new[]{-1,-1,-1,-1,-1,-1,-1};break;
            default:return false;
        }
        return ContractRows(clips,states,counts,rates,contacts);
    }
    /// <summary>
    /// The count check runs first. Once the count equals states times 8 and every required name is
    /// present, no extra clip can exist. Loop must be true exactly for idle and walk. Fps is
    /// compared with exact float equality against the value Positive narrowed from the manifest.
    /// </summary>
    static bool ContractRows(Dictionary<string,ClipPlan> clips,string[] states,int[] counts,float[] rates,int[] contacts){
        // Exactly one complete matching clip for every state and view; no missing,
        // renamed, omitted, duplicated, or unapproved rows are hidden behind flat fallbacks.
        if(clips.Count!=states.Length*8)return false;
        foreach(string dir in new[]{"S","SW","W","NW","N","NE","E","SE"})
            for(int i=0;i<states.Length;i++)
                if(!clips.TryGetValue(states[i]+"_"+dir,out ClipPlan c)||c.Frames.Length!=counts[i]||c.Fps!=rates[i]||c.Contact!=contacts[i]||c.Loop!=(states[i]=="idle"||states[i]=="walk"))
                    return false;
        return true;
    }

    /// <summary>
    /// Compares a page's declared size with the dimensions the caller passes in, both exactly.
    /// </summary>
    internal static bool MatchesPage(Page page,int width,int height)=>page.Width==width&&page.Height==height;
    internal sealed class Page{internal readonly string Name;internal readonly int Width;internal readonly int Height;internal Page(string n,int w,int h){Name=n;Width=w;Height=h;}}
    /// <summary>
    /// X, Y, Width and Height are page pixels. PivotX and PivotY lie within 0..Width and 0..Height
    /// of the frame, and Page indexes Bank.Pages.
    /// </summary>
    internal readonly struct Frame{internal readonly float X,Y,Width,Height,PivotX,PivotY;internal readonly int Page;internal Frame(float x,float y,float w,float h,float px,float py,int page){X=x;Y=y;Width=w;Height=h;PivotX=px;PivotY=py;Page=page;}}
    /// <summary>
    /// Contact is -1 or a frame index, and StaffTips is either null or has one entry per frame.
    /// </summary>
    internal sealed class ClipPlan{internal readonly float Fps;internal readonly bool Loop;internal readonly int Contact;internal readonly Frame[] Frames;internal readonly Tip[] StaffTips;internal ClipPlan(float f,bool l,int c,Frame[] fr,Tip[] tips=null){Fps=f;Loop=l;Contact=c;Frames=fr;StaffTips=tips;}}
    /// <summary>
    /// Both coordinates lie in 0..1 after validation.
    /// </summary>
    internal readonly struct Tip{internal readonly float X,Y;internal Tip(float x,float y){X=x;Y=y;}}
    internal sealed class Bank{internal readonly Page[] Pages;internal readonly Dictionary<string,ClipPlan> Clips;internal readonly float Scale;internal readonly int PixelsPerUnit;internal readonly string PaintedHeroBank;internal readonly bool AuthoredDeath;
        internal Bank(Page[] p,Dictionary<string,ClipPlan> c,float s,int ppu,string painted=null,bool authoredDeath=false){Pages=p;Clips=c;Scale=s;PixelsPerUnit=ppu;PaintedHeroBank=painted;AuthoredDeath=authoredDeath;}}
}
}
