/*
 * Draws a click-transparent bracket (a light wash, four outlined edge strips and eight corner
 * arms) over the current inventory item. Show builds the hierarchy once, reparents it under the
 * item as its last child and re-sizes the corner arms. Clear hides the bracket and moves it back
 * under this component. ResetVisual destroys it so that the next Show rebuilds it. Visible and
 * Target report what Show last applied.
 */
namespace SeltaVik {
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Persistent, click-transparent presentation bracket for the current inventory item.
/// </summary>
public sealed class InventoryFocusHighlight018:MonoBehaviour{
    private readonly RectTransform[] corners=new RectTransform[8];
    private readonly RectTransform[]edges1630=new RectTransform[4];
    private RectTransform frame;
    private RectTransform target;
    private Vector2 lastSize;

    internal RectTransform Target=>target;
    internal bool Visible=>frame!=null&&frame.gameObject.activeInHierarchy;
    internal bool BlocksRaycasts=>frame!=null&&frame.GetComponent<CanvasGroup>().blocksRaycasts;

    internal void Show(RectTransform item){
        if(item==null||!item.gameObject.activeInHierarchy){Clear();return;}
        // Returns early only when nothing changed; a resized item falls through so the arms are
        // recomputed.
        if(target==item&&Visible&&lastSize==item.rect.size)return;
        if(frame==null){
            frame=UI.Rect(transform,"CurrentItemHighlight018");
            var group=frame.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts=false;group.interactable=false;
            // A restrained overfill reads as the primary target against merchant rarity art.
            var wash=UI.Image(frame,Art.Square,V.A(Color.white,.14f),"FocusWash018",false);
            UI.Fill(wash.rectTransform,2);
            var ink=new Color(0f,0f,0f,.8f);
            for(int i=0;i<edges1630.Length;i++){
             var e=UI.Image(frame,Art.Square,Color.white,"FocusEdge1630_"+i,false);
             UI.Outlined(e,ink,1f);
             edges1630[i]=e.rectTransform;
            }
            // Each strip is inset 1 unit from the item's sides and is 2 units thick; the top one
            // spans from 3 to 1 units below the top edge, and the others mirror it.
            Edge1630(edges1630[0],new Vector2(0,1),new Vector2(1,1),new Vector2(1,-3),new Vector2(-1,-1));
            Edge1630(edges1630[1],new Vector2(0,0),new Vector2(1,0),new Vector2(1,1),new Vector2(-1,3));
            Edge1630(edges1630[2],new Vector2(0,0),new Vector2(0,1),new Vector2(1,1),new Vector2(3,-1));
            Edge1630(edges1630[3],new Vector2(1,0),new Vector2(1,1),new Vector2(-3,1),new Vector2(-1,-1));
            for(int i=0;i<corners.Length;i++){
                var c=UI.Image(frame,Art.Square,Color.white,"FocusCorner018_"+i,false);corners[i]=c.rectTransform;
            }
        }
        target=item;lastSize=item.rect.size;
        // Filling the item with zero inset makes the bracket track its rect, and being last
        // sibling draws it over the item's other children.
        frame.SetParent(item,false);UI.Fill(frame,0);
        frame.SetAsLastSibling();frame.gameObject.SetActive(true);
        // Arm length is 27% of the shorter side, clamped to 9..20: a 48x60 item gives 12.96, and a
        // 100-unit side hits the 20 cap.
        float arm=Mathf.Clamp(Mathf.Min(item.rect.width,item.rect.height)*.27f,9f,20f);
        for(int r=0;r<4;r++){
            // r picks a corner, with r%2 for right and r/2 for top, so r=3 is top-right; deltaSign
            // moves both of its arms 2 units inward from that corner.
            float right=r%2,top=r/2;
            var anchor=new Vector2(right,top);
            var deltaSign=new Vector2(right==0?1:-1,top==0?1:-1);
            RectTransform h=corners[r*2],v=corners[r*2+1];
            UI.Place(h,anchor,deltaSign*2,new Vector2(arm,3),anchor);
            UI.Place(v,anchor,deltaSign*2,new Vector2(3,arm),anchor);
        }
    }
    private static void Edge1630(RectTransform e,Vector2 min,Vector2 max,Vector2 offMin,Vector2 offMax){
        e.anchorMin=min;e.anchorMax=max;e.pivot=new Vector2(.5f,.5f);
        e.offsetMin=offMin;e.offsetMax=offMax;}

    internal void Clear(){
        target=null;if(frame==null)return;
        // Moving the frame back under this component keeps it out of the item's hierarchy while
        // hidden.
        frame.gameObject.SetActive(false);frame.SetParent(transform,false);
    }
    // Presentation replacement boundary: never destroy an authored prefab child and
    // only touch the instance-owned bracket hierarchy if this transient was created.
    internal void ResetVisual(){target=null;if(frame!=null)Destroy(frame.gameObject);frame=null;}
}
}
