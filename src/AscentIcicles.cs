using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace TrueFinalAscent;
///<summary>Icicle pieces drawn as native UI geometry: quads fed in every frame and drawn with the given material and atlas.</summary>
internal sealed class AscentIcicles:MaskableGraphic{///<summary>Once the pieces are no longer fed, the mesh is rebuilt so that it empties itself.</summary>
/// <summary>
/// Once a shown mesh goes more than two frames without a feed, one rebuild clears it and sets
/// _shown false, which stops further rebuilds.
/// </summary>
private void LateUpdate(){if(!_shown||Time.frameCount-_fed<=2){return;}SetVerticesDirty();}
private readonly List<UIVertex> _quads=new List<UIVertex>();
/// <summary>
/// Starts far in the past so nothing draws before the first Feed.
/// </summary>
private int _fed=-100;
private bool _shown;private Texture _atlas;
///<summary>The fed atlas, else the graphic's own texture.</summary>
public override Texture mainTexture=>_atlas!=null?_atlas:base.mainTexture;
///<summary>Takes this frame's quads, material and atlas, and stretches the graphic over its parent.</summary>
internal void Feed(List<UIVertex> quads,Material plain,Texture atlas){_fed=Time.frameCount;_quads.Clear();_quads.AddRange(quads);if(material!=plain){material=plain;}if(_atlas!=atlas){_atlas=atlas;SetMaterialDirty();}var rt=rectTransform;var parent=rt.parent as RectTransform;if(parent!=null&&rt.pivot!=parent.pivot){rt.pivot=parent.pivot;}if(rt.anchorMin!=Vector2.zero||rt.anchorMax!=Vector2.one||rt.offsetMin!=Vector2.zero||rt.offsetMax!=Vector2.zero){rt.anchorMin=Vector2.zero;rt.anchorMax=Vector2.one;rt.offsetMin=Vector2.zero;rt.offsetMax=Vector2.zero;}SetVerticesDirty();}
/// <summary>
/// Every four vertices form one quad as triangles 0-1-2 and 2-3-0; any leftover vertices past the
/// last full quad are skipped.
/// </summary>
protected override void OnPopulateMesh(VertexHelper vh){vh.Clear();_shown=Time.frameCount-_fed<=2&&_quads.Count>0;if(!_shown){return;}for(int q=0;q+3<_quads.Count;q+=4){var v=vh.currentVertCount;vh.AddVert(_quads[q]);vh.AddVert(_quads[q+1]);vh.AddVert(_quads[q+2]);vh.AddVert(_quads[q+3]);vh.AddTriangle(v,v+1,v+2);vh.AddTriangle(v+2,v+3,v);}}}
