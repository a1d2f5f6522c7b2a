/*
 * Decides whether a hero's inferno mastery seal is earned and visible, describes the seal as line
 * segments, and renders those segments as sprites attached to the hero. InfernoMastery001 reads
 * the campaign record and the saved appearance preferences. HeroInfernoMastery001 polls Visible
 * every frame, builds its sprites the first time the seal should show, and afterwards only toggles
 * and recolours them.
 */
using System.Collections.Generic;
using UnityEngine;
namespace SeltaVik
{
public static class InfernoMastery001
{
 /// <summary>
 /// Any hero other than the four named ones falls through to "Root Channel".
 /// </summary>
 public static string Name(string hero){return hero=="seltavik"?"Phoenix Circuit":hero=="angela"?"Celestial Relay":hero=="lyra"?"Violet Signal":hero=="paladin"?"Sanctuary Seal":"Root Channel";}
 public static bool Earned(string hero){Dictionary<string,object> row=CampaignProgression.Record(hero);
  // Both flags must be set, and the cosmetic id must be "inferno_mastery_" followed by the hero
  // id.
  return CampaignProgression.IsInferno(hero) && J.B(row,"mastery_emblem",false) && J.S(row,"mastery_cosmetic","")=="inferno_mastery_"+hero;}
 public static bool Visible(string hero)
 {if(!Earned(hero))return false; var row=CampaignProgression.Record(hero); if(J.B(row,"mastery_hidden",false))return false;
  // The seal is also hidden when the hero's saved appearance preference has default look on.
  var heroPref=J.Obj(J.Obj(Prefs.gearAppearance,"heroes"),hero); return !J.B(heroPref,"default_look",false);}
 // A hexagonal seal plus one emblem per hero.
 public static List<Vector2[]> Lines(string hero)
 {
  List<Vector2[]> lines=new List<Vector2[]>();
  void L(float x,float y,float u,float v){lines.Add(new[]{new Vector2(x,y),new Vector2(u,v)});}
  // Six hexagon edges of radius 31 with a vertex every 60 degrees starting at 30; the first edge
  // runs from about (26.8, 15.5) to (0, 31).
  for(int i=0;i<6;i++){float a=(i*60+30)*Mathf.Deg2Rad,b=(i*60+90)*Mathf.Deg2Rad;L(Mathf.Cos(a)*31,Mathf.Sin(a)*31,Mathf.Cos(b)*31,Mathf.Sin(b)*31);}
  switch(hero)
  {
   case "seltavik": // inverted flame-arrow constellation
    L(0,-17,0,16);L(-3,6,-24,19);L(-24,19,-15,-1);L(-15,-1,-3,6);L(3,6,24,19);L(24,19,15,-1);L(15,-1,3,6);L(-8,-8,0,-17);L(8,-8,0,-17);break;
   case "angela": // radial spokes with a crossed centre
    for(int i=0;i<8;i++){float a=i*45*Mathf.Deg2Rad;L(Mathf.Cos(a)*10,Mathf.Sin(a)*10,Mathf.Cos(a)*24,Mathf.Sin(a)*24);} L(-5,-13,5,13);L(5,-13,-5,13);break;
   case "lyra": // geometric harp facing outward
    L(-21,-9,-21,19);L(-21,19,-7,8);L(-7,8,7,8);L(7,8,21,19);L(21,19,21,-9);L(-21,-9,-8,-20);L(-8,-20,8,-20);L(8,-20,21,-9);L(-10,0,-3,0);L(3,0,10,0);break;
   case "paladin": // sanctuary shield plus its cross
    L(-17,-19,-17,17);L(-17,17,0,24);L(0,24,17,17);L(17,17,17,-19);L(17,-19,-17,-19);L(0,-13,0,15);L(-10,5,10,5);L(-24,-24,24,-24);break;
   // Any other hero id gets the circuit trace.
   default: // circuit trace
    L(-22,17,-9,17);L(-9,17,-9,5);L(-9,5,10,5);L(10,5,10,-16);L(10,-16,22,-16);L(-22,-14,-13,-14);L(-13,-14,-13,-3);L(-13,-3,3,-3);L(3,-3,3,20);L(3,20,22,20);break;
  }
  return lines;
 }
}

public sealed class HeroInfernoMastery001:MonoBehaviour
{
 Hero hero; readonly List<SpriteRenderer> parts=new List<SpriteRenderer>(); float pulse;
 public static void Attach(Hero owner)
 {var mark=owner.gameObject.AddComponent<HeroInfernoMastery001>(); mark.hero=owner;}
 void Build()
 {
  foreach(var seg in InfernoMastery001.Lines(hero.kind))
  {
   // Heights are squashed to 48% to flatten the seal vertically.
   Vector2 a=new Vector2(seg[0].x,seg[0].y*.48f),b=new Vector2(seg[1].x,seg[1].y*.48f);
   SpriteRenderer s=Art.Renderer(hero.transform,"InfernoMasterySeal",Art.Square,Art.SpriteMat,-30982);
   // Each segment is a square sprite centred on its midpoint, turned to the segment's angle, and
   // sized by Art.Fit to its length by 1.7 units.
   s.transform.localPosition=(Vector3)(a+b)*.5f;
   s.transform.localRotation=Quaternion.Euler(0,0,Mathf.Atan2(b.y-a.y,b.x-a.x)*Mathf.Rad2Deg);
   Art.Fit(s,new Vector2(Vector2.Distance(a,b),1.7f)); s.enabled=false; parts.Add(s);
  }
 }
 void LateUpdate()
 {
  if(hero==null)return; bool show=!hero.dead && InfernoMastery001.Visible(hero.kind);
  // Sprites are built once, on the first frame the seal should show; the hexagon always adds six
  // segments, so the list is non-empty afterwards.
  if(show && parts.Count==0)Build(); pulse+=Time.unscaledDeltaTime;
  // Alpha pulses between 0.33 and 0.43, and unscaled time keeps the pulse moving while the game's
  // time scale is zero.
  Color c=hero.stats.accent; c.a=.38f+.05f*Mathf.Sin(pulse*1.4f);
  foreach(SpriteRenderer r in parts){r.enabled=show;if(show)r.color=c;}
 }
}
}
