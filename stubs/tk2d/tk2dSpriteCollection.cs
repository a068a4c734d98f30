// Stand-in for 2D Toolkit's sprite collection data: named sprite definitions (geometry, UVs and material index)
// and the collection's materials; the blank collection that stands in for missing art knows every sprite name.
using System;
using UnityEngine;

public class tk2dSpriteCollectionData : MonoBehaviour
{
	public string spriteCollectionName;
	public tk2dSpriteDefinition[] spriteDefinitions;
	public Material[] materials;

	// Set on the placeholder that Resources gives for a missing collection.
	internal bool m_Blank;

	// The placeholder's id for a sprite name: a blank sprite (no geometry, first material), added when first asked.
	internal int BlankSpriteId(string name)
	{
		for (int i = 0; i < spriteDefinitions.Length; i++) if (spriteDefinitions[i].name == name) return i;
		tk2dSpriteDefinition d = new tk2dSpriteDefinition();
		d.name = name;
		d.positions = new Vector3[0];
		d.uvs = new Vector2[0];
		d.indices = new int[0];
		d.untrimmedBoundsData = new Vector3[] { Vector3.zero, Vector3.zero };
		Array.Resize(ref spriteDefinitions, spriteDefinitions.Length + 1);
		spriteDefinitions[spriteDefinitions.Length - 1] = d;
		return spriteDefinitions.Length - 1;
	}
}

public class tk2dSpriteDefinition
{
	public string name;
	public Vector3[] positions;
	public Vector2[] uvs;
	public int[] indices;
	public int materialId;
	public Vector3[] untrimmedBoundsData;
}
