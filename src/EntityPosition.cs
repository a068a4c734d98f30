using UnityEngine;

/// <summary>
/// One entity's place in a saved map edit: its unique id and position, in public fields so that
/// JsonFx writes and reads it.
/// </summary>
public class EntityPosition
{
	public int uniqueId;
	public float x;
	public float y;
	public float z;

	public static EntityPosition Create(EntityController ec)
	{
		Vector3 pos = ec.isobody.position;
		return new EntityPosition { uniqueId = ec.uniqueId, x = pos.x, y = pos.y, z = pos.z };
	}
}
