/*
 * Shows a hero's full-body figure, read each LateUpdate through the hero's TryInventoryFigure017,
 * inside a portrait frame, falling back to the frame's own portrait image when no read succeeds.
 * Create builds the frame, a separate face stage and a hidden RawImage, then attaches this
 * component and reads once so the first frame is already correct. A successful read fits and
 * UV-maps the figure, hides the fallback and shows the face stage, while ClearBorrow017 reverses
 * all three on a failed read, on disable and on destroy.
 */
namespace SeltaVik {
using UnityEngine;
using UnityEngine.UI;

internal sealed class InventoryFigureStage017:MonoBehaviour{
    private Hero hero;
    private RawImage figure;
    private Image fallback;
    private RectTransform faceStage,stage;
    private float insetFraction;
    private Vector2 lastAvailable,lastPixels;
    private bool fitted;
    private readonly MaterialPropertyBlock readBuffer=new MaterialPropertyBlock();
internal static RawImage Create(Transform parent,Hero hero,Vector2 size,Vector2 anchor,Vector2 position,Vector2 faceSize,Vector2 faceAnchor,Vector2 facePosition,float insetFraction=.06f){
 var frame=PremiumUi001.PortraitStage(parent,hero.kind,size,anchor,position);
 var stage=(RectTransform)frame.transform.parent;
 var face=PremiumUi001.PortraitStage(parent,hero.kind,faceSize,faceAnchor,facePosition);face.raycastTarget=false;
 var holder=UI.Rect(stage,"CurrentFullFigure017");
 var image=holder.gameObject.AddComponent<RawImage>();image.color=Color.white;image.raycastTarget=false;image.enabled=false;
 // Timing stays explicit: this component observes finished hero read state in LateUpdate.
 var script=holder.gameObject.AddComponent<InventoryFigureStage017>();
 script.hero=hero;script.figure=image;script.fallback=frame;
 script.stage=stage;script.faceStage=(RectTransform)face.transform.parent;
 script.insetFraction=insetFraction;frame.raycastTarget=false;
 script.RefreshRead017();
 return image;}
 private void LateUpdate()=>RefreshRead017();

 void RefreshRead017(){
  if(!figure||!stage)return;
  InventoryFigureFrame017 frame;
  if(!hero||!hero.TryInventoryFigure017(readBuffer,out frame)){ClearBorrow017();return;}
  float inset=Mathf.Min(stage.rect.width,stage.rect.height)*insetFraction;
  // Subtracts the inset on every side. For example, a 200x300 stage with a 0.06 fraction gives an
  // inset of 12 and 176x276 available; Max(1) keeps a collapsed stage positive.
  Vector2 available=new Vector2(Mathf.Max(1,stage.rect.width-inset*2),Mathf.Max(1,stage.rect.height-inset*2));
  // Skip only placement; UV and shared-texture publication must run every frame.
  if(!fitted||available!=lastAvailable||frame.Pixels!=lastPixels){
   // Fit-inside scale, where the smaller ratio keeps the whole sprite visible: 176x276 available
   // with 64x128 pixels gives min(2.75, 2.156), so the figure is 138x276.
   float scale=Mathf.Min(available.x/frame.Pixels.x,available.y/frame.Pixels.y);
   // Center the whole source sprite; never silently crop with preserveAspect.
   UI.Place(figure.rectTransform,new Vector2(.5f,.5f),Vector2.zero,frame.Pixels*scale,new Vector2(.5f,.5f));
   lastAvailable=available;lastPixels=frame.Pixels;fitted=true;
  }
  Rect uv=frame.UV;
  // A negative width mirrors the sample, since moving x to the far edge and negating the width
  // reads the same region right to left.
  if(frame.FlipX){uv.x+=uv.width;uv.width=-uv.width;}
  if(frame.FlipY){uv.y+=uv.height;uv.height=-uv.height;}
  if(figure.texture!=frame.Texture)figure.texture=frame.Texture;
  if(figure.uvRect!=uv)figure.uvRect=uv;
  if(!figure.enabled)figure.enabled=true;
  if(fallback&&fallback.enabled)fallback.enabled=false;
  if(faceStage&&!faceStage.gameObject.activeSelf)faceStage.gameObject.SetActive(true);
 }

 void ClearBorrow017(){
  if(figure){if(figure.texture)figure.texture=null;figure.enabled=false;}
  if(fallback)fallback.enabled=true;
  if(faceStage)faceStage.gameObject.SetActive(false);
  // Forces a fresh placement on the next successful read.
  fitted=false;
 }
 private void OnDisable()=>ClearBorrow017();
 private void OnDestroy(){ClearBorrow017();hero=null;}
}
}
