/*
 * Builds flat quad game objects in code. createQuad makes a width-by-height rectangle mesh centred
 * on the origin in the XY plane, optionally with a box collider. createColoredSprite puts a
 * colour-tinted transparent diffuse material on such a quad.
 */
using UnityEngine;

public class MeshUtil
{
    public static GameObject createQuad(float width,float height, bool selectable = false) {
		Mesh qm = new Mesh();
		
		// An anchor of 0.5 centres the quad: a 4 by 2 quad spans x from -2 to 2 and y from -1 to
		// 1.
		float anchor = 0.5f;

		qm.vertices = new Vector3[] {
			new Vector3(width*anchor, height*anchor, 0.0f),  	//A 0
			new Vector3(width*anchor, -height*anchor, 0.0f), 	//B 1
			new Vector3(-width*anchor, height*anchor, 0.0f),  	//D 2
			new Vector3(-width*anchor, -height*anchor, 0.0f)		//C 3
		};
		
		qm.uv = new Vector2[] {
			new Vector2(1, 1),
			new Vector2(1, 0),
			new Vector2(0, 1),
			new Vector2(0, 0)
		};
		
		// The two triangles share the B-D edge: A-B-D and D-B-C.
		qm.triangles = new int[] { 0, 1, 2, 2, 1, 3 };
		
        GameObject quad = new GameObject();
		quad.AddComponent("MeshRenderer");
		quad.AddComponent("MeshFilter");
		quad.GetComponent<MeshFilter>().mesh = qm;
		quad.GetComponent<MeshRenderer>().castShadows = false;
		quad.GetComponent<MeshRenderer>().receiveShadows = false;
		if(selectable) {
			quad.AddComponent("BoxCollider");
			// The collider has zero depth, matching the flat quad.
			quad.GetComponent<BoxCollider>().size = new Vector3(width,height,0.0f);
		}
		qm.RecalculateNormals();
		
		return quad;
	}
	
	public static GameObject createColoredSprite(float width, float height, Color color) {
		GameObject quad = createQuad(width,height);
		Material mat = new Material(Shader.Find("Transparent/Diffuse"));
		quad.transform.renderer.material = mat;
		
		quad.transform.renderer.material.color = color;
		
		return quad;
	} 
	   
}
