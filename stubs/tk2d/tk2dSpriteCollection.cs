// Stand-in for 2D Toolkit's sprite collection data: named sprite definitions (geometry, UVs and material index)
// and the collection's materials.
using UnityEngine;

public class tk2dSpriteCollectionData : MonoBehaviour
{
	public string spriteCollectionName;
	public tk2dSpriteDefinition[] spriteDefinitions;
	public Material[] materials;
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
