/*
 * Tracks each hero's cosmetic gear looks: a default-look switch, a set of owned catalog designs,
 * and a saved selection per slot. A successful acquisition grants ownership through
 * ObserveAcquisition. Select then saves an owned design for a slot, and Resolve combines that
 * selection with the currently equipped item to pick the design key and status text to show. Rows
 * builds the picker list from the same fit checks. Snapshot and Restore convert the state to and
 * from nested dictionaries under a shared schema tag.
 */
using System.Collections.Generic;
namespace SeltaVik
{
// The cosmetic model deliberately stores the equipped UID, never a rarity-copy key.
public sealed class EquipmentAppearance001
{
/// <summary>
/// Select, UseEquipped, Resolve and Restore accept only these slot names; CanonicalSlot maps both
/// ring slots to one design slot.
/// </summary>
public static readonly string[] Slots=new[]{"weapon","offhand","head","body","hands","feet","belt","ring_left","ring_right","amulet"};
/// <summary>
/// Only these hero ids can hold state, and State returns null for any other.
/// </summary>
public static readonly string[] Heroes=new[]{"seltavik","angela","lyra","paladin","codebreaker"};
private sealed class Wardrobe
{
 /// <summary>
 /// Owned is keyed by full design key, while Selected is keyed by raw slot name, so ring_left and
 /// ring_right keep separate selections that can point at the same ring design.
 /// </summary>
 internal bool Default; internal readonly Dictionary<string,AppearanceReference001> Owned=new Dictionary<string,AppearanceReference001>(System.StringComparer.Ordinal);
 internal readonly Dictionary<string,AppearanceReference001> Selected=new Dictionary<string,AppearanceReference001>(System.StringComparer.Ordinal);
}
/// <summary>
/// Wardrobes are created lazily, so a hero with no entry reads as default look off, nothing owned
/// and nothing selected.
/// </summary>
private readonly Dictionary<string,Wardrobe> heroes=new Dictionary<string,Wardrobe>(System.StringComparer.Ordinal);
static bool Has(string[] list,string value)
{return System.Array.IndexOf(list,value)>=0;}
static string CanonicalSlot(string slot)
{return slot=="ring_left" || slot=="ring_right"?"ring":slot;}
/// <summary>
/// Example: DesignKey("lyra","ring_left","k","c") gives "gear-look.v1/lyra/ring/k/c", which is the
/// same key as for ring_right.
/// </summary>
public static string DesignKey(string hero,string slot,string kind,string collection)
{return "gear-look.v1/"+hero+"/"+CanonicalSlot(slot)+"/"+kind+"/"+collection;}
/// <summary>
/// With create false, read paths never add empty wardrobes; an unknown hero yields null even with
/// create true.
/// </summary>
Wardrobe State(string hero,bool create)
{
 if(!Has(Heroes,hero))return null;
 Wardrobe value;
 if(heroes.TryGetValue(hero,out value))return value;
 if(!create)return null;
 value=new Wardrobe(); heroes.Add(hero,value); return value;
}
public bool DefaultLook(string hero)
{Wardrobe value=State(hero,false); return value!=null && value.Default;}
/// <summary>
/// Returns false without change for an unknown hero or when the flag already has that value;
/// setting it also creates the wardrobe.
/// </summary>
public bool SetDefault(string hero,bool value)
{Wardrobe row=State(hero,true); if(row==null || row.Default==value)return false; row.Default=value; return true;}
public AppearanceReference001 Selected(string hero,string slot)
{Wardrobe row=State(hero,false); AppearanceReference001 value; return row!=null && row.Selected.TryGetValue(slot,out value)?value:null;}
/// <summary>The saved look request for a slot, from the first hero that has one; else an empty one.</summary>
public AppearanceReference001 ReplacementFor(string slot)
{foreach(string hero in Heroes){AppearanceReference001 value=Selected(hero,slot); if(value!=null)return value;} return new AppearanceReference001("","");}
/// <summary>Catalog designs carry no restriction sets, so a known design is "unrestricted".</summary>
public static string Compatibility(string key)
{return EquipmentAppearanceCatalog001.Current.Find(key)==null?"unknown":"unrestricted";}
/// <summary>Keys compare ordinally; a null key becomes "" and surrounding blanks are dropped.</summary>
public static string NormalizeKey(string key)
{return (key??"").Trim();}
public bool Owns(string hero,string key)
{Wardrobe row=State(hero,false); return row!=null && row.Owned.ContainsKey(key);}
/// <summary>
/// The design must belong to this hero and canonical slot and share the equipped item's kind. The
/// collection is not compared, so an owned design of the same kind from another collection can
/// overlay. A null design or equipped item fails.
/// </summary>
static bool Fits(AppearanceDesign001 design,string hero,string slot,AppearanceItem001 equipped)
{return design!=null && design.Hero==hero && design.Slot==CanonicalSlot(slot) && equipped!=null && equipped.Compatible
 && CanonicalSlot(equipped.Slot)==design.Slot && design.Kind==equipped.Kind;}
// An already-owned design, failed, unknown, wrong-slot or incompatible item grants zero.
public bool ObserveAcquisition(string hero,AppearanceItem001 item,bool success,AppearanceCatalog001 catalog)
{
 // An empty Uid is rejected because it becomes the SourceUid stored with the grant.
 if(!success || item==null || !item.Compatible || string.IsNullOrEmpty(item.Uid))return false;
 // The key is built from the acquired item's own slot, kind and collection, so only that exact
 // catalog entry can be granted.
 AppearanceDesign001 design=catalog==null?null:catalog.Find(DesignKey(hero,item.Slot,item.Kind,item.Collection));
 if(design==null || design.Hero!=hero || design.Slot!=CanonicalSlot(item.Slot) || design.Kind!=item.Kind)return false;
 Wardrobe row=State(hero,true);
 // A repeat acquisition of the same design returns false and keeps the first source UID.
 if(row==null || row.Owned.ContainsKey(design.Key))return false;
 row.Owned.Add(design.Key,new AppearanceReference001(design.Key,item.Uid));
 return true;
}
public bool Select(string hero,string form,string slot,string key,AppearanceItem001 equipped,AppearanceCatalog001 catalog)
{
 AppearanceDesign001 design=catalog==null?null:catalog.Find(key); Wardrobe row=State(hero,false); AppearanceReference001 owned;
 // The key??"" keeps a null key out of the dictionary lookup, and Fits runs before RendererReady,
 // so design is known to be non-null when RendererReady is called.
 if(!Has(Slots,slot) || row==null || !row.Owned.TryGetValue(key??"",out owned) || !Fits(design,hero,slot,equipped) || !design.RendererReady(form))return false;
 // Reselecting the key already saved for this slot reports no change.
 AppearanceReference001 old; if(row.Selected.TryGetValue(slot,out old) && old.Key==key)return false;
 // The stored source UID is copied from the ownership record, not from the equipped item.
 row.Selected[slot]=new AppearanceReference001(key,owned.SourceUid); return true;
}
public bool UseEquipped(string hero,string slot)
{Wardrobe row=State(hero,false); return Has(Slots,slot) && row!=null && row.Selected.Remove(slot);}
public AppearanceSlot001 Resolve(string hero,string form,string slot,AppearanceItem001 equipped,AppearanceCatalog001 catalog)
{
 if(!Has(Slots,slot) || !Has(Heroes,hero))return new AppearanceSlot001(slot,"","","Look unavailable");
 if(DefaultLook(hero))return new AppearanceSlot001(slot,"","","Default look enabled");
 if(equipped==null || !equipped.Compatible)return new AppearanceSlot001(slot,"","","No matching gear equipped / Default look");
 // The equipped item is the base; a saved transmog is a stricter overlay with the
 // same hero/slot/kind rather than an ownership-only mix-and-match.
 string baseKey=DesignKey(hero,equipped.Slot,equipped.Kind,equipped.Collection);
 AppearanceReference001 selected=Selected(hero,slot);
 AppearanceDesign001 overlay=selected==null?null:catalog==null?null:catalog.Find(selected.Key);
 // A saved selection is used only while it is still owned and fits the item equipped now;
 // otherwise the base key derived from the equipped item is used.
 bool valid=selected!=null && Owns(hero,selected.Key) && Fits(overlay,hero,slot,equipped);
 string key=valid?selected.Key:baseKey;
 AppearanceDesign001 design=catalog==null?null:catalog.Find(key);
 // This branch is also reached when catalog is null or when the equipped item has no matching
 // catalog design.
 if(!Fits(design,hero,slot,equipped))return new AppearanceSlot001(slot,key,"","Look unavailable / Default look");
 if(!design.RendererReady(form))return new AppearanceSlot001(slot,key,"","Look not available for this form yet / Default look");
 // Example: if the saved design has another kind than the equipped item and the equipped item's
 // own design is in the catalog, the base key is shown with the status "Equipped look / Saved
 // transmog needs matching gear".
 return new AppearanceSlot001(slot,key,key,valid?"Saved transmog":selected!=null?"Equipped look / Saved transmog needs matching gear":"Equipped look");
}
public List<AppearanceRow001> Rows(string hero,string form,string slot,AppearanceItem001 equipped,AppearanceCatalog001 catalog)
{
 // A null catalog yields an empty list.
 List<AppearanceRow001> rows=new List<AppearanceRow001>(); AppearanceReference001 selected=Selected(hero,slot); if(catalog==null)return rows;
 foreach(AppearanceDesign001 d in catalog.Designs)
  if(d.Hero==hero && d.Slot==CanonicalSlot(slot) && Owns(hero,d.Key))
  {
   bool fits=Fits(d,hero,slot,equipped); bool live=d.RendererReady(form);
   // Unowned designs are never listed. The last flag is true only when the design fits, its
   // renderer is ready for the form, and default look is off.
   rows.Add(new AppearanceRow001(d.Key,d.Label,!fits?"Equip matching gear":!live?"Look not available yet":"Available",selected!=null && selected.Key==d.Key,fits && live && !DefaultLook(hero)));
  }
 // Sorting ordinally by key gives an order that does not depend on catalog order.
 rows.Sort(delegate(AppearanceRow001 left,AppearanceRow001 right){return System.StringComparer.Ordinal.Compare(left.Key,right.Key);});
 return rows;
}
static Dictionary<string,object> RefData(AppearanceReference001 value)
{return new Dictionary<string,object>{{"key",value.Key},{"source_uid",value.SourceUid}};}
public Dictionary<string,object> Snapshot()
{
 Dictionary<string,object> heroData=new Dictionary<string,object>();
 foreach(KeyValuePair<string,Wardrobe> hero in heroes)
 {
  Dictionary<string,object> owned=new Dictionary<string,object>(),selected=new Dictionary<string,object>();
  foreach(KeyValuePair<string,AppearanceReference001> value in hero.Value.Owned)owned[value.Key]=RefData(value.Value);
  foreach(KeyValuePair<string,AppearanceReference001> value in hero.Value.Selected)selected[value.Key]=RefData(value.Value);
  heroData[hero.Key]=new Dictionary<string,object>{{"default_look",hero.Value.Default},{"owned",owned},{"selected",selected}};
 }
 // Restore accepts data only when this schema tag matches exactly.
 return new Dictionary<string,object>{{"schema","fennoria.gear-appearance.v1"},{"heroes",heroData}};
}
static Dictionary<string,object> Obj(object value)
{return value as Dictionary<string,object> ?? new Dictionary<string,object>();}
static object Get(Dictionary<string,object> data,string key)
{object value; return data.TryGetValue(key,out value)?value:null;}
static string Text(object value){return value as string ?? "";}
static AppearanceReference001 ReadRef(object data)
{
 Dictionary<string,object> row=Obj(data); string key=Text(Get(row,"key")),source=Text(Get(row,"source_uid"));
 // The key must be 1 to 256 characters, and the source may be empty but no longer than 256.
 // Non-string values read as empty, so a missing key returns null.
 return key.Length>0 && key.Length<=256 && source.Length<=256?new AppearanceReference001(key,source):null;
}
// Corrupt rows disappear instead of granting gear, changing hero/slot or self-authorising.
public static EquipmentAppearance001 Restore(object data)
{
 EquipmentAppearance001 restored=new EquipmentAppearance001();
 // A missing or different schema yields an empty state rather than a partial one.
 Dictionary<string,object> root=Obj(data); if(Text(Get(root,"schema"))!="fennoria.gear-appearance.v1")return restored;
 foreach(KeyValuePair<string,object> heroPair in Obj(Get(root,"heroes")))
 {
  // Unknown hero names get null from State and are skipped.
  Wardrobe row=restored.State(heroPair.Key,true); if(row==null)continue; Dictionary<string,object> values=Obj(heroPair.Value);
  // Default look is on only when the value is stored as a real bool true; any other type reads as
  // false.
  bool restoredDefault=Get(values,"default_look") is bool && (bool)Get(values,"default_look"); row.Default=restoredDefault;
  int count=0;
  // A row whose stored key differs from its map key is dropped. Only the first 512 valid rows in
  // enumeration order are kept.
  foreach(KeyValuePair<string,object> pair in Obj(Get(values,"owned"))){AppearanceReference001 value=ReadRef(pair.Value); if(value==null || value.Key!=pair.Key)continue; if(++count<=512)row.Owned[pair.Key]=value;}
  // Selections keep only known slot names. Ownership is not checked here because Resolve and Rows
  // check it again.
  foreach(KeyValuePair<string,object> pair in Obj(Get(values,"selected"))){AppearanceReference001 value=ReadRef(pair.Value); if(Has(Slots,pair.Key) && value!=null)row.Selected[pair.Key]=value;}
 }
 return restored;
}
}
}
