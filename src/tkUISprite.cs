/*
 * A UISprite that adds no geometry of its own in OnFill when UsesTK is set. It also offers uniform
 * scale and depth helpers, which the editor palette uses.
 */
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("NGUI/UI/tkUISprite")]
public class tkUISprite : UISprite
{
	private bool m_useTk = false;
		
	public bool UsesTK
	{
		get	{ return m_useTk; }
		set	{ m_useTk = value; }
	}
	
	public override void OnFill (BetterList<Vector3> verts, BetterList<Vector2> uvs, BetterList<Color32> cols, BetterList<Vector3> iconverts, BetterList<Vector2> iconuvs, BetterList<Color32> iconcols)
	{	
		// With UsesTK false it fills exactly as UISprite does; with UsesTK true no vertices, UVs
		// or colours are added.
		if(!UsesTK)
		{			
			base.OnFill(verts, uvs, cols, iconverts, iconuvs, iconcols);
			return;
		}
	}
	
	public void ScaleVertsToTransform(float additionalScale)
	{
		if(!UsesTK) return;
		
		// Scale is uniform in X and Y, with Z kept at 1; plain NGUI sprites skip this method
		// entirely.
		transform.localScale = new Vector3(additionalScale, additionalScale, 1.0f);
		
		cachedTransform.localScale = transform.localScale;
	}
	
	public void SetUIZPosition(float zpos)
	{
		Vector3 v = transform.localPosition;
		v.z = zpos;
		transform.localPosition = v;
	}	
}
