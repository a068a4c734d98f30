// Stand-in for 2D Toolkit's sprites (tk2dBaseSprite with the local mesh-cache additions, tk2dSprite, tk2dButton): they keep
// collection, sprite id, colour and scale; Build puts the collection's material on the renderer and a blank mesh in the MeshFilter.
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class tk2dBaseSprite : MonoBehaviour
{
	// A built mesh that the game's animation manager can keep and share between sprites.
	public class CachedMesh
	{
		public Mesh mesh;
	}

	[SerializeField] tk2dSpriteCollectionData collection;
	[SerializeField] int _spriteId;
	[SerializeField] Color _color = Color.white;
	[SerializeField] Vector3 _scale = Vector3.one;
	Mesh m_mesh;
	tk2dSpriteCollectionData m_builtCollection;
	int m_builtMaterialId = -1;

	public tk2dSpriteCollectionData Collection { get { return collection; } set { collection = value; } }
	public int spriteId { get { return _spriteId; } set { _spriteId = value; } }
	public Color color { get { return _color; } set { _color = value; } }
	public Vector3 scale { get { return _scale; } set { _scale = value; } }

	// Looks the name up among the collection's sprite definitions; an unknown name logs an error and gives 0
	// (a placeholder collection for missing art answers every name with a blank sprite).
	public int GetSpriteIdByName(string name)
	{
		if (collection != null && collection.m_Blank) return collection.BlankSpriteId(name);
		if (collection != null && collection.spriteDefinitions != null)
			for (int i = 0; i < collection.spriteDefinitions.Length; i++)
				if (collection.spriteDefinitions[i] != null && collection.spriteDefinitions[i].name == name) return i;
		Debug.LogError("tk2d: sprite \"" + name + "\" not found in collection " + (collection != null ? collection.spriteCollectionName : "(none)"));
		return 0;
	}

	public bool SetSprite(string spriteName)
	{
		int id = GetSpriteIdByName(spriteName);
		bool found = collection != null && collection.spriteDefinitions != null && id < collection.spriteDefinitions.Length && collection.spriteDefinitions[id] != null && collection.spriteDefinitions[id].name == spriteName;
		spriteId = id;
		Build();
		return found;
	}

	// The renderer takes the material of the sprite's definition when the collection or that material changes,
	// so a material the game put on the renderer stays while frames switch within one material.
	public void Build()
	{
		if (m_mesh == null)
		{
			m_mesh = new Mesh();
			MeshFilter filter = GetComponent<MeshFilter>();
			if (filter != null) filter.mesh = m_mesh;
		}
		if (collection == null || collection.spriteDefinitions == null || _spriteId < 0 || _spriteId >= collection.spriteDefinitions.Length) return;
		int materialId = collection.spriteDefinitions[_spriteId].materialId;
		if (collection == m_builtCollection && materialId == m_builtMaterialId) return;
		m_builtCollection = collection;
		m_builtMaterialId = materialId;
		Renderer r = GetComponent<Renderer>();
		if (r != null && collection.materials != null && materialId >= 0 && materialId < collection.materials.Length) r.sharedMaterial = collection.materials[materialId];
	}

	public void SetCanCacheMesh(bool canCache) { }

	// The mesh is blank, so there is nothing to mirror or scale.
	public void SetMeshFlipped(bool flipped, float meshScale) { Build(); }

	public void RebuildForCacheChange()
	{
		m_builtCollection = null;
		Build();
	}
}

public class tk2dSprite : tk2dBaseSprite { }

public class tk2dButton : MonoBehaviour { }
