using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace SeltaVik {
public class FennoriaVoid : MonoBehaviour {
 readonly List<SpriteRenderer> tiles=new();
 readonly List<Renderer> hidden=new();
 Game game; Foe boss; float elapsed; bool activated, collapsed; SpriteRenderer background; Image blackout; GameObject veil;
 /// <summary>
 /// Entry point: parents the effect under the world and assigns game and boss before Build, which
 /// reads both.
 /// </summary>
 public static void Begin(Game game,Foe boss){var go=new GameObject("FennoriaVoid");go.transform.SetParent(game.world.transform,false);var v=go.AddComponent<FennoriaVoid>();v.game=game;v.boss=boss;v.Build();}
 void Build(){var art=Resources.Load<Texture2D>("environments/fennoria_void/abyss");if(art){background=Art.Renderer(transform,"Abyss",Sprite.Create(art,new Rect(0,0,art.width,art.height),new Vector2(.5f,.5f),1),Art.SpriteMat,-32200);background.transform.localScale=Vector3.one*2.4f;background.color=new Color(.52f,.57f,.67f,0);}
 // If the fixed cell rectangle yields no floor centres, a 26×26 cell area around the boss's cell
 // is used instead; tiles start disabled and fully transparent.
 var floor=Resources.Load<Texture2D>("environments/fennoria_void/floor");var centres=game.world.FloorCentres(new RectInt(93,34,24,26));if(centres.Count==0)centres=game.world.FloorCentres(new RectInt(Iso.Cell(boss.Position).x-13,Iso.Cell(boss.Position).y-13,26,26));if(floor){var tile=Sprite.Create(floor,new Rect(0,0,floor.width,floor.height),new Vector2(.5f,.5f),1);foreach(var at in centres){var s=Art.Renderer(transform,"VoidTile",tile,Art.SpriteMat,-31998);s.transform.position=at;Art.Fit(s,new Vector2(96,54));s.color=new Color(.27f,.32f,.4f,0);s.enabled=false;tiles.Add(s);}}
 var c=UI.Canvas("VoidVeil",4);veil=c.gameObject;blackout=UI.Image(c.transform,Art.Square,new Color(0,0,0,0),"Blackout",false);UI.Fill(blackout.rectTransform);blackout.raycastTarget=false;}
 /// <summary>
 /// Destroys itself once the boss or world is gone; time only advances in Play mode, so the
 /// sequence pauses with the game.
 /// </summary>
 void Update(){if(boss==null||!game.world){Destroy(gameObject);return;}if(game.mode!=GameMode.Play)return;elapsed+=Time.deltaTime;
 // Blackout fades in over 2.4–2.9 s and out over 3.2–4.2 s; at 3.7 s alpha is 1×0.5 = 0.5. The
 // sound plays once, at 2.7 s.
 blackout.color=new Color(0,0,0,Mathf.Clamp01((elapsed-2.4f)/.5f)*Mathf.Clamp01((4.2f-elapsed)/1));if(elapsed>=2.7f&&!collapsed){collapsed=true;if(game)game.sound.Play("boss");}if(elapsed<3)return;
 float a=Mathf.Clamp01((elapsed-3)/3);
 // Runs once: hides enabled Floor, Shell and Dressing renderers, recording only those so OnDestroy
 // re-enables exactly them.
 if(!activated){activated=true;foreach(var r in game.world.GetComponentsInChildren<Renderer>()){string n=r.gameObject.name;if((n.EndsWith("Floor")||n.EndsWith("Shell")||r.transform.parent&&r.transform.parent.name=="Dressing")&&r.enabled){r.enabled=false;hidden.Add(r);}}foreach(var t in tiles)t.enabled=true;game.Toast("THE FENNORIA VOID / LOCAL REALITY REPLACED");}
 // Parallax: with the camera 100 units right of the boss, the backdrop shifts 12 units right.
 if(background){background.color=V.A(background.color,a);Vector2 camera=game.cam.transform.position;background.transform.position=boss.Position+new Vector2(0,480)+(camera-boss.Position)*.12f;}
 if(elapsed<6.2f){foreach(var t in tiles)t.color=V.A(t.color,a);game.world.SetVoidTint(new Color(.25f,.4f,.5f,Mathf.Lerp(1,.28f,a)),new Color(Mathf.Lerp(1,.22f,a),Mathf.Lerp(1,.37f,a),Mathf.Lerp(1,.5f,a),1));}
 }
 /// <summary>
 /// Restores hidden renderers still alive, removes the separate canvas, and resets the world tint.
 /// </summary>
 void OnDestroy(){foreach(var r in hidden)if(r)r.enabled=true;if(veil)Destroy(veil);if(game&&game.world)game.world.SetVoidTint(Color.white,Color.white);}
}}
